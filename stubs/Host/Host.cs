// Stand-in for the host, the CNC control program that loads the plug-in. It allocates the four
// blocks, makes the plug-in's calls in the host's order and prints what the plug-in writes:
//   NativeStatus +1161996  status text (ATL.StringData)      NativeDevice +166367  error bit
//   NativeConfig +0 jog on, +4 jog axis, +8 jog velocity (double)
//   NativeInput  +0 buttons held, +4 + 4 * bit releases of that button, +36 feed-rate-override knob
// Usage: Host.exe PROFILE [config]. The profile's settings are PROFILE.xml in the working
// directory. Without "config" it prints what changes until its input closes, then cleans up.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using PLPend;

static unsafe class Host
{
    static sbyte* Block(int size)
    {
        IntPtr block = Marshal.AllocHGlobal(size);
        Marshal.Copy(new byte[size], 0, block, size);
        return (sbyte*)block;
    }

    static int Main(string[] args)
    {
        sbyte* device = Block(166368), status = Block(1162188), config = Block(16), input = Block(40);
        Plugin.SetProfileName(args[0]);
        Plugin.Init((NativeDevice*)device, (NativeStatus*)status, (NativeConfig*)config, (NativeInput*)input);
        Plugin.PostInit();
        if (args.Length > 1 && args[1] == "config")
            Plugin.Config();
        else
        {
            bool open = true;
            new Thread(() => { while (Console.In.ReadLine() != null) { } open = false; }) { IsBackground = true }.Start();
            string[] shown = new string[3];
            while (open)
            {
                var text = (ATL.StringData*)(status + 1161996);
                string[] now = {
                    "status: " + (text->Chars == null ? "" : new string(text->Chars, 0, text->Length)) + " | error bit: " + (device[166367] & 1),
                    "jog: " + (*(int*)config == 1 ? "on" : "off") + ", axis " + *(int*)(config + 4) + ", velocity " + ((double*)config)[1].ToString("0.0"),
                    "buttons held: " + *(int*)input + " | releases:" };
                for (int i = 1; i <= 8; i++)
                    now[2] += " " + ((int*)input)[i];
                now[2] += " | knob: " + ((int*)input)[9];
                for (int i = 0; i < 3; i++)
                    if (now[i] != shown[i])
                        Console.WriteLine(shown[i] = now[i]);
                Thread.Sleep(20);
            }
        }
        Plugin.Cleanup();
        return 0;
    }
}
