using System;
using System.Collections;

namespace QuadeRex;

public sealed class EmptyIterator<T> : Iterator<T>
{
   public static EmptyIterator<T> Instance { get; } = new( );

   private EmptyIterator( )
   {
   }

   public bool IsOnHead => true;

   public T Current => throw new InvalidOperationException( "The iterator has no current item." );

   object IEnumerator.Current => Current;

   public bool MoveNext( ) => false;

   public bool MovePrev( ) => false;

   public Iterator<T> Copy( ) => this;

   public void Reset( )
   {
   }

   public void Dispose( )
   {
   }
}
