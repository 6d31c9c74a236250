// Stand-in for Managed DirectX's DirectInput, which does not exist on this host. The keyboard and
// the mouse are read from the X server (libX11): XQueryKeymap for the keys held, XQueryPointer for
// the pointer and its buttons; the wheel is counted from the window's MouseWheel events.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectInput
{
    [Flags]
    public enum CooperativeLevelFlags { NonExclusive = 2, Background = 8 }
    public enum DeviceDataFormat { Keyboard, Mouse }
    /// <summary>
    /// A DirectInput scan code; the main block's codes are the keyboard's set 1 scan codes.
    /// </summary>
    public enum Key : byte
    {
        NumPadEnter = 0x9C,
        RightControl = 0x9D,
        Divide = 0xB5,
        RightAlt = 0xB8,
        Home = 0xC7,
        UpArrow = 0xC8,
        PageUp = 0xC9,
        LeftArrow = 0xCB,
        RightArrow = 0xCD,
        End = 0xCF,
        DownArrow = 0xD0,
        PageDown = 0xD1,
        Insert = 0xD2,
        Delete = 0xD3
    }

    public static class SystemGuid
    {
        public static readonly Guid Keyboard = new Guid("00000001-0000-0000-0000-000000000000");
        public static readonly Guid Mouse = new Guid("00000002-0000-0000-0000-000000000000");
    }

    static class X11
    {
        [DllImport("libX11.so.6")]
        static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")]
        public static extern int XQueryKeymap(IntPtr display, byte[] keys);
        [DllImport("libX11.so.6")]
        public static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")]
        public static extern bool XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);

        static IntPtr display;
        public static IntPtr Display
        {
            get
            {
                if (display == IntPtr.Zero) display = XOpenDisplay(IntPtr.Zero);
                return display;
            }
        }
        public static void QueryPointer(out int x, out int y, out uint mask)
        {
            IntPtr root, child;
            int winX, winY;
            XQueryPointer(Display, XDefaultRootWindow(Display), out root, out child, out x, out y, out winX, out winY, out mask);
        }
    }

    public class KeyboardState
    {
        // X keycodes of the extended keys, whose scan codes are not X keycode - 8.
        static readonly Dictionary<Key, int> Extended = new Dictionary<Key, int>
        {
            { Key.NumPadEnter, 104 }, { Key.RightControl, 105 }, { Key.Divide, 106 }, { Key.RightAlt, 108 },
            { Key.Home, 110 }, { Key.UpArrow, 111 }, { Key.PageUp, 112 }, { Key.LeftArrow, 113 },
            { Key.RightArrow, 114 }, { Key.End, 115 }, { Key.DownArrow, 116 }, { Key.PageDown, 117 },
            { Key.Insert, 118 }, { Key.Delete, 119 }
        };
        readonly byte[] Keys;
        internal KeyboardState(byte[] keys)
        {
            Keys = keys;
        }
        public bool this[Key key]
        {
            get
            {
                int code;
                if (!Extended.TryGetValue(key, out code))
                {
                    if ((byte)key >= 0x80) return false;
                    code = (byte)key + 8;
                }
                return (Keys[code / 8] & (1 << (code % 8))) != 0;
            }
        }
    }

    public struct MouseState
    {
        public int X;
        public int Y;
        public int Z;
        internal byte[] Buttons;
        public byte[] GetMouseButtons()
        {
            return Buttons;
        }
    }

    public class Device
    {
        readonly Guid Kind;
        int LastX, LastY, Wheel;
        public Device(Guid kind)
        {
            Kind = kind;
        }
        public void SetCooperativeLevel(IntPtr window, CooperativeLevelFlags flags)
        {
            Control c = Control.FromHandle(window);
            if (Kind == SystemGuid.Mouse && c != null) c.MouseWheel += (s, e) => Wheel += e.Delta;
        }
        public void SetDataFormat(DeviceDataFormat format)
        {
        }
        public void Acquire()
        {
            uint mask;
            X11.QueryPointer(out LastX, out LastY, out mask);
        }
        public KeyboardState GetCurrentKeyboardState()
        {
            byte[] keys = new byte[32];
            X11.XQueryKeymap(X11.Display, keys);
            return new KeyboardState(keys);
        }
        /// <summary>
        /// The pointer's motion and the wheel's turn since the last read, and the buttons held now
        /// (left, right, middle).
        /// </summary>
        public MouseState CurrentMouseState
        {
            get
            {
                int x, y;
                uint mask;
                X11.QueryPointer(out x, out y, out mask);
                MouseState ms = new MouseState();
                ms.X = x - LastX;
                ms.Y = y - LastY;
                ms.Z = Wheel;
                ms.Buttons = new byte[] { (mask & 0x100) != 0 ? (byte)0x80 : (byte)0, (mask & 0x400) != 0 ? (byte)0x80 : (byte)0, (mask & 0x200) != 0 ? (byte)0x80 : (byte)0 };
                LastX = x;
                LastY = y;
                Wheel = 0;
                return ms;
            }
        }
    }
}
