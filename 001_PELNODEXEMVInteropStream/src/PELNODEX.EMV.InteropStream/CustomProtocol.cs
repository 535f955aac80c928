/// <summary>
/// Empty class whose only member is an explicit public constructor that does nothing.
/// </summary>
public class CustomProtocol
{
    public CustomProtocol() { }             
}
