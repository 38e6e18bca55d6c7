using System;

namespace Ellevo.Data.TorriRix
{
    internal partial class FieldValuesIterator : FieldReader
    {
        protected virtual bool TryGet<T>(Field<T> field, int position, out T value)
        {
            var found = Fields.TryGetValue(field.Name, out var info);
            value = found ? Bars[position].Get<T>(info.Index) : default;
            return found;
        }

        protected virtual bool TryGetSlow(Field field, int position, out object value)
        {
            var found = Fields.TryGetValue(field.Name, out var info);
            value = found ? Bars[position].GetSlow(info.Index, info.Type) : null;
            return found;
        }
    }
}
