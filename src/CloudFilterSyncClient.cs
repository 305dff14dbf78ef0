/*
 * Keeps a local folder and a remote file API in step in both directions. StartAsync tries to
 * register the folder with the Windows Cloud Files API, fills it with placeholders from the remote
 * listing, and then runs a file watcher, a server-sent event stream, an activity poll and an
 * update monitor side by side. Remote changes go through CreateOrUpdateLocalPlaceholder and
 * DeleteLocalItem. Both mark the local path in _suppressedPaths for half a second, so the watcher
 * does not send the change back. Local changes go from the watcher handlers to
 * UploadFileWithLockRetryAsync, which stamps _recentUploads for the same purpose. Opening a
 * cloud-only file calls OnFetchData, which downloads the whole file and hands it to Windows.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolviDor.Windows
{
    // ==============================================================================
    // MAIN WINDOWS SYNC CLIENT
    // ==============================================================================
    public class CloudFilterSyncClient : IDisposable
    {
        /// <summary>
        /// Trailing separators are removed here, so Substring(_syncRoot.Length) in
        /// GetRelativeVaultPath lands on the separator before the relative part, and TrimStart then
        /// drops that separator.
        /// </summary>
        private readonly string _syncRoot;
        /// <summary>
        /// Kept without a trailing slash, because every request URL is built by appending a path
        /// that starts with '/'.
        /// </summary>
        private readonly string _apiBase;
        private readonly string _apiToken;
        private readonly HttpClient _http;
        /// <summary>
        /// Filled by CfConnectSyncRoot. Dispose checks its Internal field to decide whether to
        /// disconnect, so the field stays at its default when InitCloudFilter never reaches the
        /// connect call.
        /// </summary>
        private CloudFilterNative.CF_CONNECTION_KEY _connectionKey;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Set only after CfConnectSyncRoot returns zero. While it is false,
        /// CreateOrUpdateLocalPlaceholder writes empty files instead of native placeholders.
        /// </summary>
        private bool _cfApiAvailable = false;

        // Callback delegates must be stored to prevent GC collection while native CFAPI is using them
        private CloudFilterNative.CF_CALLBACK _fetchDataCallback;
        private CloudFilterNative.CF_CALLBACK _cancelFetchCallback;

        // Tracking remote-originated writes to prevent echo loops
        private readonly ConcurrentDictionary<string, byte> _suppressedPaths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a local full path to the UTC time of its last successful upload. OnLocalFileChanged
        /// skips a path uploaded within the last 1500 ms. Each new upload overwrites the entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _recentUploads = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only trims the inputs and prepares the HTTP client. Nothing touches the file system or
        /// the network until StartAsync runs.
        /// </summary>
        public CloudFilterSyncClient(string syncRoot, string apiBase, string apiToken)
        {
            _syncRoot = syncRoot.TrimEnd('\\', '/');
            _apiBase = apiBase.TrimEnd('/');
            _apiToken = apiToken;

            // This single client serves every request in the class, including those made by the
            // background tasks. The token goes out as a Bearer header on each of them.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);
            _http.DefaultRequestHeaders.Add("User-Agent", "SolviDor-WindowsSync/3.0");
        }

        /// <summary>
        /// The order matters. Placeholders are created before the watcher starts, so filling the
        /// folder raises no upload events. The long-running loops start only after that.
        /// </summary>
        public async Task StartAsync(CancellationToken ct)
        {
            Console.WriteLine($"[Init] SolviDor Sync Root : {_syncRoot}");
            Console.WriteLine($"[Init] Remote API Endpoint : {_apiBase}");

            // Step 1: Initialize and register Windows Cloud Files API root
            InitCloudFilter();

            // Step 2: Scan and populate local sync root with placeholders based on cloud state
            Console.WriteLine("[Sync] Building initial placeholder tree from cloud...");
            // Failures inside this call are logged there and do not stop startup.
            await PopulateRemotePlaceholdersAsync(ct);

            // Step 3: Start local FileSystemWatcher for offline / ad-hoc local changes
            StartLocalWatcher();

            // Step 4: Start real-time SSE event stream subscription to backend
            var sseTask = RunSseEventStreamAsync(ct);

            // Step 5: Start polling loop for remote activity
            var pollTask = RunActivityPollAsync(ct);

            // Step 6: Background update monitor
            var updateTask = WindowsAutoUpdater.RunPeriodicUpdateMonitorAsync(_apiBase, ct);

            Console.WriteLine("[Ready] SolviDor Windows Sync is ACTIVE. Waiting for changes...");

            // The SSE and poll loops catch their own errors and return once ct is cancelled.
            await Task.WhenAll(sseTask, pollTask, updateTask);
        }

        // ─── 1. CLOUD FILTER API INITIALIZATION ──────────────────────────────────
        private void InitCloudFilter()
        {
            // Any failure in registration or connection leaves _cfApiAvailable false, and the
            // client keeps running with empty-file placeholders instead of native ones.
            try
            {
                // Register as a native Cloud Sync provider in Windows Explorer
                int hr = CloudFilterNative.RegisterSyncRoot(_syncRoot, "SolviDor", "3.0.0");

                // A root that is already registered is treated like a fresh one, so a restart
                // reconnects to it.
                if (hr == 0 || hr == unchecked((int)0x800700B7)) // S_OK or ERROR_ALREADY_EXISTS
                {
                    // The delegates are stored in fields before their pointers are taken. A
                    // delegate held only in a local could be collected while Windows still calls
                    // it.
                    _fetchDataCallback = OnFetchData;
                    _cancelFetchCallback = OnCancelFetchData;

                    // The table ends with a NONE entry whose callback is null, which marks its end
                    // for CfConnectSyncRoot.
                    var registration = new CloudFilterNative.CF_CALLBACK_REGISTRATION[]
                    {
                        new CloudFilterNative.CF_CALLBACK_REGISTRATION {
                            Type = CloudFilterNative.CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA,
                            Callback = Marshal.GetFunctionPointerForDelegate(_fetchDataCallback)
                        },
                        new CloudFilterNative.CF_CALLBACK_REGISTRATION {
                            Type = CloudFilterNative.CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA,
                            Callback = Marshal.GetFunctionPointerForDelegate(_cancelFetchCallback)
                        },
                        new CloudFilterNative.CF_CALLBACK_REGISTRATION {
                            Type = CloudFilterNative.CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE,
                            Callback = IntPtr.Zero
                        }
                    };

                    // NormalizedPath starts at the root of the volume, without its drive letter, so
                    // OnFetchData puts VolumeDosName before it. GetRelativeVaultPath then removes
                    // _syncRoot.Length leading characters.
                    int connectHr = CloudFilterNative.CfConnectSyncRoot(
                        _syncRoot,
                        registration,
                        IntPtr.Zero,
                        CloudFilterNative.CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH,
                        out _connectionKey);

                    // Only a zero result turns on native placeholders. Any other value is logged
                    // and the client carries on without them.
                    if (connectHr == 0)
                    {
                        _cfApiAvailable = true;
                        Console.WriteLine("[CloudFilter] Windows Cloud Files API (cfapi.dll) connected successfully.");
                    }
                    else
                    {
                        Console.WriteLine($"[CloudFilter] CfConnectSyncRoot returned 0x{connectHr:X8}. Falling back to sparse mode.");
                    }
                }
                else
                {
                    Console.WriteLine($"[CloudFilter] CfRegisterSyncRoot returned 0x{hr:X8}. Running in standard sync mode.");
                }
            }
            catch (DllNotFoundException)
            {
                Console.WriteLine("[CloudFilter] cfapi.dll not present on this Windows OS version. Running in sparse sync mode.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudFilter] Cloud filter init notice: {ex.Message}. Running in standard mode.");
            }
        }

        // Native Callback: Triggered when user double-clicks a cloud-only file to open it
        private void OnFetchData(in CloudFilterNative.CF_CALLBACK_INFO callbackInfo, in CloudFilterNative.CF_CALLBACK_PARAMETERS callbackParameters)
        {
            // Windows supplies the drive name and the volume-relative path separately. For
            // example, "C:" joined with "\Sync\a.txt" gives "C:\Sync\a.txt".
            string fullPath = Marshal.PtrToStringUni(callbackInfo.VolumeDosName) + Marshal.PtrToStringUni(callbackInfo.NormalizedPath);
            // These two values are logged and name the range a failure is reported for. The whole
            // file is downloaded and transferred from offset 0 whatever range was requested.
            long offset = callbackParameters.FetchData.RequiredFileOffset;
            long length = callbackParameters.FetchData.RequiredLength;
            // The keys are copied into locals now because callbackInfo is an in parameter, and the
            // lambda below cannot capture it.
            var connKey = callbackInfo.ConnectionKey;
            long transferKey = callbackInfo.TransferKey;

            Console.WriteLine($"[Hydrate] App requested hydration: {fullPath} (Offset: {offset}, Length: {length})");

            // Perform download and hydration on background thread
            Task.Run(async () =>
            {
                try
                {
                    // With _syncRoot "C:\Sync" and fullPath "C:\Sync\docs\a.txt", the relative
                    // path is "docs/a.txt". It goes into the query escaped as docs%2Fa.txt.
                    string relativePath = GetRelativeVaultPath(fullPath);
                    string downloadUrl = $"{_apiBase}/vault/download?path={Uri.EscapeDataString(relativePath)}";

                    using var req = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                    // Only the headers are awaited here, but ReadAsByteArrayAsync below still
                    // buffers the whole body in memory before any data reaches Windows.
                    using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                    // A non-success status throws here and lands in the catch, which reports the
                    // failure to Windows.
                    resp.EnsureSuccessStatusCode();

                    byte[] data = await resp.Content.ReadAsByteArrayAsync();

                    // Pin buffer and transfer to Windows CFAPI
                    GCHandle pinnedBuffer = GCHandle.Alloc(data, GCHandleType.Pinned);
                    try
                    {
                        // The connection and transfer keys from the callback tie this transfer to
                        // the request that raised it.
                        var opInfo = new CloudFilterNative.CF_OPERATION_INFO
                        {
                            StructSize = (uint)Marshal.SizeOf<CloudFilterNative.CF_OPERATION_INFO>(),
                            Type = CloudFilterNative.CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
                            ConnectionKey = connKey,
                            TransferKey = transferKey
                        };

                        // The data goes out as one transfer covering offset 0 to the file's full
                        // length, with a success status.
                        var opParams = new CloudFilterNative.CF_OPERATION_PARAMETERS
                        {
                            ParamSize = (uint)Marshal.SizeOf<CloudFilterNative.CF_OPERATION_PARAMETERS>(),
                            TransferData = new CloudFilterNative.CF_OPERATION_PARAMETERS.TRANSFER_DATA_STRUCT
                            {
                                Flags = 0,
                                CompletionStatus = 0, // STATUS_SUCCESS
                                Buffer = pinnedBuffer.AddrOfPinnedObject(),
                                Offset = 0,
                                Length = data.Length
                            }
                        };

                        // A nonzero result is only logged, and no failure status is sent to
                        // Windows in that case.
                        int res = CloudFilterNative.CfExecute(in opInfo, ref opParams);
                        if (res == 0)
                        {
                            Console.WriteLine($"[Hydrate] Hydration complete: {relativePath} ({data.Length} bytes)");
                        }
                        else
                        {
                            Console.Error.WriteLine($"[Hydrate] CfExecute returned 0x{res:X8}");
                        }
                    }
                    finally
                    {
                        pinnedBuffer.Free();
                    }
                }
                catch (Exception ex)
                {
                    // The failure goes back to Windows for the requested range, so the app's read
                    // fails at once and the file stays cloud-only until it is opened again.
                    var failInfo = new CloudFilterNative.CF_OPERATION_INFO
                    {
                        StructSize = (uint)Marshal.SizeOf<CloudFilterNative.CF_OPERATION_INFO>(),
                        Type = CloudFilterNative.CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
                        ConnectionKey = connKey,
                        TransferKey = transferKey
                    };
                    // Buffer is left zero because a failure status carries no data. Offset and
                    // length repeat the range Windows asked for.
                    var failParams = new CloudFilterNative.CF_OPERATION_PARAMETERS
                    {
                        ParamSize = (uint)Marshal.SizeOf<CloudFilterNative.CF_OPERATION_PARAMETERS>(),
                        TransferData = new CloudFilterNative.CF_OPERATION_PARAMETERS.TRANSFER_DATA_STRUCT
                        {
                            CompletionStatus = unchecked((int)0xC0000001), // STATUS_UNSUCCESSFUL
                            Offset = offset,
                            Length = length
                        }
                    };
                    CloudFilterNative.CfExecute(in failInfo, ref failParams);
                    Console.Error.WriteLine($"[Hydrate] Failed to stream data: {ex.Message}");
                }
            });
        }

        private void OnCancelFetchData(in CloudFilterNative.CF_CALLBACK_INFO callbackInfo, in CloudFilterNative.CF_CALLBACK_PARAMETERS callbackParameters)
        {
            // Nothing is stopped here, so a download already running in OnFetchData carries on to
            // the end.
            Console.WriteLine("[Hydrate] Read canceled by caller.");
        }

        // ─── 2. INITIAL REMOTE MANIFEST POPULATION ───────────────────────────────
        private async Task PopulateRemotePlaceholdersAsync(CancellationToken ct)
        {
            try
            {
                // Sends a single request with limit=1000 and recursive=true, and asks for no
                // further pages.
                string listUrl = $"{_apiBase}/v1/files?recursive=true&limit=1000";
                var resp = await _http.GetAsync(listUrl, ct);
                // On an HTTP error nothing is created locally, and startup continues.
                if (!resp.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[Sync] Failed to enumerate remote files: HTTP {(int)resp.StatusCode}");
                    return;
                }

                var json = await resp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(json);

                var root = doc.RootElement;
                // Directories are created before files. CreateOrUpdateLocalPlaceholder also
                // creates any missing parent directory on its own.
                if (root.TryGetProperty("directories", out var dirs))
                {
                    foreach (var dir in dirs.EnumerateArray())
                    {
                        string path = dir.GetProperty("path").GetString();
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            // Paths that resolve outside the sync root are skipped. For example,
                            // "../x" becomes "..\x", and its full path falls outside the root.
                            if (!TryResolveLocalPath(path, out string localDir)) continue;
                            if (!Directory.Exists(localDir))
                            {
                                Directory.CreateDirectory(localDir);
                            }
                        }
                    }
                }

                if (root.TryGetProperty("files", out var files))
                {
                    foreach (var file in files.EnumerateArray())
                    {
                        string path = file.GetProperty("path").GetString();
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            long size = 0;
                            // A missing size gives 0. A value that is not an integer throws, and
                            // the outer catch then ends the whole listing.
                            if (file.TryGetProperty("size", out var sizeProp)) size = sizeProp.GetInt64();

                            string modString = file.TryGetProperty("modified", out var modProp) ? modProp.GetString() : null;
                            DateTime modified = DateTime.UtcNow;
                            // A value that does not parse keeps UtcNow.
                            if (!string.IsNullOrEmpty(modString) && DateTime.TryParse(modString, out var parsed)) modified = parsed;

                            CreateOrUpdateLocalPlaceholder(path, size, modified);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Sync] Error populating placeholders: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates a local placeholder for a remote file unless a file already exists at that path.
        /// Existing files are never overwritten, so a remote change to a file already present
        /// locally is not applied by this method.
        /// </summary>
        private void CreateOrUpdateLocalPlaceholder(string relativeVaultPath, long size, DateTime modified)
        {
            if (!TryResolveLocalPath(relativeVaultPath, out string localPath))
            {
                Console.Error.WriteLine($"[Placeholder] Ignoring path outside sync root: {relativeVaultPath}");
                return;
            }
            string dirPath = Path.GetDirectoryName(localPath);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            if (File.Exists(localPath)) return; // File already exists locally, leave it alone (user might be editing offline)

            // The path is marked before anything is written, so the watcher ignores the events
            // caused by creating the file. The mark is removed 500 ms later whether creation
            // succeeded, fell back or threw.
            _suppressedPaths.TryAdd(localPath, 0);
            try
            {
                // When the native call returns nonzero, control falls through to the empty-file
                // fallback below.
                if (_cfApiAvailable)
                {
                    int res = CloudFilterNative.CreatePlaceholder(dirPath, Path.GetFileName(localPath), relativeVaultPath, size, modified);

                    if (res == 0)
                    {
                        Console.WriteLine($"[Placeholder] Native Cloud Placeholder created: {relativeVaultPath} ({size} bytes)");
                        return;
                    }
                }

                // Standard/Sparse Fallback: Create zero-byte file with backdated last-write timestamp
                using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Empty file
                }
                // The empty file carries the remote modification time but not the remote size. The
                // size is only logged.
                File.SetLastWriteTimeUtc(localPath, modified);
                Console.WriteLine($"[Placeholder] Sparse placeholder created: {relativeVaultPath} ({size} bytes)");
            }
            finally
            {
                // The removal runs on a timer after this method returns. Watcher events that
                // arrive after those 500 ms are no longer suppressed.
                Task.Delay(500).ContinueWith(t => _suppressedPaths.TryRemove(localPath, out _));
            }
        }

        // ─── 3. LOCAL FILE SYSTEM WATCHER ────────────────────────────────────────
        private void StartLocalWatcher()
        {
            // Watches the whole tree below the root. Changes to file names, directory names, size
            // or last-write time all raise events.
            _watcher = new FileSystemWatcher(_syncRoot)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };

            // Created and Changed events both lead to the same debounced upload path.
            _watcher.Created += (s, e) => OnLocalFileChanged(e.FullPath, "created");
            _watcher.Changed += (s, e) => OnLocalFileChanged(e.FullPath, "modified");
            _watcher.Deleted += (s, e) => OnLocalFileDeleted(e.FullPath);
            _watcher.Renamed += (s, e) => OnLocalFileRenamed(e.OldFullPath, e.FullPath);

            _watcher.EnableRaisingEvents = true;
            Console.WriteLine("[Watcher] Monitoring local filesystem changes in sync root...");
        }

        /// <summary>
        /// Echoes are checked twice, once when the event fires and again after the 350 ms delay,
        /// because a remote write may mark the path only after the event has already fired.
        /// </summary>
        private void OnLocalFileChanged(string fullPath, string action)
        {
            if (ShouldIgnoreFile(fullPath)) return;

            // Suppress remote-originated events
            if (_suppressedPaths.ContainsKey(fullPath)) return;

            // Each event starts its own task. Several quick events on one file each wait 350 ms
            // and may each upload. _recentUploads stops later ones only once an upload has
            // succeeded.
            _ = Task.Run(async () =>
            {
                // Debounce write operations: 350ms window for file locks to release
                await Task.Delay(350);

                if (_suppressedPaths.ContainsKey(fullPath)) return;

                // Check if recently uploaded (breaks local echo loops)
                if (_recentUploads.TryGetValue(fullPath, out var lastUpload))
                {
                    // Example: an upload finished at 10:00:00.000 and a later event's delay ends
                    // at 10:00:01.200. Only 1200 ms have passed, which is under 1500, so no second
                    // upload happens.
                    if ((DateTime.UtcNow - lastUpload).TotalMilliseconds < 1500) return;
                }

                await UploadFileWithLockRetryAsync(fullPath);
            });
        }

        /// <summary>
        /// Deletes the matching remote item. The path may be a file or a folder, since the watcher
        /// reports both.
        /// </summary>
        private void OnLocalFileDeleted(string fullPath)
        {
            if (ShouldIgnoreFile(fullPath)) return;
            if (_suppressedPaths.ContainsKey(fullPath)) return;

            _ = Task.Run(async () =>
            {
                string relVaultPath = GetRelativeVaultPath(fullPath);
                try
                {
                    // A non-success response is dropped without a log line. Only exceptions are
                    // logged.
                    string deleteUrl = $"{_apiBase}/v1/files?path={Uri.EscapeDataString(relVaultPath)}";
                    var resp = await _http.DeleteAsync(deleteUrl);
                    if (resp.IsSuccessStatusCode)
                    {
                        Console.WriteLine($"[Cloud] Deleted remote item: {relVaultPath}");
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Cloud] Error deleting {relVaultPath}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Sends the rename as a server-side move. If the server refuses or the request throws, the
        /// file is uploaded again under its new name, and the old remote path is left as it was.
        /// </summary>
        private void OnLocalFileRenamed(string oldFullPath, string newFullPath)
        {
            // Only the new name is filtered, so renaming a ".tmp" file to an ordinary name still
            // moves or uploads it.
            if (ShouldIgnoreFile(newFullPath)) return;

            _ = Task.Run(async () =>
            {
                string oldRel = GetRelativeVaultPath(oldFullPath);
                string newRel = GetRelativeVaultPath(newFullPath);
                try
                {
                    string moveUrl = $"{_apiBase}/v1/files/move";
                    var body = JsonSerializer.Serialize(new { from = oldRel, to = newRel });
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    var resp = await _http.PostAsync(moveUrl, content);
                    if (resp.IsSuccessStatusCode)
                    {
                        Console.WriteLine($"[Cloud] Renamed: {oldRel} -> {newRel}");
                    }
                    else
                    {
                        // fallback: upload under the new path
                        await UploadFileWithLockRetryAsync(newFullPath);
                    }
                }
                catch
                {
                    // A folder fails the File.Exists check in UploadFileWithLockRetryAsync, so a
                    // failed folder move results in no upload.
                    await UploadFileWithLockRetryAsync(newFullPath);
                }
            });
        }

        // ─── 4. UPLOAD BACKOFF WITH CONCURRENT LOCK RETRIES ──────────────────────
        private async Task UploadFileWithLockRetryAsync(string fullPath)
        {
            // Also returns for directories and for files deleted during the debounce wait.
            if (!File.Exists(fullPath)) return;

            string relVaultPath = GetRelativeVaultPath(fullPath);
            byte[] fileData = null;

            // Waits in milliseconds between attempts. Five delays allow up to six reads, and the
            // last one starts about 3850 ms (100+250+500+1000+2000) after the first.
            int[] delays = { 100, 250, 500, 1000, 2000 };
            int attempt = 0;

            // attempt runs from 0 to delays.Length. The loop ends by break after a read, or by
            // return on a final lock failure or any other error.
            while (attempt <= delays.Length)
            {
                try
                {
                    // Open with ReadWrite sharing to bypass Word/Excel temp locks
                    using (var fs = new FileStream(
                        fullPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite))
                    {
                        // The buffer is sized from the length at open time. The inner loop repeats
                        // because ReadAsync may return fewer bytes than requested.
                        fileData = new byte[fs.Length];
                        int bytesRead = 0;
                        while (bytesRead < fileData.Length)
                        {
                            int read = await fs.ReadAsync(fileData, bytesRead, fileData.Length - bytesRead);
                            if (read == 0) break;
                            bytesRead += read;
                        }
                    }
                    break; // Successfully read
                }
                catch (IOException ex) when (IsSharingViolation(ex))
                {
                    // After the sixth locked attempt the upload is abandoned, and it is not
                    // retried later.
                    if (attempt == delays.Length)
                    {
                        Console.WriteLine($"[Lock] File locked by another process after {delays.Length} retries: {relVaultPath}");
                        return;
                    }
                    await Task.Delay(delays[attempt]);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Read] Read error on {relVaultPath}: {ex.Message}");
                    return;
                }
                attempt++;
            }

            if (fileData == null) return;

            // POST to cloud
            try
            {
                string uploadUrl = $"{_apiBase}/vault/upload?path={Uri.EscapeDataString(relVaultPath)}";
                using var content = new ByteArrayContent(fileData);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                var resp = await _http.PostAsync(uploadUrl, content);
                if (resp.IsSuccessStatusCode)
                {
                    // Stamped only on success, so a failed upload does not suppress the next
                    // change event.
                    _recentUploads[fullPath] = DateTime.UtcNow;
                    Console.WriteLine($"[Cloud] Uploaded to cloud: {relVaultPath} ({fileData.Length} bytes)");
                }
                else
                {
                    Console.Error.WriteLine($"[Cloud] Upload failed for {relVaultPath}: HTTP {(int)resp.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Cloud] Network upload error for {relVaultPath}: {ex.Message}");
            }
        }

        // ─── 5. SSE EVENT STREAM & REMOTE POLLING ────────────────────────────────
        private async Task RunSseEventStreamAsync(CancellationToken ct)
        {
            // Reconnects until cancelled: 5 s after an HTTP error status, 3 s after any other
            // exception, and at once when the server ends the stream normally.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    string sseUrl = $"{_apiBase}/v1/events";
                    using var req = new HttpRequestMessage(HttpMethod.Get, sseUrl);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

                    using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!resp.IsSuccessStatusCode)
                    {
                        await Task.Delay(5000, ct);
                        continue;
                    }

                    using var stream = await resp.Content.ReadAsStreamAsync(ct);
                    using var reader = new StreamReader(stream);

                    Console.WriteLine("[SSE] Connected to real-time sync event stream.");

                    // The read takes the token, so cancelling ends it at once; null ends the stream.
                    string line;
                    while ((line = await reader.ReadLineAsync(ct)) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // Each "data:" line is handled on its own as one complete JSON payload.
                        // Other SSE fields are skipped.
                        if (line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: for the line data: {"event":"file_created"} the JSON after
                            // the five-character prefix is trimmed and passed on.
                            string jsonStr = line.Substring(5).Trim();
                            HandleRemoteEvent(jsonStr);
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Console.WriteLine($"[SSE] Connection dropped ({ex.Message}), reconnecting in 3s...");
                    await Task.Delay(3000, ct);
                }
            }
        }

        /// <summary>
        /// Polls every 2.5 s alongside the SSE stream, so both may apply the same remote change.
        /// Repeats have no further effect, because CreateOrUpdateLocalPlaceholder skips existing
        /// files and DeleteLocalItem does nothing for a missing path.
        /// </summary>
        private async Task RunActivityPollAsync(CancellationToken ct)
        {
            // Holds the newest id seen so far, in memory only. On the first poll it is null, so
            // every listed entry is applied.
            string lastProcessedId = null;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(2500, ct);

                    string activityUrl = $"{_apiBase}/v1/activity?limit=10";
                    var resp = await _http.GetAsync(activityUrl, ct);
                    // An error status skips this round, and the next try follows the next 2.5 s
                    // delay.
                    if (!resp.IsSuccessStatusCode) continue;

                    var json = await resp.Content.ReadAsStringAsync(ct);
                    using var doc = JsonDocument.Parse(json);

                    if (!doc.RootElement.TryGetProperty("activities", out var activities)) continue;

                    var eventsList = activities.EnumerateArray().ToList();
                    // Stops at the first entry already handled and applies the new ones oldest
                    // first. With limit=10, at most 10 new entries are applied per poll. For
                    // example, if the last poll saw a7 and the list is [a9, a8, a7], a8 and then a9
                    // are applied, so a create followed by a delete ends deleted.
                    foreach (var evt in eventsList.TakeWhile(e => e.GetProperty("id").GetString() != lastProcessedId).Reverse())
                    {
                        string action = evt.TryGetProperty("action", out var actProp) ? actProp.GetString() : "";
                        string filePath = evt.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : null;

                        if (!string.IsNullOrEmpty(filePath))
                        {
                            long size = evt.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
                            // Actions are matched by substring, so "file_uploaded" and "created"
                            // both create a placeholder. An action containing both "write" and
                            // "delete" counts as a write.
                            if (action.Contains("write") || action.Contains("upload") || action.Contains("create"))
                            {
                                // Unlike the SSE path, the poll uses the current time as the
                                // modification time.
                                CreateOrUpdateLocalPlaceholder(filePath, size, DateTime.UtcNow);
                            }
                            else if (action.Contains("delete"))
                            {
                                DeleteLocalItem(filePath);
                            }
                        }
                    }

                    // The newest entry comes first in the list, so its id becomes the stop marker
                    // for the next poll.
                    if (eventsList.Count > 0)
                    {
                        lastProcessedId = eventsList[0].GetProperty("id").GetString();
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Handles one SSE payload. Event types are matched exactly, others are ignored, and
        /// malformed JSON is dropped by the catch.
        /// </summary>
        private void HandleRemoteEvent(string jsonPayload)
        {
            try
            {
                using var doc = JsonDocument.Parse(jsonPayload);
                var root = doc.RootElement;

                string eventType = root.TryGetProperty("event", out var typeProp) ? typeProp.GetString() : "";
                string relativePath = root.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : "";

                if (string.IsNullOrEmpty(relativePath)) return;

                long size = root.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
                string modString = root.TryGetProperty("modified", out var modProp) ? modProp.GetString() : null;
                DateTime modified = DateTime.UtcNow;
                if (!string.IsNullOrEmpty(modString) && DateTime.TryParse(modString, out var parsed)) modified = parsed;

                if (eventType == "file_written" || eventType == "file_created")
                {
                    Console.WriteLine($"[Event] Remote change from Mac: {relativePath} ({size} bytes)");
                    CreateOrUpdateLocalPlaceholder(relativePath, size, modified);
                }
                else if (eventType == "file_deleted")
                {
                    Console.WriteLine($"[Event] Remote delete from Mac: {relativePath}");
                    DeleteLocalItem(relativePath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the local file or folder for a vault path. The path is marked in
        /// _suppressedPaths so the watcher does not send the delete back to the server.
        /// </summary>
        private void DeleteLocalItem(string relativeVaultPath)
        {
            if (!TryResolveLocalPath(relativeVaultPath, out string localPath))
            {
                Console.Error.WriteLine($"[Sync] Ignoring delete outside sync root: {relativeVaultPath}");
                return;
            }
            if (File.Exists(localPath))
            {
                _suppressedPaths.TryAdd(localPath, 0);
                try { File.Delete(localPath); }
                finally
                {
                    Task.Delay(500).ContinueWith(t => _suppressedPaths.TryRemove(localPath, out _));
                }
            }
            else if (Directory.Exists(localPath))
            {
                _suppressedPaths.TryAdd(localPath, 0);
                // The delete is recursive, so the folder and everything inside it are removed.
                try { Directory.Delete(localPath, true); }
                finally
                {
                    Task.Delay(500).ContinueWith(t => _suppressedPaths.TryRemove(localPath, out _));
                }
            }
        }

        // ─── HELPERS ─────────────────────────────────────────────────────────────
        private string NormalizeToWindowsPath(string path)
        {
            // Example: "/docs/a.txt/" becomes "docs\a.txt". Trimming the leading separator stops
            // Path.Combine from treating the value as a rooted path.
            return path.Replace('/', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Builds the local path and reports whether its full form stays inside the sync root. The
        /// out value is set even when the method returns false.
        /// </summary>
        private bool TryResolveLocalPath(string relativeVaultPath, out string localPath)
        {
            localPath = Path.Combine(_syncRoot, NormalizeToWindowsPath(relativeVaultPath));
            // The appended separator stops a sibling such as "C:\SyncOther" from matching the root
            // "C:\Sync". It also means the root itself, for a vault path of "" or "/", does not
            // count as inside.
            string rootFull = Path.GetFullPath(_syncRoot).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string targetFull = Path.GetFullPath(localPath);
            return targetFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The reverse of TryResolveLocalPath: with root "C:\Sync", "C:\Sync\docs\a.txt" becomes
        /// "docs/a.txt". The caller must pass a path under the root, because this method makes no
        /// check.
        /// </summary>
        private string GetRelativeVaultPath(string fullWindowsPath)
        {
            return fullWindowsPath.Substring(_syncRoot.Length)
                .TrimStart('\\', '/')
                .Replace('\\', '/');
        }

        /// <summary>
        /// Returns true for names that should not sync. These are Explorer and Office side files,
        /// temporary files, partial browser downloads, and paths that end in a separator.
        /// </summary>
        private bool ShouldIgnoreFile(string path)
        {
            string fileName = Path.GetFileName(path);
            if (string.IsNullOrEmpty(fileName)) return true;
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
            if (fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)) return true;
            if (fileName.StartsWith("~$")) return true;
            if (fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
            if (fileName.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Only these two codes lead to retries in UploadFileWithLockRetryAsync. Any other
        /// IOException ends the upload.
        /// </summary>
        private static bool IsSharingViolation(IOException ex)
        {
            int hr = Marshal.GetHRForException(ex);
            return (hr == unchecked((int)0x80070020) || // ERROR_SHARING_VIOLATION
                    hr == unchecked((int)0x80070021));  // ERROR_LOCK_VIOLATION
        }

        /// <summary>
        /// Stops the watcher first so no new uploads start, then disconnects, then disposes the
        /// HTTP client. The sync root stays registered and only the connection is closed.
        /// </summary>
        public void Dispose()
        {
            _watcher?.Dispose();
            if (_connectionKey.Internal != IntPtr.Zero)
            {
                CloudFilterNative.CfDisconnectSyncRoot(_connectionKey);
            }
            _http?.Dispose();
        }
    }
}
