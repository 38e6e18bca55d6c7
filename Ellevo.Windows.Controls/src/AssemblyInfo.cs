using System.Windows;

// the default styles of the controls are in Themes/Generic.xaml; there are no per-theme dictionaries
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
