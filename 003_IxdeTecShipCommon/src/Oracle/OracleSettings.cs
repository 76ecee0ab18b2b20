/*
 * Oracle connection settings bound from configuration or the registry; ConnectionString joins
 * them, e.g. Host "db", Port 1521 and SID "X" give "Data Source=db:1521/X; User Id=…; Password=…".
 */
using System.Text.Json.Serialization;

namespace IxdeTec.Ship.Common.Oracle;

public class OracleSettings
{
    public string Host { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string SID { get; set; }
    public const string CharSet = "AL32UTF8";

    public int Port { get; set; }

    public string ConnectionString => "Data Source=" + Host + ":" + Port
				+ "/" + SID + "; User Id=" + Username + "; Password=" + Password;

}
