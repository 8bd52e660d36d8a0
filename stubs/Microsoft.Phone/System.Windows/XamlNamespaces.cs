// The XAML namespaces that the run-time XAML reader and the markup-compile step
// (stubs/Microsoft.Phone.Xaml, which compiles this file too) both resolve.
namespace Microsoft.Phone.Xaml
{
    internal static class XamlNamespaces
    {
        public const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        public const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>The CLR namespaces whose types the presentation namespace names.</summary>
        public static readonly string[] PresentationClrNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Media", "System.Windows.Media.Animation", "Microsoft.Phone.Controls"
        };
    }
}
