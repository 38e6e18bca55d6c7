using System;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    ///     A collection of custom <see cref="FieldValueTransformer"/> descriptors.
    /// </summary>
    public static class FieldValueTransformers
    {
        /// <summary>
        ///     Buffers a DateTime object for later usage if successively equal, adding a tick.
        /// </summary>
        public static FieldValueTransformer EnsureUniqueSuccessiveDates()
        {
            return new UniqueDateTimeTransformer();
        }

        private sealed class UniqueDateTimeTransformer : FieldValueTransformer
        {
            private DateTime? _last;
            private DateTime? _lastOut;

            public void Init()
            {
                _last = null;
                _lastOut = null;
            }

            public void Transform(ref FieldValue fieldValue)
            {
                DateTime? value = fieldValue.ToDateTime();

                if (_last != null && value == _last)
                {
                    _lastOut = new DateTime(_lastOut.Value.Ticks + 1);
                    fieldValue = new FieldValue(_lastOut.Value);
                }
                else
                    _lastOut = value;

                _last = value;
            }
        }
    }
}
