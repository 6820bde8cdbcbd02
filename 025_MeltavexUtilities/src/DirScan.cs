using System;
using System.IO;
using System.Threading;

namespace Meltavex.Utilities
{
	/// <summary>
	/// Watches a folder tree and hands each matching file to an IFileProcessor. Files are moved
	/// into the _Processing subfolder first, then deleted on success or moved to _Retry or _Failed
	/// To Process on failure. All three subfolders live inside the watched path, so scans have to
	/// skip them.
	/// </summary>
	public class DirScan
	{
		public class StatusUpdateArgs : EventArgs
		{
			public string Message;

			public StatusUpdateArgs (string message) : base ()
			{
				Message = message;
			}
		}

		public class ErrorArgs : EventArgs
		{
			public Exception Exception;
			public string Message;
			public string FileName;

			public ErrorArgs (string message, string fileName, Exception ex) : base ()
			{
				Message = message;
				Exception = ex;
				FileName = fileName;
			}
		}

		private delegate void ProcessingDelegate (string filename);

		#region Private Variables
		/// <summary>
		/// This is the processor object that is provided by the calling application
		/// that has the ability to properly process files in the specified path.
		/// </summary>
		private IFileProcessor fileProcessor;

		/// <summary>
		/// This will tell this class whether or not to automatically retry files that fail to process.
		/// </summary>
		private bool autoRetryFailedFiles;

		/// <summary>
		/// This will record whether or not to automatically retry files that fail to process indefinitely.
		/// </summary>
		private bool retryForever;

		/// <summary>
		/// This Timer will tell the class when it is time to check for files to retry.
		/// </summary>
		private Timer retryTimer;

		/// <summary>
		/// This string will hold the filter to use when searching for files to process and retry.
		/// </summary>
		private string fileNameFilter;

		/// <summary>
		/// This string will hold the path to scan for files to process and retry.
		/// </summary>
		private string path;

		/// <summary>
		/// This string will hold the path to the processing subfolder.
		/// </summary>
		private string processingPath;

		/// <summary>
		/// This string will hold the path to the failed to process subfolder.
		/// </summary>
		private string failedToProcessPath;

		/// <summary>
		/// This string will hold the path to the retry subfolder.
		/// </summary>
		private string retryPath;

		/// <summary>
		/// This FileSystemWatcher object will watch the path to detect new files that are available for processing.
		/// </summary>
		private FileSystemWatcher watcher;

		/// <summary>
		/// This ManualResetEvent will control the signal for when there are new files that may exist for processing.
		/// </summary>
		private ManualResetEvent filesDetectedEvent;

		/// <summary>
		/// This ManualResetEvent will control the signal for when it is time to shutdown.
		/// </summary>
		private ManualResetEvent shutdown;

		/// <summary>
		/// This Thread will continue to sit waiting for a signal that either files exist to process or it is time to shut down.
		/// </summary>
		private Thread processingThread;

		/// <summary>
		/// This WaitHandle array holds the handles to the files that have been sent out for processing.
		/// If any of the handles are free (signaled), then another file is sent out to be processed.
		/// </summary>
		private WaitHandle[] waitHandles;

		/// <summary>
		/// This will record the next index of the waitHandles that is available to have a file processed if its not being used.
		/// </summary>
		private int nextWaitHandle;

		private EventHandler<StatusUpdateArgs> statusUpdate;
		private EventHandler<ErrorArgs> errorOccurred;
		private EventHandler fileProcessed;

		/// <summary>
		/// This is the interval in which to check the retry folders for failed files to be retried.
		/// </summary>
		private TimeSpan retryInterval;

		private int concurrencyLevel;
		#endregion

		#region Public Properties
		/// <summary>
		/// The add and remove accessors use a compare-and-swap loop so subscriptions from several
		/// threads never lose each other. If another thread changed the field between the read and
		/// the exchange, the loop rebuilds the delegate from the newer value and tries again.
		/// </summary>
		public event EventHandler<StatusUpdateArgs> StatusUpdate {
			add {
				EventHandler<StatusUpdateArgs> handler = statusUpdate;
				EventHandler<StatusUpdateArgs> assumed;
				do {
					assumed = handler;
					EventHandler<StatusUpdateArgs> newValue = (EventHandler<StatusUpdateArgs>)Delegate.Combine (assumed,
					                                           value);
					handler = System.Threading.Interlocked.CompareExchange (ref statusUpdate, newValue, assumed);
				} while (handler != assumed);
			}
			remove {
				EventHandler<StatusUpdateArgs> handler = statusUpdate;
				EventHandler<StatusUpdateArgs> assumed;
				do {
					assumed = handler;
					EventHandler<StatusUpdateArgs> newValue = (EventHandler<StatusUpdateArgs>)Delegate.Remove (assumed,
					                                           value);
					handler = System.Threading.Interlocked.CompareExchange (ref statusUpdate, newValue, assumed);
				} while (handler != assumed);
			}
		}

