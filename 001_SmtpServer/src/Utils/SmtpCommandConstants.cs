/*
 * Preformatted SMTP reply lines as byte arrays, ready to write to the connection, plus byte
 * prefixes for locating message headers. Each reply has a three-digit code and ends in CRLF; some
 * also carry an enhanced status code such as 5.7.8. The arrays are static and shared by every
 * session, so callers must not write into them.
 */
using System.Text;

namespace Smtp.Server.Utils;

public class SmtpCommandConstants {
    public static readonly byte[] Greeting = "220 Smtp.Server\r\n"u8.ToArray();
    /// <summary>
    /// Ends in "250 " with a space, which marks the final EHLO line, so AUTH with PLAIN and XOAUTH2
    /// is the only extension advertised.
    /// </summary>
    public static readonly byte[] InitialEhloResponse = Encoding.ASCII.GetBytes("250 AUTH PLAIN XOAUTH2\r\n");
    public static readonly byte[] InitialHeloResponse = Encoding.ASCII.GetBytes("250 Smtp.Server\r\n");
    public static readonly byte[] AuthSuccessResponse = Encoding.ASCII.GetBytes("235 2.7.0 Authentication successful\r\n");
    public static readonly byte[] AuthInvalidCredentialsResponse = Encoding.ASCII.GetBytes("535 5.7.8 Authentication credentials invalid\r\n");
    public static readonly byte[] AuthenticationRequiredResponse = Encoding.ASCII.GetBytes("530 Authentication required\r\n");
    /// <summary>
    /// The 550 replies reject a command permanently, the 530 reply asks the client to authenticate
    /// first, and the 535 reply reports failed credentials.
    /// </summary>
    public static readonly byte[] UnauthenticatedSenderResponse = Encoding.ASCII.GetBytes("550 Unauthenticated senders not allowed\r\n");
    public static readonly byte[] HireRequiredResponse = Encoding.ASCII.GetBytes("550 Hire is required\r\n");
    public static readonly byte[] InvalidAccountResponse = Encoding.ASCII.GetBytes("550 5.1.1 User unknown\r\n");
    public static readonly byte[] InvalidRecipientAddress = Encoding.ASCII.GetBytes("501 Bad recipient address syntax\r\n");
    /// <summary>
    /// These prefixes are byte patterns matched against raw message data, not replies; the blank
    /// line between CRLF pairs separates headers from the body.
    /// </summary>
    public static readonly byte[] RecipientsPrefix = Encoding.ASCII.GetBytes("To: ");
    public static readonly byte[] SubjectPrefix = Encoding.ASCII.GetBytes("Subject: ");
    public static readonly byte[] DoubleLineEnding = Encoding.ASCII.GetBytes("\r\n\r\n");
    public static readonly byte[] ByeResponse = Encoding.ASCII.GetBytes("221 2.0.0 Bye\r\n");
    /// <summary>
    /// 354 asks the client to send the body, which ends with a line holding a single dot.
    /// </summary>
    public static readonly byte[] StartMailInputResponse = Encoding.ASCII.GetBytes("354 End data with <CR><LF>.<CR><LF>\r\n");
    public static readonly byte[] OkResponse = Encoding.ASCII.GetBytes("250 OK\r\n");
    public static readonly byte[] BadSyntaxResponse = Encoding.ASCII.GetBytes("500 5.5.2 Error: bad syntax\r\n");
    /// <summary>
    /// 552 reports a body over the size limit; 503 reports a valid command that arrived in the
    /// wrong state.
    /// </summary>
    public static readonly byte[] MessageTooBigResponse = Encoding.ASCII.GetBytes("552 Message size exceeds fixed maximum message size\r\n");
    public static readonly byte[] BadSequenceOfCommandsResponse = Encoding.ASCII.GetBytes("503 Bad sequence of commands\r\n");
    public static readonly byte[] CommandUnrecognizedResponse = Encoding.ASCII.GetBytes("500 Syntax error, command unrecognized\r\n");
    public static readonly byte[] TransactionFailedResponse = Encoding.ASCII.GetBytes("554 Transaction failed\r\n");
}
