/*
 * Each test compiles a small program, runs it to its end in the VM and checks the globals it left
 * in the data area, or the titles it set with Debug. Globals are packed in declaration order with
 * no padding: R takes 8 bytes, Z 4, char 2 and bool 1. Each assertion therefore reads at the sum
 * of the sizes before it. A true bool reads back as 0xFF and false as 0.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The runtime library's built-ins, a group a test, from source through Compile, GenSimFile and
/// the VM. Graphics and input are in VmDeviceTests.
/// </summary>
public class RuntimeLibTests
{
    /// <summary>
    /// The returned bytes come from Host.LastForm, which still points at the form this run used
    /// after Host.Run has disposed it.
    /// </summary>
    static byte[] RunSource(string dir, string src)
    {
        Host.Run(Host.Compile(dir, src));
        return Host.Data(Host.LastForm);
    }

    [Fact]
    public void ConversionsAndMaths()
    {
        byte[] d = RunSource(Host.NewDir(), @"
global
  r1 ∈ R
  r2 ∈ R
  r3 ∈ R
  r4 ∈ R
  r5 ∈ R
  r6 ∈ R
  r7 ∈ R
  r8 ∈ R
  r9 ∈ R
  r10 ∈ R
  r11 ∈ R
  r12 ∈ R
  z1 ∈ Z
  z2 ∈ Z
  z3 ∈ Z
  z4 ∈ Z
  z5 ∈ Z
  z6 ∈ Z
  c1 ∈ char
  b1 ∈ bool
endglobal
func main ( ) =
  r1 ← Z2R ( 7 )
  r2 ← Log ( 8.0 , 2.0 )
  r3 ← Sin ( 0.0 )
  r4 ← Cos ( 0.0 )
  r5 ← Tan ( 0.0 )
  r6 ← ArcSin ( 1.0 )
  r7 ← ArcCos ( 1.0 )
  r8 ← ArcTan ( 1.0 )
  do RndInit ( )
  r9 ← Rnd ( )
  r10 ← Tick ( )
  do DoEvents ( )
  r11 ← TickShang ( )
  z1 ← R2Z ( -2.7 )
  z2 ← Char2Z ( `B` )
  z3 ← Mod ( -7 , 3 )
  z4 ← _NotZ ( 0 )
  z5 ← ShiftLeft ( 3 , 2 )
  z6 ← ShiftRight ( -8 , 1 )
  c1 ← Z2Char ( 65 )
  b1 ← _NotBool ( Y )
endfunc
");
        // Only 11 doubles are read, since r12 is never assigned. Rnd, Tick and TickShang sit at
        // indices 8 to 10 and vary per run, so they are only range-checked: Rnd in [0, 1), and
        // TickShang no earlier than Tick.
        double[] r = Enumerable.Range(0, 11).Select(i => BitConverter.ToDouble(d, i * 8)).ToArray();
        Assert.Equal(new[] { 7.0, 3.0, 0.0, 1.0, 0.0, Math.PI / 2, 0.0, Math.PI / 4 }, r.Take(8));
        Assert.InRange(r[8], 0.0, 0.999999);
        Assert.True(r[10] >= r[9] && r[9] >= 0);
        // These integers start at byte 96. R2Z(-2.7) truncates toward zero to -2, and Mod(-7, 3)
        // keeps the dividend's sign, giving -1. _NotZ(0) flips every bit to give -1, and
        // ShiftRight(-8, 1) keeps the sign, giving -4.
        Assert.Equal(new[] { -2, 66, -1, -1, 12, -4 }, Enumerable.Range(0, 6).Select(i => BitConverter.ToInt32(d, 96 + i * 4)));
        Assert.Equal('A', BitConverter.ToChar(d, 120));
        Assert.Equal(0, d[122]);
    }

    [Fact]
    public void Strings()
    {
        string dir = Host.NewDir();
        // a, b, c and e fill bytes 0 to 15, f starts at 16, same and differ are at 24 and 25, size
        // is at 26 and reused is at 30. b is preset to 9, so reading 0 shows that Str2Z of "12x"
        // wrote 0.
        var titles = Host.Run(Host.Compile(dir, @"
global
  a ∈ Z
  b ∈ Z
  c ∈ Z
  e ∈ Z
  f ∈ R
  same ∈ bool
  differ ∈ bool
  size ∈ Z
  reused ∈ bool
endglobal
func main ( ) =
  auto
    s ∈ Z
    t ∈ Z
    h ∈ Z
  endauto
  s ← Z2Str ( -42 )
  a ← Str2Z ( s )
  b ← 9
" + Host.Str("t", "12x") + @"
  b ← Str2Z ( t )
  s ← Z2StrB ( 5 )
  size ← Size ( s )
  do Debug ( s )
  c ← StrB2Z ( s )
  s ← Z2StrH ( 255 )
  do Debug ( s )
  e ← StrH2Z ( s )
" + Host.Str("t", "ff") + @"
  same ← ArrayCompare ( s , t )
  s ← R2Str ( 2.5 )
  do Debug ( s )
  f ← Str2R ( s )
  differ ← ArrayCompare ( s , t )
" + Host.Str("s", "xyz") + Host.Str("t", "ab") + @"
  do ArrayCopy ( s , 2 , t , 0 , 2 )
  do Debug ( s )
  h ← StructCreate ( 4 )
  do Delete ( h )
  t ← StructCreate ( 4 )
  reused ← h = t
endfunc
"));
        byte[] d = Host.Data(Host.LastForm);
        Assert.Equal(new[] { -42, 0, 5, 255 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(d, i * 4)));
        Assert.Equal(2.5, BitConverter.ToDouble(d, 16));
        Assert.Equal(new byte[] { 0xFF, 0x00 }, d.Skip(24).Take(2).ToArray());
        // Size counts bytes: Z2StrB(5) is "101", three 2-byte chars, so 6.
        Assert.Equal(6, BitConverter.ToInt32(d, 26));
        Assert.Equal(0xFF, d[30]);
        // "xaz" shows that ArrayCopy's offsets and count are in bytes: 2 bytes from byte 0 of "ab"
        // replace byte 2 of "xyz", which is the 'y'.
        Assert.Equal(new[] { "101", "ff", 2.5.ToString(), "xaz" }, titles);
    }

    [Fact]
    public void ArraysAndStructs()
    {
        byte[] d = RunSource(Host.NewDir(), @"
global
  sum ∈ Z
  len ∈ Z
  rv ∈ R
  cl ∈ Z
  sb ∈ bool
  sc ∈ char
  sz ∈ Z
  sr ∈ R
endglobal
func main ( ) =
  auto
    arr ∈ Z
    i ∈ Z
    v ∈ Z
    c ∈ bool
    ra ∈ Z
    s ∈ Z
  endauto
  arr ← ArrayZCreate ( 5 )
  i ← 0
  |fill
  v ← i * i
  do ArrayZSet ( arr , i , v )
  i ← i + 1
  c ← i < 5
  if c goto |fill
  len ← ArrayZLen ( arr )
  i ← 0
  |add
  v ← ArrayZGet ( arr , i )
  sum ← sum + v
  i ← i + 1
  c ← i < len
  if c goto |add
  ra ← ArrayRCreate ( 3 )
  do ArrayRSet ( ra , 2 , 1.25 )
  rv ← ArrayRGet ( ra , 2 )
  s ← ArrayCharCreate ( 7 )
  cl ← ArrayCharLen ( s )
  s ← StructCreate ( 15 )
  do StructBoolSet ( s , 0 , Y )
  do StructCharSet ( s , 1 , `q` )
  do StructZSet ( s , 3 , -9 )
  do StructRSet ( s , 7 , 6.5 )
  sb ← StructBoolGet ( s , 0 )
  sc ← StructCharGet ( s , 1 )
  sz ← StructZGet ( s , 3 )
  sr ← StructRGet ( s , 7 )
endfunc
");
        // The loop adds squares to a global that starts at 0: 0+1+4+9+16 = 30.
        Assert.Equal(new[] { 30, 5 }, new[] { 0, 4 }.Select(i => BitConverter.ToInt32(d, i)));
        Assert.Equal(1.25, BitConverter.ToDouble(d, 8));
        // ArrayCharLen counts elements (7), not bytes.
        Assert.Equal(7, BitConverter.ToInt32(d, 16));
        Assert.Equal(0xFF, d[20]);
        Assert.Equal('q', BitConverter.ToChar(d, 21));
        // Struct offsets are byte offsets packed like the globals: bool at 0, char at 1, Z at 3
        // and R at 7, 15 bytes in all.
        Assert.Equal(-9, BitConverter.ToInt32(d, 23));
        Assert.Equal(6.5, BitConverter.ToDouble(d, 27));
    }

    [Fact]
    public void Files()
    {
        string dir = Host.NewDir();
        byte[] d = RunSource(dir, @"
global
  len ∈ Z
  z ∈ Z
  b ∈ bool
  c ∈ char
  r ∈ R
  same ∈ bool
  past ∈ Z
  missing ∈ Z
endglobal
func main ( ) =
  auto
    name ∈ Z
    w ∈ Z
    rd ∈ Z
    hi ∈ Z
    back ∈ Z
  endauto
" + Host.Str("name", "data.bin") + Host.Str("hi", "hi") + @"
  w ← CreateWriter ( name )
  do WriteZ ( w , 77 )
  do WriteBool ( w , Y )
  do WriteChar ( w , `k` )
  do WriteR ( w , 0.75 )
  do WriteArray ( w , hi )
  do CloseWriter ( w )
  rd ← CreateReader ( name )
  len ← ReaderLen ( rd )
  z ← ReadZ ( rd )
  b ← ReadBool ( rd )
  c ← ReadChar ( rd )
  r ← ReadR ( rd )
  back ← ReadArray ( rd , 4 )
  same ← ArrayCompare ( back , hi )
  past ← 5
  past ← ReadZ ( rd )
  do CloseReader ( rd )
" + Host.Str("name", "none.bin") + @"
  missing ← 5
  missing ← CreateReader ( name )
endfunc
");
        // Values are written back to back with nothing between them: 4 + 1 + 2 + 8 + 4 for the two
        // chars of "hi" gives 19 bytes, which ReaderLen reports.
        Assert.Equal(new[] { 19, 77 }, new[] { 0, 4 }.Select(i => BitConverter.ToInt32(d, i)));
        Assert.Equal(0xFF, d[8]);
        Assert.Equal('k', BitConverter.ToChar(d, 9));
        Assert.Equal(0.75, BitConverter.ToDouble(d, 11));
        Assert.Equal(0xFF, d[19]);
        // Both globals were preset to 5, so 0 shows that ReadZ past the end and CreateReader on a
        // missing file each returned 0.
        Assert.Equal(new[] { 0, 0 }, new[] { 20, 24 }.Select(i => BitConverter.ToInt32(d, i)));
        Assert.Equal(19, new FileInfo(Path.Combine(dir, "data.bin")).Length);
    }

    [Fact]
    public void Sound()
    {
        string dir = Host.NewDir();
        Host.WriteWav(Path.Combine(dir, "a.wav"));
        byte[] d = RunSource(dir, @"
global
  s ∈ Z
  v ∈ Z
  kept ∈ Z
  freed ∈ Z
  missing ∈ Z
endglobal
func main ( ) =
  auto
    h ∈ Z
  endauto
" + Host.Str("h", "a.wav") + @"
  s ← CreateSoundBuffer ( h )
  do SetVolume ( s , -300 )
  v ← GetVolume ( s )
  do SetVolume ( s , 5 )
  kept ← GetVolume ( s )
  do Play ( s , Y )
  do Stop ( s )
  do ExDelete ( s )
  freed ← 5
  freed ← GetVolume ( s )
" + Host.Str("h", "gone.wav") + @"
  missing ← 5
  missing ← CreateSoundBuffer ( h )
endfunc
");
        // The first sound buffer gets handle 1. SetVolume(s, 5) is refused and -300 stays. After
        // ExDelete, GetVolume gives 0, and so does CreateSoundBuffer on a missing file.
        Assert.Equal(new[] { 1, -300, -300, 0, 0 }, Enumerable.Range(0, 5).Select(i => BitConverter.ToInt32(d, i * 4)));
    }
}
