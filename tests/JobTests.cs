/*
 * Checks the launcher end to end against a stub environment: the command-line test switches, the
 * main window driven through its private controls, syncing releases into a game folder, and
 * release validation. Each test gets a fresh temporary root, and helpers load the bundled seed
 * release or fetch the channel release through Launcher.Latest. Window tests show the form and
 * then pump its messages until the private busy flag clears and the buttons re-enable, reading
 * controls by reflection. Several tests move or replace shared stub files and put them back in
 * finally blocks, so the tests must not run in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyrobex {
public class JobTests {
    /// <summary>
    /// The directory is not created here; Record or the launcher creates it, and the GUID keeps
    /// each test's root separate.
    /// </summary>
    static string NewRoot() { return Path.Combine(Path.GetTempPath(), "peldevan-test-" + Guid.NewGuid().ToString("N")); }
    /// <summary>
    /// Deserializes the seed release from the resource named bootstrap.json, the same release the
    /// command-line switch falls back to when the feed is unreachable.
    /// </summary>
    static Release Seed() { using (StreamReader r = new StreamReader(Launcher.Resource("bootstrap.json"))) return new JavaScriptSerializer().Deserialize<Release>(r.ReadToEnd()); }
    /// <summary>
    /// Walks up parent directories from the base directory until one holds a stubs folder; if none
    /// does, GetDirectoryName eventually yields null and Path.Combine throws.
    /// </summary>
    static string Stubs { get { string d = AppDomain.CurrentDomain.BaseDirectory; while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d); return Path.Combine(d, "stubs"); } }
    /// <summary>
    /// Blocks on Latest and keeps only the release, dropping the second element of the pair.
    /// </summary>
    static Release Channel(Launcher launcher) { return launcher.Latest().GetAwaiter().GetResult().Item1; }
    /// <summary>
    /// Writing installed.json under the root is how tests fake an installed release that
    /// Launcher.Installed and the window then report.
    /// </summary>
    static void Record(string root, Release release) { Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "installed.json"), new JavaScriptSerializer().Serialize(release)); }
    /// <summary>
    /// Application.DoEvents lets the window's queued UI work run on this thread while polling every
    /// 20 ms, for at most 60 seconds before a TimeoutException.
    /// </summary>
    static void Until(Func<bool> done) { DateTime end = DateTime.UtcNow.AddSeconds(60); while (!done()) { if (DateTime.UtcNow > end) throw new TimeoutException(); Application.DoEvents(); Thread.Sleep(20); } }
    /// <summary>
    /// Throws a NullReferenceException if no private instance field has this name, because GetField
    /// returns null.
    /// </summary>
    static T Field<T>(MainWindow window, string name) { return (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window); }

    /// <summary>
    /// Pumps the window's messages (see Until) until it is idle again: no query or install running
    /// and the play and refresh buttons enabled.
    /// </summary>
    static void WaitIdle(MainWindow window) {
        Until(() => !Field<bool>(window, "busy") && Field<Button>(window, "play").Enabled && Field<Button>(window, "refresh").Enabled);
    }

    [Fact]
    public void TestSwitchWithChannelDownInstallsTheSeed() {
        // Moving release.json aside makes the feed unreachable, and the finally block restores it
        // even when Main throws.
        string root = NewRoot(), report = root + ".txt", feed = Path.Combine(Stubs, "www", "priletia", "release.json");
        File.Move(feed, feed + ".off");
        try { Assert.Equal(0, Program.Main(new[] { "--test", root, report })); } finally { File.Move(feed + ".off", feed); }
        // Without the feed the report shows the seed: version 1.0.0, one file and Feed=False.
        Assert.Equal("1.0.0 | 1 arquivos | Feed=False", File.ReadAllText(report));
        Assert.True(File.Exists(Path.Combine(new Launcher(root).Game, "config", "cyrobex-client.toml")));
    }

    [Fact]
    public void TestSwitchWithChannelUpInstallsTheChannelRelease() {
        string root = NewRoot(), report = root + ".txt";
        Assert.Equal(0, Program.Main(new[] { "--test", root, report }));
        // With the feed up the channel release wins: 1.1.0, three files and Feed=True.
        Assert.Equal("1.1.0 | 3 arquivos | Feed=True", File.ReadAllText(report));
        Launcher launcher = new Launcher(root);
        foreach (string file in new[] { "mods/cyrobex-core-1.0.jar", "mods/priletia-extras-1.0.jar", "config/cyrobex-common.toml" }) Assert.True(File.Exists(Path.Combine(launcher.Game, file)), file);
        Assert.Equal("1.1.0", launcher.Installed().Version);
    }

    [Fact]
    public void TestRuntimeSwitchUnpacksPrismAndJava() {
        string root = NewRoot(), report = root + ".txt", instance = new Launcher(root).Instance;
        Assert.Equal(0, Program.Main(new[] { "--test-runtime", root, report }));
        Assert.Equal(Path.Combine(root, "runtime", "prism", "prismlauncher.exe"), File.ReadAllText(report));
        // Substring(9) strips the nine-character "JavaPath=" prefix; Single fails if the line is
        // missing or repeated.
        string java = File.ReadAllLines(Path.Combine(instance, "instance.cfg")).Single(l => l.StartsWith("JavaPath=")).Substring(9);
        Assert.True(File.Exists(java) && java.EndsWith("/javaw.exe"), java);
        string pack = File.ReadAllText(Path.Combine(instance, "mmc-pack.json"));
        // The pack file must pin Minecraft 1.20.1 and Forge 47.4.0.
        Assert.Contains("\"version\":\"1.20.1\"", pack); Assert.Contains("\"version\":\"47.4.0\"", pack);
    }

    [Fact]
    public void WindowShowsTheReleaseAfterItsQuery() {
        using (MainWindow window = new MainWindow(new Launcher(NewRoot()))) {
            window.Show(); WaitIdle(window);
            // With nothing installed the window offers to install, and the server is reported as
            // reachable at the stub address.
            Assert.Equal("PRILETIA REMIX  1.1.0", Field<Label>(window, "version").Text);
            Assert.Equal("Instalar e jogar", Field<Button>(window, "play").Text);
            Assert.Equal("Canal de atualização ativo.", Field<Label>(window, "status").Text);
            Assert.Equal("Servidor alcançável   localhost:25565", Field<Label>(window, "server").Text);
        }
    }

    [Fact]
    public void PlayButtonInstallsPreparesAndStartsPrism() {
        Launcher launcher = new Launcher(NewRoot());
        string log = Path.Combine(launcher.PrismData, "prism-stub.log");
        using (MainWindow window = new MainWindow(launcher)) {
            window.Show(); WaitIdle(window);
            // One click both installs and starts Prism, after which the label becomes "Jogar".
            Field<Button>(window, "play").PerformClick(); WaitIdle(window);
            Assert.Equal("Jogar", Field<Button>(window, "play").Text);
            Assert.True(File.Exists(Path.Combine(launcher.Game, "mods", "cyrobex-core-1.0.jar")));
            // The Prism stub writes its log as a separate process, so the test waits for the file
            // instead of checking it at once.
            Until(() => File.Exists(log));
            Assert.Contains("-d " + launcher.PrismData + " --launch Cyrobex --server localhost:25565", File.ReadAllText(log));
        }
    }

    [Fact]
    public void RefreshOffersPlayOrUpdateByTheInstalledVersion() {
        string root = NewRoot();
        Launcher launcher = new Launcher(root);
        // Recording the current channel release as installed makes the button read "Jogar";
        // recording the older seed and refreshing turns it into "Atualizar e jogar".
        Record(root, Channel(launcher));
        using (MainWindow window = new MainWindow(launcher)) {
            window.Show(); WaitIdle(window);
            Assert.Equal("Jogar", Field<Button>(window, "play").Text);
            Record(root, Seed());
            Field<Button>(window, "refresh").PerformClick(); WaitIdle(window);
            Assert.Equal("Atualizar e jogar", Field<Button>(window, "play").Text);
        }
    }

    [Fact]
    public void CopyAndFolderButtonsHandOnTheAddressAndTheGameFolder() {
        // The explorer stub log sits in the shared temp folder and may hold text from earlier
        // runs, so the wait also checks it contains this test's game folder.
        string root = NewRoot(), log = Path.Combine(Path.GetTempPath(), "explorer-stub.log");
        Launcher launcher = new Launcher(root);
        using (MainWindow window = new MainWindow(launcher)) {
            window.Show(); WaitIdle(window);
            Field<Button>(window, "copy").PerformClick();
            Assert.Equal("localhost:25565", Clipboard.GetText());
            Field<Button>(window, "folder").PerformClick();
            Assert.True(Directory.Exists(launcher.Game));
            Until(() => File.Exists(log) && File.ReadAllText(log).Contains(launcher.Game));
        }
    }

    [Fact]
    public void ModIsReusedFromACurseForgeProfileWhenTheCdnLacksIt() {
        // The core mod is moved from the stub CDN into a fake CurseForge profile, so the install
        // succeeds only by reusing the profile copy.
        string root = NewRoot(), home = root + "-home", report = root + ".txt", served = Path.Combine(Stubs, "www", "mods", "cyrobex-core-1.0.jar");
        string profile = Path.Combine(home, "curseforge", "minecraft", "Instances", "Priletia Remix", "mods");
        Directory.CreateDirectory(profile); File.Move(served, Path.Combine(profile, "cyrobex-core-1.0.jar"));
        // Runs the launcher in a child mono process so that HOME can point at the fake home
        // without changing this process's environment.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Launcher).Assembly.Location + "\" --test \"" + root + "\" \"" + report + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        try { using (Process test = Process.Start(start)) { test.WaitForExit(); Assert.Equal(0, test.ExitCode); } }
        finally { File.Copy(Path.Combine(profile, "cyrobex-core-1.0.jar"), served); }
        Assert.Equal("1.1.0 | 3 arquivos | Feed=True", File.ReadAllText(report));
        Assert.True(File.Exists(Path.Combine(new Launcher(root).Game, "mods", "cyrobex-core-1.0.jar")));
    }

    [Fact]
    public async Task DownloadWithAWrongHashFails() {
        string root = NewRoot();
        Launcher launcher = new Launcher(root);
        Release release = Channel(launcher);
        // Giving the first file the second file's hash makes its download fail verification.
        release.Files[0].Sha256 = release.Files[1].Sha256;
        IOException error = await Assert.ThrowsAsync<IOException>(() => launcher.Sync(release, new NoProgress(), CancellationToken.None, false));
        Assert.StartsWith("Falha ao obter cyrobex-core-1.0.jar.", error.Message);
        // A failed sync leaves no installed release recorded.
        Assert.Null(launcher.Installed());
    }

    [Fact]
    public async Task DroppedFileIsRemovedOnlyWhileUnmodified() {
        // Each pass uses a fresh root, so the unmodified and modified cases do not share state.
        foreach (bool modified in new[] { false, true }) {
            Launcher launcher = new Launcher(NewRoot());
            string dropped = Path.Combine(launcher.Game, "config", "cyrobex-client.toml");
            await launcher.Sync(Seed(), new NoProgress(), CancellationToken.None, false);
            if (modified) File.AppendAllText(dropped, "# changed by the player\n");
            // The channel release no longer lists the client config, so the sync deletes it only
            // when it still matches what the seed installed.
            await launcher.Sync(Channel(launcher), new NoProgress(), CancellationToken.None, false);
            Assert.Equal(modified, File.Exists(dropped));
        }
    }

    [Fact]
    public async Task FeedOlderThanTheInstalledReleaseIsIgnored() {
        string root = NewRoot();
        Launcher launcher = new Launcher(root);
        // An installed 9.0.0 outranks the feed's 1.1.0, so Latest returns the installed release
        // while still reporting the feed as reached.
        Release newer = Channel(launcher); newer.Version = "9.0.0";
        Record(root, newer);
        Tuple<Release, bool> latest = await launcher.Latest();
        Assert.Equal("9.0.0", latest.Item1.Version); Assert.True(latest.Item2);
    }

    [Fact]
    public async Task UpdateIsRefusedWhilePrismRuns() {
        string root = NewRoot(), fake = Path.Combine(root + "-bin", "prismlauncher");
        // A copy of /bin/sleep named prismlauncher stands in for a running Prism process for 30
        // seconds.
        Directory.CreateDirectory(Path.GetDirectoryName(fake)); File.Copy("/bin/sleep", fake);
        Launcher launcher = new Launcher(root);
        using (Process prism = Process.Start(fake, "30")) {
            try { await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.Sync(Channel(launcher), new NoProgress(), CancellationToken.None, true)); }
            finally { prism.Kill(); }
        }
        Assert.Null(launcher.Installed());
    }

    [Fact]
    public void ValidateRefusesBadReleases() {
        // The unmodified seed must pass, so each failure below comes from its one mutation.
        Launcher.Validate(Seed());
        Action<Release>[] faults = {
            r => r.Schema = 2,
            r => r.Version = "1.0",
            r => r.Forge = "47.3.0",
            r => r.Address = "localhost",
            r => r.Files[0].Path = "config/../../escape.toml",
            r => r.Files = new[] { r.Files[0], r.Files[0] },
            r => r.Files[0].Sha256 = r.Files[0].Sha256.ToUpperInvariant(),
            r => { r.Files[0].Path = "mods/x.jar"; r.Files[0].Data = null; r.Files[0].Url = "https://example.com/x.jar"; },
            r => r.Files[0].Url = "https://cdn.modrinth.com/x.toml",
        };
        foreach (Action<Release> fault in faults) {
            // Each fault is applied to a freshly loaded seed so that mutations never accumulate.
            Release release = Seed(); fault(release);
            Assert.Throws<InvalidDataException>(() => Launcher.Validate(release));
        }
    }
}
}
