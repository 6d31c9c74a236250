/// <summary>
/// A classified statement: its kind, the operator or function, the right-hand values (immediate
/// or variable name, with their types), the left-hand variable and the labels.
/// </summary>
public class OutputStmt
{
    public string Label;
    public OutputStmtKind Kind;
    public string OpOrFn;
    public ListEx<bool> RIsIm = new ListEx<bool>();
    public ListEx<string> RVals = new ListEx<string>();
    public ListEx<byte> RTypes = new ListEx<byte>();
    public string LVal;
    public byte LType;
    public string GotoLabel;
}
