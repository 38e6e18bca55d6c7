/*
 * Stores a fixed number of nullable bools at two bits each, four to a byte, using TriStateBool's
 * codes. Element i lives in byte i/4 at bit offset 2*(i%4), so the first element of each byte sits
 * in its lowest two bits. Enumeration walks the bytes in order and shifts each one right to yield
 * values in index order, and CopyTo relies on that order.
 */
using QuadeRex.Diagnostics;

using System.Collections;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
    public class TriStateArray : IEnumerable<bool?>
    {
        private readonly byte[] _store;

        // Perf notes: Using System.Collections.BitArray is several times faster than using an array of bools but it only supports nulls (of type object) instead of bool? so this is a modified implementation of that idea

        public TriStateArray(int length)
        {
            // Rounds up to whole bytes: length 10 gives 10>>2 = 2 and 10&3 = 2, so 3 bytes. Fresh
            // bytes are zero, the False code, so every element starts as false.
            ExceptionHelpers.ThrowIfNegative(length, nameof(length));

            this.Length = length;
            
            // ReSharper disable once PossibleLossOfFraction
            int arrayLength = length >> 2;
            if((length & 3) != 0) arrayLength++;
            this._store = new byte[arrayLength];
        }

        public int Length { get; }

        public bool? this[int index]
        {
            get
            {
                ExceptionHelpers.ThrowIfIndexOutOfRange(index, Length);

                // Index 6 maps to byte 1 with shift 4, bits 4 and 5; the shift binds tighter than
                // the mask, so the byte is shifted before masking.
                int arrayIndex = index >> 2;
                int shift = (index & 3) << 1;
                return TriStateBool.FromBinary(this._store[arrayIndex] >> shift & 3);
            }

            set
            {
                ExceptionHelpers.ThrowIfIndexOutOfRange(index, Length);

                int arrayIndex = index >> 2;
                int shift = (index & 3) << 1;
                int val = this._store[arrayIndex];
                // Clears only this element's two bits before ORing in the new code, leaving the
                // other three elements in the byte unchanged.
                val &= ~(3 << shift);
                val |= TriStateBool.ToBinary(value) << shift;
                this._store[arrayIndex] = (byte)val;
            }
        }

        public void CopyTo(bool?[] array, int index)
        {
            ExceptionHelpers.ThrowIfNull(array, nameof(array));
            ExceptionHelpers.ThrowIfNegative(index, nameof(index));

            // Length 5 into an 8-slot array at index 4 needs 9 slots and throws.
            if (index + Length > array.Length)
            {
                ExceptionHelpers.ThrowArgument
                (
                    nameof(index),
                    "The number of elements in the source Array is greater than the available space from index to the end of the destination array."
                );
            }

            foreach (var item in this)
            {
                array[index] = item;
                index++;
            }
        }

        public IEnumerator<bool?> GetEnumerator()
        {
            return Enumerate().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Enumerate().GetEnumerator();
        }
        
        private IEnumerable<bool?> Enumerate()
        {
            // A zero length yields nothing without touching the empty store.
            if (Length <= 0) return EmptyArray<bool?>.Instance;

            // When the length is a multiple of four every byte is full, so the simpler enumerator
            // is used.
            return this.Length % 4 == 0
                    ? EnumeratePacked(this._store)
                    : EnumeratePackedEx(this._store, Length);
        }

        private static IEnumerable<bool?> EnumeratePacked(byte[] store)   // In contrast to EnumeratePackedEx, the loop can be unrolled here because there are 4 values per byte
        {
            foreach(byte b in store)
            {
                byte val = b;
                // Each shift moves the next element into the low two bits.
                yield return TriStateBool.FromBinary(val & 3); val >>= 2;
                yield return TriStateBool.FromBinary(val & 3); val >>= 2;
                yield return TriStateBool.FromBinary(val & 3); val >>= 2;
                yield return TriStateBool.FromBinary(val & 3);
            }
        }

        private static IEnumerable<bool?> EnumeratePackedEx(byte[] store, int length)
        {
            // All bytes except the last are full.
            int iterationCount = store.Length - 1;
            for(int i = 0; i < iterationCount; ++i)
            {
                byte val = store[i];
                yield return TriStateBool.FromBinary(val & 3); val >>= 2;
                yield return TriStateBool.FromBinary(val & 3); val >>= 2;
                yield return TriStateBool.FromBinary(val & 3); val >>= 2;
                yield return TriStateBool.FromBinary(val & 3);
            }

            byte lastVal = store[iterationCount];
            // Yields length&3 values from the last byte: length 10 leaves 2, so rest starts at 1
            // and the loop runs for 1 and 0.
            int rest = (length == 0 ? 3 : (length & 3) - 1);
            for(; rest >= 0; --rest)
            {
                yield return TriStateBool.FromBinary(lastVal & 3); lastVal >>= 2;
            }
        }
    }
}
