/*
 * Test helpers for the pendant and device tests. FtdiDevices makes a unique temporary folder,
 * points an environment variable at it and creates an empty SERIAL.rx file for each device. Tests
 * append bytes to that file to feed a device and read SERIAL.tx to see what was written. Wait
 * polls a condition and finds the repository root. HostBlocks allocates the four zeroed unmanaged
 * blocks handed to the plug-in and reads its outputs at fixed offsets. Parallel runs are off
 * because the environment variable and current directory are shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZennoRix.Tests
{
    /// <summary> A fresh folder of FTDI stand-in devices, one SERIAL.rx file each. </summary>
    class FtdiDevices
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ftdi-" + Guid.NewGuid().ToString("N"));

        public FtdiDevices(params string[] serials)
        {
            Directory.CreateDirectory(Folder);
            // The variable is process-wide, so the most recently built instance decides which
            // folder is used.
            Environment.SetEnvironmentVariable("FTD2XX_STANDIN_DIR", Folder);
            foreach (string serial in serials)
                File.WriteAllBytes(Path.Combine(Folder, serial + ".rx"), new byte[0]);
        }

        public void Send(string serial, params byte[] bytes)
        {
            // Append mode keeps earlier unread packets in order.
            using (var rx = new FileStream(Path.Combine(Folder, serial + ".rx"), FileMode.Append))
                rx.Write(bytes, 0, bytes.Length);
        }

        /// <summary> A pendant state packet in PendState's layout. </summary>
        public void SendState(string serial, int encoder, byte axis, byte pressed = 0, byte held = 0, byte knob = 0)
        {
            // Packet layout: bytes 0-3 hold the encoder count in the machine's byte order, then
            // one byte each for axis, pressed, held and knob.
            byte[] packet = new byte[8];
            BitConverter.GetBytes(encoder).CopyTo(packet, 0);
            packet[4] = axis; packet[5] = pressed; packet[6] = held; packet[7] = knob;
            Send(serial, packet);
        }

        public byte[] Written(string serial)
        {
            string tx = Path.Combine(Folder, serial + ".tx");
            // No .tx file means nothing has been written yet, so this returns an empty array.
            return File.Exists(tx) ? File.ReadAllBytes(tx) : new byte[0];
        }
    }

    static class Wait
    {
        public static void For(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 10 ms for up to 3 s, then asserts once more. A condition that turns true
            // right at the deadline still passes.
            while (!condition() && clock.ElapsedMilliseconds < 3000)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        public static string Repo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until it finds a directory holding stubs. The
            // trailing slash is trimmed so that GetDirectoryName moves up one level instead of
            // only dropping the slash.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }
}

namespace ZennoRix.Tests
{
    /// <summary> The host's four blocks, as the host allocates them, and what the plug-in writes there. </summary>
    unsafe class HostBlocks
    {
        public readonly PLPend.NativeDevice* Device = (PLPend.NativeDevice*)Block(166368);
        public readonly PLPend.NativeStatus* Status = (PLPend.NativeStatus*)Block(1162188);
        public readonly PLPend.NativeConfig* Config = (PLPend.NativeConfig*)Block(16);
        public readonly PLPend.NativeInput* Input = (PLPend.NativeInput*)Block(40);

        static sbyte* Block(int size)
        {
            // AllocHGlobal memory is not zeroed, so a zero array is copied over it before the
            // plug-in sees it.
            IntPtr block = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, block, size);
            return (sbyte*)block;
        }

        public string StatusText
        {
            get
            {
                // The status text is a string record at a fixed offset inside the status block. A
                // null character pointer reads as empty text.
                var text = (ATL.StringData*)((sbyte*)Status + 1161996);
                return text->Chars == null ? "" : new string(text->Chars, 0, text->Length);
            }
        }

        /// <summary>
        /// This reads the low bit of the last byte of the device block, which is 166368 bytes long,
        /// so index 166367.
        /// </summary>
        public int ErrorBit { get { return ((sbyte*)Device)[166367] & 1; } }
        /// <summary>
        /// The 16-byte config block holds two ints in its first 8 bytes (the on flag and the axis)
        /// and the velocity double in bytes 8-15.
        /// </summary>
        public int JogOn { get { return ((int*)Config)[0]; } }
        public int JogAxis { get { return ((int*)Config)[1]; } }
        public double JogVelocity { get { return ((double*)Config)[1]; } }
        /// <summary>
        /// The 40-byte input block holds ten ints. Held buttons are at index 0, a release counter
        /// for each of bits 0-7 sits at indexes 1-8, and the knob is at index 9.
        /// </summary>
        public int Held { get { return ((int*)Input)[0]; } }
        public int Releases(int bit) { return ((int*)Input)[1 + bit]; }
        public int Knob { get { return ((int*)Input)[9]; } }
    }
}
