/*
 * A named worksheet holding table specs. The name must not be null or blank, and the table list
 * must not be null but may be empty.
 */
using System.Collections.Generic;
using QuadeRex.Diagnostics;

namespace Storm.Layout.Spec
{
    public class WorksheetSpec
    {
        public WorksheetSpec(string name, IEnumerable<TableSpecBase> tables)
        {
            ExceptionHelpers.ThrowIfNullOrWhiteSpace(name, nameof(name));
            ExceptionHelpers.ThrowIfNull(tables, nameof(tables));

            Name = name;
            Tables = tables;
        }

        public string Name { get; }

        public IEnumerable<TableSpecBase> Tables { get; }
    }
}
