using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ASMLib;
using Xunit;

public class CompilerTests
{
    [Fact]
    public void ACompiledProgramSumsThroughACalledFunction()
    {
        string src = @"// sum 1..10 through a called function
const
  limit = 10
endconst
global
  total ∈ Z
  state pos ∈ Z
  diff speed ∈ R
endglobal
func add ( a ∈ Z , b ∈ Z ) ∈ Z =
  auto
    s ∈ Z
  endauto
  s ← a + b
  ret s
endfunc
func main ( ) =
  auto
    i ∈ Z
    c ∈ bool
    h ∈ Z
  endauto
  i ← 1
  total ← 0
  |loop
  total ← add ( total , i )
  i ← i + 1
  c ← i ≤ limit
  if c goto |loop
  h ← Z2Str ( total )
  do Debug ( h )
endfunc
";
        // Run returns the titles that Debug set, in order; 1 + 2 + … + 10 is 55.
        Assert.Equal(new[] { "55" }, Host.Run(Host.Compile(Host.NewDir(), src)));
    }

    [Fact]
    public void OperatorsComputeOnEachType()
    {
        string src = @"
const
  state1 st = 3
  diff1 df = 0.5
endconst
global
  zAdd ∈ Z
  zSub ∈ Z
  zMul ∈ Z
  zDiv ∈ Z
  rAdd ∈ R
  rSub ∈ R
  rMul ∈ R
  rDiv ∈ R
  rPow ∈ R
  zAnd ∈ Z
  zOr ∈ Z
  zXor ∈ Z
  bAnd ∈ bool
  bOr ∈ bool
  bXor ∈ bool
  eqC ∈ bool
  neZ ∈ bool
  ltR ∈ bool
  gtZ ∈ bool
  leZ ∈ bool
  geR ∈ bool
  eqB ∈ bool
  state st ∈ Z
  diff df ∈ R
endglobal
func main ( ) =
  zAdd ← 7 + 5
  zSub ← 7 - 5
  zMul ← 7 * -5
  zDiv ← 7 ÷ 2
  rAdd ← 1.5 + 2.25
  rSub ← 1.5 - 2.25
  rMul ← 1.5 * 2.0
  rDiv ← 1.0 ÷ 4.0
  rPow ← 2.0 ^ 10.0
  zAnd ← 12 & 10
  zOr ← 12 : 10
  zXor ← 12 ~ 10
  bAnd ← Y & N
  bOr ← Y : N
  bXor ← Y ~ Y
  eqC ← `a` = `a`
  neZ ← 3 ≠ 4
  ltR ← 1.5 < 2.5
  gtZ ← 3 > 4
  leZ ← 4 ≤ 4
  geR ← 1.0 ≥ 2.0
  eqB ← Y = N
  st_current ← st_current
  st_next ← st_current + 1
  df_current ← df_old
endfunc
";
        Host.Run(Host.Compile(Host.NewDir(), src));
        byte[] d = Host.Data(Host.LastForm);
        // Globals are packed in declaration order with no padding: Z takes 4 bytes, R 8 and bool
        // 1, so rAdd starts at 16 and the bools at 68. ÷ on Z truncates: 7 ÷ 2 is 3.
        Assert.Equal(new[] { 12, 2, -35, 3 }, new[] { 0, 4, 8, 12 }.Select(i => BitConverter.ToInt32(d, i)));
        Assert.Equal(new[] { 3.75, -0.75, 3.0, 0.25, 1024.0 }, new[] { 16, 24, 32, 40, 48 }.Select(i => BitConverter.ToDouble(d, i)));
        // : is bitwise or and ~ is exclusive or: 12 : 10 is 14, and 12 ~ 10 is 6.
        Assert.Equal(new[] { 8, 14, 6 }, new[] { 56, 60, 64 }.Select(i => BitConverter.ToInt32(d, i)));
        // Y is stored as 0xFF and N as 0x00; Y ~ Y gives N.
        Assert.Equal(new byte[] { 0x00, 0xFF, 0x00, 0xFF, 0xFF, 0xFF, 0x00, 0xFF, 0x00, 0x00 }, d.Skip(68).Take(10).ToArray());
        // state1 and diff1 name constants for st_current and df_old, which the right side reads
        // before the variables of the same names.
        Assert.Equal(new[] { 3, 4 }, new[] { 78, 82 }.Select(i => BitConverter.ToInt32(d, i)));
        Assert.Equal(new[] { 0.0, 0.5 }, new[] { 86, 94 }.Select(i => BitConverter.ToDouble(d, i)));
    }

