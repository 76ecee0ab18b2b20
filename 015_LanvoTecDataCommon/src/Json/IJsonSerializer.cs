/*
 * Contract for turning typed values into JSON strings and back.
 */
namespace LanvoTec.Data.Common.Json
{
    public interface IJsonSerializer
    {
        TValue Deserialize<TValue>(string json);

        string Serialize<TValue>(TValue value);
    }
}
