using System;
using System.Net;
using System.Security;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Conversions and checks of strings and secure strings.
    /// </summary>
    public static class ConvertUtils
    {
        /// <summary>
        /// True when the string is neither null nor empty.
        /// </summary>
        public static bool IsSet(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// True when the secure string is not null and not empty.
        /// </summary>
        public static bool IsSet(this SecureString value)
        {
            return value != null && value.Length > 0;
        }

        /// <summary>
        /// Copies the text into a secure string; null stays null.
        /// </summary>
        public static SecureString AsSecureString(this string value)
        {
            return value == null ? null : new NetworkCredential(string.Empty, value).SecurePassword;
        }

        /// <summary>
        /// Gives the plain text back; null stays null.
        /// </summary>
        public static string AsString(this SecureString value)
        {
            return value == null ? null : new NetworkCredential(string.Empty, value).Password;
        }

        /// <summary>
        /// A text for the trace that tells whether a ticket is there, never the ticket itself.
        /// </summary>
        public static string SecureCookieString(this string value)
        {
            return value.IsSet() ? "<" + value.Length + " characters>" : "";
        }

        /// <summary>
        /// Decodes the %XX escapes of the string.
        /// </summary>
        public static string UnescapeDataString(this string value)
        {
            return Uri.UnescapeDataString(value);
        }

        /// <summary>
        /// Decodes a URL-encoded string: %XX escapes, and '+' as a space.
        /// </summary>
        public static string UrlDecode(this string value)
        {
            return WebUtility.UrlDecode(value);
        }
    }
}
