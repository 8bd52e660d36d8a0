using System;

namespace Microsoft.Phone.Controls
{
    public static class PhoneApplicationFrameDefensiveExtensions
    {
        // There is a bug in WP7.5 where if you navigate to a cross thread it fails so use this method instead
        public static bool TryNavigate(this PhoneApplicationFrame source, Uri uri)
        {
            try
            {
                return source.Navigate(uri);
            }
            catch (InvalidOperationException ex)
            {
                // Only an InvalidOperationException whose message contains this code becomes
                // false; any other is rethrown.
                if (ex.Message.IndexOf("-2147220990") != -1)
                    return false;

                throw;
            }
        }

        /// <summary>
        /// Returns false when there is no back entry or GoBack throws InvalidOperationException;
        /// true only after GoBack returns.
        /// </summary>
        public static bool TryGoBack(this PhoneApplicationFrame source)
        {
            if (source.CanGoBack)
            {
                try
                {
                    source.GoBack();
                    return true;
                }
                catch (InvalidOperationException)
                {
                    // Squash this because it might happen on a deactivation scenario
                    // Unfortunately we can't use the NavigationInTransition to tell if it 
                    // is safe or not to go back
                }
            }
            return false;
        }
    }
}
