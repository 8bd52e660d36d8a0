// Stand-ins for the other phone libraries the app names: Blend's interactivity
// behaviours, Coding4Fun's round button and the BugSense crash reporter (a service
// that is not rebuilt: it reports nothing).
using System;
using System.Windows;
using System.Windows.Controls;

namespace System.Windows.Interactivity
{
    public abstract class Behavior : DependencyObject
    {
    }
}

namespace Coding4Fun.Phone.Controls
{
    public class RoundButton : Button
    {
    }
}

namespace BugSense
{
    public class BugSenseHandler
    {
        public static BugSenseHandler Instance { get; } = new BugSenseHandler();

        public void Init(Application application, string apiKey)
        {
        }
    }
}
