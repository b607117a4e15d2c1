using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace TView
{
    /// <summary>
    /// Keeps secrets such as the SMTP password encrypted for the current user, as Base64 text that
    /// a configuration file can hold.
    /// </summary>
    public static class StringEncrypt
    {
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("TView StringEncrypt");

        public static string EncryptString(SecureString input)
        {
            byte[] plain = Encoding.UTF8.GetBytes(ToInsecureString(input));
            return Convert.ToBase64String(ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Never throws: it runs while the settings load, so an empty or foreign value gives an
        /// empty SecureString.
        /// </summary>
        public static SecureString DecryptString(string encrypted_data)
        {
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(encrypted_data), entropy, DataProtectionScope.CurrentUser);
                return ToSecureString(Encoding.UTF8.GetString(plain));
            }
            catch (Exception)
            {
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        private static string ToInsecureString(SecureString input)
        {
            if (input == null)
                return "";
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }
}
