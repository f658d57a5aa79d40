// Stand-in for an obfuscator's string table: avjm1IabB(int) stands for strings that the code
// hides from a reader. Nothing is decoded here and no text is put in their place: every id gives
// an empty string, so DiscoveryUART's text probe finds no device.
namespace StringLookup
{
    public static class StringDecoder
    {
        public static object avjm1IabB(int id)
        {
            return "";
        }
    }
}
