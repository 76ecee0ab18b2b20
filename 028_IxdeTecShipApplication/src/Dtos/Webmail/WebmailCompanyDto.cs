/*
 * Carries a company's id, name and two switches for language changes and folder management.
 */
namespace IxdeTec.Ship.Application.Dtos.Webmail;

public class WebmailCompanyDto
{
    public long Id { get; set; }
    public string Name { get; set; }
    public bool AllowLanguageChange { get; set; }
    public bool AllowFolderManagement { get; set; }
}
