namespace Plugins.CustomTitle
{
    /// <summary>The part's settings, read from the host's settings by name.</summary>
    public class Settings
    {
        /// <summary>Look up a document's full path in the jump lists.</summary>
        public bool EnablePlugin { get; set; }
    }
}
