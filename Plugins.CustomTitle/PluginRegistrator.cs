/*
 * Builds the custom-title document retriever around a jump-list file finder and registers it with
 * the host. It also puts the rules file in place and turns the jump-list lookup on or off from a
 * global setting. A customised old rules file is first moved to the retriever's local path, and
 * the default content is written only where no file remains. The settings subscription and the
 * retriever are owned here and released in Dispose.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class PluginRegistrator : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _settingsSubscription;

        public PluginRegistrator(GlobalAppSettings appSettings, IServiceRegistry serviceRegistry,
            PluginContext pluginContext)
        {
            var snapshot = appSettings.GetSnapshot();

            _jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            _customTitleRetreiver = new CustomTitleRetreiver(
                pluginContext.AssemblyDir,
                pluginContext.ContentDir,
                _jumpListRecentFileRetriever);

            serviceRegistry.RegisterInstance<IDocumentRetreiver>(_customTitleRetreiver);

            // migrate existing old rules files
            MigrateCustomTitleRulesFile(
                Path.Combine(snapshot.DataDir(), "OfficeDocumentNames.document_names.txt"),
                _customTitleRetreiver.GetLocalRulesFilePath());

            // This runs after the migration, so a customised file that was just moved in is kept.
            // The default is written only where no file exists.
            EnsureDefaultCustomTitleRulesFileExists(_customTitleRetreiver.GetLocalRulesFilePath());

            _settingsSubscription = appSettings.SafeSubscribe(ApplySettings);
            // Sets the lookup state from the snapshot read at the start of the constructor.
            ApplySettings(snapshot);
        }

        private void ApplySettings(IGlobalAppSettingsSnapshot settings)
        {
            // A missing setting reads as null and leaves the jump-list lookup off.
            var isEnabled = settings.Get<bool?>("Plugins.OfficeDocumentTitlesModule.IsEnabled") ?? false;
            _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
        }

        private void MigrateCustomTitleRulesFile(string pathOld, string pathNew)
        {
            try
            {
                if (!File.Exists(pathOld)) return;
                // An old file that holds only the default rules has nothing of the user's in it,
                // so it is deleted rather than moved.
                if (File.ReadAllText(pathOld) == Resource.DefaultRulesContent)
                {
                    File.Delete(pathOld);
                    return;
                }
                if (File.Exists(pathNew))
                {
                    // A customised new file wins and the old one stays where it is. A new file
                    // that still holds the default gives way to the old one.
                    if (File.ReadAllText(pathNew) != Resource.DefaultRulesContent) return;
                    File.Delete(pathNew);
                }
                else
                {
                    EnsureDirectoryExists(pathNew);
                }
                File.Move(pathOld, pathNew);
            }
            catch (Exception exception)
            {
                // File errors are only logged, so the constructor still finishes and the retriever
                // stays registered.
                ApplicationLog.WriteError(exception);
            }
        }

        private void EnsureDefaultCustomTitleRulesFileExists(string rulesFilePath)
        {
            try
            {
                if (File.Exists(rulesFilePath)) return;
                EnsureDirectoryExists(rulesFilePath);
                File.WriteAllText(rulesFilePath, Resource.DefaultRulesContent);
                ApplicationLog.WriteInfo("Moving custom title rules file to [{0}] because it differs from default file.", rulesFilePath);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        private static void EnsureDirectoryExists(string filePath)
        {
            // This is null for a root path, and then no directory is created.
            string? path = Path.GetDirectoryName(filePath);
            if (path != null && !Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        public void Dispose()
        {
            _settingsSubscription?.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }
}
