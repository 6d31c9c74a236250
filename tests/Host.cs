using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ASMLib;

/// <summary>
/// Builds programs (assembled or compiled) in a folder of their own and runs them in the VM as its
/// start does: Form1 with SimFilePath, under Application.Run.
/// </summary>
static class Host
{
    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vmtests", Guid.NewGuid().ToString("N"), "prog");
        Directory.CreateDirectory(dir);
        return dir;
    }
    public static string Assemble(string dir, params string[] lines)
    {
        string sim = Path.Combine(dir, "prog.sim");
        using (FileStream f = new FileStream(sim, FileMode.Create)) Assembler.Assemble(lines.ToList(), f);
        return sim;
    }
    public static string Compile(string dir, string source)
    {
        ListEx<string> src = new ListEx<string>();
        src.AddRange(source.Replace("\r", "").Split('\n'));
        List<string> asm = new List<string>();
        Compiler.Compile(src, asm);
        string sim = Path.Combine(dir, "prog.sim");
        Compiler.GenSimFile(asm, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RuntimeLib.asm"), sim);
        return sim;
    }
    /// <summary>
    /// Runs the program to its end; onTitle sees the form each time the program sets the title
    /// (debug). Returns the titles in order.
    /// </summary>
    public static List<string> Run(string sim, Action<VM.Form1> onTitle = null)
    {
        VM.Form1 form = new VM.Form1();
        form.SimFilePath = sim;
        List<string> titles = new List<string>();
        form.TextChanged += (s, e) =>
        {
            titles.Add(form.Text);
            if (onTitle != null) onTitle(form);
        };
        LastForm = form;
        try
        {
            Application.Run(form);
        }
        finally
        {
            if (!form.IsDisposed) form.Dispose();
        }
        return titles;
    }
    public static VM.Form1 LastForm;
    /// <summary>
    /// The VM's data area, where a compiled program keeps its globals.
    /// </summary>
    public static byte[] Data(VM.Form1 form)
    {
        return (byte[])typeof(VM.Form1).GetField("Data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }
    /// <summary>
    /// Assembly lines that build the string s on the heap and leave its handle in register reg.
    /// </summary>
    public static string[] AsmStr(string s, int reg)
    {
        List<string> r = new List<string> { "mov4 x14, " + s.Length * 2, "new x14" };
        for (int i = 0; i < s.Length; i++) r.AddRange(new[] { "mov4 x14, " + i * 2, "mov2 x15, `" + s[i] + "`", "mov2 [hp->x14], x15" });
        r.Add("mov4 x" + reg + ", hp");
        return r.ToArray();
    }
    /// <summary>
    /// Source lines that build the string s on the heap as a char array named name.
    /// </summary>
    public static string Str(string name, string s)
    {
        string r = name + " ← ArrayCharCreate ( " + s.Length + " )\n";
        for (int i = 0; i < s.Length; i++) r += "do ArrayCharSet ( " + name + " , " + i + " , `" + s[i] + "` )\n";
        return r;
    }
    /// <summary>
    /// A short RIFF/WAVE file: 8-bit mono PCM.
    /// </summary>
    public static void WriteWav(string path)
    {
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + 4);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            w.Write(8000);
            w.Write((short)1);
            w.Write((short)8);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(4);
            w.Write(new byte[] { 128, 130, 128, 126 });
        }
    }
}
