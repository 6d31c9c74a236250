using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// A CodeEditBox hosted in a form as the editor example hosts it; keys reach it through the
/// control's own key handlers.
/// </summary>
sealed class EditorHost : IDisposable
{
    public readonly Form Form = new Form();
    public readonly CodeEditBox.CodeEditBox Box = new CodeEditBox.CodeEditBox();
    public int Changes, Clicks;

    public EditorHost(string text, bool listen = true)
    {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        Form.ClientSize = new Size(400, 300);
        Box.Dock = DockStyle.Fill;
        // Keys is filled by SetupKeys, so that call runs before the box takes its keywords.
        Compiler.SetupKeys();
        Box.Keywords = Compiler.Keys.ToArray();
        // With listen false no handler is attached, which the test of a host without handlers
        // relies on.
        if (listen)
        {
            Box.TextChanged += (s, e) => Changes++;
            Box.ViewMouseClick += (s, e) => Clicks++;
        }
        Form.Controls.Add(Box);
        Form.Show();
        Application.DoEvents();
        Box.LoadText(text);
    }
    static object Call(object target, string name, params object[] args)
    {
        // Finds a non-public instance method by the argument types; a Message argument is matched
        // as ref Message, the parameter type of ProcessCmdKey.
        return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType().Name == "Message" ? typeof(Message).MakeByRefType() : a.GetType()).ToArray(), null).Invoke(target, args);
    }
    public void Type(string chars)
    {
        foreach (char c in chars) Call(Box, "OnKeyPress", new KeyPressEventArgs(c));
    }
    public void Shortcut(Keys keys)
    {
        Call(Box, "OnKeyDown", new KeyEventArgs(keys));
    }
    /// <summary>
    /// Arrows, Home, End and Tab reach the box through ProcessCmdKey, ahead of the form's own
    /// handling of those keys.
    /// </summary>
    public void Command(Keys keys)
    {
        Call(Box, "ProcessCmdKey", new Message(), keys);
    }
    public void Click(int x, int y)
    {
        // Calls the view's click handler directly, with the box as sender; x and y are pixels of
        // the view.
        Call(Box, "View_MouseClick", Box, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
    }
    public void Dispose()
    {
        Form.Dispose();
    }
}

public class EditorTests
{
    [Fact]
    public void LoadTextThenGetTextJoinsTheLinesWithCrlf()
    {
        using (EditorHost h = new EditorHost("a\nbb\r\n\tc"))
        {
            // A loaded tab becomes one space, and lines are joined with CRLF whatever the input
            // used.
            Assert.Equal("a\r\nbb\r\n c", h.Box.GetText());
            Assert.Equal(3, h.Box.GetLineCount());
            Assert.Equal("bb", h.Box.GetLine(1));
            // Assert.Throws wants exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => h.Box.GetLine(3));
        }
    }

    [Fact]
    public void SelectionIsReplacedAndExtendedWithShift()
    {
        using (EditorHost h = new EditorHost("x\nlet abc def"))
        {
            // SelectText takes line, column and length.
            h.Box.SelectText(1, 4, 3);
            Assert.Equal(1, h.Box.GetCurrentLineID());
            Assert.Equal("abc", h.Box.GetSelectedText());
            h.Box.InsertOrReplaceText("XY");
            Assert.Equal("let XY def", h.Box.GetLine(1));
            Assert.Equal("XY", h.Box.GetSelectedText());
            h.Box.CancelSeletion();
            Assert.Equal("", h.Box.GetSelectedText());
            // After CancelSeletion the caret sits after the text just inserted.
            h.Box.InsertOrReplaceText("!");
            Assert.Equal("let XY! def", h.Box.GetLine(1));
            h.Command(Keys.Shift | Keys.Left);
            h.Command(Keys.Shift | Keys.Left);
            Assert.Equal("Y!", h.Box.GetSelectedText());
            // Shift+Right moves the end that Shift+Left moved, so the selection shrinks to "!".
            h.Command(Keys.Shift | Keys.Right);
            Assert.Equal("!", h.Box.GetSelectedText());
            h.Type("?");
            Assert.Equal("let XY? def", h.Box.GetLine(1));
        }
    }

