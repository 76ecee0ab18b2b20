/*
 * Whether a proxy rule's rank is increased or decreased.
 */
namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands;

public enum ChangeRankAction
{
    Increase,
    Decrease
}
