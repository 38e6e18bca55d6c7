namespace QuadeRex.Collections
{
    /// <summary>
    /// A <see cref="CircularList{T}"/> of nullable booleans.
    /// </summary>
    public class TriStateCircularList : CircularList<bool?>
    {
        public TriStateCircularList(int capacity)
            : base(capacity)
        {
        }
    }
}
