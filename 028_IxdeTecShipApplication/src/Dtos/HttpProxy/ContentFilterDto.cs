namespace IxdeTec.Ship.Application.Dtos.HttpProxy;
/// <summary>
/// One content filter with its redirect URL and a company default flag. Blocked and Allowed are
/// ints, not bool flags.
/// </summary>
public class ContentFilterDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public string Description { get; set; } = null!;
    public string RedirectUrl { get; set; } = null!;
    public bool IsCompanyDefault { get; set; }
    public int Blocked { get; set; }
    public int Allowed { get; set; }
}
