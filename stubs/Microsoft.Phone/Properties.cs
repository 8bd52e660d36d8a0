using System.Runtime.CompilerServices;

// The stand-in phone's host watches the UI thread to know when the app has settled.
[assembly: InternalsVisibleTo("PhoneHost")]
