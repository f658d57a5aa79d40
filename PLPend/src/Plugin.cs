namespace PLPend
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using PLPend.Support;
    using PLPendant;
    using ZennoRix.Communication;
    using ZennoRix.Devices;

    /// <summary>
    /// The calls the host makes, in its order: SetProfileName, Init, PostInit, then Config when
    /// the user asks for it, and Cleanup at the end.
    /// </summary>
    public static unsafe class Plugin
    {
        /// <summary> The profile's settings lie in NAME.xml in the host's working directory. </summary>
        public static void SetProfileName( string pName )
        {
            AppState.ProfileName = pName;
            AppState.ProfilePath = Path.GetFullPath( pName + ".xml" );
        }

        public static void Init( NativeDevice* pDevice, NativeStatus* pStatus, NativeConfig* pConfig, NativeInput* pInput )
        {
            try
            {
                AppState.Controller = new PendantController( pDevice, pStatus, pConfig, pInput );
                ShutdownHookStack.Instance.Register( ( s, e ) => Cleanup() );
            }
            catch( Exception e )
            {
                throw new NativeModuleException( "The pendant plug-in failed to load", e );
            }
        }

        /// <summary>
        /// Applies the plug-in's section of the profile and connects the first FTDI device found.
        /// </summary>
        public static void PostInit()
        {
            XmlProfile _profile = new XmlProfile( AppState.ProfilePath, "PLPend", false );
            if( File.Exists( AppState.ProfilePath ) )
            {
                _profile.Load();
            }
            AppState.Controller.ApplyConfig( new PendConfig { Logging = _profile.GetBool( "Logging", false ) } );
            List<DevDescr> _found = DiscoveryFTDI.Search( new CommFTDI().GetPorts(), 0 );
            AppState.Controller.Connect( _found.Count > 0 ? _found[0] : null );
        }

        public static void Config()
        {
            using( ConfigDialog _dialog = new ConfigDialog() )
            {
                _dialog.ShowDialog();
            }
        }

        public static void Cleanup()
        {
            PendantController _controller = AppState.Controller;
            AppState.Controller = null;
            if( _controller != null )
            {
                _controller.Dispose();
            }
        }
    }
}
