/*
 * Terms text with a revision id and a presence flag; the strings start empty.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Login;
public class TermsAndConditionsDto
{
    public bool HasTermsAndConditions { get; set; }
    public string RevisionId { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
