namespace IxdeTec.Ship.Application.Infrastructure;

/// <summary>An answer to a pending request, stored as its status (0 stays pending).</summary>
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
