using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyrobex {
public class JobTests {
    static string NewRoot() { return Path.Combine(Path.GetTempPath(), "peldevan-test-" + Guid.NewGuid().ToString("N")); }
    static Release Seed() { using (StreamReader r = new StreamReader(Launcher.Resource("bootstrap.json"))) return new JavaScriptSerializer().Deserialize<Release>(r.ReadToEnd()); }
    static T Field<T>(MainWindow window, string name) { return (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window); }

    /// <summary>
    /// Pumps the window's messages until it is idle again: no query or install running and the
    /// play button enabled.
    /// </summary>
    static void WaitIdle(MainWindow window) {
        DateTime end = DateTime.UtcNow.AddSeconds(60);
        do {
            if (DateTime.UtcNow > end) throw new TimeoutException(Field<Label>(window, "status").Text);
            Application.DoEvents(); Thread.Sleep(10);
        } while (Field<bool>(window, "busy") || !Field<Button>(window, "play").Enabled || !Field<Button>(window, "refresh").Enabled);
    }

    [Fact]
    public void TestSwitchWithChannelDownInstallsTheSeed() {
        string root = NewRoot(), report = root + ".txt";
        Assert.Equal(0, Program.Main(new[] { "--test", root, report }));
        Assert.Equal("1.0.0 | 1 arquivos | Feed=False", File.ReadAllText(report));
        Assert.True(File.Exists(Path.Combine(root, "prism", "instances", "Cyrobex", ".minecraft", "config", "cyrobex-client.toml")));
    }

    [Fact]
    public void WindowShowsTheReleaseAfterItsQuery() {
        using (MainWindow window = new MainWindow(new Launcher(NewRoot()))) {
            window.Show(); WaitIdle(window);
            Assert.Equal("PRILETIA REMIX  1.0.0", Field<Label>(window, "version").Text);
            Assert.Equal("Instalar e jogar", Field<Button>(window, "play").Text);
        }
    }

    [Fact]
    public void ValidateRefusesBadReleases() {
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
            Release release = Seed(); fault(release);
            Assert.Throws<InvalidDataException>(() => Launcher.Validate(release));
        }
    }
}
}
