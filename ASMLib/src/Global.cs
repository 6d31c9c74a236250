/// <summary>
/// Pairs one variable description with a line number and holds nothing else.
/// </summary>
public class Global
{
    public uint LineNumber;
    public VarPair Var;
}
