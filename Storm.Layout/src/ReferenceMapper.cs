/*
 * Maps a requested reference type for an output: StormReferenceMapper keeps it unchanged, while
 * ThunderReferenceMapper turns every type into Relative.
 */
namespace Storm.Layout
{
    public abstract class ReferenceMapper
    {
        public abstract ReferenceType Type(ReferenceType type);
    }

    public class StormReferenceMapper : ReferenceMapper
    {
        public override ReferenceType Type(ReferenceType type)
        {
            return type;
        }
    }

    public class ThunderReferenceMapper : ReferenceMapper
    {
        public override ReferenceType Type(ReferenceType type)
        {
            return ReferenceType.Relative;
        }
    }
}
