using System.Collections.Generic;
using System.Linq;
using Storm.Layout;

namespace Storm.Ui
{
    public partial class SelectedSymbol
    {
        /// <summary>
        /// Moves the fields named <paramref name="fieldNames"/>, in their order, before or next to the field whose key
        /// is <paramref name="targetKey"/>. False when the target is not among the fields or nothing moves.
        /// </summary>
        public bool MoveFields(string[] fieldNames, string targetKey, RelativePosition position)
        {
            var moved = _fieldStates.Where(s => fieldNames.Contains(s.Field.Name) && s.Field.Key != targetKey).ToList();
            var order = _fieldStates.Except(moved).ToList();
            int target = order.FindIndex(s => s.Field.Key == targetKey);
            if (moved.Count == 0 || target < 0)
                return false;

            order.InsertRange(position == RelativePosition.NextTo ? target + 1 : target, moved);
            Reorder(order);
            return true;
        }

        /// <summary>
        /// Puts the fields named <paramref name="fieldNames"/> in that order, in the places they hold; the others stay.
        /// </summary>
        public void SetFieldOrder(string[] fieldNames)
        {
            var named = fieldNames.Select(n => _fieldStates.FirstOrDefault(s => s.Field.Name == n)).Where(s => s != null).ToList();
            var order = _fieldStates.ToList();
            var places = order.Select((s, i) => (s, i)).Where(x => named.Contains(x.s)).Select(x => x.i).ToList();
            for (int i = 0; i < places.Count; i++)
                order[places[i]] = named[i];
            Reorder(order);
        }

        /// <summary>
        /// Brings the fields in the given order by moves only (the field list's views follow moves).
        /// </summary>
        private void Reorder(IList<FieldState> order)
        {
            for (int i = 0; i < order.Count; i++)
            {
                int from = _fieldStates.IndexOf(order[i]);
                if (from != i)
                    _fieldStates.Move(from, i);
            }
        }
    }
}
