/*
 * Exercises the UDP, USB and FTDI links through their shared calls: each test opens a link, sends,
 * reads back, and checks the exceptions for failures. UDP talks to a loopback UdpClient, USB to
 * the echo devices listed in USB_STANDIN_DEVICES, and FTDI to FtdiDevices, which names the serials
 * to list, records what was written and feeds bytes in. HeaderChecker wraps packets with a leading
 * 0xA5.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using ZennoRix.Communication;

namespace ZennoRix.Tests
{
    /// <summary> Puts a 0xA5 byte before each packet and takes it off replies, refusing others. </summary>
    class HeaderChecker : IPacketChecker
    {
        public byte[] prepare(byte[] a_packet) { return new byte[] { 0xA5 }.Concat(a_packet).ToArray(); }
        /// <summary>
        /// A reply that is empty or lacks the leading 0xA5 gives null, which read turns into
        /// CommInvalidAnswerException in the UDP test.
        /// </summary>
        public byte[] parse(byte[] a_reply) { return a_reply.Length > 0 && a_reply[0] == 0xA5 ? a_reply.Skip(1).ToArray() : null; }
    }

    public class UdpTests
    {
        [Fact]
        public void SendsAndReadsRepliesPlainAndThroughAChecker()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var comm = new CommUDP();
                Assert.True(comm.open("127.0.0.1", (ushort)((IPEndPoint)peer.Client.LocalEndPoint).Port));
                Assert.True(comm.connected);
                comm.set_read_timeout(2000);
                IPEndPoint from = null;

                comm.send(new byte[] { 1, 2, 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, peer.Receive(ref from));
                // The datagram's source port is the link's local endpoint, and the peer replies
                // there.
                Assert.Equal(comm.local_ep.Port, from.Port);
                peer.Send(new byte[] { 4, 5 }, 2, from);
                Assert.Equal(new byte[] { 4, 5 }, comm.read());

                comm.set_pack_checker(new HeaderChecker());
                comm.send(new byte[] { 7 });
                byte[] prepared = peer.Receive(ref from);
                Assert.Equal(new byte[] { 0xA5, 7 }, prepared);
                peer.Send(new byte[] { 0xA5, 8, 9 }, 3, from);
                Assert.Equal(new byte[] { 8, 9 }, comm.read());

                // This reply gets 50 ms to arrive and is then discarded by flush, so the next read
                // sees only the 0x00-headed packet, which the checker rejects.
                peer.Send(new byte[] { 0xA5, 1 }, 2, from);
                System.Threading.Thread.Sleep(50);
                comm.flush();
                peer.Send(new byte[] { 0x00, 1 }, 2, from);
                Assert.Throws<CommInvalidAnswerException>(() => comm.read());
                comm.close();
                Assert.False(comm.connected);
            }
        }

        [Fact]
        public void ReadFromASilentPeerTimesOutAndSendOnAClosedLinkFails()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var comm = new CommUDP();
                Assert.Throws<CommClosedException>(() => comm.send(new byte[] { 1 }));
                comm.open("127.0.0.1", (ushort)((IPEndPoint)peer.Client.LocalEndPoint).Port);
                comm.set_read_timeout(100);
                // The peer never answers, so the 100 ms read timeout ends send_and_read with
                // CommTimeoutException.
                Assert.Throws<CommTimeoutException>(() => comm.send_and_read(new byte[] { 1 }));
                comm.close();
            }
        }
    }
}

namespace ZennoRix.Tests
{
    public class UsbTests
    {
        public UsbTests()
        {
            // Set anew before each test, since xUnit builds a new instance for each one; the two
            // devices differ only in product id and serial.
            Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", "1234:5678:SN1;1234:5679:SN2");
        }

        [Fact]
        public void FindsOpensAndEchoesAListedDevice()
        {
            Assert.Single(CommUSB.search(0x1234, 0x5678));
            var comm = new CommUSB();
            Assert.True(comm.open(0x1234, 0x5678, "SN1"));
            Assert.True(comm.connected);
            comm.set_read_timeout(50);
            comm.set_write_timeout(50);
            Assert.Equal(new byte[] { 1, 2, 3 }, comm.send_and_read(new byte[] { 1, 2, 3 }));
            comm.set_pack_checker(new HeaderChecker());
            comm.send(new byte[] { 9 });
            // The device echoes the prepared packet with its 0xA5 byte in front, and parse strips
            // that byte again.
            Assert.Equal(new byte[] { 9 }, comm.read());
            comm.send(new byte[] { 1 });
            // flush drops the queued echo, leaving nothing to read before the 50 ms timeout.
            comm.flush();
            Assert.Throws<CommTimeoutException>(() => comm.read());
            comm.close();
            Assert.False(comm.connected);
        }

        [Fact]
        public void UnlistedDevicesAreNotFoundAndAClosedLinkRefusesToSend()
        {
            Assert.Empty(CommUSB.search(0x1234, 0x9999));
            var comm = new CommUSB();
            // SN2 is listed with product 0x5679, not 0x5678, so open fails and the link stays
            // closed.
            Assert.False(comm.open(0x1234, 0x5678, "SN2"));
            // On a link that never opened, read gives null instead of throwing, while send throws.
            Assert.Null(comm.read());
            Assert.Throws<CommClosedException>(() => comm.send(new byte[] { 1 }));
        }
    }

    public class FtdiTests
    {
        [Fact]
        public void ListsOpensWritesAndReadsStandInDevices()
        {
            var devices = new FtdiDevices("PEND0002", "PEND0001");
            var comm = new CommFTDI();
            // The serials come back in ascending order, the reverse of the order they were given
            // in.
            Assert.Equal(new[] { "PEND0001", "PEND0002" }, comm.GetPorts());
            Assert.False(comm.open("NOSUCH"));
            Assert.True(comm.open("PEND0002"));
            Assert.True(comm.Connected);
            Assert.True(((ICommunicator)comm).connected);
            comm.send(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, devices.Written("PEND0002"));
            devices.Send("PEND0002", 1, 2, 3, 4, 5, 6, 7, 8);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, comm.read(8));
            comm.close();
            Assert.False(comm.Connected);
            Assert.Throws<CommClosedException>(() => comm.send(new byte[] { 1 }));
        }

        [Fact]
        public void ReadGivesNullUntilAWholePacketIsThereAndSkipsWhatCameBeforeOpen()
        {
            var devices = new FtdiDevices("PEND0001");
            // Sent before open, this 0xEE byte is skipped and does not start the first packet.
            devices.Send("PEND0001", 0xEE);
            var comm = new CommFTDI();
            Assert.True(comm.open("PEND0001"));
            devices.Send("PEND0001", 1, 2, 3, 4, 5);
            Assert.Null(comm.read(8));
            devices.Send("PEND0001", 6, 7, 8, 9);
            // The parameterless read also returns the first eight bytes here; the leftover 9 alone
            // is not a whole packet, so the next read gives null.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, comm.read());
            Assert.Null(comm.read());
            comm.close();
        }
    }
}