		/// <summary>
		/// This event is raised anytime an error occurrs during a folder scan.
		/// </summary>
		public event EventHandler<ErrorArgs> ErrorOccurred {
			add {
				EventHandler<ErrorArgs> handler = errorOccurred;
				EventHandler<ErrorArgs> assumed;
				do {
					assumed = handler;
					EventHandler<ErrorArgs> newValue = (EventHandler<ErrorArgs>)Delegate.Combine (assumed, value);
					handler = System.Threading.Interlocked.CompareExchange (ref errorOccurred, newValue, assumed);
				} while (handler != assumed);
			}
			remove {
				EventHandler<ErrorArgs> handler = errorOccurred;
				EventHandler<ErrorArgs> assumed;
				do {
					assumed = handler;
					EventHandler<ErrorArgs> newValue = (EventHandler<ErrorArgs>)Delegate.Remove (assumed, value);
					handler = System.Threading.Interlocked.CompareExchange (ref errorOccurred, newValue, assumed);
				} while (handler != assumed);
			}
		}

		public event EventHandler FileProcessed {
			add {
				EventHandler handler = fileProcessed;
				EventHandler assumed;
				do {
					assumed = handler;
					EventHandler newValue = (EventHandler)Delegate.Combine (assumed, value);
					handler = System.Threading.Interlocked.CompareExchange (ref fileProcessed, newValue, assumed);
				} while (handler != assumed);
			}
			remove {
				EventHandler handler = fileProcessed;
				EventHandler assumed;
				do {
					assumed = handler;
					EventHandler newValue = (EventHandler)Delegate.Remove (assumed, value);
					handler = System.Threading.Interlocked.CompareExchange (ref fileProcessed, newValue, assumed);
				} while (handler != assumed);
			}
		}



		public string FailedPath {
			get { return failedToProcessPath; }
		}

		public string RetryPath {
			get { return retryPath; }
		}

		/// <summary>
		/// Slots that are still null have never been used. The length check keeps WaitAll from
		/// being given an empty array. A zero timeout makes WaitAll return false as soon as any
		/// handed-out file is still running, so true means at least one file is in progress.
		/// </summary>
		public bool Processing {
			get {
				WaitHandle[] active = Array.FindAll (waitHandles, h => h != null);
				return active.Length > 0 && !WaitHandle.WaitAll (active, 0, false);
			}
		}

		/// <summary>
		/// This is the interval in which to check the retry folders for failed files to be retried.
		/// </summary>
		public TimeSpan RetryInterval {
			get{ return retryInterval; }
			set { retryInterval = value; }
		}

		private bool allowNameChanges = true;

		/// <summary>
		/// If true (default), if a file with the same name already exists when being moved from a processing
		/// state, it will be renamed to a unique name. If false, the file in the destination folder will
		/// be overwritten.
		/// </summary>
		public bool AllowNameChanges {
			get { return allowNameChanges; }
			set { allowNameChanges = value; }
		}

		/// <summary>
		/// This is the maximum number of files to handle simultaneously.
		/// </summary>
		public int ConcurrencyLevel {
			get { return concurrencyLevel; }
			set { concurrencyLevel = value; }
		}
		#endregion

		/// <summary>
		/// Defaults to logging processing errors through ErrorOccurred and retrying failed files
		/// for at most 72 hours.
		/// </summary>
		public DirScan (string path, string fileNameFilter, IFileProcessor processor, bool autoRetry) :
			this (path, fileNameFilter, processor, autoRetry, true, false)
		{
		}

		public DirScan (string path, string fileNameFilter, IFileProcessor processor, bool autoRetry, bool retryForever) :
			this (path, fileNameFilter, processor, autoRetry, true, retryForever)
		{
		}

		private bool logProcessingErrors = true;

