/*
 * Command-line entry point for a Windows Cloud Files sync client. It gathers settings from
 * defaults, environment variables and arguments, and some arguments run a one-off action and exit
 * at once. Otherwise it checks the API base URL, finds a token and makes sure the sync root folder
 * exists. It then runs CloudFilterSyncClient until Ctrl+C cancels it. Exit codes are 0 for
 * success, 1 for a failed action or fatal engine error, and 2 for bad configuration.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolviDor.Windows;

public class Program
{
    public static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.WriteLine("==================================================");
        Console.WriteLine(" SolviDor Cloud Files Native Sync Client (Windows)");
        Console.WriteLine("==================================================");

        // Parse command line arguments
        string defaultSyncRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "SolviDor");
            
        // The sync root starts at the default and is replaced by --path, which is resolved to a
        // full path.
        string syncRootPath = defaultSyncRoot;
        string? token = null;
        string baseUrl = Environment.GetEnvironmentVariable("SOLVIDOR_API_BASE") ?? "https://api.solvidor.example";
        // The update endpoint defaults to the API base as it stands here, so a later --endpoint
        // changes both.
        string updateEndpoint = Environment.GetEnvironmentVariable("SOLVIDOR_UPDATE_ENDPOINT") ?? baseUrl;

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // If LocalApplicationData is empty, a hidden folder under the user profile is used
        // instead.
        string installDir = string.IsNullOrEmpty(localAppData) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".solvidor-win") : Path.Combine(localAppData, "SolviDor");

        // Arguments are read left to right, and action flags return as soon as they are reached.
        // In "--version --install-dir D:\x", the version is read from the default install
        // directory because the later option is never parsed.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--path" || args[i] == "-p")
            {
                // A --path or --token with no value after it is ignored silently, and the default
                // is kept.
                if (i + 1 < args.Length)
                    syncRootPath = Path.GetFullPath(args[++i]);
            }
            else if (args[i] == "--token" || args[i] == "-t")
            {
                if (i + 1 < args.Length)
                    token = args[++i];
            }
            else if (args[i] == "--endpoint" && i + 1 < args.Length)
            {
                baseUrl = args[++i];
                // --endpoint also replaces the update endpoint, even when SOLVIDOR_UPDATE_ENDPOINT
                // is set.
                updateEndpoint = baseUrl;
            }
            else if (args[i] == "--install-dir" && i + 1 < args.Length)
            {
                installDir = Path.GetFullPath(args[++i]);
            }
            else if (args[i] == "--version" || args[i] == "-v")
            {
                Console.WriteLine("SolviDor Windows Sync v" + WindowsAutoUpdater.GetInstalledVersion(installDir));
                return 0;
            }
            else if (args[i] == "--check-update")
            {
                return await WindowsAutoUpdater.CheckOnlyAsync(updateEndpoint, installDir, quietIfUpToDate: false);
            }
            else if (args[i] == "--changelog")
            {
                return await WindowsAutoUpdater.PrintChangelogAsync(updateEndpoint, installDir);
            }
            else if (args[i] == "--update")
            {
                return await WindowsAutoUpdater.DownloadAndApplyUpdateAsync(updateEndpoint, installDir, false, false);
            }
            else if (args[i] == "--verify-auto-update")
            {
                // The directory operand is optional and is taken only when the next argument does
                // not start with "-".
                if (i + 1 < args.Length && !args[i+1].StartsWith("-"))
                {
                    installDir = Path.GetFullPath(args[++i]);
                }
                // The two simulate flags are searched for anywhere in the arguments, not only
                // after this option.
                bool simulateBadSha = Array.Exists(args, a => a == "--simulate-bad-sha");
                bool simulateBadSig = Array.Exists(args, a => a == "--simulate-bad-sig");
                return await WindowsAutoUpdater.DownloadAndApplyUpdateAsync(updateEndpoint, installDir, simulateBadSha, simulateBadSig);
            }
            else if (args[i] == "--unregister")
            {
                Console.WriteLine("Unregistering sync root: " + syncRootPath);
                // Only the --path options that come before --unregister affect which root is
                // unregistered. A negative HRESULT means failure and is printed as eight hex
                // digits.
                int hr = CloudFilterNative.UnregisterSyncRoot(syncRootPath);
                if (hr < 0)
                {
                    Console.Error.WriteLine($"Unregister failed: CfUnregisterSyncRoot returned 0x{hr:X8}.");
                    return 1;
                }
                Console.WriteLine("Unregistered successfully.");
                return 0;
            }
            else if (args[i] == "--help" || args[i] == "-h")
            {
                Console.WriteLine("Usage: solvidor-sync [options]");
                Console.WriteLine("  --path, -p <dir>       Sync root directory (default: %USERPROFILE%\\SolviDor)");
                Console.WriteLine("  --token, -t <token>    SolviDor Bearer token");
                Console.WriteLine("  --endpoint <url>       SolviDor API base URL (default: https://api.solvidor.example)");
                Console.WriteLine("  --version, -v          Show installed SolviDor version");
                Console.WriteLine("  --check-update         Check for available Windows updates");
                Console.WriteLine("  --update               Download, verify, and install the latest update");
                Console.WriteLine("  --changelog            Show SolviDor release notes and changelog");
                Console.WriteLine("  --unregister           Unregister Windows Cloud Filter sync root and exit");
                return 0;
            }
        }

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? apiUri) ||
            (apiUri.Scheme != Uri.UriSchemeHttps &&
             !(apiUri.Scheme == Uri.UriSchemeHttp && (apiUri.IsLoopback || apiUri.Host == "localhost"))))
        {
            Console.Error.WriteLine("The API base must be an https URL (http is allowed only for 127.0.0.1 or localhost).");
            return 2;
        }

        // Load token from argument, then the credential store, then environment variable.
        if (string.IsNullOrWhiteSpace(token))
        {
            token = CredentialStore.ReadToken("SolviDor");
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            token = Environment.GetEnvironmentVariable("SOLVIDOR_API_TOKEN");
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            Console.Error.WriteLine("Not signed in. Run install-solvidor.ps1 to sign in.");
            return 2;
        }

        // Ensure sync root exists
        if (!Directory.Exists(syncRootPath))
        {
            // CreateDirectory also creates any missing parent folders.
            Directory.CreateDirectory(syncRootPath);
            Console.WriteLine($"Created sync root folder: {syncRootPath}");
        }

        // Run client
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (s, e) =>
        {
            Console.WriteLine("\nStopping SolviDor sync engine...");
            // Setting Cancel stops Ctrl+C from ending the process at once. StartAsync can then see
            // the cancellation, and the client is disposed in order.
            e.Cancel = true;
            cts.Cancel();
        };

        // The client is disposed when Main returns, whether the engine stopped normally, was
        // cancelled or failed.
        using var client = new CloudFilterSyncClient(syncRootPath, baseUrl, token);
        try
        {
            await client.StartAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("SolviDor sync engine stopped cleanly.");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Fatal sync engine error: {ex.Message}");
            Console.Error.WriteLine(ex.ToString());
            return 1;
        }

        return 0;
    }
}
