using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

#nullable enable

namespace Plugins.CustomTitle
{
    /// <summary>Finds a document's full path in the current user's automatic-destination jump lists.</summary>
    public class JumpListRecentFileRetriever
    {
        private readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Recent", "AutomaticDestinations");

        private Dictionary<string, AutomaticDestinationWithTimestamp> _lists = new();
        private volatile bool _isEnabled;

        public bool IsEnabled => _isEnabled;

        public void SetIsEnabled(bool isEnabled) => _isEnabled = isEnabled;

        /// <summary>
        /// The path of the most recently used jump-list entry named documentName: (null, true) when none is,
        /// (null, false) when the lists can't be read. A list's file is read again only when it changes. The
        /// lists are named by an application id that the process id does not give, so every list is asked.
        /// </summary>
        public (string? path, bool success) GetRecentFilePathDocument(string documentName, int processId)
        {
            try
            {
                var lists = new Dictionary<string, AutomaticDestinationWithTimestamp>();
                foreach (var file in Directory.EnumerateFiles(_folder, "*.automaticDestinations-ms"))
                {
                    var timestamp = File.GetLastWriteTimeUtc(file);
                    if (!_lists.TryGetValue(file, out var list) || list.Timestamp != timestamp)
                        list = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                    lists[file] = list;
                }
                _lists = lists;

                var entry = lists.Values.SelectMany(l => l.AutomaticDestination.DestListEntries)
                    .Where(e => string.Equals(e.Path[(e.Path.LastIndexOfAny(new[] { '\\', '/' }) + 1)..], documentName,
                        StringComparison.OrdinalIgnoreCase))
                    .MaxBy(e => e.LastUsed);
                return (entry?.Path, true);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return (null, false);
            }
        }
    }
}
