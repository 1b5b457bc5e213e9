using System.IO;

namespace Plugins.CustomTitle
{
    /// <summary>The part's data resources.</summary>
    public static class Resource
    {
        /// <summary>The first text of the local rules file: the rule format, in comment lines (DefaultRules.txt).</summary>
        public static string DefaultRulesText { get; } = new StreamReader(
            typeof(Resource).Assembly.GetManifestResourceStream("DefaultRules.txt")).ReadToEnd();
    }
}
