namespace QuadeRex.Collections
{
	public readonly partial struct ReadOnlySlice<T>
	{
		public partial struct Enumerator
		{
			public T Current => _array[_currentIndex];
		}
	}
}
