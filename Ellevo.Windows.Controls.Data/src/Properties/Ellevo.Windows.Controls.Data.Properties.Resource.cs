using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Converters;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml.Serialization;
using IdentityModel.OidcClient;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Ellevo;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Authentication.OidcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Theming;
using Ellevo.Windows.Controls;

namespace Ellevo.Windows.Controls.Data.Properties
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	[DebuggerNonUserCode]
	internal class Resource
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager {
			get {
				if (resourceMan == null)
				{
					resourceMan = new ResourceManager("Ellevo.Windows.Controls.Data.Properties.Resource", typeof(Resource).Assembly);
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}

		internal static string UDFExamples => ResourceManager.GetString("UDFExamples", resourceCulture);

		internal static string UDFLanguage => ResourceManager.GetString("UDFLanguage", resourceCulture);

		internal Resource()
		{
		}
	}
}
