/// <summary>
/// An exception type that carries no message, inner exception or extra data.
/// </summary>
public class TopKeyNotFoundException : System.Exception {
    public TopKeyNotFoundException() { }
}
