/*
 * Native code passes in pointers to its device, status, configuration and input blocks at
 * construction. ApplyConfig has to store a PendConfig before Connect, because Connect reads its
 * logging flag. Connect creates the PendCtl device manager and subscribes UpdateConfiguration to
 * its StateReceived event. Every received PendState then goes through that method, which compares
 * it with the previous button words, axis and encoder position kept in fields and passes the
 * derived values on. Failures are written back into native memory by reportStatus, using messages
 * looked up by key in the PLPend.Messages resources.
 */
namespace PLPend.Support
{
    using System;
    using System.IO;
    using System.Resources;
    using System.Runtime.InteropServices;

    using PLPendant;
    using ATL;
    using ZennoRix.Devices;

    /*  PendantController has the following tasks:
    *   - receiving pendant state updates and deriving button changes, the active axis and the velocity
    *   - connecting the pendant device
    *   - reporting errors on that device in the native status
    *   - turning logging on or off according to the configuration
    */
    public unsafe partial class PendantController : IDisposable
    {
        /// <summary>
        /// Single-bit masks, each a distinct power of two, for the button words of a pendant state.
        /// </summary>
        private static uint mButtonsCDA  = 128;
        private static uint mButtonReset = 64;

        private static uint mButtonYellow = 32;
        private static uint mButtonBlue   = 16;
        private static uint mButtonGreen  = 8;
        private static uint mButtonOrange = 4;
        private static uint mButtonHome   = 2;
        private static uint mButtonSafety = 1;

        private NativeDevice*   mDevice;       // pointer to native device data
        private NativeStatus*   mStatus;       // pointer to native status data
        private NativeConfig*   mConfig;       // pointer to native configuration data
        private NativeInput*    mInput;        // pointer to native input data
        private PendCtl         mPenCtl;            // device manager
        private PendConfig      mPenConfig;         // device configuration parameters
        private ResourceManager mResManager;
        private Logger          mLog;
   
        private string[]    mAxisNames;
        /// <summary>
        /// Stays zero until the first state arrives; UpdateConfiguration then sets it to 1 and
        /// seeds the position and time baseline.
        /// </summary>
        private int         mRange;
        private int         mPen;
        /// <summary>
        /// Pressed bits already seen as no longer active, kept across updates so that each release
        /// is reported once.
        /// </summary>
        private int         mButtonPer;
        /// <summary>
        /// ButActive word of the previous update, compared with the new one to find buttons that
        /// became active or inactive.
        /// </summary>
        private int         mButtons;
        /// <summary>
        /// Encoder position and receive time of the previous update, used as the baseline for the
        /// velocity.
        /// </summary>
        private int         mRegPos;
        private DateTime    mRegTime;
        private bool        mIsMoving;
        private uint        mMaxAxis;
        /// <summary>
        /// Axis index 0 to 3 from the last update, or -1 when the reported axis is outside 2 to 5.
        /// </summary>
        private int         mAxis;
        private bool        mIsConnected;
        private static int  mMoveDelay    = 200;
        private static int  mMaxIdle      = 1000;

