namespace PLPendant
{
    using System;

    public class PendConfig
    {
        public bool Logging { get; set; }
    }

    /// <summary>
    /// One state packet of the pendant, Size bytes:
    ///   0..3  handwheel encoder position, signed 32 bits, little-endian
    ///   4     axis switch: 5 x, 4 y, 3 z, 2 a, any other value no axis
    ///   5     buttons pressed, one bit per button; the pendant keeps a bit set for a while after
    ///         the button is let go
    ///   6     buttons held down now
    ///   7     feed-rate-override knob, 0 to 255
    /// </summary>
    public class PendState
    {
        public const uint Size = 8;

        public int EncPos { get; private set; }
        public DateTime RecvTime { get; private set; }
        public uint ActiveAxis { get; private set; }
        public uint ButPressed { get; private set; }
        public uint ButActive { get; private set; }
        public uint FRO { get; private set; }

        public PendState( byte[] pPacket, DateTime pRecvTime )
        {
            EncPos = BitConverter.ToInt32( pPacket, 0 );
            ActiveAxis = pPacket[4];
            ButPressed = pPacket[5];
            ButActive = pPacket[6];
            FRO = pPacket[7];
            RecvTime = pRecvTime;
        }
    }
}
