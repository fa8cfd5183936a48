/*
 * Raises Changed when the file at the given path is created, changed, deleted or renamed, or when
 * a rename moves its folder. Start sets up two FileSystemWatchers on the folder above the file's
 * folder, with subdirectories included. The first watcher filters by file name and passes on only
 * events whose full path equals the watched path. The second watcher catches renames of folders.
 * Start and Stop share one lock, and Start calls Stop first, so calling Start again replaces the
 * watchers rather than adding more.
 */
using System;
using System.IO;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
	private readonly object _lock;

	private FileSystemWatcher? watcherFile;

	private FileSystemWatcher? watcherDirectory;

	private readonly string title;

	private readonly string dirName;

	private readonly string directoryPath;

	private readonly string parentDirectory;

	public event EventHandler Changed = delegate
	{
	};

	public CustomTitleFileWatcher(string path)
	{
		_lock = new object();
		title = path;
		// For "C:\a\b\title.txt" these give "title.txt", "C:\a\b" and "C:\a".
		dirName = Path.GetFileName(path);
		directoryPath = Path.GetDirectoryName(path);
		parentDirectory = Path.GetDirectoryName(directoryPath);
	}

	public void Start()
	{
		object @lock = _lock;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(@lock, ref lockTaken);
			try
			{
				// Monitor is reentrant, so Stop can take the lock that Start already holds.
				Stop();
				watcherFile = new FileSystemWatcher(parentDirectory, dirName);
				watcherFile.IncludeSubdirectories = true;
				watcherFile.Deleted += OnFileSystemEvent;
				watcherFile.Created += OnFileSystemEvent;
				watcherFile.Changed += OnFileSystemEvent;
				watcherFile.Renamed += OnFileSystemEvent;
				watcherFile.EnableRaisingEvents = true;
				watcherDirectory = new FileSystemWatcher(parentDirectory);
				watcherDirectory.IncludeSubdirectories = true;
				watcherDirectory.Renamed += OnDirSystemRename;
				watcherDirectory.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				// A failure here, such as a missing parent folder, is only logged and the watcher
				// stays off.
				ApplicationLog.WriteError(ex);
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(@lock);
			}
		}
	}

	public void Stop()
	{
		object @lock = _lock;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(@lock, ref lockTaken);
			if (watcherFile != null)
			{
				watcherFile.EnableRaisingEvents = false;
				watcherFile.Deleted -= OnFileSystemEvent;
				watcherFile.Created -= OnFileSystemEvent;
				watcherFile.Changed -= OnFileSystemEvent;
				watcherFile.Renamed -= OnFileSystemEvent;
				watcherFile.Dispose();
				watcherFile = null;
			}
			if (watcherDirectory != null)
			{
				watcherDirectory.EnableRaisingEvents = false;
				watcherDirectory.Renamed -= OnDirSystemRename;
				watcherDirectory.Dispose();
				watcherDirectory = null;
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(@lock);
			}
		}
	}

	private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
	{
		object @lock = _lock;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(@lock, ref lockTaken);
			// The null check drops events that arrive after Stop has run.
			if (watcherFile != null && string.Compare(e.FullPath, title, StringComparison.Ordinal) == 0)
			{
				OnChanged();
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(@lock);
			}
		}
	}

	private void OnDirSystemRename(object sender, RenamedEventArgs e)
	{
		// Changed is raised when C:\a\b is renamed away and the new folder holds title.txt, when a
		// folder is renamed to C:\a\b and it holds title.txt, or when the watched file itself is
		// renamed.
		if ((string.Compare(e.OldFullPath, directoryPath, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, dirName))) || (string.Compare(e.FullPath, directoryPath, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, dirName))) || string.Compare(e.OldFullPath, title, StringComparison.Ordinal) == 0)
		{
			OnChanged();
		}
	}

	private void OnChanged()
	{
		Changed(this, EventArgs.Empty);
	}
}
