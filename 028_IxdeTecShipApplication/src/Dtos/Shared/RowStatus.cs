namespace IxdeTec.Ship.Application.Dtos.Shared;

/// <summary>The *_ROWSTATUS column: below 2 is not deleted, 1 and up is disabled or deleted.</summary>
public enum RowStatus
{
    Active = 0,
    Disabled = 1,
    Deleted = 2
}
