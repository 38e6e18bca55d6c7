using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Helpers to obtain common derivations. 
    /// </summary>
    public static class CommonDerivations
    {
        #region Average

        /// <summary>
        /// Average derivation. 
        /// </summary>
        public sealed class Average : DualFieldDerivation
        {
            public Average(Field field1, Field field2) : base(field1, field2)
            {
            }
        }

        #endregion
    }
}
