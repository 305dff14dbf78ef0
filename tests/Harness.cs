/*
 * Shared helpers for the tests. Harness finds the repository and build configuration from the test
 * output folder, makes unique temp folders, finds a loopback URL with no listener, and runs
 * Program.Main in this process with its console output captured. It can also start the program as
 * a child process. Proc runs a dotnet process and gathers its stdout and stderr into one buffer,
 * which tests poll with WaitFor until a log line appears. StubServer starts the stub API on a free
 * port and reads the real URL from its startup log.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using SolviDor.Windows;
using Xunit;

// The tests share Console and the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviDor.Tests;

static class Harness
{
    /// <summary>
    /// For a layout like &lt;repo&gt;/tests/bin/Debug/net10.0, Configuration is "Debug" and four
    /// parents up is &lt;repo&gt;.
    /// </summary>
    static readonly DirectoryInfo Output = new(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
    public static readonly string Repo = Output.Parent!.Parent!.Parent!.Parent!.FullName;
    /// <summary>
    /// StubServer uses this to load the stub's build from the same configuration.
    /// </summary>
    public static readonly string Configuration = Output.Parent!.Name;

    public static string TempDir(string? parent = null)
    {
        // The "N" GUID format adds 32 hex digits with no dashes, so each call gets a fresh folder
        // even under the same parent.
        string dir = Path.Combine(parent ?? Path.GetTempPath(), "solvidor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>An http URL on this machine where nothing listens.</summary>
    public static string UnusedUrl()
    {
        // Port 0 lets the OS pick a free port. Stopping the listener frees it, so the URL points
        // at a port where nothing answers.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>Program.Main in this process, as a user calls it: its exit code and all it printed.</summary>
    public static async Task<(int Code, string Out)> RunMain(params string[] args)
    {
        // Stdout and stderr share one writer, so their text stays in the order it was printed.
        // Console is process-wide, which is why test parallelization is turned off.
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try { return (await Program.Main(args), output.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    /// <summary>The program as a process with the stand-ins for cfapi.dll and advapi32.dll loaded and
    /// <paramref name="home"/> as the user's home, where they keep their state.</summary>
    public static Proc StartProgram(string home, params string[] args) =>
        new(Path.Combine(AppContext.BaseDirectory, "solvidor-sync.dll"), args, new()
        {
            ["HOME"] = home,
            ["LD_LIBRARY_PATH"] = Path.Combine(Repo, "stubs", "native", "bin"),
            ["SOLVIDOR_API_TOKEN"] = null,
            ["SOLVIDOR_API_BASE"] = null,
            ["SOLVIDOR_UPDATE_ENDPOINT"] = null,
        });

    public static async Task Until(Func<bool> condition, Func<string> what, int seconds = 20)
    {
        // The condition is checked before the first delay, so one that already holds returns at
        // once. what() runs only on timeout, so a large output dump is built only when needed.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what());
            await Task.Delay(50);
        }
    }
}

/// <summary>A dotnet process whose output is collected as it runs; killed on Dispose.</summary>
sealed class Proc : IDisposable
{
    readonly Process process = new();
    /// <summary>
    /// The two data events run on pool threads, so every read and append of this buffer takes the
    /// lock.
    /// </summary>
    readonly StringBuilder output = new();

    public Proc(string dll, string[] args, Dictionary<string, string?>? environment = null)
    {
        process.StartInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        process.StartInfo.ArgumentList.Add(dll);
        foreach (var arg in args) process.StartInfo.ArgumentList.Add(arg);
        // A null value removes a variable the child would otherwise inherit from the test process,
        // such as SOLVIDOR_API_TOKEN.
        foreach (var (name, value) in environment ?? new())
            if (value == null) process.StartInfo.Environment.Remove(name); else process.StartInfo.Environment[name] = value;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        // Async reading can start only after Start and is needed to fire the two handlers above.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>
    /// This searches the whole output so far, so a line printed before the call still matches.
    /// </summary>
    public Task WaitFor(string text) => Harness.Until(() => Output.Contains(text), () => $"\"{text}\" in:\n{Output}");

    /// <summary>SIGINT, what Ctrl+C sends.</summary>
    public void Interrupt() => kill(process.Id, 2);

    /// <summary>
    /// This binds to the POSIX kill call, and signal 2 is SIGINT.
    /// </summary>
    [DllImport("libc")]
    static extern int kill(int pid, int signal);

    public async Task<int> Exit(int seconds)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // If the deadline passes first, this throws and no exit code is returned.
        await process.WaitForExitAsync(deadline.Token);
        // The blocking overload also waits for the redirected output to be read to its end, so
        // Output is complete afterwards.
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree.
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}

/// <summary>The stand-in SolviDor API server (stubs/SolviDorApi) on a free port, with a vault of its
/// own. Its HttpClient makes changes as another device would.</summary>
public sealed class StubServer : IDisposable
{
    public const string Token = "test-token";
    public readonly string Vault = Harness.TempDir();
    public readonly string BaseUrl;
    public readonly HttpClient Http;
    readonly Proc process;

    public StubServer()
    {
        // The stub must already be built in the same configuration for net10.0.
        string dll = Path.Combine(Harness.Repo, "stubs", "SolviDorApi", "bin", Harness.Configuration, "net10.0", "SolviDorApi.dll");
        process = new Proc(dll, ["--urls", "http://127.0.0.1:0", "--vault", Vault, "--token", Token]);
        // A constructor can't await, so this blocks, up to 20 seconds, until Kestrel logs its
        // bound address.
        process.WaitFor("Now listening on: ").GetAwaiter().GetResult();
        BaseUrl = Regex.Match(process.Output, @"Now listening on: (\S+)").Groups[1].Value;
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        // Every request carries the token that the stub's endpoint filter checks.
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
    }

    /// <summary>
    /// A status that isn't a success throws HttpRequestException, so a rejected upload fails the
    /// calling test.
    /// </summary>
    public async Task Upload(string path, string text) =>
        (await Http.PostAsync("/vault/upload?path=" + Uri.EscapeDataString(path), new StringContent(text))).EnsureSuccessStatusCode();

    public async Task Delete(string path) =>
        (await Http.DeleteAsync("/v1/files?path=" + Uri.EscapeDataString(path))).EnsureSuccessStatusCode();

    public void Dispose()
    {
        // The stub is stopped first so it no longer holds files in the vault when the folder is
        // deleted.
        process.Dispose();
        Http.Dispose();
        Directory.Delete(Vault, true);
    }
}
