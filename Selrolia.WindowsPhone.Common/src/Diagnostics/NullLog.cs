/*
 * Discards every written message; the composition root registers it as ILog.
 */
namespace Selrolia.WindowsPhone.Diagnostics
{
	public class NullLog : ILog
	{
		public void Write(string text)
		{
			
		}
	}
}
