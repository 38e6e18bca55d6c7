using System;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Represents an empty quote.
    /// </summary>
    public sealed class EmptyQuote : Quote
    {
        private readonly string _symbol;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmptyQuote"/> class without a symbol.
        /// </summary>
        public EmptyQuote() : this(default(string))
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="EmptyQuote"/> class with the given symbol.
        /// </summary>
        /// <param name="symbol">The quotes's symbol.</param>
        public EmptyQuote(string symbol, SynchronizationStatus status = SynchronizationStatus.Stable, string errorMessage = null)
        {
            _symbol = symbol;
            Status = status;
            ErrorMessage = errorMessage;
            this.Fields = EmptyQuoteHelpers.GetFieldsForSymbol(_symbol);
        }

        #region IDisposable

        void IDisposable.Dispose()
        {
        }

        #endregion

        #region FieldValueReader

        public T Get<T>(Field<T> field)
        {
            if ((Field)field == (Field)Data.Fields.Symbol) return (T)(object)_symbol; else return default;
        }

        public object GetSlow(Field field)
        {
            if (field == (Field)Data.Fields.Symbol) return _symbol; else return null;
        }

        #endregion

        #region WithSynchronizationStatus

        public SynchronizationStatus Status { get; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { }
            remove { }
        }

        public string ErrorMessage { get; }

        #endregion

        #region Quote

        public event Action<Ellevo.Data.Quote, Ellevo.Data.Field> Changed
        {
            add { }
            remove { }
        }

        public event Action<Ellevo.Data.Quote> FieldsChanged
        {
            add { }
            remove { }
        }

        public IEnumerable<Field> Fields { get; }

        #endregion
    }
}
