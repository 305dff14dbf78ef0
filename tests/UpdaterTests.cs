/*
 * Runs the update commands through Program.Main against one stub server shared by the class, with
 * a fresh install folder for each test. The tests cover update checks, the changelog with its
 * offline fallback, and rejection of the stub's package, whose key is made at start. Last, they
 * call VerifyArtifactSignature directly with a key the test creates.
 */
using System.Security.Cryptography;
using System.Text;
using SolviDor.Windows;
using Xunit;

namespace SolviDor.Tests;

public class UpdaterTests : IClassFixture<StubServer>, IDisposable
{
    readonly StubServer stub;
    readonly string installDir = Harness.TempDir();

    /// <summary>
    /// xUnit creates one StubServer for all tests in this class and passes it to each new test
    /// instance.
    /// </summary>
    public UpdaterTests(StubServer stub) => this.stub = stub;

    public void Dispose() => Directory.Delete(installDir, true);

    /// <summary>
    /// The endpoint and install folder come first, followed by the test's own arguments.
    /// </summary>
    Task<(int Code, string Out)> Run(params string[] args) =>
        Harness.RunMain(["--endpoint", stub.BaseUrl, "--install-dir", installDir, .. args]);

    [Fact]
    public async Task CheckUpdateReportsTheNewerReleaseElseUpToDate()
    {
        // With no config.json the current version is 3.8.0, and the stub's newest release is
        // 3.9.0.
        var (code, output) = await Run("--check-update");
        Assert.Equal(0, code);
        Assert.Contains("Update available: v3.8.0 -> v3.9.0", output);
        Assert.Contains("* v3.9.0: Faster hydration", output);

        // Once the current version equals the latest, nothing newer is reported.
        File.WriteAllText(Path.Combine(installDir, "config.json"), """{ "version": "3.9.0" }""");
        Assert.Contains("SolviDor is up to date (v3.9.0)", (await Run("--check-update")).Out);
    }

    [Fact]
    public async Task ChangelogComesFromTheServerElseReleaseNotesJson()
    {
        var (code, output) = await Run("--changelog");
        Assert.Equal(0, code);
        Assert.Contains("v3.9.0 (2026-11-24) — Faster hydration", output);
        Assert.Contains("v3.7.3 (2026-07-02) — Upload retries", output);

        File.WriteAllText(Path.Combine(installDir, "release-notes.json"),
            """{ "releases": [ { "version": "3.8.0", "date": "2026-09-15", "title": "Kept offline", "highlights": ["Read from disk"] } ] }""");
        (code, output) = await Harness.RunMain("--endpoint", Harness.UnusedUrl(), "--install-dir", installDir, "--changelog");
        Assert.Equal(0, code);
        Assert.Contains("v3.8.0 (2026-09-15) — Kept offline", output);
        Assert.Contains("* Read from disk", output);
    }

    [Fact]
    public async Task UpdateRejectsAPackageNotSignedByTheReleaseKey()
    {
        File.WriteAllText(Path.Combine(installDir, "config.json"), """{ "version": "3.8.0" }""");
        // Paths are sorted and paired with their contents, so the comparison catches any added,
        // removed or changed file.
        string Snapshot() => string.Join("\n", Directory.GetFiles(installDir, "*", SearchOption.AllDirectories).Order().Select(f => f + "=" + File.ReadAllText(f)));
        string before = Snapshot();

        var (code, output) = await Run("--update");

        // The stub signs with a key made at start, not the embedded release key, so the update
        // fails with exit code 1.
        Assert.Equal(1, code);
        Assert.Contains("Downloading solvidor-windows-3.9.0.zip (v3.8.0 -> v3.9.0)", output);
        Assert.Contains("Rejected / failed safely (v3.8.0 preserved): ECDSA P-256 signature verification failed", output);
        Assert.Equal(before, Snapshot());
        // No "<installDir>.backup.*" folder may remain beside the install folder.
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(installDir)!, Path.GetFileName(installDir) + ".backup.*"));
    }

    [Fact]
    public async Task VerifyAutoUpdateFailsOnASimulatedBadHashOrSignature()
    {
        // These flags corrupt the hash or the signature so that each check's failure path runs.
        var (code, output) = await Harness.RunMain("--endpoint", stub.BaseUrl, "--verify-auto-update", installDir, "--simulate-bad-sha");
        Assert.Equal(1, code);
        Assert.Contains("SHA-256 verification failed", output);

        (code, output) = await Harness.RunMain("--endpoint", stub.BaseUrl, "--verify-auto-update", installDir, "--simulate-bad-sig");
        Assert.Equal(1, code);
        Assert.Contains("signature verification failed", output);
    }

    [Fact]
    public void VerifyArtifactSignatureChecksSizeHashAndSignature()
    {
        string package = Path.Combine(installDir, "solvidor-windows-4.0.0.zip");
        File.WriteAllBytes(package, [1, 2, 3, 4, 5]);
        string sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package)));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signed text matches the stub's layout: prefix, platform, version, hex SHA-256 and
        // byte count.
        string signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes($"solvidor-release-v1:windows:4.0.0:{sha}:5"),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        string publicKey = key.ExportSubjectPublicKeyInfoPem();

        Assert.True(WindowsAutoUpdater.VerifyArtifactSignature(package, "4.0.0", 5, sha, signature, publicKey));
        // A size of 6 against a 5-byte file throws InvalidDataException rather than returning
        // false.
        Assert.Throws<InvalidDataException>(() => WindowsAutoUpdater.VerifyArtifactSignature(package, "4.0.0", 6, sha, signature, publicKey));
    }
}
