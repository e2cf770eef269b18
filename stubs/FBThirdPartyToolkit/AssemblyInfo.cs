// Stands in for the maker's FBThirdPartyToolkit: XAML names and theme lookup.
using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "FBThirdPartyToolkit.MahApps")]
