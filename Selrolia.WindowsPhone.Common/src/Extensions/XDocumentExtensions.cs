using System.Xml.Linq;

namespace Selrolia.WindowsPhone.Extensions
{
	public static class XDocumentExtensions
	{
		/// <summary>
		/// Returns the element's Value, or null when the element itself is null.
		/// </summary>
		public static string ValueOrDefault(this XElement source)
		{
			return source == null ? null : source.Value;
		}
	}
}
