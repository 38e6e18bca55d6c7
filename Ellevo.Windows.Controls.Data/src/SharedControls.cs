using System.Windows;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
  /// <summary>
  /// Exposes a shared <see cref="ResourceDictionary"/> for any common styles used by
  /// <see cref="Controls.Data"/> controls.
  /// </summary>
  public static class SharedControls
  {
    /// <summary>
    /// Singleton instance of the shared <see cref="ResourceDictionary"/>.
    /// </summary>
    public static ResourceDictionary SharedInstance {
      get
      {
        lock (__syncRoot)
        {
          if (null == __sharedInstance)
          {
            const string resourcesURIString = $"pack://application:,,,/{nameof(Ellevo)}.{nameof(Windows)}.{nameof(Controls)}.Data;component/Themes/SharedControls.xaml";
            __sharedInstance = SharedResourceDictionaryCache.GetOrAdd(resourcesURIString);
          }
          return __sharedInstance;
        }
      }
    }

    #region Private Fields
    private static readonly object __syncRoot = new object();
    private static ResourceDictionary __sharedInstance = null;
    #endregion
  }
}
