/*
 * These tests run VM programs that draw, play sound or read input, then check the screen, the data
 * area or the window. The drawing tests grab the screen from Host.Run's onTitle callback: a final
 * Debug sets the title, and the callback waits 300 ms before copying the client area into a
 * bitmap. Colours are then compared without alpha. The input test starts a thread from that
 * callback. The thread drives the real pointer and keyboard through xdotool while the program
 * polls them, and samples the data area between events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

public class VmDeviceTests
{
    const int Red = 0xFF0000, Green = 0x00FF00, Blue = 0x0000FF, White = 0xFFFFFF, Yellow = 0xFFFF00;

    /// <summary>
    /// Masking off alpha leaves 0xRRGGBB, so results compare directly with the constants.
    /// </summary>
    static int Rgb(Bitmap b, int x, int y)
    {
        return b.GetPixel(x, y).ToArgb() & 0xFFFFFF;
    }

    [Fact]
    public void PresentShowsWhatTheDrawingOpcodesDrew()
    {
        string dir = Host.NewDir();
        // The 4 by 2 picture has a red left half and a black right half, so Blt can be checked for
        // scaling and for skipping black.
        using (Bitmap pic = new Bitmap(4, 2))
        {
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 2; y++) pic.SetPixel(x, y, x < 2 ? Color.Red : Color.Black);
            pic.Save(Path.Combine(dir, "pic.bmp"), ImageFormat.Bmp);
        }
        File.WriteAllText(Path.Combine(dir, "text.txt"), "not an image");
        // dx, dy, missing and notImage sit at bytes 0, 4, 8 and 12. The shape calls pass the
        // outline colour before the fill colour. A final N fills the shape, while Y leaves the
        // inside untouched, which the white at (250, 80) checks.
        string src = @"
global
  dx ∈ Z
  dy ∈ Z
  missing ∈ Z
  notImage ∈ Z
endglobal
func main ( ) =
  auto
    s ∈ Z
    h ∈ Z
  endauto
  do Clear ( )
  do DrawBox ( 0 , 0 , 1024 , 768 , " + White + " , " + White + @" , N )
  do DrawLine ( 10 , 10 , 200 , 10 , " + Red + @" )
  do DrawBox ( 10 , 30 , 110 , 80 , " + Blue + " , " + Green + @" , N )
  do DrawEllipse ( 200 , 30 , 300 , 130 , " + Red + " , " + Green + @" , Y )
  do DrawRBox ( 350 , 30 , 450 , 130 , 20 , 20 , " + Blue + " , " + Yellow + @" , N )
" + Host.Str("h", "WWW") + @"
  do DrawText ( h , 30.0 , " + Blue + @" , 500 , 30 , 200 , 100 )
" + Host.Str("h", "pic.bmp") + @"
  s ← CreateSurface ( h , N )
  dx ← SurfaceDX ( s )
  dy ← SurfaceDY ( s )
  do Blt ( 600 , 200 , 40 , 20 , s , 0 , 0 , 4 , 2 , N )
  do Blt ( 700 , 200 , 40 , 20 , s , 0 , 0 , 4 , 2 , Y )
" + Host.Str("h", "missing.bmp") + @"
  missing ← CreateSurface ( h , N )
" + Host.Str("h", "text.txt") + @"
  notImage ← CreateSurface ( h , N )
  do Present ( )
" + Host.Str("h", "shot") + @"
  do Debug ( h )
endfunc
";
        Bitmap shot = new Bitmap(1024, 768);
        Host.Run(Host.Compile(dir, src), form =>
        {
            // The callback fires when Debug sets "shot" after Present. The pause lets the frame
            // reach the window before the copy.
            Thread.Sleep(300);
            using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, shot.Size);
        });
        byte[] d = Host.Data(Host.LastForm);
        // CreateSurface returns 0 both for a missing file and for a file that is no image.
        Assert.Equal(new[] { 4, 2, 0, 0 }, new[] { 0, 4, 8, 12 }.Select(i => BitConverter.ToInt32(d, i)));
        Assert.Equal(White, Rgb(shot, 5, 300));
        Assert.Equal(Red, Rgb(shot, 100, 10));
        Assert.Equal(Green, Rgb(shot, 60, 55));
        Assert.Equal(Blue, Rgb(shot, 10, 55));
        Assert.Equal(White, Rgb(shot, 250, 80));
        Assert.Equal(Red, Rgb(shot, 250, 30));
        Assert.Equal(Yellow, Rgb(shot, 400, 80));
        Assert.Contains(Blue, Enumerable.Range(500, 200).SelectMany(x => Enumerable.Range(30, 100).Select(y => Rgb(shot, x, y))));
        // The 4 by 2 picture is stretched to 40 by 20, so x 610 falls in the red half and x 630 in
        // the black half. With Y the black is left out, so x 730 shows the white background.
        Assert.Equal(Red, Rgb(shot, 610, 210));
        Assert.Equal(0, Rgb(shot, 630, 210));
        Assert.Equal(Red, Rgb(shot, 710, 210));
        Assert.Equal(White, Rgb(shot, 730, 210));
    }

    [Fact]
    public void AFailedDrawTextReportsFailureAndLaterDrawsStillShow()
    {
        List<string> asm = new List<string>(Host.AsmStr("WWW", 1));
        // A font size of 0.0 makes drawtext fail, so x0 is 0 at [0]. The string handle goes in x1,
        // the size in x2, the colour in x3 and the rectangle in x4 to x7.
        asm.AddRange(new[] { "mov8 x2, 0.0", "mov4 x3, " + Blue, "mov4 x4, 10", "mov4 x5, 10", "mov4 x6, 200", "mov4 x7, 100", "drawtext", "mov1 [0], x0" });
        asm.AddRange(new[] { "mov4 x1, 50", "mov4 x2, 50", "mov4 x3, 150", "mov4 x4, 150", "mov4 x5, " + Red, "mov4 x6, " + Red, "mov1 x7, false", "drawbox" });
        asm.AddRange(Host.AsmStr("WWW", 1));
        // The size-20 drawtext succeeds ([1] is 0xFF), and its blue must land in rows 160 to 199,
        // below the red box.
        asm.AddRange(new[] { "mov8 x2, 20.0", "mov4 x3, " + Blue, "mov4 x4, 10", "mov4 x5, 160", "mov4 x6, 200", "mov4 x7, 40", "drawtext", "mov1 [1], x0", "present" });
        asm.AddRange(Host.AsmStr("shot", 0));
        asm.AddRange(new[] { "debug", "end" });
        Bitmap shot = new Bitmap(200, 200);
        Host.Run(Host.Assemble(Host.NewDir(), asm.ToArray()), form =>
        {
            Thread.Sleep(300);
            using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, shot.Size);
        });
        Assert.Equal(new byte[] { 0x00, 0xFF }, Host.Data(Host.LastForm).Take(2).ToArray());
        Assert.Equal(Red, Rgb(shot, 100, 100));
        Assert.Contains(Blue, Enumerable.Range(10, 190).SelectMany(x => Enumerable.Range(160, 40).Select(y => Rgb(shot, x, y))));
    }

    [Fact]
    public void SoundBuffersKeepTheirVolumeAndRejectWhatIsNoWave()
    {
        string dir = Host.NewDir();
        Host.WriteWav(Path.Combine(dir, "a.wav"));
        File.WriteAllText(Path.Combine(dir, "b.wav"), "not a wave file");
        List<string> asm = new List<string>();
        asm.AddRange(Host.AsmStr("a.wav", 2));
        // newsndbuf takes the name handle in x2. It returns the success flag in x0 and the buffer
        // handle in x1, which is kept at [8].
        asm.AddRange(new[] { "newsndbuf", "mov1 [0], x0", "mov4 [8], x1" });
        asm.AddRange(new[] { "mov4 x1, [8]", "mov4 x2, -500", "setvolume", "mov1 [1], x0" });
        // getvolume takes the buffer handle in x2, unlike setvolume, which takes it in x1, and it
        // returns the volume in x1.
        asm.AddRange(new[] { "mov4 x2, [8]", "getvolume", "mov1 [2], x0", "mov4 [12], x1" });
        // A volume of 1 is refused ([3] is 0), and [16] shows that -500 stays.
        asm.AddRange(new[] { "mov4 x1, [8]", "mov4 x2, 1", "setvolume", "mov1 [3], x0" });
        asm.AddRange(new[] { "mov4 x2, [8]", "getvolume", "mov4 [16], x1" });
        asm.AddRange(new[] { "mov4 x1, [8]", "mov1 x2, true", "play", "mov1 [4], x0" });
        asm.AddRange(new[] { "mov4 x1, [8]", "stop", "mov1 [5], x0" });
        asm.AddRange(Host.AsmStr("missing.wav", 2));
        asm.AddRange(new[] { "newsndbuf", "mov1 [6], x0" });
        asm.AddRange(Host.AsmStr("b.wav", 2));
        asm.AddRange(new[] { "newsndbuf", "mov1 [7], x0", "end" });
        Host.Run(Host.Assemble(dir, asm.ToArray()));
        byte[] d = Host.Data(Host.LastForm);
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0xFF, 0xFF, 0x00, 0x00 }, d.Take(8).ToArray());
        Assert.Equal(-500, BitConverter.ToInt32(d, 12));
        Assert.Equal(-500, BitConverter.ToInt32(d, 16));
    }

    /// <summary>
    /// After xdotool exits, the 300 ms pause gives the polling loop time to pick up the new input
    /// before the caller samples the data area.
    /// </summary>
    static void Xdo(string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })) p.WaitForExit();
        Thread.Sleep(300);
    }

    [Fact]
    public void KeysButtonsPointerAndWheelAreReadWhileTheWindowHasTheFocus()
    {
        // The five bools fill bytes 0 to 4, mx is at 5, my at 9 and wheel at 13, where wheel sums
        // each Mouse_dZ. The loop ends on Key ( 1 ) or after 30 seconds of Tick.
        string src = @"
global
  keyA ∈ bool
  keyUp ∈ bool
  bl ∈ bool
  br ∈ bool
  bm ∈ bool
  mx ∈ Z
  my ∈ Z
  wheel ∈ Z
endglobal
func main ( ) =
  auto
    esc ∈ bool
    late ∈ bool
    dz ∈ Z
    h ∈ Z
    until ∈ R
    now ∈ R
  endauto
" + Host.Str("h", "go") + @"
  do Debug ( h )
  until ← Tick ( )
  until ← until + 30.0
  |loop
  do DoEvents ( )
  keyA ← Key ( 30 )
  keyUp ← Key ( 200 )
  bl ← Left ( )
  br ← Right ( )
  bm ← Middle ( )
  mx ← MouseX ( )
  my ← MouseY ( )
  dz ← Mouse_dZ ( )
  wheel ← wheel + dz
  esc ← Key ( 1 )
  if esc goto |done
  now ← Tick ( )
  late ← now > until
  if late goto |done
  goto |loop
  |done
endfunc
";
        List<string> seen = new List<string>();
        Thread driver = null;
        Host.Run(Host.Compile(Host.NewDir(), src), form =>
        {
            // The form's Handle is the window that xdotool moves the pointer in, so the positions
            // it is given are the ones MouseX and MouseY report.
            string id = form.Handle.ToString();
            driver = new Thread(() =>
            {
                Func<string> state = () =>
                {
                    byte[] d = Host.Data(form);
                    // The five bool bytes are shown in hex, then mx and my, then whether wheel is
                    // above 0, for example "FF 00 00 00 00 100 50 -" while a is held.
                    return string.Join(" ", d.Take(5).Select(b => b.ToString("X2"))) + " " + BitConverter.ToInt32(d, 5) + " " + BitConverter.ToInt32(d, 9) + " " + (BitConverter.ToInt32(d, 13) > 0 ? "wheel" : "-");
                };
                // Each doe puts the pointer back where the VM saw it last, so a move that falls
                // between its read and its SetCursorPos is undone: move until the VM sees it.
                Action<int, int> moveTo = (x, y) =>
                {
                    for (int i = 0; i < 10 && !state().Contains(" " + x + " " + y + " "); i++) Xdo("mousemove --window " + id + " " + x + " " + y);
                };
                moveTo(100, 50);
                Xdo("keydown a");
                // While the window is unfocused a held key must not register, though the pointer
                // position already does.
                seen.Add("unfocused a: " + state());
                Xdo("keyup a");
                // As a window manager does: the focus goes to the outer X window that carries
                // the title (here "go"), the parent of the form's Handle.
                Xdo("search --onlyvisible --name ^go$ windowfocus");
                Xdo("keydown a");
                seen.Add("a: " + state());
                Xdo("keyup a");
                Xdo("keydown Up");
                seen.Add("up: " + state());
                Xdo("keyup Up");
                seen.Add("released: " + state());
                moveTo(120, 70);
                Xdo("mousedown 1");
                seen.Add("left: " + state());
                Xdo("mouseup 1");
                Xdo("mousedown 3");
                seen.Add("right: " + state());
                Xdo("mouseup 3");
                Xdo("mousedown 2");
                seen.Add("middle: " + state());
                Xdo("mouseup 2");
                // Button 4 is one wheel step, which must raise wheel above 0. Escape then ends the
                // loop, so Host.Run returns.
                Xdo("click 4");
                seen.Add("wheel: " + state());
                Xdo("key Escape");
            });
            driver.Start();
        });
        driver.Join();
        Assert.Equal(new[]
        {
            "unfocused a: 00 00 00 00 00 100 50 -",
            "a: FF 00 00 00 00 100 50 -",
            "up: 00 FF 00 00 00 100 50 -",
            "released: 00 00 00 00 00 100 50 -",
            "left: 00 00 FF 00 00 120 70 -",
            "right: 00 00 00 FF 00 120 70 -",
            "middle: 00 00 00 00 FF 120 70 -",
            "wheel: 00 00 00 00 00 120 70 wheel"
        }, seen);
    }
}
