namespace PLPend
{
    // The host's blocks, opaque to the plug-in: it keeps pointers to them and writes at fixed
    // byte offsets (PendantController.reportStatus and PendantController.Tracker.cs).
    public struct NativeDevice { }
    public struct NativeStatus { }
    public struct NativeConfig { }
    public struct NativeInput { }
}
