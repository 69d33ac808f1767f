/*
 * Protects text with Windows DPAPI for the current user and converts between SecureString and
 * plain strings; UserSettings uses it to store and read the last user's password. The encrypted
 * output is Base64 text, so it can be written to a text file.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace SdaWindowsClient
{
    public class SecureIt
    {
        // use this to represent user-specific thing
        // note: can't use machine name as it changes on some NATs (hairpinning)
        private static byte[] entropy =Encoding.Unicode.GetBytes("Secure Device Access Windows Client");

        public static string EncryptString(SecureString input)
        {
            // The SecureString is copied to a plain string, encoded as UTF-16 and protected with
            // the fixed entropy. Decrypting needs the same entropy, the same Windows user and
            // UTF-16 decoding.
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(ToInsecureString(input)),
                entropy,
                DataProtectionScope.CurrentUser);
            return System.Convert.ToBase64String(encryptedData);
        }

        public static SecureString DecryptString(string encryptedData)
        {
            // Any failure, such as bad Base64 or data protected for another user, yields an empty
            // SecureString instead of an exception.
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    System.Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.CurrentUser);
                return SecureIt.ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            // Made read-only so callers cannot append to it.
            secure.MakeReadOnly();
            return secure;

        }

        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // The BSTR copy is zeroed and freed even if reading it fails.
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }
    }
}
