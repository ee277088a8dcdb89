/*
 * Account, device-authorization, token-grant and authorization-callback data for the plugin, plus
 * two exception types. ApiException keeps a status code and an error code, and substitutes a fixed
 * code when the given one is blank. AuthFlowException wraps an inner exception, reuses its
 * message, and records the stage where the flow failed, with fallbacks for a missing inner
 * exception or a blank stage.
 */
using System;

namespace CYVERIA.CorelPlugin
{
    public sealed class AccountSnapshot
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Tier { get; set; }
        public string State { get; set; }
        public bool PluginAllowed { get; set; }
        public string PlansUrl { get; set; }

        /// <summary>
        /// A new account starts on "free" for both tier and state, with PluginAllowed false, until
        /// a response overwrites them.
        /// </summary>
        public AccountSnapshot()
        {
            Tier = "free";
            State = "free";
        }
    }

    public sealed class DeviceAuthorization
    {
        public string DeviceCode { get; set; }
        public string UserCode { get; set; }
        public string VerificationUriComplete { get; set; }
        public int ExpiresInSeconds { get; set; }
        public int PollIntervalSeconds { get; set; }
    }

    public sealed class AccessGrant
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresInSeconds { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
    }

    public sealed class AuthorizationStart
    {
        public string RequestId { get; set; }
        public string AuthorizationUri { get; set; }
        public int ExpiresInSeconds { get; set; }
    }

    public sealed class AuthorizationCallback
    {
        public string Code { get; set; }
        public string State { get; set; }
    }

    public sealed class ApiException : Exception
    {
        public int StatusCode { get; private set; }
        public string ErrorCode { get; private set; }

        /// <summary>
        /// A null, empty or whitespace code becomes "API_ERROR" in both the message and ErrorCode,
        /// so ErrorCode is never blank. For example, (401, " ") yields ErrorCode "API_ERROR".
        /// </summary>
        public ApiException(int statusCode, string errorCode)
            : base(string.IsNullOrWhiteSpace(errorCode) ? "API_ERROR" : errorCode)
        {
            StatusCode = statusCode;
            ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? "API_ERROR" : errorCode;
        }
    }

    public sealed class AuthFlowException : Exception
    {
        public string Stage { get; private set; }

        /// <summary>
        /// The message is the inner exception's message, or "AUTH_FLOW_ERROR" when there is none. A
        /// blank stage is stored as "UNKNOWN".
        /// </summary>
        public AuthFlowException(string stage, Exception innerException)
            : base(innerException == null ? "AUTH_FLOW_ERROR" : innerException.Message, innerException)
        {
            Stage = string.IsNullOrWhiteSpace(stage) ? "UNKNOWN" : stage;
        }
    }
}
