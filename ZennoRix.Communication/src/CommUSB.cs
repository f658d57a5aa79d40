/*
 * Wraps a LibUsbDotNet device as a packet channel. open selects the device by vendor id, product
 * id and serial, sets configuration 1, claims interface 0 and opens a reader and writer on
 * endpoint 2. send passes the packet through the optional checker's prepare and writes it. read
 * collects one reply and passes it through the checker's parse. send_and_read chains the two, and
 * a CommException inside send closes the link, so open must be called again afterwards.
 */
using System;
using System.Runtime.CompilerServices;

using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace ZennoRix.Communication
{
    public class CommUSB: ICommunicator
    {
        public bool connected  { [MethodImpl(MethodImplOptions.NoInlining)] get { return _mConnected; } }
        
        // open interface
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UsbRegDeviceList search( ushort a_vid, ushort a_pid )
        {
            return UsbDevice.AllDevices.FindAll( new UsbDeviceFinder( a_vid, a_pid ) );
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool open( ushort a_vid, ushort a_pid, string a_serial )
        {
            // Reopening first releases any interface claimed earlier and drops the old endpoints.
            close();

            try
            {
                _mDevice = UsbDevice.OpenUsbDevice( new UsbDeviceFinder( a_vid, a_pid, a_serial ) );

                if( _mDevice == null )
                    return false;

                // Configuration and interface claiming happen only when the device casts to
                // IUsbDevice; otherwise the endpoints are opened directly.
                IUsbDevice whole_device = _mDevice as IUsbDevice;
                if( whole_device != null )
                {
                    whole_device.SetConfiguration( 1 );
                    whole_device.ClaimInterface( 0 );
                }
                
                _mEPReader = _mDevice.OpenEndpointReader( ReadEndpointID.Ep02 );
                _mEPWriter = _mDevice.OpenEndpointWriter( WriteEndpointID.Ep02 );
                
                _mConnected = true;
                return true;
            }
            catch (Exception)
            {
                // A failure partway, such as ClaimInterface throwing, would leave a half-opened
                // device; close releases it and keeps connected false.
                close();
                return false;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void close()
        {
            // The interface is released only while the device is still open, but the fields are
            // cleared either way, so repeated close calls do nothing extra.
            if( _mDevice != null && _mDevice.IsOpen ){
                IUsbDevice whole_device = _mDevice as IUsbDevice;
                if( whole_device != null )
                    whole_device.ReleaseInterface( 0 );
                _mDevice.Close();
            }
            _mDevice = null;
            _mEPWriter = null;
            _mEPReader = null;
            _mConnected = false;
        }

        // operations
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void set_read_timeout( int a_to_ms )
        {
            _mReadTimeout = a_to_ms;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void set_write_timeout( int a_to_ms )
        {
            _mWriteTimeout = a_to_ms;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void set_pack_checker( IPacketChecker a_checker )
        {
            _packetChecker = a_checker;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void send( byte[] a_packet )
        {
            try
            {
                if( _mDevice == null )
                    throw new CommClosedException();
                
                if( !_mDevice.IsOpen )
                    throw new CommClosedException();

                byte[] packet = a_packet;

                if( _packetChecker != null )
                {
                    packet = _packetChecker.prepare( a_packet );
                }

                // The counter is tested before it is decremented, so 3, 2 and 1 pass: at most
                // three writes. Success is judged by the error code alone, not by wrote_cnt.
                int to_write = 3;
                while( to_write-- > 0 ){
                    int wrote_cnt;
                    ErrorCode ec = _mEPWriter.Write( packet, _mWriteTimeout, out wrote_cnt );

                    if( ec == ErrorCode.None )
                        return;
                }
                throw new CommRutimeErrException();
            }
            catch( CommException e )
            {
                // Only exceptions of type CommException lead to close; other exceptions, for
                // example from prepare, leave the connection open.
                close();
                throw e;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] read()
        {
            // Unlike send, a closed link yields null rather than an exception.
            if( _mDevice == null || !_mDevice.IsOpen )
                return null;

            byte[] buff = new byte[1000];
            
            int read_cnt = 0;
            ErrorCode ec = _mEPReader.Read( buff, _mReadTimeout, out read_cnt );
            
            // An error code and an empty transfer are both reported as a timeout, and the
            // connection stays open.
            if( ec != ErrorCode.None || read_cnt <= 0 )
                throw new CommTimeoutException();

            // If 12 bytes arrive, buff shrinks from 1000 to 12 before parsing.
            System.Array.Resize( ref buff, read_cnt );
            
            if( _packetChecker != null )
            {
                buff = _packetChecker.parse( buff );
            }

            // A null from parse marks the reply as rejected.
            if( buff == null )
                throw new CommInvalidAnswerException();
            
            return buff;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void flush()
        {
            if( _mEPReader != null)
                _mEPReader.ReadFlush();
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] send_and_read( byte[] a_packet )
        {
            send( a_packet );
            return read();
        }

        
        bool _mConnected;
        /// <summary>
        /// Both timeouts stay -1 until their setters are called, and they are passed unchanged to
        /// every transfer.
        /// </summary>
        int _mReadTimeout = -1;
        int _mWriteTimeout = -1;

        UsbDevice  _mDevice = null;
        UsbEndpointReader _mEPReader = null;
        UsbEndpointWriter _mEPWriter = null;
        
        /// <summary>
        /// When null, packets are sent and returned without prepare or parse.
        /// </summary>
        IPacketChecker _packetChecker = null;
    }
}
