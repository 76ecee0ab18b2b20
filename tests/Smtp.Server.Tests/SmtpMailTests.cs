/*
 * Each test drives 001 over a raw SMTP session and checks the replies line by line. Where a rule
 * depends on the fixture's private ship database, the test reads or seeds it. Tests that change
 * shared state either restore it, as with the listening port, or use unique subjects, recipients
 * and passwords.
 */
using System.Text;

namespace Smtp.Server.Tests;

/// <summary>
/// Signing in, the sender rules and mail filing, against the Ship API on the ship database stand-in.
/// Seeded users: crew@ship.example (hired), captain@ship.example (alias master@ship.example),
/// deckhand@ship.example (crew, no hire).
/// </summary>
public class SmtpMailTests(ShipApiFixture ship) : IClassFixture<ShipApiFixture>
{
    /// <summary>
    /// The PLAIN payload is NUL, username, NUL, password, encoded as UTF-8 and then Base64.
    /// </summary>
    private static string Plain(string username, string password) =>
        "AUTH PLAIN " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"\0{username}\0{password}"));

    /// <summary>
    /// Checks the greeting and EHLO once here; EHLO advertises exactly the two mechanisms.
    /// </summary>
    private async Task<SmtpClientConnection> Connect()
    {
        var client = ship.Smtp.Connect();
        Assert.Equal("220 Smtp.Server", await client.ReadLine());
        Assert.Equal("250 AUTH PLAIN XOAUTH2", await client.Send("EHLO client.example"));
        return client;
    }

    [Fact]
    public async Task The_listening_port_moves_when_VES_SMTPPORT_changes()
    {
        var moved = TestRun.FreePort();
        try
        {
            // 001 picks up the new port from the database while running. WaitForListening also
            // moves Smtp.Port, so Connect reaches the new socket.
            await ship.Execute("UPDATE DV_VESSEL SET VES_SMTPPORT = @port", ("port", moved));
            await ship.Smtp.WaitForListening(moved, 60);
            using var client = ship.Smtp.Connect();
            Assert.Equal("220 Smtp.Server", await client.ReadLine());
        }
        finally
        {
            // Restores the original port and waits for it, so later tests in this class connect
            // where they expect.
            await ship.Execute("UPDATE DV_VESSEL SET VES_SMTPPORT = @port", ("port", ship.SmtpPort));
            await ship.Smtp.WaitForListening(ship.SmtpPort, 60);
        }
    }

    [Fact]
    public async Task Sign_in_with_the_account_password()
    {
        using (var client = await Connect())
        {
            // A failed sign-in leaves the session unauthenticated, so MAIL gets 530. A second AUTH
            // after a successful one is out of sequence and gets 503.
            Assert.Equal("535 5.7.8 Authentication credentials invalid", await client.Send(Plain("crew@ship.example", "wrong")));
            Assert.Equal("530 Authentication required", await client.Send("MAIL FROM:<crew@ship.example>"));
            Assert.StartsWith("235 ", await client.Send(Plain("crew@ship.example", "Crew123!")));
            Assert.Equal("503 Bad sequence of commands", await client.Send(Plain("crew@ship.example", "Crew123!")));
        }
    }

    /// <summary>
    /// A role app password that captain@ship.example made for the stationary admin@ship.example signs
    /// in as the admin account.
    /// </summary>
    [Fact]
    public async Task Sign_in_with_a_role_app_password()
    {
        var appPassword = "App-" + Guid.NewGuid().ToString("N");
        await ship.Execute("INSERT INTO DV_ROLEAPPPASSWORD (RAP_ROLEAPPPASSWORDID, VES_VESSELID, USR_USERID_CREATOR, USR_USERID_TARGET, " +
            "RAP_PASSWORD, RAP_CREATED_AT, RAP_LASTUPDATED_AT) VALUES (7000000900, 7, 7000000002, 7000000001, @hash, now(), now())",
            ("hash", new Microsoft.AspNetCore.Identity.PasswordHasher<object>().HashPassword(null, appPassword)));

        using var client = await Connect();
        Assert.StartsWith("235 ", await client.Send(Plain("admin@ship.example", appPassword)));
        Assert.Equal("250 OK", await client.Send("MAIL FROM:<admin@ship.example>"));
    }

    [Fact]
    public async Task Senders_are_the_signed_in_account_or_its_aliases_and_need_a_hire()
    {
        using (var client = await Connect())
        {
            // The captain may not send as crew (550) but may send as the alias master. A new EHLO
            // keeps the sign-in, and the sender check ignores case and accepts a SIZE parameter.
            Assert.StartsWith("235 ", await client.Send(Plain("captain@ship.example", "Captain123!")));
            Assert.Equal("550 Unauthenticated senders not allowed", await client.Send("MAIL FROM:<crew@ship.example>"));
            Assert.Equal("250 OK", await client.Send("MAIL FROM:<master@ship.example>"));
            Assert.Equal("250 AUTH PLAIN XOAUTH2", await client.Send("EHLO client.example"));
            Assert.Equal("250 OK", await client.Send("MAIL FROM:<Captain@Ship.Example> SIZE=100"));
        }
        using (var client = await Connect())
        {
            // The password is correct, so the refusal comes at MAIL FROM, not at AUTH.
            Assert.StartsWith("235 ", await client.Send(Plain("deckhand@ship.example", "Deck123!")));
            Assert.Equal("550 Hire is required", await client.Send("MAIL FROM:<deckhand@ship.example>"));
        }
    }

    /// <summary>
    /// A mail with dot-stuffed lines and an attachment is stored unstuffed behind the Garrato headers,
    /// filed as a pending mail naming the file, and its recipient saved in the sender's address
    /// book; one over the size limit is refused and the session goes on.
    /// </summary>
    [Fact]
    public async Task A_mail_is_stored_and_filed_and_one_too_big_is_refused()
    {
        // A unique subject and recipient let the pending-mail and address rows be found by value.
        var subject = "Report " + Guid.NewGuid().ToString("N");
        var recipient = $"office-{Guid.NewGuid():N}@shore.example";
        // 3000 bytes give Base64 split into CRLF-separated lines, so the body has many lines to
        // pass through stuffing.
        var attachment = Convert.ToBase64String(Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray(), Base64FormattingOptions.InsertLineBreaks);
        var mail = $"From: Carl Crew <crew@ship.example>\r\nTo: Office <{recipient}>\r\nSubject: {subject}\r\n" +
                   "Message-ID: <" + Guid.NewGuid().ToString("N") + "@ship.example>\r\nMIME-Version: 1.0\r\n" +
                   "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain\r\n\r\n" +
                   ".a line starting with a dot\r\n..two dots\r\n.\r\n.\r\nend\r\n" +
                   "--b1\r\nContent-Type: application/octet-stream; name=\"data.bin\"\r\nContent-Transfer-Encoding: base64\r\n" +
                   "Content-Disposition: attachment; filename=\"data.bin\"\r\n\r\n" + attachment + "\r\n--b1--\r\n";
        // Dot-stuffs by hand: ".a line" becomes "..a line" and a lone "." becomes "..", while
        // other lines stay as they are. The trailing CRLF of mail survives the split and join.
        var stuffed = string.Join("\r\n", mail.Split("\r\n").Select(l => l.StartsWith('.') ? "." + l : l));

        using var client = await Connect();
        Assert.StartsWith("235 ", await client.Send(Plain("crew@ship.example", "Crew123!")));
        // DATA before MAIL gets 503. A recipient with a space in the address gets 501, and the
        // transaction goes on.
        Assert.Equal("503 Bad sequence of commands", await client.Send("DATA"));
        Assert.Equal("250 OK", await client.Send("MAIL FROM:<crew@ship.example>"));
        Assert.Equal("501 Bad recipient address syntax", await client.Send("RCPT TO:<no address>"));
        Assert.Equal("250 OK", await client.Send($"RCPT TO:<{recipient}>"));
        Assert.StartsWith("354 ", await client.Send("DATA"));
        // Appending "." plus Send's CRLF to the CRLF-ended body forms the end-of-data line.
        Assert.Equal("250 OK", await client.Send(stuffed + "."));

        string filename = null;
        try
        {
            filename = await ship.Scalar<string>("SELECT PEM_FILENAME FROM DV_PENDINGMAIL WHERE PEM_SUBJECT = @s", ("s", subject));
            Assert.Equal(Path.Combine(ship.Smtp.Folder, "MimeMessages"), Path.GetDirectoryName(filename));
            var stored = File.ReadAllText(filename);
            // The four Garrato headers come first. MessageID is a hyphenated 36-character hex id,
            // and Vesselname comes from the seeded vessel.
            Assert.Matches("^Garrato-From: crew@ship.example\r\nGarrato-Recipients: " + recipient +
                "\r\nGarrato-MessageID: [0-9a-f-]{36}\r\nGarrato-Vesselname: MV Example\r\n", stored);
            Assert.EndsWith("\r\n" + mail, stored);
            // The text is ASCII, so the character count equals the byte count.
            Assert.Equal(stored.Length, await ship.Scalar<long>("SELECT PEM_SIZE FROM DV_PENDINGMAIL WHERE PEM_SUBJECT = @s", ("s", subject)));
            Assert.Equal("crew@ship.example", await ship.Scalar<string>("SELECT PEM_FROM FROM DV_PENDINGMAIL WHERE PEM_SUBJECT = @s", ("s", subject)));
            Assert.Contains(recipient, await ship.Scalar<string>("SELECT PEM_TO FROM DV_PENDINGMAIL WHERE PEM_SUBJECT = @s", ("s", subject)));
            // The display name from the To header is saved as the address name.
            Assert.Equal("Office", await ship.Scalar<string>(
                "SELECT ADR_NAME FROM DV_ADDRESS WHERE ADR_EMAIL = @r AND USR_USERID = 7000000003", ("r", recipient)));

            Assert.Equal("250 OK", await client.Send("MAIL FROM:<crew@ship.example>"));
            Assert.Equal("250 OK", await client.Send($"RCPT TO:<{recipient}>"));
            Assert.StartsWith("354 ", await client.Send("DATA"));
            // 998 x's plus CRLF make 1000-byte lines. 65536 / 1000 + 1 gives 66 lines, or 66000
            // bytes plus the Subject block, which is over the 65536 limit.
            var tooBig = "Subject: big\r\n\r\n" + string.Concat(Enumerable.Repeat(new string('x', 998) + "\r\n", ShipApiFixture.MaxMessageSize / 1000 + 1));
            // The refusal leaves the session usable: QUIT still gets its 221.
            Assert.Equal("552 Message size exceeds fixed maximum message size", await client.Send(tooBig + "."));
            Assert.Equal("221 2.0.0 Bye", await client.Send("QUIT"));
        }
        finally
        {
            // Deleted only if the row was found; the file sits in 001's shared output folder.
            if (filename != null) File.Delete(filename);
        }
    }
}
