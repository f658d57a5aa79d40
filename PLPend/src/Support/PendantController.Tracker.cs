namespace PLPend.Support
{
    using System;

    /*  What PendantController hands the host, written at fixed byte offsets into its blocks:
    *   NativeConfig +0  jog on (int, 1 on, 0 off)
    *                +4  jog axis (int, index into mAxisNames)
    *                +8  jog velocity (double, encoder units per second)
    *   NativeInput  +0  buttons held down (int, the button masks)
    *                +4  releases, one int counter per button, in the order of the mask bits
    *                +36 feed-rate-override knob (int)
    */
    public unsafe partial class PendantController
    {
        private DateTime mMoveTime;     // when the handwheel last turned

        private void StartTracker( int pActive, double pVel, int pAxis )
        {
            sbyte* _jog = (sbyte*)mConfig;
            *(int*)( _jog + 4 ) = pAxis;
            *(double*)( _jog + 8 ) = pVel;
            *(int*)_jog = pActive;
            mIsMoving = pActive != 0;
        }

        private void ResendCommand()
        {
            if( mIsMoving )
            {
                StartTracker( 0, 0.0 );
            }
        }

        /// <summary>
        /// The jog runs while an axis is selected and the handwheel turns, and ends once the wheel
        /// has stood still for longer than mMoveDelay.
        /// </summary>
        private void UpdatePendant( int pEncPos, double pVel )
        {
            DateTime _now = DateTime.Now;
            if( pEncPos != mRegPos )
            {
                mMoveTime = _now;
                if( mAxis >= 0 )
                {
                    StartTracker( 1, pVel );
                }
            }
            else if( mIsMoving && _now.Subtract( mMoveTime ).TotalMilliseconds > mMoveDelay )
            {
                StartTracker( 0, 0.0 );
            }
        }

        private void HandleButtons( int pReleased, int pNew, int pLeft )
        {
            uint[] _masks = { mButtonSafety, mButtonHome, mButtonOrange, mButtonGreen,
                              mButtonBlue, mButtonYellow, mButtonReset, mButtonsCDA };
            int* _buttons = (int*)mInput;
            _buttons[0] = ( _buttons[0] | pNew ) & ~pLeft;
            for( int i = 0; i < _masks.Length; i++ )
            {
                if( ( pReleased & _masks[i] ) != 0 )
                {
                    _buttons[1 + i]++;
                }
            }
        }

        private void SetLight( int pValue )
        {
            *(int*)( (sbyte*)mInput + 36 ) = pValue;
        }
    }
}
