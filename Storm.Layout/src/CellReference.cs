/*
 * Turns a cell into a spreadsheet address once its parent range has a position, and falls back to
 * the cell's own value until then.
 */
namespace Storm.Layout
{
	public class CellReference : WithValue
	{
		private readonly Cell _cell;
		private readonly ReferenceType _type;

		public CellReference(Cell cell, ReferenceType type = ReferenceType.Absolute)
		{
			_cell = cell;
			_type = type;
		}

		#region WithValue Members

		public string Value
		{
			get
			{
				var parentRange = _cell.Parent;
				if (parentRange == null || parentRange.Position == null)
				{
					return _cell.Value;
				}

				// A relative reference takes the range's X and the cell's own Y unshifted.
				// Otherwise the cell is offset by the range origin: a range at (2,3) and a cell at
				// (1,4) give (3,7).
				var pos = _type == ReferenceType.Relative ? new Point(parentRange.Position.X, _cell.Position.Y) : parentRange.Position.Offset(_cell.Position);
				// Inside a transposed range the reference kind is transposed as well.
				var type = parentRange.IsTransposed ? _type.Transpose() : _type;
				return LayoutUtils.AddressOf(pos, type);
			}
		}
		#endregion
	}
}
