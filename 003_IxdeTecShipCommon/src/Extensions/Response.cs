namespace IxdeTec.Ship.Common.Extensions;

/// <summary>The JSON body of an unhandled error: its message and no data.</summary>
public class Response<T>
{
    public Response(string message)
    {
        Message = message;
    }

    public bool Succeeded { get; set; }
    public string Message { get; set; }
    public T Data { get; set; }
}
