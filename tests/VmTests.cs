/*
 * These tests check the VM's core: Debug titles, file access limited to the program's folder,
 * register, stack and heap rules, faults raised as exceptions, and data sizes taken from VM.ini.
 * They also check the client size, Tick timing and the standalone VM.exe start. Most tests
 * assemble lines directly, store results at fixed data addresses and read them through Host.Data
 * once Host.Run returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class VmTests
{
    [Fact]
    public void DebugShowsAHeapStringAsTheTitle()
    {
        // new allocates 4 bytes, which hold two chars at offsets 0 and 2, and hp holds the new
        // block's handle.
        string sim = Host.Assemble(Host.NewDir(),
            "mov4 x1, 4",
            "new x1",
            "mov4 x2, 0",
            "mov2 x3, `H`",
            "mov2 [hp->x2], x3",
            "mov4 x2, 2",
            "mov2 x3, `i`",
            "mov2 [hp->x2], x3",
            "mov4 x0, hp",
            "debug",
            "end");
        Assert.Equal(new[] { "Hi" }, Host.Run(sim));
    }

    [Fact]
    public void FilesOpenInsideTheProgramsFolderOnly()
    {
        string dir = Host.NewDir();
        // secret.txt lies in the parent of the program folder, and sub\in.txt lies inside the
        // program folder.
        File.WriteAllText(Path.Combine(dir, "..", "secret.txt"), "x");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "in.txt"), "x");
        List<string> asm = new List<string>();
        asm.AddRange(Host.AsmStr("out.bin", 2));
        asm.AddRange(new[] { "newwriter", "mov1 [0], x0", "mov4 x2, 1234567", "write4", "mov1 [1], x0", "closewriter", "mov1 [2], x0" });
        asm.AddRange(Host.AsmStr("..\\secret.txt", 2));
        asm.AddRange(new[] { "newreader", "mov1 [3], x0" });
        asm.AddRange(Host.AsmStr("sub\\in.txt", 2));
        asm.AddRange(new[] { "newreader", "mov1 [4], x0", "end" });
        Host.Run(Host.Assemble(dir, asm.ToArray()));
        // Opening, writing and closing out.bin all succeed. "..\secret.txt" is refused while
        // "sub\in.txt" opens, so backslash paths resolve inside the program folder and cannot
        // climb out of it.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0xFF }, Host.Data(Host.LastForm).Take(5).ToArray());
        Assert.Equal(BitConverter.GetBytes(1234567), File.ReadAllBytes(Path.Combine(dir, "out.bin")));
    }

    [Fact]
    public void RegistersStackHeapAndDataFollowTheRules()
    {
        string sim = Host.Assemble(Host.NewDir(),
            "mov4 x1, 7",
            "mov4 x2, -2",
            "div4 x3, x1, x2",
            "mov4 [0], x3",
            "mod x3, x1, x2",
            "mov4 [4], x3",
            "z2r x4, x1",
            "mov8 x5, 0.5",
            "mul8 x6, x4, x5",
            "mov8 [8], x6",
            "r2z x7, x6",
            "mov4 [16], x7",
            "push4 x1",
            "push8 x5",
            "mov4 [20], [sp-11]",
            "pop8 x8",
            "pop4 x9",
            "mov8 [24], x8",
            "mov4 x10, sub",
            "call x10",
            "mov4 [32], x0",
            "mov4 x1, 16",
            "new x1",
            "mov4 x2, 12",
            "mov4 [hp->x2], x9",
            "mov4 [36], [hp->x2]",
            "mov4 [40], hp",
            "lt4 x3, x2, x1",
            "mov4 x4, skip",
            "jmpc x4, x3",
            "mov4 [44], 99",
            "skip: shr x5, x2, x9",
            "mov4 [48], x5",
            "end",
            "sub: mov4 x0, 5",
            "ret");
        Host.Run(sim);
        byte[] d = Host.Data(Host.LastForm);
        // 7 div -2 truncates to -3, and 7 mod -2 is 1. 7.0 * 0.5 gives 3.5, and r2z truncates it
        // to 3.
        Assert.Equal(-3, BitConverter.ToInt32(d, 0));
        Assert.Equal(1, BitConverter.ToInt32(d, 4));
        Assert.Equal(3.5, BitConverter.ToDouble(d, 8));
        Assert.Equal(3, BitConverter.ToInt32(d, 16));
        // After 4 and then 8 bytes are pushed, [sp-11] holds x1's 7, so sp addresses the last byte
        // pushed. The pops return the values in reverse order.
        Assert.Equal(7, BitConverter.ToInt32(d, 20));
        Assert.Equal(0.5, BitConverter.ToDouble(d, 24));
        Assert.Equal(5, BitConverter.ToInt32(d, 32));
        // The first heap block gets handle 1. Since 12 < 16 the jump skips [44], and 12 shifted
        // right by 7 is 0.
        Assert.Equal(7, BitConverter.ToInt32(d, 36));
        Assert.Equal(1, BitConverter.ToInt32(d, 40));
        Assert.Equal(0, BitConverter.ToInt32(d, 44));
        Assert.Equal(0, BitConverter.ToInt32(d, 48));
    }

    [Fact]
    public void AFaultingProgramEndsTheVmWithItsException()
    {
        string sim = Host.Assemble(Host.NewDir(), "mov4 x1, 1", "mov4 x2, 0", "div4 x3, x1, x2", "end");
        // The exception raised inside the program escapes Host.Run itself.
        Assert.Throws<DivideByZeroException>(() => Host.Run(sim));
    }

    [Fact]
    public void DataAndStackSizesComeFromVmIni()
    {
        string ini = Path.Combine(Application.StartupPath, "VM.ini");
        string within = Host.Assemble(Host.NewDir(), "mov4 x1, 1", "mov4 [12], x1", "end");
        string past = Host.Assemble(Host.NewDir(), "mov4 x1, 1", "mov4 [13], x1", "end");
        string defaultWithin = Host.Assemble(Host.NewDir(), "mov4 x1, 1", "mov4 [65532], x1", "end");
        string defaultPast = Host.Assemble(Host.NewDir(), "mov4 x1, 1", "mov4 [65533], x1", "end");
        // With DataSize=16, a 4-byte write at 12 just fits and one at 13 overruns. Without VM.ini
        // the area is 65536 bytes, where 65532 fits and 65533 does not.
        File.WriteAllText(ini, "[VM]\nDataSize=16\nStackSize=4096\n");
        try
        {
            Host.Run(within);
            Assert.Equal(16, Host.Data(Host.LastForm).Length);
            Assert.ThrowsAny<ArgumentException>(() => Host.Run(past));
        }
        finally
        {
            File.Delete(ini);
        }
        Host.Run(defaultWithin);
        Assert.ThrowsAny<ArgumentException>(() => Host.Run(defaultPast));
    }

    [Fact]
    public void TheClientAreaIs1024By768AndTickCountsSeconds()
    {
        string src = @"
global
  start ∈ R
  now ∈ R
endglobal
func main ( ) =
  auto
    late ∈ bool
    h ∈ Z
    until ∈ R
  endauto
" + Host.Str("h", "go") + @"
  do Debug ( h )
  start ← Tick ( )
  until ← start + 1.0
  |wait
  do DoEvents ( )
  now ← Tick ( )
  late ← now ≥ until
  if late goto |done
  goto |wait
  |done
endfunc
";
        Size client = Size.Empty;
        Stopwatch watch = new Stopwatch();
        // The stopwatch starts when Debug sets "go", just before the program's 1-second Tick wait,
        // and stops once Host.Run returns.
        Host.Run(Host.Compile(Host.NewDir(), src), f => { client = f.ClientSize; watch.Start(); });
        watch.Stop();
        Assert.Equal(new Size(1024, 768), client);
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 3.0);
    }

    [Fact]
    public void TheVmStartRunsTheProgramToItsEndAndExits()
    {
        string dir = Host.NewDir();
        List<string> asm = new List<string>();
        asm.AddRange(Host.AsmStr("done.txt", 2));
        asm.AddRange(new[] { "newwriter", "closewriter", "end" });
        string sim = Host.Assemble(dir, asm.ToArray());
        string vm = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VM.exe");
        // VM.exe runs under mono with the .sim path as its only argument. done.txt appearing
        // beside it shows that the program ran in its own folder.
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + vm + "\" \"" + sim + "\"") { UseShellExecute = false }))
        {
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(0, p.ExitCode);
        }
        Assert.True(File.Exists(Path.Combine(dir, "done.txt")));
    }
}