    [Fact]
    public void EnterBackspaceAndTabEditAndRaiseTextChanged()
    {
        using (EditorHost h = new EditorHost("    ab"))
        {
            h.Command(Keys.End);
            // Enter copies the line's leading spaces to the new line.
            h.Type("\r");
            Assert.Equal("    ab\r\n    ", h.Box.GetText());
            h.Type("c");
            Assert.Equal("    c", h.Box.GetLine(1));
            h.Command(Keys.Home);
            h.Command(Keys.Left);
            h.Command(Keys.Left);
            h.Command(Keys.Left);
            h.Command(Keys.Left);
            // At column 0 backspace joins the line to the one above.
            h.Type("\b");
            Assert.Equal("    ab    c", h.Box.GetText());
            h.Command(Keys.Home);
            h.Command(Keys.Right);
            // Tab pads with spaces to the next multiple of 4: from column 5 it adds 3, and from
            // column 9 another 3.
            h.Command(Keys.Tab);
            h.Type("|");
            Assert.Equal("    a   |b    c", h.Box.GetText());
            h.Command(Keys.Tab);
            h.Type("|");
            Assert.Equal("    a   |   |b    c", h.Box.GetText());
            // Enter, c, backspace, two tabs and two | are seven edits; caret moves raise nothing.
            Assert.Equal(7, h.Changes);
        }
    }

    [Fact]
    public void AHostWithoutHandlersCanEditAndClickAndControlCharactersInsertNothing()
    {
        using (EditorHost h = new EditorHost("ab", false))
        {
            h.Command(Keys.End);
            // The escape and bell characters insert nothing; Tab then adds one space, up to column
            // 4.
            h.Type("c\u001b\u0007");
            h.Command(Keys.Tab);
            h.Shortcut(Keys.Control | Keys.G);
            h.Box.SelectText(0, 0, 1);
            h.Shortcut(Keys.Control | Keys.X);
            h.Shortcut(Keys.Control | Keys.V);
            Assert.Equal("abc ←", h.Box.GetText());
            h.Click(3 * 7 + 2, 5);
            h.Type("|");
            Assert.Equal("abc| ←", h.Box.GetText());
        }
    }

    [Fact]
    public void ArrowsHomeAndEndMoveTheCaret()
    {
        using (EditorHost h = new EditorHost("  one\nlonger line\nx"))
        {
            h.Command(Keys.Down);
            h.Command(Keys.End);
            h.Command(Keys.Down);
            h.Type("1");
            h.Command(Keys.Up);
            h.Command(Keys.Up);
            h.Type("2");
            h.Command(Keys.Home);
            h.Type("3");
            // Up and Down keep the column where the line is long enough; Home goes to the first
            // character that is not a space.
            Assert.Equal("  32one\r\nlonger line\r\nx1", h.Box.GetText());
        }
    }

    [Fact]
    public void ControlShortcutsInsertTheSymbols()
    {
        using (EditorHost h = new EditorHost("a b"))
        {
            // Each symbol is inserted at the caret, after the one before: G ←, T ∈, D ÷, E ≠, L ≤,
            // K ≥.
            foreach (Keys k in new[] { Keys.G, Keys.T, Keys.D, Keys.E, Keys.L, Keys.K }) h.Shortcut(Keys.Control | k);
            Assert.Equal("←∈÷≠≤≥a b", h.Box.GetText());
            h.Box.SelectText(0, 6, 1);
            h.Shortcut(Keys.Control | Keys.G);
            Assert.Equal("←∈÷≠≤≥← b", h.Box.GetText());
            // Six inserts plus the replacement of the selected a.
            Assert.Equal(7, h.Changes);
        }
    }

    [Fact]
    public void ClipboardCopiesCutsAndPastesTheFirstLine()
    {
        using (EditorHost h = new EditorHost("copy this"))
        {
            h.Box.SelectText(0, 0, 4);
            h.Shortcut(Keys.Control | Keys.C);
            Assert.Equal("copy", Clipboard.GetText());
            h.Box.SelectText(0, 4, 5);
            h.Shortcut(Keys.Control | Keys.X);
            Assert.Equal(" this", Clipboard.GetText());
            Assert.Equal("copy", h.Box.GetText());
            Clipboard.SetText("pasted\nsecond line");
            h.Shortcut(Keys.Control | Keys.V);
            // Only the first line of the clipboard is pasted.
            Assert.Equal("copypasted", h.Box.GetText());
            Clipboard.SetText(new string('w', 150));
            h.Shortcut(Keys.Control | Keys.V);
            // Of the 150 characters, 99 are pasted.
            Assert.Equal("copypasted" + new string('w', 99), h.Box.GetText());
        }
    }

