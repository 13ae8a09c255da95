namespace AQtimeGutter
{
    /// <summary>
    /// Provides various messages for the user, including exceptions and warnings.
    /// </summary>
    internal class GutterMessages
    {
        /// <summary>
        /// Thrown by ComPointer when AddRef or Release is called after the count has reached zero.
        /// </summary>
        public const string InterfaceReleasedException = "Attempt to use the interface which is already released.";

        public const string SNoResultsAtThisLocation = "There are no profiling results for this location.";
    }
}