		/// <summary>
		/// Creates the watched folder and its _Processing and _Failed To Process subfolders
		/// immediately. _Retry is created only when autoRetry is set. Nothing is watched until
		/// Start is called.
		/// </summary>
		public DirScan (string path, string fileNameFilter, IFileProcessor processor, bool autoRetry, bool logProcessingErrors,
		                bool retryForever)
		{
			// First take all the instantiation parameters and save them to class members.
			fileProcessor = processor;
			autoRetryFailedFiles = autoRetry;
			this.retryForever = retryForever;
			this.logProcessingErrors = logProcessingErrors;
			this.fileNameFilter = fileNameFilter;
			this.path = path;
			// These names are matched case-insensitively as substrings by ProcessSubFolder and
			// GetRelativePath. Any folder whose path contains one of them is treated as reserved.
			this.processingPath = Path.Combine (this.path, "_Processing");
			this.failedToProcessPath = Path.Combine (this.path, "_Failed To Process");
			this.retryPath = Path.Combine (this.path, "_Retry");

			// Create the required subfolders that are needed for this application to process.
			Directory.CreateDirectory (this.path).Attributes &= ~FileAttributes.ReadOnly;
			Directory.CreateDirectory (this.processingPath).Attributes &= ~FileAttributes.ReadOnly;
			Directory.CreateDirectory (this.failedToProcessPath).Attributes &= ~FileAttributes.ReadOnly;

			// Only create the retry directory if auto retry is enabled.
			if (this.autoRetryFailedFiles)
				Directory.CreateDirectory (this.retryPath).Attributes &= ~FileAttributes.ReadOnly;

			// By default, we want to check our retry folders every 5 minutes for failed files to retry.
			RetryInterval = TimeSpan.FromMinutes (5);

			// Default level of concurrency is 2.
			ConcurrencyLevel = 2;
		}

		#region Public Methods
		/// <summary>
		/// This method should be called when you want to start watching for and processing files.
		/// This method will block until the processing thread is started.
		/// If files already exist to be processed, they will be processed immediately.
		/// </summary>
		public void Start ()
		{
			// First make sure we've stopped all processing.
			Stop ();

			// Let any files still being processed finish before their folder is moved back.
			if (waitHandles != null)
				foreach (WaitHandle handle in waitHandles)
					if (handle != null)
						handle.WaitOne ();

			// ConcurrencyLevel is read only here, so changing it takes effect on the next Start.
			// Each slot holds the wait handle of one file being processed.
			waitHandles = new WaitHandle[ConcurrencyLevel];
			nextWaitHandle = 0;

			// Before we start, lets move any files which exist in _Processing back into the main
			// path to be processed.
			MoveFilesBackForRetry (processingPath);

			// If auto retry is enabled, we want to create our timer which will poll to move files from the
			// retry folder back to the original folder.
			if (autoRetryFailedFiles)
				retryTimer = new Timer (RetryFiles, null, RetryInterval, RetryInterval);

			// Create our ManualResetEvent objects to manage our signaling.
			filesDetectedEvent = new ManualResetEvent (true);
			// filesDetectedEvent starts signaled, so the processing thread scans once right away
			// and picks up files that arrived while nothing was watching.
			shutdown = new ManualResetEvent (false);

			// Create our watch using FileSystemWatcher
			watcher = new FileSystemWatcher (path);
			watcher.BeginInit ();
			// Files created inside the reserved subfolders also raise Created. That only triggers
			// a scan, and the scan skips those folders.
			watcher.IncludeSubdirectories = true;
			watcher.Filter = fileNameFilter;
			watcher.Created += watcher_Created;
			watcher.Error += watcher_Error;
			watcher.EnableRaisingEvents = true;
			watcher.EndInit ();

			// Create the processing thread.
			processingThread = new Thread (bgThread);
			// As a background thread it does not keep the process alive. BelowNormal priority
			// keeps scanning from competing with the file processors.
			processingThread.IsBackground = true;
			processingThread.Priority = ThreadPriority.BelowNormal;
			processingThread.Name = "DirScan";
			processingThread.Start ();
		}

