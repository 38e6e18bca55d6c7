/*
 * Defines telemetry events serialized with Json.NET. UIEvent turns a routed event into nested
 * descriptions of the sender and, when they differ, of the event's original source and source.
 * Each description is built by walking up the visual or logical tree with the helper in
 * LoggerHelper. The other events carry action outcomes, login connection data, server request
 * details, or an error type name.
 */
using System;
using System.Dynamic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Converters;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml.Serialization;
using IdentityModel.OidcClient;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Toolkit.Wpf.UI.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Ellevo;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Authentication.OidcClient;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Theming;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data.Properties;
using Newtonsoft.Json;

namespace Ellevo.Windows.Controls.Data.Telemetry
{
	public interface ILoggerHelper
	{
		string ContentFromContext(object context);

		object DataContext(object context);

		string NameFromContext(object context);
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class UIEvent : BaseEvent
	{
		/// <summary>
		/// Must be set before serialization, because BuildTree calls it for every node with no null
		/// check.
		/// </summary>
		public ILoggerHelper LoggerHelper { get; set; }
		[JsonProperty]
		public RoutedEventArgs EventArgs { get; set; }
		public object Sender { get; set; }
		/// <summary>
		/// Sender must be a DependencyObject or null for this cast to succeed; null yields null.
		/// </summary>
		[JsonProperty]
		public object ElementTree => BuildTree((DependencyObject)Sender, true);
		[JsonProperty]
		public object OriginalSource {
			get {
				// Left null when the original source is the sender, since ElementTree already
				// covers it.
				if (EventArgs.OriginalSource != Sender) {
					return BuildTree((DependencyObject)EventArgs.OriginalSource, true);
				}
				return null;
			}
		}
		[JsonProperty]
		public object Source {
			get {
				if (EventArgs.Source != Sender) {
					// Written only when Source differs from both the sender and the original
					// source, so each top element appears in at most one tree.
					return (EventArgs.Source != EventArgs.OriginalSource) ? BuildTree((DependencyObject)EventArgs.Source, true) : null;
				}
				return null;
			}
		}
		[JsonProperty]
		public string EventId => EventArgs?.RoutedEvent?.ToString();
		private object BuildTree(DependencyObject obj, bool top)
		{
			if (obj == null)
			{
				return null;
			}
			// ExpandoObject lets each node carry only the properties found, so missing values are
			// left out of the JSON.
			dynamic tree = new ExpandoObject();
			tree.Type = obj.GetType().Name;
			string name = LoggerHelper.NameFromContext(obj);
			if (!string.IsNullOrEmpty(name))
			{
				tree.Name = name;
			}
			string content = LoggerHelper.ContentFromContext(obj);
			if (!string.IsNullOrEmpty(content))
			{
				tree.Content = content;
			}
			CheckBox checkBox = obj as CheckBox;
			if (checkBox != null)
			{
				tree.IsChecked = checkBox.IsChecked;
			}
			if (obj is FrameworkElement || obj is FrameworkContentElement)
			{
				// Only the starting element records its data context.
				if (top)
				{
					object dataContext = LoggerHelper.DataContext(obj);
					if (dataContext != null)
					{
						tree.DataContext = dataContext.ToString();
					}
				}
				// Prefers the visual parent and falls back to the logical one, recursing to the
				// root. Any exception while finding a parent or building an ancestor is swallowed,
				// which leaves the tree cut at that node.
				try
				{
					if (VisualTreeHelper.GetParent(obj) is DependencyObject visualParent)
					{
						tree.Parent = BuildTree(visualParent, false);
					}
					else if (LogicalTreeHelper.GetParent(obj) is DependencyObject logicalParent)
					{
						tree.Parent = BuildTree(logicalParent, false);
					}
				}
				catch
				{
				}
			}
			return tree;
		}

		public override bool ShouldLog()
		{
			// Exact type test, so subclasses of HintTextBox are still logged.
			return Sender.GetType() != typeof(HintTextBox);
		}

		public override bool IsUIEvent()
		{
			return true;
		}
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class ActionOutcomeEvent : BaseEvent
	{
		[JsonProperty]
		public object Data { get; set; }
	}

	public class LoggedInEvent : BaseEvent
	{
		[JsonProperty]
		public object ConnectionData { get; set; }

		public string EventId => "LoggedIn";
	}

	public class ServerRequestEvent : BaseEvent
	{
		[JsonProperty]
		public string Name { get; set; }
		[JsonProperty]
		public object Parameters { get; set; }
	}

	public class TelemetryErrorEvent : BaseEvent
	{
		/// <summary>
		/// Type.ToString gives the runtime full type name, so each subclass gets its own id.
		/// </summary>
		[JsonProperty]
		public string EventId => GetType().ToString();
	}
}
