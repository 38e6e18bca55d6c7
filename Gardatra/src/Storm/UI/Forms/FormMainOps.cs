using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using FSoapBits.Types;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Storm.Types;
using ad.Ui;
using Generic = System.Collections.Generic;

namespace Storm.UI.Forms
{
    // The main form's handlers: add web services from proxy assemblies, list their methods, edit argument values,
    // invoke, time the call, log request and response and run the response through the XSL.
    internal static class FormMainOps
    {
        internal static readonly FFormMain createFormMain = new MainForm();

        // Selected web service address and web method.
        internal static Microsoft.FSharp.Core.Tuple<string, Option<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>> selectedServiceAndMethod;

        // Last call of the selected web method.
        internal static Option<WebMethodInvoke> lastInvoke;

        // Request and response output, and the default (log) output.
        internal static readonly Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> requestResponseOutput = IEventModule.create<LogMessage>();
        internal static readonly Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> defaultOutput = IEventModule.create<LogMessage>();

        private static readonly Microsoft.FSharp.Core.Tuple<FastFunc<IWebSvc, Unit>, IEvent<IWebSvc>> addedWebSvc = IEventModule.create<IWebSvc>();
        internal static readonly IEvent<IWebSvc> addwsFormEvt = addedWebSvc.Item2;
        internal static readonly IEvent<EventArgs> thisFormEvt = new EventOf<EventHandler, EventArgs>(createFormMain, "Load");
        internal static readonly IEvent<TreeViewEventArgs> tvQuickEdit_AfterSelect_Event = new EventOf<TreeViewEventHandler, TreeViewEventArgs>(createFormMain.tvQuickEdit, "AfterSelect");
        internal static readonly EventHandler invHandler = new EventHandler(new InvokeHandler().Invoke);
        internal static readonly System.Threading.ThreadExceptionEventHandler globalHandler = new System.Threading.ThreadExceptionEventHandler(new ThreadExceptionHandler().Invoke);

        internal static readonly Generic.Dictionary<string, IWebSvc> webServices = new Generic.Dictionary<string, IWebSvc>();
        internal static readonly Generic.Dictionary<string, WebMethodNode> webMethodNodes = new Generic.Dictionary<string, WebMethodNode>();
        // The settings new web methods start with (formmain reads the default XSL after this class starts).
        private static MiscConfigItems miscConfig;

        internal static MiscConfigItems defaultMiscConfig
        {
            get { return miscConfig ?? (miscConfig = new MiscConfigItems(formmain.defaultXsl)); }
            set { miscConfig = value; }
        }
        private static int selectedArgument = -1;

        internal static IEvent<TreeViewEventArgs> tvWebService_webMethodNode_AfterSelect_Event
        {
            get { return formmain.filteredAfterSelectEvent; }
        }

        private static void log(LogTypeEnum logType, string text)
        {
            defaultOutput.Item1.Invoke(new LogMessage(logType, text));
        }

        internal static IWebSvc addWebService(string url, string proxyAssemblyPath)
        {
            IWebSvc webSvc = WebSvcImpl.createWebSvc(url, Assembly.LoadFrom(proxyAssemblyPath));
            ((ILog)webSvc).LogEvt.Item2.Add(((ILog)FormAddWsOps.thisForm).LogEvt.Item1);
            if (webSvc.ReadAssembly())
            {
                addedWebSvc.Item1.Invoke(webSvc);
            }
            return webSvc;
        }

        internal static WebMethodNode webMethodNode(IWebSvc webSvc, string name, MethodInfo method)
        {
            string key = webSvc.url + "#" + name;
            WebMethodNode node;
            if (!webMethodNodes.TryGetValue(key, out node))
            {
                ParameterInfo[] parameters = method.GetParameters();
                InstanceTypes[] arguments = new InstanceTypes[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    arguments[i] = WebSvcImpl.defaultArgument(parameters[i].ParameterType);
                }
                node = new WebMethodNode(name, new MiscConfigItems(defaultMiscConfig.XslFile), serviceConfig(webSvc), new LastOutput(arguments));
                webMethodNodes[key] = node;
            }
            return node;
        }

        // Read at start: under Mono the first SOAP call hides the appSettings from ConfigurationManager.
        private static readonly int defaultTimeoutMs = ad.Types.configreader.configReader.Setting(new ParseInt()).Invoke("timeoutMs");

