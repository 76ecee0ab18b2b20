using System.Security.Cryptography;
using System.Text;

namespace IxdeTec.Ship.Application.Domain.Login.Queries;

public static class MD5Password
{
    /// <summary>
    /// String encrypted with MD5 hash method
    /// </summary>
    /// <param name="input"></param>
    /// <returns>MD5 encoded string</returns>
    public static string GetMd5Hash(string input)
    {
        // The bytes depend on Encoding.Default, so stored hashes only match text encoded the same
        // way.
        var hash = MD5.HashData(Encoding.Default.GetBytes(input));
        var builder = new StringBuilder();
        for (int i = 0; i < hash.Length; i++)
        {
            // "x2" gives two lowercase hex digits per byte, so the 16-byte hash becomes 32
            // characters.
            builder.Append(hash[i].ToString("x2"));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Verify is input string are equal with passed hash string
    /// </summary>
    /// <param name="input"></param>
    /// <param name="hash"></param>
    /// <returns><see cref="true"/> if hash are equal. If not <see cref="false"/></returns>
    public static bool VerifyMd5Hash(string input, string hash)
    {
        var hashOfInput = GetMd5Hash(input);

        // Case is ignored, so hashes stored in uppercase hex still match.
        StringComparer comparer = StringComparer.OrdinalIgnoreCase;

        return comparer.Compare(hashOfInput, hash) == 0 ? true : false;
    }
}
