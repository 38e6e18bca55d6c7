/*
 * A named workbook holding one or more worksheet specs, with an optional ExcelToolsVersion. The
 * constructor rejects a null or empty name and an empty worksheet list.
 */
using System;
using System.Collections.Generic;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Storm.Layout.Spec
{
    public class WorkbookSpec
    {
        public WorkbookSpec(string name, IEnumerable<WorksheetSpec> worksheets)
        {
            ExceptionHelpers.ThrowIfNullOrEmpty(name, nameof(name));

            if (worksheets.IsEmpty())
                ExceptionHelpers.ThrowArgument("No worksheets defined.");

            Name = name;
            Worksheets = worksheets;
        }

        public string Name { get; }

        public IEnumerable<WorksheetSpec> Worksheets { get; }

        public Version ExcelToolsVersion { get; init; }
    }
}
