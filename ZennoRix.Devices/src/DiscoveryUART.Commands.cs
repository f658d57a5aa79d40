namespace ZennoRix.Devices
{
    public partial class DiscoveryUART
    {
        /// <summary>
        /// The bootloader probe's command bytes, each sent in its own frame: a sync command, then
        /// the identify command 12, which the bootloader answers with its serial and type.
        /// </summary>
        static private object ProbeCommands()
        {
            return new byte[] { 0x7F, 12 };
        }
    }
}
