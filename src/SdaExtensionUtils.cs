/*
 * Turns disconnect reasons and connect results from the SDA client library into localized resource
 * text for display, and holds the edition flag that other classes read. IsSelsatiaVersion is a
 * plain static that starts as false. App.OnStartup sets it from the assembly path, and Loggers and
 * ClientMain read it afterwards, so any code that reads it before startup sees the non-Selsatia
 * edition.
 */
using System.Windows;
using LibSdaClient;
using SdaWindowsClient.Properties;

namespace SdaWindowsClient
{
    public static class SdaExtensionUtils
    {
        /// <summary>
        /// Loggers.LogFolder reads this on each access rather than caching it.
        /// </summary>
        public static bool IsSelsatiaVersion { get; set; }

        /// <summary>
        /// Extension method, so callers write reason.GetErrorTextForDisconnectReason(). Each of the
        /// nine listed reasons has its own resource text, and any other value falls to
        /// UnexpectedError.
        /// </summary>
        public static string GetErrorTextForDisconnectReason(this SdaClient.DisconnectReason reason)
        {
            switch (reason)
            {
                case SdaClient.DisconnectReason.ClientProtocolError: // CLIENT_PROTOCOL_ERROR
                    return Resources.ClientProtocolError;
                case SdaClient.DisconnectReason.ClientTcpFailure:                 // CLIENT_TCP_FAILURE
                    return Resources.ClientTcpFailure;
                case SdaClient.DisconnectReason.ClientKeepaliveTimeout:        // CLIENT_KEEPALIVE_TIMEOUT
                    return Resources.ClientKeepAliveTimeout;
                case SdaClient.DisconnectReason.ClientNormalClose:               // CLIENT_NORMAL_CLOSE
                    return Resources.ClientNormalClose;
                case SdaClient.DisconnectReason.SdaProtocolError:     // SDA_PROTOCOL_ERROR
                    return Resources.SdaProtocolError;
                case SdaClient.DisconnectReason.SdaDeviceTcpFailure:          // SDA_DEVICE_TCP_FAILURE
                    return Resources.SdaDeviceTcpFailure;
                case SdaClient.DisconnectReason.ServiceKeepaliveTimeout:                 // SERVICE_KEEPALIVE_TIMEOUT
                    return Resources.ServiceKeepAliveTimeout;
                case SdaClient.DisconnectReason.SdaNormalClose:                // SDA_NORMAL_CLOSE
                    return Resources.ServiceNormalClose;
                case SdaClient.DisconnectReason.LicenseExpired: // LICENSE_EXPIRED
                    return Resources.LicenseIsExpired;
                default:
                    return Resources.UnexpectedError;
            }
        }

        /// <summary>
        /// Unlike the disconnect mapping, this has no default case, so an unmatched result does not
        /// become a generic error text.
        /// </summary>
        public static string GetErrorTextForConnectResult(this SdaClient.ConnectResult result, bool qcUsed)
        {
            switch (result)
            {
                // Done inside Client, should never come here
                case SdaClient.ConnectResult.Timeout:
                    return Resources.ConnectTimeout;
                case SdaClient.ConnectResult.TcpError:
                    return Resources.SdaServiceNotConnected;

                case SdaClient.ConnectResult.WebserverConnectionError:
                    return Resources.WebserverConnectionError;
                case SdaClient.ConnectResult.AuthenticationError: return Resources.AuthenticationFailed;
                case SdaClient.ConnectResult.UnknownServiceId: return Resources.UnknownServiceId;

                case SdaClient.ConnectResult.AccessGroupDisabled: return Resources.AccessGroupDisabled;
                case SdaClient.ConnectResult.RequestedServiceNotEnabled: return Resources.SdaAuthenticationRequired;

                case SdaClient.ConnectResult.Locked: return Resources.LockedError;
            }

            // A result with no case above is returned as its enum member name, untranslated.
            return result.ToString();
        }
    }
}
