/*
 * The kinds of change that an EditHireCommand can request for a hire.
 */
namespace IxdeTec.Ship.Application.Domain.Hire.Me.Command;

public enum EditType
{
    DateExtended,
    SigninRequired
}
