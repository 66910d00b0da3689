// Stand-in for Prism Launcher (prismlauncher.exe in the Prism archive), not the real program.
// It appends the command line it gets to prism-stub.log under the data folder (-d DATA), then
// checks that the instance named by --launch has its instance.cfg and that the JavaPath there
// exists. It exits 1 where not, and 2 when the command line lacks -d or --launch.
using System;
using System.IO;
using System.Linq;

static class PrismStandIn {
    static int Main(string[] args) {
        int d = Array.IndexOf(args, "-d"), launch = Array.IndexOf(args, "--launch");
        if (d < 0 || launch < 0 || d + 1 >= args.Length || launch + 1 >= args.Length) return 2;
        string data = args[d + 1];
        Directory.CreateDirectory(data);
        File.AppendAllText(Path.Combine(data, "prism-stub.log"), string.Join(" ", args) + "\n");
        string cfg = Path.Combine(data, "instances", args[launch + 1], "instance.cfg");
        if (!File.Exists(cfg)) { Console.Error.WriteLine("instance.cfg missing: " + cfg); return 1; }
        string java = File.ReadAllLines(cfg).Where(l => l.StartsWith("JavaPath=")).Select(l => l.Substring(9)).LastOrDefault();
        if (java == null || !File.Exists(java)) { Console.Error.WriteLine("JavaPath missing: " + java); return 1; }
        return 0;
    }
}
