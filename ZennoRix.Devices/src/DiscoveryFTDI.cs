using System;
using System.Collections.Generic;
using System.Linq;
using ZennoRix.Tools;

namespace ZennoRix.Devices
{
    //This class implements a search for all instruments (FTDI based) connected to USB
    public class DiscoveryFTDI
    {
        //this function returns a list of DevDescr (USB devices), (which somehow coresponds to the list with serial numbers)
        public static List<DevDescr> Search(string[] devices, uint ver)
        {
            DevTypes devtype;
            var li = new List<DevDescr>();
            foreach (var dev in devices)
            {
                // Any exception from one entry drops only that entry; the loop continues. A null
                // entry throws on StartsWith and is skipped this way.
                try
                {

                    //Determine device type from the ID string
                    if (dev.StartsWith(Flasher.DeviceNamePrefix_PLCM4X))
                        devtype = DevTypes.PLCM4x;
                    else if (dev.StartsWith(Flasher.DeviceNamePrefix_PLCMLPT))
                        devtype = DevTypes.PLCMLPT;
                    else
                        devtype = DevTypes.Unknown;

                    // The version lives in a static field rather than a local; the field is per
                    // thread, so concurrent Search calls do not share it.
                    flashVer = ver;

                    //Create a device descriptor for it and add it to a list
                    li.Add(new FTDIDevDescr(devtype, new FlashVer(flashVer), dev, false));

                }
				catch { }
            }
            // An empty input array yields an empty list, never null.
            return li;
        }
		[ThreadStatic]
		static uint flashVer;
	}
}
