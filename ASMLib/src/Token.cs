/// <summary>
/// As a struct this is copied on assignment, and default(Token) has a null Val.
/// </summary>
public struct Token {
    public TokenType Type;
    public string Val;
    public Token(TokenType type, string val) {
        Type = type;
        Val = val;
    }
}
