/*
 * Converts a setting string to and from Base64 DPAPI ciphertext bound to the current Windows user,
 * with fixed extra entropy. Null and empty map to an empty string in both directions. Any failure
 * to read a stored value, whether bad Base64 or failed decryption, surfaces as a
 * CryptographicException with a user-facing message. TryUnprotect turns that exception into a
 * false result.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WelreNex.MikroKasa.Model
{

    /// <summary>
    /// Chrání citlivé nastavení pomocí DPAPI v rozsahu přihlášeného uživatele Windows.
    /// </summary>
    public static class SecretProtector
    {

        public static string Protect(string plainText)
        {
            // Null or empty input is not encrypted but stored as empty, which Unprotect then
            // returns as empty.
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }

            byte[] cipherBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plainText), s_entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipherBytes);
        }

        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText))
            {
                return string.Empty;
            }

            byte[] cipherBytes;
            try
            {
                cipherBytes = Convert.FromBase64String(protectedText);
            }
            catch (FormatException e)
            {
                // Wrapping the FormatException lets callers catch CryptographicException alone.
                throw new CryptographicException(UNPROTECT_ERROR, e);
            }

            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    cipherBytes, s_entropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException e)
            {
                throw new CryptographicException(UNPROTECT_ERROR, e);
            }
        }

        /// <summary>
        /// Only CryptographicException is caught; on failure, plainText is empty.
        /// </summary>
        public static bool TryUnprotect(string protectedText, out string plainText)
        {
            try
            {
                plainText = Unprotect(protectedText);
                return true;
            }
            catch (CryptographicException)
            {
                plainText = string.Empty;
                return false;
            }
        }

        private const string UNPROTECT_ERROR =
            "Uložený citlivý údaj nelze dešifrovat (nastavení bylo pravděpodobně zkopírováno od jiného uživatele " +
            "nebo z jiného počítače). Zadejte údaj v Nastavení znovu.";

        /// <summary>
        /// Protect and Unprotect must pass the same entropy bytes; changing this string makes every
        /// stored value fail to decrypt.
        /// </summary>
        private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes("WelreNex.mikroKASA.Preferences");
    }

}
