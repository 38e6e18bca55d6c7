/*
 * Wires the main window of a web service test tool when the class is first touched. The static
 * constructor takes the form instances, builds a log manager over the main form's log box and
 * resets the selected service and method and the last invocation. It then reads the default XSL
 * setting and subscribes handlers to each tree, grid, menu and button event, ending with the
 * application-wide thread exception event. Because every field is static readonly and set in that
 * constructor, the wiring runs once per application domain. addWebServiceToTree rebuilds one
 * service's node, with a child per reflected method, under the tree's first root node.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Primitives;
using Microsoft.FSharp.Collections;

namespace ad.Ui
{
    using System;
    using System.Configuration;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml.Xsl;
    using Microsoft.FSharp.Core;
    using ad.Types;

    using ad.Type;
    using Storm.UI;
    using Storm.Types;

    internal class formmain
    {
        internal static nint _init;

        internal static readonly Storm.UI.Forms.FFormMain mainForm;

        /// <summary>
        /// Holds the instance from createFormMain, which is also the source of the log box, the
        /// main-form log event and the tree that addWebServiceToTree is usually handed. It is a
        /// different expression from the new MainForm stored in mainForm.
        /// </summary>
        internal static readonly Storm.UI.Forms.FFormMain createdMainForm;

        internal static readonly Storm.UI.Forms.FFormAddWS addWsForm;

        internal static readonly Storm.UI.Forms.FFormQuickEdit quickEditForm;

        internal static readonly Storm.UI.Forms.FFormConfig configForm;

        internal static readonly Storm.Types.LogManager logManager;

        /// <summary>
        /// Holds the value of the "defaultssXsl" app setting; AppSettings yields null when that key
        /// is absent.
        /// </summary>
        internal static readonly string defaultXsl;

        /// <summary>
        /// Holds the pair from the add-service form's ILog.LogEvt: a function taking a LogMessage,
        /// and an event of LogMessage.
        /// </summary>
        internal static readonly Microsoft.FSharp.Core.Tuple<Microsoft.FSharp.Core.FastFunc<Storm.Types.LogMessage, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Control.IEvent<Storm.Types.LogMessage>> addWsFormLogEvt;

        /// <summary>
        /// Holds the event half (Item2) of requestResponseOutput.
        /// </summary>
        internal static readonly Microsoft.FSharp.Control.IEvent<Storm.Types.LogMessage> logOutputEvent;

        /// <summary>
        /// Holds the same kind of function and event pair as addWsFormLogEvt, taken from the main
        /// form's ILog.LogEvt.
        /// </summary>
        internal static readonly Microsoft.FSharp.Core.Tuple<Microsoft.FSharp.Core.FastFunc<Storm.Types.LogMessage, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Control.IEvent<Storm.Types.LogMessage>> mainFormLogEvt;

        internal static readonly Microsoft.FSharp.Control.IEvent<Storm.Types.LogMessage> defaultOutputEvent;

        /// <summary>
        /// Holds the function half (Item1) of the same defaultOutput pair whose event half is
        /// defaultOutputEvent.
        /// </summary>
        internal static readonly Microsoft.FSharp.Core.FastFunc<Storm.Types.LogMessage, Microsoft.FSharp.Core.Unit> defaultOutputTrigger;

        /// <summary>
        /// This and the other Unit fields are always null. Each assignment just follows one
        /// subscription, so the subscriptions run as ordered steps in the static constructor.
        /// </summary>
        internal static readonly Microsoft.FSharp.Core.Unit addWsFormEvtWired;

        internal static readonly Microsoft.FSharp.Core.Unit thisFormEvtWired;

        internal static readonly Microsoft.FSharp.Core.Unit afterSelectWired;

        /// <summary>
        /// Holds tree after-select events that pass IsAnyNodeSelectedForWebMethods and then
        /// IsWebMethodNodeSelected; no handler is added to it here.
        /// </summary>
        internal static readonly Microsoft.FSharp.Control.IEvent<System.Windows.Forms.TreeViewEventArgs> filteredAfterSelectEvent;

        /// <summary>
        /// Holds tree after-select events for typed nodes, filtered once by IsTypedNodeSelected.
        /// </summary>
        internal static readonly Microsoft.FSharp.Control.IEvent<System.Windows.Forms.TreeViewEventArgs> afterSelectEvent;

        internal static readonly Microsoft.FSharp.Core.Unit quickEditSelectWired;

        /// <summary>
        /// Wraps InvokeHandler.Invoke as a plain EventHandler so it can be attached to WinForms
        /// events.
        /// </summary>
        internal static readonly System.EventHandler clickHandler;

        /// <summary>
        /// Wraps EditArgumentHandler.Invoke as a plain EventHandler in the same way.
        /// </summary>
        internal static readonly System.EventHandler secondClickHandler;

        internal static readonly Microsoft.FSharp.Core.Unit invHandlerWired;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired1;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired2;

        internal static readonly Microsoft.FSharp.Core.Unit webMethodSelectWired;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired3;

        internal static readonly Microsoft.FSharp.Core.Unit propertyChangeWired1;

        internal static readonly Microsoft.FSharp.Core.Unit propertyChangeWired2;

        internal static readonly Microsoft.FSharp.Core.Unit propertyChangeWired3;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired4;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired5;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired6;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired7;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired8;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired9;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired10;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired11;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired12;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired13;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired14;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired15;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired16;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired17;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired18;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired19;

        internal static readonly Microsoft.FSharp.Core.Unit eventWired20;

        /// <summary>
        /// Wraps ThreadExceptionHandler.Invoke; the subscription made at the end of the constructor
        /// uses FormMainOps.globalHandler.
        /// </summary>
        internal static readonly System.Threading.ThreadExceptionEventHandler threadExceptionHandler;

        internal static readonly Microsoft.FSharp.Core.Unit globalHandlerWired;

        /// <summary>
        /// Rebuilds the node for webService under the first root node, so calling it twice with one
        /// URL leaves one node that holds the newer method list. Nodes[0] throws
        /// ArgumentOutOfRangeException if the tree has no root node. The node is keyed and labelled
        /// by the URL, uses image index 6 and is tagged WebService.
        /// </summary>
        internal static void addWebServiceToTree(Storm.UI.Forms.FFormMain form, Storm.Types.IWebSvc webService) {
            System.Windows.Forms.TreeNode rootNode = form.tvWebServices.Nodes[0];
            // Find searches all descendants by key (true), while RemoveByKey below only removes
            // the first direct child of rootNode with that key.
            bool exists = (rootNode.Nodes.Find(webService.url, true).Length > 0);
            if (exists) {
                // This works for service nodes because each is keyed by its URL: for example,
                // re-adding a URL whose node holds methods A and B drops that node before the
                // fresh one is built.
                rootNode.Nodes.RemoveByKey(webService.url);
            }
            System.Windows.Forms.TreeNode serviceNode = new System.Windows.Forms.TreeNode(webService.url, 6, 6);
            serviceNode.Name = webService.url;
            serviceNode.Tag = Storm.Types.TreeNodeType.WebService;
            System.Windows.Forms.TreeNode[] methodNodes;
            Microsoft.FSharp.Collections.List<Microsoft.FSharp.Core.Tuple<string, System.Reflection.MethodInfo>> methods = webService.ReflectedWebMethods;
            // Maps each (name, MethodInfo) pair to a method node and copies the F# list into an
            // array, because AddRange takes an array.
            methodNodes = Microsoft.FSharp.Primitives.Basics.List.to_array<System.Windows.Forms.TreeNode>(methods.Map<System.Windows.Forms.TreeNode>(new formmain.MethodToTreeNode()));
            serviceNode.Nodes.AddRange(methodNodes);
            // The rebuilt service node goes at the end of the root's children, not at the position
            // of the removed node.
            int index = rootNode.Nodes.Add(serviceNode);
            // After the tree is expanded, the quick edit raw data tab is enabled, since at least
            // one service is now listed.
            form.tvWebServices.ExpandAll();
            ((System.Windows.Forms.Control)(form.tabQuickEditRawData)).Enabled = true;
        }

        /// <summary>
        /// Turns a (name, MethodInfo) pair into a tree node whose text and key are the method name,
        /// with image index 0 and the WebMethod tag. The MethodInfo itself is not kept on the node.
        /// </summary>
        [System.Serializable]internal class MethodToTreeNode : FastFunc<Microsoft.FSharp.Core.Tuple<string, MethodInfo>, TreeNode> {
            public MethodToTreeNode(){
            }
            public override TreeNode Invoke( Microsoft.FSharp.Core.Tuple<string, System.Reflection.MethodInfo> method) {
                string name = method.Item1;
                System.Reflection.MethodInfo info = method.Item2;
                System.Windows.Forms.TreeNode node = new System.Windows.Forms.TreeNode(name, 0, 0);
                node.Name = name;
                node.Tag = Storm.Types.TreeNodeType.WebMethod;
                return node;
            }
        }

        /// <summary>
        /// Predicate that is true when a service's URL equals the stored URL. It uses the static
        /// string.Equals, which compares ordinally and treats two nulls as equal.
        /// </summary>
        [System.Serializable]internal class UrlMatches : FastFunc<IWebSvc, bool> {
            public string url;

            public UrlMatches(string url){
                this.url = url;
            }
            public override bool Invoke( Storm.Types.IWebSvc service) {
                string serviceUrl = service.url;
                return string.Equals(serviceUrl, url);
            }
        }
        /// <summary>
        /// Runs once, before the first use of any static member. Form instances and the log manager
        /// are fetched before any handler is wired.
        /// </summary>
        static formmain()
        {
            mainForm = new Storm.UI.Forms.FormMainOps.MainForm();
            createdMainForm = Storm.UI.Forms.FormMainOps.createFormMain;
            addWsForm = Storm.UI.Forms.FormAddWsOps.thisForm;
            quickEditForm = Storm.UI.Forms.FFormQuickEditOps.thisForm;
            configForm = Storm.UI.Forms.FFormConfigOps.thisForm;
            // The log manager is bound to the rich text log box of the createFormMain instance.
            logManager = Storm.Types.LogManagerImpl.createLogManager<System.Windows.Forms.RichTextBox>(Storm.UI.Forms.FormMainOps.createFormMain.rtbLog);
            // Resets the selection to an empty service name and a null method option, which is
            // F#'s None.
            Storm.UI.Forms.FormMainOps.selectedServiceAndMethod = new Microsoft.FSharp.Core.Tuple<string,Microsoft.FSharp.Core.Option<Microsoft.FSharp.Core.Tuple<string, System.Reflection.MethodInfo>>>("", null);
            Storm.UI.Forms.FormMainOps.lastInvoke = null;
            defaultXsl = System.Configuration.ConfigurationManager.AppSettings["defaultssXsl"];
            addWsFormLogEvt = ((Storm.Types.ILog)Storm.UI.Forms.FormAddWsOps.thisForm).LogEvt;
            logOutputEvent = Storm.UI.Forms.FormMainOps.requestResponseOutput.Item2;
            mainFormLogEvt = ((Storm.Types.ILog)Storm.UI.Forms.FormMainOps.createFormMain).LogEvt;
            defaultOutputEvent = Storm.UI.Forms.FormMainOps.defaultOutput.Item2;
            defaultOutputTrigger = Storm.UI.Forms.FormMainOps.defaultOutput.Item1;
            Storm.UI.Forms.FormMainOps.addwsFormEvt.Add(new Storm.UI.Forms.FormMainOps.WebServiceAdded());
            addWsFormEvtWired = null;
            Storm.UI.Forms.FormMainOps.thisFormEvt.Add(new Storm.UI.Forms.FormMainOps.MainFormLoad());
            thisFormEvtWired = null;
            Microsoft.FSharp.Core.FastFunc<System.Windows.Forms.TreeViewEventArgs, Microsoft.FSharp.Core.Unit> afterSelectHandler = new Storm.UI.Forms.FormMainOps.WebServiceNodeAfterSelect();
            // The raw after-select event from TreeAfterSelectForWebServiceNodes passes through
            // IsAnyNodeSelectedForWebServices and then IsWebServiceNodeSelected. Only events that
            // pass both reach WebServiceNodeAfterSelect, and the filtered event itself is not
            // stored.
            Microsoft.FSharp.Control.IEventModule.filter<System.Windows.Forms.TreeViewEventArgs, Microsoft.FSharp.Control.IEvent<System.Windows.Forms.TreeViewEventArgs>>(new Storm.UI.Forms.FormMainOps.IsWebServiceNodeSelected(), Microsoft.FSharp.Control.IEventModule.filter<System.Windows.Forms.TreeViewEventArgs, Microsoft.FSharp.Control.IDelegateEvent<System.Windows.Forms.TreeViewEventHandler, System.Windows.Forms.TreeViewEventArgs>>(new Storm.UI.Forms.FormMainOps.IsAnyNodeSelectedForWebServices(), new Storm.UI.Forms.FormMainOps.TreeAfterSelectForWebServiceNodes())).Add(afterSelectHandler);
            afterSelectWired = null;
            // Builds the same two-stage filter for web method nodes and stores it. The handler for
            // web method selection is instead added to
            // tvWebService_webMethodNode_AfterSelect_Event further down.
            filteredAfterSelectEvent = Microsoft.FSharp.Control.IEventModule.filter<System.Windows.Forms.TreeViewEventArgs, Microsoft.FSharp.Control.IEvent<System.Windows.Forms.TreeViewEventArgs>>(new Storm.UI.Forms.FormMainOps.IsWebMethodNodeSelected(), Microsoft.FSharp.Control.IEventModule.filter<System.Windows.Forms.TreeViewEventArgs, Microsoft.FSharp.Control.IDelegateEvent<System.Windows.Forms.TreeViewEventHandler, System.Windows.Forms.TreeViewEventArgs>>(new Storm.UI.Forms.FormMainOps.IsAnyNodeSelectedForWebMethods(), new Storm.UI.Forms.FormMainOps.TreeAfterSelectForWebMethodNodes()));
            afterSelectEvent = Microsoft.FSharp.Control.IEventModule.filter<System.Windows.Forms.TreeViewEventArgs, Microsoft.FSharp.Control.IDelegateEvent<System.Windows.Forms.TreeViewEventHandler, System.Windows.Forms.TreeViewEventArgs>>(new Storm.UI.Forms.FormMainOps.IsTypedNodeSelected(), new Storm.UI.Forms.FormMainOps.TreeAfterSelectForTypedNodes());
            // Selecting a node in the quick edit tree runs ArgumentNodeAfterSelect.
            Storm.UI.Forms.FormMainOps.tvQuickEdit_AfterSelect_Event.Add(new Storm.UI.Forms.FormMainOps.ArgumentNodeAfterSelect());
            quickEditSelectWired = null;
            clickHandler = new System.EventHandler(new Storm.UI.Forms.FormMainOps.InvokeHandler().Invoke);
            secondClickHandler = new System.EventHandler(new Storm.UI.Forms.FormMainOps.EditArgumentHandler().Invoke);
            // The invoke button is wired with AddHandler and the invHandler delegate, not with Add
            // and a function object like the other events.
            new Storm.UI.Forms.FormMainOps.InvokeButtonClickEvent().AddHandler(Storm.UI.Forms.FormMainOps.invHandler);
            invHandlerWired = null;
            // From here, each line creates a fresh event wrapper and adds its function object, one
            // pair per menu item, tool button, button or grid; the order follows the source lines.
            new Storm.UI.Forms.FormMainOps.AddWebServiceMenuClickEvent().Add(new Storm.UI.Forms.FormMainOps.AddWebServiceMenuClick());
            eventWired1 = null;
            new Storm.UI.Forms.FormMainOps.AddWebServiceToolButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.AddWebServiceToolButtonClick());
            eventWired2 = null;
            Storm.UI.Forms.FormMainOps.tvWebService_webMethodNode_AfterSelect_Event.Add(new Storm.UI.Forms.FormMainOps.WebMethodNodeAfterSelect());
            webMethodSelectWired = null;
            new Storm.UI.Forms.FormMainOps.RemoveWebServiceMenuClickEvent().Add(new Storm.UI.Forms.FormMainOps.RemoveWebServiceMenuClick());
            eventWired3 = null;
            // The web service, misc and config property grids each get their own value-changed
            // handler.
            new Storm.UI.Forms.FormMainOps.WebServiceGridValueChangedEvent().Add(new Storm.UI.Forms.FormMainOps.WebServiceGridValueChanged());
            propertyChangeWired1 = null;
            new Storm.UI.Forms.FormMainOps.MiscGridValueChangedEvent().Add(new Storm.UI.Forms.FormMainOps.MiscGridValueChanged());
            propertyChangeWired2 = null;
            new Storm.UI.Forms.FormMainOps.ConfigGridValueChangedEvent().Add(new Storm.UI.Forms.FormMainOps.ConfigGridValueChanged());
            propertyChangeWired3 = null;
            new Storm.UI.Forms.FormMainOps.ExitMenuClickEvent().Add(new Storm.UI.Forms.FormMainOps.ExitMenuClick());
            eventWired4 = null;
            new Storm.UI.Forms.FormMainOps.ConfigMenuClickEvent().Add(new Storm.UI.Forms.FormMainOps.ConfigMenuClick());
            eventWired5 = null;
            new Storm.UI.Forms.FormMainOps.QuickEditMenuClickEvent().Add(new Storm.UI.Forms.FormMainOps.QuickEditMenuClick());
            eventWired6 = null;
            new Storm.UI.Forms.FormMainOps.EditArgumentButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.EditArgumentButtonClick());
            eventWired7 = null;
            new Storm.UI.Forms.FormMainOps.ClearLogToolButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.ClearLogToolButtonClick());
            eventWired8 = null;
            new Storm.UI.Forms.FormMainOps.ApplyXslButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.ApplyXslButtonClick());
            eventWired9 = null;
            new Storm.UI.Forms.FormMainOps.AboutMenuClickEvent().Add(new Storm.UI.Forms.FormMainOps.AboutMenuClick());
            eventWired10 = null;
            new Storm.UI.Forms.FormMainOps.AddWsBrowseButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.AddWsBrowseButtonClick());
            eventWired11 = null;
            // The add-service form's browse, add and cancel buttons are wired here, after its form
            // instance was taken in the constructor's first lines.
            new Storm.UI.Forms.FormMainOps.AddWsButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.AddWsButtonClick());
            eventWired12 = null;
            new Storm.UI.Forms.FormMainOps.AddWsCancelButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.AddWsCancelButtonClick());
            eventWired13 = null;
            new Storm.UI.Forms.FormMainOps.QuickEditOkButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.QuickEditOkButtonClick());
            eventWired14 = null;
            new Storm.UI.Forms.FormMainOps.QuickEditCancelButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.QuickEditCancelButtonClick());
            eventWired15 = null;
            new Storm.UI.Forms.FormMainOps.ConfigOkButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.ConfigOkButtonClick());
            eventWired16 = null;
            new Storm.UI.Forms.FormMainOps.ConfigCancelButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.ConfigCancelButtonClick());
            eventWired17 = null;
            new Storm.UI.Forms.FormMainOps.InvokeToolButtonClickEvent().Add(new Storm.UI.Forms.FormMainOps.InvokeToolButtonClick());
            eventWired18 = null;
            new Storm.UI.Forms.FormMainOps.ClearOutputMenuClickEvent().Add(new Storm.UI.Forms.FormMainOps.ClearOutputMenuClick());
            eventWired19 = null;
            new Storm.UI.Forms.FormMainOps.RefreshMenuClickEvent().Add(new Storm.UI.Forms.FormMainOps.RefreshMenuClick());
            eventWired20 = null;
            threadExceptionHandler = new System.Threading.ThreadExceptionEventHandler(new Storm.UI.Forms.FormMainOps.ThreadExceptionHandler().Invoke);
            // Subscribes FormMainOps.globalHandler, not the threadExceptionHandler field, to
            // Application.ThreadException. This routes exceptions raised on WinForms UI threads
            // that would otherwise go unhandled.
            System.Windows.Forms.Application.ThreadException += Storm.UI.Forms.FormMainOps.globalHandler;
            globalHandlerWired = null;
        }
    }

}
