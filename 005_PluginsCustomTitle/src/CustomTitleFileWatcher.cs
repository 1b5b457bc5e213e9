/*
 * Raises Changed when the file at one path is created, changed, deleted or renamed, or when a
 * folder rename makes the file appear under its expected folder. Two FileSystemWatchers both watch
 * the folder above the file's folder, including subdirectories. One is filtered by file name and
 * the other catches renames of any entry. Start always calls Stop first, and a shared lock guards
 * creating and tearing down the watchers.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object _lock = new();

        public event EventHandler Changed = delegate { };

        private readonly string _path;
        private readonly string _fileName;
        private readonly string _directory;
        private readonly string _parentDirectory;

        private FileSystemWatcher? _fileWatcher;
        private FileSystemWatcher? _directoryWatcher;

        public CustomTitleFileWatcher(string path)
        {
            _path = path;
            _fileName = Path.GetFileName(path);
            _directory = Path.GetDirectoryName(path);
            // Watching from one level up lets a rename of the file's own folder still be seen.
            _parentDirectory = Path.GetDirectoryName(_directory);
        }

        public void Start()
        {
            lock (_lock)
            {
                // Stopping first means repeated Start calls never leave older watchers running or
                // subscribed twice.
                Stop();

                try
                {
                    // With subdirectories included, the name filter matches the same file name in
                    // any subfolder, so the handler compares full paths.
                    _fileWatcher = new FileSystemWatcher(_parentDirectory, _fileName);
                    _fileWatcher.Created += HandleFileWatcherEvent;
                    _fileWatcher.Changed += HandleFileWatcherEvent;
                    _fileWatcher.Deleted += HandleFileWatcherEvent;
                    _fileWatcher.Renamed += HandleFileWatcherEvent;
                    _fileWatcher.IncludeSubdirectories = true;
                    _fileWatcher.EnableRaisingEvents = true;

                    _directoryWatcher = new FileSystemWatcher(_parentDirectory);
                    _directoryWatcher.Renamed += HandleDirectoryWatcherEvent;
                    _directoryWatcher.IncludeSubdirectories = true;
                    _directoryWatcher.EnableRaisingEvents = true;
                }
                catch (System.Exception ex)
                {
                    // A failure, such as a missing parent folder, is only logged; any watcher
                    // created before the throw stays active.
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_fileWatcher != null)
                {
                    // Events are switched off before unsubscribing so that none arrive
                    // mid-teardown.
                    _fileWatcher.EnableRaisingEvents = false;
                    _fileWatcher.Created -= HandleFileWatcherEvent;
                    _fileWatcher.Changed -= HandleFileWatcherEvent;
                    _fileWatcher.Deleted -= HandleFileWatcherEvent;
                    _fileWatcher.Renamed -= HandleFileWatcherEvent;
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }

                if (_directoryWatcher != null)
                {
                    _directoryWatcher.EnableRaisingEvents = false;
                    _directoryWatcher.Renamed -= HandleDirectoryWatcherEvent;
                    _directoryWatcher.Dispose();
                    _directoryWatcher = null;
                }
            }
        }

        private void HandleFileWatcherEvent(object sender, FileSystemEventArgs e)
        {
            lock (_lock)
            {
                // Drops events that were queued before Stop cleared the watcher.
                if (_fileWatcher == null)
                    return;
            }

            if (String.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                InvokeChanged();
        }

        private void HandleDirectoryWatcherEvent(object sender, RenamedEventArgs e)
        {
            // Fires when C:\a\b holding t.txt is renamed away or into place with the file present,
            // or when the file itself is renamed away.
            if ((String.Compare(e.OldFullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName))) ||
                (String.Compare(e.FullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName))) ||
                (String.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0))
            {
                InvokeChanged();
            }
        }

        private void InvokeChanged()
        {
            // The empty delegate from the declaration keeps Changed non-null, so no null check is
            // needed here.
            Changed.Invoke(this, EventArgs.Empty);
        }
    }
}
