using System.Collections.Generic;

namespace MeldeNix.Core.DocumentEngine
{
    public static class TestTemplateProvisioner
    {
        /// <summary>Template placeholders the bank generator (LegacyDoIt) never fills; it blanks them.
        /// The mixer (TestHelper) fills the same ones from its options.</summary>
        public static IReadOnlyList<string> SubjectTokens { get; } = new[]
        {
            "{SUBJECT}", "{MON_THI}", "{TITLE}", "{KY_THI}",
            "{ORGANIZATION}", "{DON_VI}", "{PARENT_ORG}", "{BO_QUAN_LY}",
        };
    }
}
