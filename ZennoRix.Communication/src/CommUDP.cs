/*
 * Sends and receives datagrams over UDP, with an optional packet checker that wraps outgoing data
 * and unwraps and validates incoming data. open must succeed before send, read, flush or
 * set_read_timeout; otherwise these throw CommClosedException. open and close set and clear a
 * single UdpClient and the opened flag together. send_bcast runs apart from that client, using a
 * short-lived socket for each local IPv4 address. send_and_read chains send and read for request
 * and reply use.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace ZennoRix.Communication
{
    /// <summary>
    /// Implementation of UDP communications
    /// </summary>
    public class CommUDP : ICommunicator
    {
        private UdpClient           net_client;
        /// <summary>
        /// Optional; when null, packets are sent and returned as raw bytes.
        /// </summary>
        private IPacketChecker      pack_checker;
        private bool				opened;

        // ICommunicator

        /// <see cref="ICommunicator.connected"/>
        public bool connected { [MethodImpl(MethodImplOptions.NoInlining)] get { return opened; } }

        /// <see cref="ICommunicator.local_ep"/>
        public IPEndPoint local_ep
        {
            [MethodImpl(MethodImplOptions.NoInlining)] 
            get
            {
                // Any failure while reading the endpoint, for example from a closed socket, yields
                // null rather than an exception.
                if (net_client != null)
                {
                    try
                    {
                        return net_client.Client.LocalEndPoint as IPEndPoint;
                    }
                    catch
                    {
                        return null;
                    }
                }
                else
                    return null;
            }
        }

        /// <see cref="ICommunicator.open"/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool open(String a_address, UInt16 a_port)
        {
            // Closing first releases any earlier client, so calling open again reopens instead of
            // leaking a socket.
            close();
            try
            {
                // This UdpClient constructor connects the socket to the given host and port, so
                // send needs no endpoint. If it throws, net_client stays null and opened stays
                // false, because close already reset them.
                net_client  = new UdpClient(a_address, a_port);
                opened      = true;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <see cref="ICommunicator.close"/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void close()
        {
            if (net_client != null)
            {
                try
                {
                    // Errors on close are swallowed so that the fields below are always reset.
                    net_client.Close();
                }
                catch
                {
                }
                net_client = null;
            }
            opened = false;
        }

        /// <see cref="ICommunicator.set_read_timeout"/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void set_read_timeout(int a_to_ms)
        {
            // The timeout makes a blocking Receive in read throw a SocketException once it
            // expires.
            if (net_client != null)
                net_client.Client.ReceiveTimeout    = a_to_ms;
            else
                throw new CommClosedException();
        }

        /// <see cref="ICommunicator.set_write_timeout"/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void set_write_timeout(int a_to_ms)
        {
        }

        /// <see cref="ICommunicator.set_pack_checker"/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void set_pack_checker(IPacketChecker a_checker)
        {
            pack_checker    = a_checker;
        }
        
        /// <see cref="ICommunicator.send"/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void send(byte[] a_packet)
        {
            byte[] l_packet;
            // prepare runs before the closed check, and its exceptions are not wrapped in
            // CommException.
            if (pack_checker != null)
                l_packet    = pack_checker.prepare(a_packet);
            else
                l_packet    = a_packet;
            if (net_client != null)
            {
                try
                {
                    net_client.Send(l_packet, l_packet.Length);
                }
                catch(Exception l_e)
                {
                    throw new CommException(l_e.Message);
                }
            }
            else
                throw new CommClosedException();
        }
        
        /// <see cref="ICommunicator.send_bcast"/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void send_bcast(byte[] a_packet, UInt16 a_port)
        {
            Socket iface;
            byte[] l_packet;
            if (pack_checker != null)
                l_packet    = pack_checker.prepare(a_packet);
            else
                l_packet    = a_packet;
            // The broadcast goes out once per IPv4 address of the local host. With two such
            // addresses, the same packet is sent twice.
            var host	            = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var iip in host.AddressList)
            {
                if (iip.AddressFamily == AddressFamily.InterNetwork)
                {
                    iface           = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    try
                    {
                        // Binding to the address on port 0 picks that interface and an ephemeral
                        // source port.
                        iface.Bind(new IPEndPoint(iip, 0));
                        iface.EnableBroadcast   = true;
                        iface.SendTo(l_packet, new IPEndPoint(IPAddress.Broadcast, a_port));
                    }
                    finally
                    {
                        // The socket is closed even if SendTo throws. That exception still
                        // propagates unwrapped, and any remaining addresses are skipped.
                        iface.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads data and 'unpacks' it if needed
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] read()
        {
            if (net_client == null)
                throw new CommClosedException();
            try
            {
                IPEndPoint  l_ipe       = null;
                byte[]      l_reply     = null;
                // Forces blocking mode so that Receive waits, bounded only by any read timeout.
                net_client.Client.Blocking  = true;
                l_reply     = net_client.Receive(ref l_ipe);
                if (l_reply == null)
                    throw new CommInvalidAnswerException();
                // parse may reject a datagram by returning null, which is reported the same way as
                // an empty receive.
                if (pack_checker != null)
                    l_reply = pack_checker.parse(l_reply);
                if (l_reply == null)
                    throw new CommInvalidAnswerException();
                return l_reply;
            }
            catch(SocketException l_e)
            {
                // The code treats native error 10060 as the receive timeout and reports it as
                // CommTimeoutException. Other socket errors keep their code in the message.
                // Exceptions that are not socket errors propagate unchanged.
                if (l_e.NativeErrorCode == 10060)
                    throw new CommTimeoutException();
                throw new CommException("SocketException: " + l_e.NativeErrorCode + " " + l_e.Message);
            }
        }

        /// <see cref="ICommunicator.flush"/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void flush()
        {
            if (net_client == null)
                throw new CommClosedException();
            // Checking Available before each Receive drains only datagrams already queued, so the
            // loop never blocks.
            while (net_client.Available > 0)
            {
                try
                {
                    IPEndPoint  l_ipe       = new IPEndPoint(IPAddress.Any, 0);
                    net_client.Receive(ref l_ipe);
                }
                catch(Exception l_e)
                {
                    throw new CommException(l_e.Message);
                }
            }
        }

        /// <see cref="ICommunicator.send_and_read"/>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] send_and_read(byte[] a_packet)
        {
            // Any datagram queued before the send is read first; calling flush beforehand removes
            // such datagrams.
            send(a_packet);
            return read();
        }
    }
}