		/// <summary>
		/// This method stops and cleans up all processing.
		/// It can be called at shutdown or when the parameters for processing change.
		/// </summary>
		public void Stop ()
		{
			// Stop can be called repeatedly and before Start, because every step is guarded by a
			// null check. Fields are not cleared, so Start can still wait on the old wait handles.
			if (retryTimer != null)
				retryTimer.Dispose ();
			
			if (watcher != null)
				watcher.EnableRaisingEvents = false;
			
			if (shutdown != null)
				shutdown.Set();
			
			// Waits at most 5 seconds and then returns even if the thread is still inside a scan.
			if (processingThread != null)
				processingThread.Join(5000);
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Raised from the processing thread, the retry timer thread and the thread-pool callback
		/// in RenameFile, so handlers can run concurrently.
		/// </summary>
		protected void OnErrorOccurred (string message, string fileName, Exception ex)
		{
			if (errorOccurred != null)
				errorOccurred (this, new ErrorArgs (message, fileName, ex));
		}

		protected void OnStatusUpdate (string message)
		{
			if (statusUpdate != null)
				statusUpdate (this, new StatusUpdateArgs (message));
		}

		/// <summary>
		/// This event handler is raised anytime the FileSystemWatcher encounters an error.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		private void watcher_Error (object sender, ErrorEventArgs e)
		{
			// If the error was a buffer exceeded, then we don't necessarily lose all changes.
			// Simply scan the directory without new signals when done.
			Exception ex = e.GetException ();
			// An overflow means some Created notifications were dropped. Signaling a scan still
			// finds every file on disk, so nothing is lost.
			if (ex is InternalBufferOverflowException) {
				filesDetectedEvent.Set ();
				
				return;
			}
			
			OnStatusUpdate (string.Format ("An error has occurred while monitoring {0} for changes.\n{1}", path,
				                ex.Message));
		}

		/// <summary>
		/// This event handler is raised anytime the file watcher sees a new file created in the watched folder.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		private void watcher_Created (object sender, FileSystemEventArgs e)
		{
			// A file has been created, inform that we have files in the queue.
			filesDetectedEvent.Set();
		}

		/// <summary>
		/// This is the event handler which is called on every interval of the polling timer.
		/// </summary>
		/// <param name="state">State.</param>
		private void RetryFiles (object state)
		{
			// Runs on a timer thread and can overlap a scan in progress. Files moved back here are
			// found by the next scan or by their own Created events.
			MoveFilesBackForRetry (retryPath);
		}

		/// <summary>
		/// This method will move all files back into the original folder that were previously
		/// sitting in _Processing.  When a file processing fails or the app is shut down, upon startup
		/// these files previously succumbed to one of those two.  Automatically move them back.
		/// </summary>
		private void MoveFilesBackForRetry (string fromFolder)
		{
			try {
				// A failure on any file ends the loop, leaves the remaining files where they are,
				// and is reported once.
				string[] files = Directory.GetFiles (fromFolder, fileNameFilter, SearchOption.AllDirectories);
				if (files.Length > 0) {
					OnStatusUpdate (string.Format ("Moving files back to '{0}' to be retried.", path));
					foreach (string file in files) {
						// Maps the subtree back under the watched path, e.g.
						// "<path>\_Retry\a\x.txt" becomes "<path>\a\x.txt".
						string dest = file.Replace (fromFolder, path);
						Directory.CreateDirectory (Path.GetDirectoryName (dest));
						File.Move (file, dest);
					}
				}
			} catch (Exception ex) {
				OnErrorOccurred (string.Format ("Unable to move files from {0} to {1} for retry.", fromFolder, path), null, ex);
			}
		}

		/// <summary>
		/// This is the thread which handles the scanning of the processing folder.
		/// </summary>
		private void bgThread ()
		{
			// Order matters: when both events are set, WaitAny returns the lowest index, so a
			// pending file signal wins over shutdown for one more pass. The reset happens before
			// scanning, so a file created during a scan sets the event again and causes another
			// pass.
			WaitHandle[] events = new WaitHandle[] { filesDetectedEvent, shutdown };
			
			// We won't break out until the process is supposed to shut down.
			while (WaitHandle.WaitAny (events) == 0) {
				
				// Something has happened, or we entered the loop...
				filesDetectedEvent.Reset ();
				
				// Search for all files in the target directory and all subdirectories,
				// pass them to the file processor which will check the name, move the file to the _Processing folder,
				// and send the files out for processing to multithreaded limit. Once a file processing thread is finished, it will either delete the file
				// from the _Processing folder (and wrap up any other processes) on success, or it will move the file to either the retry or failed locations.
				// Mysteriously fails, so lets just try a couple time each loop.
				ProcessSubFolder (path);
				ProcessSubFolder (path);
			}
		}

		/// <summary>
		/// This method recursively processes all files in an entire directory and its children.
		/// </summary>
		/// <returns>The sub folder.</returns>
		/// <param name="subFolderPath">Sub folder path.</param>
		private bool ProcessSubFolder (string subFolderPath)
		{
			string currentFile = null;
			
			try {
				// Returning false here is the only way this method reports a folder as reserved.
				// Callers use that result to avoid deleting these folders.
				if (subFolderPath.ToLower ().Contains (processingPath.ToLower ()) ||
					subFolderPath.ToLower ().Contains (failedToProcessPath.ToLower ()) || 
					subFolderPath.ToLower ().Contains (retryPath.ToLower ()))
					return false;

				OnStatusUpdate (string.Format ("Processing files in {0}.", subFolderPath));

				// A read-only folder attribute is cleared before files are moved out of it.
				FileAttributes attr = File.GetAttributes (subFolderPath);
				if ((attr & FileAttributes.ReadOnly) != 0)
					File.SetAttributes (subFolderPath, attr & ~FileAttributes.ReadOnly);
				
				// Process Files
				foreach (string file in Directory.GetFiles (subFolderPath, fileNameFilter)) {
					
					// First check to see if we're supposed to shut down.
					if (shutdown.WaitOne (0, false))
						throw new Exception ("The application is stopping.");
					
					// Records which file was being handled so the outer catch can report it. It is
					// cleared once PrepareForProcessing returns.
					currentFile = file;

					// Process the file.
					PrepareForProcessing (file);
					currentFile = null;
					// Yields the rest of the time slice so the processing threads can run between
					// files.
					Thread.Sleep (0);
				}
				
				// Now at the top level search recursively in subfolders to make sure we didn't miss anything.
				foreach (string dir in Directory.GetDirectories (subFolderPath, "*", SearchOption.TopDirectoryOnly)) {
					// Call this same routine for each subdirectory.
					if (ProcessSubFolder (dir)) {
						// Attempt to clean up.
						try {
							// Only folders untouched for 5 minutes are removed, so a folder still
							// being filled is left alone. Directory.Delete is not recursive and
							// throws on a non-empty folder; that is reported as a status update
							// and tried again on a later scan.
							if (Directory.GetLastWriteTime (dir) < DateTime.Now.Subtract (TimeSpan.FromMinutes (5)))
								Directory.Delete (dir);
						} catch (Exception ex) {
							OnStatusUpdate (string.Format ("Unable to delete folder {0}. ({1}) Will retry.", dir, ex.Message));
						}
					}
				}
			} catch (Exception ex) {
				// If we catch an exception at this level, it means either a file was deleted
				// while we were processing or we tried to move a file that no longer existed.
				// Simply wait until the next scan.
				OnErrorOccurred (string.Format ("Unable to process files in {0}.", subFolderPath), currentFile, ex);
			}
			
			// Also returned after an error, so a failed scan still counts as a normal folder for
			// cleanup.
			return true;
		}

		/// <summary>
		/// This method moves the specified file to the _Processing folder and sends it off to the processor to finish
		/// the processing sequence.
		/// </summary>
		/// <param name="path">Path.</param>
		private void PrepareForProcessing (string path)
		{
			try {
				// Check to see if the current path is a directory, and if so, stop processing.
				FileAttributes attr = File.GetAttributes (path);
				if ((attr & FileAttributes.Directory) != 0)
					return;
				
				if ((attr & FileAttributes.ReadOnly) != 0)
					File.SetAttributes (path, attr & ~FileAttributes.ReadOnly);

				// Move the file to the processing folder.
				OnStatusUpdate (string.Format ("Preparing {0} for processing...", Path.GetFileName (path)));
				// Keeps the subfolder structure, e.g. "<path>\a\b.txt" goes to
				// "<path>\_Processing\a\b.txt".
				string relativePath = GetRelativePath (path);
				FileInfo procFile = new FileInfo (Path.Combine (processingPath, relativePath));
				procFile.Directory.Create ();
				
				// We'll try to move the file 10 seconds.
				int retryMove = 20;
				// retryMove counts down from 20 and throws once it drops below 0. That allows 21
				// waits of 500 ms, about 10.5 seconds, before the 22nd failed move gives up.
				while (true) {
					try {
						// Move the file.
						File.Move (path, procFile.FullName);
						// The file was moved without incident.
						break;
					} catch (FileNotFoundException) {
						// File wasn't found, so it must have been deleted already by another process.
						// Simply move on.
						throw;
					} catch (IOException ex) {
						// If file already exists this exception will be an IOException, and we
						// want to add a counter so that we don't loop forever.
						if (retryMove-- < 0)
							throw new ApplicationException (string.Format ("Unable to move '{0}' to '{1}'.", Path.GetFileName (path),
						                    procFile), ex);
						
						// Wait 500 milliseconds to let other threads finish using this one.
						// Don't want to get in a race condition (pun intended).
						Thread.Sleep (500);
					}
				}
				
				// First check to see if our wait handle array is full.  If it is, reuse the first
				// handle that completes.
				int currentWaitHandle = nextWaitHandle;
				// With ConcurrencyLevel 2, the first two files take slots 0 and 1. The third
				// blocks until one of them finishes and reuses that slot's index. From then on
				// nextWaitHandle stays at the array length, so every later file waits for a free
				// slot.
				nextWaitHandle++;
				if (currentWaitHandle >= waitHandles.Length) {
					// It is.  Wait for one of our handles to complete processing before continuing.
					currentWaitHandle = WaitHandle.WaitAny (waitHandles);
					nextWaitHandle = waitHandles.Length;
				}
				
				// Process the file by invoking the delegate asynchronously.
				ProcessingDelegate d = new ProcessingDelegate (fileProcessor.Process);
				// The processor runs on a thread-pool thread. RenameFile receives the _Processing
				// path as its async state and decides where the file ends up.
				waitHandles [currentWaitHandle] = d.BeginInvoke (procFile.FullName, RenameFile, procFile.FullName).AsyncWaitHandle;
			} catch (FileNotFoundException) {
				// Reached when the move inside the retry loop rethrows FileNotFoundException,
				// meaning the file disappeared before it could be moved.
				OnStatusUpdate (string.Format ("{0} is already being processed. Skipping...", Path.GetFileName (path)));
			} catch (Exception ex) {
				OnErrorOccurred (string.Format ("Unable to process {0}.", path), path, ex);
			}
		}

		/// <summary>
		/// EndInvoke rethrows whatever the processor threw, and that decides the outcome. No
		/// exception: FileProcessed is raised and the file is deleted. InvalidFileException: the
		/// file always goes to the failed folder. Any other exception: the file goes to retry when
		/// retryForever is set, or when autoRetry is set and the file was last written less than 72
		/// hours ago (e.g. 80 hours old goes to the failed folder).
		/// </summary>
		private void RenameFile (IAsyncResult ar)
		{
			string originalName = "unknown";
			try {
				// The async state is the filename stored as a string.  Grab it for cleanup.
				if (ar.AsyncState is string)
					originalName = ar.AsyncState as string;
				// 'Dequeue' the async method so that we know the file is actually done being processed.
				(((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate as ProcessingDelegate).EndInvoke (ar);
				
				// Raised before the delete, so handlers can still see the file in _Processing.
				OnStatusUpdate (string.Format ("File {0} processed successfully.", originalName));
				if (fileProcessed != null)
					fileProcessed (this, EventArgs.Empty);
			
				// Successfully finished processing.
				// The file may still be there if there was an error in the routine that processed it.
				File.Delete (originalName);
			} catch (InvalidFileException ex) {
				// This means that the file wasn't intended to be processed by this routine, so it must
				// not be a valid file for this processor. Move it to the failed folder.
				if (MoveFile (originalName, failedToProcessPath))
					LogProcessingError ( 
					    string.Format ("Unable to process {0}. The file has been moved to {1}.", 
                            Path.GetFileName (originalName),
					        failedToProcessPath), 
                        originalName, ex);
			} catch (Exception ex) {
				// We want to wrap up what we had done due to the error.  A couple considerations below
				// must be evaluated:
				// First, if retryForever is set, then all failed files get moved to the retry folder.
				// Second, if autoRetryFailedFiles is set and the file is less than 72 hours old, move it to the retry folder.
				// Otherwise, move the file to failed to process, as it could stop other
				// processesing while it retries endlessly.
				if (retryForever || autoRetryFailedFiles && File.GetLastWriteTime (originalName) > (DateTime.Now - TimeSpan.FromHours (72))) {
					// Move the file to the retry folder so it can try again later.
					if (MoveFile (originalName, retryPath))
						LogProcessingError ( 
						    string.Format ("Error processing {0}. Will retry.", originalName), 
		                    originalName, ex);
				} else {
					// Move the file to the failed to process folder.
					if (MoveFile (originalName, failedToProcessPath))
						LogProcessingError ( 
						    string.Format ("Unable to process {0}. The file has been moved to {1}.", 
		                                        Path.GetFileName (originalName),
						                        failedToProcessPath), 
		                    originalName, ex);
				}
			}
		}

		/// <summary>
		/// When logProcessingErrors is off, processing failures are reported only as status
		/// updates, with the exception message appended to the text.
		/// </summary>
		private void LogProcessingError (string message, string fileName, Exception ex)
		{
			if (logProcessingErrors) {
				OnErrorOccurred (message, fileName, ex);
				return;
			}
			OnStatusUpdate (string.Format ("{0} {1}", message, ex.Message));
		}

		/// <summary>
		/// This method moves a file to the specified path.
		/// </summary>
		/// <returns>The file.</returns>
		/// <param name="path">Path.</param>
		/// <param name="destinationPath">Destination path.</param>
		private bool MoveFile (string path, string destinationPath)
		{
			// Returns false when the file is already gone or the move fails. Callers log the
			// processing error only when this returns true.
			try {
				// First check to make sure we aren't trying to move a file which was already processed.
				if (!File.Exists (path))
					return false;

				// Then check to see if the path has multiple subfolders which we need to create before moving the file.
				// If this is the case, we need to parse off the absolute part of the origin folder to create the
				// sub folder structure on the new path.
				string relativePath = GetRelativePath (path);

				FileInfo destFile = new FileInfo (Path.Combine (destinationPath, relativePath));
				// If the target name is taken and AllowNameChanges is set, the file is renamed
				// with a DateTime.Now.GetHashCode() prefix, e.g. "report.txt" becomes
				// "<hash>_report.txt". Otherwise the existing file is deleted before the move.
				destFile.Directory.Create ();

				// Before attempting to move the file, if a file with the same name already exists, we are faced with
				// a dilemma - do we overwrite the existing file, or do we create a new file with a similar name?
				// This depends on the parameter allowNameChanges.
				if (destFile.Exists) {

					// A file with this name already exists.  Either give it a new name or overwrite the existing file.
					if (AllowNameChanges)
						destFile = new FileInfo (Path.Combine (destFile.DirectoryName, string.Format ("{0}_{1}", DateTime.Now.GetHashCode (), destFile.Name)));
					else
						File.Delete (destFile.FullName);

				}

				File.Move (path, destFile.FullName);
				return true;
			} catch (Exception ex) {
				// An error occurred, but that's all we can do.  We tried.
				OnErrorOccurred (string.Format ("Unable to move {0} to {1}.", path, destinationPath), path, ex);
				// Notify that the file failed to move.
				return false;
			}
		}
		#endregion

		/// <summary>
		/// The reserved subfolders are checked before the watched path because each of them
		/// contains that path. Checking path first would leave "_Retry\..." in the result.
		/// </summary>
		public string GetRelativePath (string fileName)
		{
			string root = string.Empty;
			if (fileName.ToLower ().Contains (retryPath.ToLower ())) {
				root = retryPath;
			} else if (fileName.ToLower ().Contains (processingPath.ToLower ())) {
				root = processingPath;
			} else if (fileName.ToLower ().Contains (failedToProcessPath.ToLower ())) {
				root = failedToProcessPath;
			} else if (fileName.ToLower ().Contains (path.ToLower ())) {
				root = path;
			}
			// The +1 skips the separator after the root, e.g. "<path>\_Retry\a\x.txt" gives
			// "a\x.txt".
			return fileName.Substring (root.Length + 1);
		}

		/// <summary>
		/// This is the number of all the files in the specified path.
		/// </summary>
		public int GetAllFilesCount ()
		{
			int result = 0;
			// AllDirectories includes the reserved subfolders, so files waiting in _Processing,
			// _Retry and _Failed To Process are counted too.
			string[] files = Directory.GetFiles (path, fileNameFilter, SearchOption.AllDirectories);
			if (files != null)
				result = files.Length;

			return result;
		}
	}
}
