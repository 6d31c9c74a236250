using System;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Editor prog.src: a form with a CodeEditBox that shows the file; the title shows the current
/// line. Run it from the folder that holds the six symbol bitmaps.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Form form = new Form();
        form.ClientSize = new System.Drawing.Size(640, 480);
        CodeEditBox.CodeEditBox box = new CodeEditBox.CodeEditBox();
        box.Dock = DockStyle.Fill;
        Compiler.SetupKeys();
        box.Keywords = Compiler.Keys.ToArray();
        EventHandler<EventArgs> showLine = (s, e) => form.Text = args[0] + " - line " + (box.GetCurrentLineID() + 1);
        box.TextChanged += showLine;
        box.ViewMouseClick += showLine;
        form.Controls.Add(box);
        box.LoadText(File.ReadAllText(args[0]));
        form.Text = args[0];
        Application.Run(form);
    }
}
