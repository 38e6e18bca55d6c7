namespace QuadeRex.Collections
{
    public interface IReorderableCollection<T>
    {
        int Count { get; }

        void Move(int oldIndex, int newIndex);
    }
}
