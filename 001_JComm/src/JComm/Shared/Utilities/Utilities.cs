/*
 * Two static helpers: an email format check, and an MD5 digest of a string's UTF-8 bytes written
 * as hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace JComm.Shared.Utilities
{
    public class Utilities
    {
        public static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        public static string Md5GenerateHash(string message)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(message));

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // The x2 format gives two lowercase hex digits per byte, so the 16-byte digest
                    // becomes a 32-character string.
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
