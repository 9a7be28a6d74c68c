using System;
using System.Windows.Forms;

namespace Garlavex {
static class Program {
  [STAThread]
  static void Main(string[] args) {
    string mode = args.Length > 0 ? args[0] : null;
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    if(mode == PortableUpdate.ApplyMode) {PortableUpdate.Apply(args); return;}
    // The relaunched release signals the helper, then goes on as the running program. Refused
    // arguments end it.
    if(mode == PortableUpdate.FinishMode && !PortableUpdate.Finish(args)) return;
    bool interactive = mode != WindowsStartup.StartupMode;
    SingleInstance instance = null;
    // Mono's WindowsIdentity has no user SID, so there the program starts without the guard.
    try {instance = new SingleInstance();} catch(NotImplementedException) {}
    using(instance) {
      string message;
      if(instance != null && !instance.Start(typeof(Program).Assembly.GetName().Version, interactive, out message)) {
        if(message != null) MessageBox.Show(message, "BuyaNet", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      Application.Run(new SupportForm(instance, interactive));
    }
  }
}
}
