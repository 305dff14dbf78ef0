/*
 * Checks a release server for a newer Windows build, prints release history, and downloads,
 * verifies and installs updates into an install directory. Each server-facing method first reads
 * the installed version through GetInstalledVersion, sends it to the server, and uses
 * CompareSemver to decide whether the reported version is newer. An install downloads the artifact
 * to a temporary part file with DownloadWithResumeAsync and checks its size, SHA-256 and ECDSA
 * signature with VerifyArtifactSignature. It then extracts the zip to a staging folder, backs up
 * the install directory, and copies program files over it except config.json and
 * update-state.json, which it rewrites along with CHANGELOG.md. A failure after the backup
 * restores it, and the part file and staging folder are removed whether the update succeeds or
 * not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SolviDor.Windows;

/// <summary>
/// Embedded Windows Auto-Updater & Background Check Monitor (ECDSA P-256 + SHA-256).
/// Verifies remote signature datagram: "solvidor-release-v1:{platform}:{version}:{sha256}:{size}"
/// </summary>
public static class WindowsAutoUpdater
{
    /// <summary>
    /// Returned by GetInstalledVersion when config.json is missing, unreadable or has no usable
    /// version.
    /// </summary>
    public const string CurrentVersion = "3.8.0";

    // Embedded Release Root Public Key (P-256)
    public const string EmbeddedPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/JM4b2aY9Rt903bl8CDZt3kbcV5c\n" +
        "I75mfIZAxtzNsSuNxNVLGvRoZ3kwUZ5UtigFOmBfoFkAtA4CgBRi+q9OMQ==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Loads and returns the ACTUAL installed version from the installation directory's config.json.
    /// </summary>
    public static string GetInstalledVersion(string installDir)
    {
        // Every failure is swallowed and falls back to CurrentVersion: a missing directory,
        // malformed JSON, or a non-string "version", which makes GetString throw.
        try
        {
            var configPath = Path.Combine(installDir, "config.json");
            if (File.Exists(configPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                if (doc.RootElement.TryGetProperty("version", out var verElem))
                {
                    var v = verElem.GetString();
                    // A blank or whitespace-only value falls through to the fallback instead of
                    // being returned.
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
            }
        }
        catch {}
        return CurrentVersion; // Fallback
    }

    /// <summary>
    /// Simple semantic version string comparator (e.g. "3.8.0" vs "3.7.3").
    /// Returns 1 if a > b, -1 if a < b, 0 if equal.
    /// </summary>
    public static int CompareSemver(string a, string b)
    {
        // Compares major, minor and patch as integers, so "3.10.0" against "3.9.9" returns 1 at
        // index 1 because 10 > 9. Pre-release and build tags are dropped, so "3.8.0-beta" equals
        // "3.8.0".
        var partsA = ParseSemver(a);
        var partsB = ParseSemver(b);
        for (int i = 0; i < 3; i++)
        {
            if (partsA[i] != partsB[i])
                return partsA[i] > partsB[i] ? 1 : -1;
        }
        return 0;
    }

    private static int[] ParseSemver(string raw)
    {
        // Null is treated as "0.0.0". A leading "v" or "V" is removed, so "v3.9.1-rc.2+b7" becomes
        // "3.9.1", giving [3, 9, 1].
        var v = (raw ?? "0.0.0").Trim();
        if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
        // Keeps only the text before the first '-' or '+'.
        v = v.Split('-', '+')[0]; // Remove pre-release tags
        var parts = v.Split('.');
        var res = new int[3];
        for (int i = 0; i < 3 && i < parts.Length; i++)
        {
            // Missing or non-numeric parts stay 0, so "3.x" gives [3, 0, 0]; components beyond the
            // third are ignored.
            if (int.TryParse(parts[i], out var p)) res[i] = p;
        }
        return res;
    }

    /// <summary>
    /// Runs a background monitor thread that polls the release server every 4 hours for new versions.
    /// </summary>
    public static async Task RunPeriodicUpdateMonitorAsync(string apiBase, CancellationToken ct)
    {
        // Uses LocalApplicationData\SolviDor, or a ".solvidor-win" folder in the user profile when
        // that path is empty; only the monitor chooses the directory itself.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var installDir = string.IsNullOrEmpty(localAppData)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".solvidor-win")
            : Path.Combine(localAppData, "SolviDor");

        // Cancellation during a delay throws OperationCanceledException and ends the monitor; any
        // other exception also ends it silently.
        try
        {
            // Initial check after 5 seconds startup delay
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            // Run quietly, so only available updates are printed.
            await CheckOnlyAsync(apiBase, installDir, quietIfUpToDate: true);

            // The condition is checked after each check, but cancellation usually surfaces first
            // from the 4-hour delay.
            while (!ct.IsCancellationRequested)
            {
                // Poll every 4 hours
                await Task.Delay(TimeSpan.FromHours(4), ct);
                await CheckOnlyAsync(apiBase, installDir, quietIfUpToDate: true);
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// Performs a read-only check of the release server.
    /// </summary>
    public static async Task<int> CheckOnlyAsync(string apiBase, string installDir, bool quietIfUpToDate = false)
    {
        // Returns 0 in every case (update available, up to date, or failure), so the outcome is
        // reported only on the console.
        var currentVer = GetInstalledVersion(installDir);
        // The installed version is escaped into the query string, so any characters read from
        // config.json reach the server intact.
        var checkUrl = $"{apiBase.TrimEnd('/')}/v1/releases/latest?platform=windows&current_version={Uri.EscapeDataString(currentVer)}";

        try
        {
            // A new client is made per call with a 15-second timeout.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Add("User-Agent", $"SolviDor-WindowsSync/{currentVer}");

            var jsonStr = await http.GetStringAsync(checkUrl);
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;

            // A missing "latest_version" defaults to the current version, so the comparison gives
            // 0 and no update is reported. A JSON null parses as 0.0.0.
            string latestVersion = root.TryGetProperty("latest_version", out var lv) ? lv.GetString() : currentVer;
            // Needs both the server's flag and a strictly higher version. A server claiming an
            // update to an equal or older version falls through to "up to date".
            if (root.TryGetProperty("update_available", out var ua) && ua.GetBoolean() && CompareSemver(latestVersion, currentVer) > 0)
            {
                Console.WriteLine($"[Updater] Update available: v{currentVer} -> v{latestVersion}");
                if (root.TryGetProperty("missed_releases", out var missed))
                {
                    // Each entry needs string "version" and "title" properties; a missing one
                    // throws and is reported as offline below.
                    foreach (var det in missed.EnumerateArray())
                    {
                        var v = det.GetProperty("version").GetString();
                        var t = det.GetProperty("title").GetString();
                        Console.WriteLine($"  * v{v}: {t}");
                    }
                }
                return 0;
            }

            if (!quietIfUpToDate)
            {
                Console.WriteLine($"[Updater] SolviDor is up to date (v{currentVer}).");
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Parse errors and HTTP failures share this branch and message.
            if (!quietIfUpToDate)
            {
                Console.WriteLine($"[Updater] Offline or server unreachable ({ex.Message}). Current v{currentVer} remains active.");
            }
            return 0;
        }
    }

    /// <summary>
    /// Prints full multi-version changelog from the release server, falling back to release-notes.json.
    /// </summary>
    public static async Task<int> PrintChangelogAsync(string apiBase, string installDir)
    {
        // The server is tried first with a 10-second timeout. Any failure, including a non-success
        // status, falls back to release-notes.json in installDir.
        var currentVer = GetInstalledVersion(installDir);
        var notesFile = Path.Combine(installDir, "release-notes.json");
        string jsonStr = null;

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            jsonStr = await http.GetStringAsync($"{apiBase.TrimEnd('/')}/v1/releases/changelog");
        }
        catch
        {
            if (File.Exists(notesFile)) jsonStr = File.ReadAllText(notesFile);
        }

        // With neither source available, only a version line is printed and 0 is returned.
        if (string.IsNullOrWhiteSpace(jsonStr))
        {
            Console.WriteLine($"SolviDor Windows Sync v{currentVer}");
            return 0;
        }

        try
        {
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;
            // Accepts the server's "all_releases" array or a "releases" array. With neither,
            // GetProperty throws KeyNotFoundException, which the catch below turns into 1.
            var releases = root.TryGetProperty("all_releases", out var ar) ? ar : root.GetProperty("releases");

            Console.WriteLine($"SolviDor Release History (Installed: v{currentVer})");
            Console.WriteLine(new string('=', 56));

            foreach (var rel in releases.EnumerateArray())
            {
                // Each release needs "version", "date" and "title"; "highlights" is optional.
                var v = rel.GetProperty("version").GetString();
                var d = rel.GetProperty("date").GetString();
                var t = rel.GetProperty("title").GetString();
                Console.WriteLine($"\nv{v} ({d}) — {t}");

                if (rel.TryGetProperty("highlights", out var hs))
                {
                    foreach (var h in hs.EnumerateArray())
                    {
                        Console.WriteLine($"  * {h.GetString()}");
                    }
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            // 1 is returned only when the changelog text cannot be parsed or walked.
            Console.Error.WriteLine($"[Updater] Failed to parse changelog: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Core cryptographic verification: SHA-256 + ECDSA over datagram "solvidor-release-v1:{platform}:{version}:{sha256}:{size}".
    /// </summary>
    public static bool VerifyArtifactSignature(string filePath, string version, long expectedSize, string expectedSha256, string signatureBase64, string publicKeyPem)
    {
        // Each failed check throws instead of returning false, so true is the only value ever
        // returned.
        var info = new FileInfo(filePath);
        if (!info.Exists) throw new FileNotFoundException("Downloaded artifact missing.", filePath);
        // The size check is skipped when expectedSize is zero or negative.
        if (expectedSize > 0 && info.Length != expectedSize)
        {
            throw new InvalidDataException($"Size mismatch: got {info.Length} bytes, expected {expectedSize} bytes.");
        }

        // 1. Verify SHA-256
        string realSha;
        // Hashes the whole file as a stream and formats it as 64 lowercase hex characters without
        // dashes.
        using (var sha = SHA256.Create())
        using (var fs = File.OpenRead(filePath))
        {
            var hash = sha.ComputeHash(fs);
            realSha = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        // The expected hash is trimmed and lowercased, so uppercase manifest values still match.
        // An empty or null expected hash is always rejected.
        var expectedSha = (expectedSha256 ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(expectedSha) || realSha != expectedSha)
        {
            throw new CryptographicException($"SHA-256 verification failed ({realSha} != {expectedSha}).");
        }

        // 2. Verify ECDSA signature over datagram
        var sigBytes = Convert.FromBase64String((signatureBase64 ?? "").Trim());
        // The signed message uses the hash computed here and the real file length, which at this
        // point equal the manifest values. The signer must produce exactly
        // "solvidor-release-v1:windows:{version}:{lowercase hex sha256}:{byte length}", e.g.
        // "solvidor-release-v1:windows:3.9.0:<64 hex chars>:1048576"; any difference in version
        // text or case breaks verification.
        var datagram = $"solvidor-release-v1:windows:{version}:{realSha}:{info.Length}";
        // The signed bytes are the UTF-8 encoding of the datagram.
        var datagramBytes = Encoding.UTF8.GetBytes(datagram);

        using var ecdsa = ECDsa.Create();
        // A null key selects the embedded PEM; the key text is trimmed before import.
        ecdsa.ImportFromPem((publicKeyPem ?? EmbeddedPublicKeyPem).Trim().AsSpan());

        // VerifyData hashes the datagram with SHA-256 itself. The signature must be a DER
        // sequence, not the 64-byte raw r||s form. Malformed base64 has already thrown
        // FormatException above.
        bool ok = ecdsa.VerifyData(
            datagramBytes,
            sigBytes,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);

        if (!ok)
        {
            throw new CryptographicException("ECDSA P-256 signature verification failed!");
        }

        return true;
    }

    /// <summary>
    /// Resumable download implementation using HTTP Range requests.
    /// </summary>
    private static async Task DownloadWithResumeAsync(HttpClient http, string url, string partPath, long expectedSize)
    {
        // Resumes from the current length of the part file. Callers here pass a fresh Guid-named
        // path, so usually nothing exists yet.
        long existingSize = 0;
        if (File.Exists(partPath))
        {
            existingSize = new FileInfo(partPath).Length;
        }

        // An existing file at or above the expected size is not downloaded again; an oversized
        // file is then rejected by the size check in VerifyArtifactSignature.
        if (expectedSize > 0 && existingSize >= expectedSize)
        {
            return; // Already fully downloaded
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (existingSize > 0)
        {
            // Sends "Range: bytes=N-" to ask only for the bytes after what is already on disk.
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingSize, null);
        }

        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        // A 416 reply means the stored bytes cannot be continued, so the file is deleted and the
        // whole body is fetched with a plain GET.
        if (existingSize > 0 && resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Range not satisfiable (partial file stale), restart from zero
            existingSize = 0;
            File.Delete(partPath);
            using var req2 = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp2 = await http.SendAsync(req2, HttpCompletionOption.ResponseHeadersRead);
            resp2.EnsureSuccessStatusCode();
            await using var stream2 = await resp2.Content.ReadAsStreamAsync();
            await using var fs2 = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await stream2.CopyToAsync(fs2);
            return;
        }

        // Any other non-success status throws HttpRequestException to the caller.
        resp.EnsureSuccessStatusCode();
        // Only a 206 reply to a ranged request appends. A 200 means the server sent the full body,
        // so the file is truncated. Example: with 400 bytes on disk and a 200 reply, the mode is
        // Create and writing restarts at byte 0.
        var mode = (existingSize > 0 && resp.StatusCode == System.Net.HttpStatusCode.PartialContent)
            ? FileMode.Append
            : FileMode.Create;
        if (mode == FileMode.Create) existingSize = 0;

        await using var stream = await resp.Content.ReadAsStreamAsync();
        // Async file I/O with a 64 KiB buffer, matching the copy buffer below.
        await using var fs = new FileStream(partPath, mode, FileAccess.Write, FileShare.None, 65536, true);
        byte[] buffer = new byte[65536];
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await fs.WriteAsync(buffer, 0, read);
        }
    }

    /// <summary>
    /// Main updater routine: Guided install/download, cryptographic verification, staging, and atomic replace.
    /// Syncs program files only. User data (config.json) is preserved during upgrades.
    /// </summary>
    public static async Task<int> DownloadAndApplyUpdateAsync(string apiBase, string installDir, bool simulateBadSha, bool simulateBadSig)
    {
        // Returns 0 when already current or after a successful install, and 1 on any failure. The
        // outer try covers the check and manifest; the inner try covers download and install and
        // always cleans up.
        var currentVer = GetInstalledVersion(installDir);
        var checkUrl = $"{apiBase.TrimEnd('/')}/v1/releases/latest?platform=windows&current_version={Uri.EscapeDataString(currentVer)}";

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.Add("User-Agent", $"SolviDor-WindowsSync/{currentVer}");

            var jsonStr = await http.GetStringAsync(checkUrl);
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;

            // Unlike CheckOnlyAsync, these fields are required here; a missing one throws into the
            // outer catch.
            var latestVer = root.GetProperty("latest_version").GetString();
            var updateAvail = root.GetProperty("update_available").GetBoolean();

            if (!updateAvail || CompareSemver(latestVer, currentVer) <= 0)
            {
                Console.WriteLine($"[Updater] Already on latest version v{currentVer}.");
                return 0;
            }

            var artifact = root.GetProperty("platform_artifact");
            var filename = artifact.GetProperty("filename").GetString();
            var dlUrl = artifact.GetProperty("url").GetString();
            var expectedSize = artifact.GetProperty("size").GetInt64();
            // The two simulate flags replace the hash with 64 zeros or the signature with non-DER
            // bytes, so VerifyArtifactSignature throws and the rejection path runs.
            var expectedSha = simulateBadSha ? new string('0', 64) : artifact.GetProperty("sha256").GetString();
            var sigB64 = simulateBadSig ? Convert.ToBase64String(Encoding.UTF8.GetBytes("bad_signature")) : artifact.GetProperty("signature").GetString();

            // Collect missed releases info
            var missedList = new List<string>();
            if (root.TryGetProperty("missed_releases", out var missed))
            {
                foreach (var det in missed.EnumerateArray())
                {
                    missedList.Add($"v{det.GetProperty("version").GetString()}: {det.GetProperty("title").GetString()}");
                }
            }

            // Directories
            var tempDir = Path.GetTempPath();
            // The Guid suffixes keep separate runs from sharing files, so partial downloads from
            // earlier runs are never resumed.
            var partPath = Path.Combine(tempDir, $"{filename}.part.{Guid.NewGuid():N}");
            var stageDir = Path.Combine(tempDir, $"solvidor-win-stage-{Guid.NewGuid():N}");
            // The backup is a sibling of the install directory. Trailing separators are trimmed,
            // so "C:\App\" becomes "C:\App.backup.<guid>".
            var backupDir = installDir.TrimEnd('\\', '/') + ".backup." + Guid.NewGuid().ToString("N");

            try
            {
                Console.WriteLine($"[Updater] Downloading {filename} (v{currentVer} -> v{latestVer})...");
                // Verification happens before extraction, so nothing is unpacked until size, hash
                // and signature all pass.
                await DownloadWithResumeAsync(http, dlUrl, partPath, expectedSize);

                VerifyArtifactSignature(partPath, latestVer, expectedSize, expectedSha, sigB64, EmbeddedPublicKeyPem);
                Console.WriteLine("[Updater] Cryptographic SHA-256 + ECDSA P-256 verification PASSED.");

                Directory.CreateDirectory(stageDir);
                ZipFile.ExtractToDirectory(partPath, stageDir, overwriteFiles: true);

                // A backup exists only if the install directory already did; otherwise a later
                // failure has nothing to restore.
                if (Directory.Exists(installDir))
                {
                    CopyDirectory(installDir, backupDir, overwrite: true);
                }

                // Extract absolute user paths from config.json BEFORE swap to safeguard them
                string safeSyncRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SolviDor");
                // Defaults are a SolviDor folder in the user profile and the apiBase argument;
                // non-blank values from the old config replace them.
                string safeApiBase = apiBase;
                var userConfigPath = Path.Combine(installDir, "config.json");
                // The old config is read before any files are copied. A corrupt config silently
                // keeps the defaults.
                if (File.Exists(userConfigPath))
                {
                    try
                    {
                        using var cfgDoc = JsonDocument.Parse(File.ReadAllText(userConfigPath));
                        var cfgRoot = cfgDoc.RootElement;
                        if (cfgRoot.TryGetProperty("sync_root", out var sr) && !string.IsNullOrWhiteSpace(sr.GetString()))
                            safeSyncRoot = sr.GetString();
                        if (cfgRoot.TryGetProperty("api_base", out var ab) && !string.IsNullOrWhiteSpace(ab.GetString()))
                            safeApiBase = ab.GetString();
                    }
                    catch { }
                }

                try
                {
                    // Swap ONLY program files.
                    Directory.CreateDirectory(installDir);
                    // Skipped names are matched by file name at every depth and ignore case, so a
                    // staged "Config.JSON" in a subfolder is skipped too.
                    CopyDirectory(stageDir, installDir, overwrite: true, skipFiles: new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "config.json", "update-state.json" });

                    // Rewrite user config with the preserved paths and the new version
                    var configJson = JsonSerializer.Serialize(new
                    {
                        sync_root = safeSyncRoot,
                        api_base = safeApiBase,
                        version = latestVer,
                        previous_version = currentVer,
                        last_updated = DateTime.UtcNow.ToString("o")
                    }, new JsonSerializerOptions { WriteIndented = true });
                    // The config is replaced with only these five fields, and any other keys are
                    // dropped. Because "version" is now latestVer, later GetInstalledVersion calls
                    // report the new version.
                    File.WriteAllText(userConfigPath, configJson, Encoding.UTF8);

                    // CHANGELOG.md
                    var changelogPath = Path.Combine(installDir, "CHANGELOG.md");
                    var mdBuilder = new StringBuilder();
                    mdBuilder.AppendLine($"# SolviDor Changelog (Installed: v{latestVer})");
                    // Built from "all_releases" in the latest-release response; without it, the
                    // file holds only the heading.
                    if (root.TryGetProperty("all_releases", out var allRels))
                    {
                        foreach (var rel in allRels.EnumerateArray())
                        {
                            mdBuilder.AppendLine($"\n## v{rel.GetProperty("version").GetString()} ({rel.GetProperty("date").GetString()}) — {rel.GetProperty("title").GetString()}");
                            if (rel.TryGetProperty("highlights", out var hls))
                            {
                                foreach (var h in hls.EnumerateArray())
                                    mdBuilder.AppendLine($"- {h.GetString()}");
                            }
                        }
                    }
                    File.WriteAllText(changelogPath, mdBuilder.ToString(), Encoding.UTF8);

                    // update-state.json
                    var stateJson = JsonSerializer.Serialize(new
                    {
                        last_check = DateTime.UtcNow.ToString("o"),
                        last_applied = currentVer,
                        last_known_good = latestVer,
                        missed = missedList
                    }, new JsonSerializerOptions { WriteIndented = true });
                    // "last_applied" records the version before this update and "last_known_good"
                    // the version just installed.
                    File.WriteAllText(Path.Combine(installDir, "update-state.json"), stateJson, Encoding.UTF8);

                    // Cleanup backup on success
                    if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true);
                }
                catch
                {
                    // Rollback restore on fail
                    if (Directory.Exists(backupDir))
                    {
                        // Rollback deletes the partly updated directory and moves the backup into
                        // its place. Directory.Move needs both on one volume, which the sibling
                        // backup path gives.
                        if (Directory.Exists(installDir)) Directory.Delete(installDir, true);
                        Directory.Move(backupDir, installDir);
                    }
                    // Rethrows so the catch below prints the message and returns 1.
                    throw;
                }

                Console.WriteLine($"[Updater] PASS: Upgraded {installDir} from v{currentVer} to v{latestVer}.");
                // Lists the missed releases collected from the manifest, joined by " | ".
                Console.WriteLine($"[Updater] What's New ({missedList.Count} release(s)): {string.Join(" | ", missedList)}");
                return 0;
            }
            catch (Exception ex)
            {
                // Also receives the size, hash and signature exceptions thrown by
                // VerifyArtifactSignature.
                Console.Error.WriteLine($"[Updater] Rejected / failed safely (v{currentVer} preserved): {ex.Message}");
                return 1;
            }
            finally
            {
                // Each cleanup is guarded on its own, so a failure deleting the part file still
                // lets the staging folder be removed; the backup is handled only in the swap
                // block.
                try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }
                try { if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true); } catch { }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Updater] Connection / Check failed: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Copies recursively and creates each destination folder. Files already in the destination but
    /// absent from the source are left in place, and skipFiles applies at every level.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir, bool overwrite, HashSet<string> skipFiles = null)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var fileName = Path.GetFileName(file);
            if (skipFiles != null && skipFiles.Contains(fileName)) continue;
            File.Copy(file, Path.Combine(destDir, fileName), overwrite);
        }
        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var dirName = Path.GetFileName(dir);
            CopyDirectory(dir, Path.Combine(destDir, dirName), overwrite, skipFiles);
        }
    }
}
