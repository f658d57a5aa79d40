namespace PLPendant
{
    using System;
    using System.IO;

    /// <summary>
    /// The log file "name.log" in the working directory of its creation. The first line written
    /// starts it anew with the header.
    /// </summary>
    public class Logger
    {
        private readonly string mPath;
        private readonly string mHeader;
        private bool mStarted;

        public Logger( string pName, string pHeader )
        {
            mPath = Path.GetFullPath( pName + ".log" );
            mHeader = pHeader;
        }

        public void Write( string pLine )
        {
            lock( this )
            {
                if( !mStarted )
                {
                    File.WriteAllText( mPath, mHeader + Environment.NewLine );
                    mStarted = true;
                }
                File.AppendAllText( mPath, DateTime.Now.ToString( "HH:mm:ss.fff " ) + pLine + Environment.NewLine );
            }
        }
    }
}
