using System;
using System.Collections.Generic;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Result of an insert operation.
    /// </summary>
    public class InsertResult
    {
        /// <summary>
        /// Gets or sets the number of cells affected by the insert.
        /// </summary>
        public int NumberOfCells { get; set; }

        /// <summary>
        /// Gets or sets the range where the insert took place.
        /// </summary>
        public Rect Range { get; set; }

        /// <summary>
        /// Gets or sets the actions to execute after a range has been printed and inserted.
        /// </summary>
        public List<Func<int>> Actions { get; set; }

        /// <summary>
        /// Executes all insert actions.
        /// </summary>
        public void Execute()
        {
            foreach (Func<int> action in Actions)
            {
                action();
            }
        }
    }
}
