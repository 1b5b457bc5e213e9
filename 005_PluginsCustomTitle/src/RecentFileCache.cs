using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>The document of the last asked window (process and window title), and the jump-list retries for it.</summary>
    public class RecentFileCache
    {
        private const int MaxJumpListFileRetries = 3;

        private (int? processId, string windowTitle) _window;
        private DocumentInfo _document;
        private int _retries;

        /// <summary>The document cached for this window, else null; the cache of another window is dropped.</summary>
        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            var window = (application.ProcessId, application.WindowTitle);
            if (window != _window)
            {
                _window = window;
                _document = null;
                _retries = 0;
            }
            return _document;
        }

        public void Cache(ApplicationInfo application, DocumentInfo document)
        {
            _window = (application.ProcessId, application.WindowTitle);
            _document = document;
        }

        /// <summary>Counts a look-up without a path when asked; true once the window's look-ups were retried enough.</summary>
        public bool CheckJumpListFileRetryExceeded(bool countRetry)
        {
            if (countRetry)
                _retries++;
            return _retries > MaxJumpListFileRetries;
        }
    }
}
