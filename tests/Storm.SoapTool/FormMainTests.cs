using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Storm.UI.Forms;
using Xunit;

namespace Storm.Tests.SoapTool
{
    // Runs the main form as formmain wires it (needs an X display: run under xvfb-run).
    [Collection("Calc")]
    public class FormMainTests
    {
        private readonly CalcServiceFixture calc;

        public FormMainTests(CalcServiceFixture calc)
        {
            this.calc = calc;
        }

        [Fact]
        public void AddServiceEditArgumentsInvokeAndLogRequestAndResponse()
        {
            // As under the program's message loop, the worker's completion comes back to this thread (through DoEvents)
            // rather than to a pool thread that would write the text boxes while the loop below reads them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            FFormMain form = ad.Ui.formmain.createdMainForm;
            form.Show();
            FFormAddWS addWs = FormAddWsOps.thisForm;
            form.tsbAddWebService.PerformClick();
            addWs.txtUrl.Text = calc.Server.Url;
            addWs.txtAssembly.Text = calc.ProxyAssemblyPath;
            addWs.btnAdd.PerformClick();

            TreeNode service = form.tvWebServices.Nodes[0].Nodes[calc.Server.Url];
            form.tvWebServices.SelectedNode = service.Nodes["Add"];
            form.mnuQuickEdit.PerformClick();
            foreach (string value in new[] { "2", "40" })
            {
                form.tvQuickEdit.SelectedNode = form.tvQuickEdit.Nodes[value == "2" ? 0 : 1];
                form.btnEditArgument.PerformClick();
                FFormQuickEditOps.thisForm.txtValue.Text = value;
                FFormQuickEditOps.thisForm.btnOk.PerformClick();
            }
            form.btnInvoke.PerformClick();

            Stopwatch wait = Stopwatch.StartNew();
            while (form.rtbOutput.Text.Length == 0 && wait.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
            }
            form.Hide();

            Assert.Equal(new[] { "Add", "Reverse" }, service.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(n => n).ToArray());
            Assert.Contains("<a>2</a><b>40</b>", form.rtbRequest.Text);
            Assert.Contains("<AddResult>42</AddResult>", form.rtbResponse.Text);
            Assert.Contains("AddResult = 42", form.rtbOutput.Text);
            Assert.Contains("[Request]", form.rtbLog.Text);
            Assert.Contains("[Response]", form.rtbLog.Text);
            Assert.Contains("Elapsed (sec) : ", form.rtbLog.Text);
        }
    }
}
