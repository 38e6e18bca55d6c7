using System;
using System.Windows.Forms;
using Microsoft.FSharp.Core;

namespace b
{
    internal class Main
    {
        // Running the program: the main form, until it closes.
        internal static Unit runMainForm
        {
            get
            {
                Application.Run(ad.Ui.formmain.createdMainForm);
                return null;
            }
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Unit done = global::Main.FSoapBits.start;
        }
    }
}
