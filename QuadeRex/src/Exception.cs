using System;

namespace QuadeRex;

//
// An exception of the kind that TArgs names, so that callers can catch that kind alone.
//

public class Exception<TArgs> : Exception where TArgs : ExceptionArgs
{
   public Exception( string message ) : base( message )
   {
   }

   public Exception( string message, Exception innerException ) : base( message, innerException )
   {
   }
}
