namespace ZennoRix.Devices
{
    /// <summary>
    /// Device types. The values are the type codes that a device reports (DiscoveryUART reads
    /// them from the reply); 0, the default, means no type.
    /// </summary>
    public enum DevTypes
    {
        Unknown = 0,
        PLCM4x = 0x10,
        PLCMLPT,
        PLCMLPT2,
        PLCME1,
        PLCME1b,
        PLCME3,
        PLCME4,
        PLC230,
        Pendant,
        TH1,
        THC2,
        GC1,
        PLX1,
        PLD880_G2,
        PLDS880,
        PLD545_G4,
        PLD8220_G3,
        PLS15220,
        PLCS_L,
        UnsupportedDevice = 0xFF
    }

    public enum DevMediaType
    {
        Unknown = 0,
        Ethernet,
        UART,
        USB,
        FTDI
    }

    /// <summary> Device families; Unknown, the default, stands for any family in a search. </summary>
    public enum DevFamily
    {
        Unknown = 0,
        PLCM,
        PLD,
        PLCS,
        THC,
        Gordeo,
        Pendant
    }

    public class DeviceIo
    {
        public enum ReadStatus
        {
            Ok,
            PortBusy,
            Connection
        }
    }

    /// <summary> A device on an FTDI link, named by the FTDI serial string. </summary>
    public class FTDIDevDescr : DevDescr
    {
        public FTDIDevDescr(DevTypes a_type, ZennoRix.Tools.FlashVer a_version, string a_serial, bool a_bootloader)
            : base(a_type, DevMediaType.FTDI, a_version, a_serial, a_bootloader)
        {
        }
    }

    /// <summary> A device found on a serial port. </summary>
    public class UARTDevDescr : DevDescr
    {
        ///<summary> the serial port the device was found on </summary>
        public string Port { get; private set; }

        public UARTDevDescr(DevTypes a_type, DevMediaType a_media, ZennoRix.Tools.FlashVer a_version, uint a_serial, bool a_bootloader, string a_port)
            : base(a_type, a_media, a_version, a_serial, a_bootloader)
        {
            Port = a_port;
        }
    }
}
