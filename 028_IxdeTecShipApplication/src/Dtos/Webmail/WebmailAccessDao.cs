/*
 * Plain property holder for three integer values and two from/to pairs of DateTime values; it has
 * no behaviour.
 */
namespace IxdeTec.Ship.Application.Dtos.Webmail;

public class WebmailAccessDao
{
    public int PEF_ALLOWTYPE { get; set; }
    public int VES_IMAPSUPPORT { get; set; }
    public int VUG_IMAP { get; set; }
    public DateTime PHI_TO { get; set; }
    public DateTime PHI_FROM { get; set; }
    public DateTime HIR_TO { get; set; }
    public DateTime HIR_FROM { get; set; }
}
