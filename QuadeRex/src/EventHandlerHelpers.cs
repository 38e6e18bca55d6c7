using System;

namespace QuadeRex;

public static class EventHandlerHelpers
{
   //
   // Raises the event, if anyone listens.
   //

   public static void Fire<T>( this EventHandler<T> handler, object sender, T e ) => handler?.Invoke( sender, e );
}
