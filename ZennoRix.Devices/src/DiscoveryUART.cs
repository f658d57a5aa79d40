/*
 * Probes one serial port for a device and builds a UARTDevDescr from its answers. Search first
 * sends binary command frames at the higher baud rate. Any reply marks the device as a loader and
 * supplies its type and serial, and a second one-byte command may add the flash version. With no
 * reply, Search falls back to text queries at the lower baud rate and parses a hex id and a
 * version line out of the answers. Each exchange opens the port, writes, sleeps, reads and closes
 * it again, so no two calls share an open port, and the port helpers report failure through a
 * ReadStatus out value instead of throwing.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace ZennoRix.Devices
{
    using Tools;

    public partial class DiscoveryUART
    {
        /// <summary>
        /// Baud rate for the binary command frames sent by SendCommands.
        /// </summary>
        static private int HighBaudRate
        {
            get { return 57600; }
        }

        /// <summary>
        /// Baud rate for the text queries in ReadFlashVersion and ReadDeviceId.
        /// </summary>
        static private int LowBaudRate
        {
            get { return 19200; }
        }

        /// <summary>
        /// Milliseconds to wait for the first reply byte or char; the read helpers give later ones
        /// only 20 ms.
        /// </summary>
        static private int ProbeTimeout
        {
            get { return 1000; }
        }

        /// <summary>
        /// Returns null when the descriptor's Type is the default value, as when dev_type stays 0
        /// because neither path read one, or when the family differs from the requested one. A
        /// default family accepts any device, and an UnsupportedDevice descriptor is returned
        /// whatever family was asked for.
        /// </summary>
        public static UARTDevDescr Search(DevFamily family, string a_port_name)
        {
            FlashVer flash_ver = new FlashVer(0u);
            uint serial = 0;
            byte dev_type = 0;
            bool is_loader = false;
            DeviceIo.ReadStatus err = DeviceIo.ReadStatus.Ok;

            string flash_ver_str;
            byte[] resp1;
            byte[] resp2;
            bool is_id;
            bool is_ver;

            resp1 = SendCommands(ProbeCommands(), a_port_name, out err);
            // A non-empty reply with Ok status is what marks the device as a loader.
            if (resp1.Length > 0 && err == DeviceIo.ReadStatus.Ok)
            {
                is_loader = true;
                // At least four bytes are needed for the 32-bit serial and for index 3.
                if (resp1.Length > 3)
                {
                    dev_type = resp1[3];
                    // The first four reply bytes are read in host byte order, so byte 3 is both
                    // the device type and the top byte of the serial on a little-endian host. For
                    // example, 10 20 30 05 gives type 5 and serial 0x05302010.
                    serial = BitConverter.ToUInt32(resp1, 0);
                }

                // The type byte read above is sent back as a single command, and a reply of at
                // least 12 bytes holds the flash version as a 32-bit value at offset 8.
                Thread.Sleep(100);
                byte[] type_cmd = new byte[1];
                type_cmd[0] = dev_type;
                resp1 = SendCommands(type_cmd, a_port_name, out err);
                if (err == DeviceIo.ReadStatus.Ok && resp1.Length > 11)
                {
                    flash_ver = new FlashVer(BitConverter.ToUInt32(resp1, 8));
                }
            }
            else
            {
                resp2 = ReadDeviceId(a_port_name, out is_id);
                if (is_id == true)
                {
                    // The hex id comes most significant byte first, so its first byte is the type,
                    // and reversing it lets BitConverter read it as one number on a little-endian
                    // host. For example, "05302010" gives bytes 05 30 20 10, type 5 and serial
                    // 0x05302010, the same layout as the binary path.
                    dev_type = resp2[0];
                    Array.Reverse(resp2);
                    serial = BitConverter.ToUInt32(resp2, 0);
                    // The version is only queried once an id was found, and flash_ver stays at
                    // zero when it is not.
                    flash_ver_str = ReadFlashVersion(a_port_name, out is_ver);
                    if (is_ver == true)
                    {
                        flash_ver = new FlashVer(flash_ver_str);
                    }
                }
            }

            UARTDevDescr dev_descr = new UARTDevDescr((DevTypes)dev_type, DevMediaType.UART,
 flash_ver, serial, is_loader, a_port_name);
            if (dev_descr.Type == default(DevTypes))
            {
                return null;
            }
            if (dev_descr.Family == family || family == default(DevFamily) || dev_descr.Type == DevTypes.UnsupportedDevice)
            {
                return dev_descr;
            }
            return null;
        }

        /// <summary>
        /// cmd must be a byte array, because it is cast without a check. Each byte goes out in its
        /// own 8-byte frame with byte 0 set to 1, byte 3 to the command, byte 4 to 8 and the rest
        /// zero, so command 5 sends 01 00 00 05 08 00 00 00. A single reply is read only after
        /// every frame is written, and a failed write closes the port and returns an empty reply
        /// with that write's status.
        /// </summary>
        static private byte[] SendCommands(object cmd, string port_name, out DeviceIo.ReadStatus result)
        {
            byte[] reply = new byte[0];
            SerialPort serialPort = OpenPort(port_name, HighBaudRate, out result);
            // If the port could not be opened, an empty reply comes back with PortBusy.
            if (result == DeviceIo.ReadStatus.PortBusy)
            {
                return reply;
            }

            byte[] cmds = (byte[])cmd;
            int num = 0;
            while (num < cmds.Length)
            {
                // Command byte 12 gets a 150 ms pause before it, instead of the usual 30 ms.
                if (cmds[num] == 12)
                {
                    Thread.Sleep(150);
                }
                else
                {
                    Thread.Sleep(30);
                }

                byte[] frame = new byte[8];
                frame[0] = 1;
                frame[3] = cmds[num];
                frame[4] = 8;
                WriteBytes(serialPort, frame, out result);
                if (result != DeviceIo.ReadStatus.Ok)
                {
                    DisposePort(serialPort);
                    return reply;
                }
                num++;
            }

            // Gives the device time to answer before ReadBytes starts waiting.
            Thread.Sleep(150);
            reply = ReadBytes(serialPort, ProbeTimeout, out result);
            DisposePort(serialPort);
            return reply;
        }

        /// <summary>
        /// Finds a first marker in the reply, then a second marker searched from 8 characters past
        /// the first. It returns the text from just after the second marker up to the next CR or
        /// LF. If the query fails, either marker is missing or no line end follows, found stays
        /// false and "" is returned.
        /// </summary>
        static private string ReadFlashVersion(string port_name, out bool found)
        {
            found = false;
            string version = "";
            DeviceIo.ReadStatus result = DeviceIo.ReadStatus.Ok;
            string text = Query(port_name, LowBaudRate, ProbeTimeout, LookupString(614), out result);
            if (text.Length > 0 && result == DeviceIo.ReadStatus.Ok)
            {
                int start = text.IndexOf(LookupString(628));
                if (start != -1)
                {
                    int num = text.IndexOf(LookupString(648), start + 8);
                    // With no CR or LF after num + 1, GetLineEnd returns -1 minus its start, so
                    // end becomes -1 and the check below rejects it.
                    int end = num + 1 + GetLineEnd(text, num + 1);
                    if (num != -1 && end != -1)
                    {
                        version = text.Substring(num + 1, end - (num + 1));
                        found = true;
                    }
                }
            }

            return version;
        }

        static private byte[] ReadDeviceId(string port_name, out bool found)
        {
            found = false;
            byte[] id = new byte[0];
            DeviceIo.ReadStatus result = DeviceIo.ReadStatus.Ok;
            // This first query's reply is ignored, and only the second one is parsed.
            Query(port_name, LowBaudRate, ProbeTimeout, LookupString(654), out result);
            string text = Query(port_name, LowBaudRate, ProbeTimeout, LookupString(662), out result);
            if (result == DeviceIo.ReadStatus.Ok && text != "")
            {
                int num = text.IndexOf(LookupString(0));
                if (num != -1 && text.Length >= num + 10)
                {
                    // The eight characters starting two past the marker's index are read as hex,
                    // so the reply needs ten characters from the marker on. A non-hex character
                    // makes Convert.ToByte throw, and nothing here catches it.
                    byte[] array = HexStringToBytes(text.Substring(num + 2, 8));
                    // Eight hex digits give exactly four bytes, which the 32-bit serial needs.
                    if (array.Length == 4)
                    {
                        id = array;
                        found = true;
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// The port object is returned even when Open throws, and any exception at all is reported
        /// as PortBusy. The ReadTimeout set here is replaced by the read helpers.
        /// </summary>
        static private SerialPort OpenPort(string port_name, int baud_rate, out DeviceIo.ReadStatus result)
        {
            result = DeviceIo.ReadStatus.Ok;
            SerialPort serialPort = new SerialPort(port_name, baud_rate, Parity.None, 8, StopBits.One);
            serialPort.Handshake = Handshake.None;
            serialPort.ReadTimeout = 500;
            try
            {
                serialPort.Open();
            }
            catch
            {
                result = DeviceIo.ReadStatus.PortBusy;
            }

            return serialPort;
        }

        /// <summary>
        /// Waits up to timeout for the first byte, then makes one more Read with a 20 ms timeout.
        /// The reply is therefore the first byte plus whatever that single Read returns, at most
        /// 1024 bytes. A timeout ends the read with Ok status and the bytes read so far, which is
        /// empty if even the first byte never came. Any other exception gives Connection but still
        /// returns those bytes.
        /// </summary>
        static private byte[] ReadBytes(SerialPort port, int timeout, out DeviceIo.ReadStatus result)
        {
            if (port == null)
            {
                result = DeviceIo.ReadStatus.Connection;
                return new byte[0];
            }

            result = DeviceIo.ReadStatus.Ok;
            byte[] array = new byte[1024];
            int num = 0;
            try
            {
                port.ReadTimeout = timeout;
                array[num] = (byte)port.ReadByte();
                num++;
                port.ReadTimeout = 20;
                num += port.Read(array, num, array.Length - num);
            }
            catch (TimeoutException)
            {
            }
            catch
            {
                result = DeviceIo.ReadStatus.Connection;
            }

            byte[] array2 = new byte[num];
            Array.Copy(array, array2, num);
            return array2;
        }

        /// <summary>
        /// Same pattern as ReadBytes, for characters decoded by the port.
        /// </summary>
        static private char[] ReadChars(SerialPort port, int timeout, out DeviceIo.ReadStatus result)
        {
            if (port == null)
            {
                result = DeviceIo.ReadStatus.Connection;
                return new char[0];
            }

            result = DeviceIo.ReadStatus.Ok;
            char[] array = new char[1024];
            int num = 0;
            try
            {
                port.ReadTimeout = timeout;
                array[num] = (char)port.ReadChar();
                num++;
                port.ReadTimeout = 20;
                num += port.Read(array, num, array.Length - num);
            }
            catch (TimeoutException)
            {
            }
            catch
            {
                result = DeviceIo.ReadStatus.Connection;
            }

            char[] array2 = new char[num];
            Array.Copy(array, array2, num);
            return array2;
        }

        /// <summary>
        /// Both a null port and any exception from Write are reported as Connection.
        /// </summary>
        static private void WriteBytes(SerialPort port, byte[] cmd, out DeviceIo.ReadStatus result)
        {
            if (port == null)
            {
                result = DeviceIo.ReadStatus.Connection;
                return;
            }

            result = DeviceIo.ReadStatus.Ok;
            try
            {
                port.Write(cmd, 0, cmd.Length);
            }
            catch
            {
                result = DeviceIo.ReadStatus.Connection;
            }
        }

        static private void WriteText(SerialPort port, string cmd, out DeviceIo.ReadStatus result)
        {
            if (port == null)
            {
                result = DeviceIo.ReadStatus.Connection;
                return;
            }

            result = DeviceIo.ReadStatus.Ok;
            try
            {
                port.Write(cmd);
            }
            catch
            {
                result = DeviceIo.ReadStatus.Connection;
            }
        }

        /// <summary>
        /// Close is called whether or not the port was actually opened.
        /// </summary>
        static private void DisposePort(SerialPort port)
        {
            if (port != null)
            {
                port.Close();
            }
        }

        /// <summary>
        /// Opens, writes, waits 200 ms, reads and closes on every call. The result is "" when the
        /// port could not be opened or the write failed, and result then holds that status.
        /// </summary>
        static private string Query(string port_name, int baud_rate, int timeout, string cmd, out DeviceIo.ReadStatus result)
        {
            result = DeviceIo.ReadStatus.Ok;
            char[] array = new char[0];
            SerialPort serialPort = OpenPort(port_name, baud_rate, out result);
            if (result == DeviceIo.ReadStatus.Ok)
            {
                WriteText(serialPort, cmd, out result);
                Thread.Sleep(200);
                if (result == DeviceIo.ReadStatus.Ok)
                {
                    array = ReadChars(serialPort, timeout, out result);
                }
            }
            DisposePort(serialPort);

            string text = "";
            int num = 0;
            while (num < array.Length)
            {
                text += array[num];
                num++;
            }

            return text;
        }

        /// <summary>
        /// Each byte comes from two hex digits, the first one high, so "0A1B" gives 0x0A and 0x1B.
        /// An odd length makes the last Substring throw.
        /// </summary>
        static private byte[] HexStringToBytes(string text)
        {
            int num = text.Length;
            byte[] array = new byte[num / 2];
            for (int i = 0; i < num; i += 2)
            {
                array[i / 2] = Convert.ToByte(text.Substring(i, 2), 16);
            }

            return array;
        }

        static private int GetLineEnd(string text, int start)
        {
            int cr = text.IndexOf('\r', start);
            int lf = text.IndexOf('\n', start);
            int nearest;
            // Example: in "ab\r\n" from start 0, CR at 2 and LF at 3 give 2.
            if (lf != -1 && cr != -1)
            {
                if (lf < cr)
                {
                    nearest = lf;
                }
                else
                {
                    nearest = cr;
                }

                // This returns how far the first CR or LF lies past start, or -1 - start if there
                // is neither, so start plus the result is its index or -1.
                return nearest - start;
            }

            // Only an LF or neither was found here. With neither, lf is -1 and the result is -1 -
            // start.
            if (cr == -1)
            {
                return lf - start;
            }

            nearest = cr;

            return nearest - start;
        }

        /// <summary>
        /// Every query text and reply marker in this file is fetched through this id lookup.
        /// </summary>
        static private string LookupString(int id)
        {
            return (string)StringLookup.StringDecoder.avjm1IabB(id);
        }

    }
}
