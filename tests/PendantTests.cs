/*
 * Drives the pendant plug-in against zeroed unmanaged host blocks and a folder of FTDI device
 * files. Each PendantControllerTests instance makes its own device folder, moves the current
 * directory there and builds a controller over the four host blocks. Each test then applies a
 * config, connects, writes state packets and polls the host blocks until the expected value
 * appears. PluginTests calls the static entry points in host order (SetProfileName, Init,
 * PostInit, Cleanup) and also checks the XML profile store on its own.
 */
using System;
using System.IO;
using System.Threading;
using PLPend;
using PLPend.Support;
using PLPendant;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace ZennoRix.Tests
{
    public unsafe class PendantControllerTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets fresh blocks and a fresh
        /// device folder.
        /// </summary>
        readonly HostBlocks host = new HostBlocks();
        readonly FtdiDevices devices = new FtdiDevices("PEND0001");
        readonly PendantController controller;

        public PendantControllerTests()
        {
            // The controller writes PLPendant.log into the current directory, which is why the
            // logging test reads the log from the device folder.
            Directory.SetCurrentDirectory(devices.Folder);
            controller = new PendantController(host.Device, host.Status, host.Config, host.Input);
        }

        /// <summary>
        /// Builds an FTDI description for the given serial. Only PEND0001 has a device file here.
        /// </summary>
        static DevDescr Pendant(string serial)
        {
            return new FTDIDevDescr(DevTypes.Pendant, new FlashVer(0u), serial, false);
        }

        [Fact]
        public void ConnectsWithoutErrorAndLogsOnlyWhileLoggingIsOn()
        {
            string log = Path.Combine(devices.Folder, "PLPendant.log");
            // With logging off, a packet that is handled (knob 1 reaching the host) must not
            // create the log file.
            controller.ApplyConfig(new PendConfig { Logging = false });
            controller.Connect(Pendant("PEND0001"));
            Assert.Equal(0, host.ErrorBit);
            Assert.Equal("", host.StatusText);
            devices.SendState("PEND0001", 0, 5, knob: 1);
            Wait.For(() => host.Knob == 1);
            Assert.False(File.Exists(log));

            // Turning logging on while connected takes effect for the next packet, which logs its
            // encoder and axis values.
            controller.ApplyConfig(new PendConfig { Logging = true });
            devices.SendState("PEND0001", 0, 5, knob: 2);
            Wait.For(() => host.Knob == 2);
            Assert.Contains("encoder 0, axis 5", File.ReadAllText(log));
            // The line count is taken right after logging is switched off. The knob 3 packet and
            // the disconnect must add no lines.
            controller.ApplyConfig(new PendConfig { Logging = false });
            int lines = File.ReadAllLines(log).Length;
            devices.SendState("PEND0001", 0, 5, knob: 3);
            Wait.For(() => host.Knob == 3);
            controller.Disconnect();
            Assert.Equal(lines, File.ReadAllLines(log).Length);
            // The log file starts with a fixed header line.
            Assert.StartsWith("PLPendant  MelriTo RND", File.ReadAllLines(log)[0]);
        }

        [Fact]
        public void AnUnknownSerialReportsTheInitFailure()
        {
            controller.ApplyConfig(new PendConfig());
            // A serial with no device file fails to open. The status text carries the failure
            // message and the error bit is set.
            controller.Connect(Pendant("NOSUCH"));
            Assert.Equal("Pendant initialisation failed", host.StatusText);
            Assert.Equal(1, host.ErrorBit);
        }

        [Fact]
        public void NoDeviceReportsTheInitFailureWithTheReason()
        {
            controller.ApplyConfig(new PendConfig());
            // A null description gives the same message followed by the reason and a source
            // location. Calling Disconnect after a failed connect must still be allowed.
            controller.Connect(null);
            Assert.StartsWith("Pendant initialisation failed: No pendant device is selected, PendCtl.cs(", host.StatusText);
            Assert.Equal(1, host.ErrorBit);
            controller.Disconnect();
        }

        [Fact]
        public void HandsTheJogButtonsAndKnobToTheHost()
        {
            controller.ApplyConfig(new PendConfig());
            controller.Connect(Pendant("PEND0001"));
            // The first packet sets the encoder baseline. After 50 ms, a change of 20 counts on
            // axis byte 5 starts a jog on host axis 0 with a positive velocity.
            devices.SendState("PEND0001", 0, 5);
            Thread.Sleep(50);
            devices.SendState("PEND0001", 20, 5);
            Wait.For(() => host.JogOn == 1);
            Assert.Equal(0, host.JogAxis);
            Assert.True(host.JogVelocity > 0);

            // Axis byte 3 maps to host axis 2, just as byte 4 maps to axis 1 below. The jog
            // therefore switches axis without stopping.
            devices.SendState("PEND0001", 40, 3);
            Wait.For(() => host.JogAxis == 2);
            Assert.Equal(1, host.JogOn);
            // After a 250 ms pause, a packet with the same encoder value 40 ends the jog.
            Thread.Sleep(250);
            devices.SendState("PEND0001", 40, 3);
            Wait.For(() => host.JogOn == 0);

            // The held byte 4 is copied straight to the host, together with the knob byte 77.
            devices.SendState("PEND0001", 40, 3, pressed: 4, held: 4, knob: 77);
            Wait.For(() => host.Held == 4);
            Assert.Equal(77, host.Knob);
            // Clearing held while pressed still has bit 2 (value 4) counts one release in slot 2.
            devices.SendState("PEND0001", 40, 3, pressed: 4, held: 0);
            Wait.For(() => host.Releases(2) == 1);
            Assert.Equal(0, host.Held);
            controller.Disconnect();
        }

        [Fact]
        public void AReleaseCountsOnceAndNoAxisEndsTheJog()
        {
            controller.ApplyConfig(new PendConfig());
            controller.Connect(Pendant("PEND0001"));
            // A press, then two identical release packets, then a clear must count only one
            // release for bit 0. Waiting for knob 9 ensures all four packets were handled before
            // the count is read.
            devices.SendState("PEND0001", 0, 4, pressed: 1, held: 1);
            devices.SendState("PEND0001", 0, 4, pressed: 1, held: 0);
            devices.SendState("PEND0001", 0, 4, pressed: 1, held: 0);
            devices.SendState("PEND0001", 0, 4, pressed: 0, held: 0, knob: 9);
            Wait.For(() => host.Knob == 9);
            Assert.Equal(1, host.Releases(0));

            // Moving the encoder from 0 to 10 on axis byte 4 starts a jog on axis 1. Axis byte 0
            // stops it, and a later encoder change with axis 0 does not restart it.
            devices.SendState("PEND0001", 10, 4);
            Wait.For(() => host.JogOn == 1);
            Assert.Equal(1, host.JogAxis);
            devices.SendState("PEND0001", 20, 0);
            Wait.For(() => host.JogOn == 0);
            devices.SendState("PEND0001", 30, 0, knob: 10);
            Wait.For(() => host.Knob == 10);
            Assert.Equal(0, host.JogOn);
            controller.Disconnect();
        }
    }

    public unsafe class PluginTests
    {
        [Fact]
        public void TheHostsCallsConnectTheFirstPendantWithTheProfilesLogging()
        {
            // This sets up like a host: the profile Mill.xml sits in the current directory, and
            // its PLPend/Logging element turns logging on.
            var devices = new FtdiDevices("PEND0001");
            var host = new HostBlocks();
            Directory.SetCurrentDirectory(devices.Folder);
            File.WriteAllText("Mill.xml", "<profile><PLPend><Logging>True</Logging></PLPend></profile>");

            // The profile path is built from the current directory plus the name and .xml.
            Plugin.SetProfileName("Mill");
            Assert.Equal(Path.Combine(devices.Folder, "Mill.xml"), AppState.ProfilePath);
            Plugin.Init(host.Device, host.Status, host.Config, host.Input);
            // PostInit connects the pendant, and the log then records the connect with its serial.
            Plugin.PostInit();
            Assert.Equal(0, host.ErrorBit);
            devices.SendState("PEND0001", 0, 5, knob: 42);
            Wait.For(() => host.Knob == 42);
            Assert.Contains("connected PEND0001", File.ReadAllText("PLPendant.log"));
            // Cleanup clears the shared controller.
            Plugin.Cleanup();
            Assert.Null(AppState.Controller);
        }

        [Fact]
        public void XmlProfileSavesAndLoadsSettingsAndGivesDefaultsForMissingOnes()
        {
            // The file gets a unique name in the temp folder so separate runs do not collide.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            var profile = new XmlProfile(path, "PLPend", true);
            profile.SetBool("Logging", true);
            // Slash-separated keys nest elements under the section. The umlaut checks that
            // non-ASCII text survives a save and load.
            profile.SetInt("Axis/Count", 4);
            profile.SetString("Axis/Name", "x");
            profile.SetString("Axis/Label", "Fr\u00e4se");
            Assert.True(profile.Save());

            var loaded = new XmlProfile(path, "PLPend", true);
            Assert.True(loaded.Load());
            Assert.True(loaded.GetBool("Logging", false));
            Assert.Equal(4, loaded.GetInt("Axis/Count", 0));
            Assert.Equal("x", loaded.GetStringOrEmpty("Axis/Name"));
            Assert.Equal("Fr\u00e4se", loaded.GetStringOrEmpty("Axis/Label"));
            // Missing keys return the given default, or 0 for GetIntOrZero. A path with an empty
            // segment finds no node.
            Assert.Equal(2.5, loaded.GetDouble("Axis/Step", 2.5));
            Assert.Equal(0, loaded.GetIntOrZero("Missing"));
            Assert.Null(loaded.FindNode("Axis//Name"));
            File.Delete(path);
        }
    }
}
