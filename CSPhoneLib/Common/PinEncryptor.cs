using System;
using System.Security.Cryptography;
using System.Text;

namespace CSPhoneLib.Common
{
    /// <summary>
    /// Keeps the stored PIN unreadable to other users: protected with the current user's Windows
    /// data protection key and kept as Base64. An empty or unreadable value decrypts to "".
    /// </summary>
    public static class PinEncryptor
    {
        public static string Encrypt(string pin)
        {
            if (string.IsNullOrEmpty(pin)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pin), null, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string encrypted)
        {
            try
            {
                if (string.IsNullOrEmpty(encrypted)) return "";
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
