/*
 * Carries a pendant-link failure code along with the source file name and line of the throw, which
 * the compiler fills in at each call site through the caller-info attributes; the message itself
 * names only the code number.
 */
namespace PLPendant
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// A failure of the pendant's link: Case tells which, File and Line where it was raised.
    /// </summary>
    public class EMediaException : Exception
    {
        public const int NoData = 1;
        public const int CantEnumerate = 2;
        public const int NoDevSel = 3;
        public const int CantConfigure = 4;
        public const int Closing = 5;
        public const int ReadingError = 6;
        public const int WritingError = 7;
        public const int OtherReason = 8;
        public const int Closed = 9;

        public int Case { get; private set; }
        public string File { get; private set; }
        public int Line { get; private set; }

        public EMediaException( int pCase, [CallerFilePath] string pFile = "", [CallerLineNumber] int pLine = -1 )
            : base( "Pendant link failure " + pCase )
        {
            Case = pCase;
            // Keeps only the file name, dropping the directories of the path passed in at compile
            // time.
            File = Path.GetFileName( pFile );
            Line = pLine;
        }
    }
}
