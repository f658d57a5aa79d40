/*
 * Opens an FTDI link to a given device and starts a background thread that polls it for fixed-size
 * state packets, turning each into a PendState, logging it and raising StateReceived on that
 * thread. mRunning, read by the reader thread and written by the caller, is the stop signal that
 * Disconnect clears before it waits for the reader to end.
 */
namespace PLPendant
{
    using System;
    using System.Threading;
    using ZennoRix.Communication;
    using ZennoRix.Devices;

    /// <summary>
    /// Device manager of the pendant: opens its FTDI link and reads its state packets on a thread
    /// of its own, handing each on as a PendState.
    /// </summary>
    public class PendCtl
    {
        private CommFTDI mComm;
        private Thread mReader;
        private volatile bool mRunning;

        /// <summary> Where PendCtl writes what it does; null writes nothing. </summary>
        public Logger Logger { get; set; }

        /// <summary> Raised on the reading thread for each state packet. </summary>
        public event Action<PendState> StateReceived;

        public bool Connect( DevDescr pDev )
        {
            if( pDev == null )
            {
                // A null device, which Plugin.PostInit passes when no FTDI device was found, is
                // thrown as an error rather than returned as false.
                throw new EMediaException( EMediaException.NoDevSel );
            }
            Log( "connecting " + pDev.SerialStr );
            mComm = new CommFTDI();
            try
            {
                if( !mComm.open( pDev.SerialStr ) )
                {
                    Log( "cannot open " + pDev.SerialStr );
                    // A device that would not open gives false, and no reader thread is started.
                    return false;
                }
            }
            catch( CommException e )
            {
                Log( "cannot configure " + pDev.SerialStr + ": " + e.Message );
                // mComm stays assigned here, so a later Disconnect still closes it.
                throw new EMediaException( EMediaException.CantConfigure );
            }
            mRunning = true;
            mReader = new Thread( ReadStates );
            mReader.IsBackground = true;
            mReader.Start();
            Log( "connected " + pDev.SerialStr );
            return true;
        }

        public void Disconnect()
        {
            // Cleared before Join so that the reader's loop ends; the link is closed only after
            // the thread has stopped, so no read runs against a closed link.
            mRunning = false;
            if( mReader != null )
            {
                mReader.Join();
                mReader = null;
            }
            if( mComm != null )
            {
                mComm.close();
                mComm = null;
                Log( "disconnected" );
            }
        }

        private void ReadStates()
        {
            try
            {
                while( mRunning )
                {
                    byte[] _packet = mComm.read( PendState.Size );
                    // Null means no whole packet has come yet; the 5 ms wait keeps the poll from
                    // spinning.
                    if( _packet == null )
                    {
                        Thread.Sleep( 5 );
                        continue;
                    }
                    PendState _state = new PendState( _packet, DateTime.Now );
                    Log( String.Format( "state: encoder {0}, axis {1}, pressed {2}, held {3}, knob {4}",
                        _state.EncPos, _state.ActiveAxis, _state.ButPressed, _state.ButActive, _state.FRO ) );
                    // Copied to a local so that a handler removed between the check and the call
                    // cannot leave a null delegate to invoke.
                    Action<PendState> _handler = StateReceived;
                    if( _handler != null )
                    {
                        _handler( _state );
                    }
                }
            }
            catch( CommException e )
            {
                // A link error ends the thread quietly, and mRunning stays true until Disconnect.
                Log( "reading stopped: " + e.Message );
            }
        }

        private void Log( string pLine )
        {
            Logger _log = Logger;
            if( _log != null )
            {
                _log.Write( pLine );
            }
        }
    }
}
