// CommFTDI's other part. Messages(int) stands for a string table that the code hides from a
// reader: the ids are offsets into it. Nothing is decoded here and no text is put in its place:
// every id gives an empty string, and the callers still throw their CommException.
namespace ZennoRix.Communication
{
    public partial class CommFTDI
    {
        bool ICommunicator.connected { get { return Connected; } }

        private static string Messages(int a_id)
        {
            return "";
        }
    }
}
