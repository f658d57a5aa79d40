// Stand-in for the LibUsbDotNet library and a USB device behind it (NuGet here serves no version
// of it). Only the members that CommUSB calls. The devices are those listed in the environment
// variable USB_STANDIN_DEVICES as "vid:pid:serial" entries (hex ids) separated by ';'. Each is an
// echo device on endpoint 2: what is written comes back on the next read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int iface);
        bool ReleaseInterface(int iface);
    }

    public class UsbDevice : IUsbDevice
    {
        internal readonly Queue<byte[]> Pending = new Queue<byte[]>();

        public bool IsOpen { get; private set; }

        public static UsbRegDeviceList AllDevices
        {
            get
            {
                var list = new UsbRegDeviceList();
                foreach (string entry in (Environment.GetEnvironmentVariable("USB_STANDIN_DEVICES") ?? "").Split(';'))
                {
                    string[] f = entry.Split(':');
                    if (f.Length == 3)
                        list.Add(new UsbDeviceFinder(int.Parse(f[0], NumberStyles.HexNumber), int.Parse(f[1], NumberStyles.HexNumber), f[2]));
                }
                return list;
            }
        }

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            return AllDevices.FindAll(finder).Count > 0 ? new UsbDevice { IsOpen = true } : null;
        }

        public bool Close()
        {
            IsOpen = false;
            return true;
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID id) { return new UsbEndpointReader(this); }
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID id) { return new UsbEndpointWriter(this); }

        /// <summary>
        /// These three only report whether the device is open and send nothing to it;
        /// LibUsbDotNet's versions make the USB requests and report their outcome.
        /// </summary>
        public bool SetConfiguration(byte config) { return IsOpen; }
        public bool ClaimInterface(int iface) { return IsOpen; }
        public bool ReleaseInterface(int iface) { return IsOpen; }
    }

    public class UsbEndpointReader
    {
        readonly UsbDevice device;
        internal UsbEndpointReader(UsbDevice a_device) { device = a_device; }

        public ErrorCode Read(byte[] buffer, int timeout, out int count)
        {
            count = 0;
            if (!device.IsOpen)
                return ErrorCode.DeviceNotOpen;
            if (device.Pending.Count == 0)
            {
                Thread.Sleep(Math.Max(timeout, 0));
                return ErrorCode.IoTimedOut;
            }
            byte[] data = device.Pending.Dequeue();
            count = Math.Min(data.Length, buffer.Length);
            Array.Copy(data, buffer, count);
            return ErrorCode.None;
        }

        public ErrorCode ReadFlush()
        {
            device.Pending.Clear();
            return ErrorCode.None;
        }
    }

    public class UsbEndpointWriter
    {
        readonly UsbDevice device;
        internal UsbEndpointWriter(UsbDevice a_device) { device = a_device; }

        public ErrorCode Write(byte[] buffer, int timeout, out int count)
        {
            count = 0;
            if (!device.IsOpen)
                return ErrorCode.DeviceNotOpen;
            device.Pending.Enqueue((byte[])buffer.Clone());
            count = buffer.Length;
            return ErrorCode.None;
        }
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode { None = 0, IoTimedOut, DeviceNotOpen }
    public enum ReadEndpointID : byte { Ep02 = 0x82 }
    public enum WriteEndpointID : byte { Ep02 = 0x02 }

    public class UsbDeviceFinder
    {
        public int Vid { get; private set; }
        public int Pid { get; private set; }
        public string SerialNumber { get; private set; }

        public UsbDeviceFinder(int vid, int pid) : this(vid, pid, null) { }

        public UsbDeviceFinder(int vid, int pid, string serial)
        {
            Vid = vid;
            Pid = pid;
            SerialNumber = serial;
        }

        internal bool Check(UsbDeviceFinder device)
        {
            return device.Vid == Vid && device.Pid == Pid && (SerialNumber == null || SerialNumber == device.SerialNumber);
        }
    }

    /// <summary> The listed devices, each named by its vid, pid and serial. </summary>
    public class UsbRegDeviceList : List<UsbDeviceFinder>
    {
        public UsbRegDeviceList FindAll(UsbDeviceFinder finder)
        {
            var found = new UsbRegDeviceList();
            found.AddRange(FindAll(finder.Check));
            return found;
        }
    }
}
