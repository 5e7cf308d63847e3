/*
 * Models a downloadable resource file, stored as a database row and as XML, whose runtime state
 * tracks download progress, errors and the on-disk paths. DownloadResources creates a cold pair of
 * tasks and enqueues the download task. DownloadResource fetches a zip into ZipPath, retrying on
 * failure, and always starts the paired unzip task in its finally block. UnzipResource checks
 * whether its canceller is still the current DownloadCanceller, then either extracts the zip into
 * FolderPath or marks the download cancelled, and deletes the zip. Local resources skip
 * downloading and are written directly through Write and Append.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalreBex.Utilities.Authentication;

namespace GalreBex {
    /// <summary>
    /// Members marked with DBColumnSchema and XmlElement are the persisted data. XmlIgnore members
    /// are runtime state rebuilt from those values and from the file system.
    /// </summary>
    [DBTableSchema("resource")]
    [XmlRoot("resource")]
    public class Resource : DBObject, IDownloadable {
        #region Fields
        private const int RETRY_TIMES = 3; // Times to retry downloading the resource before cancelling the download

        /// <summary>
        /// Holds Initialized until the FileDownloadStatus getter first resolves it from the disk
        /// state.
        /// </summary>
        FileDownloadStatus _FileDownloadStatus;
        /// <summary>
        /// Byte count at the last ProgressChanged event; the TotalBitesDownloaded setter measures
        /// each new jump from this value.
        /// </summary>
        long LastReportedBites = 0;
        long _TotalBitesDownloaded;

        string _FolderPath;
        string _FilePath;
        string _ZipPath;

        /// <summary>
        /// Belongs to the current download/unzip pair; UnzipResource compares its own canceller
        /// against this field to tell whether it is still current.
        /// </summary>
        CancellationTokenSource DownloadCanceller;
        Task UnzipTask; // Unpacks the resource asynchronously
        Task DownloadTask; // Synchronously downloads the resource

        List<Exception> _Errors;
        #endregion

        #region Properties
        #region Serialized
        [DBColumnSchema(primaryKey: true)]
        [XmlElement ("resourceID")]
        public long resourceID { get; set; }

        [DBColumnSchema()]
        [XmlElement ("resourceUUID")]
        public string resourceUUID { get; set; }

        [DBColumnSchema()]
        [XmlIgnore]
        public bool localResource { get; set; }

        [DBColumnSchema()]
        [XmlElement ("fileName")]
        public string fileName { get; set; }

        [DBColumnSchema()]
        [XmlElement ("required")]
        public bool required { get; set; }

        [DBColumnSchema()]
        [XmlElement ("bites")]
        public long bites { get; set; }
        #endregion

        #region Internal
        /// <summary>
        /// Percent of bites that a progress jump must cover before ProgressChanged fires.
        /// </summary>
        public double EventThreshold = 100;
        #endregion

        #region Downloader Info
        [XmlIgnore]
        public FileDownloadStatus FileDownloadStatus {
            get {
                // Resolves Initialized by writing the backing field directly, so this first
                // resolution raises no StatusChanged event.
                if (_FileDownloadStatus == FileDownloadStatus.Initialized) {
                    _FileDownloadStatus = IsDownloaded ? FileDownloadStatus.Completed : FileDownloadStatus.Available;
                }
                return _FileDownloadStatus;
            }

            set {
                // The setter raises StatusChanged on every assignment, including when the value
                // does not change.
                FileDownloadStatus previousValue = _FileDownloadStatus;
                _FileDownloadStatus = value;
                StatusChanged?.Invoke(this, new DownloadStatusEventArgs(previousValue, value));
            }
        }
        public event EventHandler<DownloadStatusEventArgs> StatusChanged;


        [XmlIgnore]
        public long TotalBitesDownloaded {
            // Completed and Unzipping report the full size even if no progress was ever recorded,
            // such as for files already on disk at startup.
            get {
                // Set values for already downloaded resources
                if (FileDownloadStatus == FileDownloadStatus.Completed || FileDownloadStatus == FileDownloadStatus.Unzipping) {
                    _TotalBitesDownloaded = this.bites;
                }

                return _TotalBitesDownloaded;
            }

            set {
                _TotalBitesDownloaded = value;
                // EventThreshold is in percent of bites, so with the default of 100 an event fires
                // only when a single jump covers the whole file or the count reaches bites. For
                // example, with bites = 1000 and nothing reported yet, 500 gives 50 and stays
                // silent, while 1000 fires; a size of 0 fires without dividing.
                if (value >= this.bites || Math.Abs((value - LastReportedBites) * 100 / bites) >= EventThreshold) {
                    ProgressChanged?.Invoke(this, new DownloadPercentageEventArgs(LastReportedBites, value));
                    LastReportedBites = value;
                }
            }
        }

        [XmlIgnore]
        public double DownloadPercentage => (double)TotalBitesDownloaded / this.bites;
        public event EventHandler<DownloadPercentageEventArgs> ProgressChanged;

        [XmlIgnore]
        public string FileExtension => Path.GetExtension(fileName).Remove(0, 1);

        [XmlIgnore]
        public override long ID => resourceID;

        [XmlIgnore]
        public bool IsDownloaded {
            get {
                // Logic to ensure no required shared resources are missing.
                return File.Exists(FilePath) && !RequiredResources.Any(r => !r.downloaded);
            }
        }

        [XmlIgnore]
        public bool IsDownloading {
            get {
                // A unzip task that was created but not yet started also counts as downloading,
                // because it is not completed.
                if (UnzipTask != null && !UnzipTask.IsCompleted && !DownloadCanceller.Token.IsCancellationRequested && !UnzipTask.IsFaulted) {
                    return true;
                }
                return false;
            }
        }

        [XmlIgnore]
        public string FolderPath {
            get {
                if (_FolderPath == null) {
                    // Cached after first use; MergeUpdate clears the cache so a new resourceUUID
                    // gives a new folder.
                    _FolderPath = CombineWithinFolder(AppSettings.ResourceLibraryPath, resourceUUID);
                }

                return _FolderPath;
            }
        }

        [XmlIgnore]
        public string FilePath {
            get {
                if (_FilePath == null) { 
                    _FilePath = CombineWithinFolder(FolderPath, fileName);
                }

                return _FilePath;
            }
        }

        [XmlIgnore]
        public string ZipPath {
            get {
                if (_ZipPath == null) {
                    // The zip sits beside the resource folder, not inside it, so extracting into
                    // FolderPath after deleting that folder leaves the zip in place.
                    _ZipPath = CombineWithinFolder(AppSettings.ResourceLibraryPath, resourceUUID + ".zip");
                }

                return _ZipPath;
            }
        }

        /// <summary>
        /// Rejects any relative part that resolves outside basePath. With a base of "/lib", "abc"
        /// gives "/lib/abc" and passes, while "../x" resolves to "/x" and throws. An empty or "."
        /// part resolves to the base itself, which is shorter than the prefix, so it also throws.
        /// The combined path is returned unresolved, and the comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        private static string CombineWithinFolder(string basePath, string relativePath) {
            string combined = Path.Combine(basePath, relativePath);
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            string fullCombined = Path.GetFullPath(combined);
            // Adding the separator stops a sibling such as "/library2" from matching a base of
            // "/lib".
            string prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;

            if (!fullCombined.StartsWith(prefix, StringComparison.Ordinal) || fullCombined.Length <= prefix.Length) {
                throw new InvalidDataException("Resource path must stay within its containing folder.");
            }

            return combined;
        }

        [XmlIgnore]
        private IEnumerable<SharedResource> RequiredResources => App.model.SharedResources.GetChildResources(this.resourceID);


        [XmlIgnore]
        public List<Exception> Errors {
            get {
                if(_Errors == null) {
                    _Errors = new List<Exception>();
                }

                return _Errors;
            }
        }

        [XmlIgnore]
        public string ErrorMessages {
            get {
                // Each error becomes a line " - message"; with no errors the result is an empty
                // string.
                string message = "";
                foreach (Exception e in Errors) {
                    message += " - " + e.Message + "\n";
                }

                return message;
            }
        }
        #endregion
        #endregion

        #region Constructors
        public Resource() : base() {
        }

        public Resource(string fileName, string fileContents = "") : this() {
            // The ID is a hash of the file name, so two local resources with the same name get the
            // same ID, but each gets a fresh UUID and therefore its own folder.
            this.resourceID = Utilities.HashingUtil.HashToLong(fileName);
            this.fileName = fileName;
            this.resourceUUID = Guid.NewGuid().ToString();
            // Marks the resource as local, which is what lets Write and Append run.
            this.localResource = true;

            this.dateTimeCreated = DateUtil.ServerNowString;
            this.dateTimeModified = this.dateTimeCreated;

            Directory.CreateDirectory(this.FolderPath);

            if (!string.IsNullOrEmpty(fileContents)) {
                Write(fileContents);
            }
        }
        #endregion

        #region Methods
        public void Write(string contents) {
            WriteFileContents(contents, true);
        }

        public void Append(string contents) {
            WriteFileContents(contents, false);
        }

        private void WriteFileContents(string contents, bool overwrite) {
            // Downloaded resources are read-only here; only locally created ones can be written.
            if (!localResource) {
                throw new InvalidOperationException("This operation can only be performed on a locally saved resource.");
            }

            if (!Directory.Exists(this.FolderPath)) {
                Directory.CreateDirectory(this.FolderPath);
            }

            // Append falls back to a full write when the file does not exist yet.
            if (overwrite || File.Exists(this.FilePath) == false) {
                File.WriteAllText(this.FilePath, contents);
            } else {
                File.AppendAllText(this.FilePath, contents);
            }

            this.dateTimeCreated = DateUtil.ServerNowString;
            // Keeps bites equal to the real file size, so size-based progress and
            // DownloadPercentage stay correct for local files.
            this.bites = new FileInfo(this.FilePath).Length;
        }

        void RemoveDownloadTasks() {
            // Clears the whole pair and its canceller together, so the next DownloadResources call
            // builds a fresh pair and no stale canceller lingers.
            DownloadTask = null; 
            UnzipTask = null;
            DownloadCanceller = null;
        }

        public override void MergeUpdate(DBObject newObject) {
            if (newObject is Resource resource) {
                // Runs before the path caches are cleared, so it deletes the folder under the old
                // UUID. Clearing first would point it at the new folder.
                DeleteResource();
                RemoveDownloadTasks();

                base.MergeUpdate(resource);
                this.fileName = resource.fileName;
                this.resourceUUID = resource.resourceUUID;
                this.required = resource.required;
                this.bites = resource.bites;

                // Cleanup state of current resource.
                FileDownloadStatus = FileDownloadStatus.Available;
                _TotalBitesDownloaded = 0;

                _FolderPath = null;
                _FilePath = null;
                _ZipPath = null;
                _Errors = null;
            }
        }

        public void DeleteResource() {
            if (!string.IsNullOrEmpty(FolderPath) && Directory.Exists(FolderPath)) {
                Directory.Delete(FolderPath, true);
                // Removed is set only when a folder was actually deleted.
                FileDownloadStatus = FileDownloadStatus.Removed;
            }
        }

        public async Task<byte[]> AsBinaryArray() {
            // Ensures resource is available before reading it.
            await DownloadResources(true);

            return File.ReadAllBytes(FilePath);
        }

        public async Task<string> AsBase64() {
            return Convert.ToBase64String(await AsBinaryArray());
        }

        public async Task<string> AsString() {
            // Ensures resource is available before reading it.
            await DownloadResources(true);

            try {
                return File.ReadAllText(FilePath);
            } catch (Exception) {
                // Turns any read failure into one of two messages, chosen by whether the last
                // status was Forbidden.
                if (FileDownloadStatus == FileDownloadStatus.Forbidden) {
                    throw new Exception("ERROR: Current user does not have access to this file...");
                }

                throw new Exception("ERROR: File is unavailable from the server...");
            }
        }

        public override Task DownloadResources(bool realTime = false) {
            // Only task if file isn't already downloaded
            if (FileDownloadStatus != FileDownloadStatus.Completed) {
                // Reuses the existing pair while it is live. A cancelled pair is replaced. A
                // non-null UnzipTask always has a DownloadCanceller, because both are set here and
                // cleared together.
                if (UnzipTask == null || (DownloadCanceller.IsCancellationRequested)) {
                    CancellationTokenSource newCanceller = new CancellationTokenSource();
                    DownloadCanceller = newCanceller;
                    // Both tasks are created cold. The queue starts DownloadTask, and only
                    // DownloadResource's finally block starts this pair's UnzipTask.
                    Task newUnzipTask = null;
                    // The lambda captures the variable, not its value, and the task is cold, so by
                    // the time it runs newUnzipTask already holds the unzip task assigned on the
                    // next line.
                    DownloadTask = new Task(() => { DownloadResource(newCanceller, newUnzipTask).Wait(); });
                    UnzipTask = newUnzipTask = new Task(() => { UnzipResource(newCanceller); });

                    this.FileDownloadStatus = FileDownloadStatus.Queued; // Resource is queued to be downloaded async.
                }

                // Enqueued on every call, including when an existing pair is reused.
                PriorityTaskQueue.Enqueue(DownloadTask, realTime);
                return UnzipTask;
            }

            return Task.CompletedTask;
        }

        void SetDownloadStatus(FileDownloadStatus status) {
            // Terminal and reset states zero the progress. Paused keeps it. Queued, Downloading,
            // Unzipping and Completed are left unchanged.
            switch (status) {
                case FileDownloadStatus.Available:
                case FileDownloadStatus.Cancelled:
                case FileDownloadStatus.Failed:
                case FileDownloadStatus.Forbidden:
                case FileDownloadStatus.Removed:
                    TotalBitesDownloaded = 0;
                    break;
                case FileDownloadStatus.Paused:
                    break;
            }

            FileDownloadStatus = status;
        }

        public void CancelDownload() {
            // Does nothing once the download task has finished; the unzip step then sees the
            // cancelled token and cleans up.
            if (DownloadTask != null && DownloadTask.IsCompleted == false) {
                DownloadCanceller.Cancel();
                SetDownloadStatus(FileDownloadStatus.Cancelled);
            }
        }

        async Task DownloadResource(CancellationTokenSource canceller, Task unzipTask) {
            // Runs the work only from idle or failed states. A resource that is already
            // downloading, unzipping, paused or complete is left alone.
            if (FileDownloadStatus != FileDownloadStatus.Completed && FileDownloadStatus != FileDownloadStatus.Downloading && FileDownloadStatus != FileDownloadStatus.Unzipping && FileDownloadStatus != FileDownloadStatus.Paused) {
                // Try downloading the file up to X times before cancelling the request
                try {
                    int attemptCount = 0;

                    // A cancel that arrives before the task starts lands in the outer catch; the
                    // token is already cancelled, so nothing is logged.
                    canceller.Token.ThrowIfCancellationRequested();

                    SetDownloadStatus(FileDownloadStatus.Downloading);

                    string subscriptionLicenseString = XMLUtil.SerializeObject(Authentication.Subscriber);

                    HttpRequest request = new HttpRequest {
                        UriString = $"{AppSettings.CONTENT_API_BASE_URL}/v2/app/request/getResource/{this.resourceUUID}",
                        PostData = subscriptionLicenseString,
                        SendingSensitiveData = false
                    };

                    // The post-increment gives attempts 1, 2 and 3. After the third failure the
                    // AggregateException carries every entry in Errors, including errors from
                    // earlier downloads, since the list is not cleared here.
                    while (attemptCount++ < RETRY_TIMES) {
                        try {
                            await request.DownloadResource(this, ZipPath, canceller.Token);

                            return;
                        } catch (Exception e) {
                            Errors.Add(e);

                            // A Forbidden response is rethrown at once, without retrying or
                            // deleting the zip.
                            if ((e is CommunicationErrorException accessEx) && accessEx.ErrorCode == HttpStatusCode.Forbidden) {
                                throw;
                            }

                            // Removes any partial zip so the next attempt writes a fresh file.
                            DeleteZip();

                            if (attemptCount == RETRY_TIMES) {
                                throw new AggregateException("Error downloading resource with ID - " + this.resourceID.ToString() + " (UUID: " + resourceUUID + ")", Errors);
                            }
                        }
                    }
                } catch (Exception e) {
                    if (canceller.IsCancellationRequested == false) {
                        // Cancelling here steers UnzipResource into its cleanup branch instead of
                        // extracting a failed download. A cancel requested by the user skips this
                        // block, so it is neither recorded nor logged.
                        canceller.Cancel();

                        // An AggregateException is not added again because its inner errors are
                        // already in the list.
                        if (!(e is AggregateException)) {
                            Errors.Add(e);
                        }

                        Logger.Error(e, "Error downloading resource with ID - " + this.resourceID.ToString() + " (UUID: " + resourceUUID + ")");
                    }
                }
                finally {
                    // The pair's UnzipTask is the task handed back to callers, so it is started on
                    // success, failure and cancellation alike; otherwise an awaiting caller would
                    // never resume.
                    unzipTask.Start();
                }
            }
        }

        private void UnzipResource(CancellationTokenSource canceller) {
            try {
                // If the cancel was for the current download process, then cancel all resource and cleanup
                if (canceller == DownloadCanceller && canceller.IsCancellationRequested) {
                    SetDownloadStatus(FileDownloadStatus.Cancelled);
                    RemoveDownloadTasks();
                } else if (canceller == DownloadCanceller) {
                    Unzip();
                    RemoveDownloadTasks();
                } else {
                    // A stale pair whose successor has already been cleared is only marked
                    // cancelled.
                    if (DownloadTask == null) {
                        SetDownloadStatus(FileDownloadStatus.Cancelled);
                    } else {
                        // If the newer download task is still only Created, it has not written a
                        // zip yet, so falling through to DeleteZip is harmless.
                        if (DownloadTask.Status != TaskStatus.Created) {
                            // A newer download has already started; leave its zip file alone.
                            return;
                        }
                    }
                }

                // Cleanup download file
                DeleteZip();
            } finally {
                // Runs even on the early return above. The current pair's canceller has already
                // been cleared from DownloadCanceller by RemoveDownloadTasks, so nothing later
                // uses it.
                canceller?.Dispose();
            }
        }

        void Unzip() {
            try {
                // Clears the old extraction first, which sets Removed when a folder existed,
                // before the Unzipping status.
                DeleteResource();

                SetDownloadStatus(FileDownloadStatus.Unzipping);
                if (Directory.Exists(FolderPath)) {
                    Directory.Delete(FolderPath, true);
                }

                // Entry names are decoded as UTF-8.
                ZipFile.ExtractToDirectory(ZipPath, FolderPath, Encoding.UTF8);
                // The archive must contain the primary file under fileName; without it, the status
                // becomes Failed and the throw sends control to the catch.
                if (File.Exists(FilePath)) {
                    SetDownloadStatus(FileDownloadStatus.Completed);
                } else {
                    SetDownloadStatus(FileDownloadStatus.Failed);
                    throw new DownloadException("Primary file missing!!!");
                }
            } catch (Exception e) {
                Errors.Add(e);
                // Removes a partial extraction so IsDownloaded cannot report a half-written folder
                // as present.
                DeleteResource();
                SetDownloadStatus(FileDownloadStatus.Failed);

                Logger.Error(e, "Resource -> Unzip(): Failed to unzip resource with ID: " + this.ID.ToString() + " and UUID: " + resourceUUID + "...");
            }
        }

        private void DeleteZip() {
            // Errors are recorded and logged but not thrown, so a locked zip does not abort the
            // retry loop or unzip cleanup.
            try {
                if (File.Exists(ZipPath)) {
                    File.Delete(ZipPath);
                }
            } catch (Exception e) {
                Errors.Add(e);
                Logger.Error(e, "Could not delete zip file (ID " + this.resourceID.ToString() + ")");
            }
        }

        public override IEnumerable<DBObject> GetChildren() {
            // Exposes the required shared resources as this object's children.
            return RequiredResources;
        }
        #endregion
    }
}
