/// <summary>
/// Groups a list of tokens under a single line number.
/// </summary>
public class TokenLine
{
    public uint LineNumber;
    public ListEx<Token> Tokens = new ListEx<Token>();
}
