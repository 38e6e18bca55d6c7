using System.Collections.Generic;

namespace Storm.Ui
{
    /// <summary>
    /// The fields the quote window selects first, per field set.
    /// </summary>
    internal interface IQuoteDefaultFieldsProvider
    {
        IDictionary<string, FieldSetDefaultFields> DefaultFields { get; }
    }
}
