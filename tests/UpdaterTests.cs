/*
 * Tests call the private members of the OptHull2Updater class through reflection, feeding them
 * release JSON, tags, addresses, streams and the installer stub, and check what they return or
 * throw. Private is the single path for every call and field read. Asset and ParseRelease build
 * release JSON from defaults, so each test changes one field and keeps the rest valid. The
 * installer checks expect the SetupOptHull2-x64.exe stub beside the test binaries, with a version
 * resource that reads 2026.12.1.1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class UpdaterTests
{
    const string ExitEvent = @"Local\FENTATOR.OptHull2.UpdateExit.test";
    /// <summary>
    /// The digest has 64 hex digits, the length of a SHA-256, and mixes lower and upper case so
    /// parsing has to accept both; the metadata test swaps its zeros for 'g' to make it non-hex.
    /// </summary>
    const string Digest = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";
    static readonly Type Updater = Assembly.Load("OptHull2Updater").GetType("OptHull2Updater", true);
    static readonly string Installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupOptHull2-x64.exe");
    /// <summary>
    /// This is the installed version given to ParseRelease: the default tag v2026.12.01-01 is newer
    /// than it, and v2026.01.15 is equal to it.
    /// </summary>
    static readonly Version Current = new Version(2026, 1, 15, 0);

    // The updater's class and members are private. Without a target this calls its static method
    // of that name; with one it reads that object's field.
    static object Private(object target, string name, params object[] args)
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        if (target != null) return target.GetType().GetField(name, flags).GetValue(target);
        // ExceptionDispatchInfo rethrows the inner exception, so Assert.Throws sees
        // InvalidDataException instead of TargetInvocationException; the bare throw after it is
        // never reached.
        try { return Updater.GetMethod(name, flags).Invoke(null, args); }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
    }

    /// <summary>
    /// With its defaults this is an uploaded asset under the expected release path, so a test can
    /// break it through one parameter.
    /// </summary>
    static string Asset(string name, string tag = "v2026.12.01-01", string url = null, string digest = "sha256:" + Digest, int size = 1234)
    {
        return "{\"name\":\"" + name + "\",\"state\":\"uploaded\",\"browser_download_url\":\"" +
            (url ?? "https://github.com/evlanor/OptHull2-Release/releases/download/" + tag + "/" + name) +
            "\",\"digest\":\"" + digest + "\",\"size\":" + size + "}";
    }

    static object ParseRelease(string architecture, string tag = "v2026.12.01-01", bool draft = false, bool prerelease = false, string assets = null)
    {
        // By default the release carries both architecture installers with sizes 1234 and 4321, so
        // the size read back shows which asset was chosen.
        string json = "{\"draft\":" + (draft ? "true" : "false") + ",\"prerelease\":" + (prerelease ? "true" : "false") +
            ",\"tag_name\":\"" + tag + "\",\"body\":\"Notes\",\"assets\":[" +
            (assets ?? Asset("SetupOptHull2-x64.exe", tag) + "," + Asset("SetupOptHull2-ARM64.exe", tag, size: 4321)) + "]}";
        return Private(null, "ParseRelease", json, architecture, Current);
    }

    [Fact]
    public void MainExitsWithoutWindowOnWrongArguments()
    {
        string pid = Process.GetCurrentProcess().Id.ToString();
        string[][] wrong =
        {
            new[] { pid, ExitEvent, "x64" },
            new[] { pid, @"Local\FENTATOR.Other.UpdateExit.test", "x64", "manual" },
            new[] { pid, ExitEvent, "x86", "manual" },
            new[] { pid, ExitEvent, "x64", "silent" },
        };
        // The four argument sets are missing the mode, use a foreign event name, use x86, and use
        // an unknown mode; the test passes as long as Main returns without throwing.
        foreach (string[] args in wrong) Private(null, "Main", new object[] { args });
    }

    [Fact]
    public void ParseReleasePicksTheArchitecturesInstaller()
    {
        // "Arm64" is passed in a different case from the asset name SetupOptHull2-ARM64.exe, and
        // the ARM64 asset is still the one chosen.
        object x64 = ParseRelease("x64"), arm64 = ParseRelease("Arm64");
        // Tag v2026.12.01-01 gives year 2026, month 12, day 1 and suffix 1.
        Assert.Equal(new Version(2026, 12, 1, 1), Private(x64, "Version"));
        Assert.Equal(Digest, Private(x64, "Digest"));
        Assert.Equal(1234, Private(x64, "Size"));
        Assert.Equal(new Uri("https://github.com/evlanor/OptHull2-Release/releases/download/v2026.12.01-01/SetupOptHull2-x64.exe"), Private(x64, "Download"));
        Assert.Equal(4321, Private(arm64, "Size"));
        Assert.EndsWith("/SetupOptHull2-ARM64.exe", ((Uri)Private(arm64, "Download")).AbsoluteUri);
    }

    [Fact]
    public void ParseReleaseFindsNothingNewerInEqualDraftOrPrerelease()
    {
        // v2026.01.15 has no suffix, so it parses to 2026.1.15.0, equal to Current and therefore
        // not newer.
        Assert.Null(ParseRelease("x64", "v2026.01.15"));
        Assert.Null(ParseRelease("x64", draft: true));
        Assert.Null(ParseRelease("x64", prerelease: true));
    }

    [Fact]
    public void ParseReleaseRejectsBadInstallerMetadata()
    {
        string x64 = "SetupOptHull2-x64.exe";
        // The four assets fail for different reasons: a duplicate name, a download URL under
        // another owner, a non-hex digest, and a size of zero.
        Assert.Throws<InvalidDataException>(() => ParseRelease("x64", assets: Asset(x64) + "," + Asset(x64)));
        Assert.Throws<InvalidDataException>(() => ParseRelease("x64", assets: Asset(x64, url: "https://github.com/other/OptHull2-Release/releases/download/v2026.12.01-01/" + x64)));
        Assert.Throws<InvalidDataException>(() => ParseRelease("x64", assets: Asset(x64, digest: "sha256:" + Digest.Replace('0', 'g'))));
        Assert.Throws<InvalidDataException>(() => ParseRelease("x64", assets: Asset(x64, size: 0)));
    }

    [Fact]
    public void TagsMustBeRealDatesAndDisplayAsTheyWere()
    {
        // These fail on February 30th, a -00 suffix, and a missing leading v.
        foreach (string tag in new[] { "v2024.02.30", "v2024.05.17-00", "2024.05.17" })
            Assert.Throws<InvalidDataException>(() => Private(null, "ParseTag", tag));
        foreach (string tag in new[] { "v2024.05.17-03", "v2024.05.17" })
            Assert.Equal(tag.Substring(1), Private(null, "DisplayVersion", Private(null, "ParseTag", tag)));
    }

    [Fact]
    public void GetRefusesUntrustedAddressesBeforeConnecting()
    {
        foreach (string address in new[] { "http://github.com/a", "https://example.com/a", "https://github.com:8443/a", "https://user@github.com/a" })
            Assert.Throws<InvalidDataException>(() => Private(null, "Get", new Uri(address), true));
        Assert.Throws<InvalidDataException>(() => Private(null, "Get", new Uri("https://github.com/a"), false));
    }

    [Fact]
    public void CopyLimitedThrowsPastItsLimit()
    {
        MemoryStream output = new MemoryStream();
        // Exactly the limit of 10 bytes is copied, while 11 bytes throw.
        Private(null, "CopyLimited", new MemoryStream(new byte[10]), output, 10L, TimeSpan.FromSeconds(5));
        Assert.Equal(10, output.Length);
        Assert.Throws<InvalidDataException>(() => Private(null, "CopyLimited", new MemoryStream(new byte[11]), new MemoryStream(), 10L, TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void VerifyDigestTakesTheFilesSha256InEitherCase()
    {
        MemoryStream file = new MemoryStream(Encoding.ASCII.GetBytes("installer"));
        string sha256;
        using (SHA256 hash = SHA256.Create()) sha256 = BitConverter.ToString(hash.ComputeHash(file.ToArray())).Replace("-", "");
        Private(null, "VerifyDigest", file, sha256.ToLowerInvariant());
        Private(null, "VerifyDigest", file, sha256.ToUpperInvariant());
        Assert.Throws<InvalidDataException>(() => Private(null, "VerifyDigest", file, Digest));
    }

    [Fact]
    public void InstalledVersionReadsDateCodedVersionsOnly()
    {
        Assert.Equal(new Version(2026, 12, 1, 1), Private(null, "InstalledVersion", Installer));
        // The updater's own assembly has a version that is not date-coded, so it is rejected.
        Assert.Throws<InvalidDataException>(() => Private(null, "InstalledVersion", Updater.Assembly.Location));
    }

    [Fact]
    public void VerifyPackageChecksProductVersionAndArchitecture()
    {
        object release = ParseRelease("x64");
        Private(null, "VerifyPackage", Installer, release, "x64");
        Assert.Throws<InvalidDataException>(() => Private(null, "VerifyPackage", Installer, release, "Arm64"));
        // Tag v2026.12.02 parses to 2026.12.2.0, which does not match the stub's 2026.12.1.1.
        Assert.Throws<InvalidDataException>(() => Private(null, "VerifyPackage", Installer, ParseRelease("x64", "v2026.12.02"), "x64"));
    }
}
