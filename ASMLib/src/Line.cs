/// <summary>
/// One statement of a function body: its zero-based source line, its tokens, what OutputStmts made
/// of it and the assembly that ToAsms made of that.
/// </summary>
public class Line
{
    public uint Ln;
    public ListEx<Token> Stmt;
    public OutputStmt OutputStmt;
    public ListEx<string> Asms = new ListEx<string>();
}
