/*
 * Supplies fixed header and footer label texts for a log manager that is constrained to
 * RichTextBox types; the texts carry no values of their own.
 */
using System;
namespace Storm.Types
{
    public partial class LogManagerImpl
    {
        [Serializable]
        internal sealed class RichTextLogManager<T> : LogManager
            where T : System.Windows.Forms.RichTextBox
        {
            public override string Header
            {
                get
                {

                    return "Started on : ";
                }
            }


            public override string Footer
            {
                get
                {

                    return "Elapsed (sec) : ";
                }
            }
        }
    }
}
