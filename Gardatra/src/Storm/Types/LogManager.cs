/*
 * Appends colored lines to a RichTextBox: Started writes the header, a "u"-pattern timestamp and a
 * name, Log writes each message prefixed with its type, and Finished writes the footer with
 * elapsed seconds. All three go through Write, so box must be set first, which the factory does
 * when it builds the manager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Storm.Types
{
    // Writes log messages into a rich-text box, a run between its header and footer.
    public abstract class LogManager
    {
        internal RichTextBox box;

        public abstract string Header { get; }

        public abstract string Footer { get; }

        public void Log(LogMessage msg)
        {
            // Error maps to red, Info to black, any other type to blue.
            this.Write(msg.LogType == LogTypeEnum.Error ? Color.Red : (msg.LogType == LogTypeEnum.Info ? Color.Black : Color.Blue),
                "[" + msg.LogType + "] " + msg.Text);
        }

        public void Started(string name)
        {
            this.Write(Color.DarkGreen, this.Header + DateTime.Now.ToString("u") + " " + name);
        }

        public void Finished(double elapsedSeconds)
        {
            // Three decimals are fixed, so 1.5 prints as "1.500".
            this.Write(Color.DarkGreen, this.Footer + elapsedSeconds.ToString("0.000"));
        }

        private void Write(Color color, string line)
        {
            // Moving the caret to the end first makes the color apply only to the appended line,
            // not to existing text.
            this.box.SelectionStart = this.box.TextLength;
            this.box.SelectionColor = color;
            this.box.AppendText(line + Environment.NewLine);
        }
    }

    public partial class LogManagerImpl
    {
        public static LogManager createLogManager<T>(T box) where T : RichTextBox
        {
            return new RichTextLogManager<T> { box = box };
        }
    }
}
