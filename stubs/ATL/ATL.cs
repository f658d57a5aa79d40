// Small replacement for the part of ATL, Microsoft's C++ library, that the plug-in uses: the
// host's string object and the call that assigns it a copy of some characters.
namespace ATL
{
    using System;
    using System.Runtime.InteropServices;

    public unsafe struct StringData
    {
        public sbyte* Chars;    // zero-terminated, owned by the string object
        public int Length;
    }

    public static unsafe class NativeMethods
    {
        public static void AssignString( StringData* pString, sbyte* pChars, int pLength )
        {
            sbyte* _copy = (sbyte*)Marshal.AllocHGlobal( pLength + 1 );
            for( int i = 0; i < pLength; i++ )
            {
                _copy[i] = pChars[i];
            }
            _copy[pLength] = 0;
            if( pString->Chars != null )
            {
                Marshal.FreeHGlobal( (IntPtr)pString->Chars );
            }
            pString->Chars = _copy;
            pString->Length = pLength;
        }
    }
}
