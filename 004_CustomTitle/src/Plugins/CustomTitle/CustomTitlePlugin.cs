/*
 * Sets up the custom-title plugin. It applies the jump-list setting from a settings snapshot and
 * re-applies it on every settings change through a subscription. It then moves an old rules file
 * under the data directory to the retriever's local rules path, and writes the default rules text
 * there if no file exists yet. Disposing ends the subscription and disposes the retriever.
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
    private readonly IDisposable _appSettingsUpdateListener;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        IGlobalAppSettingsSnapshot initialAppSettings = appSettings.GetSnapshot();

        // Must be assigned before UpdateSettings runs, because that method calls SetIsEnabled on
        // it.
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        UpdateSettings(initialAppSettings);
        _appSettingsUpdateListener = appSettings.SafeSubscribe(UpdateSettings);

        _customTitleRetreiver = customTitleRetreiver;
        // The old file path is the data directory combined with the settings parent key, and it is
        // migrated before the default file is written.
        RenameOldConfigDirIfExists(
            Path.Combine(initialAppSettings.DataDir(), Const.SettingParentKey),
            _customTitleRetreiver.GetLocalRulesFilePath());
        CreateNewLocalRulesFileIfNotExists(_customTitleRetreiver.GetLocalRulesFilePath());
    }

    private void UpdateSettings(IGlobalAppSettingsSnapshot appSettings)
    {
        // A null setting becomes false through GetValueOrDefault, so the jump-list retriever stays
        // disabled.
        bool? jumpListEnabled = appSettings.Get<bool?>(Const.EnableRetriveActiveDocumentKey);
        _jumpListRecentFileRetriever.SetIsEnabled(jumpListEnabled.GetValueOrDefault());
    }

    private void RenameOldConfigDirIfExists(string oldDir, string newRulesFile)
    {
        try
        {
            if (!File.Exists(oldDir))
            {
                return;
            }

            // An old file holding exactly the default text has no user rules, so it is deleted
            // instead of moved.
            if (File.ReadAllText(oldDir) == Resource.DefaultString)
            {
                File.Delete(oldDir);
                return;
            }

            // If a new file exists, the old file replaces it only when the new file is still the
            // default text; otherwise both files stay as they are.
            if (File.Exists(newRulesFile))
            {
                if (File.ReadAllText(newRulesFile) == Resource.DefaultString)
                {
                    File.Delete(newRulesFile);
                    File.Move(oldDir, newRulesFile);
                }
            }
            else
            {
                EnsureDirectoryExists(newRulesFile);
                File.Move(oldDir, newRulesFile);
            }
        }
        catch (Exception exception)
        {
            // Errors are logged and swallowed, so construction goes on.
            ApplicationLog.WriteError(exception);
        }
    }

    private void CreateNewLocalRulesFileIfNotExists(string newRulesFile)
    {
        try
        {
            // An existing file is never overwritten, whether it holds default or edited rules.
            if (File.Exists(newRulesFile))
            {
                return;
            }

            EnsureDirectoryExists(newRulesFile);
            File.WriteAllText(newRulesFile, Resource.DefaultString);
            
            ApplicationLog.WriteInfo("[Custom Title] Local rules file is not empty and will not be modified: {LocalRulesFile}", newRulesFile);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
        }
    }

    private static void EnsureDirectoryExists(string filePath)
    {
        // GetDirectoryName returns null for a root path, and then no directory is created.
        string? directoryName = Path.GetDirectoryName(filePath);
        if (directoryName != null &&
            !Directory.Exists(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
    }

    /// <summary>
    /// The subscription is ended before the retriever is disposed.
    /// </summary>
    public void Dispose()
    {
        _appSettingsUpdateListener.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
