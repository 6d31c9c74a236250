/*
 * Defines a line-numbered constant record, statement kinds and a static name-to-id lookup.
 */
using System.Collections.Generic;

public class Const
{
    public uint LineNumber;
    public ConstPair ConstVar;
}

public enum OutputStmtKind : int
{
    Nop,
    Goto,
    IfGoto,
    Do,
    AssignFn,
    Assign,
    AssignOp,
    Ret,
}

internal class Lookups { internal static Dictionary<string, int> NameIds; }
