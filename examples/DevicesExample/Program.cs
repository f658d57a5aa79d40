// Device descriptions from ID strings; with --port, a bootloader probe on that serial port.
using System;
using ZennoRix.Devices;

class Program
{
    static void Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port")
            {
                // --port takes the next argument as the port name; default(DevFamily) is Unknown,
                // which stands for any family.
                UARTDevDescr found = DiscoveryUART.Search(default(DevFamily), args[++i]);
                Console.WriteLine(found == null ? "no device" : "found: " + found.FullDescription + " bootloader " + found.BLMode);
                continue;
            }
            // Every other argument is read as a device ID string and handed to the DevDescr string
            // constructor.
            var descr = new DevDescr(args[i]);
            Console.WriteLine("{0}: type {1}, family {2}, media {3}, version {4}, serial {5}",
                args[i], descr.Type, descr.Family, descr.MediaType, descr.VerStr, descr.SerialStr);
        }
    }
}
