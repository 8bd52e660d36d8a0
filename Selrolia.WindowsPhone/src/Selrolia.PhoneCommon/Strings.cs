namespace Selrolia.PhoneCommon
{
    /// <summary>
    /// The strings that Selrolia's phone apps share.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// CancelAction labels the cancel command in the downloads list.
        /// </summary>
        public static class Actions
        {
            public const string DeleteAction = "delete";

            public const string CancelAction = "cancel";
        }

        public static class Statuses
        {
            public const string LoadingLabel = "Loading...";
        }
    }
}
