namespace LanvoTec.Client.API.Model;

/// <summary>
/// A reply body holding one value, e.g. the reason a cryptography request failed.
/// </summary>
public class Message<T>
{
    public Message(T value)
    {
        Value = value;
    }

    public T Value { get; }
}
