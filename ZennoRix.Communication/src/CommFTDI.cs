/*
 * Wraps the FTDI D2XX driver (FTD2XX.dll) as an ICommunicator that opens a device by serial
 * number, writes packets and reads fixed-size replies. open() releases any earlier handle, opens
 * the new device, sets timeouts, latency and USB transfer sizes, then purges the receive queue;
 * send() and read() use that handle until close(). Every driver call runs under one static lock
 * shared by all instances, and a zero handle means closed. Bytes move through two unmanaged
 * buffers allocated in the constructor, one outgoing and one incoming. GetPorts() closes any open
 * device before enumerating serial numbers.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ZennoRix.Communication
{
    public partial class CommFTDI : ICommunicator
    {
        #region .ctor
        /// <summary>
        /// Each buffer is 3000 bytes and is reused for every call, so a packet passed to send and a
        /// size requested from read must both fit within that length.
        /// </summary>
        public CommFTDI()
        {
            m_pPacketArray = Marshal.AllocHGlobal(3000);
            m_pSendPacketArray = Marshal.AllocHGlobal(3000);
        }
        #endregion //.ctor

        #region FTDI interface
        /// <summary>
        /// Driver handles are carried as 32-bit unsigned integers, matching the uint handle field
        /// below, and each import returns the driver status as FT_STATUS.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_OpenEx(IntPtr ppName, uint Flags, ref uint ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetDeviceInfoDetail(uint dwIndex, ref uint lpdwFlags,
            ref uint lpdwType, ref uint lpdwID, ref uint lpdwLocId, IntPtr lpSerialNumber,
            IntPtr lpDescription, ref uint ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetQueueStatus(UInt32 ftHandle, ref UInt32 dwRxBytes);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetTimeouts(uint ftHandle, uint ReadTimeout, uint WriteTimeout);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetLatencyTimer(UInt32 ftHandle, byte ucLatency);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetUSBParameters(uint ftHandle, uint ulInTransferSize, uint ulOutTransferSize);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_CreateDeviceInfoList(ref UInt32 lpdwNumDevs);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Open(uint uiPort, ref uint ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Close(UInt32 ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Read(uint ftHandle, IntPtr lpBuffer, UInt32 dwBytesToRead,
            ref UInt32 lpdwBytesReturned);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Write(UInt32 ftHandle, IntPtr lpBuffer, UInt32 dwBytesToRead,
            ref UInt32 lpdwBytesWritten);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetDataCharacteristics(UInt32 ftHandle, byte uWordLength,
            byte uStopBits, byte uParity);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetFlowControl(UInt32 ftHandle, char usFlowControl,
            byte uXon, byte uXoff);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetModemStatus(uint ftHandle, ref uint lpdwModemStatus);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_Purge(uint ftHandle, uint dwMask);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_GetStatus(UInt32 ftHandle, ref UInt32 lpdwAmountInRxQueue,
            ref UInt32 lpdwAmountInTxQueue, ref UInt32 lpdwEventStatus);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_ResetDevice(UInt32 ftHandle);
        [DllImport("FTD2XX.dll")]
        public static extern FT_STATUS FT_SetDivisor(UInt32 ftHandle, char usDivisor);
        #endregion //FTDI interface

        /// <summary>
        /// Mirrors the driver's status codes by position: FT_OK is 0 and each following member
        /// takes the next integer, so inserting or reordering members would misread every status
        /// the driver returns.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        };

        public class EFTDIException : System.Exception
        {
            private FT_STATUS m_enumFTStatus;

            public EFTDIException()
            {
            }

            public FT_STATUS FTCode { get { return m_enumFTStatus; } }

            /// <summary>
            /// Returns null for any status value outside the declared members, for example a raw
            /// integer cast to FT_STATUS that the enum does not list.
            /// </summary>
            public string FTCodeStr
            {
                get
                {
                    switch (m_enumFTStatus)
                    {
                        case (FT_STATUS.FT_DEVICE_NOT_FOUND):   return "FT_DEVICE_NOT_FOUND";
                        case (FT_STATUS.FT_DEVICE_NOT_OPENED):  return "FT: Device Not Opened";
                        case (FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_ERASE):
                            return "FT: Device Not Opened For Erase"; 
                        case (FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE): 
                            return "FT: Device Not Opened For Write";
                        case (FT_STATUS.FT_EEPROM_ERASE_FAILED): 
                            return "FT: Eeprom Erase Failed";
                        case (FT_STATUS.FT_EEPROM_NOT_PRESENT): 
                            return "FT: Eeprom Not Present";
                        case (FT_STATUS.FT_EEPROM_NOT_PROGRAMMED): 
                            return "FT: Eeprom Not Programmed";
                        case (FT_STATUS.FT_EEPROM_READ_FAILED): 
                            return "FT: Eeprom Read Failed";
                        case (FT_STATUS.FT_EEPROM_WRITE_FAILED): 
                            return "FT: Eeprom Write Failed";
                        case (FT_STATUS.FT_FAILED_TO_WRITE_DEVICE): 
                            return "FT: Failed To Write Device";
                        case (FT_STATUS.FT_INSUFFICIENT_RESOURCES): 
                            return "FT: Insufficient Resources";
                        case (FT_STATUS.FT_INVALID_ARGS):
                            return "FT: Invalid Args";
                        case (FT_STATUS.FT_INVALID_BAUD_RATE): 
                            return "FT: Invalid Baud Rate";
                        case (FT_STATUS.FT_INVALID_HANDLE): 
                            return "FT: Invalid Handle";
                        case (FT_STATUS.FT_INVALID_PARAMETER): 
                            return "FT: Invalid Parameter";
                        case (FT_STATUS.FT_IO_ERROR): 
                            return "FT: IO Error";
                        case (FT_STATUS.FT_OK): 
                            return "FT: Ok";
                        case (FT_STATUS.FT_OTHER_ERROR): 
                            return "FT: Other Error";
                        default: return null;
                    }
                }
            }
        }

        public uint Handle { get { return m_dwHandle; } }
        /// <summary>
        /// Set by open() only when a handle was obtained, and cleared by every close(), including
        /// the one run after a failed open, send or flush.
        /// </summary>
        public bool Connected { get { return m_bConnected; } }

        public bool open(string serial_str)
        {
            try
            {
                lock (locked_object)
                {
                    // A handle from an earlier open is released first, so it is neither lost nor
                    // taken for this call's device.
                    close();
                    // The driver reads the serial as a C string, so a terminator is appended
                    // before ASCII encoding; the unmanaged copy is freed straight after FT_OpenEx,
                    // which needs it only for that call.
                    serial_str = serial_str + '\0';
                    IntPtr pTempPacketArray = Marshal.AllocHGlobal(serial_str.Length + 1);
                    Marshal.Copy(System.Text.Encoding.ASCII.GetBytes(serial_str), 0,
                        pTempPacketArray, serial_str.Length);
                    uint dwHandle = 0;
                    FT_STATUS enumStatus = FT_OpenEx(pTempPacketArray, 1u + 1073741824u, //FT_OPEN_BY_SERIAL_NUMBER
                        ref dwHandle);
                    Marshal.FreeHGlobal(pTempPacketArray);

                    if (enumStatus == FT_STATUS.FT_OK)
                    {
                        m_dwHandle = dwHandle;

                        // Each configuration step that fails throws a CommException, which the
                        // catch below turns into close() plus rethrow, so the handle is released
                        // before the error reaches the caller.
                        if ((enumStatus = FT_SetTimeouts(m_dwHandle, READ_TIMEOUT, WRITE_TIMEOUT)) != FT_STATUS.FT_OK)
                            throw new CommException(String.Format(Messages(0),
                                enumStatus));

                        if ((enumStatus = FT_SetLatencyTimer(m_dwHandle, 2)) != FT_STATUS.FT_OK)
                            throw new CommException(String.Format(Messages(0), enumStatus));

                        if ((enumStatus = FT_SetUSBParameters(m_dwHandle, 0, 0)) != FT_STATUS.FT_OK)
                            throw new CommException(String.Format(Messages(0), enumStatus));

                        // Discards anything already queued from the device so the first read()
                        // sees only bytes arriving after the device was opened.
                        flush();
                    }
                    // Connection state follows the stored handle, which only this call can have set.
                    if (m_dwHandle != 0)
                    {
                        m_bConnected = true;
                        return true;
                    }
                    m_bConnected = false;
                    return false;
                }
            }
            catch (CommException e)
            {
                close();
                throw e;
            }
        }

        public void close()
        {
            lock (locked_object)
            {
                // The handle is cleared only when FT_Close succeeds; if the driver rejects the
                // close, the old value stays and a later close() tries again, while Connected is
                // still reported false.
                if ((m_dwHandle != 0) && ((FT_Close(m_dwHandle)) == FT_STATUS.FT_OK))
                {
                    m_dwHandle = 0;
                }
            }
            m_bConnected = false;
        }

        public void flush()
        {
            FT_STATUS enumStatus;
            if (m_dwHandle == 0)
            {
                throw new CommClosedException();
            }
            // purge receive buffer
            lock (locked_object)
            {
                if ((enumStatus = FT_Purge(m_dwHandle, 0x0001)) != FT_STATUS.FT_OK)
                {
                    // A purge failure closes the device before reporting, so later send or read
                    // calls see a zero handle.
                    close();
                    throw new CommException(String.Format(Messages(44), enumStatus));
                }
            }
        }

        public void send(byte[] a_packet)
        {
            FT_STATUS enumStatus;
            uint dwBytesWritten;
            try
            {
                if (m_dwHandle == 0)
                {
                    throw new CommClosedException();
                }
                // Copies the caller's bytes into the shared unmanaged send buffer; Marshal.Copy
                // throws on a null a_packet, and its length must not exceed the 3000 bytes
                // allocated.
                Marshal.Copy(a_packet, 0, m_pSendPacketArray, a_packet.Length);

                dwBytesWritten = 0;
                lock (locked_object)
                {
                    if ((enumStatus = FT_Write(m_dwHandle, m_pSendPacketArray,
                        (uint)a_packet.Length, ref dwBytesWritten)) != FT_STATUS.FT_OK)
                    {
                        throw new CommException(String.Format(Messages(90), enumStatus));
                    }
                }
                // A write that the driver reports as successful but that transfers fewer bytes
                // than requested is still treated as a failure and, through the catch, closes the
                // device.
                if (dwBytesWritten != a_packet.Length)
                {
                    throw new CommException(String.Format(Messages(90), enumStatus));
                }
            }
            catch (CommException e)
            {
                close();
                throw e;
            }
        }

        public byte[] read(uint aSize)
        {
            // The size is remembered, so later calls to read() without an argument keep asking for
            // the same packet length; before any sized call it is 0, and read() on an open device
            // then returns an empty array whenever the driver read succeeds.
            m_dwLastPacketSize = aSize;
            return read();
        }

        public byte[] read()
        {
            byte[] btRet;

            UInt32 dwBytesRead;
            FT_STATUS status;

            if (m_dwHandle == 0)
                return null;

            // Reads only a whole packet: if fewer bytes are queued, null is returned and nothing
            // is consumed. With a packet size of 16, ten queued bytes give null, while twenty give
            // 16 bytes and leave four for the next call.
            if (GetLen() < m_dwLastPacketSize)
                return null;

            dwBytesRead = 0;
            lock (locked_object)
            {
                status = FT_Read(m_dwHandle, m_pPacketArray, m_dwLastPacketSize,
                    ref dwBytesRead);
            }
            // Unlike send, a failed or short read throws without closing the device.
            if ((status != FT_STATUS.FT_OK) || (dwBytesRead != m_dwLastPacketSize))
            {
                throw new CommRutimeErrException();
            }
            btRet = new byte[dwBytesRead];
            Marshal.Copy(m_pPacketArray, btRet, 0, (int)dwBytesRead);
            return btRet;
        }

        /// <summary>
        /// Returns the number of bytes waiting in the receive queue; a closed device and a failed
        /// status query both count as 0, which makes read() return null rather than throw.
        /// </summary>
        private uint GetLen()
        {
            uint dwBytesRead, dwTXBytes, dwStatusEvent;
            FT_STATUS enumStatus;

            if (m_dwHandle == 0)
                return 0;

            dwBytesRead = 0;
            dwTXBytes = 0;
            dwStatusEvent = 0;
            lock (locked_object)
            {
                enumStatus = FT_GetStatus(m_dwHandle, ref dwBytesRead,
                    ref dwTXBytes, ref dwStatusEvent);
            }
            if (enumStatus != FT_STATUS.FT_OK)
                return 0;

            return dwBytesRead;
        }

        public string[] GetPorts()
        {
            String[] btRet;
            int nFoundPorts;
            FT_STATUS status;
            uint dwNumChannels;
            IntPtr pSerial;
            IntPtr pDescription;
            uint dwFlags;
            uint dwType;
            uint dwID;
            uint dwLocationID;
            UInt32 dwIndex;

            btRet = new String[0];
            // Any open device is closed first, so listing ports ends the current connection.
            close();
            nFoundPorts = 0;
            lock (locked_object)
            {
                #region get ports
                // find ports
                dwNumChannels = 0;
                status = FT_CreateDeviceInfoList(ref dwNumChannels);
                if (status == FT_STATUS.FT_OK)
                {
                    // The array is sized for every device the driver reports and trimmed at the
                    // end to the ones kept, so its final length is nFoundPorts.
                    btRet = new String[dwNumChannels];
                    for (dwIndex = 0; dwIndex < dwNumChannels; dwIndex++)
                    {
                        // Each string buffer is 64 bytes, allocated and freed per device, and the
                        // serial is read back from it as a null-terminated ANSI string.
                        pDescription = Marshal.AllocHGlobal(64);
                        pSerial = Marshal.AllocHGlobal(64);
                        dwID = 0;
                        dwType = 0;
                        dwFlags = 0;
                        dwLocationID = 0;
                        UInt32 dwTempHandle = 0;
                        status = FT_GetDeviceInfoDetail(dwIndex, ref dwFlags, ref dwType,
                            ref dwID, ref dwLocationID, pSerial, pDescription, ref dwTempHandle);

                        // Only devices whose ID has 0x8960 in its low 16 bits are listed; others
                        // are skipped without error.
                        if ((status == FT_STATUS.FT_OK) && ((dwID & 0xFFFF) == 0x8960))
                        {
                            btRet[nFoundPorts++] = Marshal.PtrToStringAnsi(pSerial);
                        }
                        Marshal.FreeHGlobal(pDescription);
                        Marshal.FreeHGlobal(pSerial);

                        // A detail query failure at any index stops the whole enumeration with an
                        // exception, thrown only after that device's buffers are freed.
                        if (status != FT_STATUS.FT_OK)
                        {
                            throw new CommException("Can't get devices info");
                        }
                    }
                }
                #endregion get ports
            }
            Array.Resize<String>(ref btRet, nFoundPorts);
            return btRet;
        }

        public void set_read_timeout(int a_to_ms)
        {
            // N/I
        }

        public void set_write_timeout(int a_to_ms)
        {
            // N/I
        }

        public void set_pack_checker(Communication.IPacketChecker a_checker)
        {
            // N/I
        }

        public byte[] send_and_read(byte[] a_packet)
        {
            // N/I
            return null;
        }

        #region private data:
        private IntPtr m_pPacketArray;
        private IntPtr m_pSendPacketArray;

        private uint m_dwHandle;
        private bool m_bConnected;
        /// <summary>
        /// Passed to FT_SetTimeouts during open(); the D2XX driver takes these values in
        /// milliseconds.
        /// </summary>
        private const uint READ_TIMEOUT = 15;
        private const uint WRITE_TIMEOUT = 50;

        private uint m_dwLastPacketSize;
        /// <summary>
        /// Static, so driver calls from every CommFTDI instance are serialised against each other,
        /// not only calls on one device.
        /// </summary>
        private static object locked_object = new object();
        #endregion
    }
}
