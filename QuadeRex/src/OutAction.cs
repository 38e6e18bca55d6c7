namespace QuadeRex
{
    /// <summary>
    /// Computes a new value of an int from its current value, and a result besides (see <see cref="InterlockedEx"/>).
    /// </summary>
    public delegate int OutAction<TResult, in TArgument>( int value, TArgument argument, out TResult result );

    /// <summary>
    /// Computes a new value from the current one, and a result besides (see <see cref="InterlockedEx"/>).
    /// </summary>
    public delegate T OutAction<T, TResult, in TArgument>( T value, TArgument argument, out TResult result );
}
