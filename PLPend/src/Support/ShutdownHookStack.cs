/*
 * A single process-wide stack of EventHandler hooks, filled through Register and run when the
 * application domain unloads or the process exits. The private constructor subscribes one handler
 * to both events. The static lock serialises pushing against running, so no hook can be added
 * while the stack is being walked. Hooks are not popped after they run, so each raised event walks
 * the whole stack again.
 */
namespace PLPend.Support
{
   using System;
   using System.Collections;
   using System.Security;
   using System.Threading;
   using System.Runtime.ConstrainedExecution;
   using System.Runtime.CompilerServices;

   internal class ShutdownHookStack
      : Stack
   {
      private static readonly object synchLock = new object();
      /// <summary>
      /// Created by the static initializer, so both events are subscribed once, when the type is
      /// first used.
      /// </summary>
      internal static readonly ShutdownHookStack Instance = new ShutdownHookStack();

      [System.Security.SecuritySafeCritical]
      internal void Register( EventHandler method )
      {
         bool _lockTaken = false;

         RuntimeHelpers.PrepareConstrainedRegions();
         try
         {
            RuntimeHelpers.PrepareConstrainedRegions();
            // _lockTaken becomes true only if the lock was actually taken, so the finally block
            // exits only in that case.
            Monitor.Enter( synchLock, ref _lockTaken );
            // Prepares the hook ahead of time so it can run from the constrained region at
            // shutdown.
            RuntimeHelpers.PrepareDelegate( method );
            Push( method );
         }
         finally
         {
            if ( _lockTaken )
            {
               Monitor.Exit( synchLock );
            }
         }
      }

      /// <summary>
      /// An explicit static constructor keeps the type from being marked beforefieldinit, so
      /// Instance is created exactly when the type is first touched.
      /// </summary>
      [SecurityCritical]
      static ShutdownHookStack()
      {
      }

      [System.Security.SecuritySafeCritical]
      private ShutdownHookStack()
      {
         EventHandler _method = new EventHandler( MyDomainUnload );

         AppDomain.CurrentDomain.DomainUnload += _method;

         AppDomain.CurrentDomain.ProcessExit += _method;
      }

      [SecurityCritical]
      [PrePrepareMethod]
      private void MyDomainUnload( object sender, EventArgs e )
      {
         bool _lockTaken = false;

         RuntimeHelpers.PrepareConstrainedRegions();
         try
         {
            RuntimeHelpers.PrepareConstrainedRegions();
            Monitor.Enter( synchLock, ref _lockTaken );
            // Stack enumeration starts at the top, so the hook registered last runs first.
            IEnumerator enumerator = GetEnumerator();
            while ( enumerator.MoveNext() )
            {
               ( (EventHandler)enumerator.Current ).Invoke( sender, e );
            }
         }
         finally
         {
            if ( _lockTaken )
            {
               Monitor.Exit( synchLock );
            }
         }
      }
   }
}
