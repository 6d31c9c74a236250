/*
 * Compiles a line-oriented source language into assembly text, and can pass that text together
 * with a library assembly file to Assembler.Assemble. Compile runs the stages in a fixed order:
 * keyword setup, lexing each line with NextToken, splitting the token lines into const, global and
 * func sections, loading built-in signatures, checking every statement into an OutputStmt,
 * assigning addresses, and emitting each function's prefix, body and suffix lines. The stages
 * share the static lists FnDefs, Keys, Consts, Globals and FunctionList, so each stage reads what
 * earlier ones filled in. Every source error surfaces as MyException carrying a zero-based source
 * line index.
 */
using ASMLib;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

public static class Compiler {
    /// <summary>
    /// The single error type for compile failures here; it carries no message, only LineID. Lexing
    /// failures are wrapped with the index of the line in srcLines. Later stages pass a TokenLine's
    /// LineNumber or a Line's Ln, and both hold that same zero-based source index.
    /// </summary>
    public class MyException : Exception {
        public uint LineID = 0;
        public MyException(uint lineID) {
            LineID = lineID;
        }
    }

    /// <summary>
    /// Built-in signatures, rebuilt by SetupFuncDefs. OutputStmts searches this list before
    /// FunctionList, so a user function that shares a built-in's name is type-checked against the
    /// built-in's signature.
    /// </summary>
    public static ListEx<FunctionDef> FnDefs = new ListEx<FunctionDef>();
    /// <summary>
    /// Reserved words that MapTokenIdToKey turns from Id into Key tokens; SetupKeys fills it at the
    /// start of Compile.
    /// </summary>
    public static ListEx<String> Keys = new ListEx<String>();
    /// <summary>
    /// Named literals from the const block. References to them are replaced by their literal text
    /// in OutputStmts and never get an address.
    /// </summary>
    public static ListEx<Const> Consts = new ListEx<Const>();
    /// <summary>
    /// Global variables in declaration order. GenGlobalsAddrs lays them out in this order, and
    /// FindVar checks them before a function's own parameters and autos.
    /// </summary>
    public static ListEx<Global> Globals = new ListEx<Global>();
    /// <summary>
    /// User functions in source order, which is also the order of their code in the output. The
    /// list is complete before any statement is checked, so a function can call one that is defined
    /// later in the source.
    /// </summary>
    public static ListEx<Function> FunctionList = new ListEx<Function>();

