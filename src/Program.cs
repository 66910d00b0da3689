/*
 * Entry point with two paths. Given exactly three arguments and a --test, --test-runtime or
 * --preview flag, it builds a Launcher on the folder in the second argument, skipping the
 * single-instance check. Results or exception text go to the file named by the third argument.
 * Otherwise it requires 64-bit Windows, takes a named mutex so only one instance runs, and opens
 * the main window over a folder under local application data.
 */
using System; using System.IO; using System.Threading; using System.Windows.Forms;
namespace Cyrobex {
 static class Program {
  [STAThread]
  internal static int Main(string[] args) {
   try {
    if(args.Length==3 && (args[0]=="--test" || args[0]=="--test-runtime" || args[0]=="--preview")) {
     var l=new Launcher(Path.GetFullPath(args[1]));
     var r=l.Latest().GetAwaiter().GetResult();
     if(args[0]=="--preview") {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainWindow(l));
      return 0;
     }
     if(args[0]=="--test-runtime") File.WriteAllText(args[2],l.PrepareRuntime(r.Item1,new NoProgress(),CancellationToken.None).GetAwaiter().GetResult());
     else {
      // Sync runs twice, so the second pass works against files the first pass already placed.
      l.Sync(r.Item1,new NoProgress(),CancellationToken.None,true).GetAwaiter().GetResult();
      l.Sync(r.Item1,new NoProgress(),CancellationToken.None,true).GetAwaiter().GetResult();
      // Writes the version, the file count and the flag from Latest, joined by " | ".
      File.WriteAllText(args[2],r.Item1.Version+" | "+r.Item1.Files.Length+" arquivos | Feed="+r.Item2);
     }
     return 0;
    }
    if(!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("O launcher precisa de Windows de 64 bits.");
    using(var m=new Mutex(false,@"Local\PeldeVan-v1")) {
     // WaitOne(0) returns at once. false means another process already holds the mutex, so this
     // instance just shows a message and exits.
     if(!m.WaitOne(0)) { MessageBox.Show("O PeldeVan já está aberto."); return 0; }
     Application.EnableVisualStyles();
     Application.SetCompatibleTextRenderingDefault(false);
     string d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PeldeVan");
     Application.Run(new MainWindow(new Launcher(d)));
    }
    return 0;
   } catch(Exception e) {
    // Only the --test modes write the full exception to the output file. --preview failures fall
    // through to the message box.
    if(args.Length==3 && args[0].StartsWith("--test")) { File.WriteAllText(args[2],e.ToString()); return 1; }
    MessageBox.Show(e.Message,"PeldeVan");
    return 1;
   }
  }
 }
}
