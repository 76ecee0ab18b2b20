namespace IxdeTec.Ship.Application.Infrastructure;

public enum RespondAction
{
    Approve,
    Reject
}

public enum PriorityAction
{
    Increment,
    Decrement
}

public enum ChangePriorityAction
{
    Increase,
    Decrease
}
