/*
 * Defines an exception that carries only a message, handed to the base Exception.
 */
using System;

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
