using System.Text;

namespace Smtp.Server.Utils;

public static class SmtpCommandParserUtils {
    /// <summary>
    /// Decodes a base64 SASL PLAIN payload into authzid, username and password; invalid base64
    /// throws FormatException.
    /// </summary>
    public static UsernameAndPasswordResult? GetUsernameAndPassword(string resString) {
        string loginInfo = Encoding.UTF8.GetString(Convert.FromBase64String(resString));

        // ASCII value for null terminator is 0; username and password are separated by a null character
        string[] tokens = loginInfo.Split('\0');

        // Fewer than two NUL separators means the username or password is missing, so null is
        // returned.
        if (tokens.Length < 3) {
            return null;
        }

        return new UsernameAndPasswordResult(tokens[1], tokens[2]);
    }
}

public record UsernameAndPasswordResult(string Username, string Password);