    /// <summary>
    /// Returns the ConstPair of the first constant with this exact, already translated name, or
    /// null. Its Val is the literal text as lexed and translated, e.g. "true" for a source Y.
    /// </summary>
    public static Nullable<ConstPair> FindConst(string constName) {
        int i = Consts.FindIndex(x => x.ConstVar.Name == constName);
        if (i >= 0) { return Consts[i].ConstVar; }
        return null;
    }
    /// <summary>
    /// Looks a name up in the globals first, then in the function's parameters, then in its autos,
    /// and returns the first match or null. Because of this order, a global hides a parameter or
    /// auto of the same name. ToAsms reads Addr through this lookup, so the address passes must
    /// have run before any code is emitted.
    /// </summary>
    public static Nullable<VarPair> FindVar(Function fn, string varName) {
        int i;
        i = Globals.FindIndex(x => x.Var.Name == varName);
        if (i >= 0) { return Globals[i].Var; }
        i = fn.Params.FindIndex(x => x.Name == varName);
        if (i >= 0) { return fn.Params[i]; }
        i = fn.Autos.FindIndex(x => x.Name == varName);
        if (i >= 0) { return fn.Autos[i]; }
        return null;
    }
    /// <summary>
    /// Classifies literal text by shape alone and takes the lexer's validation as given.
    /// "true"/"false" are Bool. A three-character text opening with a backtick, such as `a`, is
    /// Char. Anything containing a dot is R, e.g. "-2.5". Everything else is Z, e.g. "42" or "-7".
    /// Only empty text yields Err.
    /// </summary>
    public static byte GetImType(string im) {
        if (im.Length <= 0) { return Types.Err; }
        if (im == "true" || im == "false") { return Types.Bool; }
        // NextToken always produces a char literal as backtick, one character, backtick, so its
        // length is exactly 3.
        if (im.Length == 3) {
            if (im[0] == '`') {
                return Types.Char;
            }
        }
        if (im.Contains(".")) { return Types.R; }
        return Types.Z;
    }
    /// <summary>
    /// Checks each body line of fn against the statement shapes in the order tested below and
    /// records kind and operands in a fresh OutputStmt. Only the first shape that matches is tried,
    /// and a line that matches none throws. Operands resolve the same way in every form: an Im
    /// token keeps its text with its literal type, an Id naming a constant is inlined as that
    /// constant's literal, and any other Id must be a variable, stored by name with its declared
    /// type. Types must match exactly, and no conversion is ever inserted.
    /// </summary>
    public static void OutputStmts(Function fn) {
        for (int i = 0; i <= fn.Lines.Max; i++) {
            // RIsIm, RVals and RTypes are filled together, so entry k in each describes operand k.
            fn.Lines[i].OutputStmt = new OutputStmt();

            // A line holding only a label token, such as |loop, marks a jump target; it becomes an
            // assembly label with no work of its own.
            if (fn.Lines[i].Stmt.Count == 1
            && fn.Lines[i].Stmt[0].Type == TokenType.Label) {
                // nop.
                fn.Lines[i].OutputStmt.Label = fn.Lines[i].Stmt[0].Val;
                fn.Lines[i].OutputStmt.Kind = OutputStmtKind.Nop;
            } else
            // do <operator/function>(<param-list>)
            if (fn.Lines[i].Stmt.Count >= 4
            && fn.Lines[i].Stmt[0].Type == TokenType.Key
            && fn.Lines[i].Stmt[0].Val == "do") {
                // do calls a built-in or user function and discards any result. For example, do
                // Debug(x) lexes as do, Debug, (, x and ).
                fn.Lines[i].OutputStmt.Kind = OutputStmtKind.Do;
                // <operator/function>
                if (fn.Lines[i].Stmt[1].Type != TokenType.Id) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                fn.Lines[i].OutputStmt.OpOrFn = fn.Lines[i].Stmt[1].Val;
                // (<param-list>)
                if (fn.Lines[i].Stmt[2].Type != TokenType.Op
                || fn.Lines[i].Stmt[2].Val != "("
                || fn.Lines[i].Stmt[fn.Lines[i].Stmt.Max].Type != TokenType.Op
                || fn.Lines[i].Stmt[fn.Lines[i].Stmt.Max].Val != ")") {
                    throw new MyException(fn.Lines[i].Ln);
                }
                // <param-list>
                // parameters
                if (fn.Lines[i].Stmt.Max - 1 - 3 >= 0) {
                    // The argument tokens are split at comma tokens. Each piece must be a single
                    // literal or identifier, so a piece such as a + 1 has three tokens and throws;
                    // its value must first be computed into a variable.
                    ListEx<ListEx<Token>> rawVals = fn.Lines[i].Stmt.Sub(3, fn.Lines[i].Stmt.Max - 1).Split(
                        new Token(TokenType.Op, ","), (a, b) => a.Type == b.Type && a.Val == b.Val);

                    foreach (ListEx<Token> rawVal in rawVals) {
                        if (rawVal.Count != 1
                        || (rawVal[0].Type != TokenType.Im && rawVal[0].Type != TokenType.Id)) {
                            throw new MyException(fn.Lines[i].Ln);
                        } else {
                            if (rawVal[0].Type == TokenType.Im) {
                                // A literal keeps its own text and is typed by its shape. Err can
                                // only come from empty text.
                                byte type = GetImType(rawVal[0].Val);
                                if (type == Types.Err) {
                                    throw new MyException(fn.Lines[i].Ln);
                                }
                                fn.Lines[i].OutputStmt.RIsIm.Add(true);
                                fn.Lines[i].OutputStmt.RVals.Add(rawVal[0].Val);
                                fn.Lines[i].OutputStmt.RTypes.Add(type);
                            } else
                            if (rawVal[0].Type == TokenType.Id) {
                                // An identifier that names a constant is inlined: RIsIm is true
                                // and RVals takes the constant's literal, so no address is needed
                                // later. Constants are searched before variables, so a constant
                                // hides a variable of the same name here.
                                Nullable<ConstPair> cnst = Compiler.FindConst(rawVal[0].Val);
                                if (cnst != null) {
                                    fn.Lines[i].OutputStmt.RIsIm.Add(true);
                                    fn.Lines[i].OutputStmt.RVals.Add(cnst.Value.Val);
                                    fn.Lines[i].OutputStmt.RTypes.Add(Compiler.GetImType(cnst.Value.Val));
                                } else {
                                    // Otherwise the name must be a global, parameter or auto. Only
                                    // its name is stored here; ToAsms looks up its address after
                                    // the address passes have run.
                                    Nullable<VarPair> var = Compiler.FindVar(fn, rawVal[0].Val);
                                    if (var == null) {
                                        throw new MyException(fn.Lines[i].Ln);
                                    }
                                    fn.Lines[i].OutputStmt.RIsIm.Add(false);
                                    fn.Lines[i].OutputStmt.RVals.Add(var.Value.Name);
                                    fn.Lines[i].OutputStmt.RTypes.Add(var.Value.Type);
                                }
                            }
                        }
                    }
                }

                // Built-ins are matched first. For them, only arity and the type at each position
                // are checked, because do drops any return value.
                int index1 = FnDefs.FindIndex(x => x.Name == fn.Lines[i].OutputStmt.OpOrFn);
                if (index1 >= 0) { // operator.
                    // check parameter count.
                    if (FnDefs[index1].ParamTypes.Count != fn.Lines[i].OutputStmt.RVals.Count) { throw new MyException(fn.Lines[i].Ln); }
                    // check parameters' type.
                    for (int k = 0; k <= fn.Lines[i].OutputStmt.RVals.Max; k++) {
                        // Each argument's type must equal the declared type exactly, so passing
                        // the Z literal 1 where R is expected throws; it must be written 1.0.
                        if (fn.Lines[i].OutputStmt.RTypes[k] != FnDefs[index1].ParamTypes[k]) { throw new MyException(fn.Lines[i].Ln); }
                    }
                } else {
                    // The name is not a built-in, so a user function is looked up by name. A name
                    // found in neither list throws.
                    int index2 = FunctionList.FindIndex(x => x.Name == fn.Lines[i].OutputStmt.OpOrFn);
                    if (index2 >= 0) { // function.
                        // check parameter count.
                        if (FunctionList[index2].Params.Count != fn.Lines[i].OutputStmt.RVals.Count) { throw new MyException(fn.Lines[i].Ln); }
                        // check parameters' type.
                        for (int k = 0; k <= fn.Lines[i].OutputStmt.RVals.Max; k++) {
                            // User function arguments are compared position by position with the
                            // types declared in the func header.
                            if (fn.Lines[i].OutputStmt.RTypes[k] != FunctionList[index2].Params[k].Type) { throw new MyException(fn.Lines[i].Ln); }
                        }
                    } else {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                }
            } else
            // <left-val> ← <function>(<param-list>)
            if (fn.Lines[i].Stmt.Count >= 5
            && fn.Lines[i].Stmt[1].Type == TokenType.Op
            && fn.Lines[i].Stmt[1].Val == "←"
            && fn.Lines[i].Stmt[3].Type == TokenType.Op
            && fn.Lines[i].Stmt[3].Val == "(") {
                // Assignment from a call, e.g. y ← Sin(x), which lexes as y, ←, Sin, (, x and ),
                // with the argument list starting at index 4. This shape is tested before the
                // plain and operator assignments, so a five-token line whose fourth token is (,
                // such as y ← f(), lands here.
                fn.Lines[i].OutputStmt.Kind = OutputStmtKind.AssignFn;
                // <function>
                if (fn.Lines[i].Stmt[2].Type != TokenType.Id) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                fn.Lines[i].OutputStmt.OpOrFn = fn.Lines[i].Stmt[2].Val;
                // <left-val>
                if (fn.Lines[i].Stmt[0].Type != TokenType.Id) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                // The target must be a variable. FindVar does not search constants, so a constant
                // can never be assigned.
                Nullable<VarPair> var0 = Compiler.FindVar(fn, fn.Lines[i].Stmt[0].Val);
                if (var0 == null) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                fn.Lines[i].OutputStmt.LVal = var0.Value.Name;
                fn.Lines[i].OutputStmt.LType = var0.Value.Type;
                // (<param-list>)
                if (fn.Lines[i].Stmt[3].Type != TokenType.Op
                || fn.Lines[i].Stmt[3].Val != "("
                || fn.Lines[i].Stmt[fn.Lines[i].Stmt.Max].Type != TokenType.Op
                || fn.Lines[i].Stmt[fn.Lines[i].Stmt.Max].Val != ")") {
                    throw new MyException(fn.Lines[i].Ln);
                }
                // <param-list>
                // parameters
                if (fn.Lines[i].Stmt.Max - 1 - 4 >= 0) {
                    ListEx<ListEx<Token>> rawVals = fn.Lines[i].Stmt.Sub(4, fn.Lines[i].Stmt.Max - 1).Split(
                        new Token(TokenType.Op, ","), (a, b) => a.Type == b.Type && a.Val == b.Val);

                    foreach (ListEx<Token> rawVal in rawVals) {
                        if (rawVal.Count != 1
                        || (rawVal[0].Type != TokenType.Im && rawVal[0].Type != TokenType.Id)) {
                            throw new MyException(fn.Lines[i].Ln);
                        } else {
                            if (rawVal[0].Type == TokenType.Im) {
                                byte type = GetImType(rawVal[0].Val);
                                if (type == Types.Err) {
                                    throw new MyException(fn.Lines[i].Ln);
                                }
                                fn.Lines[i].OutputStmt.RIsIm.Add(true);
                                fn.Lines[i].OutputStmt.RVals.Add(rawVal[0].Val);
                                fn.Lines[i].OutputStmt.RTypes.Add(type);
                            } else
                            if (rawVal[0].Type == TokenType.Id) {
                                // Constants are inlined here exactly as in the do form.
                                Nullable<ConstPair> cnst = Compiler.FindConst(rawVal[0].Val);
                                if (cnst != null) {
                                    fn.Lines[i].OutputStmt.RIsIm.Add(true);
                                    fn.Lines[i].OutputStmt.RVals.Add(cnst.Value.Val);
                                    fn.Lines[i].OutputStmt.RTypes.Add(Compiler.GetImType(cnst.Value.Val));
                                } else {
                                    Nullable<VarPair> var = Compiler.FindVar(fn, rawVal[0].Val);
                                    if (var == null) {
                                        throw new MyException(fn.Lines[i].Ln);
                                    }
                                    fn.Lines[i].OutputStmt.RIsIm.Add(false);
                                    fn.Lines[i].OutputStmt.RVals.Add(var.Value.Name);
                                    fn.Lines[i].OutputStmt.RTypes.Add(var.Value.Type);
                                }
                            }
                        }
                    }
                }

                int index1 = FnDefs.FindIndex(x => x.Name == fn.Lines[i].OutputStmt.OpOrFn);
                if (index1 >= 0) { // operator.
                    // check return type and parameter count.
                    if (fn.Lines[i].OutputStmt.LType != FnDefs[index1].RetType) { throw new MyException(fn.Lines[i].Ln); }
                    if (FnDefs[index1].ParamTypes.Count != fn.Lines[i].OutputStmt.RVals.Count) { throw new MyException(fn.Lines[i].Ln); }
                    // check parameters' type.
                    for (int k = 0; k <= fn.Lines[i].OutputStmt.RVals.Max; k++) {
                        if (fn.Lines[i].OutputStmt.RTypes[k] != FnDefs[index1].ParamTypes[k]) { throw new MyException(fn.Lines[i].Ln); }
                    }
                } else {
                    int index2 = FunctionList.FindIndex(x => x.Name == fn.Lines[i].OutputStmt.OpOrFn);
                    if (index2 >= 0) { // function.
                        // check return type and parameter count.
                        if (fn.Lines[i].OutputStmt.LType != FunctionList[index2].RetType) { throw new MyException(fn.Lines[i].Ln); }
                        if (FunctionList[index2].Params.Count != fn.Lines[i].OutputStmt.RVals.Count) { throw new MyException(fn.Lines[i].Ln); }
                        // check parameters' type.
                        for (int k = 0; k <= fn.Lines[i].OutputStmt.RVals.Max; k++) {
                            if (fn.Lines[i].OutputStmt.RTypes[k] != FunctionList[index2].Params[k].Type) { throw new MyException(fn.Lines[i].Ln); }
                        }
                    } else {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                }
            }
            else
            // <left-val> ← <right-val>
            if (fn.Lines[i].Stmt.Count == 3
            && fn.Lines[i].Stmt[1].Type == TokenType.Op
            && fn.Lines[i].Stmt[1].Val == "←") {
                // A plain copy, such as x ← 3, x ← c or x ← y: exactly three tokens with ← in the
                // middle.
                fn.Lines[i].OutputStmt.Kind = OutputStmtKind.Assign;
                if (fn.Lines[i].Stmt[0].Type != TokenType.Id) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                // As in the call form, the target must be a variable and cannot be a constant.
                Nullable<VarPair> var0 = Compiler.FindVar(fn, fn.Lines[i].Stmt[0].Val);
                if (var0 == null) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                fn.Lines[i].OutputStmt.LVal = var0.Value.Name;
                fn.Lines[i].OutputStmt.LType = var0.Value.Type;

                // The source may be a literal, a constant (inlined) or a variable; any other token
                // kind, such as a label, throws below.
                if (fn.Lines[i].Stmt[2].Type == TokenType.Im) {
                    byte type = GetImType(fn.Lines[i].Stmt[2].Val);
                    if (type == Types.Err) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    fn.Lines[i].OutputStmt.RIsIm.Add(true);
                    fn.Lines[i].OutputStmt.RVals.Add(fn.Lines[i].Stmt[2].Val);
                    fn.Lines[i].OutputStmt.RTypes.Add(type);
                } else
                if (fn.Lines[i].Stmt[2].Type == TokenType.Id) {
                    Nullable<ConstPair> cnst = Compiler.FindConst(fn.Lines[i].Stmt[2].Val);
                    if (cnst != null) {
                        fn.Lines[i].OutputStmt.RIsIm.Add(true);
                        fn.Lines[i].OutputStmt.RVals.Add(cnst.Value.Val);
                        fn.Lines[i].OutputStmt.RTypes.Add(Compiler.GetImType(cnst.Value.Val));
                    } else {
                        Nullable<VarPair> var1 = Compiler.FindVar(fn, fn.Lines[i].Stmt[2].Val);
                        if (var1 == null) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                        fn.Lines[i].OutputStmt.RIsIm.Add(false);
                        fn.Lines[i].OutputStmt.RVals.Add(var1.Value.Name);
                        fn.Lines[i].OutputStmt.RTypes.Add(var1.Value.Type);
                    }
                } else {
                    throw new MyException(fn.Lines[i].Ln);
                }

                // check type compatilibility.
                if (fn.Lines[i].OutputStmt.LType != fn.Lines[i].OutputStmt.RTypes[0]) {
                    throw new MyException(fn.Lines[i].Ln);
                }
            }
            else
            // <left-val> ← <operator-name> <right-val 1> <right-val 2>
            if (fn.Lines[i].Stmt.Count == 5
            && fn.Lines[i].Stmt[1].Type == TokenType.Op
            && fn.Lines[i].Stmt[1].Val == "←"
            && fn.Lines[i].Stmt[3].Type == TokenType.Op
            && fn.Lines[i].Stmt[3].Val != "(") {
                // A binary operation written infix, e.g. c ← a + b, which lexes as c, ←, a, + and
                // b: the operator is at index 3 and the operands are at indexes 2 and 4. A
                // negative literal must be spaced from the operand before it. For example, c ← a
                // -1 lexes -1 as one literal, which gives four tokens and matches no shape.
                fn.Lines[i].OutputStmt.Kind = OutputStmtKind.AssignOp;
                if (fn.Lines[i].Stmt[3].Type != TokenType.Op) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                fn.Lines[i].OutputStmt.OpOrFn = fn.Lines[i].Stmt[3].Val;
                if (fn.Lines[i].Stmt[0].Type != TokenType.Id) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                Nullable<VarPair> var0 = Compiler.FindVar(fn, fn.Lines[i].Stmt[0].Val);
                if (var0 == null) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                fn.Lines[i].OutputStmt.LVal = var0.Value.Name;
                fn.Lines[i].OutputStmt.LType = var0.Value.Type;

                // The first operand fills index 0 of the operand lists, resolved as in the other
                // forms.
                if (fn.Lines[i].Stmt[2].Type == TokenType.Im) {
                    byte type = GetImType(fn.Lines[i].Stmt[2].Val);
                    if (type == Types.Err) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    fn.Lines[i].OutputStmt.RIsIm.Add(true);
                    fn.Lines[i].OutputStmt.RVals.Add(fn.Lines[i].Stmt[2].Val);
                    fn.Lines[i].OutputStmt.RTypes.Add(type);
                } else
                if (fn.Lines[i].Stmt[2].Type == TokenType.Id) {
                    Nullable<ConstPair> cnst = Compiler.FindConst(fn.Lines[i].Stmt[2].Val);
                    if (cnst != null) {
                        fn.Lines[i].OutputStmt.RIsIm.Add(true);
                        fn.Lines[i].OutputStmt.RVals.Add(cnst.Value.Val);
                        fn.Lines[i].OutputStmt.RTypes.Add(Compiler.GetImType(cnst.Value.Val));
                    } else {
                        Nullable<VarPair> var1 = Compiler.FindVar(fn, fn.Lines[i].Stmt[2].Val);
                        if (var1 == null) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                        fn.Lines[i].OutputStmt.RIsIm.Add(false);
                        fn.Lines[i].OutputStmt.RVals.Add(var1.Value.Name);
                        fn.Lines[i].OutputStmt.RTypes.Add(var1.Value.Type);
                    }
                } else {
                    throw new MyException(fn.Lines[i].Ln);
                }

                // The second operand fills index 1, which the type rules and ToAsms read as the
                // right-hand value.
                if (fn.Lines[i].Stmt[4].Type == TokenType.Im) {
                    byte type = GetImType(fn.Lines[i].Stmt[4].Val);
                    if (type == Types.Err) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    fn.Lines[i].OutputStmt.RIsIm.Add(true);
                    fn.Lines[i].OutputStmt.RVals.Add(fn.Lines[i].Stmt[4].Val);
                    fn.Lines[i].OutputStmt.RTypes.Add(type);
                } else
                if (fn.Lines[i].Stmt[4].Type == TokenType.Id) {
                    Nullable<ConstPair> cnst = Compiler.FindConst(fn.Lines[i].Stmt[4].Val);
                    if (cnst != null) {
                        fn.Lines[i].OutputStmt.RIsIm.Add(true);
                        fn.Lines[i].OutputStmt.RVals.Add(cnst.Value.Val);
                        fn.Lines[i].OutputStmt.RTypes.Add(Compiler.GetImType(cnst.Value.Val));
                    } else {
                        Nullable<VarPair> var1 = Compiler.FindVar(fn, fn.Lines[i].Stmt[4].Val);
                        if (var1 == null) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                        fn.Lines[i].OutputStmt.RIsIm.Add(false);
                        fn.Lines[i].OutputStmt.RVals.Add(var1.Value.Name);
                        fn.Lines[i].OutputStmt.RTypes.Add(var1.Value.Type);
                    }
                } else {
                    throw new MyException(fn.Lines[i].Ln);
                }

                // check type compatilibility.
                if (fn.Lines[i].OutputStmt.OpOrFn == "+"
                || fn.Lines[i].OutputStmt.OpOrFn == "-"
                || fn.Lines[i].OutputStmt.OpOrFn == "*"
                || fn.Lines[i].OutputStmt.OpOrFn == "÷") {
                    if (fn.Lines[i].OutputStmt.LType != Types.Z
                    && fn.Lines[i].OutputStmt.LType != Types.R) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    if (fn.Lines[i].OutputStmt.LType == Types.Z) {
                        if (fn.Lines[i].OutputStmt.RTypes[0] != Types.Z
                        || fn.Lines[i].OutputStmt.RTypes[1] != Types.Z) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                    } else if (fn.Lines[i].OutputStmt.LType == Types.R) {
                        if (fn.Lines[i].OutputStmt.RTypes[0] != Types.R
                        || fn.Lines[i].OutputStmt.RTypes[1] != Types.R) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                    }
                } else
                if (fn.Lines[i].OutputStmt.OpOrFn == "^") {
                    if (fn.Lines[i].OutputStmt.LType != Types.R) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    if (fn.Lines[i].OutputStmt.RTypes[0] != Types.R
                    || fn.Lines[i].OutputStmt.RTypes[1] != Types.R) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                } else
                if (fn.Lines[i].OutputStmt.OpOrFn == "&"
                || fn.Lines[i].OutputStmt.OpOrFn == ":"
                || fn.Lines[i].OutputStmt.OpOrFn == "~") {
                    if (fn.Lines[i].OutputStmt.LType != Types.Bool
                    && fn.Lines[i].OutputStmt.LType != Types.Z) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    if (fn.Lines[i].OutputStmt.LType == Types.Bool) {
                        if (fn.Lines[i].OutputStmt.RTypes[0] != Types.Bool
                        || fn.Lines[i].OutputStmt.RTypes[1] != Types.Bool) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                    } else if (fn.Lines[i].OutputStmt.LType == Types.Z) {
                        if (fn.Lines[i].OutputStmt.RTypes[0] != Types.Z
                        || fn.Lines[i].OutputStmt.RTypes[1] != Types.Z) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                    }
                } else
                if (fn.Lines[i].OutputStmt.OpOrFn == "="
                || fn.Lines[i].OutputStmt.OpOrFn == "≠") {
                    if (fn.Lines[i].OutputStmt.LType != Types.Bool) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    if (fn.Lines[i].OutputStmt.RTypes[0] != fn.Lines[i].OutputStmt.RTypes[1]) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                } else
                if (fn.Lines[i].OutputStmt.OpOrFn == "<"
                || fn.Lines[i].OutputStmt.OpOrFn == ">"
                || fn.Lines[i].OutputStmt.OpOrFn == "≤"
                || fn.Lines[i].OutputStmt.OpOrFn == "≥") {
                    if (fn.Lines[i].OutputStmt.LType != Types.Bool) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    if (fn.Lines[i].OutputStmt.RTypes[0] == Types.Z) {
                        if (fn.Lines[i].OutputStmt.RTypes[1] != Types.Z) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                    } else if (fn.Lines[i].OutputStmt.RTypes[0] == Types.R) {
                        if (fn.Lines[i].OutputStmt.RTypes[1] != Types.R) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                    } else {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                } else {
                    throw new MyException(fn.Lines[i].Ln);
                }
            } else
            // goto <label>
            if (fn.Lines[i].Stmt.Count == 2
            && fn.Lines[i].Stmt[0].Type == TokenType.Key
            && fn.Lines[i].Stmt[0].Val == "goto") {
                // An unconditional jump to a label, e.g. goto |loop. Only the token kind is
                // checked here; ToAsms joins the label text to the function name.
                fn.Lines[i].OutputStmt.Kind = OutputStmtKind.Goto;
                if (fn.Lines[i].Stmt[1].Type != TokenType.Label) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                fn.Lines[i].OutputStmt.GotoLabel = fn.Lines[i].Stmt[1].Val;
            } else
            // if <val> goto <label>
            if (fn.Lines[i].Stmt.Count == 4
            && fn.Lines[i].Stmt[0].Type == TokenType.Key
            && fn.Lines[i].Stmt[0].Val == "if"
            && fn.Lines[i].Stmt[2].Type == TokenType.Key
            && fn.Lines[i].Stmt[2].Val == "goto") {
                // A conditional jump, e.g. if done goto |end. The condition is a single operand
                // whose type must be Bool, so a Z value cannot serve as a condition.
                fn.Lines[i].OutputStmt.Kind = OutputStmtKind.IfGoto;
                if (fn.Lines[i].Stmt[3].Type != TokenType.Label) {
                    throw new MyException(fn.Lines[i].Ln);
                }
                fn.Lines[i].OutputStmt.GotoLabel = fn.Lines[i].Stmt[3].Val;
                if (fn.Lines[i].Stmt[1].Type == TokenType.Im) {
                    byte type = GetImType(fn.Lines[i].Stmt[1].Val);
                    if (type == Types.Err) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    fn.Lines[i].OutputStmt.RIsIm.Add(true);
                    fn.Lines[i].OutputStmt.RVals.Add(fn.Lines[i].Stmt[1].Val);
                    fn.Lines[i].OutputStmt.RTypes.Add(type);
                } else
                if (fn.Lines[i].Stmt[1].Type == TokenType.Id) {
                    Nullable<ConstPair> cnst = Compiler.FindConst(fn.Lines[i].Stmt[1].Val);
                    if (cnst != null) {
                        fn.Lines[i].OutputStmt.RIsIm.Add(true);
                        fn.Lines[i].OutputStmt.RVals.Add(cnst.Value.Val);
                        fn.Lines[i].OutputStmt.RTypes.Add(Compiler.GetImType(cnst.Value.Val));
                    } else {
                        Nullable<VarPair> var0 = Compiler.FindVar(fn, fn.Lines[i].Stmt[1].Val);
                        if (var0 == null) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                        fn.Lines[i].OutputStmt.RIsIm.Add(false);
                        fn.Lines[i].OutputStmt.RVals.Add(var0.Value.Name);
                        fn.Lines[i].OutputStmt.RTypes.Add(var0.Value.Type);
                    }
                } else {
                    throw new MyException(fn.Lines[i].Ln);
                }
                if (fn.Lines[i].OutputStmt.RTypes[0] != Types.Bool) {
                    throw new MyException(fn.Lines[i].Ln);
                }
            } else
            // ret
            if (fn.Lines[i].Stmt.Count == 1
            && fn.Lines[i].Stmt[0].Type == TokenType.Key
            && fn.Lines[i].Stmt[0].Val == "ret") {
                fn.Lines[i].OutputStmt.Kind = OutputStmtKind.Ret;
                // A function with a declared return type must return a value.
                if (fn.RetType != Types.Err) {
                    throw new MyException(fn.Lines[i].Ln);
                }
            } else
            // ret <val>
            if (fn.Lines[i].Stmt.Count == 2
            && fn.Lines[i].Stmt[0].Type == TokenType.Key
            && fn.Lines[i].Stmt[0].Val == "ret") {
                // A return with a value, whose type must equal the function's declared return
                // type. In a function declared without ∈ type, RetType is Err, which no literal,
                // constant or variable has, so a value return there throws.
                fn.Lines[i].OutputStmt.Kind = OutputStmtKind.Ret;
                if (fn.Lines[i].Stmt[1].Type == TokenType.Im) {
                    byte type = GetImType(fn.Lines[i].Stmt[1].Val);
                    if (type == Types.Err) {
                        throw new MyException(fn.Lines[i].Ln);
                    }
                    fn.Lines[i].OutputStmt.RIsIm.Add(true);
                    fn.Lines[i].OutputStmt.RVals.Add(fn.Lines[i].Stmt[1].Val);
                    fn.Lines[i].OutputStmt.RTypes.Add(type);
                } else
                if (fn.Lines[i].Stmt[1].Type == TokenType.Id) {
                    Nullable<ConstPair> cnst = Compiler.FindConst(fn.Lines[i].Stmt[1].Val);
                    if (cnst != null) {
                        fn.Lines[i].OutputStmt.RIsIm.Add(true);
                        fn.Lines[i].OutputStmt.RVals.Add(cnst.Value.Val);
                        fn.Lines[i].OutputStmt.RTypes.Add(Compiler.GetImType(cnst.Value.Val));
                    } else {
                        Nullable<VarPair> var0 = Compiler.FindVar(fn, fn.Lines[i].Stmt[1].Val);
                        if (var0 == null) {
                            throw new MyException(fn.Lines[i].Ln);
                        }
                        fn.Lines[i].OutputStmt.RIsIm.Add(false);
                        fn.Lines[i].OutputStmt.RVals.Add(var0.Value.Name);
                        fn.Lines[i].OutputStmt.RTypes.Add(var0.Value.Type);
                    }
                } else {
                    throw new MyException(fn.Lines[i].Ln);
                }
                if (fn.Lines[i].OutputStmt.RTypes[0] != fn.RetType) {
                    throw new MyException(fn.Lines[i].Ln);
                }
            } else {
                // A line that matches no shape, such as a lone identifier, reports its source
                // line.
                throw new MyException(fn.Lines[i].Ln);
            }
        }
    }
    /// <summary>
    /// Rebuilds the table of built-in signatures that calls are checked against. Each entry gives
    /// the name as it reads after TransId, the return type (Err means no value, so such an entry is
    /// usable only through do) and the parameter types in call order. Clearing first keeps repeated
    /// compiles from adding duplicates. The entries carry no code; a call to one goes to the label
    /// φ followed by its name.
    /// </summary>
    public static void SetupFuncDefs() {
        FnDefs.Clear();
        FnDefs.Add(new FunctionDef());
        // End has no parameters and no return value, so the only accepted call is do End().
        FnDefs.End.Name = "End"; FnDefs.End.RetType = Types.Err;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Z2R"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "R2Z"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Z2Char"; FnDefs.End.RetType = Types.Char;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Char2Z"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Char);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Mod"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        // Names that contain ι come from an underscore in the source: _NotBool reaches ιNotBool
        // and Mouse_dZ reaches MouseιdZ.
        FnDefs.End.Name = "ιNotBool"; FnDefs.End.RetType = Types.Bool;
        FnDefs.End.ParamTypes.Add(Types.Bool);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ιNotZ"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ShiftLeft"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ShiftRight"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Log"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Sin"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Cos"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Tan"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArcSin"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArcCos"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArcTan"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        // Entries that add no parameter types take no arguments, so calls need empty parentheses,
        // e.g. r ← Rnd() with r ∈ R.
        FnDefs.End.Name = "Rnd"; FnDefs.End.RetType = Types.R;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "RndInit"; FnDefs.End.RetType = Types.Err;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Tick"; FnDefs.End.RetType = Types.R;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "TickShang"; FnDefs.End.RetType = Types.R;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Delete"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Size"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "DoEvents"; FnDefs.End.RetType = Types.Err;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Debug"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ExDelete"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        // The string conversions take and return Z values; the only type codes that TransType
        // produces are Bool, Char, Z and R.
        FnDefs.End.Name = "Z2Str"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Z2StrB"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Z2StrH"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "R2Str"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Str2Z"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StrB2Z"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StrH2Z"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Str2R"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        // Arity is enforced exactly with no defaults, so ArrayCopy always needs five Z arguments.
        FnDefs.End.Name = "ArrayCopy"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayCompare"; FnDefs.End.RetType = Types.Bool;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "CreateReader"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "CreateWriter"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "CloseReader"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "CloseWriter"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ReaderLen"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ReadBool"; FnDefs.End.RetType = Types.Bool;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ReadChar"; FnDefs.End.RetType = Types.Char;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ReadZ"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ReadR"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ReadArray"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "WriteBool"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Bool);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "WriteChar"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Char);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "WriteZ"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "WriteR"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "WriteArray"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Key"; FnDefs.End.RetType = Types.Bool;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Left"; FnDefs.End.RetType = Types.Bool;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Right"; FnDefs.End.RetType = Types.Bool;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Middle"; FnDefs.End.RetType = Types.Bool;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "MouseιdZ"; FnDefs.End.RetType = Types.Z;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "MouseX"; FnDefs.End.RetType = Types.Z;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "MouseY"; FnDefs.End.RetType = Types.Z;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Clear"; FnDefs.End.RetType = Types.Err;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Present"; FnDefs.End.RetType = Types.Err;
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "CreateSurface"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Bool);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "SurfaceDX"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "SurfaceDY"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        // Blt takes ten arguments, so a call to it loads them into x0 through x9 before pushing
        // them.
        FnDefs.End.Name = "Blt"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Bool);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "DrawLine"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "DrawBox"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Bool);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "DrawRBox"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Bool);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "DrawEllipse"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Bool);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "DrawText"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "CreateSoundBuffer"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "GetVolume"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "SetVolume"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Play"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Bool);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "Stop"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayCharCreate"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayCharGet"; FnDefs.End.RetType = Types.Char;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayCharSet"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Char);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayCharLen"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayZCreate"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayZGet"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayZSet"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayZLen"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayRCreate"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayRGet"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayRSet"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.R);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "ArrayRLen"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StructCreate"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StructBoolGet"; FnDefs.End.RetType = Types.Bool;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StructBoolSet"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Bool);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StructCharGet"; FnDefs.End.RetType = Types.Char;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StructCharSet"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Char);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StructZGet"; FnDefs.End.RetType = Types.Z;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StructZSet"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StructRGet"; FnDefs.End.RetType = Types.R;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.Add(new FunctionDef());
        FnDefs.End.Name = "StructRSet"; FnDefs.End.RetType = Types.Err;
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.Z);
        FnDefs.End.ParamTypes.Add(Types.R);
    }
    /// <summary>
    /// Emits assembly text for one checked function into three places: AsmsPrefix (entry label and
    /// auto slots), each Line's Asms, and AsmsSuffix (the shared exit). Calls push their arguments,
    /// and the callee leaves its result in x0, so discarding pops and the exit path use x1 and keep
    /// x0 intact. Operand text is either the literal itself or the variable's address from FindVar.
    /// Each type byte is appended to a mnemonic as its decimal value. OutputStmts and both address
    /// passes must have run first.
    /// </summary>
    public static void ToAsms(Function fn) {
        // The entry label is φ plus the function name; callers reach it with a mov of φname into
        // x0 followed by call x0.
        fn.AsmsPrefix.Add("φ" + fn.Name + ": nop");
        // One push per auto reserves its stack slot, in declaration order. Only the slot matters,
        // not the value x0 happens to hold.
        for (int k = 0; k <= fn.Autos.Max; k++) {
            fn.AsmsPrefix.Add("push" + fn.Autos[k].Type + " x0");
        }
        for (int i = 0; i <= fn.Lines.Max; i++) {
            // Example: do Debug(n) with n a global at [0], and <z> standing for Types.Z's number,
            // emits mov<z> x0, [0]; push<z> x0; mov<z> x0, φDebug; call x0; pop<z> x1.
            if (fn.Lines[i].OutputStmt.Kind == OutputStmtKind.Do) {
                // All arguments are read into x0 onward before any push. Parameter and auto
                // addresses are fixed [sp-N] offsets, and they would point elsewhere once pushing
                // moves the stack.
                for (int j = 0; j <= fn.Lines[i].OutputStmt.RVals.Max; j++) {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[j] + " x" + j + ", " + (fn.Lines[i].OutputStmt.RIsIm[j] ? fn.Lines[i].OutputStmt.RVals[j] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[j]).Value.Addr));
                }
                for (int j = 0; j <= fn.Lines[i].OutputStmt.RVals.Max; j++) {
                    fn.Lines[i].Asms.Add("push" + fn.Lines[i].OutputStmt.RTypes[j] + " x" + j);
                }
                // The call target is loaded only after the pushes, because x0 still held the first
                // argument until then.
                fn.Lines[i].Asms.Add("mov" + Types.Z + " x0, φ" + fn.Lines[i].OutputStmt.OpOrFn);
                fn.Lines[i].Asms.Add("call x0");
                // The arguments are popped in reverse to drop them and restore the stack. They go
                // to x1 so that x0, holding the callee's result, survives.
                for (int j = fn.Lines[i].OutputStmt.RVals.Max; j >= 0; j--) {
                    fn.Lines[i].Asms.Add("pop" + fn.Lines[i].OutputStmt.RTypes[j] + " x1");
                }
            } else
            if (fn.Lines[i].OutputStmt.Kind == OutputStmtKind.AssignFn) {
                for (int j = 0; j <= fn.Lines[i].OutputStmt.RVals.Max; j++) {
                    // Arguments are handled exactly as in do; only the store of x0 afterwards
                    // differs.
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[j] + " x" + j + ", " + (fn.Lines[i].OutputStmt.RIsIm[j] ? fn.Lines[i].OutputStmt.RVals[j] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[j]).Value.Addr));
                }
                for (int j = 0; j <= fn.Lines[i].OutputStmt.RVals.Max; j++) {
                    fn.Lines[i].Asms.Add("push" + fn.Lines[i].OutputStmt.RTypes[j] + " x" + j);
                }
                fn.Lines[i].Asms.Add("mov" + Types.Z + " x0, φ" + fn.Lines[i].OutputStmt.OpOrFn);
                fn.Lines[i].Asms.Add("call x0");
                for (int j = fn.Lines[i].OutputStmt.RVals.Max; j >= 0; j--) {
                    fn.Lines[i].Asms.Add("pop" + fn.Lines[i].OutputStmt.RTypes[j] + " x1");
                }
                // The result is stored only after the pops, so the target's [sp-N] address refers
                // to the same stack position it was computed for.
                fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
            } else
            if (fn.Lines[i].OutputStmt.Kind == OutputStmtKind.Assign) {
                // A plain assignment is a single mov of the literal or source address into the
                // target's address, typed by the target.
                fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", " + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
            } else
            if (fn.Lines[i].OutputStmt.Kind == OutputStmtKind.AssignOp) {
                // Each operator loads its operands into x1 and x2, computes into x0 and stores x0
                // to the target. With all Z, c ← a + b becomes a mov of a into x1, a mov of b into
                // x2, add into x0, and a mov of x0 to c's address.
                if (fn.Lines[i].OutputStmt.OpOrFn == "+") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("add" + fn.Lines[i].OutputStmt.LType + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "-") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("sub" + fn.Lines[i].OutputStmt.LType + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "*") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("mul" + fn.Lines[i].OutputStmt.LType + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "÷") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("div" + fn.Lines[i].OutputStmt.LType + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "^") {
                    // ^ always uses R moves and an untyped pow instruction, which matches the
                    // check that every operand is R.
                    fn.Lines[i].Asms.Add("mov" + Types.R + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + Types.R + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("pow x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + Types.R + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "&") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("and" + fn.Lines[i].OutputStmt.LType + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == ":") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("or" + fn.Lines[i].OutputStmt.LType + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "~") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("xor" + fn.Lines[i].OutputStmt.LType + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.LType + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "=") {
                    // Comparisons type the loads and the compare by the operands, but always store
                    // a Bool result.
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[0] + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[1] + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("eq" + fn.Lines[i].OutputStmt.RTypes[0] + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + Types.Bool + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "≠") {
                    // ≠ is eq followed by not: the operands go to x2 and x3, the equality lands in
                    // x1, and its negation lands in x0.
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[0] + " x2," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[1] + " x3," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("eq" + fn.Lines[i].OutputStmt.RTypes[0] + " x1, x2, x3");
                    fn.Lines[i].Asms.Add("not" + Types.Bool + " x0, x1");
                    fn.Lines[i].Asms.Add("mov" + Types.Bool + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "<") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[0] + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[1] + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("lt" + fn.Lines[i].OutputStmt.RTypes[0] + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + Types.Bool + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == ">") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[0] + " x1," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[1] + " x2," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("gt" + fn.Lines[i].OutputStmt.RTypes[0] + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + Types.Bool + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "≤") {
                    // ≤ is lt or eq on the same operands in x3 and x4: x1 and x2 hold the two
                    // tests and are combined into x0. ≥ below does the same with gt.
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[0] + " x3," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[1] + " x4," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("lt" + fn.Lines[i].OutputStmt.RTypes[0] + " x1, x3, x4");
                    fn.Lines[i].Asms.Add("eq" + fn.Lines[i].OutputStmt.RTypes[0] + " x2, x3, x4");
                    fn.Lines[i].Asms.Add("or" + Types.Bool + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + Types.Bool + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                } else if (fn.Lines[i].OutputStmt.OpOrFn == "≥") {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[0] + " x3," + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[1] + " x4," + (fn.Lines[i].OutputStmt.RIsIm[1] ? fn.Lines[i].OutputStmt.RVals[1] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[1]).Value.Addr));
                    fn.Lines[i].Asms.Add("gt" + fn.Lines[i].OutputStmt.RTypes[0] + " x1, x3, x4");
                    fn.Lines[i].Asms.Add("eq" + fn.Lines[i].OutputStmt.RTypes[0] + " x2, x3, x4");
                    fn.Lines[i].Asms.Add("or" + Types.Bool + " x0, x1, x2");
                    fn.Lines[i].Asms.Add("mov" + Types.Bool + " " + Compiler.FindVar(fn, fn.Lines[i].OutputStmt.LVal).Value.Addr + ", x0");
                }
            } else
            if (fn.Lines[i].OutputStmt.Kind == OutputStmtKind.Nop) {
                // Label names get the function name and ξ as a prefix, so the same label can
                // appear in several functions; label loop in main becomes mainξloop.
                fn.Lines[i].Asms.Add(fn.Name + "ξ" + fn.Lines[i].OutputStmt.Label + ": nop");
            } else
            if (fn.Lines[i].OutputStmt.Kind == OutputStmtKind.Goto) {
                // Jumps go through a register that holds the label address, the same way calls do.
                fn.Lines[i].Asms.Add("mov" + Types.Z + " x0, " + fn.Name + "ξ" + fn.Lines[i].OutputStmt.GotoLabel);
                fn.Lines[i].Asms.Add("jmp x0");
            } else
            if (fn.Lines[i].OutputStmt.Kind == OutputStmtKind.IfGoto) {
                // x0 receives the target address and x1 receives the Bool condition for jmpc.
                fn.Lines[i].Asms.Add("mov" + Types.Z + " x0, " + fn.Name + "ξ" + fn.Lines[i].OutputStmt.GotoLabel);
                fn.Lines[i].Asms.Add("mov" + Types.Bool + " x1, " + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                fn.Lines[i].Asms.Add("jmpc x0, x1");
            } else
            if (fn.Lines[i].OutputStmt.Kind == OutputStmtKind.Ret) {
                // Both return forms jump to the shared exit label nameξψ through x1, so a value
                // placed in x0 first reaches the caller unchanged.
                if (fn.Lines[i].OutputStmt.RVals.Count == 0) {
                    fn.Lines[i].Asms.Add("mov" + Types.Z + " x1, " + fn.Name + "ξψ");
                    fn.Lines[i].Asms.Add("jmp x1");
                } else if (fn.Lines[i].OutputStmt.RVals.Count == 1) {
                    fn.Lines[i].Asms.Add("mov" + fn.Lines[i].OutputStmt.RTypes[0] + " x0, " + (fn.Lines[i].OutputStmt.RIsIm[0] ? fn.Lines[i].OutputStmt.RVals[0] : Compiler.FindVar(fn, fn.Lines[i].OutputStmt.RVals[0]).Value.Addr));
                    fn.Lines[i].Asms.Add("mov" + Types.Z + " x1, " + fn.Name + "ξψ");
                    fn.Lines[i].Asms.Add("jmp x1");
                }
            }
        }
        // The exit comes directly after the last body line, so a body that ends without ret falls
        // through into it. It pops the autos in reverse push order into x1, which leaves x0 as the
        // return value, and then returns.
        fn.AsmsSuffix.Add(fn.Name + "ξψ: nop");
        for (int k = fn.Autos.Max; k >= 0; k--) {
            fn.AsmsSuffix.Add("pop" + fn.Autos[k].Type + " x1");
        }
        fn.AsmsSuffix.Add("ret");
    }
    /// <summary>
    /// Replaces the contents of srcLines with the file's lines, with tabs turned into spaces. Each
    /// list index later becomes the source line index in MyException.
    /// </summary>
    public static void GetSrcLines(string srcFilePath, ListEx<String> srcLines) {
        srcLines.Clear();
        StreamReader f = new StreamReader(srcFilePath);
        string s = "";
        // ReadLine yields null at end of file, which ends the loop without adding an entry.
        while (s != null) {
            s = f.ReadLine();
            if (s != null) {
                srcLines.Add(s.Replace('\t', ' '));
            }
        }
        f.Close();
    }
    /// <summary>
    /// Compiles srcLines into asmLines and replaces what asmLines held. The order is required:
    /// SetupFuncDefs must come before OutputStmts, which checks calls against it. OutputStmts
    /// records variable names only, so the addresses can be generated after it, but they must exist
    /// before ToAsms reads them.
    /// </summary>
    public static void Compile(ListEx<String> srcLines, List<String> asmLines) {
        SetupKeys();

        ListEx<ListEx<Token>> tokens = new ListEx<ListEx<Token>>();
        for (int i = 0; i <= srcLines.Max; i++) {
            tokens.Add(new ListEx<Token>());
            // j is the read position that NextToken advances. A null token means the rest of the
            // line is blank or a // comment.
            int j = 0; while (j < srcLines[i].Length) {
                Token? token = null;
                // NextToken reports a bad literal or a lone / with a plain exception, which is
                // rethrown here with this line's index.
                try { token = NextToken(srcLines[i], ref j); } catch (Exception) { throw new MyException((uint)(i)); }
                if (token == null) { break; } // no token
                // Y and N become true and false here, so later stages only see those spellings.
                if (token.Value.Type == TokenType.Im) { token = new Token(TokenType.Im, TransIm(token.Value.Val)); }
                // Identifiers are translated before the keyword test. Keywords contain neither _
                // nor ', so the translation never changes them.
                if (token.Value.Type == TokenType.Id) { token = new Token(TokenType.Id, TransId(token.Value.Val)); }
                // The keyword test must also see the Id token built just above; chaining it with
                // else would skip every identifier.
                if (Compiler.MapTokenIdToKey(token.Value)) { token = new Token(TokenType.Key, token.Value.Val); } // do not use else ...
                tokens.End.Add(token.Value);
            }
        }

        // Blank and comment-only lines are dropped, but each kept line keeps its source index, so
        // later errors still point at the right line.
        ListEx<TokenLine> tokenLines = new ListEx<TokenLine>();
        for (int i = 0; i <= tokens.Max; i++) {
            if (tokens[i].Count == 0) { continue; }
            tokenLines.Add(new TokenLine());
            tokenLines.End.LineNumber = (uint)(i);
            tokenLines.End.Tokens.AddRange(tokens[i]);
        }

        // The sections are found in order. The const block's end bounds where the global block may
        // start, and the function search begins after whichever came last: -1 when neither block
        // exists, so the first token line must then be a func.
        int endOfConst = GetConsts(tokenLines);
        int endOfGlobal = GetGlobals(endOfConst, tokenLines);
        GetFuncs(endOfGlobal, tokenLines);
        SetupFuncDefs();

        // Every function is checked before any address is built, and the first error aborts the
        // whole compile.
        for (int i = 0; i <= FunctionList.Max; i++) {
            OutputStmts(FunctionList[i]);
        }
        // Addresses are assigned after checking because OutputStmts only records names; ToAsms
        // then reads each Addr through FindVar.
        GenGlobalsAddrs();
        for (int i = 0; i <= FunctionList.Max; i++) {
            GenFnsVarsAddrs(FunctionList[i]);
        }

        for (int i = 0; i <= FunctionList.Max; i++) {
            ToAsms(FunctionList[i]);
        }

        asmLines.Clear();

        // Program entry: call the function named main, then execute end when it returns.
        asmLines.Add("mov" + Types.Z + " x0, " + "φmain");
        asmLines.Add("call x0");
        asmLines.Add("end");

        // Functions are written in source order, each as its prefix, then its body lines in order,
        // then its suffix.
        for (int i = 0; i <= FunctionList.Max; i++) {
            for (int j = 0; j <= FunctionList[i].AsmsPrefix.Max; j++) {
                asmLines.Add(FunctionList[i].AsmsPrefix[j]);
            }
            for (int j = 0; j <= FunctionList[i].Lines.Max; j++) {
                for (int k = 0; k <= FunctionList[i].Lines[j].Asms.Max; k++) {
                    asmLines.Add(FunctionList[i].Lines[j].Asms[k]);
                }
            }
            for (int j = 0; j <= FunctionList[i].AsmsSuffix.Max; j++) {
                asmLines.Add(FunctionList[i].AsmsSuffix[j]);
            }
        }
    }
    /// <summary>
    /// Appends every line of the library assembly file to asmLines, which changes the caller's
    /// list, then assembles the combined list into a newly created or overwritten output file. The
    /// library lines are the only assembly joined with the compiled code here, and no code here
    /// emits the φ labels of the built-ins.
    /// </summary>
    public static void GenSimFile(List<String> asmLines, string libAsmPath, string outputFilePath) {
        FileStream fa = new FileStream(libAsmPath, FileMode.Open);
        StreamReader fr = new StreamReader(fa);
        while (!fr.EndOfStream) {
            asmLines.Add(fr.ReadLine());
        }
        // Closing the reader also closes fa.
        fr.Close();

        FileStream f = new FileStream(outputFilePath, FileMode.Create);
        Assembler.Assemble(asmLines, f);
    }

    /// <summary>
    /// Reads one token from l starting at i, skipping spaces, and advances i past it. It returns
    /// null at line end or on a // comment, and throws a plain Exception for a malformed number, a
    /// malformed char literal or a single /. The first non-space character picks the branch, and
    /// any character that no branch claims becomes a one-character Op token.
    /// </summary>
    private static Token? NextToken(string l, ref int i) {
        if (l.Length == 0) { return null; }
        Token token = new Token(TokenType.None, "");

        while (true) {
            // A line with only spaces left yields null, which ends the caller's loop for that
            // line.
            if (i >= l.Length) { return null; }
            if (l[i] != ' ' && l[i] != '\t') { break; }
            i++;
        }

        // Y or N on its own is the Bool literal, and it is taken on the first character without
        // looking further. An identifier such as Next therefore lexes as the literal N followed by
        // the identifier ext.
        if (l[i] == 'Y' || l[i] == 'N') {
            token.Val += l[i]; i++;
            token.Type = TokenType.Im;
            return token;
        }

        // Identifiers start with a letter, _ or ' and may then continue with digits as well. They
        // stop at any other character, so f(x) splits into f, ( and x.
        if ((l[i] >= 'a' && l[i] <= 'z') || (l[i] >= 'A' && l[i] <= 'Z') || l[i] == '_' || l[i] == '\'') {
            token.Val += l[i]; i++;
            while (true) {
                if (i >= l.Length) {
                    {
                        token.Type = TokenType.Id;
                        return token;
                    }
                }
                // A trailing space is consumed here, unlike in the other branches; the skip loop
                // at the start would consume it anyway.
                if (l[i] == ' ' || l[i] == '\t') {
                    {
                        i++;
                        token.Type = TokenType.Id;
                        return token;
                    }
                }
                if ((l[i] >= 'a' && l[i] <= 'z') || (l[i] >= 'A' && l[i] <= 'Z') || l[i] == '_' || l[i] == '\'') {
                    token.Val += l[i]; i++;
                    continue;
                }
                if (l[i] >= '0' && l[i] <= '9') {
                    token.Val += l[i]; i++;
                    continue;
                }
                break;
            }
            token.Type = TokenType.Id;
            return token;
        }

        // An unsigned number is digits, then optionally one dot followed by at least one more
        // digit. 12.5 is accepted, while 12. at line end, 12.x and 1.2.3 throw. A non-digit other
        // than a dot ends the token, so 3) gives 3 and ).
        if (l[i] >= '0' && l[i] <= '9') {
            token.Val += l[i]; i++;
            while (true) {
                if (i >= l.Length) {
                    token.Type = TokenType.Im;
                    return token;
                }
                if (l[i] == ' ' || l[i] == '\t') {
                    token.Type = TokenType.Im;
                    return token;
                }
                if (l[i] >= '0' && l[i] <= '9') {
                    token.Val += l[i]; i++;
                    continue;
                } else {
                    break;
                }
            }
            if (l[i] == '.') { token.Val += l[i]; i++; } else {
                token.Type = TokenType.Im;
                return token;
            }

            // A dot must be followed by a digit; a dot at line end throws.
            if (i >= l.Length) { throw new Exception(); }

            if (l[i] >= '0' && l[i] <= '9') { token.Val += l[i]; i++; } else {
                if (l[i] == '.') { throw new Exception(); } else { throw new Exception(); }
            }
            while (true) {
                if (i >= l.Length) {
                    token.Type = TokenType.Im;
                    return token;
                }
                if (l[i] == ' ' || l[i] == '\t') {
                    token.Type = TokenType.Im;
                    return token;
                }
                if (l[i] >= '0' && l[i] <= '9') {
                    token.Val += l[i]; i++;
                    continue;
                } else {
                    break;
                }
            }
            // After the fraction digits, a second dot throws, and any other character ends the
            // literal.
            if (l[i] == '.') { throw new Exception(); } else {
                token.Type = TokenType.Im;
                return token;
            }
        }

        // A minus directly followed by a digit starts a negative literal under the same rules,
        // e.g. -0.5. Otherwise, as in - b or -b, it is the operator alone.
        if (l[i] == '-') {
            token.Val += l[i]; i++;

            // A minus at line end or before a space is the subtraction operator.
            if (i >= l.Length) { token.Type = TokenType.Op; return token; }
            if (l[i] == ' ' || l[i] == '\t') { token.Type = TokenType.Op; return token; }
            if (l[i] >= '0' && l[i] <= '9') { token.Val += l[i]; i++; } else { token.Type = TokenType.Op; return token; }

            while (true) {
                if (i >= l.Length) {
                    token.Type = TokenType.Im;
                    return token;
                }
                if (l[i] == ' ' || l[i] == '\t') {
                    token.Type = TokenType.Im;
                    return token;
                }
                if (l[i] >= '0' && l[i] <= '9') {
                    token.Val += l[i]; i++;
                    continue;
                } else {
                    break;
                }
            }
            if (l[i] == '.') { token.Val += l[i]; i++; } else {
                token.Type = TokenType.Im;
                return token;
            }

            if (i >= l.Length) { throw new Exception(); }

            if (l[i] >= '0' && l[i] <= '9') { token.Val += l[i]; i++; } else {
                if (l[i] == '.') { throw new Exception(); } else { throw new Exception(); }
            }
            while (true) {
                if (i >= l.Length) {
                    token.Type = TokenType.Im;
                    return token;
                }
                if (l[i] == ' ' || l[i] == '\t') {
                    token.Type = TokenType.Im;
                    return token;
                }
                if (l[i] >= '0' && l[i] <= '9') {
                    token.Val += l[i]; i++;
                    continue;
                } else {
                    break;
                }
            }
            if (l[i] == '.') { throw new Exception(); } else {
                token.Type = TokenType.Im;
                return token;
            }
        }

        // A char literal is backtick, any one character other than a backtick, then backtick,
        // giving the three-character text that GetImType expects, e.g. `x`. An empty pair or a
        // missing closing backtick throws.
        if (l[i] == '`') {
            token.Val += l[i]; i++;
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == '`') { throw new Exception(); }
            token.Val += l[i]; i++;
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == '`') { token.Val += l[i]; i++; token.Type = TokenType.Im; return token; }
            throw new Exception();
        }

        // A label is a bar followed by letters and digits, stored without the bar: |loop2 gives
        // loop2. A bar followed by no such character gives an empty label, and an underscore ends
        // the label, so |a_b lexes as label a followed by an identifier.
        if (l[i] == '|') {
            i++;
            while (true) {
                if (i >= l.Length) {
                    token.Type = TokenType.Label;
                    return token;
                }
                if (l[i] >= 'a' && l[i] <= 'z' || l[i] >= 'A' && l[i] <= 'Z') {
                    token.Val += l[i]; i++;
                } else if (l[i] >= '0' && l[i] <= '9') {
                    token.Val += l[i]; i++;
                } else {
                    break;
                }
            }
            token.Type = TokenType.Label;
            return token;
        }

        // // starts a comment that ends the line's tokens. / followed by anything else throws,
        // while / as the very last character is ignored.
        if (l[i] == '/') {
            i++;
            if (i >= l.Length) { return null; }
            if (l[i] == '/') { i++; } else { throw new Exception(); }
            // Moves i to the line end before returning null.
            while (true) {
                if (i >= l.Length) { return null; }
                i++;
            }
        }

        // Everything else, including ( ) , = + ← ∈ ÷ ≠ ≤ ≥, becomes a one-character operator
        // token.
        token.Val += l[i]; i++;
        token.Type = TokenType.Op;
        return token;
    }
    /// <summary>
    /// Adds the reserved words to Keys. After lexing, an identifier equal to one of them becomes a
    /// Key token, so none of these words can name a variable, constant or function, since those
    /// positions require an Id token.
    /// </summary>
    public static void SetupKeys() {
        // state and diff mark paired global declarations; state1, state2, diff1 and diff2 are
        // their constant forms, as handled in GetGlobals and GetConsts.
        Keys.Add("state");
        Keys.Add("diff");

        // The type names are keys because every declaration requires a Key token in its type
        // position.
        Keys.Add("bool");
        Keys.Add("char");
        Keys.Add("Z");
        Keys.Add("R");

        Keys.Add("do");
        Keys.Add("ret");
        Keys.Add("goto");
        Keys.Add("if");

        Keys.Add("global");
        Keys.Add("endglobal");

        Keys.Add("func");
        Keys.Add("endfunc");

        Keys.Add("auto");
        Keys.Add("endauto");

        Keys.Add("const");
        Keys.Add("endconst");

        Keys.Add("state1");
        Keys.Add("state2");

        Keys.Add("diff1");
        Keys.Add("diff2");
    }
    /// <summary>
    /// True only for an Id token whose text exactly matches a reserved word. The comparison is
    /// case-sensitive, so z and r remain ordinary identifiers.
    /// </summary>
    public static bool MapTokenIdToKey(Token token) {
        for (int i = 0; i <= Keys.Max; i++) {
            if (token.Type == TokenType.Id && token.Val == Keys[i]) { return true; }
        }
        return false;
    }
    /// <summary>
    /// Rewrites _ as ι and ' as ς, so x_1' becomes xι1ς. The names the compiler generates also use
    /// ι, so a source name such as s_current refers to the global created by state s.
    /// </summary>
    public static string TransId(string id) {
        char[] chars = id.ToCharArray();
        for (int i = 0; i < id.Length; i++) {
            if (chars[i] == '_') { chars[i] = 'ι'; }
            if (chars[i] == '\'') { chars[i] = 'ς'; }
        }
        return new string(chars);
    }
    /// <summary>
    /// Only the exact one-letter texts Y and N change; every other literal passes through
    /// unchanged.
    /// </summary>
    public static string TransIm(string im) {
        if (im == "Y") { return "true"; }
        if (im == "N") { return "false"; }
        return im;
    }
    /// <summary>
    /// Maps the four type keywords to their Types codes. Any other text yields Err, which every
    /// caller here treats as a declaration error.
    /// </summary>
    public static byte TransType(string type) {
        if (type == "bool") { return Types.Bool; }
        if (type == "char") { return Types.Char; }
        if (type == "Z") { return Types.Z; }
        if (type == "R") { return Types.R; }
        return Types.Err;
    }
    /// <summary>
    /// Collects the const block, which lies between the first line that is just const and the first
    /// line that is just endconst. Returns endconst's token-line index, or -1 when either marker is
    /// absent. Each inner line must be name = literal or one of the prefixed forms; a value that is
    /// another identifier throws.
    /// </summary>
    public static int GetConsts(ListEx<TokenLine> tokenLines) {
        Consts.Clear();

        int i = tokenLines.FindIndex(x => x.Tokens.Count == 1 && x.Tokens[0].Type == TokenType.Key && x.Tokens[0].Val == "const");
        int j = tokenLines.FindIndex(x => x.Tokens.Count == 1 && x.Tokens[0].Type == TokenType.Key && x.Tokens[0].Val == "endconst");
        if (i < 0 || j < 0) { return -1; }
        for (int k = i + 1; k <= j - 1; k++) {
            if (tokenLines[k].Tokens.Count == 3
                && tokenLines[k].Tokens[1].Type == TokenType.Op
                && tokenLines[k].Tokens[1].Val == "="
                && tokenLines[k].Tokens[0].Type == TokenType.Id
                && tokenLines[k].Tokens[2].Type == TokenType.Im) {
                Consts.Add(new Const());
                Consts.End.LineNumber = (uint)(k);
                Consts.End.ConstVar = new ConstPair();
                Consts.End.ConstVar.Name = tokenLines[k].Tokens[0].Val;
                Consts.End.ConstVar.Val = tokenLines[k].Tokens[2].Val;
            } else if (tokenLines[k].Tokens.Count == 4
                    && tokenLines[k].Tokens[0].Type == TokenType.Key
                    && tokenLines[k].Tokens[0].Val == "state1"
                    && tokenLines[k].Tokens[2].Type == TokenType.Op
                    && tokenLines[k].Tokens[2].Val == "="
                    && tokenLines[k].Tokens[1].Type == TokenType.Id
                    && tokenLines[k].Tokens[3].Type == TokenType.Im) {
                // state1 s = v defines the constant sιcurrent; state2 defines sιnext, diff1 sιold
                // and diff2 sιcurrent. Operands look up constants before variables, so such a
                // constant shadows the same-named global wherever it is read, while assignments
                // still target the global.
                Consts.Add(new Const());
                Consts.End.LineNumber = (uint)(k);
                Consts.End.ConstVar = new ConstPair();
                Consts.End.ConstVar.Name = tokenLines[k].Tokens[1].Val + "ιcurrent";
                Consts.End.ConstVar.Val = tokenLines[k].Tokens[3].Val;
            } else if (tokenLines[k].Tokens.Count == 4
                    && tokenLines[k].Tokens[0].Type == TokenType.Key
                    && tokenLines[k].Tokens[0].Val == "state2"
                    && tokenLines[k].Tokens[2].Type == TokenType.Op
                    && tokenLines[k].Tokens[2].Val == "="
                    && tokenLines[k].Tokens[1].Type == TokenType.Id
                    && tokenLines[k].Tokens[3].Type == TokenType.Im) {
                Consts.Add(new Const());
                Consts.End.LineNumber = (uint)(k);
                Consts.End.ConstVar = new ConstPair();
                Consts.End.ConstVar.Name = tokenLines[k].Tokens[1].Val + "ιnext";
                Consts.End.ConstVar.Val = tokenLines[k].Tokens[3].Val;
            } else if (tokenLines[k].Tokens.Count == 4
                    && tokenLines[k].Tokens[0].Type == TokenType.Key
                    && tokenLines[k].Tokens[0].Val == "diff1"
                    && tokenLines[k].Tokens[2].Type == TokenType.Op
                    && tokenLines[k].Tokens[2].Val == "="
                    && tokenLines[k].Tokens[1].Type == TokenType.Id
                    && tokenLines[k].Tokens[3].Type == TokenType.Im) {
                Consts.Add(new Const());
                Consts.End.LineNumber = (uint)(k);
                Consts.End.ConstVar = new ConstPair();
                Consts.End.ConstVar.Name = tokenLines[k].Tokens[1].Val + "ιold";
                Consts.End.ConstVar.Val = tokenLines[k].Tokens[3].Val;
            } else if (tokenLines[k].Tokens.Count == 4
                    && tokenLines[k].Tokens[0].Type == TokenType.Key
                    && tokenLines[k].Tokens[0].Val == "diff2"
                    && tokenLines[k].Tokens[2].Type == TokenType.Op
                    && tokenLines[k].Tokens[2].Val == "="
                    && tokenLines[k].Tokens[1].Type == TokenType.Id
                    && tokenLines[k].Tokens[3].Type == TokenType.Im) {
                Consts.Add(new Const());
                Consts.End.LineNumber = (uint)(k);
                Consts.End.ConstVar = new ConstPair();
                Consts.End.ConstVar.Name = tokenLines[k].Tokens[1].Val + "ιcurrent";
                Consts.End.ConstVar.Val = tokenLines[k].Tokens[3].Val;
            } else {
                throw new MyException(tokenLines[k].LineNumber);
            }
        }
        return j;
    }
    /// <summary>
    /// Collects the global block between the first bare global line and the first bare endglobal
    /// line, and returns endglobal's index. When either marker is absent it returns endOfConst
    /// unchanged.
    /// </summary>
    public static int GetGlobals(int endOfConst, ListEx<TokenLine> tokenLines) {
        Globals.Clear();

        int i = tokenLines.FindIndex(x => x.Tokens.Count == 1 && x.Tokens[0].Type == TokenType.Key && x.Tokens[0].Val == "global");
        int j = tokenLines.FindIndex(x => x.Tokens.Count == 1 && x.Tokens[0].Type == TokenType.Key && x.Tokens[0].Val == "endglobal");
        if (i < 0 || j < 0) { return endOfConst; }
        // The global block must start after the const block. With no const block, endOfConst is
        // -1, so any position passes.
        if (i <= endOfConst) { throw new MyException(tokenLines[i].LineNumber); }
        for (int k = i + 1; k <= j - 1; k++) {
            // name ∈ type declares a single global.
            if (tokenLines[k].Tokens.Count == 3
                && tokenLines[k].Tokens[1].Type == TokenType.Op
                && tokenLines[k].Tokens[1].Val == "∈"
                && tokenLines[k].Tokens[0].Type == TokenType.Id
                && tokenLines[k].Tokens[2].Type == TokenType.Key) {
                Globals.Add(new Global());
                Globals.End.LineNumber = (uint)(k);
                Globals.End.Var = new VarPair();
                Globals.End.Var.Name = tokenLines[k].Tokens[0].Val;
                Globals.End.Var.Type = TransType(tokenLines[k].Tokens[2].Val);
                if (Globals.End.Var.Type == Types.Err) { throw new MyException(tokenLines[k].LineNumber); }
            } else if (tokenLines[k].Tokens.Count == 4
                    && tokenLines[k].Tokens[0].Type == TokenType.Key
                    && tokenLines[k].Tokens[0].Val == "state"
                    && tokenLines[k].Tokens[2].Type == TokenType.Op
                    && tokenLines[k].Tokens[2].Val == "∈"
                    && tokenLines[k].Tokens[1].Type == TokenType.Id
                    && tokenLines[k].Tokens[3].Type == TokenType.Key) {
                // state s ∈ Z declares two globals of the same type, sιcurrent then sιnext, which
                // the source reads as s_current and s_next.
                Globals.Add(new Global());
                Globals.End.LineNumber = (uint)(k);
                Globals.End.Var = new VarPair();
                Globals.End.Var.Name = tokenLines[k].Tokens[1].Val + "ιcurrent";
                Globals.End.Var.Type = TransType(tokenLines[k].Tokens[3].Val);
                if (Globals.End.Var.Type == Types.Err) { throw new MyException(tokenLines[k].LineNumber); }
                Globals.Add(new Global());
                Globals.End.LineNumber = (uint)(k);
                Globals.End.Var = new VarPair();
                Globals.End.Var.Name = tokenLines[k].Tokens[1].Val + "ιnext";
                Globals.End.Var.Type = TransType(tokenLines[k].Tokens[3].Val);
                if (Globals.End.Var.Type == Types.Err) { throw new MyException(tokenLines[k].LineNumber); }
            } else if (tokenLines[k].Tokens.Count == 4
                    && tokenLines[k].Tokens[0].Type == TokenType.Key
                    && tokenLines[k].Tokens[0].Val == "diff"
                    && tokenLines[k].Tokens[2].Type == TokenType.Op
                    && tokenLines[k].Tokens[2].Val == "∈"
                    && tokenLines[k].Tokens[1].Type == TokenType.Id
                    && tokenLines[k].Tokens[3].Type == TokenType.Key) {
                // diff s ∈ Z declares sιold then sιcurrent, both with the given type.
                Globals.Add(new Global());
                Globals.End.LineNumber = (uint)(k);
                Globals.End.Var = new VarPair();
                Globals.End.Var.Name = tokenLines[k].Tokens[1].Val + "ιold";
                Globals.End.Var.Type = TransType(tokenLines[k].Tokens[3].Val);
                if (Globals.End.Var.Type == Types.Err) { throw new MyException(tokenLines[k].LineNumber); }
                Globals.Add(new Global());
                Globals.End.LineNumber = (uint)(k);
                Globals.End.Var = new VarPair();
                Globals.End.Var.Name = tokenLines[k].Tokens[1].Val + "ιcurrent";
                Globals.End.Var.Type = TransType(tokenLines[k].Tokens[3].Val);
                if (Globals.End.Var.Type == Types.Err) { throw new MyException(tokenLines[k].LineNumber); }
            } else {
                throw new MyException(tokenLines[k].LineNumber);
            }
        }
        return j;
    }
    /// <summary>
    /// Parses every token line after the header sections as a sequence of func … endfunc blocks
    /// into FunctionList. Any other line at block level throws, and so does a source with no
    /// functions. A header is func name ( params ) = or func name ( params ) ∈ type =, optionally
    /// followed by an auto … endauto block of name ∈ type lines. At least one body line must
    /// follow.
    /// </summary>
    public static void GetFuncs(int endOfGlobal, ListEx<TokenLine> tokenLines) {
        FunctionList.Clear();

        bool any = false;
        // The loop header has no increment. i moves only by the assignment to j + 1 after a
        // function is parsed, and every other path throws, so the loop cannot stall.
        for (int i = endOfGlobal + 1; i <= tokenLines.Max; ) {
            if (tokenLines[i].Tokens[0].Type == TokenType.Key && tokenLines[i].Tokens[0].Val == "func") { any = true; } else { throw new MyException(tokenLines[i].LineNumber); }
            bool end = false;
            // Finds the first endfunc after the header. Every line in between, even another func
            // line, is taken as part of this function.
            for (int j = i + 1; j <= tokenLines.Max; j++) {
                if (tokenLines[j].Tokens.Count == 1 && tokenLines[j].Tokens[0].Type == TokenType.Key && tokenLines[j].Tokens[0].Val == "endfunc") { end = true; } else { continue; }

                // A func line directly followed by endfunc leaves nothing to compile.
                if (j - i <= 1) { throw new MyException(tokenLines[i].LineNumber); }

                FunctionList.Add(new Function());

                // get name.
                if (tokenLines[i].Tokens.Max <= 0) { throw new MyException(tokenLines[i].LineNumber); }
                if (tokenLines[i].Tokens[1].Type == TokenType.Id) { FunctionList.End.Name = tokenLines[i].Tokens[1].Val; } else { throw new MyException(tokenLines[i].LineNumber); }
                if (tokenLines[i].Tokens.End.Type != TokenType.Op || tokenLines[i].Tokens.End.Val != "=") { throw new MyException(tokenLines[i].LineNumber); }

                // get return value type.
                if (tokenLines[i].Tokens.Max >= 6
                    && tokenLines[i].Tokens[tokenLines[i].Tokens.Max - 3].Type == TokenType.Op
                    && tokenLines[i].Tokens[tokenLines[i].Tokens.Max - 3].Val == ")"
                    && tokenLines[i].Tokens[tokenLines[i].Tokens.Max - 2].Type == TokenType.Op
                    && tokenLines[i].Tokens[tokenLines[i].Tokens.Max - 2].Val == "∈"
                    && tokenLines[i].Tokens[tokenLines[i].Tokens.Max - 1].Type == TokenType.Key) {
                    FunctionList.End.RetType = TransType(tokenLines[i].Tokens[tokenLines[i].Tokens.Max - 1].Val);
                    if (FunctionList.End.RetType == Types.Err) { throw new MyException(tokenLines[i].LineNumber); }
                } else if (tokenLines[i].Tokens.Max >= 4) {
                    FunctionList.End.RetType = Types.Err;
                } else {
                    throw new MyException(tokenLines[i].LineNumber);
                }

                // params.
                int index_openParen = 2;
                // ( is always the third token. ) sits just before = when there is no return type,
                // or three tokens before the end when there is one.
                int index_closeParen = FunctionList.End.RetType == Types.Err ? (tokenLines[i].Tokens.Max - 1) : (tokenLines[i].Tokens.Max - 3);
                if (tokenLines[i].Tokens[index_openParen].Type != TokenType.Op || tokenLines[i].Tokens[index_openParen].Val != "("
                || tokenLines[i].Tokens[index_closeParen].Type != TokenType.Op || tokenLines[i].Tokens[index_closeParen].Val != ")") { throw new MyException(tokenLines[i].LineNumber); }

                // Only a gap above 1 between the two indexes means that tokens lie between the
                // parentheses.
                if (index_closeParen - index_openParen > 1) {
                    ListEx<ListEx<Token>> rawParams = tokenLines[i].Tokens.Sub(index_openParen + 1, index_closeParen - 1).Split(
                        new Token(TokenType.Op, ","), (a, b) => a.Type == b.Type && a.Val == b.Val);
                    foreach (ListEx<Token> rawParam in rawParams) {
                        if (rawParam.Count == 3
                        && rawParam[1].Type == TokenType.Op
                        && rawParam[1].Val == "∈"
                        && rawParam[0].Type == TokenType.Id
                        && rawParam[2].Type == TokenType.Key) {
                            VarPair param = new VarPair();
                            param.Name = rawParam[0].Val;
                            param.Type = TransType(rawParam[2].Val);
                            if (param.Type == Types.Err) { throw new MyException(tokenLines[i].LineNumber); }
                            FunctionList.End.Params.Add(param);
                        } else {
                            throw new MyException(tokenLines[i].LineNumber);
                        }
                    }
                } else {
                    FunctionList.End.Params.Clear();
                }

                int endOfAuto = -1;
                {
                    {
                        // An auto block, if present, must be the line right after the header.
                        // Otherwise endOfAuto is the header itself and the body starts right after
                        // it.
                        if (tokenLines[i + 1].Tokens.Count == 1
                            && tokenLines[i + 1].Tokens[0].Type == TokenType.Key
                            && tokenLines[i + 1].Tokens[0].Val == "auto") {
                            bool e = false;

                            for (int k = i + 1 + 1; k <= j - 1; k++) {
                                if (tokenLines[k].Tokens.Count == 1
                                    && tokenLines[k].Tokens[0].Type == TokenType.Key
                                    && tokenLines[k].Tokens[0].Val == "endauto") {
                                    e = true;
                                    endOfAuto = k;

                                    // An auto block with no declarations throws.
                                    if (k - (i + 1) <= 1) { throw new MyException(tokenLines[i].LineNumber); }

                                    for (int m = i + 1 + 1; m <= k - 1; m++) {
                                        if (tokenLines[m].Tokens.Count == 3
                                            && tokenLines[m].Tokens[1].Type == TokenType.Op
                                            && tokenLines[m].Tokens[1].Val == "∈"
                                            && tokenLines[m].Tokens[0].Type == TokenType.Id
                                            && tokenLines[m].Tokens[2].Type == TokenType.Key) {
                                            VarPair auto = new VarPair();
                                            auto.Name = tokenLines[m].Tokens[0].Val;
                                            auto.Type = TransType(tokenLines[m].Tokens[2].Val);
                                            if (auto.Type == Types.Err) { throw new MyException(tokenLines[m].LineNumber); }
                                            FunctionList.End.Autos.Add(auto);
                                        } else {
                                            throw new MyException(tokenLines[m].LineNumber);
                                        }
                                    }
                                    break;
                                }
                            }
                            // auto with no endauto before endfunc throws at the endfunc line.
                            if (!e) { throw new MyException(tokenLines[j].LineNumber); }
                        } else {
                            endOfAuto = i;
                        }

                        // At least one body line must follow the header or the auto block.
                        if (j - endOfAuto <= 1) { throw new MyException(tokenLines[i].LineNumber); }
                        FunctionList.End.Lines = new ListEx<Line>();
                        for (int k = (endOfAuto + 1); k <= j - 1; k++) {
                            FunctionList.End.Lines.Add(new Line());
                            // Each body line keeps its source index, which every MyException from
                            // OutputStmts reports.
                            FunctionList.End.Lines.End.Ln = tokenLines[k].LineNumber;
                            FunctionList.End.Lines.End.Stmt = tokenLines[k].Tokens;
                        }
                        i = j + 1;
                        break;
                    }
                }
            }
            // Reached only when the inner loop ends without finding an endfunc.
            if (!end) { throw new MyException(tokenLines.End.LineNumber); }
        }
        if (!any) { throw new MyException(tokenLines.End.LineNumber); }
    }

    /// <summary>
    /// Gives the globals consecutive absolute addresses from 0, in declaration order, advancing by
    /// each type's code, which thus serves as its size. For globals a ∈ bool then b ∈ Z, a gets [0]
    /// and b gets the address equal to Types.Bool's value.
    /// </summary>
    public static void GenGlobalsAddrs() {
        int i = 0;
        for (int j = 0; j <= Globals.Max; j++) {
            Globals[j].Var.Addr = '[' + i.ToString() + ']';
            i += Globals[j].Var.Type;
        }
    }
    /// <summary>
    /// Assigns the stack-relative addresses [sp-N] that autos and parameters have while the body
    /// runs. The prefix pushes the autos first to last and the caller pushes the parameters, so
    /// both lists are walked from the last item, which lies nearest the top. VarPair is a value
    /// type, so each updated copy is written back into its list.
    /// </summary>
    public static void GenFnsVarsAddrs(Function fn) {
        // Starting at -1 makes the nearest item's offset its size minus one. With one auto a ∈ Z
        // and parameters p and q ∈ Z, writing z for Types.Z: a gets [sp-(z-1)], the offset grows
        // by 4 to z+3, q gets [sp-(2z+3)] and p gets [sp-(3z+3)].
        int sp = -1;
        for (int k = fn.Autos.Max; k >= 0; k--) {
            sp += fn.Autos[k].Type;
            VarPair var = new VarPair();
            var.Name = fn.Autos[k].Name;
            var.Type = fn.Autos[k].Type;
            var.Addr = "[sp-" + sp.ToString() + ']';
            fn.Autos[k] = var;
        }
        // Leaves a gap of 4 units between the autos and the parameters. The gap lies across the
        // call instruction, between the caller's argument pushes and the callee's auto pushes.
        sp += 4;
        for (int k = fn.Params.Max; k >= 0; k--) {
            sp += fn.Params[k].Type;
            VarPair param = new VarPair();
            param.Name = fn.Params[k].Name;
            param.Type = fn.Params[k].Type;
            param.Addr = "[sp-" + sp.ToString() + ']';
            fn.Params[k] = param;
        }
    }
}
