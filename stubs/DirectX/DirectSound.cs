// Stand-in for Managed DirectX's DirectSound, which does not exist on this host. There is no audio
// device here: a buffer checks that its file is a RIFF/WAVE file, keeps its volume in DirectSound's
// range, and keeps whether it is playing and looping.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel { Normal = 1, Priority = 2 }
    [Flags]
    public enum BufferPlayFlags { Default = 0, Looping = 1 }

    public class Device
    {
        public void SetCooperativeLevel(Control owner, CooperativeLevel level)
        {
        }
    }

    public class Buffer
    {
        int volume;
        public bool Playing { get; private set; }
        public bool Looping { get; private set; }
        /// <summary>
        /// Attenuation in hundredths of a decibel, from 0 down to -10000.
        /// </summary>
        public int Volume
        {
            get { return volume; }
            set
            {
                if (value > 0 || value < -10000) throw new ArgumentOutOfRangeException("value");
                volume = value;
            }
        }
        public void Play(int priority, BufferPlayFlags flags)
        {
            Playing = true;
            Looping = (flags & BufferPlayFlags.Looping) != 0;
        }
        public void Stop()
        {
            Playing = false;
        }
    }

    public class SecondaryBuffer : Buffer
    {
        /// <summary>
        /// A missing file, or one that is not RIFF/WAVE, throws.
        /// </summary>
        public SecondaryBuffer(string fileName, Device device)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(fileName)))
            {
                byte[] header = r.ReadBytes(12);
                if (header.Length < 12 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
                    throw new InvalidDataException(fileName);
            }
        }
    }
}
