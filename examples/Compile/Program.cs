using System;
using System.Collections.Generic;
using System.IO;
using ASMLib;

/// <summary>
/// Compile prog.src prog.sim: compiles a source file and writes the program with the runtime
/// library as bytecode for the VM.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Compile prog.src prog.sim");
            return 2;
        }
        ListEx<string> srcLines = new ListEx<string>();
        List<string> asmLines = new List<string>();
        try
        {
            Compiler.GetSrcLines(args[0], srcLines);
            Compiler.Compile(srcLines, asmLines);
            Compiler.GenSimFile(asmLines, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RuntimeLib.asm"), args[1]);
        }
        catch (Compiler.MyException e)
        {
            Console.Error.WriteLine(args[0] + ": error in line " + (e.LineID + 1));
            return 1;
        }
        catch (Assembler.MyException e)
        {
            Console.Error.WriteLine(args[0] + ": error in assembly line " + (e.LineID + 1));
            return 1;
        }
        return 0;
    }
}
