using System;

namespace ZennoRix.Communication
{
    /// <summary>
    /// A link to one device: the members that the UDP, USB and FTDI transports share. Opening
    /// differs per transport and is not part of it.
    /// </summary>
    public interface ICommunicator
    {
        bool connected { get; }
        void close();
        void flush();
        void send(byte[] a_packet);
        byte[] read();
        void set_read_timeout(int a_to_ms);
        void set_write_timeout(int a_to_ms);
        void set_pack_checker(IPacketChecker a_checker);
        byte[] send_and_read(byte[] a_packet);
    }

    /// <summary>
    /// Wraps outgoing packets and unwraps replies; parse gives null for a reply it rejects.
    /// </summary>
    public interface IPacketChecker
    {
        byte[] prepare(byte[] a_packet);
        byte[] parse(byte[] a_reply);
    }
}
