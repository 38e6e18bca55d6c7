/*
 * A Freezable with one bindable Data value, so it can sit in resources, bind there, and pass that
 * data to elements that reach it by key.
 */
using System.Windows;

namespace Ellevo.Presentation
{
	public class BindingProxy : Freezable
	{
		#region Overrides of Freezable

		protected override Freezable CreateInstanceCore()
		{
			return new BindingProxy();
		}

		#endregion

		public object Data
		{
			get { return GetValue(DataProperty); }
			set { SetValue(DataProperty, value); }
		}

		public static readonly DependencyProperty DataProperty =
		  DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy));
	}
}
