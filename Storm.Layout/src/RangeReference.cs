/*
 * Builds the text of a range reference by formatting the range's first cell and its last cell with
 * the same reference type and joining them with a colon.
 */
using System;
using static Storm.Layout.LayoutUtils;

namespace Storm.Layout
{
    public class RangeReference : WithValue
    {
        private readonly IRange _range;
        private readonly ReferenceType _referenceType;
        
        public RangeReference(IRange range, ReferenceType type = ReferenceType.Floating)
        {
            _range = range;
            _referenceType = type;
        }

        /// <summary>
        /// The last cell is the start offset by Height - 1 and Width - 1, so a range three high and
        /// two wide at B2 offsets by 2 and 1.
        /// </summary>
        public String Value =>
            //If I have a range at B2:C4, I want B2
            AddressOf(_range.Position, _referenceType)
                //Colon
                + ":"
                //And C4
                + AddressOf(_range.Position.Offset(_range.Height - 1, _range.Width - 1), _referenceType);
    }
}