        private static readonly Generic.Dictionary<string, WsConfigItems> serviceConfigs = new Generic.Dictionary<string, WsConfigItems>();

        private static WsConfigItems serviceConfig(IWebSvc webSvc)
        {
            WsConfigItems config;
            if (!serviceConfigs.TryGetValue(webSvc.url, out config))
            {
                config = new WsConfigItems(webSvc.url, defaultTimeoutMs);
                serviceConfigs[webSvc.url] = config;
            }
            return config;
        }

        private static void selectWebService(TreeNode node)
        {
            selectedServiceAndMethod = new Microsoft.FSharp.Core.Tuple<string, Option<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>>(node.Name, null);
            createFormMain.pgWebService.SelectedObject = serviceConfig(webServices[node.Name]);
            createFormMain.pgMisc.SelectedObject = null;
            createFormMain.tvQuickEdit.Nodes.Clear();
        }

        private static void selectWebMethod(TreeNode node)
        {
            IWebSvc webSvc = webServices[node.Parent.Name];
            MethodInfo method = null;
            foreach (Microsoft.FSharp.Core.Tuple<string, MethodInfo> m in webSvc.ReflectedWebMethods)
            {
                if (m.Item1 == node.Name)
                {
                    method = m.Item2;
                }
            }
            selectedServiceAndMethod = new Microsoft.FSharp.Core.Tuple<string, Option<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>>(webSvc.url,
                new Option<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>(new Microsoft.FSharp.Core.Tuple<string, MethodInfo>(node.Name, method)));
            WebMethodNode methodNode = webMethodNode(webSvc, node.Name, method);
            lastInvoke = methodNode.LastRunsParameters.Invoke == null ? null : new Option<WebMethodInvoke>(methodNode.LastRunsParameters.Invoke);
            createFormMain.pgWebService.SelectedObject = methodNode.WebServiceConfig;
            createFormMain.pgMisc.SelectedObject = methodNode.MiscConfig;
            showArguments(methodNode, method);
        }

        private static void showArguments(WebMethodNode methodNode, MethodInfo method)
        {
            TreeView tree = createFormMain.tvQuickEdit;
            tree.BeginUpdate();
            tree.Nodes.Clear();
            ParameterInfo[] parameters = method.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                TreeNode argumentNode = tree.Nodes.Add(parameters[i].Name, parameters[i].Name + " (" + parameters[i].ParameterType.Name + ") = "
                    + WebSvcImpl.argumentText(methodNode.LastRunsParameters.Arguments[i]));
                argumentNode.Tag = TreeNodeType.Argument;
            }
            tree.EndUpdate();
            selectedArgument = -1;
        }

        private static Microsoft.FSharp.Core.Tuple<WebMethodNode, MethodInfo> selectedWebMethod()
        {
            Option<Microsoft.FSharp.Core.Tuple<string, MethodInfo>> selected = selectedServiceAndMethod == null ? null : selectedServiceAndMethod.Item2;
            if (selected == null)
            {
                log(LogTypeEnum.Error, "Select a web method first");
                return null;
            }
            return new Microsoft.FSharp.Core.Tuple<WebMethodNode, MethodInfo>(
                webMethodNode(webServices[selectedServiceAndMethod.Item1], selected._Some1.Item1, selected._Some1.Item2), selected._Some1.Item2);
        }

        private static void editArgument()
        {
            Microsoft.FSharp.Core.Tuple<WebMethodNode, MethodInfo> selected = selectedWebMethod();
            if (selected == null || selectedArgument < 0)
            {
                return;
            }
            ParameterInfo parameter = selected.Item2.GetParameters()[selectedArgument];
            FFormQuickEditOps.thisForm.lblArgument.Text = parameter.Name + " (" + parameter.ParameterType.Name + ")";
            FFormQuickEditOps.thisForm.txtValue.Text = WebSvcImpl.argumentText(selected.Item1.LastRunsParameters.Arguments[selectedArgument]);
            FFormQuickEditOps.thisForm.Show(createFormMain);
        }

