/*
 * Wraps the states a command may lead to. The factories build one from a single state, from an
 * array, or as the lone None state.
 */
namespace Smtp.Server.Domain
{
    public class SmtpCommandResult
    {
        public SmtpState[] NextPossibleStates { get; init; } = Array.Empty<SmtpState>();

        public static SmtpCommandResult SetResult(SmtpState nextState)
        {
            return new SmtpCommandResult { NextPossibleStates = [nextState] };
        }

        public static SmtpCommandResult SetResult(SmtpState[] nextStates)
        {
            return new SmtpCommandResult { NextPossibleStates = nextStates };
        }

        /// <summary>
        /// Yields a single None state rather than the empty array the property defaults to.
        /// </summary>
        public static SmtpCommandResult Emtpy()
        {
            return new SmtpCommandResult { NextPossibleStates = [SmtpState.None]};
        }
    }
}
