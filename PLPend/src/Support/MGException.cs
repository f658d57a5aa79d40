/*
 * Exception types for a native module that fails to load. NestedModuleException adds a second
 * exception raised after the primary one, carries it through serialization under the key
 * NestedException, and prints both in ToString; NestedFailureMessage is ready-made text for that
 * case.
 */
namespace PLPend.Support
{
	using System;
	using System.Runtime.Serialization;
	using System.Security;

	[Serializable]
	internal class NativeModuleException
      : System.Exception
	{
	   public const string NestedFailureMessage = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

	   // Because a class that derives from Exception is serializable
	   // the serialization connstructor is required.
	   protected NativeModuleException( SerializationInfo info, StreamingContext context )
	   : base( info, context )
	   {
	   }

	   public NativeModuleException( string message, Exception innerException )
	   : base( message, innerException )
	   {
	   }

	   public NativeModuleException( string message )
	   : base( message )
	   {
	   }
	}


	[Serializable]
	internal class NestedModuleException
      : NativeModuleException
	{
	   /// <summary>
	   /// Format used by ToString: {0} is the exception type, {1} the message, {2} the primary
	   /// (inner) exception and {3} the nested one, each inside its own start and end markers.
	   /// </summary>
	   private const string mDetailedText =
         "\n" +
         "{0}: {1}\n" +
         "--- Start of primary exception ---\n" +
         "{2}\n" +
         "--- End of primary exception ---\n" +
         "\n" +
         "--- Start of nested exception ---\n" +
         "{3}\n" +
         "--- End of nested exception ---\n";

	   private Exception                               mNestedException;

	   protected NestedModuleException( SerializationInfo info, StreamingContext context )
	   : base( info, context )
	   {
	      // Reads back the value that GetObjectData stores, so the key string has to match in both
	      // places.
	      mNestedException = (Exception)info.GetValue( "NestedException", typeof( Exception ) );
	   }

	   public NestedModuleException( string message, Exception innerException, Exception nestedException )
	   : base( message, innerException )
	   {
	      mNestedException = nestedException;
	   }

	   public Exception NestedException
	   {
	      get
	      {
	         return ( mNestedException );
	      }

	      set
	      {
	         mNestedException = value;
	      }
	   }

	   public override string ToString()
	   {
	      // A null message or a missing exception prints as empty text between its markers.
	      return String.Format( mDetailedText, GetType(), Message ?? String.Empty,
	         InnerException != null ? InnerException.ToString() : String.Empty, NestedException != null ? NestedException.ToString() : String.Empty );
	   }

	   /// <summary>
	   /// Adds the nested exception after the base fields, so it survives serialization together
	   /// with the inner exception.
	   /// </summary>
	   [SecurityCritical]
	   public override void GetObjectData( SerializationInfo info, StreamingContext context )
	   {
	      base.GetObjectData( info, context );

	      info.AddValue( "NestedException", NestedException, typeof( Exception ) );
	   }
	} // class NestedModuleException
}
