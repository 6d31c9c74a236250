/// <summary>
/// A built-in's signature; RetType Err means it has no result.
/// </summary>
public class FunctionDef
{
    public string Name;
    public byte RetType;
    public ListEx<byte> ParamTypes = new ListEx<byte>();
}
