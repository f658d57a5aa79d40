/*
 * Static slots shared process-wide: profile name, path and current controller.
 */
namespace PLPend.Support
{
    public class AppState
    {
        public static string ProfileName;
        public static string ProfilePath;
        public static PendantController Controller = null;
    }
}
