using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Storm.Ui
{
    public class IntegerTextBox : Ellevo.Windows.Controls.HintTextBox
    {
        //Range which define min and max value for current value
        public int From { get; set; } = int.MinValue;
        public int To { get; set; } =  int.MaxValue;

        public IntegerTextBox()
        {
            //Add event handlers
            this.PreviewTextInput += IntegerTextBox_PreviewTextInput;
            this.PreviewKeyDown += IntegerTextBox_PreviewKeyDown;
            DataObject.AddPastingHandler(this, OnPaste);
        }

        //Preventing spaces
        private void IntegerTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        //Allow pasting only valid text
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (e.SourceDataObject.GetDataPresent(typeof(string)))
            {
                var text = (string)e.SourceDataObject.GetData(typeof(string));
                if (!this.isValid(this.getProposedText(text)))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        //Allow only valid tokens to be typed
        void IntegerTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var proposedText = this.getProposedText(e.Text);
            if (!this.isValidPrefix(proposedText))
            {
                e.Handled = true;
            }
        }

        //Text is valid if it is an integer from given range
        private bool isValid(string text)
        {
            int val;
            return Int32.TryParse(text, out val) && val >= From && val <= To;
        }

        //Text the box would hold if the given input replaced the current selection
        private string getProposedText(string input)
        {
            return this.Text.Remove(this.SelectionStart, this.SelectionLength).Insert(this.SelectionStart, input);
        }

        //Text is a valid prefix if further typing can still reach a value from given range
        private bool isValidPrefix(string text)
        {
            if (text == "-")
            {
                return From < 0;
            }
            int val;
            return Int32.TryParse(text, out val) && (val >= 0 ? val <= To : val >= From);
        }
    }
}
