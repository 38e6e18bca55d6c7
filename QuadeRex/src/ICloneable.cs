using System;

namespace QuadeRex;

public interface ICloneable<out T> : ICloneable
{
   new T Clone( );
}
