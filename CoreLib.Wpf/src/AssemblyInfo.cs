using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://CoreLib/XAML", "CoreLib.Wpf.Converters")]
[assembly: XmlnsDefinition("http://CoreLib/XAML", "CoreLib.Wpf.Controls")]
[assembly: XmlnsPrefix("http://CoreLib/XAML", "wpf")]
