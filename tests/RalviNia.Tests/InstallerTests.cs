/*
 * Tests the installer's version checks and folder activation inside a temporary directory tree.
 * Each test instance gets its own root, and Dispose deletes the whole tree. Dir and Write build
 * the program folder, the versions folder and the images cache under that root. Request points an
 * activation at one version folder, with no waiting and a single move attempt, so a failed step
 * returns at once. Every log line the installer writes goes into _log, so a test can check the
 * decision it reports.
 */
using RalviNia;
using Xunit;

namespace RalviNia.Tests;

public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per test, and CreateTempSubdirectory makes a new, uniquely
    /// named folder each time, so tests never see each other's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ralvinia-").FullName;
    private readonly List<string> _log = new();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// CreateDirectory does nothing if the folder already exists, so tests may call Dir on a folder
    /// that Write has already created.
    /// </summary>
    private string Dir(string relative) => Directory.CreateDirectory(Path.Combine(_root, relative)).FullName;

    /// <summary>
    /// Write creates the parent folders first, so one call can name a deep relative path. It
    /// overwrites an existing file, which the marker test relies on when it rewrites
    /// installer-channel.json.
    /// </summary>
    private string Write(string relative, string text = "x")
    {
        string path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// All paths sit under the temp root. A zero AppExitWait, a zero MoveRetryDelay and
    /// MoveAttempts of 1 keep activation from pausing or retrying during a test.
    /// </summary>
    private ActivationRequest Request(string versionFolder) => new(
        Path.Combine(_root, "Programa"),
        Path.Combine(_root, "versiones", versionFolder),
        Path.Combine(_root, "versiones"),
        Path.Combine(_root, "imagenes"),
        "app.exe",
        AppExitWait: TimeSpan.Zero,
        MoveAttempts: 1,
        MoveRetryDelay: TimeSpan.Zero);

    [Fact]
    public void InstalledVersion_MarkerFirst_ThenExecutable()
    {
        string app = Dir("Programa");
        // The installer's own assembly stands in as the executable (file version 1.0.0.0).
        File.Copy(typeof(InstallLayout).Assembly.Location, Path.Combine(app, "app.exe"));

        // There is no marker file yet, so the version comes from the copied executable's file
        // version.
        Assert.Equal(new Version(1, 0, 0, 0), InstalledVersionCheck.ReadInstalledVersion(app, "app.exe"));

        Write("Programa/installer-channel.json", "{\"version\": \"2.5\"}");
        Assert.Equal(new Version(2, 5, 0, 0), InstalledVersionCheck.ReadInstalledVersion(app, "app.exe"));

        // A numeric version is no recorded version: the executable answers again.
        Write("Programa/installer-channel.json", "{\"version\": 3}");
        Assert.Equal(new Version(1, 0, 0, 0), InstalledVersionCheck.ReadInstalledVersion(app, "app.exe"));
    }

    [Fact]
    public void Downgrade_OnlyRefusedWhenBothVersionsAreKnown()
    {
        Assert.True(InstalledVersionCheck.IsOlderThanInstalled("2.4.9", new Version(2, 5, 0, 0)));
        Assert.False(InstalledVersionCheck.IsOlderThanInstalled("2.5", new Version(2, 5, 0, 0)));
        Assert.False(InstalledVersionCheck.IsOlderThanInstalled("no-version", new Version(2, 5, 0, 0)));
        Assert.False(InstalledVersionCheck.IsOlderThanInstalled("1.0", null));
    }

    [Fact]
    public void Activate_IncompleteVersion_KeepsCurrentAndRemovesStaleVersions()
    {
        Write("versiones/app-1.0/app.exe");
        Dir("versiones/app-2.0");

        // The callback answers whether the app is running; here it says no. The app-2.0 folder
        // holds no app.exe, so activation gives up.
        var outcome = InstallLayout.Activate(Request("app-2.0"), () => false, _log.Add);

        Assert.Equal(ActivationOutcome.InvalidVersionDirectory, outcome);
        Assert.False(Directory.Exists(Path.Combine(_root, "Programa")));
        // Both app-1.0 and the incomplete app-2.0 are removed, even though nothing was activated.
        Assert.Empty(Directory.GetDirectories(Path.Combine(_root, "versiones"), "app-*"));
        Assert.Contains(_log, line => line.Contains("Decision=KEEP_CURRENT"));
    }

    [Fact]
    public void Activate_WhileAppRuns_DoesNotSwitch()
    {
        Write("Programa/app.exe", "viejo");
        Write("versiones/app-1.0/app.exe");
        Write("versiones/app-2.0/app.exe");

        // The running-app answer stops the switch, so the old executable keeps its "viejo" text.
        var outcome = InstallLayout.Activate(Request("app-2.0"), () => true, _log.Add);

        Assert.Equal(ActivationOutcome.AppRunning, outcome);
        Assert.Equal("viejo", File.ReadAllText(Path.Combine(_root, "Programa", "app.exe")));
        Assert.Empty(Directory.GetDirectories(Path.Combine(_root, "versiones"), "app-*"));
        // No legacy-* folder appears either.
        Assert.Empty(Directory.GetDirectories(Path.Combine(_root, "versiones"), "legacy-*"));
    }

    [Fact]
    public void CleanLegacyFolder_RemovesProgramFiles_KeepsUserFiles_CopiesImagesOnce()
    {
        string legacy = Dir("versiones/legacy-20240101120000");
        string version = Dir("versiones/app-2.0");
        string images = Path.Combine(_root, "imagenes");
        // Only ayuda.html exists in the new version folder. Its legacy copy is still expected to
        // be removed, along with files the new version does not contain.
        Write("versiones/app-2.0/ayuda.html");
        Write("versiones/legacy-20240101120000/app.exe");
        Write("versiones/legacy-20240101120000/lib/motor.dll");
        Write("versiones/legacy-20240101120000/ayuda.html");
        Write("versiones/legacy-20240101120000/unins000.dat");
        Write("versiones/legacy-20240101120000/datos/base.db", "datos");
        Write("versiones/legacy-20240101120000/Imagenes/p1/a.dcm", "nueva");
        Write("versiones/legacy-20240101120000/Imagenes/b.dcm", "legacy");
        // The cache already holds a b.dcm, so the legacy b.dcm must not replace it.
        Write("imagenes/b.dcm", "cache");

        InstallLayout.CleanLegacyFolder(legacy, version, images, _log.Add);

        Assert.False(File.Exists(Path.Combine(legacy, "app.exe")));
        Assert.False(File.Exists(Path.Combine(legacy, "lib", "motor.dll")));
        // The lib folder is removed once it is empty, not just the file inside it.
        Assert.False(Directory.Exists(Path.Combine(legacy, "lib")));
        Assert.False(File.Exists(Path.Combine(legacy, "ayuda.html")));
        Assert.False(File.Exists(Path.Combine(legacy, "unins000.dat")));
        Assert.Equal("datos", File.ReadAllText(Path.Combine(legacy, "datos", "base.db")));
        // Images are copied, not moved: the original stays in the legacy folder.
        Assert.True(File.Exists(Path.Combine(legacy, "Imagenes", "p1", "a.dcm")));
        Assert.Equal("nueva", File.ReadAllText(Path.Combine(images, "p1", "a.dcm")));
        Assert.Equal("cache", File.ReadAllText(Path.Combine(images, "b.dcm")));

        // A second pass copies nothing again and overwrites nothing.
        File.WriteAllText(Path.Combine(images, "p1", "a.dcm"), "editada");
        InstallLayout.CleanLegacyFolder(legacy, version, images, _log.Add);
        Assert.Equal("editada", File.ReadAllText(Path.Combine(images, "p1", "a.dcm")));
        // _log[^1] is the last line logged, which comes from the second pass and must report zero
        // images copied.
        Assert.Contains("ImagesCopied=0", _log[^1]);
    }
}