        /// <summary>
        /// Handler for each PendState from the device manager. It derives buttons, axis and
        /// velocity only once a configuration is present, but it moves the position and time
        /// baseline forward on every call.
        /// </summary>
        private void UpdateConfiguration( PendState pState )
        {
            // store the start time for the first time
            if( mRange == 0 )
            {
                // First sample only: the baseline is seeded from this state, and mRange records
                // that this has happened.
                mRegPos = pState.EncPos;
                mRegTime = pState.RecvTime;
                mRange = 1;
            }
            if( mPenConfig != null )
            {
                uint _ax = pState.ActiveAxis;
                // Pressed bits that were already recorded as released last time; mButtonPer is
                // rebuilt from these and the new releases below.
                int _butdown = (int)pState.ButPressed & mButtonPer;
                int _butup;
                int _released;
                int _butprev;
                double _vel, _delta;
   
                // compute bits that have been released
                mButtonPer = _butdown;
                _butup = (~(int)pState.ButActive) & (int)pState.ButPressed;
                // A release is reported once. With green (8) pressed but not active and mButtonPer
                // 0, _butup is 8 and _released is 8. On the next identical state _butdown is 8, so
                // _released becomes 0.
                _released = ~_butdown & _butup;
                mButtonPer |= _butup;

                // now get the buttons that changed 
                _butprev = mButtons;
                uint _active = pState.ButActive;
                // Edge detection against the previous active word: with previous 5 and active 6,
                // _new is 2 (became active) and _left is 1 (became inactive).
                int _new = (~_butprev & (int)_active);
                int _left = (int)~_active & _butprev;
                mButtons = (int)_active;    
                
                // find the active axis
                int _newax = -1;
                // Reported axes 2 to 5 map in reverse to indices 3 to 0, the index range of
                // mAxisNames; any other value leaves -1.
                if( _ax >= 2 && _ax <= 5 )
                {
                    _newax = 5 - (int)_ax;
                }

                // compute the velocity in encoder units per second
                TimeSpan _elapsed = pState.RecvTime.Subtract( mRegTime );
                _delta = ( pState.EncPos - mRegPos );
                // Encoder units per second: a delta of 50 over 25 ms gives 50 / 25 * 1000 = 2000.
                _vel = _delta / _elapsed.TotalMilliseconds * 1000;
                
                // on axis change the move has to be restarted
                if( _newax != mAxis )
                {
                    // Runs while mAxis still holds the previous axis, before the assignment below.
                    ResendCommand();
                }
                mAxis = _newax;

                HandleButtons( _released, _new, _left );

                SetLight( (int)pState.FRO );
                // update the tracker
                UpdatePendant( pState.EncPos, _vel );
            }
            // Updated outside the configuration check, so the next velocity covers only the
            // interval since the preceding sample.
            mRegTime = pState.RecvTime;
            mRegPos = pState.EncPos;
        }

        /// <summary>
        /// Same axis-change rule as in UpdateConfiguration: resend when the index differs, then
        /// store it.
        /// </summary>
        private void ChangeAxis( int pNewAxis )
        {
            if( pNewAxis != mAxis )
            {
                ResendCommand();
            }
            mAxis = pNewAxis;
        }

        /// <summary>
        /// Turns a device exception into a localized message by mapping its Case to a resource key,
        /// with FTDIUnknown for any unlisted case.
        /// </summary>
        private string trError( EMediaException theEx )
        {
            string _str;
            switch ( theEx.Case )
            {
                case EMediaException.NoData : _str = mResManager.GetString( "FTDINoData" );
                    break;
                case EMediaException.CantEnumerate : _str = mResManager.GetString( "FTDIEnumerate" );
                    break;
                case EMediaException.NoDevSel : _str = mResManager.GetString( "FTDINoDevSel" );
                    break;
                case EMediaException.CantConfigure : _str = mResManager.GetString( "FTDIConfigure" );
                    break;
                case EMediaException.Closing : _str = mResManager.GetString( "FTDIClosing" );
                    break;
                case EMediaException.ReadingError : _str = mResManager.GetString( "FTDIRead" );
                    break;
                case EMediaException.WritingError : _str = mResManager.GetString( "FTDIWrite" );
                    break;
                case EMediaException.OtherReason : _str = mResManager.GetString( "FTDICommon" );
                    break;
                case EMediaException.Closed : _str = mResManager.GetString( "FTDIClosed" );
                    break;
                default : _str = mResManager.GetString( "FTDIUnknown" );
                    break;
            }
            // A non-negative Line appends the source location, for example "message,
            // Source.cpp(42)".
            if( theEx.Line >= 0 )
            {
                _str = _str + ", " + theEx.File + "(" + theEx.Line + ")";
            }
            return _str;
        }

        private void Update()
        {
        }

