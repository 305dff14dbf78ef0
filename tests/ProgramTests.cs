/*
 * Calls Program.Main in this process through Harness.RunMain and checks exit codes and printed
 * text. It covers help, the version fallback, endpoint and token checks, and the updater's version
 * comparison.
 */
using SolviDor.Windows;
using Xunit;

namespace SolviDor.Tests;

public class ProgramTests
{
    [Fact]
    public async Task HelpListsTheOptions()
    {
        var (code, output) = await Harness.RunMain("--help");

        Assert.Equal(0, code);
        Assert.Contains("Usage: solvidor-sync [options]", output);
        foreach (var option in new[] { "--path", "--token", "--endpoint", "--version", "--check-update", "--update", "--changelog", "--unregister" })
            Assert.Contains(option, output);
    }

    [Fact]
    public async Task VersionComesFromConfigJsonElse380()
    {
        string installDir = Harness.TempDir();
        try
        {
            // With no config.json in the install folder, the version shown is 3.8.0.
            Assert.Contains("SolviDor Windows Sync v3.8.0", (await Harness.RunMain("--install-dir", installDir, "--version")).Out);

            // Malformed JSON falls back to the same 3.8.0 rather than failing.
            File.WriteAllText(Path.Combine(installDir, "config.json"), "{ not json");
            Assert.Contains("SolviDor Windows Sync v3.8.0", (await Harness.RunMain("--install-dir", installDir, "--version")).Out);

            File.WriteAllText(Path.Combine(installDir, "config.json"), """{ "version": "4.1.2" }""");
            var (code, output) = await Harness.RunMain("--install-dir", installDir, "--version");
            Assert.Equal(0, code);
            Assert.Contains("SolviDor Windows Sync v4.1.2", output);
        }
        finally { Directory.Delete(installDir, true); }
    }

    [Fact]
    public async Task SyncNeedsASafeEndpointAndAToken()
    {
        // A plain http URL to a remote host is rejected with exit code 2.
        var (code, output) = await Harness.RunMain("--endpoint", "http://sync.example.com", "--token", "t");
        Assert.Equal(2, code);
        Assert.Contains("must be an https URL", output);

        // The token variable is cleared so that the missing token is the only problem. Its old
        // value is restored afterwards.
        string? saved = Environment.GetEnvironmentVariable("SOLVIDOR_API_TOKEN");
        Environment.SetEnvironmentVariable("SOLVIDOR_API_TOKEN", null);
        try
        {
            (code, output) = await Harness.RunMain("--endpoint", Harness.UnusedUrl());
            Assert.Equal(2, code);
            Assert.Contains("Not signed in", output);
        }
        finally { Environment.SetEnvironmentVariable("SOLVIDOR_API_TOKEN", saved); }
    }

    [Fact]
    public void CompareSemverRules()
    {
        // The parts compare as numbers: 10 > 9, although the string "3.10.0" sorts before "3.9.2".
        Assert.Equal(1, WindowsAutoUpdater.CompareSemver("3.10.0", "3.9.2"));
        Assert.Equal(-1, WindowsAutoUpdater.CompareSemver("3.8.0", "3.8.1"));
        Assert.Equal(0, WindowsAutoUpdater.CompareSemver("v3.8.0", "3.8.0"));
        // The "-beta.1" suffix is dropped, so a prerelease equals its release.
        Assert.Equal(0, WindowsAutoUpdater.CompareSemver("3.9.0-beta.1", "3.9.0"));
    }
}
