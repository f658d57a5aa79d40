using System.Text.RegularExpressions;

namespace ZennoRix.Tools
{
    /// <summary>
    /// A firmware version: the 32-bit word a device reports, major in the top byte, minor in the
    /// next and build in the low 16 bits, written as "major.minor.build".
    /// </summary>
    public class FlashVer
    {
        static readonly Regex Pattern = new Regex(@"(\d+)\.(\d+)\.(\d+)");
        readonly uint ver;

        public FlashVer(uint a_ver)
        {
            ver = a_ver;
        }

        public FlashVer(string a_ver) : this(((FlashVer)Find(a_ver)).VerInt)
        {
        }

        public uint VerInt { get { return ver; } }

        public string VerStr { get { return (ver >> 24) + "." + ((ver >> 16) & 0xFF) + "." + (ver & 0xFFFF); } }

        /// <summary> The first "major.minor.build" in the text; version 0 where there is none. </summary>
        public static object Find(string a_text)
        {
            Match m = Pattern.Match(a_text);
            if (!m.Success)
                return new FlashVer(0u);
            return new FlashVer(uint.Parse(m.Groups[1].Value) << 24 | uint.Parse(m.Groups[2].Value) << 16 | uint.Parse(m.Groups[3].Value));
        }
    }

    public static class Flasher
    {
        /// <summary> FTDI serial prefixes of the two FTDI-based controllers. </summary>
        public const string DeviceNamePrefix_PLCM4X = "PLCM4X";
        public const string DeviceNamePrefix_PLCMLPT = "PLCMLPT";
    }
}
