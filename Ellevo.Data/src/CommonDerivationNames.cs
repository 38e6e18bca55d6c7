namespace Ellevo.Data
{
	/// <summary>
	/// Common symbol derivation names.
	/// </summary>
	public static class CommonDerivationNames
	{
        #region Average
        
		/// <summary>
		/// Derivation name for average. 
		/// </summary>
		public const string Average = "AVERAGE";
        #endregion
    }
}
