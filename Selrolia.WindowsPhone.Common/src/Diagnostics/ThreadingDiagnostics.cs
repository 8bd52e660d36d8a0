/*
 * Debug-only thread checks whose calls compile away outside DEBUG builds; when called on the wrong
 * thread with a debugger attached, they break instead of throwing.
 */
using System.Diagnostics;
using System.Windows;

namespace Selrolia.WindowsPhone.Diagnostics
{
	public static class ThreadingDiagnostics
	{
		[Conditional("DEBUG")]
		public static void AssertUIThread()
		{
			// Skipped while no root visual exists yet.
			if (Application.Current.RootVisual != null
				&& !Application.Current.RootVisual.Dispatcher.CheckAccess()
				&& Debugger.IsAttached)
			{
				Debugger.Break();
			}
		}

		[Conditional("DEBUG")]
		public static void AssertBackgroundThread()
		{
			if (Deployment.Current.Dispatcher.CheckAccess()
				&& Debugger.IsAttached)
			{
				Debugger.Break();
			}
		}
	}
}
