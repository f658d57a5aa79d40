/*
 * Checks device descriptions and device discovery. DevDescrTests builds descriptions from text in
 * three layouts and from fields, then checks type, family, medium, version, serial, written text,
 * equality, hashing and sort order. DiscoveryTests gives the FTDI search a list of serial strings.
 * For each UART test it starts an external Python process, reads the port that process names on
 * its first output line, and has the UART search probe that port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace ZennoRix.Tests
{
    public class DevDescrTests
    {
        [Fact]
        public void ParsesTheThreeLayoutsAndWritesAFullDescriptionThatParsesBack()
        {
            // This is the comma layout with five fields. The ToString check below expects the text
            // to start at the type name, leaving out the leading "PL320.," part.
            var full = new DevDescr("PL320.,Pendant DISPLAY400,UART,1.2.3,18123456");
            Assert.Equal(DevTypes.Pendant, full.Type);
            Assert.Equal(DevFamily.Pendant, full.Family);
            Assert.Equal(DevMediaType.UART, full.MediaType);
            Assert.Equal("1.2.3", full.VerStr);
            // The serial field is read as hexadecimal, so 18123456 gives 0x18123456.
            Assert.Equal(0x18123456u, full.Serial);
            Assert.Equal("Pendant DISPLAY400,UART,1.2.3,18123456", full.ToString());

            // This is the shorter comma layout of type, serial and version. The -BL suffix sets
            // BLMode. Version 2.0.5 packs to 0x02000005: the top byte holds the major number, the
            // next byte the minor number and the low bytes the last number.
            var fields = new DevDescr("THC2-BL,00ABCDEF,2.0.5");
            Assert.Equal(DevTypes.THC2, fields.Type);
            Assert.True(fields.BLMode);
            Assert.Equal(0xABCDEFu, fields.Serial);
            Assert.Equal(0x02000005u, fields.VerInt);
            // With a fourth field, SerialStr takes that text, while the numeric serial here stays
            // 0.
            var plcm = new DevDescr("PLCM4x,0,1.0.1,PLCM4X01");
            Assert.Equal("PLCM4X01", plcm.SerialStr);
            Assert.Equal(0u, plcm.Serial);

            // This is the space layout: type, then version, then the hex serial in parentheses.
            var parens = new DevDescr("GC1 3.1.4 (00C0FFEE)");
            Assert.Equal(DevTypes.GC1, parens.Type);
            Assert.Equal(DevFamily.Gordeo, parens.Family);
            Assert.Equal(0xC0FFEEu, parens.Serial);
            Assert.Equal("3.1.4", parens.VerStr);

            // This is a round trip. FullDescription must parse back to an equal description,
            // version 0x01020003 reads back as 1.2.3, and ToString starts with the prefix, the
            // short type name and the Eth medium name.
            var built = new DevDescr(DevTypes.PLD880_G2, DevMediaType.Ethernet, new FlashVer(0x01020003u), 0x01020304u, true);
            var back = new DevDescr(built.FullDescription);
            Assert.True(built.Equals(back));
            Assert.Equal("1.2.3", back.VerStr);
            Assert.StartsWith("PL320.PLD880,Eth,", built.ToString());

            // Input that cannot be parsed gives Unknown instead of throwing. The cases are free
            // text, a parenthesised serial that is not hex, and a comma form with too few fields.
            // The last case also leaves version 0.0.0 and an empty ToString.
            Assert.Equal(DevTypes.Unknown, new DevDescr("a thing of no known type").Type);
            Assert.Equal(DevTypes.Unknown, new DevDescr("PLCM-E3 (XYZ)").Type);
            var cut = new DevDescr("THC2,00ABCDEF");
            Assert.Equal(DevTypes.Unknown, cut.Type);
            Assert.Equal("0.0.0", cut.VerStr);
            Assert.Equal("", cut.ToString());
            // An Unknown type writes no text at all, even when a version and serial are set.
            var pendant = new FTDIDevDescr(DevTypes.Unknown, new FlashVer(0x01000002u), "PEND0001", false);
            Assert.Equal("", pendant.FullDescription);
            Assert.Equal("", pendant.ToString());
        }

        [Fact]
        public void TypeOrderSortAndTheMaskedSerialMatch()
        {
            // Type names that share a prefix resolve to their own types, and PLCM-E1L still
            // resolves to PLCME1.
            Assert.Equal(DevTypes.PLCME1b, new DevDescr("PLCM-E1b 1.0.0 (1)").Type);
            Assert.Equal(DevTypes.PLCME1, new DevDescr("PLCM-E1L 1.0.0 (1)").Type);
            Assert.Equal(DevTypes.PLCMLPT2, new DevDescr("PLCMLPT2 1.0.0 (1)").Type);

            var v = new FlashVer(0u);
            // Under equality, serials 0x00123456 and 0x01123456 count as equal, but 0x02123456 and
            // 0x01123456 do not. A different medium breaks equality even when the serial is the
            // same.
            var low = new DevDescr(DevTypes.TH1, DevMediaType.USB, v, 0x00123456u, false);
            Assert.True(low.Equals(new DevDescr(DevTypes.TH1, DevMediaType.USB, v, 0x01123456u, false)));
            Assert.False(new DevDescr(DevTypes.TH1, DevMediaType.USB, v, 0x02123456u, false).Equals(
                new DevDescr(DevTypes.TH1, DevMediaType.USB, v, 0x01123456u, false)));
            Assert.False(low.Equals(new DevDescr(DevTypes.TH1, DevMediaType.UART, v, 0x00123456u, false)));
            // These two parsed descriptions differ in version and in the top serial byte, yet they
            // are equal and hash the same. As a result they collapse to a single HashSet entry.
            var a = new DevDescr("THC2 1.0.0 (01123456)");
            var b = new DevDescr("THC2 9.9.9 (00123456)");
            Assert.True(a.Equals(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.Single(new HashSet<DevDescr> { a, b });

            // Sort puts PLCM4x ahead of TH1 and orders the two TH1 entries by serial, which gives
            // 9, 1, 2.
            var list = new List<DevDescr> {
                new DevDescr(DevTypes.TH1, DevMediaType.USB, v, 2u, false),
                new DevDescr(DevTypes.PLCM4x, DevMediaType.USB, v, 9u, false),
                new DevDescr(DevTypes.TH1, DevMediaType.USB, v, 1u, false) };
            list.Sort();
            Assert.Equal(new uint[] { 9, 1, 2 }, list.ConvertAll(d => d.Serial));
        }
    }

    public class DiscoveryTests
    {
        [Fact]
        public void FtdiSearchTellsTheControllersBySerialAndSkipsANullEntry()
        {
            // The null entry produces no description. An unmatched serial still yields an Unknown
            // entry, and every entry takes the given version 0x01000002, shown as 1.0.2.
            List<DevDescr> found = DiscoveryFTDI.Search(new[] { "PLCM4X0001", null, "PLCMLPT0002", "PEND0001" }, 0x01000002u);
            Assert.Equal("PLCM4x PLCMLPT Unknown", string.Join(" ", found.ConvertAll(d => d.Type)));
            Assert.All(found, d => Assert.Equal(DevMediaType.FTDI, d.MediaType));
            Assert.Equal("PLCMLPT0002", found[1].SerialStr);
            Assert.Equal("1.0.2", found[1].VerStr);
        }

        /// <summary>
        /// Launches the Python device script with the serial and version as decimal arguments, then
        /// blocks until the script prints its port name as the first line. Callers must kill the
        /// process, because disposing a Process does not end it.
        /// </summary>
        static Process StartUartDevice(uint serial, uint version, out string port)
        {
            var device = Process.Start(new ProcessStartInfo("python3",
                Path.Combine(Wait.Repo(), "stubs", "uart_device.py") + " " + serial + " " + version)
                { UseShellExecute = false, RedirectStandardOutput = true });
            port = device.StandardOutput.ReadLine();
            return device;
        }

        [Fact]
        public void UartSearchFindsTheBootloaderOnItsPort()
        {
            string port;
            using (var device = StartUartDevice(0x18123456u, 0x01020003u, out port))
            {
                try
                {
                    // Searching one named port for the Pendant family returns that port, the
                    // serial and version passed to the script, and BLMode set.
                    UARTDevDescr found = DiscoveryUART.Search(DevFamily.Pendant, port);
                    Assert.Equal(DevTypes.Pendant, found.Type);
                    Assert.Equal(0x18123456u, found.Serial);
                    Assert.Equal("1.2.3", found.VerStr);
                    Assert.Equal(port, found.Port);
                    Assert.True(found.BLMode);
                }
                finally { device.Kill(); }
            }
        }

        [Fact]
        public void UartSearchGivesNullForAnotherFamilyOrAMissingPort()
        {
            string port;
            using (var device = StartUartDevice(0x18123456u, 0x01020003u, out port))
            {
                try
                {
                    // A wrong family gives null and the default family value is accepted. A port
                    // that does not exist gives null rather than an exception.
                    Assert.Null(DiscoveryUART.Search(DevFamily.THC, port));
                    Assert.NotNull(DiscoveryUART.Search(default(DevFamily), port));
                    Assert.Null(DiscoveryUART.Search(DevFamily.Pendant, "/dev/no-such-port"));
                }
                finally { device.Kill(); }
            }
        }
    }
}
