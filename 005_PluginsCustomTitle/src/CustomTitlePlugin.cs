/*
 * Sets up the custom title plugin and keeps it in step with app settings. The constructor first
 * turns the shared jump list retriever on or off from a settings snapshot. It then makes sure a
 * local rules file exists, seeding it with the default rules text. Next it moves an older rules
 * file from the data directory into that location. Finally it subscribes so later settings changes
 * keep switching the retriever. Dispose ends that subscription and releases the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _settingsSubscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        // Must be assigned before ObserveAppSettings runs two lines below, since that method calls
        // into this field.
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        var snapshot = appSettings.GetSnapshot();
        ObserveAppSettings(snapshot);
        _customTitleRetreiver = customTitleRetreiver;
        // Runs before the old-file transfer, so a freshly seeded default file can still be
        // replaced by a customized old file.
        TransferLocalRulesFile(_customTitleRetreiver.GetLocalRulesFilePath());
        TransferOldLocalRulesFile(Path.Combine(snapshot.DataDir(),
                "CustomTitleRules_Local.csv"),
            _customTitleRetreiver.GetLocalRulesFilePath());
        _settingsSubscription = appSettings.SafeSubscribe(ObserveAppSettings);
    }

    private void ObserveAppSettings(IGlobalAppSettingsSnapshot appSettings)
    {
        // A missing setting reads as null and disables the retriever.
        var enable = appSettings.Get<bool?>(nameof(Settings.EnablePlugin));
        _jumpListRecentFileRetriever.SetIsEnabled(enable ?? false);
    }

    private static void TransferOldLocalRulesFile(string oldLocalRulesFilePath, string localRulesFilePath)
    {
        if (!File.Exists(oldLocalRulesFilePath))
            return;

        try
        {
            // An old file with only the default text holds nothing worth keeping, so it is deleted
            // rather than moved.
            if (File.ReadAllText(oldLocalRulesFilePath) == Resource.DefaultRulesText)
                File.Delete(oldLocalRulesFilePath);
            else if (File.Exists(localRulesFilePath))
            {
                // Only a local file still holding the defaults is replaced; a customized local
                // file wins and the old file stays where it is.
                if (File.ReadAllText(localRulesFilePath) == Resource.DefaultRulesText)
                {
                    File.Delete(localRulesFilePath);
                    File.Move(oldLocalRulesFilePath, localRulesFilePath);
                }
            }
            else
            {
                EnsureDirectoryExists(localRulesFilePath);
                File.Move(oldLocalRulesFilePath, localRulesFilePath);
            }
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed, so plugin construction continues.
            ApplicationLog.WriteError(e);
        }
    }

    private void TransferLocalRulesFile(string localRulesFilePath)
    {
        try
        {
            // An existing file is left untouched, so user edits survive each start.
            if (File.Exists(localRulesFilePath))
                return;

            EnsureDirectoryExists(localRulesFilePath);
            File.WriteAllText(localRulesFilePath, Resource.DefaultRulesText);
            ApplicationLog.WriteInfo("Backed up custom title rules to {0}", localRulesFilePath);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void EnsureDirectoryExists(string localRulesFilePath)
    {
        var directory = Path.GetDirectoryName(localRulesFilePath);
        // GetDirectoryName gives null for a root path, where there is no directory to create.
        if (directory == null)
            return;

        if (!Directory.Exists(directory))
            Directory.CreateDirectory(directory);
    }

    public void Dispose()
    {
        _settingsSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
