using System;
using System.Collections.Generic;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// The fields of a symbol by name (aliases included), with its default field.
    /// </summary>
    public interface IFieldCollection<TField> : IEnumerable<TField>
        where TField : struct
    {
        int Count { get; }

        TField? DefaultField { get; }

        bool TryGet(string fieldName, out TField resolvedField);

        Type GetTypeOf(TField field);
    }
}
