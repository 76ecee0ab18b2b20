/*
 * Builds a random lowercase password from cryptographically random bytes, using four bytes per
 * letter and adding a dash before letters 4, 8 and so on, so a size of 8 returns nine characters
 * such as abcd-efgh.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IxdeTec.Ship.Application
{
    public static class AppPassword
    {
        public static string GenerateAppPassword(int appPasswordSize)
        {
            var characters = "abcdefghijklmnopqrstuvwxyz".ToCharArray();

            byte[] randomBytes = new byte[4 * appPasswordSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }

            StringBuilder password = new StringBuilder(appPasswordSize);

            for (int i = 0; i < appPasswordSize; i++)
            {
                if (i % 4 == 0 && i != 0)
                {
                    password.Append('-');
                }
                // Bytes i*4 to i*4+3 become an unsigned integer taken modulo 26, so a value of 30
                // gives index 4, the letter e.
                var index = BitConverter.ToUInt32(randomBytes, i * 4) % characters.Length;
                password.Append(characters[index]);
            }

            return password.ToString();
        }
    }
}
