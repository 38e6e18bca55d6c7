/*
 * Named integer ids that tell a static source from a live one.
 */
namespace Storm.NewRtd
{
    internal static class Sources
    {
        public const int Static = 1;
        public const int Live = 2;
    }
}
