namespace Selrolia.WindowsPhone.Resources
{
    /// <summary>
    /// Provides access to the string resources
    /// </summary>
    public class StringsAccessor
    {
        /// <summary>
        /// Gets the strings resources.
        /// </summary>
        public Strings Strings
        {
            get
            {
                return strings;
            }
        }
        /// <summary>
        /// Created once per accessor, so every read of Strings returns this same instance.
        /// </summary>
        readonly Strings strings = new Resources.Strings();
    }
}
