using System.Net;
using System.Text;
using Xunit;

namespace SolviDor.Tests;

/// <summary>The sync engine as Program starts it, against the stub server, with the stand-ins for
/// cfapi.dll and advapi32.dll loaded and a home folder of its own.</summary>
public class SyncTests : IDisposable
{
    readonly StubServer stub = new();
    // On a file system of its own where there is one, as on a second drive: the stand-in then names its
    // mount point as the volume, and a callback's path starts below it.
    readonly string home = Harness.TempDir(Directory.Exists("/dev/shm") ? "/dev/shm" : null);
    readonly string root;
    readonly List<Proc> processes = new();

    public SyncTests() => root = Path.Combine(home, "SolviDor");

    public void Dispose()
    {
        processes.ForEach(p => p.Dispose());
        stub.Dispose();
        Directory.Delete(home, true);
    }

    Proc Sync(params string[] args)
    {
        var process = Harness.StartProgram(home, ["--path", root, "--endpoint", stub.BaseUrl, .. args]);
        processes.Add(process);
        return process;
    }

    Task Until(Func<bool> condition, string what) => Harness.Until(condition, () => what + " in:\n" + string.Join("\n", processes.Select(p => p.Output)));

    string Local(string path) => Path.Combine(root, path);
    string Remote(string path) => Path.Combine(stub.Vault, path);

    // Null while the file is missing, or busy because the stub is writing it.
    string? RemoteText(string path)
    {
        try { return File.ReadAllText(Remote(path)); }
        catch (IOException) { return null; }
    }

    [Fact]
    public async Task ServerFilesBecomeNativePlaceholdersThatHydrateWhenOpened()
    {
        await stub.Upload("docs/deep/report.txt", "quarterly numbers");

        var sync = Sync("--token", StubServer.Token);
        await sync.WaitFor("[Ready]");
        Assert.Contains("Native Cloud Placeholder created: docs/deep/report.txt (17 bytes)", sync.Output);
        Assert.Equal(17, new FileInfo(Local("docs/deep/report.txt")).Length);

        // Moved before it is opened, the placeholder hydrates from where it is now.
        File.Move(Local("docs/deep/report.txt"), Local("docs/report.txt"));
        await sync.WaitFor("[Cloud] Renamed: docs/deep/report.txt -> docs/report.txt");
        // Opened while the server can't give it, it stays cloud-only and hydrates when opened again.
        File.Move(Remote("docs/report.txt"), Remote("held"));
        File.ReadAllBytes(Local("docs/report.txt"));
        await sync.WaitFor("[Hydrate] Failed to stream data");
        File.Move(Remote("held"), Remote("docs/report.txt"));
        File.ReadAllBytes(Local("docs/report.txt"));
        await sync.WaitFor("[Hydrate] Hydration complete: docs/report.txt (17 bytes)");
        Assert.Equal("quarterly numbers", File.ReadAllText(Local("docs/report.txt")));

        // The engine's own update check, 5 seconds after start.
        await sync.WaitFor("[Updater] Update available: v3.8.0 -> v3.9.0");
    }

