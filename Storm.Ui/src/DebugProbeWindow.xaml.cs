/*
 * A debug console window that sends each typed command to `DebugProbe.Instance` and appends the
 * echoed command and its reply to a result box, keeping past commands in the combo box's dropdown.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Storm.Ui
{
    public partial class DebugProbeWindow : System.Windows.Window
    {
        private const string CRLF = "\r\n";

        public DebugProbeWindow()
        {
            this.InitializeComponent();
            this._resultBox.Text = "if you're lost type:" + CRLF + "help <ENTER>" + CRLF;
        }

        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter acts. Other keys edit the text normally.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // The `as` cast yields null, and the next line then throws, if the event came from
                // a control other than a ComboBox.
                var raw = (sender as System.Windows.Controls.ComboBox).Text;
                var cmd = raw.Trim();
                // The command is echoed before the emptiness check, so an empty Enter still writes
                // "> ".
                this._resultBox.AppendText("> " + cmd + CRLF);

                if (cmd.Length > 0)
                {
                    // "clear" and "cls" are handled locally. They never reach the probe and are
                    // not added to the history.
                    if (cmd == "clear" || cmd == "cls")
                    {
                        _commandBox.Text = "";
                        _resultBox.Clear();
                    }
                    else
                    {
                        var ret = DebugProbe.Instance.Probe(cmd);
                        this._resultBox.AppendText(ret);
                        this._resultBox.AppendText(CRLF);
                        this._resultBox.ScrollToEnd();
                        this._commandBox.Items.Add(cmd);
                        this._commandBox.Text = "";
                        this._commandBox.Focus();
                    }
                }
            }
        }
    }
}
