/*
 * Raises Changed when one watched file is modified, created, deleted or renamed, or when its
 * folder is renamed away or back. Start builds two FileSystemWatcher instances, one filtered to
 * the file inside its folder and one on the parent folder that listens only for renames, and Stop
 * tears both down. Rename events from either watcher reach the RenamedEventArgs overload, which
 * compares old and new paths to decide whether the file is affected.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        /// <summary>
        /// Serializes Start, Stop and the non-rename handler; Monitor locks are reentrant, so Start
        /// can call Stop while holding it.
        /// </summary>
        private readonly object _lock;
        private FileSystemWatcher _watcher;
        private FileSystemWatcher _folderWatcher;

        private readonly string _path;
        private readonly string _fileName;
        private readonly string _directory;
        private readonly string _parentDirectory;

        public event EventHandler Changed;

        public CustomTitleFileWatcher(string path)
        {
            _lock = new object();
            // An empty handler lets OnFileChanged raise the event without a null check.
            Changed = delegate { };

            _path = path;
            _fileName = Path.GetFileName(path);
            _directory = Path.GetDirectoryName(path);
            // Parent of the file's folder, watched so that renames of the folder itself are seen.
            _parentDirectory = Path.GetDirectoryName(_directory);

        }

        public void Start()
        {
            lock (_lock)
            {
                try
                {
                    // Releases any previous watchers, so repeated Start calls never leave
                    // duplicate subscriptions.
                    Stop();

                    _watcher = new FileSystemWatcher(_directory, _fileName);
                    _watcher.IncludeSubdirectories = false;
                    _watcher.Changed += OnFileSystemChanged;
                    _watcher.Created += OnFileSystemChanged;
                    _watcher.Deleted += OnFileSystemChanged;
                    _watcher.Renamed += OnFileSystemChanged;
                    _watcher.EnableRaisingEvents = true;

                    _folderWatcher = new FileSystemWatcher(_parentDirectory);
                    _folderWatcher.IncludeSubdirectories = false;
                    _folderWatcher.Renamed += OnFileSystemChanged;
                    _folderWatcher.EnableRaisingEvents = true;
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Changed -= OnFileSystemChanged;
                    _watcher.Deleted -= OnFileSystemChanged;
                    _watcher.Created -= OnFileSystemChanged;
                    _watcher.Renamed -= OnFileSystemChanged;
                    _watcher.Dispose();
                    _watcher = null;
                }
                if (_folderWatcher != null)
                {
                    _folderWatcher.EnableRaisingEvents = false;
                    _folderWatcher.Renamed -= OnFileSystemChanged;
                    _folderWatcher.Dispose();
                    _folderWatcher = null;
                }
            }
        }

        private void OnFileSystemChanged(object sender, FileSystemEventArgs eventArgs)
        {
            lock (_lock)
            {
                // Null after Stop, so events already queued when watching ended are ignored.
                if (_watcher == null)
                {
                    return;
                }

                if (string.Compare(eventArgs.FullPath, _path, StringComparison.Ordinal) == 0)
                {
                    OnFileChanged();
                }
            }
        }


        /// <summary>
        /// Overload resolution routes the Renamed events of both watchers here. For example, if
        /// folder b holding t.txt is renamed to c, sameFolderWasRenamed is true, but Changed is
        /// raised only if c\t.txt exists. Renaming c back to b with t.txt present also raises
        /// Changed, through folderWasRenamedBack.
        /// </summary>
        private void OnFileSystemChanged(object sender, RenamedEventArgs eventArgs)
        {
            var sameFolderWasRenamed = string.Compare(eventArgs.OldFullPath, _directory, StringComparison.Ordinal) == 0;
            var folderWasRenamedBack = string.Compare(eventArgs.FullPath, _directory, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(eventArgs.FullPath, _fileName));

            var fileWasRenamed =
                (sameFolderWasRenamed || folderWasRenamedBack) && 
                File.Exists(Path.Combine(eventArgs.FullPath, _fileName));

            // Covers the file itself being renamed away from the watched name.
            var currentFileWasRenamed = string.Compare(eventArgs.OldFullPath, _path, StringComparison.Ordinal) == 0;

            var shouldStart = fileWasRenamed || currentFileWasRenamed;

            if (shouldStart)
            {
                OnFileChanged();
            }
        }

        private void OnFileChanged()
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
