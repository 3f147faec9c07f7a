namespace ZalbeTra.Words.Helpers
{
    public static class NodeHelperExtensions
    {
        /// <summary>The node as the given node class; throws when it is another kind.</summary>
        public static T As<T>(this Node node) where T : Node => (T)node;
    }
}