        private static void applyArgument()
        {
            Microsoft.FSharp.Core.Tuple<WebMethodNode, MethodInfo> selected = selectedWebMethod();
            if (selected != null && selectedArgument >= 0)
            {
                System.Type parameterType = selected.Item2.GetParameters()[selectedArgument].ParameterType;
                try
                {
                    selected.Item1.LastRunsParameters.Arguments[selectedArgument] = WebSvcImpl.parseArgument(parameterType, FFormQuickEditOps.thisForm.txtValue.Text);
                }
                catch (Exception ex)
                {
                    log(LogTypeEnum.Error, "Not a " + parameterType.Name + ": " + ex.Message);
                    return;
                }
                int argument = selectedArgument;
                showArguments(selected.Item1, selected.Item2);
                createFormMain.tvQuickEdit.SelectedNode = createFormMain.tvQuickEdit.Nodes[argument];
            }
            FFormQuickEditOps.thisForm.Hide();
        }

        internal static void invoke()
        {
            Microsoft.FSharp.Core.Tuple<WebMethodNode, MethodInfo> selected = selectedWebMethod();
            if (selected == null)
            {
                return;
            }
            WebMethodNode node = selected.Item1;
            formmain.logManager.Started(node.Name);
            new DelegatingBgWorker<IWebSvc, WebMethodInvoke>(new InvokeCall(node), new InvokeDone(node), defaultOutput.Item1).Run(webServices[selectedServiceAndMethod.Item1]);
        }

