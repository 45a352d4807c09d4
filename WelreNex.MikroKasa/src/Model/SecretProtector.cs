/*
 * Encrypts settings secrets with Windows DPAPI under the current user's scope and a fixed entropy,
 * and stores the ciphertext as Base64 text. Unprotect reverses this and turns both a malformed
 * Base64 value and a DPAPI failure into one CryptographicException with a message the user can act
 * on. TryUnprotect turns that exception into a false result. A null or empty input maps to an
 * empty string in both directions, so an unset secret round-trips without calling DPAPI.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Šifrování citlivých údajů v nastavení pomocí DPAPI, svázané s přihlášeným uživatelem Windows.
    /// </summary>
    public static class SecretProtector
    {
        /// <summary>
        /// The same entropy must be passed to both Protect and Unprotect. Data protected with other
        /// entropy does not decrypt, so changing these bytes makes every saved secret fall into the
        /// UNPROTECT_ERROR path.
        /// </summary>
        private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes( "WelreNex.mikroKASA.Preferences" );

        private const string UNPROTECT_ERROR = "Uložený citlivý údaj nelze dešifrovat (nastavení bylo pravděpodobně zkopírováno od jiného uživatele nebo z jiného počítače). Zadejte údaj v Nastavení znovu.";

        public static string Protect( string plainText )
        {
            if ( string.IsNullOrEmpty( plainText ) )
                return string.Empty;

            // CurrentUser scope ties the ciphertext to the Windows account. Another user, or the
            // same settings on another machine, fails in Unprotect.
            byte[] protectedData = ProtectedData.Protect( Encoding.UTF8.GetBytes( plainText ), s_entropy, DataProtectionScope.CurrentUser );
            return Convert.ToBase64String( protectedData );
        }

        public static string Unprotect( string protectedText )
        {
            if ( string.IsNullOrEmpty( protectedText ) )
                return string.Empty;

            byte[] protectedData;
            try
            {
                // A value that is not Base64 is reported with the same exception type and message
                // as a decryption failure, so callers only need to catch CryptographicException.
                protectedData = Convert.FromBase64String( protectedText );
            }
            catch ( FormatException ex )
            {
                throw new CryptographicException( UNPROTECT_ERROR, ex );
            }

            try
            {
                // Decryption failures are rewrapped, and the original DPAPI exception is kept as
                // the inner exception.
                byte[] plainData = ProtectedData.Unprotect( protectedData, s_entropy, DataProtectionScope.CurrentUser );
                return Encoding.UTF8.GetString( plainData );
            }
            catch ( CryptographicException ex )
            {
                throw new CryptographicException( UNPROTECT_ERROR, ex );
            }
        }

        /// <summary>
        /// Jako Unprotect, ale při chybě dešifrování vrátí false a prázdný řetězec.
        /// </summary>
        public static bool TryUnprotect( string protectedText, out string plainText )
        {
            // Only CryptographicException is caught here, so any other exception from Unprotect
            // still propagates.
            try
            {
                plainText = Unprotect( protectedText );
                return true;
            }
            catch ( CryptographicException )
            {
                plainText = string.Empty;
                return false;
            }
        }
    }
}
