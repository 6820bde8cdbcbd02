using Meltavex.Common.Configuration;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Meltavex.Utilities
{
	/// <summary>
	/// Moves each file matching the filter from the scan path into _Processing and hands it to the
	/// processor on a worker task. On success the file is deleted; on failure it goes to _Retry or
	/// _Failed To Process. The three internal folders live inside the scanned tree, so every scan
	/// skips them.
	/// </summary>
	public class DirScan
	{
		#region Public Members

		/// <summary>
		/// Constructor. Takes the path which is to be monitored as well as a filename
		/// filter and the component that will process each file.
		/// </summary>
		/// <param name="path">The path to be monitored</param>
		/// <param name="fileNameFilter">The file filter used to limit the files which
		/// will be processed (e.g. *.dcm).</param>
		/// <param name="processor">The component which will process each file.</param>
		/// <param name="autoRetry">True if files that could not be processed should be
		/// automatically retried and moved to a failed folder after ~ 3 days if they cannot be
		/// processed.</param>
		public DirScan(string path, string fileNameFilter, IFileProcessor processor, bool autoRetry)
			: this(path, fileNameFilter, processor, autoRetry, true, false, _defaultRetryInterval)
		{
		}

		/// <summary>
		/// Constructor. Takes the path which is to be monitored as well as a filename
		/// filter and the component that will process each file.
		/// </summary>
		/// <param name="path">The path to be monitored</param>
		/// <param name="fileNameFilter">The file filter used to limit the files which
		/// will be processed (e.g. *.dcm).</param>
		/// <param name="processor">The component which will process each file.</param>
		/// <param name="autoRetry">True if files that could not be processed should be
		/// automatically retried and moved to a failed folder after ~ 3 days if they cannot be
		/// processed.</param>
		/// <param name="retryForever">True if files that could not be processed should be
		/// automatically retry forever.</param>
		public DirScan(string path, string fileNameFilter, IFileProcessor processor, bool autoRetry, bool retryForever)
			: this(path, fileNameFilter, processor, autoRetry, true, retryForever, _defaultRetryInterval)
		{
		}

		/// <summary>
		/// Constructor. Takes the path which is to be monitored as well as a filename
		/// filter and the component that will process each file.
		/// </summary>
		/// <param name="path">The path to be monitored</param>
		/// <param name="fileNameFilter">The file filter used to limit the files which
		/// will be processed (e.g. *.dcm).</param>
		/// <param name="processor">The component which will process each file.</param>
		/// <param name="autoRetry">True if files that could not be processed should be
		/// automatically retried and moved to a failed folder after ~ 3 days if they cannot be
		/// processed.</param>
		/// <param name="logProcessingErrors">True to report processing errors as errors. False to
		/// report them as status updates.</param>
		/// <param name="retryForever">True if files that could not be processed should be
		/// automatically retry forever.</param>
		/// <param name="retryInterval">Retry interval</param>
		public DirScan(string path, string fileNameFilter, IFileProcessor processor, bool autoRetry,
			bool logProcessingErrors, bool retryForever, TimeSpan retryInterval)
		{
			_processor = processor;
			_limitedRetry = autoRetry;
			_retryForever = retryForever;
			_logProcessingErrors = logProcessingErrors;
			_fileNameFilter = fileNameFilter;
			_scanPath = path;
			// With path C:\In these are C:\In\_Processing, C:\In\_Failed To Process and
			// C:\In\_Retry.
			_processingPath = Path.Combine(_scanPath, kProcessingFolderName);
			_failedPath = Path.Combine(_scanPath, kFailedFolderName);
			_retryPath = Path.Combine(_scanPath, kRetryFolderName);

			CreateMainDirectories();

			RetryInterval = retryInterval;

			var productSettings = new ProductSettings();
			// A failing settings read falls back to the same defaults: 25 attempts, 40 ms.
			int fileRetryLimit = TryGetSettings(() => productSettings.Ubiquitous.GetInt("DirScan Locked File Retry Limit", 25), 25);
			int fileRetryDelay = TryGetSettings(() => productSettings.Ubiquitous.GetInt("DirScan Locked File Retry Delay (ms)", 40), 40);
			// Out-of-range values also fall back, e.g. a limit of 5000 becomes 25 and a delay of
			// -1 becomes 40.
			LockedFileRetryLimit = (fileRetryLimit < 0 || fileRetryLimit > 1000) ? 25 : fileRetryLimit;
			LockedFileRetryDelay = (fileRetryDelay < 0 || fileRetryDelay > 10000) ? 40 : fileRetryDelay;
			// Read only by Start, which sizes the worker array from it, so a change takes effect
			// at the next Start.
			ConcurrencyLevel = 2;
			AutomaticRetryMaxFileAge = _defaultAutomaticRetryMaxFileAge;
		}

		/// <summary>
		/// Any exception from the reader is swallowed and the default returned.
		/// </summary>
		private static T TryGetSettings<T>(Func<T> setting, T defaultValue)
		{
			try { return setting(); }
			catch { }
			return defaultValue;
		}

		private void CreateMainDirectories()
		{
			// CreateDirectory returns the folder whether or not it already existed; only the
			// Hidden bit is cleared, other attributes are kept.
			Directory.CreateDirectory(_scanPath).Attributes &= ~FileAttributes.Hidden;
			Directory.CreateDirectory(_processingPath).Attributes &= ~FileAttributes.Hidden;
			Directory.CreateDirectory(_failedPath).Attributes &= ~FileAttributes.Hidden;
			Directory.CreateDirectory(_retryPath).Attributes &= ~FileAttributes.Hidden;
		}

		/// <summary>
		/// Only affects the move into _Processing; when false, an existing file there makes the
		/// move fail and go through the locked-file retries.
		/// </summary>
		public bool DeleteDestinationIfExists { get; set; }

		/// <summary>
		/// The amount of time to wait between automatic retries.
		/// </summary>
		public TimeSpan RetryInterval { get; set; }

		/// <summary>
		/// Allow to handle file name conflicts
		/// </summary>
		private bool _allowFileNameChanges = true;

		/// <summary>
		/// True to report processing errors as errors, false to report them as status updates.
		/// </summary>
		private readonly bool _logProcessingErrors = true;

		/// <summary>
		/// Consumed once: the processing thread sleeps for it after the next file and then resets
		/// it to zero.
		/// </summary>
		private TimeSpan _processingDelay = TimeSpan.Zero;

		/// <summary>
		/// The maximum age of a file to be allowed to automatically retry
		/// </summary>
		public TimeSpan AutomaticRetryMaxFileAge { get; set; }

		/// <summary>
		/// Only affects moves into _Retry and _Failed To Process.
		/// </summary>
		public bool AllowNameChanges
		{
			get { return _allowFileNameChanges; }
			set { _allowFileNameChanges = value; }
		}

		public int ConcurrencyLevel { get; set; }

		/// <summary>
		/// Creates and initializes the FileSystemWatcher on the specified directory and
		/// begins monitoring for new files. Also initializes the timers which retry files
		/// that could not be processed and clean up empty sub folders.
		/// </summary>
		/// <param name="retryFilesInProcessingFolder">True to retry files in the processing folder when start up</param>
		public void Start(bool retryFilesInProcessingFolder = true)
		{
			// Disposes the timers, disables the previous watcher and waits for the previous thread
			// before anything is recreated.
			Stop();

			// Let files still being processed finish before their folder is handed back below.
			if (_workerTasks != null)
				try { Task.WaitAll(_workerTasks.Where(t => t != null).ToArray()); } catch (AggregateException) { }

			// Must exist before the processing thread starts, since StartWorkOn fills and reuses
			// these slots.
			_workerTasks = new Task[ConcurrencyLevel];
			_workerThreadsInUse = 0;

			if (retryFilesInProcessingFolder)
			{
				// Files left in _Processing by an earlier run go back to the scan path so they are
				// picked up again.
				RetryFiles(_processingPath);
			}
			else
			{
				if (Directory.Exists(_processingPath))
				{
					// Otherwise leftover files are deleted together with the folder.
					Directory.Delete(_processingPath, true);
					Directory.CreateDirectory(_processingPath).Attributes &= ~FileAttributes.Hidden;
				}
			}

			if (_limitedRetry == true)
			{
				// _Retry is drained by this timer only when autoRetry was given; first tick after
				// one RetryInterval.
				_autoRetryTimer = new Timer(OnAutoRetry, null, RetryInterval, RetryInterval);
			}

			_cleanupSubFoldersTimer = new Timer(OnCleanupSubFolders, null, _defaultCleanupSubFoldersInterval, _defaultCleanupSubFoldersInterval);

			// Created signaled so the first wait returns at once and files already present are
			// scanned.
			_newFileEvent = new ManualResetEvent(true);
			_quitEvent = new ManualResetEvent(false);

			// Started after the events exist, because its callbacks set _newFileEvent.
			StartFileWatcher();

			// The main thread ensures that callbacks are serviced while this thread
			// copies/processes the files in the queue.
			_processingThread = new Thread(ProcessFiles);
			// Background, so it does not keep the process alive.
			_processingThread.IsBackground = true;
			_processingThread.Name = "DirScan";
			_processingThread.Start();
		}

		private void StartFileWatcher()
		{
			// Set up the notification mechanism that will queue files for processing as
			// soon as they appear in the passed directory.
			_fileSystemWatcher = new FileSystemWatcher(_scanPath);
			_fileSystemWatcher.BeginInit();
			// Any created file in the tree triggers a full rescan; internal folders are filtered
			// during the scan, not here.
			_fileSystemWatcher.IncludeSubdirectories = true;
			_fileSystemWatcher.Filter = _fileNameFilter;
			_fileSystemWatcher.Created += OnFileCreated;
			_fileSystemWatcher.Error += OnFileSystemWatcherError;
			_fileSystemWatcher.EnableRaisingEvents = true;
			_fileSystemWatcher.EndInit();
		}

		/// <summary>
		/// Suspend file processing for a given timeout. A subsequent call to this method will overwrite the current suspension.
		/// </summary>
		/// <param name="timeout"></param>
		public void Suspend(TimeSpan timeout)
		{
			// Later calls replace the value; the delay is applied once, after the next file.
			_processingDelay = timeout;
		}

		/// <summary>
		/// Stops file processing by shutting down the timer and FileSystemWatcher
		/// instances.
		/// </summary>
		public void Stop()
		{
			if (_autoRetryTimer != null)
			{
				_autoRetryTimer.Dispose();
			}

			if (_cleanupSubFoldersTimer != null)
			{
				_cleanupSubFoldersTimer.Dispose();
			}

			if (_fileSystemWatcher != null)
			{
				_fileSystemWatcher.EnableRaisingEvents = false;
			}

			if (_quitEvent != null)
			{
				_quitEvent.Set();
			}

			if (_processingThread != null)
			{
				// Returns after at most 5 s even if the thread is still sleeping or waiting for a
				// worker slot. Worker tasks are not awaited.
				_processingThread.Join(5000);
			}
		}

		/// <summary>
		/// Event containing information regarding status updates associated with any
		/// operations to process the files.
		/// </summary>
		public event EventHandler<StatusUpdateArgs> StatusUpdate;

		public event EventHandler<ErrorArgs> ErrorOccurred;

		public event EventHandler FileProcessed;

		/// <summary>
		/// Event containing information regarding after scan and process files
		/// </summary>
		public event EventHandler<string> AfterFilesProcessed;

		/// <summary>
		/// Event arguments provided with the OnStatusUpdate handler above.
		/// </summary>
		public class StatusUpdateArgs : EventArgs
		{
			public string Message;
			public StatusUpdateArgs(string message)
			{
				Message = message;
			}
		}

		public class ErrorArgs : EventArgs
		{
			public Exception Exception;
			public string Message;
			public string FileName;

			public ErrorArgs(string message, string fileName, Exception ex)
			{
				Message = message;
				Exception = ex;
				FileName = fileName;
			}
		}

		// Path to the failed folder
		public string FailedPath { get { return _failedPath; } }

		public string RetryPath { get { return _retryPath; } }

		public string ProcessingPath { get { return _processingPath; } }

		/// <summary>
		/// Indicates if the source path is currently being processed.
		/// </summary>
		public bool Processing { get { return _workerTasks.Any(t => (t != null) && !t.IsCompleted); } }

		/// <summary>
		/// Constants which define the name of the paths used when dealing with a directory containing
		/// files to be processed.
		/// </summary>
		private const string kFailedFolderName = "_Failed To Process";
		private const string kProcessingFolderName = "_Processing";
		private const string kRetryFolderName = "_Retry";

		#endregion Public Members

		#region Protected Members

		/// <summary>
		/// Event handler for when a severe error occurs while processing the file.
		/// </summary>
		/// <param name="message"></param>
		protected void OnErrorOccurred(string message, string fileName, Exception ex)
		{
			if (ErrorOccurred != null)
			{
				ErrorOccurred(this, new ErrorArgs(message, fileName, ex));
			}
		}

		/// <summary>
		/// Event handler for notifications regarding the status of the process files. This
		/// is not an error notification but is meant to describe the current progress (e.g.
		/// successfully moving a file, checking for new files, etc).
		/// </summary>
		/// <param name="message"></param>
		protected void OnStatusUpdate(string message)
		{
			if (StatusUpdate != null)
			{
				StatusUpdate(this, new StatusUpdateArgs(message));
			}
		}

		/// <summary>
		/// Default value for retry interval.
		/// </summary>
		private static readonly TimeSpan _defaultRetryInterval = TimeSpan.FromMinutes(5);

		/// <summary>
		/// Default value for automatic retry
		/// </summary>
		private static readonly TimeSpan _defaultAutomaticRetryMaxFileAge = TimeSpan.FromDays(3);

		private static readonly TimeSpan _defaultCleanupSubFoldersInterval = TimeSpan.FromMinutes(5);

		private static readonly TimeSpan _defaultCleanupSubFoldersLastWriteTimeDelay = TimeSpan.FromMinutes(5);

		/// <summary>
		/// Handle any error coming from the FileSystemWatcher callback.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="args"></param>
		private void OnFileSystemWatcherError(object source, ErrorEventArgs args)
		{
			var ex = args.GetException();
			// Events may have been missed; a rescan finds the files anyway.
			if (ex is InternalBufferOverflowException)
			{
				// We have probably missed events. Rescan the folder.
				// The internal buffer will automatically grow.
				_newFileEvent.Set();
			}
			else
			{
				// Other errors typically mean the watched folder went away; folders and watcher
				// are recreated.
				RecoverFromMissingMainDirectory();
				OnStatusUpdate($"An error has occurred while monitoring {_scanPath} for changes.\n{ex.Message}");
			}
		}

		private void RecoverFromMissingMainDirectory()
		{
			try
			{
				if (!Directory.Exists(_scanPath))
				{
					CreateMainDirectories();
				}

				// Reset the FSW, otherwise we will not receive any event
				_fileSystemWatcher = null;
				StartFileWatcher();
			}
			catch (Exception ex)
			{
				OnErrorOccurred($"Unable to recreate {_scanPath}.", null, ex);
			}
		}

		/// <summary>
		/// Callback invoked by the FileWatcherSystem when a new file is created in the directory.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="args"></param>
		private void OnFileCreated(object source, FileSystemEventArgs args)
		{
			// Signal that we need to copy some things.
			_newFileEvent.Set();
		}

		/// <summary>
		/// Event handler that is called when the retry timer expires. This moves the files
		/// in the retry folder back to the monitored directory so they are processed again.
		/// </summary>
		/// <param name="sender"></param>
		private void OnAutoRetry(Object sender)
		{
			RetryFiles(_retryPath);
		}

		/// <summary>
		/// Stops at the first failure; remaining files wait for the next call. File.Move throws if
		/// the destination already exists.
		/// </summary>
		private void RetryFiles(string folder)
		{
			try
			{
				OnStatusUpdate("Moving files back to '" + _scanPath + "' to be retried.");
				foreach (var file in Directory.EnumerateFiles(folder, _fileNameFilter, SearchOption.AllDirectories))
				{
					// C:\In\_Retry\a\x.dcm becomes C:\In\a\x.dcm; the replace is case-sensitive
					// and affects every occurrence of folder.
					var destination = file.Replace(folder, _scanPath);
					Directory.CreateDirectory(Path.GetDirectoryName(destination));
					File.Move(file, destination);
				}
			}
			catch (Exception ex)
			{
				OnErrorOccurred($"Unable to move files from {folder} to {_scanPath} for retry.", null, ex);
			}
		}

		/// <summary>
		/// Processes files in the specified directory. The files go through a series of steps
		/// from retrieval from the source directory to processing to cleanup. The number of
		/// steps required to process the file depends on many factors but this is a fairly
		/// common process:
		/// 
		///	1. Move the file to the _Processing directory.
		///	2.0		From here any of the following can happen or be determined at run time:
		///		2.1		Move the file to the _Failed To Process folder because the file
		///			is invalid.
		///		2.2		Process the file and perform notification
		///		2.3		Move the file to the _Retry folder to retry later.
		///		2.4		Move the file to the _Failed To Process folder.
		///			For the Failed and Retry folders, indicate the reason why / how the file
		///			failed to process.
		/// 3. After the file has been processed (2.2) successfully, it is deleted from the
		///	_Processing folder. Files are processed by worker tasks running asynchronously.
		/// </summary>
		private void ProcessFiles()
		{
			// After first time, be sure to double-check if new files came in while we were copying.
			bool first = true;
			WaitHandle[] events = new WaitHandle[] { _newFileEvent, _quitEvent };

			// Index 0 is the new-file event; the loop ends once only the quit event is signaled.
			while (WaitHandle.WaitAny(events) == 0)
			{
				// Reset before scanning so files arriving during the scan set it again and cause
				// another pass.
				_newFileEvent.Reset();
				// Keeps scanning while files remain outside the internal folders.
				while (first || AnyFilesToProcess())
				{
					first = false;
					if (_quitEvent.WaitOne(0, false))
					{
						break;
					}

					ProcessFiles(_scanPath);
					AfterFilesProcessed?.Invoke(this, _scanPath);
				}
			}
		}

		/// <summary>
		/// Checks the current directory for files which should be processed by the
		/// file processor.
		/// </summary>
		/// <returns></returns>
		private bool AnyFilesToProcess()
		{
			try
			{
				return Directory.EnumerateFiles(_scanPath, _fileNameFilter, SearchOption.AllDirectories)
                    .Any(file => !IsInProcessingFailedOrRetryFolder(file));
			}
			catch
			{
				// A missing or unreadable scan path counts as nothing to do.
				return false;
			}
		}

		private bool IsInProcessingFailedOrRetryFolder(string path)
		{
			// Case-insensitive substring test: C:\in\_retry\a\x.dcm matches C:\In\_Retry.
			var folder = path.ToLower();
			return folder.Contains(_processingPath.ToLower()) ||
				   folder.Contains(_failedPath.ToLower()) ||
				   folder.Contains(_retryPath.ToLower());
		}

		/// <summary>
		/// Processes file in the specified directory. The files first retrieved from
		/// the source directory to the staging directory if neccessary.
		/// </summary>
		private bool ProcessFiles(string folder, bool checkMainPath = false)
		{
			string currentFile = null;
			try
			{
				// False only for internal folders, so the caller neither scans nor deletes them;
				// every other folder returns true, even after an error.
				if (IsInProcessingFailedOrRetryFolder(folder))
				{
                    return false;
				}
				OnStatusUpdate("Processing files in " + folder + ".");
				// GetAttributes and SetAttributes also work on folders.
				var props = File.GetAttributes(folder);
				if ((props & FileAttributes.ReadOnly) != 0)
				{
					// Remove readonly
					File.SetAttributes(folder, (props & ~FileAttributes.ReadOnly));
				}

                ProcessFolderFiles(folder, checkMainPath);

                foreach (var subFolder in Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly))
				{
                    // Process sub-folder files

                    if (ProcessFiles(subFolder, true))
					{
                        // Delete folder if all files are processed and the sub folder is at least 5 minutes old

                        try
						{
                            // Five-minute grace so a folder a sender is still filling is kept; a
                            // non-empty folder makes Delete throw and is tried on a later pass.
                            if (Directory.GetLastWriteTime(subFolder) < DateTime.Now.Subtract(TimeSpan.FromMinutes(5)))
                            {
                                Directory.Delete(subFolder);
                            }
						}
                        catch (Exception ex)
						{
							OnStatusUpdate($"Unable to delete folder {subFolder}. ({ex.Message}) Will retry.");
						}
					}
                }
            }
            catch (Exception ex)
			{
				OnErrorOccurred($"Unable to process files in {folder}.", currentFile, ex);
			}
            return true;
		}

		private void ProcessFolderFiles(string folder, bool checkMainPath)
        {
            string currentFile = null;
			try
			{
				// Top level only; subfolders are handled by the recursion in ProcessFiles.
				var filesToProcess = Directory.EnumerateFiles(folder, _fileNameFilter);

				int inner = 0;

				foreach (var file in filesToProcess)
				{
					if (_quitEvent.WaitOne(0, false))
					{
						// Leaves the loop through the catch below, which reports it as an error.
						throw new Exception("The DirScan is stopping.");
					}
					currentFile = file;
					ProcessFile(file);
					currentFile = null;
					inner++;
					// Read and clear so one Suspend call causes one pause.
					var delay = _processingDelay;
					_processingDelay = TimeSpan.Zero;
					Thread.Sleep(delay);

					// Every 5 files in a subfolder, the scan path's own files are handled too, so
					// files at the root are not held up by a large subfolder. Passing false stops
					// that call from doing the same.
					if (checkMainPath && inner == 5)
					{
						inner = 0;
						ProcessFolderFiles(_scanPath, false);
					}
				}
			}
			catch (Exception ex)
			{
				OnErrorOccurred($"Unable to process files in {folder}.", currentFile, ex);
			}
		}

		/// <summary>
		/// Guards both the time and the counter below.
		/// </summary>
		private object _lastFileProcessedLock = new object();
		private DateTime _lastFileProcessedTime = DateTime.Now;

		public DateTime LastFileProcessedTime
		{
			get
			{
				lock (_lastFileProcessedLock)
					return _lastFileProcessedTime;
			}
		}

		/// <summary>
		/// ProcessFile runs only on the DirScan thread, so this is 0 or 1. It covers the move and
		/// waiting for a worker slot, not the processor call.
		/// </summary>
		private int _filesBeingProcessed = 0;

		public int FilesBeingProcessed
		{
			get
			{
				lock (_lastFileProcessedLock)
					return _filesBeingProcessed;
			}
		}

		/// <summary>
		/// Process the specified file
		/// </summary>
		/// <param name="filename"></param>
		private void ProcessFile(string filename)
		{
			lock (_lastFileProcessedLock)
			{
				_filesBeingProcessed++;
			}
			try
			{
				// Are we even interested in this file?
				// Is it a folder
				FileAttributes attributes = File.GetAttributes(filename);
				if ((attributes & FileAttributes.Directory) != 0)
					return;
				// Is it read only
				if ((attributes & FileAttributes.ReadOnly) != 0)
				{
					// Remove readonly
					File.SetAttributes(filename, (attributes & ~FileAttributes.ReadOnly));
				}

				OnStatusUpdate("Preparing " + Path.GetFileName(filename) + " for processing...");

				// Create a file path that matches from the root path to this file
				var relative = GetRelativePath(filename);

				// Retrieve file into the staging area
				var processingFile = new FileInfo(Path.Combine(_processingPath, relative));
				// Creates the subfolders that mirror the file's relative path.
				processingFile.Directory.Create();

				// Move file to processing folder and retry a few times if needed
				int retryAttempt = 0;
				while (true)
				{
					try
					{
						if (DeleteDestinationIfExists)
							if (File.Exists(processingFile.FullName))
							{
								File.Delete(processingFile.FullName);
							}

						// FileNotFoundException derives from IOException, so its catch must stay
						// first or a vanished file would be retried.
						File.Move(filename, processingFile.FullName);
						break; // Exit Loop
					}
					catch (FileNotFoundException)
					{
						// Normal case. Means that the file is already being processed.
						throw;
					}
					catch (IOException ex)
					{
						// With limit 25 and delay 40, this makes 27 attempts and 26 sleeps of 40,
						// 80 … 1040 ms, about 14 s in all.
						if (retryAttempt++ > LockedFileRetryLimit)
							throw new ApplicationException(string.Format("Unable to move '{0}' to '{1}'.", Path.GetFileName(filename), processingFile), ex);
						// Wait and retry later
						Thread.Sleep(LockedFileRetryDelay * retryAttempt);
						continue;
					}
				}

				// The file is now in _Processing; this may block until a worker slot frees up.
				StartWorkOn(processingFile);
			}
			catch (Exception ex)
			{
				if (ex is FileNotFoundException)
				{
					// Normal case. Means that the file is already being processed.
					OnStatusUpdate(Path.GetFileName(filename) + " is already being processed. Skipping...");
				}
				else
					OnErrorOccurred("Unable to process " + filename + ".", filename, ex);
			}
			finally
			{
				lock (_lastFileProcessedLock)
				{
					_lastFileProcessedTime = DateTime.Now;
					_filesBeingProcessed--;
				}
			}
		}

		/// <summary>
		/// Called only from the DirScan thread, so the slot bookkeeping needs no lock. With
		/// ConcurrencyLevel 2, the first two files take slots 0 and 1 and the third waits for
		/// either to finish.
		/// </summary>
		protected virtual void StartWorkOn(FileInfo processingFile)
		{
			// Find slot for the next task
			var taskId = _workerThreadsInUse; // At first, fill the array
			_workerThreadsInUse++;
			if (taskId >= _workerTasks.Length)
			{
				// Only reached once every slot holds a task, so WaitAny never sees a null entry.
				taskId = Task.WaitAny(_workerTasks); // Reuse any completed worker
				// Keeps the counter at the array length once all slots are used.
				_workerThreadsInUse = _workerTasks.Length;
			}

			// Start a new worker
			Func<string> start = () =>
			{
				try
				{
					_processor.Process(processingFile.FullName);
					return processingFile.FullName;
				}
                catch (Exception ex)
                {
                    // Tags the exception so the continuation can find the file whatever type the
                    // processor throws.
                    ex.Data[DirScanFullPathKeyName] = processingFile.FullName;
                    throw;
				}
			};
			// The slot holds the continuation, so it frees only after the file has been deleted or
			// moved. Canceled tasks match no case and leave the file in place.
			_workerTasks[taskId] = Task.Run(start).ContinueWith(antecedent =>
			{
				switch (antecedent.Status)
				{
					case TaskStatus.RanToCompletion:
						NotifyAndCleanUp(antecedent.Result);
						break;

					case TaskStatus.Faulted:
                        {
							// Task.Run wraps the thrown exception in an AggregateException; the
							// tagged one carries the path.
							var ex = antecedent.Exception.InnerExceptions.First(e => e.Data.Contains(DirScanFullPathKeyName));
							var fileName = ex.Data[DirScanFullPathKeyName] as string;
							// Order matters: InvalidFileException goes straight to the failed
							// folder, TimeoutException always goes to retry, and other errors
							// retry only while allowed. With a 3-day maximum, a file last written
							// 4 days ago goes to the failed folder.
							if (antecedent.Exception.InnerExceptions.Any(e => e is InvalidFileException))
							{
								// Reported only when the move succeeded; a failed move is reported
								// by MoveToInternalDirectory.
								if (MoveToInternalDirectory(fileName, _failedPath))
									HandleProcessingError("Unable to process " + Path.GetFileName(fileName) + ". The file has been moved to " + _failedPath + ".", fileName, ex);
							}
							else if (antecedent.Exception.InnerExceptions.Any(e => e is TimeoutException))
							{
								if (MoveToInternalDirectory(fileName, _retryPath))
									HandleProcessingError("Error processing " + fileName + ". Will retry.", fileName, ex);
							}
							else if (_retryForever || (_limitedRetry && File.GetLastWriteTimeUtc(fileName) > DateTime.UtcNow - AutomaticRetryMaxFileAge))
							{
								if (MoveToInternalDirectory(fileName, _retryPath))
									HandleProcessingError("Error processing " + fileName + ". Will retry.", fileName, ex);
							}
							else if (MoveToInternalDirectory(fileName, _failedPath))
								HandleProcessingError("Unable to process " + Path.GetFileName(fileName) + ". The file has been moved to " + _failedPath + ".", fileName, ex);
                            // Reading antecedent.Exception already marks it observed; this only
                            // traces each inner exception.
                            foreach (var exception in antecedent.Exception.InnerExceptions)
                                ObserveException(exception);
							break;
                        }
				}
			});
		}

		private void ObserveException(Exception exception)
		{
			Trace.WriteLine("Observing DirScanException " + exception.Message);
		}

		private void NotifyAndCleanUp(string filename)
		{
			OnStatusUpdate("File " + filename + " processed successfully.");
			FileProcessed?.Invoke(this, EventArgs.Empty);
			// Deleted after the event, so handlers can still read the file.
			File.Delete(filename);
		}

		private void HandleProcessingError(string msg, string fileName, Exception ex)
		{
			if (_logProcessingErrors)
			{
				OnErrorOccurred(msg, fileName, ex);
			}
			else
			{
				OnStatusUpdate(msg + " " + ex.Message);
			}
		}

		/// <summary>
		/// Moves the file into an internal sub-directory of destination.
		/// </summary>
		/// <param name="sourceFile"></param>
		/// <param name="destination"></param>
		private bool MoveToInternalDirectory(string sourceFile, string destination)
		{
			try
			{
				// False when the file is already gone or the move failed (reported below); callers
				// then report nothing else.
				if (!File.Exists(sourceFile))
				{
					return false;
				}
				 
				string relative = GetRelativePath(sourceFile);

				var destFileInfo = new FileInfo(Path.Combine(destination, relative));
				destFileInfo.Directory.Create();
				FileInfo actualDestination = destFileInfo;
				if (actualDestination.Exists)
				{
					if (_allowFileNameChanges == true)
						actualDestination = new FileInfo(Path.Combine(actualDestination.DirectoryName, string.Format("{0}_{1}", DateTime.Now.GetHashCode(), actualDestination.Name)));
					else
						File.Delete(actualDestination.FullName);
				}
				File.Move(sourceFile, actualDestination.FullName);

				return true;
			}
			catch (Exception ex)
			{
				OnErrorOccurred("Unable to move " + sourceFile + " to " + destination + ".", sourceFile, ex);
				return false;
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread, alongside the processing thread.
		/// </summary>
		private void OnCleanupSubFolders(Object sender)
		{
			CleanupSubFolders(_processingPath);
			CleanupSubFolders(_retryPath);
		}

		private class FolderProperties
		{
			public string FolderPath;
			public DateTime LastWriteTime;
		}

		private void CleanupSubFolders(string folderPath)
		{
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath).Attributes &= ~FileAttributes.Hidden;
                return;
            }

            try
            {
                // Descending ordinal order puts C:\In\_Retry\a\b before C:\In\_Retry\a, so
                // children go first. Times are captured up front, so deleting a child does not
                // make its parent look recent.
                var candidates = Directory.EnumerateDirectories(folderPath, "*", SearchOption.AllDirectories)
                    .OrderByDescending(f => f, StringComparer.Ordinal).ToList()
                    .Select(folder => new FolderProperties { FolderPath = folder, LastWriteTime = Directory.GetLastWriteTime(folder) })
                    .ToList();
                foreach (var folder in candidates)
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(folder.FolderPath).Any())
                        {
                            if (folder.LastWriteTime < DateTime.Now.Subtract(_defaultCleanupSubFoldersLastWriteTimeDelay))
                            {
                                Directory.Delete(folder.FolderPath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        HandleProcessingError("Unexpected error while processing sub folder.", folder.FolderPath, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleProcessingError("Unexpected error while processing folder.", folderPath, ex);
            }
		}

        /// <summary>
        /// Internal folders are tested first because their paths also contain the scan path.
        /// C:\In\_Retry\a\x.dcm gives a\x.dcm. Callers pass paths under the scan path.
        /// </summary>
        public string GetRelativePath(string fileName)
        {
            // Create a file path that matches from the root path to this file
            var removePath = string.Empty;
            if (fileName.ToLower().Contains(_retryPath.ToLower()))
                removePath = _retryPath;
            else if (fileName.ToLower().Contains(_processingPath.ToLower()))
                removePath = _processingPath;
            else if (fileName.ToLower().Contains(_failedPath.ToLower()))
                removePath = _failedPath;
            else if (fileName.ToLower().Contains(_scanPath.ToLower()))
                removePath = _scanPath;
            return fileName.Substring(removePath.Length + 1);
        }

        /// <summary>
        /// Counts files in the internal folders as well; errors give 0.
        /// </summary>
        public int GetAllFilesCount()
		{
			try
			{
				return Directory.GetFiles(_scanPath, _fileNameFilter, SearchOption.AllDirectories).Count();
			}
			catch (DirectoryNotFoundException ex)
			{
				HandleProcessingError("Unable to get all files count. Restarting the File System Watcher", _scanPath, ex);
				RecoverFromMissingMainDirectory();
				return 0;
			}
			catch (Exception ex)
			{
				HandleProcessingError("Unable to get all files count.", _scanPath, ex);
				return 0;
			}
		}

		#endregion Protected Members

		#region Private Members

		/// <summary>
		/// Key in Exception.Data that carries the file's full path to the continuation.
		/// </summary>
		private const string DirScanFullPathKeyName = "__DirScanFullPath";

		// In order to be able to receive a file, an instance of this interface must be passed
		// in the constructor of this class.
		private readonly IFileProcessor _processor;

		// Indicates that the FSW will only automatically retry processing for a short period of time.
		private readonly bool _limitedRetry;

		// Indicates that the FSW will always automatically retry processing.
		private readonly bool _retryForever;

		private Timer _autoRetryTimer;

		private Timer _cleanupSubFoldersTimer;

		// The string which is used to filter files which are to be processed
		// (e.g. *.dcm).
		private readonly string _fileNameFilter;

		// The path from which files are to be processed
		private readonly string _scanPath;

		// Path to the processing path
		private readonly string _processingPath;

		// Path to the failed folder
		private readonly string _failedPath;

		// Path to the retry folder
		private readonly string _retryPath;

		// The object which handles producing new file notifications.
		private FileSystemWatcher _fileSystemWatcher;

		// The events which drive the sequencing of the new file processing.
		private ManualResetEvent _newFileEvent;
		private ManualResetEvent _quitEvent;

		// The thread which does the actual work of monitoring for new files and processing
		// them.
		private Thread _processingThread;

		/// <summary>
		/// Extra move attempts for a locked file; the constructor keeps it within 0–1000.
		/// </summary>
		public int LockedFileRetryLimit { get; set; }

		/// <summary>
		/// Milliseconds; the wait grows linearly, delay × attempt number.
		/// </summary>
		public int LockedFileRetryDelay { get; set; }

		/// <summary>
		/// Each entry is a continuation task; the counter below fills the slots before any are
		/// reused.
		/// </summary>
		private Task[] _workerTasks;
		private int _workerThreadsInUse;
		#endregion Private Members
	}
}
