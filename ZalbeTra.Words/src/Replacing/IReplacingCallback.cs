namespace ZalbeTra.Words.Replacing
{
    /// <summary>
    /// Called for each match of a replace, to decide what happens to it.
    /// </summary>
    public interface IReplacingCallback
    {
        /// <summary>
        /// Called when replace occurs.
        /// </summary>
        /// <param name="args">Found and replace history.</param>
        /// <returns>Indicate how next replacement should continue.</returns>
        ReplaceAction Replacing(ReplacingArgs args);
    }

    /// <summary>
    /// Replace is 0, so a default-returned action replaces the occurrence; Stop ends all later ones
    /// as well as this one.
    /// </summary>
    public enum ReplaceAction
    {
        /// <summary>
        /// Replaces the given occurrence.
        /// </summary>
        Replace,
        /// <summary>
        /// Skips the given occurrence.
        /// </summary>
        Skip,
        /// <summary>
        /// Stop all further replacements.
        /// </summary>
        Stop,
    }
}
