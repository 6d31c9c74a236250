/*
 * Runs a bytecode program file inside a 1024×768 window, decoding one opcode byte at a time in a
 * loop that lives in the form's Shown handler on the UI thread. Its state is sixteen 8-byte
 * registers, Data and Stack byte arrays sized from VM.ini, a heap of byte blocks keyed by handle
 * with HP naming the current block, and a second handle table for readers, writers, DirectDraw
 * surfaces and DirectSound buffers. Host instructions take arguments from fixed registers and most
 * report success in X[0][0] as 0xFF or 0x00. Input and window messages refresh only when the
 * program executes doe, and the window stays open until the program reaches end.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.DirectX.DirectDraw;
using Microsoft.DirectX.DirectSound;
using Microsoft.DirectX.DirectInput;

namespace VM
{
    public class Form1 : System.Windows.Forms.Form
    {
        System.ComponentModel.IContainer components;
        /// <summary>
        /// The register file: sixteen registers of 8 bytes each, indexed by operand bytes. Values
        /// are read and written with BitConverter, so a 4-byte operation touches bytes 0–3 and
        /// leaves 4–7 as they were. An index byte of 16 or more throws IndexOutOfRangeException.
        /// </summary>
        byte[][] X;
        /// <summary>
        /// Index of the next unread byte in Code. Every operand fetch advances it, so an
        /// instruction's length is fixed by its opcode and, for mov, by its addressing bytes.
        /// </summary>
        uint IP;
        /// <summary>
        /// Index of the top (last written) byte of Stack. Pushes write above it and then raise it,
        /// so push never writes Stack[0] and an empty stack has SP equal to 0.
        /// </summary>
        uint SP;
        /// <summary>
        /// Handle of the current heap block, the one that new_ creates, del removes, size measures
        /// and Heap addressing in mov reads or writes. Allocation hands out keys from 1 upward, so
        /// 0 is the state after del and at start.
        /// </summary>
        uint HP;
        /// <summary>
        /// The whole program file, loaded once and then only read. It holds instructions and their
        /// inline operands.
        /// </summary>
        byte[] Code;
        /// <summary>
        /// Flat memory addressed by 4-byte offsets encoded in the instruction stream. Its size
        /// comes from DataSize in VM.ini.
        /// </summary>
        byte[] Data;
        byte[] Stack;
        /// <summary>
        /// Heap blocks keyed by handle. Strings are stored here as UTF-16 code units, two bytes per
        /// char, with no length prefix or terminator, so a block's length alone gives the string
        /// length.
        /// </summary>
        Dictionary<uint, byte[]> Heap;
        /// <summary>
        /// Host objects (BinaryReader, BinaryWriter, Surface, SecondaryBuffer) keyed by handle. Its
        /// keys are allocated separately from Heap keys, so the same number can name a heap block
        /// and a host object at once.
        /// </summary>
        Dictionary<uint, object> ExObjects;
        /// <summary>
        /// Set only after the interpreter loop ends. Form1_FormClosing cancels every close request
        /// until then.
        /// </summary>
        bool Exit;
        /// <summary>
        /// Path of the program file to run. It must be set before the form is shown, because
        /// Form1_Shown reads it at once.
        /// </summary>
        public string SimFilePath;
        /// <summary>
        /// Folder of the program file. MapPath resolves every file name the program passes in
        /// against this folder.
        /// </summary>
        public string SimFileParentPath;
        Microsoft.DirectX.DirectDraw.Device DevDraw;
        Microsoft.DirectX.DirectSound.Device DevSound;
        Microsoft.DirectX.DirectInput.Device DevKeyboard;
        Microsoft.DirectX.DirectInput.Device DevMouse;
        /// <summary>
        /// Keyboard snapshot taken by MyDoEvents. It is null when the window is not in the
        /// foreground, and key then reports every key as up.
        /// </summary>
        KeyboardState TheKeyboardState;
        bool MouseLeft;
        bool MouseRight;
        bool MouseMiddle;
        int MouseDZ;
        /// <summary>
        /// Cursor position in screen pixels, moved by summing relative DirectInput mouse deltas
        /// rather than by reading the system cursor each time.
        /// </summary>
        int MouseScrX;
        int MouseScrY;
        /// <summary>
        /// Cursor position in client pixels, derived from MouseScrX/MouseScrY by PointToClient.
        /// </summary>
        int MouseX;
        int MouseY;
        Surface FrontSurf;
        Surface BackSurf;
        Random Rnd = new Random();
        /// <summary>
        /// Index that GetWindowLong uses to read the window style, which AdjustWindowRect needs to
        /// turn a client size into an outer window size.
        /// </summary>
        int GWL_STYLE = -16;
        /// <summary>
        /// Returns milliseconds since Windows started. The tick and ticksh opcodes turn it into
        /// seconds.
        /// </summary>
        [DllImport("winmm.dll")]
        static extern int timeGetTime();
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int AdjustWindowRect(ref RECT rc, int style, bool bMenu);
        [DllImport("user32.dll")]
        static extern int GetCursorPos(out POINT pt);
        [DllImport("user32.dll")]
        static extern int SetCursorPos(int x, int y);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Reads one key of an INI file into the StringBuilder, falling back to the given default
        /// when the key or file is absent.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);
        protected override void Dispose(bool disposing)
        {
            if( disposing && (components != null) ) components.Dispose();
            base.Dispose( disposing );
        }
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "VM";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.ResumeLayout(false);
        }
        public Form1()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Sets up all devices and interpreter state, loads the program and then runs it to
        /// completion inside this handler. The form's message loop is blocked for the whole run, so
        /// the program must execute doe regularly or the window stops responding and input values
        /// stay stale.
        /// </summary>
        void Form1_Shown(object sender, System.EventArgs e)
        {
            DevDraw = new Microsoft.DirectX.DirectDraw.Device();
            DevSound = new Microsoft.DirectX.DirectSound.Device();
            DevKeyboard = new Microsoft.DirectX.DirectInput.Device(Microsoft.DirectX.DirectInput.SystemGuid.Keyboard);
            DevMouse = new Microsoft.DirectX.DirectInput.Device(Microsoft.DirectX.DirectInput.SystemGuid.Mouse);
            POINT pt;
            // Seeds the tracked cursor from the real cursor, because MyDoEvents only adds relative
            // deltas to this starting point.
            GetCursorPos(out pt);
            MouseScrX = pt.X;
            MouseScrY = pt.Y;
            Point pt2 = this.PointToClient(new Point(MouseScrX, MouseScrY));
            MouseX = pt2.X;
            MouseY = pt2.Y;
            DevKeyboard = new Microsoft.DirectX.DirectInput.Device(Microsoft.DirectX.DirectInput.SystemGuid.Keyboard);
            // Background and NonExclusive let the devices be read while the window is not active.
            // MyDoEvents therefore checks the foreground window itself before trusting keys and
            // buttons.
            DevKeyboard.SetCooperativeLevel(this.Handle, Microsoft.DirectX.DirectInput.CooperativeLevelFlags.Background | Microsoft.DirectX.DirectInput.CooperativeLevelFlags.NonExclusive);
            DevKeyboard.SetDataFormat(Microsoft.DirectX.DirectInput.DeviceDataFormat.Keyboard);
            DevKeyboard.Acquire();
            DevMouse.SetCooperativeLevel(this.Handle, Microsoft.DirectX.DirectInput.CooperativeLevelFlags.Background | Microsoft.DirectX.DirectInput.CooperativeLevelFlags.NonExclusive);
            DevMouse.SetDataFormat(Microsoft.DirectX.DirectInput.DeviceDataFormat.Mouse);
            DevMouse.Acquire();
            RECT rc;
            rc.Left = 0;
            rc.Top = 0;
            rc.Right = 1024;
            rc.Bottom = 768;
            // Grows the desired 1024×768 client area by the frame and caption of the current
            // window style. The resulting outer size makes the client area exactly 1024×768,
            // matching the back surface, so present copies pixels one to one. The window is then
            // centred on the primary screen.
            AdjustWindowRect(ref rc, GetWindowLong(this.Handle, GWL_STYLE), false);
            this.Width = rc.Right - rc.Left;
            this.Height = rc.Bottom - rc.Top;
            this.Left = Screen.PrimaryScreen.Bounds.Width / 2 - this.Width / 2;
            this.Top = Screen.PrimaryScreen.Bounds.Height / 2 - this.Height / 2;
            // Normal cooperative level keeps DirectDraw windowed. The primary surface covers the
            // whole desktop, and the clipper bound to this window limits present to the window's
            // visible part.
            DevDraw.SetCooperativeLevel(this, Microsoft.DirectX.DirectDraw.CooperativeLevelFlags.Normal);
            Microsoft.DirectX.DirectDraw.SurfaceDescription desc;
            desc = new Microsoft.DirectX.DirectDraw.SurfaceDescription();
            desc.SurfaceCaps.PrimarySurface = true;
            FrontSurf = new Microsoft.DirectX.DirectDraw.Surface(desc, DevDraw);
            FrontSurf.Clipper = new Microsoft.DirectX.DirectDraw.Clipper(DevDraw);
            FrontSurf.Clipper.Window = this;
            desc = new Microsoft.DirectX.DirectDraw.SurfaceDescription();
            desc.SurfaceCaps.VideoMemory = true;
            desc.Width = 1024;
            desc.Height = 768;
            // Off-screen 1024×768 surface in video memory that all drawing opcodes target. Its
            // clip list stops draws that fall outside it.
            BackSurf = new Microsoft.DirectX.DirectDraw.Surface(desc, DevDraw);
            BackSurf.Clipper = new Microsoft.DirectX.DirectDraw.Clipper(DevDraw);
            BackSurf.Clipper.ClipList = new Rectangle[] { new Rectangle(0, 0, 1024, 768) };
            DevSound.SetCooperativeLevel(this, Microsoft.DirectX.DirectSound.CooperativeLevel.Priority);
            // Registers, IP, SP and HP start at zero, so execution begins at the first byte of the
            // file.
            X = new byte[16][];
            for( int i = 0; i < 16; i++ ) X[i] = new byte[8];
            IP = 0;
            SP = 0;
            HP = 0;
            uint DataSize;
            StringBuilder profile = new StringBuilder(64);
            // DataSize comes from section VM of VM.ini next to the executable. Text that
            // uint.Parse rejects, such as "abc" (FormatException) or "-1" (OverflowException),
            // falls back to 65536, just as a missing key does.
            GetPrivateProfileString("VM", "DataSize", "65536", profile, 64, Application.StartupPath + "\\VM.ini");
            try
            {
                DataSize = uint.Parse(profile.ToString());
            }
            catch( Exception )
            {
                DataSize = 65536;
            }
            uint StackSize;
            profile = new StringBuilder(64);
            // StackSize follows the same rule as DataSize.
            GetPrivateProfileString("VM", "StackSize", "65536", profile, 64, Application.StartupPath + "\\VM.ini");
            try
            {
                StackSize = uint.Parse(profile.ToString());
            }
            catch( Exception )
            {
                StackSize = 65536;
            }
            Data = new byte[DataSize];
            Stack = new byte[StackSize];
            Heap = new Dictionary<uint, byte[]>();
            ExObjects = new Dictionary<uint, object>();
            // The parent folder is captured before the file is read, and MapPath uses it for every
            // later file access.
            SimFileParentPath = new FileInfo(SimFilePath).Directory.FullName;
            using( BinaryReader br = new BinaryReader(new FileStream(SimFilePath, FileMode.Open, FileAccess.Read, FileShare.None)) )
            {
                // Reads the whole program into memory. The file is opened with FileShare.None only
                // for the length of this block.
                Code = br.ReadBytes((int)br.BaseStream.Length);
                br.Close();
            }
            // Fetch-decode-execute loop. Each pass reads one opcode byte at IP and then the
            // operand bytes the case needs. Opcodes with no case, nop among them, do nothing and
            // use up only their own byte. IP is not compared with Code.Length, so every path must
            // reach end, or reading past the array throws.
            while( true )
            {
                Opcode op = (Opcode)Code[IP++];
                if( op == Opcode.end ) break;
                switch( op )
                {
                    // The mov variants differ only in the byte count copied. mov decodes its own
                    // addressing bytes from the stream.
                    case Opcode.mov1:        mov(1); break;
                    case Opcode.mov2:        mov(2); break;
                    case Opcode.mov4:        mov(4); break;
                    case Opcode.mov8:        mov(8); break;
                    // Operands are destination x and then source y, and the two must be different
                    // registers or an Exception is thrown. The cases below that take a result
                    // register z apply the same rule to all three. The 32-bit integer in y is
                    // widened to a double, which is exact for every int, and all 8 bytes of x are
                    // written.
                    case Opcode.z2r:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        BitConverter.GetBytes((double)BitConverter.ToInt32(X[y], 0)).CopyTo(X[x], 0);
                        break;
                    }
                    case Opcode.r2z:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        // The cast truncates toward zero: 2.7 gives 2 and -2.7 gives -2. Only
                        // bytes 0–3 of x are written.
                        BitConverter.GetBytes((int)BitConverter.ToDouble(X[y], 0)).CopyTo(X[x], 0);
                        break;
                    }
                    case Opcode.z2char:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        // The integer is narrowed to its low 16 bits as a char, and only bytes 0–1
                        // of x are written. For example, 0x10041 gives 0x0041.
                        BitConverter.GetBytes((char)BitConverter.ToInt32(X[y], 0)).CopyTo(X[x], 0);
                        break;
                    }
                    case Opcode.char2z:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        // Reads the 2-byte char in y and zero-extends it to a 32-bit int in bytes
                        // 0–3 of x.
                        BitConverter.GetBytes((int)BitConverter.ToChar(X[y], 0)).CopyTo(X[x], 0);
                        break;
                    }
                    // Three-operand form: z receives x op y. Suffix 4 means 32-bit int on bytes
                    // 0–3, suffix 8 means double on all 8 bytes.
                    case Opcode.add4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToInt32(X[x], 0) + BitConverter.ToInt32(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    case Opcode.add8:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToDouble(X[x], 0) + BitConverter.ToDouble(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    case Opcode.sub4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToInt32(X[x], 0) - BitConverter.ToInt32(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    case Opcode.sub8:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToDouble(X[x], 0) - BitConverter.ToDouble(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    case Opcode.mul4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToInt32(X[x], 0) * BitConverter.ToInt32(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    case Opcode.mul8:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToDouble(X[x], 0) * BitConverter.ToDouble(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    // Integer division truncates toward zero (7 / -2 gives -3). A zero divisor
                    // raises DivideByZeroException, which nothing in the loop catches.
                    case Opcode.div4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToInt32(X[x], 0) / BitConverter.ToInt32(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    // Floating-point division follows IEEE rules, so a zero divisor yields
                    // infinity or NaN rather than an exception.
                    case Opcode.div8:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToDouble(X[x], 0) / BitConverter.ToDouble(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    // Remainder takes the sign of the dividend: -7 % 3 gives -1 and 7 % -3 gives
                    // 1.
                    case Opcode.mod:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToInt32(X[x], 0) % BitConverter.ToInt32(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    // The 1-byte logic forms touch only byte 0 of z. The 4-byte forms combine
                    // bytes 0–3 one by one. Other bytes of z keep their old values.
                    case Opcode.and1:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        X[z][0] = (byte)(X[x][0] & X[y][0]);
                        break;
                    }
                    case Opcode.and4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        for( int i = 0; i < 4; i++ ) X[z][i] = (byte)(X[x][i] & X[y][i]);
                        break;
                    }
                    case Opcode.or1:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        X[z][0] = (byte)(X[x][0] | X[y][0]);
                        break;
                    }
                    case Opcode.or4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        for( int i = 0; i < 4; i++ ) X[z][i] = (byte)(X[x][i] | X[y][i]);
                        break;
                    }
                    case Opcode.xor1:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        X[z][0] = (byte)(X[x][0] ^ X[y][0]);
                        break;
                    }
                    case Opcode.xor4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        for( int i = 0; i < 4; i++ ) X[z][i] = (byte)(X[x][i] ^ X[y][i]);
                        break;
                    }
                    // Two-operand bitwise complement, x receiving ~y, with the same
                    // register-distinctness rule and byte ranges as the binary logic forms.
                    case Opcode.not1:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        X[x][0] = (byte)~X[y][0];
                        break;
                    }
                    case Opcode.not4:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        for( int i = 0; i < 4; i++ ) X[x][i] = (byte)~X[y][i];
                        break;
                    }
                    // Shifts x by the count in y. C# uses only the low 5 bits of an int shift
                    // count, so a count of 33 shifts by 1.
                    case Opcode.shl:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToInt32(X[x], 0) << BitConverter.ToInt32(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    // Arithmetic right shift on a signed int, so the sign bit is copied in: -8 >>
                    // 1 gives -4.
                    case Opcode.shr:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(BitConverter.ToInt32(X[x], 0) >> BitConverter.ToInt32(X[y], 0)).CopyTo(X[z], 0);
                        break;
                    }
                    // Comparisons write only byte 0 of z, 0xFF for true and 0x00 for false, which
                    // is the form jmpc tests.
                    case Opcode.eq1:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        X[z][0] = X[x][0] == X[y][0] ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    case Opcode.eq2:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        // Compares the low 2 bytes of each register as signed 16-bit values.
                        X[z][0] = BitConverter.ToInt16(X[x], 0) == BitConverter.ToInt16(X[y], 0) ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    case Opcode.eq4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        X[z][0] = BitConverter.ToInt32(X[x], 0) == BitConverter.ToInt32(X[y], 0) ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    case Opcode.eq8:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        // Double comparison: NaN compares unequal to everything, itself included,
                        // and 0.0 equals -0.0.
                        X[z][0] = BitConverter.ToDouble(X[x], 0) == BitConverter.ToDouble(X[y], 0) ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    // lt and gt compare as signed 32-bit ints (suffix 4) or doubles (suffix 8).
                    // Their result encoding is the same as eq.
                    case Opcode.lt4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        X[z][0] = BitConverter.ToInt32(X[x], 0) < BitConverter.ToInt32(X[y], 0) ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    case Opcode.lt8:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        X[z][0] = BitConverter.ToDouble(X[x], 0) < BitConverter.ToDouble(X[y], 0) ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    case Opcode.gt4:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        X[z][0] = BitConverter.ToInt32(X[x], 0) > BitConverter.ToInt32(X[y], 0) ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    case Opcode.gt8:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        X[z][0] = BitConverter.ToDouble(X[x], 0) > BitConverter.ToDouble(X[y], 0) ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    // Absolute jump. The target is a byte index into Code held in bytes 0–3 of
                    // register x, not an offset relative to IP.
                    case Opcode.jmp:
                    {
                        byte x = Code[IP++];
                        IP = BitConverter.ToUInt32(X[x], 0);
                        break;
                    }
                    case Opcode.jmpc:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        // Any nonzero byte 0 in y takes the branch, so both comparison results and
                        // arbitrary flags work. A zero byte falls through to the next instruction.
                        if( X[y][0] == 0x00 ) break;
                        IP = BitConverter.ToUInt32(X[x], 0);
                        break;
                    }
                    // Push copies the low n bytes of register x to Stack[SP+1..SP+n] and then
                    // raises SP by n. Starting from SP = 0, push4 fills Stack[1..4] and leaves SP
                    // = 4.
                    case Opcode.push1:
                    {
                        byte x = Code[IP++];
                        Stack[SP + 1] = X[x][0];
                        SP += 1;
                        break;
                    }
                    case Opcode.push2:
                    {
                        byte x = Code[IP++];
                        for( int i = 0; i < 2; i++ ) Stack[SP + 1 + i] = X[x][i];
                        SP += 2;
                        break;
                    }
                    case Opcode.push4:
                    {
                        byte x = Code[IP++];
                        for( int i = 0; i < 4; i++ ) Stack[SP + 1 + i] = X[x][i];
                        SP += 4;
                        break;
                    }
                    case Opcode.push8:
                    {
                        byte x = Code[IP++];
                        for( int i = 0; i < 8; i++ ) Stack[SP + 1 + i] = X[x][i];
                        SP += 8;
                        break;
                    }
                    // Pop undoes push: it copies the n bytes ending at SP into the register's low
                    // bytes and lowers SP by n. From SP = 4, pop4 reads Stack[1..4] and SP returns
                    // to 0. Bytes above n in the register are left unchanged.
                    case Opcode.pop1:
                    {
                        byte x = Code[IP++];
                        X[x][0] = Stack[SP];
                        SP -= 1;
                        break;
                    }
                    case Opcode.pop2:
                    {
                        byte x = Code[IP++];
                    Array.Copy(Stack, SP - 1, X[x], 0, 2);
                    SP -= 2; break;
                    }
                    case Opcode.pop4:
                    {
                        byte x = Code[IP++];
                    Array.Copy(Stack, SP - 3, X[x], 0, 4);
                    SP -= 4; break;
                    }
                    case Opcode.pop8:
                    {
                        byte x = Code[IP++];
                    Array.Copy(Stack, SP - 7, X[x], 0, 8);
                    SP -= 8; break;
                    }
                    // The return address pushed is IP after the operand byte, so ret resumes at
                    // the instruction that follows call. It occupies 4 stack bytes, which a callee
                    // must leave on top, or pop and push back, before ret.
                    case Opcode.call:
                    {
                        byte x = Code[IP++];
                        BitConverter.GetBytes(IP).CopyTo(Stack, SP + 1);
                        SP += 4;
                        IP = BitConverter.ToUInt32(X[x], 0);
                        break;
                    }
                    // Reads the 4 bytes ending at SP as the return address and drops them, the
                    // reverse of call.
                    case Opcode.ret:
                    {
                        IP = BitConverter.ToUInt32(Stack, (int)SP - 3);
                        SP -= 4;
                        break;
                    }
                    // z receives x raised to the power y, as doubles.
                    case Opcode.pow:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(Math.Pow(BitConverter.ToDouble(X[x], 0), BitConverter.ToDouble(X[y], 0))).CopyTo(X[z], 0);
                        break;
                    }
                    // z receives the logarithm of x in base y, as doubles. For example, x = 8 and
                    // y = 2 give 3.
                    case Opcode.log:
                    {
                        byte z = Code[IP++];
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y || z == x || z == y ) throw new Exception();
                        BitConverter.GetBytes(Math.Log(BitConverter.ToDouble(X[x], 0), BitConverter.ToDouble(X[y], 0))).CopyTo(X[z], 0);
                        break;
                    }
                    // The trigonometric forms are two-operand, x receiving f(y), with angles in
                    // radians as doubles.
                    case Opcode.sin:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        BitConverter.GetBytes(Math.Sin(BitConverter.ToDouble(X[y], 0))).CopyTo(X[x], 0);
                        break;
                    }
                    case Opcode.cos:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        BitConverter.GetBytes(Math.Cos(BitConverter.ToDouble(X[y], 0))).CopyTo(X[x], 0);
                        break;
                    }
                    case Opcode.tan:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        BitConverter.GetBytes(Math.Tan(BitConverter.ToDouble(X[y], 0))).CopyTo(X[x], 0);
                        break;
                    }
                    // asin and acos of a value outside −1…1 give NaN rather than an exception.
                    case Opcode.asin:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        BitConverter.GetBytes(Math.Asin(BitConverter.ToDouble(X[y], 0))).CopyTo(X[x], 0);
                        break;
                    }
                    case Opcode.acos:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        BitConverter.GetBytes(Math.Acos(BitConverter.ToDouble(X[y], 0))).CopyTo(X[x], 0);
                        break;
                    }
                    case Opcode.atan:
                    {
                        byte x = Code[IP++];
                        byte y = Code[IP++];
                        if( x == y ) throw new Exception();
                        BitConverter.GetBytes(Math.Atan(BitConverter.ToDouble(X[y], 0))).CopyTo(X[x], 0);
                        break;
                    }
                    // Writes a double in [0, 1) to register x.
                    case Opcode.rnd:
                    {
                        byte x = Code[IP++];
                        BitConverter.GetBytes(Rnd.NextDouble()).CopyTo(X[x], 0);
                        break;
                    }
                    // Replaces the generator with a fresh time-seeded one. It takes no operand
                    // byte.
                    case Opcode.rndi:
                    {
                        Rnd = new Random();
                        break;
                    }
                    case Opcode.tick:
                    {
                        byte x = Code[IP++];
                        // Milliseconds since Windows started, divided by 1000, so 12345 ms becomes
                        // 12.345 seconds as a double.
                        BitConverter.GetBytes(timeGetTime() / 1000.0).CopyTo(X[x], 0);
                        break;
                    }
                    case Opcode.ticksh:
                    {
                        byte x = Code[IP++];
                        // Same seconds value as tick, further divided by 0.864.
                        BitConverter.GetBytes(timeGetTime() / 1000.0 / 0.864).CopyTo(X[x], 0);
                        break;
                    }
                    // Allocates a zeroed block whose size is the 32-bit int in register x, and
                    // makes it current by setting HP. A negative size throws from the array
                    // allocation.
                    case Opcode.new_:
                    {
                        byte x = Code[IP++];
                        // Picks the smallest key from 1 upward that is not in use, so a handle
                        // freed by del is the first to be reused.
                        for( uint i = 1; i <= uint.MaxValue; i++ ) if( !Heap.ContainsKey(i) )
                        {
                            Heap.Add(i, new byte[BitConverter.ToInt32(X[x], 0)]);
                            HP = i;
                            break;
                        }
                        break;
                    }
                    // Frees the current block and clears HP. Handles to it held in registers or
                    // memory then name a missing key, or a later block that reuses the number.
                    case Opcode.del:
                    {
                        Heap.Remove(HP);
                        HP = 0;
                        break;
                    }
                    // Writes the byte length of the current block as a 32-bit int to register x.
                    // Heap[HP] throws KeyNotFoundException when HP is 0 or freed.
                    case Opcode.size:
                    {
                        byte x = Code[IP++];
                        BitConverter.GetBytes(Heap[HP].Length).CopyTo(X[x], 0);
                        break;
                    }
                    // The only point where window messages are pumped and keyboard and mouse
                    // values are refreshed.
                    case Opcode.doe:
                    {
                        MyDoEvents();
                        break;
                    }
                    // Decodes the UTF-16 heap string whose handle is in X[0] and shows it as the
                    // window title. It takes no operand byte.
                    case Opcode.debug:
                    {
                        byte[] buf = Heap[BitConverter.ToUInt32(X[0], 0)];
                        StringBuilder sb = new StringBuilder(buf.Length / 2);
                        for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                        Text = sb.ToString();
                        break;
                    }
                    // Only drops the handle in X[0] from the table. Closing a reader or writer is
                    // the job of closereader or closewriter.
                    case Opcode.exdel:
                    {
                        ExObjects.Remove(BitConverter.ToUInt32(X[0], 0));
                        break;
                    }
                    // Formats the int in X[1] as decimal text into a new heap block and writes the
                    // block's handle to X[0]. HP is not changed, so the string is not current. For
                    // example, -42 gives "-42", a 6-byte block.
                    case Opcode.z2str:
                    {
                        string s = BitConverter.ToInt32(X[1], 0).ToString();
                        for( uint i = 1; i <= uint.MaxValue; i++ ) if( !Heap.ContainsKey(i) )
                        {
                            // Two bytes per char, each written by BitConverter.GetBytes(char) at
                            // offset j*2.
                            Heap.Add(i, new byte[s.Length * 2]);
                            BitConverter.GetBytes(i).CopyTo(X[0], 0);
                            for( int j = 0; j < s.Length; j++ ) BitConverter.GetBytes(s[j]).CopyTo(Heap[i], j * 2);
                            break;
                        }
                        break;
                    }
                    case Opcode.z2strb:
                    {
                        // Base-2 text of the int in X[1]. Negative values come out as their 32-bit
                        // two's-complement pattern, so -1 gives thirty-two '1' characters and 5
                        // gives "101".
                        string s = Convert.ToString(BitConverter.ToInt32(X[1], 0), 2);
                        for( uint i = 1; i <= uint.MaxValue; i++ ) if( !Heap.ContainsKey(i) )
                        {
                            Heap.Add(i, new byte[s.Length * 2]);
                            BitConverter.GetBytes(i).CopyTo(X[0], 0);
                            for( int j = 0; j < s.Length; j++ ) BitConverter.GetBytes(s[j]).CopyTo(Heap[i], j * 2);
                            break;
                        }
                        break;
                    }
                    case Opcode.z2strh:
                    {
                        // Base-16 text in lowercase without a prefix or padding, so 255 gives "ff"
                        // and -1 gives "ffffffff".
                        string s = Convert.ToString(BitConverter.ToInt32(X[1], 0), 16);
                        for( uint i = 1; i <= uint.MaxValue; i++ ) if( !Heap.ContainsKey(i) )
                        {
                            Heap.Add(i, new byte[s.Length * 2]);
                            BitConverter.GetBytes(i).CopyTo(X[0], 0);
                            for( int j = 0; j < s.Length; j++ ) BitConverter.GetBytes(s[j]).CopyTo(Heap[i], j * 2);
                            break;
                        }
                        break;
                    }
                    case Opcode.r2str:
                    {
                        // Uses the current culture's default double format, so the decimal
                        // separator and exponent style depend on the machine's settings.
                        string s = BitConverter.ToDouble(X[1], 0).ToString();
                        for( uint i = 1; i <= uint.MaxValue; i++ ) if( !Heap.ContainsKey(i) )
                        {
                            Heap.Add(i, new byte[s.Length * 2]);
                            BitConverter.GetBytes(i).CopyTo(X[0], 0);
                            for( int j = 0; j < s.Length; j++ ) BitConverter.GetBytes(s[j]).CopyTo(Heap[i], j * 2);
                            break;
                        }
                        break;
                    }
                    // Parses the heap string whose handle is in X[2] as a decimal int into X[1].
                    // X[0][0] becomes 0x00 if parsing fails, in which case X[1] is left unchanged.
                    case Opcode.str2z:
                    {
                        // Heap[...] sits outside the try, so an unknown handle throws rather than
                        // setting the failure flag.
                        byte[] buf = Heap[BitConverter.ToUInt32(X[2], 0)];
                        StringBuilder sb = new StringBuilder(buf.Length / 2);
                        for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                        X[0][0] = 0xFF;
                        try
                        {
                            // Convert.ToInt32 parses with the current culture and fails on text
                            // outside the int range, such as "3000000000".
                            BitConverter.GetBytes(Convert.ToInt32(sb.ToString())).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Parses base-2 text into X[1]. Thirty-two digits with the top bit set give a
                    // negative int, the reverse of z2strb.
                    case Opcode.strb2z:
                    {
                        byte[] buf = Heap[BitConverter.ToUInt32(X[2], 0)];
                        StringBuilder sb = new StringBuilder(buf.Length / 2);
                        for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                        X[0][0] = 0xFF;
                        try
                        {
                            BitConverter.GetBytes(Convert.ToInt32(sb.ToString(), 2)).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Parses base-16 text into X[1], accepting either letter case. It is the
                    // reverse of z2strh.
                    case Opcode.strh2z:
                    {
                        byte[] buf = Heap[BitConverter.ToUInt32(X[2], 0)];
                        StringBuilder sb = new StringBuilder(buf.Length / 2);
                        for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                        X[0][0] = 0xFF;
                        try
                        {
                            BitConverter.GetBytes(Convert.ToInt32(sb.ToString(), 16)).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Parses a double with the current culture, so text made by r2str on the same
                    // machine reads back.
                    case Opcode.str2r:
                    {
                        byte[] buf = Heap[BitConverter.ToUInt32(X[2], 0)];
                        StringBuilder sb = new StringBuilder(buf.Length / 2);
                        for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                        X[0][0] = 0xFF;
                        try
                        {
                            BitConverter.GetBytes(Convert.ToDouble(sb.ToString())).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Copies X[4] bytes from heap block X[2] at offset X[3] to heap block X[0] at
                    // offset X[1]. Array.Copy handles overlapping ranges within one block.
                    // Out-of-range offsets or counts throw.
                    case Opcode.arrcpy:
                    {
                        Array.Copy(Heap[BitConverter.ToUInt32(X[2], 0)], BitConverter.ToUInt32(X[3], 0), Heap[BitConverter.ToUInt32(X[0], 0)], BitConverter.ToUInt32(X[1], 0), BitConverter.ToInt32(X[4], 0));
                        break;
                    }
                    case Opcode.arrcmp:
                    {
                        // X[0][0] is set to 0xFF only if the blocks with handles X[1] and X[2]
                        // have the same length and every byte matches. Two empty blocks compare
                        // equal.
                        X[0][0] = 0xFF;
                        if( Heap[BitConverter.ToUInt32(X[1], 0)].Length != Heap[BitConverter.ToUInt32(X[2], 0)].Length ) X[0][0] = 0x00;
                        else for( int i = 0; i < Heap[BitConverter.ToUInt32(X[1], 0)].Length; i++ ) if( Heap[BitConverter.ToUInt32(X[1], 0)][i] != Heap[BitConverter.ToUInt32(X[2], 0)][i] ) X[0][0] = 0x00;
                        break;
                    }
                    // Opens for reading the file named by the heap string in X[2], resolved
                    // through MapPath. On success the reader's handle goes to X[1] and X[0][0] is
                    // 0xFF.
                    case Opcode.newreader:
                    {
                        byte[] buf = Heap[BitConverter.ToUInt32(X[2], 0)];
                        StringBuilder sb = new StringBuilder(buf.Length / 2);
                        for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                        X[0][0] = 0xFF;
                        object o;
                        try
                        {
                            // FileShare.None keeps other openers, a writer from this program
                            // included, off the file until it is closed.
                            o = new BinaryReader(new FileStream(MapPath(sb.ToString()), FileMode.Open, FileAccess.Read, FileShare.None));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                            // On failure X[1] keeps its old value, so the program must test
                            // X[0][0] before using it.
                            break;
                        }
                        // Reader handles come from the same free-key scan as heap blocks, but over
                        // ExObjects.
                        for( uint i = 1; i <= uint.MaxValue; i++ ) if( !ExObjects.ContainsKey(i) )
                        {
                            ExObjects.Add(i, o);
                            BitConverter.GetBytes(i).CopyTo(X[1], 0);
                            break;
                        }
                        break;
                    }
                    // Creates or truncates the file named in X[2] for writing, with the same
                    // MapPath check, handle and flag rules as newreader.
                    case Opcode.newwriter:
                    {
                        byte[] buf = Heap[BitConverter.ToUInt32(X[2], 0)];
                        StringBuilder sb = new StringBuilder(buf.Length / 2);
                        for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                        X[0][0] = 0xFF;
                        object o;
                        try
                        {
                            o = new BinaryWriter(new FileStream(MapPath(sb.ToString()), FileMode.Create, FileAccess.Write, FileShare.None));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                            break;
                        }
                        for( uint i = 1; i <= uint.MaxValue; i++ ) if( !ExObjects.ContainsKey(i) )
                        {
                            ExObjects.Add(i, o);
                            BitConverter.GetBytes(i).CopyTo(X[1], 0);
                            break;
                        }
                        break;
                    }
                    // Closes the reader with handle X[1] but leaves its entry in ExObjects. A
                    // wrong handle or a non-reader object falls into the catch and clears the
                    // flag.
                    case Opcode.closereader:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            ((BinaryReader)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Close();
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    case Opcode.closewriter:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            ((BinaryWriter)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Close();
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Writes the reader's stream length to X[1], narrowed to a 32-bit int.
                    case Opcode.readerlen:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BitConverter.GetBytes((int)((BinaryReader)ExObjects[BitConverter.ToUInt32(X[2], 0)]).BaseStream.Length).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Read operands: reader handle in X[2], value to X[1]. Reading past the end
                    // throws EndOfStreamException, which clears X[0][0].
                    case Opcode.read1:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            X[1][0] = ((BinaryReader)ExObjects[BitConverter.ToUInt32(X[2], 0)]).ReadByte();
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    case Opcode.read2:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BitConverter.GetBytes(((BinaryReader)ExObjects[BitConverter.ToUInt32(X[2], 0)]).ReadInt16()).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Values are read little-endian as BinaryReader defines them, and copied into
                    // X[1] with BitConverter.
                    case Opcode.read4:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BitConverter.GetBytes(((BinaryReader)ExObjects[BitConverter.ToUInt32(X[2], 0)]).ReadInt32()).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    case Opcode.read8:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BitConverter.GetBytes(((BinaryReader)ExObjects[BitConverter.ToUInt32(X[2], 0)]).ReadDouble()).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Reads up to X[3] bytes into a new heap block and puts its handle in X[1]. HP
                    // is not changed.
                    case Opcode.readarray:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            // Near the end of the stream ReadBytes returns fewer bytes without
                            // throwing, so the new block's length, read with size after making it
                            // current, gives the count actually read.
                            byte[] buf = ((BinaryReader)ExObjects[BitConverter.ToUInt32(X[2], 0)]).ReadBytes(BitConverter.ToInt32(X[3], 0));
                            for( uint i = 1; i <= uint.MaxValue; i++ ) if( !Heap.ContainsKey(i) )
                            {
                                Heap.Add(i, buf);
                                BitConverter.GetBytes(i).CopyTo(X[1], 0);
                                break;
                            }
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Write operands: writer handle in X[1], value in X[2]. Suffixes pick byte,
                    // 16-bit, 32-bit or double, written little-endian by BinaryWriter.
                    case Opcode.write1:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            ((BinaryWriter)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Write(X[2][0]);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    case Opcode.write2:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            ((BinaryWriter)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Write(BitConverter.ToInt16(X[2], 0));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    case Opcode.write4:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            ((BinaryWriter)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Write(BitConverter.ToInt32(X[2], 0));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    case Opcode.write8:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            ((BinaryWriter)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Write(BitConverter.ToDouble(X[2], 0));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Writes the whole heap block with handle X[2] as raw bytes, with no length
                    // prefix.
                    case Opcode.writearray:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            byte[] buf = Heap[BitConverter.ToUInt32(X[2], 0)];
                            ((BinaryWriter)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Write(buf);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    case Opcode.key:
                    {
                        // X[1][0] is taken as a DirectInput key code. The answer is 0xFF only
                        // while that key is down and the window was in the foreground at the last
                        // doe.
                        X[0][0] = TheKeyboardState == null ? (byte)0x00 : TheKeyboardState[(Microsoft.DirectX.DirectInput.Key)X[1][0]] ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    // Button state as of the last doe. It reads false whenever the cursor was
                    // outside the 1024×768 client area or the window was inactive.
                    case Opcode.left:
                    {
                        X[0][0] = MouseLeft ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    case Opcode.right:
                    {
                        X[0][0] = MouseRight ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    case Opcode.middle:
                    {
                        X[0][0] = MouseMiddle ? (byte)0xFF : (byte)0x00;
                        break;
                    }
                    // Wheel movement reported at the last doe, or 0 when the window was inactive
                    // or the cursor was outside the client area.
                    case Opcode.mousedz:
                    {
                        BitConverter.GetBytes(MouseDZ).CopyTo(X[0], 0);
                        break;
                    }
                    // Cursor position in client pixels as of the last doe. It may be negative or
                    // beyond 1024×768 when the cursor is outside the window.
                    case Opcode.mousex:
                    {
                        BitConverter.GetBytes(MouseX).CopyTo(X[0], 0);
                        break;
                    }
                    case Opcode.mousey:
                    {
                        BitConverter.GetBytes(MouseY).CopyTo(X[0], 0);
                        break;
                    }
                    // Fills the whole back surface with pixel value 0.
                    case Opcode.clear:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            // The try turns DirectDraw errors, such as a lost surface, into
                            // X[0][0] = 0x00 instead of ending the run.
                            BackSurf.ColorFill(0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Copies the back surface to the window's client area on screen. With Wait the
                    // call blocks until the blit can be queued.
                    case Opcode.present:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            // The client rectangle is 1024×768 after the sizing in this handler,
                            // so the copy is not scaled.
                            FrontSurf.Draw(this.RectangleToScreen(this.ClientRectangle), BackSurf, DrawFlags.Wait);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Loads the image file named by the heap string in X[2] into a new off-screen
                    // surface and stores its handle in X[1].
                    case Opcode.newsurf:
                    {
                        byte[] buf = Heap[BitConverter.ToUInt32(X[2], 0)];
                        StringBuilder sb = new StringBuilder(buf.Length / 2);
                        for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                        X[0][0] = 0xFF;
                        Surface surf;
                        try
                        {
                            desc = new Microsoft.DirectX.DirectDraw.SurfaceDescription();
                            desc.SurfaceCaps.OffScreenPlain = true;
                            // A nonzero X[3][0] asks for the surface in video memory. Zero leaves
                            // the placement to DirectDraw.
                            desc.SurfaceCaps.VideoMemory = X[3][0] != 0x00;
                            // The stream is closed in finally whether or not the surface loads, so
                            // the file is not left open on failure.
                            FileStream fs = new FileStream(MapPath(sb.ToString()), FileMode.Open, FileAccess.Read, FileShare.None);
                            try
                            {
                                surf = new Surface(fs, desc, DevDraw);
                            }
                            finally
                            {
                                fs.Close();
                            }
                            // A source colour key of pixel value 0 makes pixels of that value
                            // transparent when blt is called with keying on.
                            ColorKey key = new ColorKey();
                            key.ColorSpaceHighValue = 0;
                            key.ColorSpaceLowValue = 0;
                            surf.SetColorKey(Microsoft.DirectX.DirectDraw.ColorKeyFlags.SourceDraw, key);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                            break;
                        }
                        for( uint i = 1; i <= uint.MaxValue; i++ ) if( !ExObjects.ContainsKey(i) )
                        {
                            ExObjects.Add(i, surf);
                            BitConverter.GetBytes(i).CopyTo(X[1], 0);
                            break;
                        }
                        break;
                    }
                    // Writes the width in pixels of the surface with handle X[2] to X[1]. surfdy
                    // does the same for height.
                    case Opcode.surfdx:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BitConverter.GetBytes(((Surface)ExObjects[BitConverter.ToUInt32(X[2], 0)]).SurfaceDescription.Width).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    case Opcode.surfdy:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BitConverter.GetBytes(((Surface)ExObjects[BitConverter.ToUInt32(X[2], 0)]).SurfaceDescription.Height).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Copies from source surface X[5] onto the back surface. Each Rectangle takes
                    // x, y, width and height: the destination from X[1]–X[4], the source from
                    // X[6]–X[9].
                    case Opcode.blt:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            // A nonzero X[10][0] adds KeySrc, so pixels matching the source
                            // surface's colour key are skipped.
                            BackSurf.Draw(new Rectangle(BitConverter.ToInt32(X[1], 0), BitConverter.ToInt32(X[2], 0), BitConverter.ToInt32(X[3], 0), BitConverter.ToInt32(X[4], 0)), ((Surface)ExObjects[BitConverter.ToUInt32(X[5], 0)]), new Rectangle(BitConverter.ToInt32(X[6], 0), BitConverter.ToInt32(X[7], 0), BitConverter.ToInt32(X[8], 0), BitConverter.ToInt32(X[9], 0)), X[10][0] == 0 ? DrawFlags.Wait : (DrawFlags.KeySrc | DrawFlags.Wait));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Draws a line from (X[1], X[2]) to (X[3], X[4]) in the ARGB colour held as an
                    // int in X[5].
                    case Opcode.drawline:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BackSurf.ForeColor = Color.FromArgb(BitConverter.ToInt32(X[5], 0));
                            BackSurf.DrawLine(BitConverter.ToInt32(X[1], 0), BitConverter.ToInt32(X[2], 0), BitConverter.ToInt32(X[3], 0), BitConverter.ToInt32(X[4], 0));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Draws a box with corners X[1]–X[4]. X[5] is the outline colour and X[6] the
                    // fill colour.
                    case Opcode.drawbox:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BackSurf.ForeColor = Color.FromArgb(BitConverter.ToInt32(X[5], 0));
                            BackSurf.FillColor = Color.FromArgb(BitConverter.ToInt32(X[6], 0));
                            // X[7][0] equal to zero selects fill style 0, anything else style 1.
                            BackSurf.FillStyle = X[7][0] == 0 ? (byte)0 : (byte)1;
                            BackSurf.DrawBox(BitConverter.ToInt32(X[1], 0), BitConverter.ToInt32(X[2], 0), BitConverter.ToInt32(X[3], 0), BitConverter.ToInt32(X[4], 0));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Same as drawbox but with six int arguments in X[1]–X[6], and colours and
                    // style shifted to X[7], X[8] and X[9].
                    case Opcode.drawrbox:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BackSurf.ForeColor = Color.FromArgb(BitConverter.ToInt32(X[7], 0));
                            BackSurf.FillColor = Color.FromArgb(BitConverter.ToInt32(X[8], 0));
                            BackSurf.FillStyle = X[9][0] == 0 ? (byte)0 : (byte)1;
                            BackSurf.DrawRoundedBox(BitConverter.ToInt32(X[1], 0), BitConverter.ToInt32(X[2], 0), BitConverter.ToInt32(X[3], 0), BitConverter.ToInt32(X[4], 0), BitConverter.ToInt32(X[5], 0), BitConverter.ToInt32(X[6], 0));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Draws an ellipse bounded by X[1]–X[4], with colours and fill style in the
                    // same registers as drawbox.
                    case Opcode.drawellipse:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            BackSurf.ForeColor = Color.FromArgb(BitConverter.ToInt32(X[5], 0));
                            BackSurf.FillColor = Color.FromArgb(BitConverter.ToInt32(X[6], 0));
                            BackSurf.FillStyle = X[7][0] == 0 ? (byte)0 : (byte)1;
                            BackSurf.DrawEllipse(BitConverter.ToInt32(X[1], 0), BitConverter.ToInt32(X[2], 0), BitConverter.ToInt32(X[3], 0), BitConverter.ToInt32(X[4], 0));
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Draws the heap string with handle X[1] on the back surface using GDI+
                    // through the surface's device context.
                    case Opcode.drawtext:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            // The string lookup sits inside the try, so an unknown handle here
                            // clears the flag instead of throwing.
                            byte[] buf = Heap[BitConverter.ToUInt32(X[1], 0)];
                            StringBuilder sb = new StringBuilder(buf.Length / 2);
                            for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                            // The DC is released even on a failed draw, so the surface does not
                            // stay locked to GDI.
                            IntPtr hdc = BackSurf.GetDc();
                            try
                            {
                                // Font size is the double in X[2] narrowed to float. The int
                                // colour in X[3] has its alpha forced to 255, so the text is
                                // opaque. X[4]–X[7] give the layout rectangle, inside which the
                                // text wraps.
                                using( Graphics g = Graphics.FromHdc(hdc) )
                                using( Font font = new Font("", (float)BitConverter.ToDouble(X[2], 0)) )
                                using( SolidBrush brush = new SolidBrush(Color.FromArgb(255, Color.FromArgb(BitConverter.ToInt32(X[3], 0)))) )
                                {
                                    g.DrawString(sb.ToString(), font, brush, new RectangleF(BitConverter.ToInt32(X[4], 0), BitConverter.ToInt32(X[5], 0), BitConverter.ToInt32(X[6], 0), BitConverter.ToInt32(X[7], 0)));
                                }
                            }
                            finally
                            {
                                BackSurf.ReleaseDc(hdc);
                            }
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Loads a sound file named by the heap string in X[2] into a DirectSound
                    // buffer and stores its handle in X[1].
                    case Opcode.newsndbuf:
                    {
                        byte[] buf = Heap[BitConverter.ToUInt32(X[2], 0)];
                        StringBuilder sb = new StringBuilder(buf.Length / 2);
                        for( int i = 0; i < buf.Length; i += 2 ) sb.Append(BitConverter.ToChar(buf, i));
                        X[0][0] = 0xFF;
                        SecondaryBuffer sndbuf;
                        try
                        {
                            sndbuf = new SecondaryBuffer(MapPath(sb.ToString()), DevSound);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                            break;
                        }
                        for( uint i = 1; i <= uint.MaxValue; i++ ) if( !ExObjects.ContainsKey(i) )
                        {
                            ExObjects.Add(i, sndbuf);
                            BitConverter.GetBytes(i).CopyTo(X[1], 0);
                            break;
                        }
                        break;
                    }
                    case Opcode.getvolume:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            // DirectSound volume is in hundredths of a decibel, from 0 (full) down
                            // to negative attenuation.
                            BitConverter.GetBytes(((SecondaryBuffer)ExObjects[BitConverter.ToUInt32(X[2], 0)]).Volume).CopyTo(X[1], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Sets the volume of buffer X[1] to the int in X[2]. Values outside
                    // DirectSound's range throw and clear the flag.
                    case Opcode.setvolume:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            ((SecondaryBuffer)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Volume = BitConverter.ToInt32(X[2], 0);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    // Plays buffer X[1] from its current position. A nonzero X[2][0] makes it loop
                    // until stop.
                    case Opcode.play:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            ((SecondaryBuffer)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Play(0, X[2][0] == 0 ? BufferPlayFlags.Default : BufferPlayFlags.Looping);
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                    case Opcode.stop:
                    {
                        X[0][0] = 0xFF;
                        try
                        {
                            ((SecondaryBuffer)ExObjects[BitConverter.ToUInt32(X[1], 0)]).Stop();
                        }
                        catch( Exception )
                        {
                            X[0][0] = 0x00;
                        }
                        break;
                    }
                }
            }
            // Setting Exit first lets the close that Application.Exit starts get past
            // Form1_FormClosing.
            Exit = true;
            Application.Exit();
        }
        /// <summary>
        /// One-byte opcodes as they appear in Code. Each instruction is this byte followed by the
        /// operand bytes its case in Form1_Shown reads. Values 0x31–0x33 name no opcode, so they
        /// fall into the same no-op path as any byte without a case.
        /// </summary>
        enum Opcode : int
        {
            /// <summary>
            /// nop has no case in the dispatch and so does nothing. end stops the loop.
            /// </summary>
            nop = 0,
            end = 1,
            /// <summary>
            /// mov1, mov2, mov4 and mov8 share mov and differ only in the byte count n.
            /// </summary>
            mov1 = 0x02,
            mov2 = 0x03,
            mov4 = 0x04,
            mov8 = 0x05,
            z2r = 0x06,
            r2z = 0x07,
            z2char = 0x08,
            char2z = 0x09,
            add4 = 0x0A,
            add8 = 0x0B,
            sub4 = 0x0C,
            sub8 = 0x0D,
            mul4 = 0x0E,
            mul8 = 0x0F,
            div4 = 0x10,
            div8 = 0x11,
            mod = 0x12,
            and1 = 0x13,
            and4 = 0x14,
            or1 = 0x15,
            or4 = 0x16,
            xor1 = 0x17,
            xor4 = 0x18,
            not1 = 0x19,
            not4 = 0x1A,
            shl = 0x1B,
            shr = 0x1C,
            eq1 = 0x1D,
            eq2 = 0x1E,
            eq4 = 0x1F,
            eq8 = 0x20,
            lt4 = 0x21,
            lt8 = 0x22,
            gt4 = 0x23,
            gt8 = 0x24,
            jmp = 0x25,
            jmpc = 0x26,
            push1 = 0x27,
            push2 = 0x28,
            push4 = 0x29,
            push8 = 0x2A,
            pop1 = 0x2B,
            pop2 = 0x2C,
            pop4 = 0x2D,
            pop8 = 0x2E,
            call = 0x2F,
            ret = 0x30,
            pow = 0x34,
            log = 0x35,
            sin = 0x36,
            cos = 0x37,
            tan = 0x38,
            asin = 0x39,
            acos = 0x3A,
            atan = 0x3B,
            rnd = 0x3C,
            rndi = 0x3D,
            tick = 0x3E,
            ticksh = 0x3F,
            new_ = 0x40,
            del = 0x41,
            size = 0x42,
            doe = 0x43,
            debug = 0x44,
            exdel = 0x45,
            z2str = 0x46,
            z2strb = 0x47,
            z2strh = 0x48,
            r2str = 0x49,
            str2z = 0x4A,
            strb2z = 0x4B,
            strh2z = 0x4C,
            str2r = 0x4D,
            arrcpy = 0x4E,
            arrcmp = 0x4F,
            newreader = 0x50,
            newwriter = 0x51,
            closereader = 0x52,
            closewriter = 0x53,
            readerlen = 0x54,
            read1 = 0x55,
            read2 = 0x56,
            read4 = 0x57,
            read8 = 0x58,
            readarray = 0x59,
            write1 = 0x5A,
            write2 = 0x5B,
            write4 = 0x5C,
            write8 = 0x5D,
            writearray = 0x5E,
            key = 0x5F,
            left = 0x60,
            right = 0x61,
            middle = 0x62,
            mousedz = 0x63,
            mousex = 0x64,
            mousey = 0x65,
            clear = 0x66,
            present = 0x67,
            newsurf = 0x68,
            surfdx = 0x69,
            surfdy = 0x6A,
            blt = 0x6B,
            drawline = 0x6C,
            drawbox = 0x6D,
            drawrbox = 0x6E,
            drawellipse = 0x6F,
            drawtext = 0x70,
            newsndbuf = 0x71,
            getvolume = 0x72,
            setvolume = 0x73,
            play = 0x74,
            stop = 0x75
        }
        /// <summary>
        /// Operand kinds for mov, one byte each, followed by: Immediate, n literal bytes; X, a
        /// register index byte; HP, nothing; Data and Stack, a 4-byte offset; Heap, a register
        /// index byte whose register holds a byte offset into the current block.
        /// </summary>
        enum Addressing : int
        {
            Immediate = 0x00,
            X = 0x01,
            HP = 0x02,
            Data = 0x03,
            Stack = 0x04,
            Heap = 0x05
        }
        /// <summary>
        /// Decodes a destination operand and then a source operand and copies n bytes between them.
        /// For example, the bytes 0x04, 0x01, 0x03, 0x00, a, b, c, d put the four literal bytes
        /// into register 3 and advance IP by 8. A mode byte outside 0–5 matches no case, so nothing
        /// is copied and no more bytes are read.
        /// </summary>
        void mov(byte n)
        {
            // A destination of Immediate throws, because a literal in the code stream is never
            // written.
            Addressing addr1 = (Addressing)Code[IP++];
            switch( addr1 )
            {
                case Addressing.Immediate:
                {
                    throw new Exception();
                }
                // Destination is a register: the low n bytes of X[i] are replaced and the rest are
                // kept.
                case Addressing.X:
                {
                    byte i = Code[IP++];
                    Addressing addr2 = (Addressing)Code[IP++];
                    switch( addr2 )
                    {
                        case Addressing.Immediate:
                        {
                            // The literal bytes follow the mode byte directly in Code, and IP
                            // steps past all n of them.
                            byte[] b = new byte[n];
                            Array.Copy(Code, IP, b, 0, n);
                            IP += n;
                            Array.Copy(b, 0, X[i], 0, n);
                            break;
                        }
                        case Addressing.X:
                        {
                            byte i2 = Code[IP++];
                            Array.Copy(X[i2], 0, X[i], 0, n);
                            break;
                        }
                        // HP is 4 bytes wide, so any size but mov4 throws for both HP source and
                        // HP destination.
                        case Addressing.HP:
                        {
                            if( n != 4 ) throw new Exception();
                            byte[] b = BitConverter.GetBytes(HP);
                            Array.Copy(b, 0, X[i], 0, 4);
                            break;
                        }
                        // The Data offset is a 4-byte value from the code stream, so the address
                        // is fixed when the program is written.
                        case Addressing.Data:
                        {
                            uint iBuf = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            Array.Copy(Data, iBuf, X[i], 0, n);
                            break;
                        }
                        case Addressing.Stack:
                        {
                            uint iBuf = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            // Stack offsets count down from SP: offset 0 is the top byte, so for a
                            // 4-byte value just pushed, offset 3 addresses its first byte.
                            Array.Copy(Stack, SP - iBuf, X[i], 0, n);
                            break;
                        }
                        // Heap access always targets block HP, at the byte offset found in bytes
                        // 0–3 of the named register. Heap[HP] throws KeyNotFoundException when HP
                        // names no block.
                        case Addressing.Heap:
                        {
                            byte iBuf = Code[IP++];
                            Array.Copy(Heap[HP], BitConverter.ToUInt32(X[iBuf], 0), X[i], 0, n);
                            break;
                        }
                    }
                    break;
                }
                // Destination is HP itself, which changes which block later Heap operands, size
                // and del act on.
                case Addressing.HP:
                {
                    if( n != 4 ) throw new Exception();
                    Addressing addr2 = (Addressing)Code[IP++];
                    switch( addr2 )
                    {
                        // No literal form exists for HP. A handle has to come from a register,
                        // memory or a heap block.
                        case Addressing.Immediate:
                        {
                            throw new Exception();
                        }
                        case Addressing.X:
                        {
                            byte i = Code[IP++];
                            HP = BitConverter.ToUInt32(X[i], 0);
                            break;
                        }
                        // HP to HP is a no-op that consumes no extra bytes.
                        case Addressing.HP:
                        {
                            break;
                        }
                        case Addressing.Data:
                        {
                            uint iBuf = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            HP = BitConverter.ToUInt32(Data, (int)iBuf);
                            break;
                        }
                        case Addressing.Stack:
                        {
                            uint iBuf = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            HP = BitConverter.ToUInt32(Stack, (int)(SP - iBuf));
                            break;
                        }
                        case Addressing.Heap:
                        {
                            byte i = Code[IP++];
                            // Reads the new HP from the current block before HP is reassigned, so
                            // a block can hold the handle of the next one in a chain.
                            HP = BitConverter.ToUInt32(Heap[HP], (int)BitConverter.ToUInt32(X[i], 0));
                            break;
                        }
                    }
                    break;
                }
                // Destination in Data at a 4-byte offset read before the source mode byte.
                case Addressing.Data:
                {
                    uint iBuf = BitConverter.ToUInt32(Code, (int)IP);
                    IP += 4;
                    Addressing addr2 = (Addressing)Code[IP++];
                    switch( addr2 )
                    {
                        case Addressing.Immediate:
                        {
                            byte[] b = new byte[n];
                            Array.Copy(Code, IP, b, 0, n);
                            IP += n;
                            Array.Copy(b, 0, Data, iBuf, n);
                            break;
                        }
                        case Addressing.X:
                        {
                            byte i = Code[IP++];
                            Array.Copy(X[i], 0, Data, iBuf, n);
                            break;
                        }
                        case Addressing.HP:
                        {
                            if( n != 4 ) throw new Exception();
                            byte[] b = BitConverter.GetBytes(HP);
                            Array.Copy(b, 0, Data, iBuf, 4);
                            break;
                        }
                        case Addressing.Data:
                        {
                            uint i2 = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            Array.Copy(Data, i2, Data, iBuf, n);
                            break;
                        }
                        case Addressing.Stack:
                        {
                            uint i2 = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            Array.Copy(Stack, SP - i2, Data, iBuf, n);
                            break;
                        }
                        case Addressing.Heap:
                        {
                            byte i = Code[IP++];
                            Array.Copy(Heap[HP], BitConverter.ToUInt32(X[i], 0), Data, iBuf, n);
                            break;
                        }
                    }
                    break;
                }
                // Destination on the stack at SP minus a 4-byte offset. SP itself does not move,
                // unlike push and pop.
                case Addressing.Stack:
                {
                    uint iBuf = BitConverter.ToUInt32(Code, (int)IP);
                    IP += 4;
                    Addressing addr2 = (Addressing)Code[IP++];
                    switch( addr2 )
                    {
                        case Addressing.Immediate:
                        {
                            byte[] b = new byte[n];
                            Array.Copy(Code, IP, b, 0, n);
                            IP += n;
                            Array.Copy(b, 0, Stack, SP - iBuf, n);
                            break;
                        }
                        case Addressing.X:
                        {
                            byte i = Code[IP++];
                            Array.Copy(X[i], 0, Stack, SP - iBuf, n);
                            break;
                        }
                        case Addressing.HP:
                        {
                            if( n != 4 ) throw new Exception();
                            byte[] b = BitConverter.GetBytes(HP);
                            Array.Copy(b, 0, Stack, SP - iBuf, 4);
                            break;
                        }
                        case Addressing.Data:
                        {
                            uint i2 = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            Array.Copy(Data, i2, Stack, SP - iBuf, n);
                            break;
                        }
                        case Addressing.Stack:
                        {
                            uint i2 = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            Array.Copy(Stack, SP - i2, Stack, SP - iBuf, n);
                            break;
                        }
                        case Addressing.Heap:
                        {
                            byte i = Code[IP++];
                            Array.Copy(Heap[HP], BitConverter.ToUInt32(X[i], 0), Stack, SP - iBuf, n);
                            break;
                        }
                    }
                    break;
                }
                // Destination in the current heap block. The byte after the mode names the
                // register holding the byte offset.
                case Addressing.Heap:
                {
                    byte iBuf = Code[IP++];
                    Addressing addr2 = (Addressing)Code[IP++];
                    switch( addr2 )
                    {
                        case Addressing.Immediate:
                        {
                            byte[] b = new byte[n];
                            Array.Copy(Code, IP, b, 0, n);
                            IP += n;
                            // The destination offset is read from X[iBuf] at copy time, after any
                            // source operand bytes have been consumed.
                            Array.Copy(b, 0, Heap[HP], BitConverter.ToUInt32(X[iBuf], 0), n);
                            break;
                        }
                        case Addressing.X:
                        {
                            byte i = Code[IP++];
                            Array.Copy(X[i], 0, Heap[HP], BitConverter.ToUInt32(X[iBuf], 0), n);
                            break;
                        }
                        case Addressing.HP:
                        {
                            if( n != 4 ) throw new Exception();
                            byte[] b = BitConverter.GetBytes(HP);
                            Array.Copy(b, 0, Heap[HP], BitConverter.ToUInt32(X[iBuf], 0), 4);
                            break;
                        }
                        case Addressing.Data:
                        {
                            uint i = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            Array.Copy(Data, i, Heap[HP], BitConverter.ToUInt32(X[iBuf], 0), n);
                            break;
                        }
                        case Addressing.Stack:
                        {
                            uint i = BitConverter.ToUInt32(Code, (int)IP);
                            IP += 4;
                            Array.Copy(Stack, SP - i, Heap[HP], BitConverter.ToUInt32(X[iBuf], 0), n);
                            break;
                        }
                        case Addressing.Heap:
                        {
                            byte i = Code[IP++];
                            Array.Copy(Heap[HP], BitConverter.ToUInt32(X[i], 0), Heap[HP], BitConverter.ToUInt32(X[iBuf], 0), n);
                            break;
                        }
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Turns a program-supplied relative path into a full path under the program's folder. A
        /// result outside that folder throws UnauthorizedAccessException, which the file, surface
        /// and sound opcodes catch and report as failure.
        /// </summary>
        string MapPath(string x)
        {
            string basePath = Path.GetFullPath(SimFileParentPath);
            // GetFullPath folds ".." and "." parts, so a name such as "..\x" that climbs above the
            // base is caught by the prefix test.
            string full = Path.GetFullPath(basePath + Path.DirectorySeparatorChar + x);
            // The prefix ends with a separator so that a sibling folder whose name starts with the
            // base folder's name does not pass the test: base "D:\a\sim" accepts "D:\a\sim\x" but
            // rejects "D:\a\simx\y".
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // The comparison ignores case, matching Windows path rules.
            if( !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ) throw new UnauthorizedAccessException();
            return full;
        }
        /// <summary>
        /// Pumps pending window messages and then refreshes every input field the key and mouse
        /// opcodes read. Between calls those fields keep their last values.
        /// </summary>
        void MyDoEvents()
        {
            // Lets the form repaint and handle close requests while the interpreter loop keeps the
            // UI thread busy.
            Application.DoEvents();
            // The devices run in background mode, so foreground is checked here and keyboard state
            // is dropped whenever another window is active.
            bool focus = GetForegroundWindow() == this.Handle;
            TheKeyboardState = focus ? DevKeyboard.GetCurrentKeyboardState() : null;
            // DirectInput reports relative movement since the last read, not an absolute position.
            MouseState ms = DevMouse.CurrentMouseState;
            MouseScrX += ms.X;
            MouseScrY += ms.Y;
            // Clamps the summed position to the primary screen, so 1024 + 50 on a 1024-wide screen
            // becomes 1023.
            if( MouseScrX < 0 ) MouseScrX = 0;
            if( MouseScrX >= Screen.PrimaryScreen.Bounds.Width ) MouseScrX = Screen.PrimaryScreen.Bounds.Width - 1;
            if( MouseScrY < 0 ) MouseScrY = 0;
            if( MouseScrY >= Screen.PrimaryScreen.Bounds.Height ) MouseScrY = Screen.PrimaryScreen.Bounds.Height - 1;
            // Moves the system cursor to the tracked position so that the visible cursor and the
            // values given to the program agree.
            SetCursorPos(MouseScrX, MouseScrY);
            Point pt2 = this.PointToClient(new Point(MouseScrX, MouseScrY));
            MouseX = pt2.X;
            MouseY = pt2.Y;
            // Buttons and wheel count only when the window is active and the cursor lies in the
            // 1024×768 client area. Elsewhere all of them read as released and the wheel as 0.
            if( focus && MouseX >= 0 && MouseX < 1024 && MouseY >= 0 && MouseY < 768 )
            {
                byte[] buttons = ms.GetMouseButtons();
                MouseLeft = !(buttons[0] == 0);
                MouseRight = !(buttons[1] == 0);
                MouseMiddle = !(buttons[2] == 0);
                // Z is the wheel movement since the last read, in the device's own units.
                MouseDZ = ms.Z;
            }
            else
            {
                MouseLeft = false;
                MouseRight = false;
                MouseMiddle = false;
                MouseDZ = 0;
            }
        }
        /// <summary>
        /// Layout of the Win32 POINT that GetCursorPos fills.
        /// </summary>
        struct POINT
        {
            public int X;
            public int Y;
        }
        /// <summary>
        /// Layout of the Win32 RECT that AdjustWindowRect reads and grows in place.
        /// </summary>
        struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        /// <summary>
        /// Cancels every close, the window's close button included, until the interpreter loop has
        /// ended and set Exit.
        /// </summary>
        private void Form1_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if( !Exit ) e.Cancel = true;
        }
    }
}