    [Fact]
    public async Task InitialPopulationSkipsAnEscapingPathAndAnUnparseableTimeStopsNothing()
    {
        // A listing the stub server never gives, from a listener of the test's own.
        string url = Harness.UnusedUrl();
        using var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        byte[] listing = Encoding.UTF8.GetBytes("""
            { "directories": [ { "path": "empty/dir" } ],
              "files": [ { "path": "a/first.txt", "size": 4, "modified": "not a date" },
                         { "path": "../outside.txt", "size": 1, "modified": "2026-01-02T03:04:05Z" },
                         { "path": "a/b/last.txt", "size": 9, "modified": "2026-01-02T03:04:05Z" } ] }
            """);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/v1/files") await context.Response.OutputStream.WriteAsync(listing);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });

        var sync = Harness.StartProgram(home, "--path", root, "--endpoint", url, "--token", "t");
        processes.Add(sync);
        await sync.WaitFor("[Ready]");

        Assert.True(Directory.Exists(Local("empty/dir")));
        Assert.Equal(4, new FileInfo(Local("a/first.txt")).Length);
        Assert.True(DateTime.UtcNow - File.GetLastWriteTimeUtc(Local("a/first.txt")) < TimeSpan.FromMinutes(5));
        Assert.Contains("Ignoring path outside sync root: ../outside.txt", sync.Output);
        Assert.False(File.Exists(Path.Combine(home, "outside.txt")));
        Assert.Equal(9, new FileInfo(Local("a/b/last.txt")).Length);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Local("a/b/last.txt")));
    }

    [Fact]
    public async Task SecondStartReconnectsToTheRegisteredRootAndUnregisterRemovesIt()
    {
        string roots = Path.Combine(home, ".cfapi-sync-roots");
        var first = Sync("--token", StubServer.Token);
        await first.WaitFor("[Ready]");
        first.Interrupt();
        Assert.Equal(0, await first.Exit(10));
        Assert.Contains(root, File.ReadAllLines(roots));

        var second = Sync("--token", StubServer.Token);
        await second.WaitFor("[Ready]");
        Assert.Contains("Windows Cloud Files API (cfapi.dll) connected successfully.", second.Output);
        Assert.DoesNotContain("CfRegisterSyncRoot returned", second.Output);
        second.Interrupt();
        await second.Exit(10);

        // A later --path wins; with a trailing separator it names the same root.
        var unregister = Sync("--path", root + "/", "--unregister");
        Assert.Equal(0, await unregister.Exit(20));
        Assert.Contains("Unregistered successfully.", unregister.Output);
        Assert.DoesNotContain(root, File.ReadAllLines(roots));

        var again = Sync("--unregister");
        Assert.Equal(1, await again.Exit(20));
        Assert.DoesNotContain("Unregistered successfully.", again.Output);
    }

    [Fact]
    public async Task TokenIsReadFromTheCredentialStore()
    {
        Directory.CreateDirectory(Path.Combine(home, ".credential-manager"));
        File.WriteAllText(Path.Combine(home, ".credential-manager", "SolviDor"), StubServer.Token + "\n");
        await stub.Upload("hello.txt", "hi");

        var sync = Sync();
        await sync.WaitFor("Native Cloud Placeholder created: hello.txt (2 bytes)");
        Assert.DoesNotContain("Not signed in", sync.Output);
    }

    [Fact]
    public async Task LocalFilesAreUploadedButNotShellOrTemporaryOnes()
    {
        var sync = Sync("--token", StubServer.Token);
        await sync.WaitFor("[Ready]");

        string[] ignored = ["~$x.docx", "x.tmp", "desktop.ini"];
        foreach (var name in ignored) File.WriteAllText(Local(name), "skip");
        File.WriteAllText(Local("todo.txt"), "buy milk");

        await Until(() => RemoteText("todo.txt") == "buy milk", "todo.txt on the server");
        await sync.WaitFor("[Cloud] Uploaded to cloud: todo.txt (8 bytes)");
        Assert.DoesNotContain(ignored, name => File.Exists(Remote(name)));
    }

    [Fact]
    public async Task LocalDeleteAndRenameReachTheServer()
    {
        // Files both sides already hold, as after an earlier run.
        Directory.CreateDirectory(root);
        foreach (var (name, text) in new[] { ("gone.txt", "bye"), ("old.txt", "old") })
        {
            await stub.Upload(name, text);
            File.WriteAllText(Local(name), text);
        }
        var sync = Sync("--token", StubServer.Token);
        await sync.WaitFor("[Ready]");

        File.Delete(Local("gone.txt"));
        await Until(() => !File.Exists(Remote("gone.txt")), "the delete on the server");

        File.Move(Local("old.txt"), Local("new.txt"));
        await Until(() => RemoteText("new.txt") == "old" && !File.Exists(Remote("old.txt")), "the move on the server");

        // The server has no draft.tmp, so it refuses the move and the file is uploaded instead.
        File.WriteAllText(Local("draft.tmp"), "draft");
        File.Move(Local("draft.tmp"), Local("final.txt"));
        await Until(() => RemoteText("final.txt") == "draft", "final.txt on the server");
    }

    [Fact]
    public async Task RemoteEventsCreateAndDeleteLocalFiles()
    {
        var sync = Sync("--token", StubServer.Token);
        await sync.WaitFor("[SSE] Connected");

        await stub.Upload("from-mac.txt", "remote bytes");
        await sync.WaitFor("[Event] Remote change from Mac: from-mac.txt (12 bytes)");
        await Until(() => File.Exists(Local("from-mac.txt")), "the placeholder");
        Assert.Equal(12, new FileInfo(Local("from-mac.txt")).Length);

        await stub.Delete("from-mac.txt");
        await sync.WaitFor("[Event] Remote delete from Mac: from-mac.txt");
        await Until(() => !File.Exists(Local("from-mac.txt")), "the local delete");
    }

    [Fact]
    public async Task RemoteCreateThenDeleteLeavesNoFileAfterThePoll()
    {
        await stub.Upload("marker-1.txt", "1");
        await stub.Upload("flash.txt", "x");
        await stub.Delete("flash.txt");
        await stub.Upload("marker-2.txt", "2");
        // The markers leave the listing, so only the activity poll, which sees all four entries,
        // brings them back: once both are here, the poll has applied every entry.
        File.Delete(Remote("marker-1.txt"));
        File.Delete(Remote("marker-2.txt"));

        Sync("--token", StubServer.Token);
        await Until(() => File.Exists(Local("marker-1.txt")) && File.Exists(Local("marker-2.txt")), "the first poll");
        Assert.False(File.Exists(Local("flash.txt")));
    }

    [Fact]
    public async Task CtrlCStopsTheEngineWhileTheServerSendsNothing()
    {
        var sync = Sync("--token", StubServer.Token);
        await sync.WaitFor("[SSE] Connected");

        sync.Interrupt();
        Assert.Equal(0, await sync.Exit(5));
    }
}
