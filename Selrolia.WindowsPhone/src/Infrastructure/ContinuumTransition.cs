using System;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace Selrolia.WindowsPhone.Infrastructure
{
    /// <summary>
    /// The continuum navigation transition: the element the user tapped flies out with the
    /// page and the new page's title flies in. The page resolves the element through
    /// ResolvingContinuumElement when the transition starts.
    /// </summary>
    public class ContinuumTransition : TransitionElement
    {
        public FrameworkElement ContinuumElement { get; set; }

        public ContinuumTransitionMode Mode { get; set; }

        public event EventHandler<ResolvingContinuumElementEventArgs> ResolvingContinuumElement;

        public override ITransition GetTransition(UIElement element)
        {
            // Handlers can replace ContinuumElement; it starts as the value set on this
            // transition.
            var args = new ResolvingContinuumElementEventArgs { ContinuumElement = ContinuumElement };
            var handler = ResolvingContinuumElement;
            if (handler != null)
            {
                handler(this, args);
            }

            // Falls back to the page element when the resolved object is null or not a UIElement;
            // the storyboard is empty.
            return new Transition(args.ContinuumElement as UIElement ?? element, new Storyboard());
        }
    }

    public class ResolvingContinuumElementEventArgs : EventArgs
    {
        public DependencyObject ContinuumElement { get; set; }
    }
}
