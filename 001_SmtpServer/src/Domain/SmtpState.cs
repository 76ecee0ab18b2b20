/*
 * Lists SMTP command stages plus outcomes such as bad syntax, bad sequence and invalid command.
 */
namespace Smtp.Server.Domain
{
    public enum SmtpState
    {
        None,
        HeloOrEhlo,
        Auth,
        MailFrom,
        RcptTo,
        Data,
        Quit,
        BadSyntax,
        Break,
        BadSequenceOfCommands,
        InvalidCommand
    }
}