    [Theory]
    [InlineData("// a type mismatch\nfunc main ( ) =\n  auto\n    a ∈ Z\n  endauto\n\n  a ← 1.5\nendfunc", 6)]
    [InlineData("func main ( ) =\n  b ← 1\nendfunc", 1)]
    [InlineData("func main ( ) =\n  do Clear ( 1 )\nendfunc", 1)]
    [InlineData("func main ( ) =\n  ret\nendfunc\n\n  ret", 4)]
    [InlineData("global\n  a ∈ Z\nendglobal\nfunc main ( ) =\n  a ← 1 + 1.5\nendfunc", 4)]
    [InlineData("global\n  a ∈ Z\nendglobal\nconst\n  b = 1\nendconst\nfunc main ( ) =\n  a ← b\nendfunc", 0)]
    public void CompileErrorsCarryTheZeroBasedSourceLine(string src, uint line)
    {
        Assert.Equal(line, Assert.Throws<Compiler.MyException>(() => Host.Compile(Host.NewDir(), src)).LineID);
    }

    [Fact]
    public void TheAssemblerReportsTheBadLineAndResolvesForwardLabels()
    {
        // The empty line is counted, so the add, on the third line, reports 2.
        Assert.Equal(2, Assert.Throws<Assembler.MyException>(() => Host.Assemble(Host.NewDir(), "mov4 x1, 1", "", "add4 x1, x1, x2", "end")).LineID);
        // x0 to x15 also for a mov's registers.
        Assert.Equal(1, Assert.Throws<Assembler.MyException>(() => Host.Assemble(Host.NewDir(), "mov4 x1, 1", "mov4 x16, 1", "end")).LineID);
        Assert.Equal(1, Assert.Throws<Assembler.MyException>(() => Host.Assemble(Host.NewDir(), "mov4 x1, 1", "mov4 x1, x16", "end")).LineID);
        // The label is used before it is defined; the jump skips the store to [0], which stays 0,
        // while [4] gets 2.
        Host.Run(Host.Assemble(Host.NewDir(), "mov4 x0, later", "jmp x0", "mov4 [0], 1", "later: mov4 [4], 2", "end"));
        byte[] d = Host.Data(Host.LastForm);
        Assert.Equal(new[] { 0, 2 }, new[] { 0, 4 }.Select(i => BitConverter.ToInt32(d, i)));
    }

    [Fact]
    public void TheCompileExampleWritesTheSimAndReportsTheOneBasedLine()
    {
        string dir = Host.NewDir();
        string good = Path.Combine(dir, "good.src"), bad = Path.Combine(dir, "bad.src");
        File.WriteAllText(good, "func main ( ) =\n  do Clear ( )\nendfunc\n");
        File.WriteAllText(bad, "// wrong\nfunc main ( ) =\n  do Debug ( Y )\nendfunc\n");
        // A longer file already there is replaced, not overwritten in part.
        File.WriteAllBytes(Path.Combine(dir, "good.sim"), Enumerable.Repeat((byte)0xFF, 100000).ToArray());
        StringWriter err = new StringWriter();
        TextWriter old = Console.Error;
        // Main writes its errors to Console.Error; the finally puts the old writer back even when
        // an assertion throws.
        Console.SetError(err);
        try
        {
            Assert.Equal(0, Program.Main(new[] { good, Path.Combine(dir, "good.sim") }));
            Assert.Equal(0, Program.Main(new[] { good, Path.Combine(dir, "fresh.sim") }));
            Assert.Equal(1, Program.Main(new[] { bad, Path.Combine(dir, "bad.sim") }));
        }
        finally
        {
            Console.SetError(old);
        }
        Assert.Contains("line 3", err.ToString());
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "fresh.sim")), File.ReadAllBytes(Path.Combine(dir, "good.sim")));
        Assert.False(File.Exists(Path.Combine(dir, "bad.sim")));
    }
}
