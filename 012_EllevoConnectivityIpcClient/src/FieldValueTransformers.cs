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

            public void Init()
            {
                _last = null;
            }

            public void Transform(ref FieldValue fieldValue)
            {
                DateTime? value = fieldValue.ToDateTime();

                if (_last != null && value == _last)
                    fieldValue = new FieldValue(new DateTime(value.Value.Ticks + 1));

                _last = value;
            }
        }
    }
}
