/*
 * Holds the fixed list of sixteen service names that the start and stop commands act on when no
 * list file is given as the second command-line argument.
 */
namespace MireRa
{
    public class IxdeTecDefs
    {
        public static readonly string[] Services = [
            "GarratoServiceManager",
            "GarratoFileTransfer",
            "GarratoLiveLinkClient",
            "GarratoUpgradeServer",
            "GarratoIxdeTecWebServer",
            "DuaCorePro",
            "GarratoDHCPServer",
            "GarratoAntivirusServer",
            "GarratoWeb4Sea",
            "GarratoApache",
            "GarratoLDAP",
            "GarratoIMAP",
            "GarratoWebService",
            "GarratoPortMapper",
            "GarratoScheduler",
            "GarratoCSApi"
            ];
    }
}
