/*
 * Assembles text lines into a flat bytecode stream in several passes over lists indexed by line.
 * NextToken splits each line into tokens, and CheckIdentifier and CheckLabelMark classify the word
 * tokens. Each line then becomes a MovInstruction, an Other, or a null placeholder for an empty
 * line, which keeps the instruction list aligned with the line list. CalcCodeSize gives each
 * entry's byte length; summing these gives the label offsets, which replace label names in mov4
 * sources. A BinaryWriter then emits every non-null entry in line order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;

namespace ASMLib
{
    /// <summary>
    /// Holds no static fields, so every call works only on its arguments and locals.
    /// </summary>
    public static class Assembler
    {
        #region private enum TokenType : int { ... }
        /// <summary>
        /// Kinds a token can have. NextToken produces Identifier, LabelMark, Comma, Char, Z, R, X,
        /// HP, Data, Stack and Heap. Assemble then turns every Identifier into Bool, Opcode or
        /// LabelValue through CheckIdentifier, so pass two never sees Identifier. None is only the
        /// starting value inside NextToken.
        /// </summary>
        private enum TokenType : int
        {
            None,
            Identifier,
            Opcode,
            LabelMark, //':'
            LabelValue, //Label Identifier where an integer is needed - unresolved at this point
            Comma,
            Bool,
            Char,
            /// <summary>
            /// A Z token is a run of digits that may start with '-'. An R token is the same
            /// followed by a '.' and at least one more digit, as in "-12.5". The tokenizer checks
            /// neither range; pass two parses them with int.Parse and double.Parse.
            /// </summary>
            Z,
            R,
            /// <summary>
            /// An X token keeps the leading 'x' in Value, as in "x12". That is why every reader
            /// strips it with Substring(1) before Byte.Parse.
            /// </summary>
            X,
            /// <summary>
            /// HP is the bare word "hp". Its Value is set to null because it carries no number, and
            /// the writer emits no payload for it.
            /// </summary>
            HP,
            /// <summary>
            /// Data, Stack and Heap come from the bracket forms "[132]", "[sp-132]" and
            /// "[hp-&gt;x12]". In each case Value holds only the digits ("132", "132" and "12"),
            /// without the brackets, the prefix or the 'x'.
            /// </summary>
            Data,
            Stack,
            Heap
        }
        #endregion

        #region private struct Token { ... }
        /// <summary>
        /// One classified piece of a line. Value holds the token's text without delimiters,
        /// backticks, brackets or colon. It is null for Comma and HP tokens.
        /// </summary>
        private struct Token
        {
            public TokenType Type;
            public String Value;
            public Token(TokenType type, String value)
            {
                Type = type;
                Value = value;
            }
        }
        #endregion

        #region public class MyException : Exception { ... }
        /// <summary>
        /// Thrown for a syntax or operand error found while tokenizing a line or building its
        /// instruction. It carries no message. LineID is the zero-based index into the asmLines
        /// list given to Assemble, and empty lines count toward it. Duplicate or undefined labels
        /// are reported later as a plain Exception, without a line.
        /// </summary>
        public class MyException : Exception
        {
            public int LineID;
            public MyException(int lineID)
            {
                LineID = lineID;
            }
        }
        #endregion

        #region private enum Opcode : int { ... }
        /// <summary>
        /// Each member's numeric value is the first byte written for that instruction. Its name, as
        /// returned by ToString, is the mnemonic the assembler accepts; new_ is the one exception
        /// and is matched as "new". Matching is ordinal and case-sensitive, so "NOP" is read as a
        /// label name, not an opcode.
        /// </summary>
        private enum Opcode : int
        {
            nop,
            end,
            mov1,
            mov2,
            mov4,
            mov8,
            z2r,
            r2z,
            z2char,
            char2z,
            add4,
            add8,
            sub4,
            sub8,
            mul4,
            mul8,
            div4,
            div8,
            mod,
            /// <summary>
            /// Opcodes from nop through ret take their values from declaration order, so
            /// inserting or reordering a member changes the byte written for every later opcode and
            /// breaks existing bytecode.
            /// </summary>
            and1,
            and4,
            or1,
            or4,
            xor1,
            xor4,
            not1,
            not4,
            shl,
            shr,
            eq1,
            eq2,
            eq4,
            eq8,
            lt4,
            lt8,
            gt4,
            gt8,
            jmp,
            jmpc,
            push1,
            push2,
            push4,
            push8,
            pop1,
            pop2,
            pop4,
            pop8,
            call,
            ret,
            /// <summary>
            /// Counting from nop at 0, ret lands on 48, so values 49 to 51 have no member. pow is
            /// pinned at 52 and each later member counts up from it, so its byte does not depend on
            /// the block above as long as ret stays below 52.
            /// </summary>
            pow = 52,
            log,
            sin,
            cos,
            tan,
            asin,
            acos,
            atan,
            rnd,
            rndi,
            tick,
            ticksh,
            new_,
            del,
            size,
            doe,
            debug,
            exdel,
            z2str,
            z2strb,
            z2strh,
            r2str,
            str2z,
            strb2z,
            strh2z,
            str2r,
            arrcpy,
            arrcmp,
            newreader,
            newwriter,
            closereader,
            closewriter,
            readerlen,
            read1,
            read2,
            read4,
            read8,
            readarray,
            write1,
            write2,
            write4,
            write8,
            writearray,
            key,
            left,
            right,
            middle,
            mousedz,
            mousex,
            mousey,
            clear,
            present,
            newsurf,
            surfdx,
            surfdy,
            blt,
            drawline,
            drawbox,
            drawrbox,
            drawellipse,
            drawtext,
            newsndbuf,
            getvolume,
            setvolume,
            play,
            /// <summary>
            /// CheckIdentifier and CheckLabelMark scan every value from 0 up to stop, so
            /// stop must stay the last member or opcodes declared after it will not be recognized.
            /// </summary>
            stop
        }
        #endregion

        #region private enum Addressing : int { ... }
        /// <summary>
        /// These values are written as the addressing byte of a mov, so their order is part
        /// of the bytecode format.
        /// </summary>
        private enum Addressing : int
        {
            Immediate,
            X,
            HP,
            Data,
            Stack,
            Heap
        }
        #endregion

        #region private struct MovInstruction { ... }
        /// <summary>
        /// One parsed mov1, mov2, mov4 or mov8 line. Dest and Src keep the operand text and are
        /// parsed again when written, so they must stay in the forms the tokenizer produced.
        /// SrcIsLabelValue marks a Src that is still a label name. The resolve pass in Assemble
        /// replaces that name with the decimal offset and clears the flag before anything is
        /// written. LabelMark is null when the line has no label.
        /// </summary>
        private struct MovInstruction
        {
            public String LabelMark;
            public Opcode TheOpcode;
            public Addressing DestAddressing;
            public String Dest;
            public bool SrcIsLabelValue;
            public Addressing SrcAddressing;
            public String Src;
        }
        #endregion

        #region private struct Other { ... }
        /// <summary>
        /// Any non-mov instruction. Operands holds register numbers from 0 to 15 in source order,
        /// already checked to be distinct, and each becomes one byte after the opcode. LabelMark is
        /// null when the line has no label.
        /// </summary>
        private struct Other
        {
            public String LabelMark;
            public Opcode TheOpcode;
            public Byte[] Operands;
            public Other(String labelMark, Opcode theOpcode, Byte[] operands)
            {
                LabelMark = labelMark;
                TheOpcode = theOpcode;
                Operands = operands;
            }
        }
        #endregion

        #region public static void Assemble(List<String> asmLines, Stream outputFile)
        /// <summary>
        /// Assembles asmLines and writes the bytecode to outputFile through a BinaryWriter, which
        /// closes the stream at the end. When the list is empty or every line is blank, it returns
        /// before creating the writer, so nothing is written and the stream stays open. An error in
        /// a line throws MyException for that line. A duplicate or undefined label throws a plain
        /// Exception once all lines are parsed, before any byte is written.
        /// </summary>
        public static void Assemble(List<String> asmLines, Stream outputFile)
        {
            if (asmLines.Count == 0)
            {
                return;
            }

            //Lines to Tokens (TokenType != None)
            List<List<Token>> tokens = new List<List<Token>>();
            // Pass one tokenizes each line on its own; tokens[i] always belongs to asmLines[i],
            // including an empty list for a blank line. Any exception from NextToken, such as one
            // for an unexpected character, is rethrown as MyException(i).
            for (int i = 0; i < asmLines.Count; i++)
            {
                tokens.Add(new List<Token>());
                int index = 0;
                while (index < asmLines[i].Length)
                {
                    Token? t;
                    try
                    {
                        // NextToken advances index past the token it returns. It returns null when
                        // only spaces or tabs remain, which ends this line.
                        t = NextToken(asmLines[i], ref index);
                    }
                    catch (Exception)
                    {
                        throw new MyException(i);
                    }
                    if (!t.HasValue)
                    {
                        break;
                    }
                    Token token = t.Value;
                    // Identifiers are classified here so later passes can branch on Bool, Opcode
                    // or LabelValue. For example, "true" becomes Bool, "add4" becomes Opcode and
                    // "loop" becomes LabelValue.
                    if (token.Type == TokenType.Identifier)
                    {
                        token = CheckIdentifier(token);//Exception
                    }
                    // A label definition may not reuse "true", "false" or an opcode name, so a
                    // line such as "nop: end" fails here.
                    if (token.Type == TokenType.LabelMark)
                    {
                        if (!CheckLabelMark(token))
                        {
                            throw new MyException(i);
                        }
                    }
                    tokens[i].Add(token);
                }
            }
            //Tokens to Instructions - MovInstruction / Other
            List<Object> instructions = new List<Object>();
            // Pass two turns each token list into exactly one entry of instructions, in line
            // order. The layout is an optional LabelMark, then an Opcode, then operands. Every
            // operand index shifts by one when a label is present, which is what each "label ==
            // null ? a : b" selects.
            for (int x = 0; x < tokens.Count; x++)
            {
                // Blank lines still get an entry, a null, so instructions[x] stays the entry for
                // line x. Both the MyException line index and the codeOffsets array rely on this.
                if (tokens[x].Count == 0)
                {
                    instructions.Add(null);//'This line is empty'
                    continue;
                }
                try
                {
                    String label;
                    if (tokens[x][0].Type == TokenType.LabelMark)
                    {
                        // A LabelMark alone on a line is rejected. A label must share its line
                        // with an instruction, and it takes that instruction's offset.
                        if (tokens[x].Count < 2)
                        {
                            throw new Exception();
                        }
                        label = tokens[x][0].Value;
                    }
                    else
                    {
                        label = null;
                    }
                    // The first token after the optional label must be an opcode. A line that
                    // starts with a register, a literal or a label name fails here.
                    if (tokens[x][label == null ? 0 : 1].Type != TokenType.Opcode)
                    {
                        throw new Exception();
                    }
                    if (tokens[x][label == null ? 0 : 1].Value == "mov1" ||
                        tokens[x][label == null ? 0 : 1].Value == "mov2" ||
                        tokens[x][label == null ? 0 : 1].Value == "mov4" ||
                        tokens[x][label == null ? 0 : 1].Value == "mov8")
                    {
                        // A mov is exactly opcode, destination, comma, source: "mov4 x1, 5" is
                        // four tokens, or five with a label.
                        if (tokens[x].Count != (label == null ? 4 : 5)) { throw new Exception(); }
                        if (tokens[x][label == null ? 2 : 3].Type != TokenType.Comma) { throw new Exception(); }
                        // The destination must name a location, so literals and label names are
                        // refused. For example, "mov4 5, x1" fails.
                        if (tokens[x][label == null ? 1 : 2].Type == TokenType.Bool || tokens[x][label == null ? 1 : 2].Type == TokenType.Char || tokens[x][label == null ? 1 : 2].Type == TokenType.Z || tokens[x][label == null ? 1 : 2].Type == TokenType.R || tokens[x][label == null ? 1 : 2].Type == TokenType.LabelValue) { throw new Exception(); }
                        // A literal source must match the width: Bool for mov1, Char for mov2, Z
                        // for mov4 and R for mov8. So "mov8 x1, 2" fails because 2 is a Z token,
                        // while "mov8 x1, 2.0" passes.
                        if (tokens[x][label == null ? 3 : 4].Type == TokenType.Bool || tokens[x][label == null ? 3 : 4].Type == TokenType.Char || tokens[x][label == null ? 3 : 4].Type == TokenType.Z || tokens[x][label == null ? 3 : 4].Type == TokenType.R)
                        {
                            if (tokens[x][label == null ? 0 : 1].Value == "mov1") { if (tokens[x][label == null ? 3 : 4].Type != TokenType.Bool) { throw new Exception(); } }
                            else if (tokens[x][label == null ? 0 : 1].Value == "mov2") { if (tokens[x][label == null ? 3 : 4].Type != TokenType.Char) { throw new Exception(); } }
                            else if (tokens[x][label == null ? 0 : 1].Value == "mov4") { if (tokens[x][label == null ? 3 : 4].Type != TokenType.Z) { throw new Exception(); } }
                            else if (tokens[x][label == null ? 0 : 1].Value == "mov8") { if (tokens[x][label == null ? 3 : 4].Type != TokenType.R) { throw new Exception(); } }
                        }
                        if (tokens[x][label == null ? 1 : 2].Type == TokenType.HP || tokens[x][label == null ? 3 : 4].Type == TokenType.HP || tokens[x][label == null ? 3 : 4].Type == TokenType.LabelValue) { if (tokens[x][label == null ? 0 : 1].Value != "mov4") { throw new Exception(); } }//A HP or a LabelValue(int) is 4 Bytes, therefor only "mov4" makes sense.
                        // hp cannot be loaded from an immediate number. "mov4 hp, 100" fails,
                        // while "mov4 hp, x3" and "mov4 hp, someLabel" pass.
                        if (tokens[x][label == null ? 1 : 2].Type == TokenType.HP) { if (tokens[x][label == null ? 3 : 4].Type == TokenType.Z) { throw new Exception(); } }

                        // From here the operand types are valid for this mov. The switches below
                        // only map them to Addressing values and range-check the numbers; a parse
                        // that throws becomes MyException for this line.
                        MovInstruction op = new MovInstruction();
                        op.LabelMark = label;
                        switch (tokens[x][label == null ? 0 : 1].Value)
                        {
                            case "mov1":
                                op.TheOpcode = Opcode.mov1;
                                break;
                            case "mov2":
                                op.TheOpcode = Opcode.mov2;
                                break;
                            case "mov4":
                                op.TheOpcode = Opcode.mov4;
                                break;
                            case "mov8":
                                op.TheOpcode = Opcode.mov8;
                                break;
                        }
                        switch (tokens[x][label == null ? 1 : 2].Type)
                        {
                            case TokenType.X:
                                op.DestAddressing = Addressing.X;
                                // Only 16 registers exist, x0 to x15.
                                if (Byte.Parse(tokens[x][label == null ? 1 : 2].Value.Substring(1)) > 15) { throw new Exception(); }
                                break;
                            case TokenType.HP:
                                op.DestAddressing = Addressing.HP;
                                break;
                            case TokenType.Data:
                                op.DestAddressing = Addressing.Data;
                                // Data and Stack addresses are written as 4-byte integers, so one
                                // that does not fit fails on this line.
                                Int32.Parse(tokens[x][label == null ? 1 : 2].Value);
                                break;
                            case TokenType.Stack:
                                op.DestAddressing = Addressing.Stack;
                                Int32.Parse(tokens[x][label == null ? 1 : 2].Value);
                                break;
                            case TokenType.Heap:
                                op.DestAddressing = Addressing.Heap;
                                // The heap operand names the register that holds the offset.
                                if (Byte.Parse(tokens[x][label == null ? 1 : 2].Value) > 15) { throw new Exception(); }
                                break;
                        }
                        // Dest keeps the token text: "x3" for a register, bare digits for Data,
                        // Stack and Heap, and null for HP. The writer parses it again with the
                        // same rules for each addressing.
                        op.Dest = tokens[x][label == null ? 1 : 2].Value;
                        // Every literal and label source is encoded as Immediate. The width of the
                        // immediate comes later from the opcode, not from the addressing byte.
                        switch (tokens[x][label == null ? 3 : 4].Type)
                        {
                            // A label source stays unresolved here because its offset depends on
                            // the sizes of all lines. By the checks above, only a mov4 can reach
                            // this case.
                            case TokenType.LabelValue:
                                op.SrcIsLabelValue = true;
                                op.SrcAddressing = Addressing.Immediate;
                                break;
                            case TokenType.Bool:
                                op.SrcIsLabelValue = false;
                                op.SrcAddressing = Addressing.Immediate;
                                break;
                            case TokenType.Char:
                                op.SrcIsLabelValue = false;
                                op.SrcAddressing = Addressing.Immediate;
                                break;
                            // A Z token that is only "-", or that exceeds the Int32 range such as
                            // 3000000000, fails this parse.
                            case TokenType.Z:
                                op.SrcIsLabelValue = false;
                                op.SrcAddressing = Addressing.Immediate;
                                int.Parse(tokens[x][label == null ? 3 : 4].Value);//Exception here
                                break;
                            // Parsing with the invariant culture keeps '.' as the decimal
                            // separator whatever the machine's culture, which matches the only
                            // form the tokenizer builds.
                            case TokenType.R:
                                op.SrcIsLabelValue = false;
                                op.SrcAddressing = Addressing.Immediate;
                                double.Parse(tokens[x][label == null ? 3 : 4].Value, CultureInfo.InvariantCulture);//Exception here
                                break;
                            case TokenType.X:
                                op.SrcIsLabelValue = false;
                                op.SrcAddressing = Addressing.X;
                                if (Byte.Parse(tokens[x][label == null ? 3 : 4].Value.Substring(1)) > 15) { throw new Exception(); }
                                break;
                            case TokenType.HP:
                                op.SrcIsLabelValue = false;
                                op.SrcAddressing = Addressing.HP;
                                break;
                            case TokenType.Data:
                                op.SrcIsLabelValue = false;
                                op.SrcAddressing = Addressing.Data;
                                Int32.Parse(tokens[x][label == null ? 3 : 4].Value);
                                break;
                            case TokenType.Stack:
                                op.SrcIsLabelValue = false;
                                op.SrcAddressing = Addressing.Stack;
                                Int32.Parse(tokens[x][label == null ? 3 : 4].Value);
                                break;
                            case TokenType.Heap:
                                op.SrcIsLabelValue = false;
                                op.SrcAddressing = Addressing.Heap;
                                if (Byte.Parse(tokens[x][label == null ? 3 : 4].Value) > 15) { throw new Exception(); }
                                break;
                        }
                        op.Src = tokens[x][label == null ? 3 : 4].Value;
                        instructions.Add(op);
                    }
                    else
                    {
                        // Non-mov instructions take only X registers as operands, in one of five
                        // layouts: none, or one, two, three or six registers separated by commas.
                        // Each register number is checked to be 0 to 15 and collected in xs in
                        // source order.
                        List<Byte> xs = new List<byte>();
                        if (tokens[x].Count >= (label == null ? 2 : 3))
                        {
                            //1 X
                            if (tokens[x][label == null ? 1 : 2].Type != TokenType.X) { throw new Exception(); }
                            // Byte.Parse also throws above 255, so "x300" fails either way and is
                            // reported as MyException.
                            Byte xbyte = Byte.Parse(tokens[x][label == null ? 1 : 2].Value.Substring(1));
                            // Only 16 registers exist, x0 to x15.
                            if (xbyte > 15) { throw new Exception(); }
                            xs.Add(xbyte);
                            // Any token after the first register forces a comma-register pair.
                            // "add4 x1 x2" fails because x2 sits where a comma is expected, and
                            // "add4 x1," fails the length check.
                            if (tokens[x].Count >= (label == null ? 3 : 4))
                            {
                                //comma X
                                if (tokens[x][label == null ? 2 : 3].Type != TokenType.Comma) { throw new Exception(); }
                                if (tokens[x].Count < (label == null ? 4 : 5)) { throw new Exception(); }
                                if (tokens[x][label == null ? 3 : 4].Type != TokenType.X) { throw new Exception(); }
                                xbyte = Byte.Parse(tokens[x][label == null ? 3 : 4].Value.Substring(1));
                                if (xbyte > 15) { throw new Exception(); }
                                xs.Add(xbyte);
                                if (tokens[x].Count >= (label == null ? 5 : 6))
                                {
                                    //comma X
                                    if (tokens[x][label == null ? 4 : 5].Type != TokenType.Comma) { throw new Exception(); }
                                    if (tokens[x].Count < (label == null ? 6 : 7)) { throw new Exception(); }
                                    if (tokens[x][label == null ? 5 : 6].Type != TokenType.X) { throw new Exception(); }
                                    xbyte = Byte.Parse(tokens[x][label == null ? 5 : 6].Value.Substring(1));
                                    if (xbyte > 15) { throw new Exception(); }
                                    xs.Add(xbyte);
                                    // Past three registers, only the full six-register form is
                                    // accepted: twelve tokens without a label, thirteen with one.
                                    // Any length in between fails here.
                                    if (tokens[x].Count >= (label == null ? 7 : 8))
                                    {
                                        //'[' comma X comma X comma X ']'
                                        if (tokens[x].Count != (label == null ? 12 : 13)) { throw new Exception(); }
                                        if (tokens[x][label == null ? 6 : 7].Type != TokenType.Comma ||
                                            tokens[x][label == null ? 8 : 9].Type != TokenType.Comma ||
                                            tokens[x][label == null ? 10 : 11].Type != TokenType.Comma) { throw new Exception(); }
                                        if (tokens[x][label == null ? 7 : 8].Type != TokenType.X ||
                                            tokens[x][label == null ? 9 : 10].Type != TokenType.X ||
                                            tokens[x][label == null ? 11 : 12].Type != TokenType.X) { throw new Exception(); }
                                        xbyte = Byte.Parse(tokens[x][label == null ? 7 : 8].Value.Substring(1));
                                        if (xbyte > 15) { throw new Exception(); }
                                        xs.Add(xbyte);
                                        xbyte = Byte.Parse(tokens[x][label == null ? 9 : 10].Value.Substring(1));
                                        if (xbyte > 15) { throw new Exception();}
                                        xs.Add(xbyte);
                                        xbyte = Byte.Parse(tokens[x][label == null ? 11 : 12].Value.Substring(1));
                                        if (xbyte > 15) { throw new Exception(); }
                                        xs.Add(xbyte);
                                    }
                                }
                            }
                        }
                        // Registers within one instruction must all be distinct. For
                        // example, "add4 x1, x1, x2" is an error.
                        if (xs.Count > 1)
                        {
                            for (int i = 0; i < xs.Count; i++)
                            {
                                for (int j = 0; j < xs.Count; j++)
                                {
                                    if (j != i && xs[j] == xs[i])
                                    {
                                        throw new Exception();
                                    }
                                }
                            }
                        }
                        // The mnemonic picks the opcode and the exact register count it requires:
                        // three for add4, two for sin or jmpc, one for jmp or push4, none for del
                        // or drawline. These instructions never accept a label name, so a mov4
                        // with a label source is the only way a label's offset enters the
                        // bytecode.
                        switch (tokens[x][label == null ? 0 : 1].Value)
                        {
                            case "nop":
                                if (xs.Count != 0) { throw new Exception(); }
                                instructions.Add(new Other(label, Opcode.nop, xs.ToArray()));
                                break;
                            case "end":
                                if (xs.Count != 0) { throw new Exception(); }
                                instructions.Add(new Other(label, Opcode.end, xs.ToArray()));
                                break;
                            case "z2r":
                                if (xs.Count != 2) { throw new Exception(); }
                                instructions.Add(new Other(label, Opcode.z2r, xs.ToArray()));
                                break;
                            case "r2z":
                                if (xs.Count != 2) { throw new Exception(); }
                                instructions.Add(new Other(label, Opcode.r2z, xs.ToArray()));
                                break;
                            case "z2char":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.z2char, xs.ToArray()));
                                break;
                            case "char2z":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.char2z, xs.ToArray()));
                                break;
                            case "add4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.add4, xs.ToArray()));
                                break;
                            case "add8":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.add8, xs.ToArray()));
                                break;
                            case "sub4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.sub4, xs.ToArray()));
                                break;
                            case "sub8":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.sub8, xs.ToArray()));
                                break;
                            case "mul4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.mul4, xs.ToArray()));
                                break;
                            case "mul8":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.mul8, xs.ToArray()));
                                break;
                            case "div4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.div4, xs.ToArray()));
                                break;
                            case "div8":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.div8, xs.ToArray()));
                                break;
                            case "mod":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.mod, xs.ToArray()));
                                break;
                            case "and1":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.and1, xs.ToArray()));
                                break;
                            case "and4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.and4, xs.ToArray()));
                                break;
                            case "or1":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.or1, xs.ToArray()));
                                break;
                            case "or4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.or4, xs.ToArray()));
                                break;
                            case "xor1":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.xor1, xs.ToArray()));
                                break;
                            case "xor4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.xor4, xs.ToArray()));
                                break;
                            case "not1":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.not1, xs.ToArray()));
                                break;
                            case "not4":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.not4, xs.ToArray()));
                                break;
                            case "shl":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.shl, xs.ToArray()));
                                break;
                            case "shr":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.shr, xs.ToArray()));
                                break;
                            case "eq1":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.eq1, xs.ToArray()));
                                break;
                            case "eq2":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.eq2, xs.ToArray()));
                                break;
                            case "eq4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.eq4, xs.ToArray()));
                                break;
                            case "eq8":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.eq8, xs.ToArray()));
                                break;
                            case "lt4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.lt4, xs.ToArray()));
                                break;
                            case "lt8":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.lt8, xs.ToArray()));
                                break;
                            case "gt4":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.gt4, xs.ToArray()));
                                break;
                            case "gt8":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.gt8, xs.ToArray()));
                                break;
                            case "jmp":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.jmp, xs.ToArray()));
                                break;
                            case "jmpc":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.jmpc, xs.ToArray()));
                                break;
                            case "push1":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.push1, xs.ToArray()));
                                break;
                            case "push2":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.push2, xs.ToArray()));
                                break;
                            case "push4":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.push4, xs.ToArray()));
                                break;
                            case "push8":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.push8, xs.ToArray()));
                                break;
                            case "pop1":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.pop1, xs.ToArray()));
                                break;
                            case "pop2":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.pop2, xs.ToArray()));
                                break;
                            case "pop4":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.pop4, xs.ToArray()));
                                break;
                            case "pop8":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.pop8, xs.ToArray()));
                                break;
                            case "call":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.call, xs.ToArray()));
                                break;
                            case "ret":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.ret, xs.ToArray()));
                                break;
                            case "pow":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.pow, xs.ToArray()));
                                break;
                            case "log":
                                if (xs.Count != 3) { throw new Exception(); } instructions.Add(new Other(label, Opcode.log, xs.ToArray()));
                                break;
                            case "sin":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.sin, xs.ToArray()));
                                break;
                            case "cos":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.cos, xs.ToArray()));
                                break;
                            case "tan":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.tan, xs.ToArray()));
                                break;
                            case "asin":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.asin, xs.ToArray()));
                                break;
                            case "acos":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.acos, xs.ToArray()));
                                break;
                            case "atan":
                                if (xs.Count != 2) { throw new Exception(); } instructions.Add(new Other(label, Opcode.atan, xs.ToArray()));
                                break;
                            case "rnd":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.rnd, xs.ToArray()));
                                break;
                            case "rndi":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.rndi, xs.ToArray()));
                                break;
                            case "tick":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.tick, xs.ToArray()));
                                break;
                            case "ticksh":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.ticksh, xs.ToArray()));
                                break;
                            // The source mnemonic is "new"; the enum member is new_ because new is
                            // a C# keyword.
                            case "new":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.new_, xs.ToArray()));
                                break;
                            case "del":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.del, xs.ToArray()));
                                break;
                            case "size":
                                if (xs.Count != 1) { throw new Exception(); } instructions.Add(new Other(label, Opcode.size, xs.ToArray()));
                                break;
                            case "doe":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.doe, xs.ToArray()));
                                break;
                            case "debug":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.debug, xs.ToArray()));
                                break;
                            case "exdel":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.exdel, xs.ToArray()));
                                break;
                            case "z2str":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.z2str, xs.ToArray()));
                                break;
                            case "z2strb":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.z2strb, xs.ToArray()));
                                break;
                            case "z2strh":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.z2strh, xs.ToArray()));
                                break;
                            case "r2str":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.r2str, xs.ToArray()));
                                break;
                            case "str2z":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.str2z, xs.ToArray()));
                                break;
                            case "strb2z":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.strb2z, xs.ToArray()));
                                break;
                            case "strh2z":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.strh2z, xs.ToArray()));
                                break;
                            case "str2r":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.str2r, xs.ToArray()));
                                break;
                            case "arrcpy":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.arrcpy, xs.ToArray()));
                                break;
                            case "arrcmp":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.arrcmp, xs.ToArray()));
                                break;
                            case "newreader":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.newreader, xs.ToArray()));
                                break;
                            case "newwriter":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.newwriter, xs.ToArray()));
                                break;
                            case "closereader":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.closereader, xs.ToArray()));
                                break;
                            case "closewriter":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.closewriter, xs.ToArray()));
                                break;
                            case "readerlen":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.readerlen, xs.ToArray()));
                                break;
                            case "read1":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.read1, xs.ToArray()));
                                break;
                            case "read2":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.read2, xs.ToArray()));
                                break;
                            case "read4":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.read4, xs.ToArray()));
                                break;
                            case "read8":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.read8, xs.ToArray()));
                                break;
                            case "readarray":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.readarray, xs.ToArray()));
                                break;
                            case "write1":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.write1, xs.ToArray()));
                                break;
                            case "write2":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.write2, xs.ToArray()));
                                break;
                            case "write4":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.write4, xs.ToArray()));
                                break;
                            case "write8":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.write8, xs.ToArray()));
                                break;
                            case "writearray":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.writearray, xs.ToArray()));
                                break;
                            case "key":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.key, xs.ToArray()));
                                break;
                            case "left":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.left, xs.ToArray()));
                                break;
                            case "right":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.right, xs.ToArray()));
                                break;
                            case "middle":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.middle, xs.ToArray()));
                                break;
                            case "mousedz":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.mousedz, xs.ToArray()));
                                break;
                            case "mousex":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.mousex, xs.ToArray()));
                                break;
                            case "mousey":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.mousey, xs.ToArray()));
                                break;
                            case "clear":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.clear, xs.ToArray()));
                                break;
                            case "present":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.present, xs.ToArray()));
                                break;
                            case "newsurf":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.newsurf, xs.ToArray()));
                                break;
                            case "surfdx":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.surfdx, xs.ToArray()));
                                break;
                            case "surfdy":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.surfdy, xs.ToArray()));
                                break;
                            case "blt":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.blt, xs.ToArray()));
                                break;
                            case "drawline":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.drawline, xs.ToArray()));
                                break;
                            case "drawbox":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.drawbox, xs.ToArray()));
                                break;
                            case "drawrbox":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.drawrbox, xs.ToArray()));
                                break;
                            case "drawellipse":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.drawellipse, xs.ToArray()));
                                break;
                            case "drawtext":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.drawtext, xs.ToArray()));
                                break;
                            case "newsndbuf":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.newsndbuf, xs.ToArray()));
                                break;
                            case "getvolume":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.getvolume, xs.ToArray()));
                                break;
                            case "setvolume":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.setvolume, xs.ToArray()));
                                break;
                            case "play":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.play, xs.ToArray()));
                                break;
                            case "stop":
                                if (xs.Count != 0) { throw new Exception(); } instructions.Add(new Other(label, Opcode.stop, xs.ToArray()));
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    throw new MyException(x);
                }
            }
            //Write to outputFile ...here.
            {
                // This returns only when every entry is the null placeholder, that is, all lines
                // were blank or whitespace.
                bool nothing = true;
                foreach (Object o in instructions)
                {
                    if (o != null)
                    {
                        nothing = false;
                    }
                }
                if (nothing)
                {
                    return;
                }
            }
            // codeOffsets[i] is the byte offset where entry i starts, the running sum of the sizes
            // before it. Null entries have size 0, so a blank line shares its offset with the next
            // instruction. For example, "mov4 x1, 7", a blank line and "loop: nop" have sizes 8, 0
            // and 1, so the offsets are 0, 8 and 8, and loop maps to 8.
            UInt32[] codeOffsets = new UInt32[instructions.Count];
            for (int i = 0; i < instructions.Count - 1; i++)
            {//Comp all Code sizes except last (doesnt have to be calced)
                codeOffsets[i + 1] = codeOffsets[i] + CalcCodeSize(instructions[i]);
            }
            // Each label maps to the offset of the instruction on its own line. A name defined
            // twice throws a plain Exception here, outside the handlers for each line, so it
            // carries no line index.
            Dictionary<String, UInt32> labelTable = new Dictionary<string, uint>();
            for (int i = 0; i < instructions.Count; i++)
            {//Set Label -> Offset
                String label = null;
                if (instructions[i] is MovInstruction)
                {
                    label = ((MovInstruction)instructions[i]).LabelMark;
                }
                else if (instructions[i] is Other)
                {
                    label = ((Other)instructions[i]).LabelMark;
                }
                if (label != null)
                {
                    if (labelTable.ContainsKey(label))
                    {
                        throw new Exception();
                    }
                    labelTable.Add(label, codeOffsets[i]);
                }
            }
            // Label sources are replaced by the decimal text of their offset, so the writer treats
            // them as ordinary mov4 immediates. A name with no definition throws a plain
            // Exception.
            for (int i = 0; i < instructions.Count; i++)
            {//Resolve LabelValues
                if (instructions[i] is MovInstruction)
                {
                    MovInstruction m = (MovInstruction)(instructions[i]);
                    if (m.SrcIsLabelValue)
                    {
                        //Resolve LabelValue
                        if (!labelTable.ContainsKey(m.Src))
                        {
                            throw new Exception();
                        }
                        m.Src = labelTable[m.Src].ToString();
                        m.SrcIsLabelValue = false;
                        // MovInstruction is a struct, so m is a copy. Without storing it back, the
                        // resolved Src and cleared flag would be lost.
                        instructions[i] = m;
                    }
                }
            }
            {
                // BinaryWriter writes multi-byte values little-endian, so the 4-byte offset 8 goes
                // out as 08 00 00 00. Blank-line placeholders write nothing.
                BinaryWriter bin = new BinaryWriter(outputFile);
                for (int x = 0; x < instructions.Count; x++)
                {//Write Assembled Code to Stream
                    if (instructions[x] == null)
                    {
                        continue;
                    }
                    // A mov is the opcode byte, then the destination addressing byte and its
                    // payload, then the source addressing byte and its payload. Registers and heap
                    // registers take one byte, Data and Stack four, and HP none. For example,
                    // "mov4 [sp-4], x2" writes 04 04 04 00 00 00 01 02, eight bytes in all.
                    if (instructions[x] is MovInstruction)
                    {
                        MovInstruction m = (MovInstruction)(instructions[x]);
                        bin.Write((Byte)(m.TheOpcode));
                        bin.Write((Byte)(m.DestAddressing));
                        switch (m.DestAddressing)
                        {
                            case Addressing.X:
                                bin.Write(Byte.Parse(m.Dest.Substring(1)));//This is the register's ID
                                break;
                            case Addressing.Data:
                                bin.Write(Int32.Parse(m.Dest));//Exception
                                break;
                            // The Stack operand is written as the positive number after "sp-", so
                            // [sp-132] stores 132.
                            case Addressing.Stack:
                                bin.Write(Int32.Parse(m.Dest));//Exception
                                break;
                            case Addressing.Heap:
                                // The heap operand is written as a single byte, the number of its
                                // register, which pass 2 has checked to be 0 to 15.
                                bin.Write(Byte.Parse(m.Dest));//Exception cf. alloc syscall
                                break;
                        }
                        bin.Write((Byte)(m.SrcAddressing));
                        switch (m.SrcAddressing)
                        {
                            case Addressing.Immediate:
                                switch (m.TheOpcode)
                                {
                                    // mov1 writes 255 for true and 0 for false. The source can
                                    // only be one of these two words, because pass two required a
                                    // Bool token.
                                    case Opcode.mov1:
                                        if (m.Src == "true")
                                        {
                                            bin.Write((Byte)255);
                                        }
                                        else if (m.Src == "false")
                                        {
                                            bin.Write((Byte)0);
                                        }
                                        break;
                                    // mov2 writes the character's UTF-16 code unit as two bytes,
                                    // so `A` becomes 41 00.
                                    case Opcode.mov2:
                                        bin.Write((Int16)m.Src[0]);//no Exception possible -> always an int
                                        break;
                                    case Opcode.mov4:
                                        bin.Write(Int32.Parse(m.Src));//Exception
                                        break;
                                    // mov8 writes an 8-byte IEEE double.
                                    case Opcode.mov8:
                                        bin.Write(Double.Parse(m.Src, CultureInfo.InvariantCulture));//Exception
                                        break;
                                }
                                break;
                            case Addressing.X:
                                bin.Write(Byte.Parse(m.Src.Substring(1)));//This is the register's ID
                                break;
                            case Addressing.Data:
                                bin.Write(Int32.Parse(m.Src));//Exception
                                break;
                            case Addressing.Stack:
                                bin.Write(Int32.Parse(m.Src));//Exception
                                break;
                            case Addressing.Heap:
                                bin.Write(Byte.Parse(m.Src));
                                break;
                        }
                    }
                    else if (instructions[x] is Other)
                    {
                        // Other instructions are the opcode byte followed by one byte per
                        // register, so "add4 x1, x2, x3" is 0A 01 02 03.
                        Other o = (Other)(instructions[x]);
                        bin.Write((Byte)(o.TheOpcode));
                        for (int i = 0; i < o.Operands.Length; i++)
                        {
                            bin.Write(o.Operands[i]);
                        }
                    }
                }
                // Closing the BinaryWriter also closes outputFile, so the caller cannot use the
                // stream afterwards. This happens only on the path that wrote instructions.
                bin.Close();
            }
        }
        #endregion

        #region private static Token? NextToken(String l, ref int i) { ... }
        /// <summary>
        /// Reads one token from l starting at i after skipping spaces and tabs, and leaves i just
        /// after the token. It returns null when only blanks remain. It throws a plain Exception
        /// for any character that cannot start or continue a token, such as ';' or a leading ':'.
        /// Control moves between labelled states with goto, and a state jumps to
        /// TokenTypeIdentifier when a word that began like a register or hp turns out longer, as in
        /// "xy" or "hpx".
        /// </summary>
        private static Token? NextToken(String l, ref int i)
        {
            if (l.Length == 0) { return null; }
            Token token = new Token(TokenType.None, "");
            //Ignore ' ' & TAB
            while (true)
            {
                if (i >= l.Length) { return null; }
                if (l[i] == ' ' || l[i] == '\t')
                {
                    i++;//ignore whitespace
                    continue;
                }
                break;
            }
            // The first character selects the state. 'x' and 'h' get their own states because they
            // may begin a register or hp. Any other letter, including Greek α to ω, starts an
            // identifier; a digit or '-' starts a number; '`' starts a character literal; '['
            // starts a memory operand.
            if (l[i] == 'x')
            {
                token.Value += l[i];
                i++;
                goto TokenTypeX;
            }
            else if (l[i] == 'h')
            {
                token.Value += l[i];
                i++;
                goto TokenTypeHP;
            }
            else if ((l[i] >= 'a' && l[i] <= 'z') ||
                (l[i] >= 'A' && l[i] <= 'Z') ||
                (l[i] >= 'α' && l[i] <= 'ω'))
            {
                token.Value += l[i];
                i++;
                goto TokenTypeIdentifier;
            }
            else if ((l[i] >= '0' && l[i] <= '9') || l[i] == '-')
            {
                token.Value += l[i];
                i++;
                goto TokenTypeZ;
            }
            else if (l[i] == '`')
            {
                i++;
                goto TokenTypeChar;
            }
            else if (l[i] == ',')
            {
                i++;
                // A comma carries no text, so its Value is null.
                token.Value = null;
                token.Type = TokenType.Comma;
                return token;
            }
            else if (l[i] == '[')
            {
                i++;
                goto TokenTypeDataStackHeap;
            }
            else
            {
                throw new Exception();
            }
        // Letters and digits extend the word. A space or tab ends it and is consumed. '`', ',' and
        // '[' end it but are left for the next call. ':' turns it into a LabelMark whose Value
        // excludes the colon, so "loop:" gives "loop". Any other character, such as '-' or '.',
        // throws.
        TokenTypeIdentifier:
            if (i >= l.Length) { token.Type = TokenType.Identifier; return token; }
            if (l[i] == ' ' || l[i] == '\t') { i++; token.Type = TokenType.Identifier; return token; }//ignore whitespace
            if ((l[i] >= 'a' && l[i] <= 'z') ||
                (l[i] >= 'A' && l[i] <= 'Z') ||
                (l[i] >= 'α' && l[i] <= 'ω'))
            {
                token.Value += l[i];
                i++;
                goto TokenTypeIdentifier;
            }
            else if (l[i] >= '0' && l[i] <= '9')
            {
                token.Value += l[i];
                i++;
                goto TokenTypeIdentifier;
            }
            else if (l[i] == '`') { token.Type = TokenType.Identifier; return token; }
            else if (l[i] == ',') { token.Type = TokenType.Identifier; return token; }
            else if (l[i] == '[') { token.Type = TokenType.Identifier; return token; }
            else if (l[i] == ':') { i++; token.Type = TokenType.LabelMark; return token; }
            else { throw new Exception(); }
        // Digits extend the number. A blank, end of line, '`', ',' or '[' ends it as Z, and any
        // letter or ':' throws, so "5a" fails. A bare "-" is accepted as Z with Value "-" and only
        // fails when parsed in pass two.
        TokenTypeZ:
            while (true)
            {
                if (i >= l.Length) { token.Type = TokenType.Z; return token; }
                if (l[i] == ' ' || l[i] == '\t') { token.Type = TokenType.Z; return token; }//ignore whitespace
                if (l[i] >= '0' && l[i] <= '9')
                {
                    token.Value += l[i];
                    i++;
                    continue;
                }
                break;
            }
            // A '.' switches to the R form, which needs at least one digit next, so "3." at the
            // end of a line and "3.x" both throw.
            if (l[i] == '.')
            {
                token.Value += l[i];
                i++;
            }
            else if (l[i] == '`') { token.Type = TokenType.Z; return token; }
            else if (l[i] == ',') { token.Type = TokenType.Z; return token; }
            else if (l[i] == '[') { token.Type = TokenType.Z; return token; }
            else { throw new Exception(); }//must not end here
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] >= '0' && l[i] <= '9')
            {
                token.Value += l[i];
                i++;
            }
            else
            {
                throw new Exception();
            }
            // The fraction continues until a blank, end of line, '`', ',' or '['. For example,
            // "-12.5," ends at the comma as R "-12.5", and the comma is left for the next call.
            while (true)
            {
                if (i >= l.Length) { token.Type = TokenType.R; return token; }
                if (l[i] == ' ' || l[i] == '\t') { token.Type = TokenType.R; return token; }//ignore whitespace
                if (l[i] >= '0' && l[i] <= '9')
                {
                    token.Value += l[i];
                    i++;
                    continue;
                }
                break;
            }
            if (l[i] == '`') { token.Type = TokenType.R; return token; }
            else if (l[i] == ',') { token.Type = TokenType.R; return token; }
            else if (l[i] == '[') { token.Type = TokenType.R; return token; }
            else { throw new Exception(); }
        // A character literal is exactly one character between backticks, so "`a`" gives Char "a".
        // An empty "``", two characters or a missing closing backtick throws. A space or comma is
        // allowed as the character, since this state checks only for the backtick.
        TokenTypeChar:
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == '`') { throw new Exception(); }
            { token.Value += l[i]; i++; }
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == '`') { i++; token.Type = TokenType.Char; return token; }
            else { throw new Exception(); }
        // After 'x', end of line or a blank makes "x" an Identifier, another letter continues an
        // identifier, and ':' makes "x" a label. A digit starts a register number. Once digits
        // follow, more digits extend it, a letter turns it back into an identifier such as "x1a",
        // and ':' throws, so "x1:" is not a valid label.
        TokenTypeX:
            if (i >= l.Length) { token.Type = TokenType.Identifier; return token; }
            if (l[i] == ' ' || l[i] == '\t') { token.Type = TokenType.Identifier; return token; }//ignore whitespace
            if ((l[i] >= 'a' && l[i] <= 'z') ||
                (l[i] >= 'A' && l[i] <= 'Z') ||
                (l[i] >= 'α' && l[i] <= 'ω'))
            {
                token.Value += l[i];
                i++;
                goto TokenTypeIdentifier;
            }
            else if (l[i] >= '0' && l[i] <= '9')
            {
                token.Value += l[i];
                i++;
            }
            else if (l[i] == '`') { token.Type = TokenType.Identifier; return token; }
            else if (l[i] == ',') { token.Type = TokenType.Identifier; return token; }
            else if (l[i] == '[') { token.Type = TokenType.Identifier; return token; }
            else if (l[i] == ':') { i++; token.Type = TokenType.LabelMark; return token; }
            else { throw new Exception(); }
            while (true)
            {
                if (i >= l.Length) { token.Type = TokenType.X; return token; }
                if (l[i] == ' ' || l[i] == '\t') { token.Type = TokenType.X; return token; }//ignore whitespace
                if ((l[i] >= 'a' && l[i] <= 'z') ||
                    (l[i] >= 'A' && l[i] <= 'Z') ||
                    (l[i] >= 'α' && l[i] <= 'ω'))
                {
                    token.Value += l[i];
                    i++;
                    goto TokenTypeIdentifier;
                }
                else if (l[i] >= '0' && l[i] <= '9')
                {
                    token.Value += l[i];
                    i++;
                    continue;
                }
                else
                {
                    break;
                }
            }
            if (l[i] == '`') { token.Type = TokenType.X; return token; }
            else if (l[i] == ',') { token.Type = TokenType.X; return token; }
            else if (l[i] == '[') { token.Type = TokenType.X; return token; }
            else { throw new Exception(); }
        // After 'h', a 'p' is taken and the next character decides. A blank, end of line, '`', ','
        // or '[' makes the HP token with a null Value and leaves the delimiter unconsumed. A
        // letter or digit continues an identifier such as "hpx". Anything else, including ':',
        // throws. Without the 'p', "h" behaves like any other identifier start.
        TokenTypeHP:
            if (i >= l.Length) { token.Type = TokenType.Identifier; return token; }
            if (l[i] == ' ' || l[i] == '\t') { token.Type = TokenType.Identifier; return token; }//ignore whitespace
            if (l[i] == 'p') //see if 'p' follows or the token ends
            {//"hp";"hpxy"
                token.Value += l[i];
                i++;
            }
            else
            {
                if ((l[i] >= 'a' && l[i] <= 'z') ||
                    (l[i] >= 'A' && l[i] <= 'Z') ||
                    (l[i] >= 'α' && l[i] <= 'ω'))
                {
                    token.Value += l[i];
                    i++;
                    goto TokenTypeIdentifier;
                }
                else if (l[i] >= '0' && l[i] <= '9')
                {
                    token.Value += l[i];
                    i++;
                    goto TokenTypeIdentifier;
                }
                else if (l[i] == '`') { token.Type = TokenType.Identifier; return token; }
                else if (l[i] == ',') { token.Type = TokenType.Identifier; return token; }
                else if (l[i] == '[') { token.Type = TokenType.Identifier; return token; }
                else if (l[i] == ':') { i++; token.Type = TokenType.LabelMark; return token; }
                else { throw new Exception(); }
            }
            if (i < l.Length)
            {
                if (l[i] == ' ' || l[i] == '\t')
                {
                    token.Value = null;
                    token.Type = TokenType.HP;
                }
                else if (l[i] == '`')
                {
                    token.Value = null;
                    token.Type = TokenType.HP;
                }
                else if (l[i] == ',')
                {
                    token.Value = null;
                    token.Type = TokenType.HP;
                }
                else if (l[i] == '[')
                {
                    token.Value = null;
                    token.Type = TokenType.HP;
                }
                else if ((l[i] >= 'a' && l[i] <= 'z') ||
                    (l[i] >= 'A' && l[i] <= 'Z') ||
                    (l[i] >= 'α' && l[i] <= 'ω'))
                {
                    token.Value += l[i];
                    i++;
                    goto TokenTypeIdentifier;
                }
                else if (l[i] >= '0' && l[i] <= '9')
                {
                    token.Value += l[i];
                    i++;
                    goto TokenTypeIdentifier;
                }
                else { throw new Exception(); }
            }
            else { token.Value = null; token.Type = TokenType.HP; }
            return token;
        // '[' must be followed by a digit for a Data address, "sp-" for Stack, or "hp->x" for
        // Heap, with no blanks inside. Only the digits go into Value, so "[sp-16]" yields Stack
        // "16". A missing ']' or an end of line inside the brackets throws.
        TokenTypeDataStackHeap:
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] >= '0' && l[i] <= '9')
            { //[132]
                token.Value += l[i];
                i++;
            }
            else if (l[i] == 's')
            {//[sp-132] Stack
                i++;
                goto TokenTypeStack;
            }
            else if (l[i] == 'h')
            {//[hp->x12] Heap
                i++;
                goto TokenTypeHeap;
            }
            else { throw new Exception(); }
            while (true)
            {
                if (i >= l.Length) { throw new Exception(); }
                if (l[i] >= '0' && l[i] <= '9')
                {
                    token.Value += l[i];
                    i++;
                }
                else { break; }
            }
            if (l[i] != ']') { throw new Exception(); }
            i++;
            token.Type = TokenType.Data;
            return token;
        TokenTypeStack:
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == 'p') { i++; }
            else { throw new Exception(); }
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == '-') { i++; }
            else { throw new Exception(); }
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] >= '0' && l[i] <= '9')
            {
                token.Value += l[i];
                i++;
            }
            else
            {
                throw new Exception();
            }
            while (true)
            {
                if (i >= l.Length) { throw new Exception(); }
                if (l[i] >= '0' && l[i] <= '9')
                {
                    token.Value += l[i];
                    i++;
                }
                else { break; }
            }
            if (l[i] != ']') { throw new Exception(); }
            i++;
            token.Type = TokenType.Stack;
            return token;
        // Heap requires the exact text "hp->x" before the register digits, so "[hp->12]" and
        // "[hp-> x1]" throw. The range 0 to 15 is checked in pass two, not here.
        TokenTypeHeap:
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == 'p') { i++; }
            else { throw new Exception(); }
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == '-') { i++; }
            else { throw new Exception(); }
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == '>') { i++; }
            else { throw new Exception(); }
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] == 'x') { i++; }
            else { throw new Exception(); }
            if (i >= l.Length) { throw new Exception(); }
            if (l[i] >= '0' && l[i] <= '9')
            {
                token.Value += l[i];
                i++;
            }
            else
            {
                throw new Exception();
            }
            while (true)
            {
                if (i >= l.Length) { throw new Exception(); }
                if (l[i] >= '0' && l[i] <= '9')
                {
                    token.Value += l[i];
                    i++;
                }
                else { break; }
            }
            if (l[i] != ']') { throw new Exception(); }
            i++;
            token.Type = TokenType.Heap;
            return token;
        }
        #endregion

        #region private static Token CheckIdentifier(Token x) { ... }
        /// <summary>
        /// Classifies an Identifier token by its text. "true" and "false" become Bool, an opcode
        /// mnemonic becomes Opcode, and any other word becomes LabelValue, a label reference
        /// resolved after all lines are parsed.
        /// </summary>
        private static Token CheckIdentifier(Token x)
        {
            if (x.Type != TokenType.Identifier)
            {
                throw new Exception();
            }
            if (x.Value == "true" || x.Value == "false")
            {
                x.Type = TokenType.Bool;
                return x;
            }
            // The loop visits every value from 0 through stop. The unassigned values 49 to 51
            // convert to digit strings, which never equal an identifier because identifiers start
            // with a letter.
            for (int i = 0; i <= (int)Opcode.stop; i++)
            {
                if (x.Value == ((Opcode)i == Opcode.new_ ? "new" : ((Opcode)i).ToString()))
                {
                    x.Type = TokenType.Opcode;
                    return x;
                }
            }
            x.Type = TokenType.LabelValue;
            return x;
        }
        #endregion

        #region private static bool CheckLabelMark(Token x) { ... }
        /// <summary>
        /// Returns whether a label definition's name is usable, rejecting "true", "false" and every
        /// opcode mnemonic including "new", using the same comparison as CheckIdentifier. Duplicate
        /// names are not detected here; Assemble checks them after all lines are parsed.
        /// </summary>
        private static bool CheckLabelMark(Token x)
        {
            if (x.Type != TokenType.LabelMark)
            {
                throw new Exception();
            }
            if (x.Value == "true" || x.Value == "false")
            {
                return false;
            }
            for (int i = 0; i <= (int)Opcode.stop; i++)
            {
                if (x.Value == ((Opcode)i == Opcode.new_ ? "new" : ((Opcode)i).ToString()))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region private static UInt32 CalcCodeSize(Object x) { ... }
        /// <summary>
        /// Must return the exact byte count the write loop in Assemble emits for x: 1 for
        /// the opcode plus, per operand, 1 addressing byte and its payload. For example, "mov8 x1,
        /// 2.5" is 1 + (1+1) + (1+8) = 12 bytes.
        /// </summary>
        private static UInt32 CalcCodeSize(Object x)
        {
            // Blank-line placeholders take no bytes, which is what lets a blank line share an
            // offset with the next instruction.
            if (x == null)
            {
                return 0;
            }
            if (x is MovInstruction)
            {
                MovInstruction m = (MovInstruction)x;
                UInt32 size = 1;
                switch (m.DestAddressing)
                {
                    case Addressing.X:
                        size += 2;
                        break;
                    // HP adds only its addressing byte, since the writer emits no payload for it.
                    case Addressing.HP:
                        size += 1;
                        break;
                    case Addressing.Data:
                        size += 5;
                        break;
                    case Addressing.Stack:
                        size += 5;
                        break;
                    case Addressing.Heap:
                        size += 2;
                        break;
                }
                // An unresolved label is sized as an addressing byte plus a 4-byte immediate,
                // because the resolve pass turns it into exactly that before writing.
                if (m.SrcIsLabelValue)
                {
                    size += 5;
                }
                else
                {
                    switch (m.SrcAddressing)
                    {
                        case Addressing.Immediate:
                            switch (m.TheOpcode)
                            {
                                // An immediate is its addressing byte plus the literal: 1 byte for
                                // mov1, 2 for mov2, 4 for mov4 and 8 for mov8.
                                case Opcode.mov1:
                                    size += 2;
                                    break;
                                case Opcode.mov2:
                                    size += 3;
                                    break;
                                case Opcode.mov4:
                                    size += 5;
                                    break;
                                case Opcode.mov8:
                                    size += 9;
                                    break;
                            }
                            break;
                        case Addressing.X:
                            size += 2;
                            break;
                        case Addressing.HP:
                            size += 1;
                            break;
                        case Addressing.Data:
                            size += 5;
                            break;
                        case Addressing.Stack:
                            size += 5;
                            break;
                        case Addressing.Heap:
                            size += 2;
                            break;
                    }
                }
                return size;
            }
            if (x is Other)
            {
                Other o = (Other)x;
                // Every operand of an Other is a single register byte.
                return (UInt32)(o.Operands.Length + 1);
            }
            // Any value that is not null, a MovInstruction or an Other throws.
            throw new Exception();
        }
        #endregion
    }
}