        private static void applyXsl()
        {
            if (lastInvoke == null)
            {
                return;
            }
            Microsoft.FSharp.Core.Tuple<WebMethodNode, MethodInfo> selected = selectedWebMethod();
            string xslFile = selected == null ? formmain.defaultXsl : selected.Item1.MiscConfig.XslFile;
            try
            {
                XslCompiledTransform xsl = new XslCompiledTransform();
                xsl.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xslFile));
                StringWriter output = new StringWriter();
                using (XmlReader response = XmlReader.Create(new StringReader(lastInvoke._Some1.SoapResponse)))
                {
                    xsl.Transform(response, null, output);
                }
                createFormMain.rtbOutput.Text = output.ToString();
            }
            catch (Exception ex)
            {
                log(LogTypeEnum.Error, "XSL " + xslFile + ": " + ex.Message);
            }
        }

        private static void removeWebService()
        {
            TreeNode node = createFormMain.tvWebServices.SelectedNode;
            if (node != null && node.Tag is TreeNodeType && (TreeNodeType)node.Tag == TreeNodeType.WebService)
            {
                webServices.Remove(node.Name);
                node.Remove();
                selectedServiceAndMethod = null;
                log(LogTypeEnum.Info, "Removed " + node.Name);
            }
        }

        private static void reloadWebService()
        {
            IWebSvc webSvc;
            if (selectedServiceAndMethod != null && webServices.TryGetValue(selectedServiceAndMethod.Item1, out webSvc) && webSvc.ReadAssembly())
            {
                formmain.addWebServiceToTree(createFormMain, webSvc);
            }
        }

        private static void showConfig()
        {
            FFormConfigOps.thisForm.pgConfig.SelectedObject = new MiscConfigItems(defaultMiscConfig.XslFile);
            FFormConfigOps.thisForm.Show(createFormMain);
        }

        // Calls the web method on the worker thread.
        [Serializable]
        internal sealed class InvokeCall : FastFunc<IWebSvc, WebMethodInvoke>
        {
            private readonly WebMethodNode node;

            public InvokeCall(WebMethodNode node)
            {
                this.node = node;
            }

            public override WebMethodInvoke Invoke(IWebSvc webSvc)
            {
                WebMethodInvoke request = new WebMethodInvoke(this.node.Name, null, null, DateTime.Now, TimeSpan.Zero);
                return webSvc.InvokeWebMethod(request).Invoke(WebSvcImpl.callProxy(webSvc, this.node.WebServiceConfig, this.node.LastRunsParameters.Arguments));
            }
        }

        // Shows and logs the call back on the UI thread.
        [Serializable]
        internal sealed class InvokeDone : FastFunc<Microsoft.FSharp.Core.Tuple<Option<WebMethodInvoke>, double>, Unit>
        {
            private readonly WebMethodNode node;

            public InvokeDone(WebMethodNode node)
            {
                this.node = node;
            }

            public override Unit Invoke(Microsoft.FSharp.Core.Tuple<Option<WebMethodInvoke>, double> result)
            {
                if (result.Item1 != null)
                {
                    WebMethodInvoke call = result.Item1._Some1;
                    this.node.LastRunsParameters.Invoke = call;
                    lastInvoke = result.Item1;
                    createFormMain.rtbRequest.Text = call.SoapRequest;
                    createFormMain.rtbResponse.Text = call.SoapResponse;
                    requestResponseOutput.Item1.Invoke(new LogMessage(LogTypeEnum.Request, call.SoapRequest));
                    requestResponseOutput.Item1.Invoke(new LogMessage(LogTypeEnum.Response, call.SoapResponse));
                    log(LogTypeEnum.Info, call.Name + " sent " + call.ReqDate.ToString("u") + ", answered in " + call.Elapsed.TotalMilliseconds.ToString("0") + " ms");
                    applyXsl();
                }
                formmain.logManager.Finished(result.Item2);
                return null;
            }
        }

        [Serializable]
        internal sealed class ParseInt : FastFunc<string, int>
        {
            public override int Invoke(string text)
            {
                return int.Parse(text);
            }
        }

        // An event of a control, as an F# event.
        internal class EventOf<D, A> : IDelegateEvent<D, A> where D : class
        {
            private readonly object target;
            private readonly EventInfo evt;

            public EventOf(object target, string name)
            {
                this.target = target;
                this.evt = target.GetType().GetEvent(name);
            }

            public void Add(FastFunc<A, Unit> callback)
            {
                this.evt.AddEventHandler(this.target, Delegate.CreateDelegate(this.evt.EventHandlerType, new Call(callback), "Invoke"));
            }

            public void AddHandler(D handler)
            {
                this.evt.AddEventHandler(this.target, (Delegate)(object)handler);
            }

            public void RemoveHandler(D handler)
            {
                this.evt.RemoveEventHandler(this.target, (Delegate)(object)handler);
            }

            public sealed class Call
            {
                private readonly FastFunc<A, Unit> callback;

                public Call(FastFunc<A, Unit> callback)
                {
                    this.callback = callback;
                }

                public void Invoke(object sender, A e)
                {
                    this.callback.Invoke(e);
                }
            }
        }

        internal class Act<A> : FastFunc<A, Unit>
        {
            private readonly Action<A> action;

            public Act(Action<A> action)
            {
                this.action = action;
            }

            public override Unit Invoke(A arg)
            {
                this.action(arg);
                return null;
            }
        }

        internal class NodeIs : FastFunc<TreeViewEventArgs, bool>
        {
            private readonly Predicate<TreeNode> test;

            public NodeIs(Predicate<TreeNode> test)
            {
                this.test = test;
            }

            public override bool Invoke(TreeViewEventArgs e)
            {
                return e.Node != null && this.test(e.Node);
            }
        }

        private static bool isOfType(TreeNode node, TreeNodeType nodeType)
        {
            return node.Tag is TreeNodeType && (TreeNodeType)node.Tag == nodeType;
        }

        // The main form.
        internal sealed class MainForm : FFormMain { }

        // Tree selection: the events, their filters and handlers.
        internal sealed class TreeAfterSelectForWebServiceNodes : EventOf<TreeViewEventHandler, TreeViewEventArgs> { public TreeAfterSelectForWebServiceNodes() : base(createFormMain.tvWebServices, "AfterSelect") { } }
        internal sealed class TreeAfterSelectForWebMethodNodes : EventOf<TreeViewEventHandler, TreeViewEventArgs> { public TreeAfterSelectForWebMethodNodes() : base(createFormMain.tvWebServices, "AfterSelect") { } }
        internal sealed class TreeAfterSelectForTypedNodes : EventOf<TreeViewEventHandler, TreeViewEventArgs> { public TreeAfterSelectForTypedNodes() : base(createFormMain.tvWebServices, "AfterSelect") { } }
        internal sealed class IsAnyNodeSelectedForWebServices : NodeIs { public IsAnyNodeSelectedForWebServices() : base(node => true) { } }
        internal sealed class IsAnyNodeSelectedForWebMethods : NodeIs { public IsAnyNodeSelectedForWebMethods() : base(node => true) { } }
        internal sealed class IsTypedNodeSelected : NodeIs { public IsTypedNodeSelected() : base(node => node.Tag is TreeNodeType) { } }
        internal sealed class IsWebServiceNodeSelected : NodeIs { public IsWebServiceNodeSelected() : base(node => isOfType(node, TreeNodeType.WebService)) { } }
        internal sealed class IsWebMethodNodeSelected : NodeIs { public IsWebMethodNodeSelected() : base(node => isOfType(node, TreeNodeType.WebMethod)) { } }
        internal sealed class WebServiceNodeAfterSelect : Act<TreeViewEventArgs> { public WebServiceNodeAfterSelect() : base(e => selectWebService(e.Node)) { } }
        internal sealed class WebMethodNodeAfterSelect : Act<TreeViewEventArgs> { public WebMethodNodeAfterSelect() : base(e => selectWebMethod(e.Node)) { } }
        internal sealed class ArgumentNodeAfterSelect : Act<TreeViewEventArgs> { public ArgumentNodeAfterSelect() : base(e => selectedArgument = e.Node.Index) { } }

        // Form events.
        internal sealed class WebServiceAdded : Act<IWebSvc>
        {
            public WebServiceAdded() : base(webSvc =>
            {
                webServices[webSvc.url] = webSvc;
                formmain.addWebServiceToTree(createFormMain, webSvc);
                log(LogTypeEnum.Info, "Added " + webSvc.url + " (" + webSvc.ReflectedWebMethods.Length + " web methods)");
            }) { }
        }

        internal sealed class MainFormLoad : Act<EventArgs>
        {
            public MainFormLoad() : base(e =>
            {
                FastFunc<LogMessage, Unit> toLog = new Act<LogMessage>(formmain.logManager.Log);
                formmain.defaultOutputEvent.Add(toLog);
                formmain.logOutputEvent.Add(toLog);
                formmain.mainFormLogEvt.Item2.Add(toLog);
                formmain.addWsFormLogEvt.Item2.Add(toLog);
                log(LogTypeEnum.Info, "Ready");
            }) { }
        }

        // Property grids.
        internal sealed class WebServiceGridValueChangedEvent : EventOf<PropertyValueChangedEventHandler, PropertyValueChangedEventArgs> { public WebServiceGridValueChangedEvent() : base(createFormMain.pgWebService, "PropertyValueChanged") { } }
        internal sealed class MiscGridValueChangedEvent : EventOf<PropertyValueChangedEventHandler, PropertyValueChangedEventArgs> { public MiscGridValueChangedEvent() : base(createFormMain.pgMisc, "PropertyValueChanged") { } }
        internal sealed class ConfigGridValueChangedEvent : EventOf<PropertyValueChangedEventHandler, PropertyValueChangedEventArgs> { public ConfigGridValueChangedEvent() : base(FFormConfigOps.thisForm.pgConfig, "PropertyValueChanged") { } }
        internal sealed class WebServiceGridValueChanged : Act<PropertyValueChangedEventArgs> { public WebServiceGridValueChanged() : base(e => log(LogTypeEnum.Info, "Web service " + e.ChangedItem.Label + " = " + e.ChangedItem.Value)) { } }
        internal sealed class MiscGridValueChanged : Act<PropertyValueChangedEventArgs> { public MiscGridValueChanged() : base(e => log(LogTypeEnum.Info, "Web method " + e.ChangedItem.Label + " = " + e.ChangedItem.Value)) { } }
        internal sealed class ConfigGridValueChanged : Act<PropertyValueChangedEventArgs> { public ConfigGridValueChanged() : base(e => log(LogTypeEnum.Info, "Default " + e.ChangedItem.Label + " = " + e.ChangedItem.Value)) { } }

        // Clicks.
        internal sealed class AddWebServiceMenuClickEvent : EventOf<EventHandler, EventArgs> { public AddWebServiceMenuClickEvent() : base(createFormMain.mnuAddWebService, "Click") { } }
        internal sealed class AddWebServiceToolButtonClickEvent : EventOf<EventHandler, EventArgs> { public AddWebServiceToolButtonClickEvent() : base(createFormMain.tsbAddWebService, "Click") { } }
        internal sealed class RemoveWebServiceMenuClickEvent : EventOf<EventHandler, EventArgs> { public RemoveWebServiceMenuClickEvent() : base(createFormMain.mnuRemoveWebService, "Click") { } }
        internal sealed class ExitMenuClickEvent : EventOf<EventHandler, EventArgs> { public ExitMenuClickEvent() : base(createFormMain.mnuExit, "Click") { } }
        internal sealed class ConfigMenuClickEvent : EventOf<EventHandler, EventArgs> { public ConfigMenuClickEvent() : base(createFormMain.mnuConfig, "Click") { } }
        internal sealed class QuickEditMenuClickEvent : EventOf<EventHandler, EventArgs> { public QuickEditMenuClickEvent() : base(createFormMain.mnuQuickEdit, "Click") { } }
        internal sealed class EditArgumentButtonClickEvent : EventOf<EventHandler, EventArgs> { public EditArgumentButtonClickEvent() : base(createFormMain.btnEditArgument, "Click") { } }
        internal sealed class ClearLogToolButtonClickEvent : EventOf<EventHandler, EventArgs> { public ClearLogToolButtonClickEvent() : base(createFormMain.tsbClearLog, "Click") { } }
        internal sealed class ApplyXslButtonClickEvent : EventOf<EventHandler, EventArgs> { public ApplyXslButtonClickEvent() : base(createFormMain.btnApplyXsl, "Click") { } }
        internal sealed class AboutMenuClickEvent : EventOf<EventHandler, EventArgs> { public AboutMenuClickEvent() : base(createFormMain.mnuAbout, "Click") { } }
        internal sealed class AddWsBrowseButtonClickEvent : EventOf<EventHandler, EventArgs> { public AddWsBrowseButtonClickEvent() : base(FormAddWsOps.thisForm.btnBrowse, "Click") { } }
        internal sealed class AddWsButtonClickEvent : EventOf<EventHandler, EventArgs> { public AddWsButtonClickEvent() : base(FormAddWsOps.thisForm.btnAdd, "Click") { } }
        internal sealed class AddWsCancelButtonClickEvent : EventOf<EventHandler, EventArgs> { public AddWsCancelButtonClickEvent() : base(FormAddWsOps.thisForm.btnCancel, "Click") { } }
        internal sealed class QuickEditOkButtonClickEvent : EventOf<EventHandler, EventArgs> { public QuickEditOkButtonClickEvent() : base(FFormQuickEditOps.thisForm.btnOk, "Click") { } }
        internal sealed class QuickEditCancelButtonClickEvent : EventOf<EventHandler, EventArgs> { public QuickEditCancelButtonClickEvent() : base(FFormQuickEditOps.thisForm.btnCancel, "Click") { } }
        internal sealed class ConfigOkButtonClickEvent : EventOf<EventHandler, EventArgs> { public ConfigOkButtonClickEvent() : base(FFormConfigOps.thisForm.btnOk, "Click") { } }
        internal sealed class ConfigCancelButtonClickEvent : EventOf<EventHandler, EventArgs> { public ConfigCancelButtonClickEvent() : base(FFormConfigOps.thisForm.btnCancel, "Click") { } }
        internal sealed class InvokeToolButtonClickEvent : EventOf<EventHandler, EventArgs> { public InvokeToolButtonClickEvent() : base(createFormMain.tsbInvoke, "Click") { } }
        internal sealed class ClearOutputMenuClickEvent : EventOf<EventHandler, EventArgs> { public ClearOutputMenuClickEvent() : base(createFormMain.mnuClearOutput, "Click") { } }
        internal sealed class RefreshMenuClickEvent : EventOf<EventHandler, EventArgs> { public RefreshMenuClickEvent() : base(createFormMain.mnuRefresh, "Click") { } }
        internal sealed class InvokeButtonClickEvent : EventOf<EventHandler, EventArgs> { public InvokeButtonClickEvent() : base(createFormMain.btnInvoke, "Click") { } }

        internal sealed class AddWebServiceMenuClick : Act<EventArgs> { public AddWebServiceMenuClick() : base(e => FormAddWsOps.thisForm.Show(createFormMain)) { } }
        internal sealed class AddWebServiceToolButtonClick : Act<EventArgs> { public AddWebServiceToolButtonClick() : base(e => FormAddWsOps.thisForm.Show(createFormMain)) { } }
        internal sealed class RemoveWebServiceMenuClick : Act<EventArgs> { public RemoveWebServiceMenuClick() : base(e => removeWebService()) { } }
        internal sealed class ExitMenuClick : Act<EventArgs> { public ExitMenuClick() : base(e => createFormMain.Close()) { } }
        internal sealed class ConfigMenuClick : Act<EventArgs> { public ConfigMenuClick() : base(e => showConfig()) { } }
        internal sealed class QuickEditMenuClick : Act<EventArgs> { public QuickEditMenuClick() : base(e => createFormMain.tabMain.SelectedTab = createFormMain.tabQuickEditRawData) { } }
        internal sealed class EditArgumentButtonClick : Act<EventArgs> { public EditArgumentButtonClick() : base(e => editArgument()) { } }
        internal sealed class ClearLogToolButtonClick : Act<EventArgs> { public ClearLogToolButtonClick() : base(e => createFormMain.rtbLog.Clear()) { } }
        internal sealed class ApplyXslButtonClick : Act<EventArgs> { public ApplyXslButtonClick() : base(e => applyXsl()) { } }
        internal sealed class AboutMenuClick : Act<EventArgs> { public AboutMenuClick() : base(e => MessageBox.Show(createFormMain, "Calls the web methods of a proxy assembly and logs each request and response.", createFormMain.Text)) { } }
        internal sealed class AddWsBrowseButtonClick : Act<EventArgs>
        {
            public AddWsBrowseButtonClick() : base(e =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Proxy assemblies (*.dll;*.exe)|*.dll;*.exe" })
                {
                    if (dialog.ShowDialog(FormAddWsOps.thisForm) == DialogResult.OK)
                    {
                        FormAddWsOps.thisForm.txtAssembly.Text = dialog.FileName;
                    }
                }
            }) { }
        }
        internal sealed class AddWsButtonClick : Act<EventArgs>
        {
            public AddWsButtonClick() : base(e =>
            {
                try
                {
                    addWebService(FormAddWsOps.thisForm.txtUrl.Text, FormAddWsOps.thisForm.txtAssembly.Text);
                    FormAddWsOps.thisForm.Hide();
                }
                catch (Exception ex)
                {
                    ((ILog)FormAddWsOps.thisForm).LogEvt.Item1.Invoke(new LogMessage(LogTypeEnum.Error, ex.Message));
                }
            }) { }
        }
        internal sealed class AddWsCancelButtonClick : Act<EventArgs> { public AddWsCancelButtonClick() : base(e => FormAddWsOps.thisForm.Hide()) { } }
        internal sealed class QuickEditOkButtonClick : Act<EventArgs> { public QuickEditOkButtonClick() : base(e => applyArgument()) { } }
        internal sealed class QuickEditCancelButtonClick : Act<EventArgs> { public QuickEditCancelButtonClick() : base(e => FFormQuickEditOps.thisForm.Hide()) { } }
        internal sealed class ConfigOkButtonClick : Act<EventArgs>
        {
            public ConfigOkButtonClick() : base(e =>
            {
                defaultMiscConfig = (MiscConfigItems)FFormConfigOps.thisForm.pgConfig.SelectedObject;
                FFormConfigOps.thisForm.Hide();
            }) { }
        }
        internal sealed class ConfigCancelButtonClick : Act<EventArgs> { public ConfigCancelButtonClick() : base(e => FFormConfigOps.thisForm.Hide()) { } }
        internal sealed class InvokeToolButtonClick : Act<EventArgs> { public InvokeToolButtonClick() : base(e => invoke()) { } }
        internal sealed class ClearOutputMenuClick : Act<EventArgs>
        {
            public ClearOutputMenuClick() : base(e =>
            {
                createFormMain.rtbRequest.Clear();
                createFormMain.rtbResponse.Clear();
                createFormMain.rtbOutput.Clear();
            }) { }
        }
        internal sealed class RefreshMenuClick : Act<EventArgs> { public RefreshMenuClick() : base(e => reloadWebService()) { } }

        // Handlers taken as delegates.
        internal sealed class InvokeHandler
        {
            public void Invoke(object sender, EventArgs e)
            {
                invoke();
            }
        }

        internal sealed class EditArgumentHandler
        {
            public void Invoke(object sender, EventArgs e)
            {
                editArgument();
            }
        }

        internal sealed class ThreadExceptionHandler
        {
            public void Invoke(object sender, ThreadExceptionEventArgs e)
            {
                log(LogTypeEnum.Error, e.Exception.ToString());
            }
        }
    }
}
