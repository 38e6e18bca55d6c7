/*
 * Lazily fetches the symbol column resource dictionary from the shared cache and holds it in a
 * static field under a lock. DataGridSymbolColumn's static constructor reads its two template
 * selectors from it.
 */
using System;
using System.Windows;
using Ellevo.Presentation;
#nullable enable
namespace Ellevo.Windows.Controls.Data
{
	public static class DataGridSymbolColumnResources
	{
		private static readonly Object	__syncRoot = new Object();
		private static ResourceDictionary?	__sharedInstance;
		public static ResourceDictionary SharedInstance
		{
			get
			{
				lock (__syncRoot)
				{
					if (__sharedInstance == null)
					{
						__sharedInstance = SharedResourceDictionaryCache.GetOrAdd("pack://application:,,,/Ellevo.Windows.Controls.Data;component/DataGrid/DataGridSymbolColumnResources.xaml");
					}
					return __sharedInstance;
				}
			}
		}
	}
}
