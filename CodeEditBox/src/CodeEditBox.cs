/*
 * Implements a code editor control that keeps the text as a list of lines, with a parallel list of
 * per-character colour codes built by a small lexer, and paints each character into a fixed
 * 7×11-pixel cell on a picture box. The public methods and key handlers edit the caret's line, run
 * Highlight on it again, call CheckScroll to bring the caret into view, and repaint. ViewX and
 * ViewY follow the scroll bars through their ValueChanged handlers, so scrolling is done by
 * setting a bar's value. The selection is one range on the caret's line, given by the caret column
 * and a signed offset to its other end. Six symbols are typed with Ctrl shortcuts and drawn from
 * bitmaps loaded when the control loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace CodeEditBox
{
    public partial class CodeEditBox : UserControl
    {
        /// <summary>
        /// There is always at least one entry: the constructor and LoadText start with one or more
        /// lines, and Backspace only joins lines when the caret is below the first line.
        /// </summary>
        List<string> TextLines;
        /// <summary>
        /// Colour codes, index-aligned with TextLines. Entry k holds one byte per character of line
        /// k, filled by Highlight. Null entries are placeholders until Highlight runs, and Render
        /// reads an entry for every visible non-space character.
        /// </summary>
        List<List<byte>> TextColor;
        /// <summary>
        /// These codes are stored in TextColor. Render maps them in this order to black, blue,
        /// green and dark red, and throws on any other value.
        /// </summary>
        readonly byte Color_Normal = 0;
        readonly byte Color_Keyword = 1;
        readonly byte Color_Comment = 2;
        readonly byte Color_String = 3;
        /// <summary>
        /// CursorX is the caret column (0 to the line length) on line CursorY. CursorDX is a signed
        /// offset from the caret to the other end of the selection on the same line: 0 means no
        /// selection, -3 means the three characters left of the caret are selected, and +3 the
        /// three to its right.
        /// </summary>
        int CursorX, CursorDX, CursorY;
        /// <summary>
        /// These are the first visible column and line, and they are offsets into TextLines for
        /// drawing and clicking.
        /// </summary>
        int ViewX, ViewY;
        /// <summary>
        /// MapKeyword matches whole identifiers against these entries exactly and with case. The
        /// array must be set before text containing identifiers is highlighted, because the foreach
        /// over a null array throws.
        /// </summary>
        public string[] Keywords;
        /// <summary>
        /// Holds the bitmaps that Render draws in place of font glyphs for the six symbols; it is
        /// filled in CodeEditBox_Load.
        /// </summary>
        Dictionary<char, Bitmap> FullWidthSymbols;

        /// <summary>
        /// TextChanged hides the event inherited from Control. It is raised by the keyboard
        /// handlers after edits, but not by LoadText or InsertOrReplaceText.
        /// </summary>
        public event EventHandler<EventArgs> TextChanged, ViewMouseClick;

        /// <summary>
        /// The constructor starts with one empty line and a null colour entry, which Render never
        /// reads because the line has no characters.
        /// </summary>
        public CodeEditBox()
        {
            InitializeComponent();
            View.Visible = true;
            HScroll.Visible = true;
            VScroll.Visible = true;
            TextLines = new List<string>();
            TextLines.Add("");
            CursorX = 0;
            CursorDX = 0;
            CursorY = 0;
            ViewX = 0;
            ViewY = 0;
            TextColor = new List<List<byte>>();
            TextColor.Add(null);
        }
        /// <summary>
        /// Replaces all text. CRLF becomes LF, each tab becomes one space, and the text is split
        /// into lines, so "a\r\nb\tc" gives the lines "a" and "b c". The caret, selection and view
        /// are reset, and every line is highlighted before the repaint.
        /// </summary>
        public void LoadText(string text)
        {
            // The scroll bars go back to the start while the old text and its colours still match
            // for the repaint that this causes.
            HScroll.Value = 0;
            VScroll.Value = 0;
            TextLines = new List<string>();
            TextLines.AddRange(text.Replace("\r\n","\n").Replace('\t',' ').Split('\n'));
            if (TextLines.Count == 0) TextLines.Add("");
            CursorX = 0;
            CursorDX = 0;
            CursorY = 0;
            ViewX = 0;
            ViewY = 0;
            // With LargeChange 1 a bar's value can reach its Maximum, so the last line can be
            // scrolled to the top.
            VScroll.Maximum = TextLines.Count - 1;
            TextColor = new List<List<byte>>();
            // The colour slots must exist before Highlight assigns to them by index.
            for (int i = 0; i < TextLines.Count; i++)
                TextColor.Add(null);
            for (int i = 0; i < TextLines.Count; i++)
                Highlight(i);
            CheckScroll();
            View.Refresh();
        }
        /// <summary>
        /// Joins the lines with CRLF, so LF-separated text given to LoadText comes back with CRLF,
        /// and tabs that LoadText turned into spaces stay spaces.
        /// </summary>
        public string GetText()
        {
            StringBuilder t = new StringBuilder();
            t.Append(TextLines[0]);
            for (int i = 1; i < TextLines.Count; i++)
                t.Append("\r\n").Append(TextLines[i]);
            return t.ToString();
        }
        public int GetCurrentLineID()
        {
            return CursorY;
        }
        public int GetLineCount()
        {
            return TextLines.Count;
        }
        public string GetLine(int lineIndex)
        {
            // An out-of-range index throws a plain Exception.
            if (lineIndex < 0 || lineIndex >= TextLines.Count) throw new Exception();
            return TextLines[lineIndex];
        }
        /// <summary>
        /// Selects length characters from start, leaving the caret at the end of the range with
        /// CursorDX pointing back to start. For example, on "hello" a start of 1 and length of 3
        /// give CursorX 4 and CursorDX -3, which selects "ell". A negative length selects to the
        /// left of start instead.
        /// </summary>
        public void SelectText(int lineIndex, int start, int length)
        {
            if (lineIndex < 0 || lineIndex >= TextLines.Count) throw new Exception();
            CursorY = lineIndex;
            if (start < 0 || start > TextLines[CursorY].Length) throw new Exception();
            if (start + length < 0 || start + length > TextLines[CursorY].Length) throw new Exception();
            CursorX = start + length;
            CursorDX = -length;
            CheckScroll();
            View.Refresh();
        }
        /// <summary>
        /// Only the selection is dropped; the caret stays at CursorX.
        /// </summary>
        public void CancelSeletion()
        {
            CursorDX = 0;
            View.Refresh();
        }
        public string GetSelectedText()
        {
            if (CursorDX == 0) return "";
            // The signed offset is turned into a start and a length: a negative CursorDX starts
            // the range at CursorX + CursorDX, and a positive one starts it at CursorX.
            if (CursorDX < 0)
                return TextLines[CursorY].Substring(CursorX + CursorDX, -CursorDX);
            else
                return TextLines[CursorY].Substring(CursorX, CursorDX);
        }
        /// <summary>
        /// Inserts the text at the caret or replaces the selection with it. A replacement stays
        /// selected, with the caret after it and CursorDX = -text.Length. For example, "hello" with
        /// CursorX 4, CursorDX -3 and text "XY" gives "hXYo", CursorX 3 and CursorDX -2. An empty
        /// text deletes the selection and leaves none.
        /// </summary>
        public void InsertOrReplaceText(string text)
        {
            // With nothing to insert and nothing selected there is no change, so the line is not
            // highlighted or repainted again.
            if (text == "" && CursorDX == 0) return;
            if (CursorDX == 0)
            {
                TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX) + text + TextLines[CursorY].Substring(CursorX);
                CursorX += text.Length;
            }
            else
            {
                if (CursorDX < 0)
                {
                    TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX + CursorDX) + text + TextLines[CursorY].Substring(CursorX);
                    CursorX += CursorDX + text.Length;
                }
                else
                {
                    TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX) + text + TextLines[CursorY].Substring(CursorX + CursorDX);
                    CursorX += text.Length;
                }
                CursorDX = -text.Length;
            }
            Highlight(CursorY);
            CheckScroll();
            View.Refresh();
        }
        /// <summary>
        /// The selection is filled first so that glyphs and bitmaps are drawn over it, and the
        /// caret is drawn last so it stays on top. The selection, bitmaps and caret are shifted 1
        /// pixel right of the column boundary.
        /// </summary>
        private void Render(System.Drawing.Graphics g)
        {
            if(CursorDX < 0)
                g.FillRectangle(Brushes.Aqua, (CursorX + CursorDX - ViewX) * 7 + 1, (CursorY - ViewY) * 11, -CursorDX * 7, 11);
            else if(CursorDX > 0)
                g.FillRectangle(Brushes.Aqua, (CursorX  - ViewX) * 7 + 1, (CursorY - ViewY) * 11, CursorDX * 7, 11);
            Font f = new Font("Lucida Console", 9);
            // Only rows and columns that fit fully are drawn. A 194×195 view shows 195/11 = 17
            // rows and 194/7 = 27 columns, starting at ViewY and ViewX.
            for (int i = ViewY; i < Math.Min(ViewY + View.Height / 11, TextLines.Count); i++)
                for (int j = ViewX; j < Math.Min(ViewX + View.Width / 7, TextLines[i].Length); j++)
                {
                    // Spaces are skipped because the white background already shows them.
                    if (TextLines[i][j] != ' ')
                    {
                        // These six characters come from the bitmaps loaded in CodeEditBox_Load
                        // rather than from the font.
                        if (new List<char>(new char[] { '←', '∈', '÷', '≠', '≤', '≥' }).Contains(TextLines[i][j]))
                            g.DrawImage(FullWidthSymbols[TextLines[i][j]], (j - ViewX) * 7 + 1, (i - ViewY) * 11);
                        else
                        {
                            Brush b;
                            // TextColor[i] must be as long as the line, which holds as long as
                            // Highlight has run since the line's last change.
                            if (TextColor[i][j] == Color_Normal)
                                b = Brushes.Black;
                            else if (TextColor[i][j] == Color_Keyword)
                                b = Brushes.Blue;
                            else if (TextColor[i][j] == Color_Comment)
                                b = Brushes.Green;
                            else if (TextColor[i][j] == Color_String)
                                b = Brushes.DarkRed;
                            else
                                throw new Exception();
                            g.DrawString(TextLines[i][j].ToString(), f, b, (j - ViewX) * 7.0f, (i - ViewY) *11.0f);
                        }
                    }
                }
            f.Dispose();
            // The caret is a vertical line one cell high at the left edge of column CursorX.
            g.DrawLine(Pens.Black, (CursorX - ViewX) * 7 + 1, (CursorY - ViewY) * 11, (CursorX - ViewX) * 7 + 1, (CursorY - ViewY) * 11 + 11);
        }
        /// <summary>
        /// Performs a linear, case-sensitive search of Keywords.
        /// </summary>
        private bool MapKeyword(string ident)
        {
            foreach (string s in Keywords)
                if (ident == s) return true;
            return false;
        }
        /// <summary>
        /// Reads one token of s starting at i, advances i past it, and returns its colour with the
        /// number of characters it covers. The first character picks the state: '/' may start a
        /// comment, a backtick starts a string, a letter, '_' or apostrophe starts an identifier,
        /// and anything else starts a run of other characters. For example, "x := `ab` // c" gives
        /// "x", " := ", "`ab`" (string), " " and "// c" (comment).
        /// </summary>
        private Tuple<byte,int> Lexer(string s, ref int i)
        {
            byte ret = Color_Normal;
            int o = 0;
            string t = "";
            int state;
            // Highlight never calls this at the line end, because its loop stops there.
            if (i >= s.Length) { ret = Color_Normal; return new Tuple<byte,int>(ret, o); }
            if (s[i] == '/')
            {
                o++;
                i++;
                state = 2;
            }
            else if (s[i] == '`')
            {
                o++;
                i++;
                state = 3;
            }
            else if (s[i] >= 'a' && s[i] <= 'z' || s[i] >= 'A' && s[i] <= 'Z' || s[i] == '_' || s[i] == '\'')
            {
                t += s[i];
                o++;
                i++;
                state = 4;
            }
            else
            {
                o++;
                i++;
                state = 1;
            }
            while (true)
            {
                // State 1 collects digits, spaces, punctuation and other symbols up to the next
                // character that could start another kind of token, so "1x" splits into "1" and
                // "x".
                if (state == 1)//默认状态
                {
                    if (i >= s.Length) { ret = Color_Normal; return new Tuple<byte,int>(ret, o); }
                    if (s[i] == '/') { ret = Color_Normal; return new Tuple<byte,int>(ret, o); }
                    if (s[i] == '`') { ret = Color_Normal; return new Tuple<byte,int>(ret, o); }
                    if (s[i] >= 'a' && s[i] <= 'z' || s[i] >= 'A' && s[i] <= 'Z' || s[i] == '_' || s[i] == '\'') { ret = Color_Normal; return new Tuple<byte,int>(ret, o); }
                    o++;
                    i++;
                }
                else if (state == 2)//发现1个斜线
                {
                    // A lone '/' ends as a normal one-character token at the line end or before a
                    // backtick or identifier start. A second '/' turns the token into a comment,
                    // and any other character makes it part of a state 1 run.
                    if (i >= s.Length) return new Tuple<byte,int>(ret, o);
                    if (s[i] == '/')
                    {
                        o++;
                        i++;
                        state = 5;
                    }
                    else if (s[i] == '`') { ret = Color_Normal; return new Tuple<byte, int>(ret, o); }
                    else if (s[i] >= 'a' && s[i] <= 'z' || s[i] >= 'A' && s[i] <= 'Z' || s[i] == '_' || s[i] == '\'') { ret = Color_Normal; return new Tuple<byte,int>(ret, o); }
                    else
                    {
                        o++;
                        i++;
                        state = 1;
                    }
                }
                else if (state == 3)//在字符/符号串中
                {
                    // A string includes both backticks. With no closing backtick, the string
                    // colour runs to the end of the line.
                    if (i >= s.Length) { ret = Color_String; return new Tuple<byte,int>(ret, o); }
                    if (s[i] == '`')
                    {
                        o++;
                        i++;
                        ret = Color_String;
                        return new Tuple<byte,int>(ret, o);
                    }
                    else
                    {
                        o++;
                        i++;
                    }
                }
                else if (state == 4)//在标识符中
                {
                    // Digits may continue an identifier but cannot start one. The finished name is
                    // coloured as a keyword only if it exactly matches an entry of Keywords.
                    if (i >= s.Length) { ret = MapKeyword(t) ? Color_Keyword : Color_Normal; return new Tuple<byte,int>(ret, o); }
                    if ((s[i] >= 'a' && s[i] <= 'z' || s[i] >= 'A' && s[i] <= 'Z' || s[i] == '_' || s[i] == '\'' || s[i] >= '0' && s[i] <= '9'))
                    {
                        t += s[i];
                        o++;
                        i++;
                    }
                    else
                    {
                        ret = MapKeyword(t) ? Color_Keyword : Color_Normal;
                        return new Tuple<byte,int>(ret, o);
                    }
                }
                else//在单行注释中
                {
                    // Everything up to the end of the line is comment colour, including the two
                    // slashes already counted in o.
                    if (i >= s.Length)
                    {
                        ret = Color_Comment;
                        i++;
                        return new Tuple<byte,int>(ret, o);
                    }
                    else
                    {
                        o++;
                        i++;
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds one line's colour list by repeating each token's colour once per character it
        /// covers, so the list is as long as the line, and an empty line gives an empty list. Every
        /// edit to a line must be followed by this call before the next repaint.
        /// </summary>
        private void Highlight(int lineIndex)
        {
            TextColor[lineIndex] = new List<byte>();
            int i = 0;
            while (i < TextLines[lineIndex].Length)
            {
                Tuple<byte, int> token = Lexer(TextLines[lineIndex], ref i);
                for (int j = 0; j < token.Item2; j++)
                    TextColor[lineIndex].Add(token.Item1);
            }
            
        }

        /// <summary>
        /// Loads one bitmap per symbol from a file named after the symbol plus ".bmp", relative to
        /// the working directory. Image.FromFile throws if a file is missing.
        /// </summary>
        private void CodeEditBox_Load(object sender, EventArgs e)
        {
            View.Visible = true;
            HScroll.Visible = true;
            VScroll.Visible = true;
            FullWidthSymbols = new Dictionary<char, Bitmap>();
            char[] symbols = new char[] { '←', '∈', '÷', '≠', '≤', '≥' };
            foreach (char symbol in symbols)
            {
                Bitmap b = (Bitmap)Image.FromFile(symbol + ".bmp");
                // White pixels become transparent, so the symbols can be drawn over the selection
                // colour.
                b.MakeTransparent(Color.White);
                FullWidthSymbols.Add(symbol, b);
            }
        }

        /// <summary>
        /// Gives the picture box everything except a 20-pixel strip on the right and bottom, and
        /// places the scroll bars in those strips. Any exception is swallowed, which leaves the
        /// remaining steps undone.
        /// </summary>
        private void CodeEditBox_Resize(object sender, EventArgs e)
        {
            try
            {
                View.Width = this.Width - 20;
                View.Height = this.Height - 20;
                HScroll.Top = View.Height;
                HScroll.Width = View.Width;
                VScroll.Left = View.Width;
                VScroll.Height = View.Height;
                // Kept in step with the line count, which Enter and Backspace also update.
                VScroll.Maximum = TextLines.Count - 1;
                View.Refresh();
            }
            catch (Exception)
            {

            }
        }

        private void View_Paint(object sender, PaintEventArgs e)
        {
            Render(e.Graphics);
        }
        /// <summary>
        /// Sets scroll bar values just far enough to bring the caret into view, and their
        /// ValueChanged handlers then update ViewX and ViewY and repaint. For example, with 17
        /// visible rows, ViewY 0 and CursorY 20, the value becomes 20 - 17 + 1 = 4, so rows 4 to 20
        /// show with the caret on the last one.
        /// </summary>
        private void CheckScroll()
        {
            if (CursorY < ViewY)
                VScroll.Value = CursorY;
            if (CursorY > ViewY + View.Height / 11 - 1)
                VScroll.Value = CursorY - View.Height / 11 + 1;
            // Scrolling left keeps one column before the caret visible when there is one, and
            // scrolling right is capped at HScroll.Maximum.
            if (CursorX < ViewX + 1)
                HScroll.Value = Math.Max(CursorX - 1, 0);
            if (CursorX > ViewX + View.Width / 7)
                HScroll.Value = Math.Min(HScroll.Maximum, CursorX - View.Width / 7);
        }

        /// <summary>
        /// Tab, the arrows, Shift+Left/Right, Home and End are taken here, before dialog processing
        /// can use them to move focus, and returning true stops that. Any other key goes to the
        /// base class and then to the KeyDown and KeyPress handlers.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Tab)
            {
                // Computes the number of spaces to the next multiple of 4: at column 6 this is
                // (6/4+1)*4 - 6 = 2, and at column 8 it is 4.
                int w = (CursorX / 4 + 1) * 4 - CursorX;
                if (w == 0) w = 4;
                string r = "";
                for (int i = 0; i < w; i++)
                    r += ' ';
                TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX) + r + TextLines[CursorY].Substring(CursorX);
                CursorX += r.Length;
                // Tab drops any selection instead of replacing it.
                CursorDX = 0;
                Highlight(CursorY);
                CheckScroll();
                View.Refresh();
                TextChanged?.Invoke(this, new EventArgs());
                return true;
            }
            else if (keyData == Keys.Up)
            {
                // The column is clamped to the new line's length and is not remembered, so passing
                // through a short line pulls the caret left for good.
                CursorY--;
                if (CursorY < 0) CursorY = 0;
                if (CursorX > TextLines[CursorY].Length) CursorX = TextLines[CursorY].Length;
                CursorDX = 0;
                CheckScroll();
                View.Refresh();
                return true;
            }
            else if (keyData == Keys.Down)
            {
                CursorY++;
                if (CursorY >= TextLines.Count) CursorY = TextLines.Count - 1;
                if (CursorX > TextLines[CursorY].Length) CursorX = TextLines[CursorY].Length;
                CursorDX = 0;
                CheckScroll();
                View.Refresh();
                return true;
            }
            else if (keyData == Keys.Left)
            {
                CursorX--;
                if (CursorX < 0) CursorX = 0;
                CursorDX = 0;
                CheckScroll();
                View.Refresh();
                return true;
            }
            else if (keyData == Keys.Right)
            {
                CursorX++;
                if (CursorX > TextLines[CursorY].Length) CursorX = TextLines[CursorY].Length;
                CursorDX = 0;
                CheckScroll();
                View.Refresh();
                return true;
            }
            else if (keyData == (Keys.Left | Keys.Shift))
            {
                // Moving the caret left while increasing CursorDX keeps the other end, CursorX +
                // CursorDX, fixed. From CursorX 5 and CursorDX 0, one press gives 4 and +1. At
                // column 0 nothing changes.
                CursorX--;
                if (CursorX < 0) CursorX = 0;
                else CursorDX++;
                CheckScroll();
                View.Refresh();
                return true;
            }
            else if (keyData == (Keys.Right | Keys.Shift))
            {
                // This mirrors Shift+Left: the caret moves right and CursorDX decreases, except at
                // the end of the line.
                CursorX++;
                if (CursorX > TextLines[CursorY].Length) CursorX = TextLines[CursorY].Length;
                else CursorDX--;
                CheckScroll();
                View.Refresh();
                return true;
            }
            else if (keyData == Keys.Home)
            {
                // Moves the caret to the first non-space column, or to the end of the line if it
                // holds only spaces.
                int p = 0;
                for (p = 0; p < TextLines[CursorY].Length; p++)
                    if (TextLines[CursorY][p] != ' ')
                        break;
                CursorX = p;
                CursorDX = 0;
                CheckScroll();
                View.Refresh();
                return true;
            }
            else if (keyData == Keys.End)
            {
                CursorX = TextLines[CursorY].Length;
                CursorDX = 0;
                CheckScroll();
                View.Refresh();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
            
        }

        /// <summary>
        /// Handles Ctrl shortcuts: six keys insert a symbol, and C, X and V copy, cut and paste
        /// within one line. The key press of every Ctrl combination is suppressed, so Ctrl+H and
        /// Ctrl+M, which produce characters 8 and 13, do not reach CodeEditBox_KeyPress as
        /// Backspace and Enter.
        /// </summary>
        private void CodeEditBox_KeyDown(object sender, KeyEventArgs e)
        {
            bool replaceSymbol = false;
            char symbol = '\0';
            if (e.Control)
            {
                if (e.KeyCode == Keys.G)
                {
                    replaceSymbol = true;
                    symbol = '←';
                }
                else if (e.KeyCode == Keys.T)
                {
                    replaceSymbol = true;
                    symbol = '∈';
                }
                else if (e.KeyCode ==Keys.D)
                {
                    replaceSymbol = true;
                    symbol = '÷';
                }
                else if (e.KeyCode == Keys.E)
                {
                    replaceSymbol = true;
                    symbol = '≠';
                }
                else if (e.KeyCode == Keys.L)
                {
                    replaceSymbol = true;
                    symbol = '≤';
                }
                else if (e.KeyCode == Keys.K)
                {
                    replaceSymbol = true;
                    symbol = '≥';
                }
                else if (e.KeyCode == Keys.C)
                {
                    string selText = GetSelectedText();
                    // Clipboard.SetText throws on an empty string, so nothing is copied when there
                    // is no selection.
                    if (selText != "")
                        Clipboard.SetText(selText);
                    e.SuppressKeyPress = true;
                    Highlight(CursorY);
                    CheckScroll();
                    View.Refresh();
                }
                else if (e.KeyCode == Keys.X)
                {
                    string selText = GetSelectedText();
                    if (selText != "")
                    {
                        // Deletes the selection, and the text saved above is then put on the
                        // clipboard.
                        InsertOrReplaceText("");
                        Clipboard.SetText(selText);
                    }
                    e.SuppressKeyPress = true;
                    Highlight(CursorY);
                    CheckScroll();
                    View.Refresh();
                    TextChanged?.Invoke(this, new EventArgs());
                }
                else if(e.KeyCode == Keys.V)
                {
                    string pasteText = Clipboard.GetText();
                    if(pasteText != "") 
                    {
                        // Only the first line of the clipboard is pasted, cut to 99 characters and
                        // with tabs turned into spaces, so "abc\r\ndef" pastes "abc".
                        int i = pasteText.IndexOfAny(new char[]{'\r', '\n'});
                        string toInsert = pasteText.Substring(0, Math.Min(99, i >= 0 ? i : pasteText.Length)).Replace('\t', ' ');
                        InsertOrReplaceText(toInsert);
                        // InsertOrReplaceText would leave the pasted text selected; this puts the
                        // caret after it instead.
                        CancelSeletion();
                    }
                    e.SuppressKeyPress = true;
                    Highlight(CursorY);
                    CheckScroll();
                    View.Refresh();
                    TextChanged?.Invoke(this, new EventArgs());
                }
                else
                {
                    e.SuppressKeyPress = true;
                }
            }
            if(replaceSymbol)
            {
                e.SuppressKeyPress = true;
                // This is the same insert-or-replace as a typed character. With CursorX 4 and
                // CursorDX -3, the symbol replaces columns 1 to 3 and the caret moves to 4 - 3 + 1
                // = 2.
                if(CursorDX == 0)
                {
                    TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX) + symbol + TextLines[CursorY].Substring(CursorX);
                    CursorX++;
                }
                else
                {
                    if(CursorDX < 0)
                    {
                        TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX + CursorDX) + symbol + TextLines[CursorY].Substring(CursorX);
                        CursorX += CursorDX + 1;
                    }
                    else
                    {
                        TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX) + symbol + TextLines[CursorY].Substring(CursorX + CursorDX);
                        CursorX++;
                    }
                    CursorDX = 0;
                }
                Highlight(CursorY);
                CheckScroll();
                View.Refresh();
                TextChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Edits the text for Backspace (8), Enter (13) and printable characters, while other
        /// control characters change nothing. TextChanged is raised after every key that reaches
        /// this handler.
        /// </summary>
        private void CodeEditBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 8) //Backspace
            {   
                if (CursorDX == 0)
                {
                    if (CursorX == 0)
                    {
                        // At column 0, Backspace joins the line onto the previous one and puts the
                        // caret at the join; on the first line it does nothing.
                        if(CursorY > 0)
                        {
                            CursorX = TextLines[CursorY - 1].Length;
                            TextLines[CursorY - 1] += TextLines[CursorY];
                            TextLines.RemoveAt(CursorY);
                            // The colour entry is removed together with its line so the two lists
                            // stay aligned, and the joined line is highlighted again below.
                            TextColor.RemoveAt(CursorY);
                            CursorY--;
                            VScroll.Maximum = TextLines.Count - 1;
                            Highlight(CursorY);
                        }
                    }
                    else
                    {
                        TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX - 1) + TextLines[CursorY].Substring(CursorX);
                        CursorX--;
                        Highlight(CursorY);
                    }
                }
                else
                {
                    if (CursorDX < 0)
                    {
                        TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX + CursorDX) + TextLines[CursorY].Substring(CursorX);
                        CursorX += CursorDX;
                    }
                    else
                    {
                        TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX) + TextLines[CursorY].Substring(CursorX + CursorDX);
                    }
                    CursorDX = 0;
                    Highlight(CursorY);
                }
            }
            else if(e.KeyChar == 13) //Enter
            {
                // Splits the line at the caret and starts the new line with the leading spaces of
                // the part left behind. On "    if x" with the caret at the end, the new line is
                // four spaces. A selection is dropped, not deleted.
                string f = TextLines[CursorY].Substring(CursorX);
                TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX);
                string t = "";
                for (int i = 0; i < TextLines[CursorY].Length; i++)
                {
                    if (TextLines[CursorY][i] != ' ')
                        break;
                    t += ' ';
                }
                TextLines.Insert(CursorY + 1, t + f);
                // This placeholder keeps TextColor index-aligned until Highlight fills it.
                TextColor.Insert(CursorY + 1, null);
                CursorY ++;
                CursorX = t.Length;
                CursorDX = 0;
                VScroll.Maximum = TextLines.Count - 1;
                Highlight(CursorY - 1);
                Highlight(CursorY);
            }
            else if (!char.IsControl(e.KeyChar)) //Char
            {
                if (CursorDX == 0)
                {
                    TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX) + e.KeyChar + TextLines[CursorY].Substring(CursorX);
                    CursorX++;
                }
                else
                {
                    if(CursorDX < 0)
                    {
                        TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX + CursorDX) + e.KeyChar + TextLines[CursorY].Substring(CursorX);
                        CursorX += CursorDX + 1;
                    }
                    else
                    {
                        TextLines[CursorY] = TextLines[CursorY].Substring(0, CursorX)+ e.KeyChar + TextLines[CursorY].Substring(CursorX + CursorDX);
                        CursorX++;
                    }
                    CursorDX = 0;
                }
                Highlight(CursorY);
            }
            CheckScroll();
            View.Refresh();
            TextChanged?.Invoke(this, new EventArgs());
        }

        private void View_MouseClick(object sender, MouseEventArgs e)
        {
            this.Focus();
            CursorY = ViewY + e.Y / 11;
            if (CursorY >= TextLines.Count) CursorY = TextLines.Count - 1;
            CursorX = ViewX + e.X / 7;
            if (CursorX >= TextLines[CursorY].Length) CursorX = TextLines[CursorY].Length;
            CursorDX = 0;
            CheckScroll();
            View.Refresh();
            ViewMouseClick?.Invoke(this, new EventArgs());
        }

        private void VScroll_ValueChanged(object sender, EventArgs e)
        {
            // Apart from the resets in the constructor and LoadText, this is where ViewY changes.
            ViewY = VScroll.Value;
            View.Refresh();
        }

        private void HScroll_ValueChanged(object sender, EventArgs e)
        {
            // Apart from the resets in the constructor and LoadText, this is where ViewX changes.
            ViewX = HScroll.Value;
            View.Refresh();
        }

        private void VScroll_KeyDown(object sender, KeyEventArgs e)
        {
            // Marks key events on the scroll bars as handled so the bars do not act on them
            // themselves, while keyboard editing goes through ProcessCmdKey and the control's own
            // handlers.
            e.Handled = true;
        }

        private void HScroll_KeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        private void HScroll_KeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        private void VScroll_KeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }
    }
}
