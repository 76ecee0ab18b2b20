namespace IxdeTec.Ship.Application.Dtos.Hire;

public enum HireStatus
{
    Pending = 0,
    Active = 1,
    Rejected = 2
}

/// <summary>Where a next hire comes from: -1 none, 0 a hire, 1 a pre-hire (GetNextHireHandler).</summary>
public enum HireType
{
    None = -1,
    Hire = 0,
    PreHire = 1
}
