using System;
using Ellevo.Presentation.Exceptions;

namespace Ellevo.Windows.Controls.Data
{
    public class FormulaEditorWindowException : Exception
    {
        public FormulaEditorWindowException(string message)
            : base(message)
        {
        }
    }
}
