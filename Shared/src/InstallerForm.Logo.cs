/*
 * Loads the installer's embedded logo image, returning null when the resource is absent. The image
 * is copied into a new Bitmap so it stays usable after the resource stream is disposed.
 */
using System.Drawing;

namespace CYVERIA.Illustrator.Setup
{
    internal sealed partial class InstallerForm
    {
        private static Image LoadLogo()
        {
            using (var stream = typeof(InstallerForm).Assembly.GetManifestResourceStream("CYVERIA.Illustrator.Setup.Assets.cyveria-logo.png"))
            {
                if (stream == null) return null;
                using (var image = Image.FromStream(stream)) return new Bitmap(image);
            }
        }
    }
}
