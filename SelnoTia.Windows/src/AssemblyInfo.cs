using System.Windows;

// Generic.xaml in this assembly holds TouchButton's default style.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
