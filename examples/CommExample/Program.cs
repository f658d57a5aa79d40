// A UDP round trip on loopback with CommUDP, then the ports CommFTDI lists.
using System;
using System.Net;
using System.Net.Sockets;
using ZennoRix.Communication;

class Program
{
    static void Main()
    {
        // The peer binds port 0 on loopback, so the system picks a free port, which is then given
        // to open.
        using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            var link = new CommUDP();
            link.open("127.0.0.1", (ushort)((IPEndPoint)peer.Client.LocalEndPoint).Port);
            link.set_read_timeout(1000);
            link.send(new byte[] { 1, 2, 3 });
            IPEndPoint from = null;
            byte[] got = peer.Receive(ref from);
            // The peer echoes the bytes back to the address they came from, so link.read gets its
            // own packet back, printed as 01-02-03.
            peer.Send(got, got.Length, from);
            Console.WriteLine("UDP reply: " + BitConverter.ToString(link.read()));
            link.close();
        }
        Console.WriteLine("FTDI ports: " + string.Join(", ", new CommFTDI().GetPorts()));
    }
}