    static bool Near(Color c, int r, int g, int b)
    {
        // Each channel may be within 60 of the wanted value, to allow for smoothed glyph edges.
        return Math.Abs(c.R - r) < 60 && Math.Abs(c.G - g) < 60 && Math.Abs(c.B - b) < 60;
    }

    [Fact]
    public void KeywordsCommentsLiteralsAndSymbolsAreDrawnInTheirColours()
    {
        using (EditorHost h = new EditorHost("func main\n// note\nc ← `x`"))
        {
            Application.DoEvents();
            // Gives the window time to paint before the screen is copied.
            Thread.Sleep(200);
            Bitmap shot = new Bitmap(100, 33);
            using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(h.Box.PointToScreen(Point.Empty), Point.Empty, shot.Size);
            // The pixels of count columns from first on one line, in the 7 by 11 pixel grid.
            Func<int, int, int, Color[]> cells = (line, first, count) =>
                Enumerable.Range(first * 7, count * 7).SelectMany(x => Enumerable.Range(line * 11, 11).Select(y => shot.GetPixel(x, y))).ToArray();
            Assert.Contains(cells(0, 0, 4), c => Near(c, 0, 0, 255));
            Assert.DoesNotContain(cells(0, 5, 4), c => Near(c, 0, 0, 255));
            Assert.Contains(cells(0, 5, 4), c => Near(c, 0, 0, 0));
            Assert.Contains(cells(1, 0, 7), c => Near(c, 0, 128, 0));
            Assert.Contains(cells(2, 4, 3), c => Near(c, 139, 0, 0));
            Assert.Contains(cells(2, 2, 1), c => Near(c, 0, 0, 0));
        }
    }

    [Fact]
    public void AClickPlacesTheCaretInTheScrolledView()
    {
        using (EditorHost h = new EditorHost(string.Join("\n", Enumerable.Range(0, 100).Select(i => "line" + i))))
        {
            h.Box.SelectText(80, 0, 0);
            Application.DoEvents();
            Point p = h.Box.PointToScreen(new Point(2 * 7 + 3, 11 + 5));
            // A real click through the X server, so the event goes through the box's own mouse
            // handling.
            using (Process x = Process.Start(new ProcessStartInfo("xdotool", "mousemove " + p.X + " " + p.Y + " click 1") { UseShellExecute = false })) x.WaitForExit();
            // Waits up to 50 × 20 ms for the click to reach the handler.
            for (int i = 0; i < 50 && h.Clicks == 0; i++)
            {
                Thread.Sleep(20);
                Application.DoEvents();
            }
            Assert.Equal(1, h.Clicks);
            int visible = (h.Box.ClientSize.Height - 20) / 11;
            Assert.Equal(80 - visible + 2, h.Box.GetCurrentLineID());
            h.Type("_");
            Assert.Equal("li_ne" + (80 - visible + 2), h.Box.GetLine(h.Box.GetCurrentLineID()));
        }
    }

    static string Xdotool(string args)
    {
        // timeout bounds each call, since search --sync waits until a window appears.
        ProcessStartInfo start = new ProcessStartInfo("timeout", "20 xdotool " + args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process x = Process.Start(start))
        {
            string output = x.StandardOutput.ReadToEnd().Trim();
            x.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void TheEditorExampleShowsTheFileAndTheLineClicked()
    {
        string file = Path.Combine(Host.NewDir(), "prog.src");
        File.WriteAllText(file, "func main ( ) =\n  do Clear ( )\nendfunc\n");
        string exeDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../examples/Editor/bin/Debug/net48"));
        using (Process editor = Process.Start(new ProcessStartInfo("mono", "Editor.exe " + file) { WorkingDirectory = exeDir, UseShellExecute = false }))
        {
            try
            {
                // The first id the search prints; the window's title is the file's full path.
                string id = Xdotool("search --sync --name prog.src").Split('\n')[0];
                Assert.Equal(file, Xdotool("getwindowname " + id));
                Xdotool("mousemove --window " + id + " 20 16 click 1");
                string title = null;
                // Polls for up to five seconds, until the title names the clicked line.
                for (int i = 0; i < 50 && (title == null || !title.EndsWith("line 2")); i++)
                {
                    Thread.Sleep(100);
                    title = Xdotool("getwindowname " + id);
                }
                Assert.Equal(file + " - line 2", title);
                Assert.False(editor.HasExited);
            }
            finally
            {
                // Otherwise the editor would stay open after a failed assertion.
                if (!editor.HasExited) editor.Kill();
            }
        }
    }
}
