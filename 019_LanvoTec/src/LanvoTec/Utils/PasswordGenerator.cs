/*
 * Builds a random password by drawing each character independently from a fixed alphabet with the
 * platform's cryptographic random number generator, optionally adding special symbols.
 */
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace LanvoTec.Utils
{
    /// <summary>
    /// 口令生成功能
    /// </summary>
    public static class PasswordGenerator
    {
        public const string ValidChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        public const string SpecialChars = "!@£$%^&*()#€";

        /// <summary>
        /// 生成一个口令字符串
        /// </summary>
        /// <param name="length">口令长度</param>
        /// <param name="useSpecialChars">是否使用特殊字符；特殊字符可参见 SpecialChars</param>
        /// <returns>口令字符串</returns>
        public static string GenerateRandomPassword(int length, bool useSpecialChars = false)
        {
            string valid_chars = useSpecialChars ? PasswordGenerator.ValidChars + SpecialChars : ValidChars;
            StringBuilder res = new StringBuilder();
            // A length of zero or less skips the loop, giving an empty string.
            for (int i = 0; i < length; i++)
            {
                // GetInt32(n) returns 0 to n-1, so every index stays in range; with special
                // characters n is 62 + 12 = 74.
                res.Append(valid_chars[RandomNumberGenerator.GetInt32(valid_chars.Length)]);
            }
            return res.ToString();
        }
    }

}
