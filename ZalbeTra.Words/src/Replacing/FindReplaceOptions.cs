namespace ZalbeTra.Words.Replacing
{
    /// <summary>Options of Range.Replace; by default case is ignored and parts of words match.</summary>
    public sealed class FindReplaceOptions
    {
        public bool MatchCase { get; set; }
        public bool FindWholeWordsOnly { get; set; }
    }

    /// <summary>What an IReplacingCallback is told about a match.</summary>
    public sealed class ReplacingArgs
    {
    }
}
