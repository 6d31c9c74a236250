/// <summary>
/// Plain data holder with no behaviour: a function's line number, byte return type, parameter and
/// Autos variable lists, body lines and two string lists.
/// </summary>
public class Function
{
    public uint LineNumber;
    public string Name;
    public byte RetType;
    public ListEx<VarPair> Params = new ListEx<VarPair>();
    public ListEx<VarPair> Autos = new ListEx<VarPair>();
    public ListEx<Line> Lines = new ListEx<Line>();
    public ListEx<string> AsmsPrefix = new ListEx<string>();
    public ListEx<string> AsmsSuffix = new ListEx<string>();
}
