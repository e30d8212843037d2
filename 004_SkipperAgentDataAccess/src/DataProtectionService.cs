/*
 * Wraps Windows DPAPI in current-user scope with UTF-8 text and base64, so Unprotect reverses
 * Protect only for the same Windows user; null passes through both unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Skipper.Agent.DataAccess
{
    /// <summary>
    /// Encrypts property values for the current Windows user; the result is stored as base64.
    /// </summary>
    internal static class DataProtectionService
    {
        public static string Protect(string value)
        {
            if (value == null)
            {
                return null;
            }

            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        public static string Unprotect(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Throws FormatException on text that is not base64, and CryptographicException when
            // the data cannot be decrypted for this user.
            byte[] plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
