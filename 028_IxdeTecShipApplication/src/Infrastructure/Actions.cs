namespace IxdeTec.Ship.Application.Infrastructure;

public enum RespondAction
{
    Approve = 1,
    Reject = 2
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
