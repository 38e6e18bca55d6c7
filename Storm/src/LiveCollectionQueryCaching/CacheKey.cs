namespace Storm.LiveCollectionQueryCaching
{
	/// <summary>
	/// Identifies one shared live query result in the <see cref="AdviseCache"/>, whatever its row type.
	/// </summary>
	public abstract class CacheKey
	{
	}
}
