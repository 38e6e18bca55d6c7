/*
 * Represents a one-cell layout range whose cell carries a marker formula named after the range,
 * holding a description, a refresh timestamp in ticks and optional parameters. The cell is built
 * lazily on first read and discarded whenever the timestamp is renewed, so the next read rebuilds
 * it with the new ticks. The Cell property keeps the parent link in step by detaching the old cell
 * and adopting the new one.
 */
using System;
using System.Collections.Generic;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Storm.Layout
{
    public class MarkerRange : IRange
    {
        public string Name { get; }
        private Cell _cell;
        private List<WithValue> _parameters;
        private readonly WithValue _description;
        private DateTime? _refreshTimestamp;

        /// <summary>
        /// Setting the same instance again does nothing, so its parent is not cleared and reset.
        /// </summary>
        private Cell Cell {
            get { return _cell; }
            set {
                if (!ReferenceEquals(_cell, value)) {
                    if (_cell != null) {
                        _cell.Parent = null;
                    }

                    _cell = value;

                    if (_cell != null) {
                        _cell.Parent = this;
                    }
                }
            }
        }

        public MarkerRange(string name, WithValue description, bool shouldTimeStamp = true) {
            ExceptionHelpers.ThrowIfNullOrEmpty(name, nameof(name));

            Name = name;
            _description = description;
            Conditions = new List<FormatCondition>();
            Format = RangeFormat.GetDefault();
            // With timestamping turned off, the stamp is set to one day before now instead.
            PutRefreshTimestamp(shouldTimeStamp ? DateTime.UtcNow : DateTime.UtcNow.AddDays(-1));
        }

        public void AddParameter(WithValue parameter) {
            if (_parameters == null) {
                _parameters = new List<WithValue>();
            }

            _parameters.Add(parameter);
        }

        /// <summary>
        /// Parameters added after the cell exists do not appear in it until the cell is cleared,
        /// either by PutRefreshTimestamp or by setting it to null.
        /// </summary>
        public void AddParameters(IEnumerable<WithValue> parameters) {
            if (_parameters == null) {
                _parameters = new List<WithValue>();
            }

            _parameters.AddRange(parameters);
        }

        public void PutRefreshTimestamp(DateTime? newTimeStamp = null) {
            // Clearing the cell here is what makes the renewed timestamp show up in the formula.
            _refreshTimestamp = newTimeStamp ?? DateTime.UtcNow;
            Cell = null;
        }

        /// <inheritdoc />
        public Cell this[int x, int y] {
            get {
                ThrowIfNonZeros(x, y);
                EnsureCellCreated();

                return Cell;
            }

            set {
                ThrowIfNonZeros(x, y);

                // A cell assigned here replaces the generated one until the next timestamp renewal
                // or null assignment.
                Cell = value;
            }
        }

        private void EnsureCellCreated() {
            if (Cell == null) {
                var formula = new GenericFormula(Name);
                formula.Add(_description ?? StringValue.NoValue);
                formula.Add(new LongValue(_refreshTimestamp?.Ticks));
                if (_parameters.IsNonEmpty()) {
                    formula.AddRange(_parameters);
                }
                Cell = new Cell(formula);
            }
        }

        /// <inheritdoc />
        public RangeFormat Format { get; set; }

        /// <inheritdoc />
        public List<FormatCondition> Conditions { get; set; }

        /// <inheritdoc />
        public Point? Position { get; set; }

        /// <inheritdoc />
        public bool IsTransposed => false;

        /// <inheritdoc />
        public bool IsMerged => false;

        /// <inheritdoc />
        public int Width => 1;

        /// <inheritdoc />
        public int Height => 1;

        /// <inheritdoc />
        public void Rotate() {
        }

        /// <inheritdoc />
        public IRange Transpose(Point origin) {
            return this;
        }

        /// <summary>
        /// Only position (0, 0) exists in this 1-by-1 range; any other position throws.
        /// </summary>
        private static void ThrowIfNonZeros(int x, int y) {
            if (x != 0 || y != 0) {
                ExceptionHelpers.ThrowIndexOutOfRange();
            }
        }
    }
}