        /// <summary>
        /// Set the status text and the error flag in native memory.
        /// </summary>
        private void reportStatus( string theMsg, bool err )
        {
            // The status string sits at a fixed byte offset inside the native status block and is
            // assigned through the native string helper. The error flag further down is OR-ed in,
            // so once it is set, a later call with err false leaves it set.
            void* _status = (sbyte*)mStatus + 1161996;
            if( _status != null )
            {
                // The ANSI copy lives on the unmanaged heap. Its length is counted up to the
                // terminating zero, and it is freed right after the native assignment.
                sbyte* _str = (sbyte*)Marshal.StringToHGlobalAnsi( theMsg ).ToPointer();
                int _len = 0;
                if( _str != null )
                {
                    while( _str[_len] != 0 )
                    {
                        _len++;
                    }
                }
                NativeMethods.AssignString( (ATL.StringData*)_status, _str, _len );
                Marshal.FreeHGlobal( (IntPtr)_str );
            }
            *((sbyte*)mDevice + 166367) |= (sbyte)( err ? 0x01 : 0x00 );

            *( (sbyte*)mStatus + 1162184 ) = 0;
        }

        /// <summary>
        /// Uses the axis currently stored in mAxis.
        /// </summary>
        private void StartTracker( int pActive, double pVel )
        {
            StartTracker( pActive, pVel, mAxis );
        }

        /// <summary>
        /// The caller owns the returned unmanaged ANSI string and must release it with
        /// Marshal.FreeHGlobal.
        /// </summary>
        private sbyte* TrMarshalString( string pStr )
        {
            IntPtr _ptr = Marshal.StringToHGlobalAnsi( pStr );
            return (sbyte*)_ptr.ToPointer();
        }

        /// <summary>
        /// Constructor stores the native instances used for reporting the status.
        /// </summary>
        public PendantController( NativeDevice* pDevice, NativeStatus* pStatus, NativeConfig* pConfig, NativeInput* pInput )
        {
            mDevice = pDevice;
            mStatus = pStatus;
            mConfig = pConfig;
            mInput = pInput;
            
            mPenCtl = null;
            mPenConfig = null;
            mRange = 0;
            mPen = 0;
            mButtonPer = 0;
            mButtons = 0;
            mIsMoving = false;
            mMaxAxis = 0;
            // Messages are looked up by key in the PLPend.Messages resources embedded in this
            // assembly.
            mResManager = new ResourceManager( "PLPend.Messages", GetType().Assembly );
            // Axis names indexed 0 to 3, matching the indices derived in UpdateConfiguration.
            mAxisNames = new string[] { "x", "y", "z", "a" };
            
            // create logger
            mLog = new Logger( "PLPendant", "PLPendant  MelriTo RND  v.1.0.62" );
        }

        private void StopTracker()
        {
            mPenCtl.Disconnect();
        }

        /// <summary>
        /// A false return from PendCtl.Connect and a thrown EMediaException both end in an error
        /// status. Only the exception path also disconnects.
        /// </summary>
        public void Connect( DevDescr pDev )
        {
            try
            {
                mPenCtl = new PendCtl();
                // Subscribed before connecting, so states that arrive during or right after
                // Connect already reach the handler.
                mPenCtl.StateReceived += UpdateConfiguration;
                mPenCtl.Logger = mPenConfig.Logging ? mLog : null;
                if( ! mPenCtl.Connect( pDev ) )
                {
                   reportStatus( mResManager.GetString( "statInitFail" ), true );
                }
            }
            catch( EMediaException e )
            {
                mPenCtl.Disconnect();   // jump off
                reportStatus( mResManager.GetString( "statInitFail" ) + ": " + trError( e ), true );
            }
        }

        /// <summary>
        /// Any exception is swallowed, including the one raised when Connect never created mPenCtl,
        /// so shutdown paths can call this without a guard.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                mPenCtl.Disconnect();
            }
            catch( Exception )
            {
            }
        }

        /// <summary>
        /// Stores the configuration for later reads. When a device manager already exists, the
        /// logger is switched at once; otherwise Connect applies it.
        /// </summary>
        public void ApplyConfig( PendConfig pCfg )
        {
            mPenConfig = pCfg;
            // only if already connected
            if( mPenCtl != null )
            {
                // turn logging on or off
                mPenCtl.Logger = pCfg.Logging ? mLog : null;
            }
        }

        public void NotifyButtons( int pVal )
        {
            // not used
        }

        /// <summary>
        /// Perform major cleanup of managed resources.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            // Only the device manager is released here; the native blocks passed to the
            // constructor are not freed by this class.
            if ( disposing && mPenCtl != null )
            {
                mPenCtl.Disconnect();
            }
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }
    }
}
