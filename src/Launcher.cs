/*
 * Keeps a fixed Minecraft modpack instance in step with a release manifest, then starts the Prism
 * launcher on it. The launcher starts from a release read from a JSON feed, a local cache or
 * embedded resources, and checks it against strict rules in Validate. Sync hashes files, fills a
 * content-addressed cache from inline data, matching local profile copies or host-checked
 * downloads, and then swaps files into the game folder with rollback. PrepareRuntime installs the
 * launcher and a Java runtime from zips and writes the instance settings. Play and ServerReachable
 * both use the release's server address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Cyrobex {
/// <summary>
/// Shares one HttpClient and the folder layout under Root across all operations, and holds no
/// per-call state outside the files on disk.
/// </summary>
internal sealed class Launcher {
    static readonly Assembly App = Assembly.GetExecutingAssembly();
    /// <summary>
    /// Matches lowercase hex only, because Digest always emits lowercase, so an uppercase hash in a
    /// manifest would never match.
    /// </summary>
    static readonly Regex ShaPattern = new Regex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Host lists passed to Allowed: mod jars may come only from these hosts, and each redirect hop
    /// is checked against the same list.
    /// </summary>
    static readonly string[] ModHosts = new string[] { "edge.forgecdn.net", "media.forgecdn.net", "mediafilez.forgecdn.net", "cdn.modrinth.com" };
    static readonly string[] PrismHosts = new string[] { "github.com", "release-assets.githubusercontent.com", "objects.githubusercontent.com" };
    static readonly string[] JavaHosts = new string[] { "cdn.azul.com" };
    /// <summary>
    /// The false argument leaves out the byte-order mark, so files written by AtomicText start
    /// directly with their text.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// Auto-redirect is off and the timeout is infinite; Response follows redirects itself, and
    /// each caller sets its own cancellation deadline.
    /// </summary>
    readonly HttpClient http;
    readonly RuntimeAssets runtime;
    /// <summary>
    /// Absolute URL of the release feed, read from an embedded resource; its own host is the only
    /// one allowed when fetching it.
    /// </summary>
    readonly string feed;
    /// <summary>
    /// Embedded release, used as the lowest fallback in Latest. It is validated in the constructor,
    /// so a bad resource fails construction.
    /// </summary>
    readonly Release seed;
    internal readonly string Root;

    /// <summary>
    /// Layout under Root: prism/instances/Cyrobex/.minecraft is the game folder, files/ holds
    /// cached assets named by SHA-256, and installed.json records the last applied release.
    /// </summary>
    internal string PrismData { get { return Path.Combine(Root, "prism"); } }
    internal string Instance { get { return Path.Combine(PrismData, "instances", "Cyrobex"); } }
    internal string Game { get { return Path.Combine(Instance, ".minecraft"); } }
    string InstalledPath { get { return Path.Combine(Root, "installed.json"); } }
    string CachedPath { get { return Path.Combine(Root, "release-cache.json"); } }
    string Cache { get { return Path.Combine(Root, "files"); } }

    internal Launcher(string root) {
        Root = root;
        Directory.CreateDirectory(root);
        // This sets the protocol for the whole process, not only for this client.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpClientHandler handler = new HttpClientHandler {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PeldeVan/1.0");
        // All three resources must be present; a missing name gives a null stream and the
        // constructor throws.
        seed = Parse<Release>(ResourceText("bootstrap.json"));
        runtime = Parse<RuntimeAssets>(ResourceText("runtime.json"));
        feed = ResourceText("feed.txt").Trim();
        Validate(seed);
    }

    internal static Stream Resource(string name) { return App.GetManifestResourceStream(name); }
    static string ResourceText(string name) { using (StreamReader r = new StreamReader(Resource(name), Utf8)) { return r.ReadToEnd(); } }
    /// <summary>
    /// Raises the serializer's length limit to 3,000,000 characters, the same limit FromFile puts
    /// on the file size.
    /// </summary>
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 3000000 }; }
    static T Parse<T>(string json) { return Json().Deserialize<T>(json); }

    /// <summary>
    /// Resolves a slash-separated relative path under root and throws if the normalized result
    /// escapes it. The prefix ends with a separator, so for root C:\g the path C:\g2\x is rejected
    /// even though it starts with C:\g.
    /// </summary>
    static string FullUnder(string root, string relative) {
        string result = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Um caminho do pacote está fora da pasta do jogo.");
        return result;
    }

    static string Digest(Stream data) { using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); } }
    /// <summary>
    /// Compares the size first, so a file of the wrong length is rejected without being hashed. A
    /// missing file gives false rather than an error.
    /// </summary>
    static bool Matches(string path, Asset item) {
        if (!File.Exists(path) || new FileInfo(path).Length != item.Size) return false;
        using (FileStream stream = File.OpenRead(path)) return Digest(stream) == item.Sha256;
    }
    /// <summary>
    /// Requires an absolute https URL on port 443 with no user info, whose IDN-normalized host
    /// equals one listed host, compared case-insensitively.
    /// </summary>
    static bool Allowed(Uri u, string[] hosts) {
        return u.IsAbsoluteUri && u.Scheme == "https" && u.IsDefaultPort && u.UserInfo.Length == 0 &&
            hosts.Any(delegate(string h) { return u.IdnHost.Equals(h, StringComparison.OrdinalIgnoreCase); });
    }

    internal static void Validate(Release release) {
        Version version;
        if (release == null || release.Schema != 1 || !Version.TryParse(release.Version, out version) || version.Build < 0 ||
            version.Revision >= 0 || release.Minecraft != "1.20.1" ||
            !Regex.IsMatch(release.Forge ?? "", "^47[.]4[.][0-9]{1,3}$") ||
            !Regex.IsMatch(release.Address ?? "", "^[a-zA-Z0-9][a-zA-Z0-9.-]{2,100}:[0-9]{2,5}$") ||
            release.Files == null || release.Files.Length == 0 || release.Files.Length > 450) throw new InvalidDataException("Versão de modpack inválida.");
        // Paths are compared case-insensitively, so "mods/A.jar" and "mods/a.jar" count as
        // duplicates, as they would on a Windows file system.
        HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Asset f in release.Files) {
            // Each path uses forward slashes only and has no empty, "." or ".." segments and no
            // segments ending in a dot or space; each hash is 64 hex digits; each size is 1 byte
            // to 256 MiB.
            if (f == null || string.IsNullOrEmpty(f.Path) || f.Path.Length > 230 || f.Path.Contains("\\") || f.Path.Contains(":") ||
                f.Path.Split('/').Any(delegate(string s) { return s.Length == 0 || s == "." || s == ".." || s.EndsWith(".") || s.EndsWith(" ") || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0; }) ||
                !paths.Add(f.Path) || !ShaPattern.IsMatch(f.Sha256 ?? "") || f.Size < 1 || f.Size > 268435456L) throw new InvalidDataException("Arquivo inválido no canal de atualização.");
            // A jar directly inside mods/ (exactly one slash) must be fetched from a mod host and
            // carry no inline data. A file under a config folder with a text extension must be
            // inline, carry no URL and be at most 768 KiB. Any other file rejects the whole
            // release.
            if (f.Path.StartsWith("mods/", StringComparison.Ordinal) &&
                f.Path.Count(delegate(char ch) { return ch == '/'; }) == 1 && f.Path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) {
                Uri source;
                if (!Uri.TryCreate(f.Url, UriKind.Absolute, out source) || !Allowed(source, ModHosts) || f.Data != null) throw new InvalidDataException("Fonte de mod não reconhecida.");
            } else if ((f.Path.StartsWith("config/") || f.Path.StartsWith("defaultconfigs/") || f.Path.StartsWith("moonlight-global-datapacks/")) &&
                Regex.IsMatch(f.Path, "[.](cfg|toml|json5?|properties|mcmeta|txt|snbt|lang)$") && f.Size <= 786432 && f.Data != null && f.Url == null) {
            } else throw new InvalidDataException("Tipo de configuração incompatível.");
        }
    }

    /// <summary>
    /// Returns null instead of throwing for a missing, oversized, unparsable or invalid file, so a
    /// damaged local file simply drops out as a candidate.
    /// </summary>
    Release FromFile(string file) {
        if (!File.Exists(file) || new FileInfo(file).Length > 3000000) return null;
        try { Release r = Parse<Release>(File.ReadAllText(file, Utf8)); Validate(r); return r; } catch (Exception) { return null; }
    }
    internal Release Installed() { return FromFile(InstalledPath); }

    /// <summary>
    /// Returns the release to use and whether the feed was reached and passed validation.
    /// </summary>
    internal async Task<Tuple<Release, bool>> Latest() {
        Release installed = Installed();
        Release cached = FromFile(CachedPath);
        // The fallback is the newest of the embedded, installed and cached releases; the seed is
        // never null, so First always finds one.
        Release fallback = new[] { seed, installed, cached }.Where(delegate(Release r) { return r != null; }).OrderByDescending(delegate(Release r) { return Version.Parse(r.Version); }).First();
        try {
            Uri u = new Uri(feed);
            string[] hosts = new[] { u.IdnHost };
            string text = await GetText(u, hosts).ConfigureAwait(false); Release candidate = Parse<Release>(text); Validate(candidate);
            // A feed older than the fallback is ignored but still counts as reached. For example,
            // with seed 1.0.0, installed 1.2.0 and feed 1.1.0, the installed 1.2.0 comes back with
            // true.
            if (Version.Parse(candidate.Version) < Version.Parse(fallback.Version)) return Tuple.Create(fallback, true);
            // Only a feed release at least as new as the fallback is cached, so the cache never
            // moves backwards.
            AtomicText(CachedPath, text);
            return Tuple.Create(candidate, true);
        } catch (Exception) {
            // Network, parse and validation failures all land here alike.
            return Tuple.Create(fallback, false);
        }
    }

    /// <summary>
    /// Writes to a uniquely named sibling file and swaps it in, so readers see either the old or
    /// the new content. The finally removes the temp file only if the swap did not consume it.
    /// </summary>
    static void AtomicText(string path, string data) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, data, Utf8);
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Follows up to five redirects by hand, checking the host of each URL before requesting it.
    /// The response is returned after its headers arrive, and the caller owns and disposes it.
    /// </summary>
    async Task<HttpResponseMessage> Response(Uri u, string[] hosts, CancellationToken ct) {
        for (int hop = 0; hop < 5; hop++) {
            if (!Allowed(u, hosts)) throw new IOException("O download redirecionou para um endereço fora da lista aprovada.");
            HttpResponseMessage r = await http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            int code = (int)r.StatusCode;
            // A 3xx without a Location header is not followed; it fails the success check below
            // and throws.
            if (code >= 300 && code < 400 && r.Headers.Location != null) {
                Uri next = new Uri(u, r.Headers.Location);
                r.Dispose();
                u = next;
                continue;
            }
            if (!r.IsSuccessStatusCode) { r.Dispose(); throw new IOException("O servidor de arquivos retornou HTTP " + code + "."); }
            return r;
        }
        throw new IOException("Redirecionamentos em excesso.");
    }
    /// <summary>
    /// The 8-second token covers connecting, redirects and reading the whole body.
    /// </summary>
    async Task<string> GetText(Uri u, string[] hosts) {
        using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
        using (HttpResponseMessage response = await Response(u, hosts, cts.Token).ConfigureAwait(false))
        using (Stream s = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (MemoryStream ms = new MemoryStream()) {
            byte[] buffer = new byte[16 * 1024]; int n;
            while ((n = await s.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0) {
                // Stops reading once the body would pass 2,500,000 bytes, before the excess is
                // buffered.
                if (ms.Length + n > 2500000) throw new InvalidDataException("O canal excede o tamanho permitido.");
                ms.Write(buffer, 0, n);
            }
            return Utf8.GetString(ms.ToArray());
        }
    }

    /// <summary>
    /// Makes up to three attempts. A per-attempt timeout or a bad size or hash counts as a failed
    /// attempt and is retried, while cancellation of the user token propagates at once.
    /// </summary>
    async Task Download(Asset f, string destination, string[] hosts, CancellationToken user) {
        Exception last = null;
        for (int attempt = 0; attempt < 3; attempt++) {
            user.ThrowIfCancellationRequested();
            try {
                // The linked source adds a 3-minute limit to each attempt on top of the user's
                // token.
                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(user)) {
                    cts.CancelAfter(TimeSpan.FromMinutes(3));
                    CancellationToken ct = cts.Token;
                    using (HttpResponseMessage response = await Response(new Uri(f.Url), hosts, ct).ConfigureAwait(false))
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true)) {
                        byte[] buffer = new byte[65536]; long count = 0; int n;
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0) {
                            // Aborts as soon as more bytes arrive than the manifest size; a short
                            // file is caught by the hash check below.
                            count += n; if (count > f.Size) throw new IOException("Tamanho inválido no download.");
                            await output.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                        }
                    }
                }
                if (!Matches(destination, f)) throw new IOException("O checksum do download não confere.");
                return;
            } catch (Exception e) { last = e; user.ThrowIfCancellationRequested(); }
            // Waits 550 ms after the first failure and 1100 ms after the second; no delay follows
            // the last attempt.
            if (attempt < 2) await Task.Delay(550 * (attempt + 1), user).ConfigureAwait(false);
        }
        throw new IOException("Falha ao obter " + Path.GetFileName(f.Path) + ". " + last.Message, last);
    }

    /// <summary>
    /// Finds a copy in some profile's mods folder with the same file name, size and hash. Profiles
    /// that can't be read are skipped.
    /// </summary>
    string ExistingMod(Asset item, IEnumerable<string> profiles) {
        foreach (string profile in profiles) {
            string candidate = Path.Combine(profile, "mods", Path.GetFileName(item.Path));
            try { if (Matches(candidate, item)) return candidate; } catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
        return null;
    }
    /// <summary>
    /// Lists instance folders from the user's CurseForge directory, or none if it is absent.
    /// </summary>
    string[] CurseProfiles() {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "curseforge", "minecraft", "Instances");
        if (!Directory.Exists(root)) return new string[0];
        // Profiles whose name contains "Priletia" are searched first.
        return Directory.GetDirectories(root).OrderByDescending(delegate(string a) { return a.IndexOf("Priletia", StringComparison.OrdinalIgnoreCase) >= 0; }).ToArray();
    }

    /// <summary>
    /// Puts a verified copy of the asset into the cache under its hash, using inline data, a
    /// matching local mod or a download, in that order. The semaphore bounds how many run at once.
    /// </summary>
    async Task<Asset> Prepare(Asset item, string[] profiles, SemaphoreSlim pool, CancellationToken ct) {
        await pool.WaitAsync(ct).ConfigureAwait(false);
        try {
            // Naming by hash means identical content is stored and checked only once.
            string cached = Path.Combine(Cache, item.Sha256);
            if (Matches(cached, item)) return item;
            string temp = cached + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                if (item.Data != null) File.WriteAllBytes(temp, Convert.FromBase64String(item.Data));
                else {
                    string local = ExistingMod(item, profiles);
                    if (local != null) File.Copy(local, temp);
                    else await Download(item, temp, ModHosts, ct).ConfigureAwait(false);
                }
                // The temp file is hashed again before it enters the cache, whatever its source.
                if (!Matches(temp, item)) throw new IOException("Falha ao verificar " + item.Path + ".");
                // Another task with the same hash may already have filled the cache, so the file
                // is replaced rather than moved. If it fills the cache between the check and the
                // move, its verified copy is kept.
                if (File.Exists(cached)) File.Replace(temp, cached, null); else try { File.Move(temp, cached); } catch (IOException) { if (!Matches(cached, item)) throw; }
            } finally { if (File.Exists(temp)) File.Delete(temp); }
            return item;
        } finally { pool.Release(); }
    }

    /// <summary>
    /// Backs up every target that will be replaced or deleted into a pending-&lt;guid&gt; folder,
    /// copies changed files from the cache, and records the release last, so installed.json changes
    /// only after all files are in place. On failure, added files are removed and backups moved
    /// back. The finally keeps the pending folder only while it holds a backup whose game file is
    /// missing and which is not a deletion.
    /// </summary>
    void Apply(Release release, IList<Asset> changes, IList<Asset> deletes) {
        string transaction = Path.Combine(Root, "pending-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transaction);
        Asset[] all = changes.Concat(deletes).ToArray(); var moved = new List<string>(); var added = new List<string>();
        try {
            foreach (Asset f in all) {
                string target = FullUnder(Game, f.Path);
                // Files in deletes are only moved into the transaction folder; they are not copied
                // back.
                if (File.Exists(target)) {
                    string backup = FullUnder(transaction, f.Path); Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Move(target, backup); moved.Add(f.Path);
                }
                if (changes.Contains(f)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); added.Add(f.Path); File.Copy(Path.Combine(Cache, f.Sha256), target);
                }
            }
            // Writing the manifest inside the try means a failure here also rolls back the file
            // changes.
            AtomicText(InstalledPath, Json().Serialize(release));
        } catch {
            // Added files are removed before backups are restored, because File.Move fails if the
            // target exists.
            foreach (string p in added) { string addedPath = FullUnder(Game, p); if (File.Exists(addedPath)) File.Delete(addedPath); }
            foreach (string p in moved) { string backup = FullUnder(transaction, p); if (File.Exists(backup)) File.Move(backup, FullUnder(Game, p)); }
            throw;
        } finally { if (!moved.Any(delegate(string path) { return File.Exists(FullUnder(transaction, path)) && !File.Exists(FullUnder(Game, path)) && !deletes.Any(delegate(Asset d) { return d.Path == path; }); })) TryRemove(transaction); }
    }
    static void TryRemove(string p) {
        try { if (Directory.Exists(p)) Directory.Delete(p, true); } catch (IOException) {}
    }

    /// <summary>
    /// Validates the release, works out which files differ, fills the cache, then applies
    /// everything at once. The install is recorded only after each change is prepared and applied.
    /// </summary>
    internal async Task Sync(Release release, IProgress<Status> progress, CancellationToken ct, bool useExisting) {
        Validate(release); Directory.CreateDirectory(Game); Directory.CreateDirectory(Cache);
        Release installed = Installed();
        var known = new HashSet<string>(release.Files.Select(delegate(Asset f) { return f.Path; }), StringComparer.OrdinalIgnoreCase);
        // A file counts as changed unless the game copy already has the exact size and hash, so
        // files edited by the user are overwritten.
        Asset[] changes = release.Files.Where(delegate(Asset f) { return !Matches(FullUnder(Game, f.Path), f); }).ToArray();
        // Only files listed in the installed release, missing from the new one and still
        // unmodified are deleted; user-edited leftovers stay.
        Asset[] deletes = installed == null ? new Asset[0] : installed.Files.Where(delegate(Asset f) { return !known.Contains(f.Path) && Matches(FullUnder(Game, f.Path), f); }).ToArray();
        // When useExisting is set and there is work to do, it refuses to run while a Prism process
        // or a javaw window titled with Minecraft is running. Reading a window title can throw for
        // some processes, which counts as not matching.
        if (useExisting && (changes.Length > 0 || deletes.Length > 0) && (Process.GetProcessesByName("prismlauncher").Length > 0 || Process.GetProcessesByName("javaw").Any(delegate(Process p) { try { return p.MainWindowTitle.IndexOf("Minecraft", StringComparison.OrdinalIgnoreCase) >= 0; } catch { return false; } }))) {
            throw new InvalidOperationException("Feche o Minecraft e o Prism antes de aplicar a atualização.");
        }
        // Local profiles are searched for reusable mods only when useExisting is set.
        string[] profiles = useExisting ? CurseProfiles() : new string[0];
        int completed = 0, total = changes.Length;
        progress.Report(new Status(total == 0 ? "Arquivos conferidos" : "Conferindo e baixando os arquivos", 0, total));
        // At most seven Prepare bodies run at once; Interlocked keeps the completed count correct
        // across tasks.
        using (SemaphoreSlim pool = new SemaphoreSlim(7)) {
            await Task.WhenAll(changes.Select(async delegate(Asset item) {
                await Prepare(item, profiles, pool, ct).ConfigureAwait(false);
                int done = Interlocked.Increment(ref completed); progress.Report(new Status(done + " de " + total + " arquivos prontos", done, total));
            })).ConfigureAwait(false);
        }
        // Checked before Apply, so a cancel after the last download leaves the game folder
        // untouched.
        ct.ThrowIfCancellationRequested();
        Apply(release, changes, deletes);
        progress.Report(new Status("Modpack " + release.Version + " pronto", total, total));
    }

    /// <summary>
    /// Returns the path of targetExe under runtime/name, reusing an existing install that contains
    /// it. Otherwise the zip is extracted to a temp folder, which is moved into place only after
    /// exactly one targetExe is found.
    /// </summary>
    async Task<string> InstallRuntime(Asset item, string name, string targetExe, string[] hosts, CancellationToken ct) {
        string root = Path.Combine(Root, "runtime", name);
        // An existing folder without the executable is not reused, and the install below later
        // fails at the existence check.
        if (Directory.Exists(root)) { string found = Directory.EnumerateFiles(root, targetExe, SearchOption.AllDirectories).FirstOrDefault(); if (found != null) return found; }
        Directory.CreateDirectory(Path.Combine(Root, "runtime")); string temp = root + "-" + Guid.NewGuid().ToString("N"), zip = temp + ".zip";
        try {
            await Download(item, zip, hosts, ct).ConfigureAwait(false);
            Directory.CreateDirectory(temp);
            using (ZipArchive z = ZipFile.OpenRead(zip)) {
                long total = 0;
                // Uncompressed sizes are summed as entries are read, and extraction stops once the
                // total passes 600 MiB. Entries with an empty name are folders and are skipped,
                // and each path must resolve inside temp.
                foreach (ZipArchiveEntry e in z.Entries) { ct.ThrowIfCancellationRequested(); total += e.Length; if (total > 600L << 20) throw new InvalidDataException("O runtime excede o tamanho previsto."); if (e.Name.Length == 0) continue; string destination = FullUnder(temp, e.FullName); Directory.CreateDirectory(Path.GetDirectoryName(destination)); e.ExtractToFile(destination, false); }
            }
            // Single throws if the archive has zero or several matching executables. The relative
            // part is kept so the returned path points into root after the move.
            string extracted = Directory.EnumerateFiles(temp, targetExe, SearchOption.AllDirectories).Single(); string relative = extracted.Substring(temp.Length + 1);
            // After Directory.Move the temp folder is gone, so the finally's TryRemove finds
            // nothing; on failure it removes the partial extraction.
            if (Directory.Exists(root)) throw new IOException("A instalação anterior do runtime está incompleta.");
            Directory.Move(temp, root); return Path.Combine(root, relative);
        } finally { if (File.Exists(zip)) File.Delete(zip); TryRemove(temp); }
    }
    /// <summary>
    /// Installs both runtimes, then writes instance.cfg and mmc-pack.json so the instance uses the
    /// bundled Java and the release's Minecraft and Forge versions. The launcher path it returns is
    /// the one Play expects.
    /// </summary>
    internal async Task<string> PrepareRuntime(Release r, IProgress<Status> progress, CancellationToken ct) {
        progress.Report(new Status("Preparando o iniciador do jogo", 0, 0));
        string prism = await InstallRuntime(runtime.Prism, "prism", "prismlauncher.exe", PrismHosts, ct).ConfigureAwait(false);
        string java = await InstallRuntime(runtime.Java, "java17", "javaw.exe", JavaHosts, ct).ConfigureAwait(false);
        Directory.CreateDirectory(Game); string path = Path.Combine(Instance, "instance.cfg");
        // Existing settings are kept; a new file starts with just the [General] header.
        List<string> lines = File.Exists(path) ? File.ReadAllLines(path, Utf8).ToList() : new List<string> { "[General]" };
        Dictionary<string, string> desired = new Dictionary<string, string> { { "InstanceType", "OneSix" }, { "name", "Cyrobex - Priletia Remix" }, { "OverrideJavaLocation", "true" }, { "JavaPath", java.Replace('\\', '/') }, { "OverrideMemory", "true" }, { "MinMemAlloc", "1024" }, { "MaxMemAlloc", "6144" }, { "CloseAfterLaunch", "false" } };
        // Drops any existing line whose key is one to be set, so each key appears once, with its
        // value appended at the end.
        lines.RemoveAll(delegate(string l) { int i = l.IndexOf('='); return i > 0 && desired.ContainsKey(l.Substring(0, i)); });
        lines.AddRange(desired.Select(delegate(KeyValuePair<string, string> k) { return k.Key + "=" + k.Value; })); AtomicText(path, string.Join("\n", lines) + "\n");
        // The component versions come from the release, which Validate limits to Minecraft 1.20.1
        // and Forge 47.4.x.
        AtomicText(Path.Combine(Instance, "mmc-pack.json"), Json().Serialize(new { formatVersion = 1, components = new object[] { new { uid = "net.minecraft", version = r.Minecraft, important = true }, new { uid = "net.minecraftforge", version = r.Forge } } }));
        return prism;
    }
    /// <summary>
    /// Starts the launcher on its own data folder, launching the instance folder named Cyrobex and
    /// joining the release's server.
    /// </summary>
    internal void Play(string prismPath, Release release) {
        string args = "-d \"" + PrismData + "\" --launch Cyrobex --server \"" + release.Address + "\"";
        Process.Start(new ProcessStartInfo(prismPath, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(prismPath) });
    }
    /// <summary>
    /// Reports whether a TCP connection to the server opens within 2.7 seconds; refusals, DNS
    /// errors and a bad port all give false.
    /// </summary>
    internal async Task<bool> ServerReachable(Release r) {
        string[] parts = r.Address.Split(':');
        using (TcpClient c = new TcpClient()) {
            try {
                // Validate allows no colon in the host part, so the split yields the host and
                // port.
                Task t = c.ConnectAsync(parts[0], int.Parse(parts[1]));
                // On timeout it returns at once, and disposing the client abandons the pending
                // connect.
                if (await Task.WhenAny(t, Task.Delay(2700)).ConfigureAwait(false) != t) return false;
                await t.ConfigureAwait(false);
                return true;
            } catch { return false; }
        }
    }
}
}
