/*
 * A tray-resident window where the user picks an account and then sets or removes that account's
 * maintenance password, asks for a maintenance session, and checks for a portable update. The
 * credential list `grants` is loaded once and kept in memory; each change edits it and then saves
 * the whole list. A started session is tracked by `indicator` and the end button, and `EndSession`
 * resets both. An update check downloads and verifies a package, hands it to
 * `PortableUpdate.Start`, and then exits so the helper can replace the executable.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garlavex {
/// <summary>
/// The main window. Its close box hides it to the tray; only the tray's Çıkış ends the program.
/// </summary>
sealed class SupportForm : Form {
  /// <summary>
  /// The icon stays in the tray while the window is hidden, and `Exit` clears it before the message
  /// loop ends.
  /// </summary>
  readonly NotifyIcon tray = new NotifyIcon {Text = "BuyaNet"};
  readonly TextBox account = new TextBox {Width = 300};
  readonly Button endSession = new Button {Text = "Bakım oturumunu sonlandır", AutoSize = true, Enabled = false};
  readonly List<MaintenanceCredential> grants = MaintenanceCredential.Load();
  SessionIndicator indicator;
  /// <summary>
  /// `hidden` is a one-shot flag that `SetVisibleCore` consumes, and `exiting` lets `FormClosing`
  /// pass instead of turning the close into a hide.
  /// </summary>
  bool hidden, exiting;
  internal SupportForm(SingleInstance instance, bool interactive) {
    hidden = !interactive;
    Text = "BuyaNet"; StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(440, 300);
    // `ExtractAssociatedIcon` may give null, so the stock application icon serves as the fallback.
    Icon = tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
    tray.ContextMenuStrip = new ContextMenuStrip();
    tray.ContextMenuStrip.Items.Add("Aç", null, delegate {ShowWindow();});
    tray.ContextMenuStrip.Items.Add("Çıkış", null, delegate {Exit();});
    tray.Visible = true;
    // Click comes only from the user, so putting the box back after a failure writes nothing.
    var startup = new CheckBox {Text = "Windows ile başlat", AutoSize = true, Checked = WindowsStartup.IsConfiguredFor(Application.ExecutablePath)};
    // The checkbox has already toggled by the time `Click` fires, so `Checked` holds the state
    // being asked for. After an access error it is flipped back to match the unchanged setting.
    startup.Click += delegate {
      try {WindowsStartup.Set(startup.Checked, Application.ExecutablePath);}
      catch(Exception error) {if(!WindowsStartup.AccessError(error)) throw; Tell(error.Message, MessageBoxIcon.Warning); startup.Checked = !startup.Checked;}
    };
    endSession.Click += delegate {EndSession();};
    var layout = new FlowLayoutPanel {Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(15)};
    layout.Controls.AddRange(new Control[]{startup, new Label {Text = "Hesap", AutoSize = true}, account, Command("Bakım parolası belirle…", SetPassword),
      Command("Bakım izinleri…", ShowGrants), Command("Bakım isteği gönder…", RequestSession), endSession, Command("Güncellemeleri denetle", CheckForUpdate)});
    Controls.Add(layout);
    FormClosing += (sender, e) => {
      // Only a close by the user is turned into a hide. `Application.Exit`, a Windows shutdown or
      // an `exiting` close go through.
      if(exiting || e.CloseReason != CloseReason.UserClosing) return;
      e.Cancel = true; Hide();
      new TrayNotice("BuyaNet sistem tepsisinde çalışmaya devam ediyor.", Screen.PrimaryScreen.WorkingArea).Show();
    };
    if(instance != null) {
      var poll = new Timer {Interval = 250, Enabled = true};
      // The single-instance guard is polled every 250 ms. If an exit request and a show request
      // are both pending, the exit request wins.
      poll.Tick += delegate {if(instance.HasExitRequest()) Exit(); else if(instance.HasShowRequest()) ShowWindow();};
      Disposed += delegate {poll.Dispose();};
    }
    Disposed += delegate {tray.Dispose();};
  }
  protected override void SetVisibleCore(bool value) {
    // A non-interactive start keeps the window hidden the first time it would be shown.
    if(hidden) {hidden = false; value = false;}
    base.SetVisibleCore(value);
  }
  static Button Command(string text, Action click) {var button = new Button {Text = text, AutoSize = true}; button.Click += delegate {click();}; return button;}
  void Tell(string text, MessageBoxIcon icon) {MessageBox.Show(this, text, "BuyaNet", MessageBoxButtons.OK, icon);}
  /// <summary>
  /// The window is restored from minimized before `Activate`, or activation would leave it as a
  /// taskbar button.
  /// </summary>
  void ShowWindow() {Show(); if(WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate();}
  /// <summary>
  /// `exiting` must be set before `Application.Exit`, because that call raises `FormClosing`.
  /// </summary>
  void Exit() {exiting = true; tray.Visible = false; Application.Exit();}
  /// <summary>
  /// Gives the trimmed account name, or warns and returns null. Every caller stops on null.
  /// </summary>
  string Account() {
    string name = account.Text.Trim();
    if(name.Length > 0) return name;
    Tell("Önce bir hesap girin.", MessageBoxIcon.Warning); return null;
  }
  void SetPassword() {
    string name = Account(); if(name == null) return;
    // The lookup matches the account string exactly, and the first matching grant is used.
    MaintenanceCredential grant = grants.Find(g => g.Account == name);
    using(var dialog = new MaintenancePasswordDialog("Bakım parolası belirle", name, true, true, grant != null && grant.Preapproved)) {
      if(dialog.ShowDialog(this) != DialogResult.OK) return;
      // `Remove` does nothing when `grant` is null, so this path keeps at most one grant per
      // account.
      grants.Remove(grant);
      grants.Add(MaintenanceCredential.Create(name, dialog.Password, dialog.Preapproved));
    }
    MaintenanceCredential.Save(grants);
  }
  void ShowGrants() {
    // The dialog gets a copy of the list. Only an OK removes the selected grant and saves.
    using(var dialog = new MaintenanceGrantsDialog(grants.ToArray(), true))
      if(dialog.ShowDialog(this) == DialogResult.OK) {grants.Remove(dialog.Selected); MaintenanceCredential.Save(grants);}
  }
  /// <summary>
  /// An account asks for a maintenance session on this device. A pre-approved grant opens it
  /// directly; otherwise the device owner decides.
  /// </summary>
  void RequestSession() {
    string name = Account(); if(name == null) return;
    MaintenanceCredential grant = grants.Find(g => g.Account == name);
    using(var dialog = new MaintenancePasswordDialog("Bakım isteği gönder", name, false)) {
      if(dialog.ShowDialog(this) != DialogResult.OK) return;
      // An unknown account and a wrong password give the same message.
      if(grant == null || !grant.Matches(dialog.Password)) {Tell("Bu hesap için bakım parolası doğrulanamadı.", MessageBoxIcon.Warning); return;}
    }
    // A pre-approved grant skips the owner's Yes/No question.
    if(grant.Preapproved || MessageBox.Show(this, name + " bu cihazda bakım oturumu açmak istiyor. İzin veriyor musunuz?", "BuyaNet", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
      // Any earlier indicator is closed first, so only one session indicator is open at a time.
      EndSession();
      indicator = new SessionIndicator(Icon, Screen.PrimaryScreen.WorkingArea);
      indicator.Show(); endSession.Enabled = true;
    }
  }
  /// <summary>
  /// This can be called with no session open; it then only disables the button.
  /// </summary>
  void EndSession() {if(indicator != null) indicator.Close(); indicator = null; endSession.Enabled = false;}
  void CheckForUpdate() {
    string address = ConfigurationManager.AppSettings["UpdateManifest"];
    if(string.IsNullOrEmpty(address)) {Tell("Güncelleme adresi ayarlanmamış (UpdateManifest).", MessageBoxIcon.Information); return;}
    string file = null;
    try {
      UpdateManifest manifest;
      file = Download(new Uri(address), out manifest);
      if(file == null) {Tell("BuyaNet güncel.", MessageBoxIcon.Information); return;}
      PortableUpdate.Start(file, manifest.Sha256, Handle);
    } catch(Exception error) {
      // Only a bad address (`new Uri` throws `UriFormatException`, a `FormatException`), a bad
      // argument or an error `PortableUpdate` accepts is shown to the user. Anything else is
      // rethrown.
      if(!(error is ArgumentException || error is FormatException || PortableUpdate.IsUpdateError(error))) throw;
      Tell("Güncelleme yapılamadı. " + error.Message, MessageBoxIcon.Warning); return;
    } finally {if(file != null) File.Delete(file);}
    // The helper waits for this process to end before it puts the new EXE in place.
    Exit();
  }
  /// <summary>
  /// Returns the verified package in a temporary file, or null when the manifest offers nothing
  /// newer than this build.
  /// </summary>
  internal static string Download(Uri address, out UpdateManifest manifest) {
    using(var client = new WebClient()) {
      manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(client.DownloadString(address));
      // A manifest that is not newer than this assembly's version ends the check with no download.
      if(!manifest.IsNewerThan(typeof(SupportForm).Assembly.GetName().Version)) return null;
      string file = Path.GetTempFileName();
      // The temp file is deleted on any failure, so the caller owns a file only when one is
      // returned.
      try {
        // `FileName` is resolved against the manifest address. A bare name points into the
        // manifest's folder, and an absolute URI replaces the address.
        client.DownloadFile(new Uri(address, manifest.FileName), file);
        // The size is checked first, so a short or long download fails before it is hashed.
        if(new FileInfo(file).Length != manifest.Size || !PortableUpdate.HashMatches(file, manifest.Sha256)) throw new InvalidDataException("İndirilen dosya güncelleme bilgisiyle uyuşmuyor.");
        return file;
      } catch {File.Delete(file); throw;}
    }
  }
  /// <summary>
  /// Marks the file as downloaded from the Internet (zone 3) in its Zone.Identifier stream.
  /// </summary>
  internal static void MarkInternetDownload(string path) {
    // `\\?\` paths get no normalization, so the path is made absolute before the prefix is added.
    string full = Path.GetFullPath(path);
    // .NET Framework refuses a second ':' in a plain Windows path, but not behind \\?\.
    if(Environment.OSVersion.Platform == PlatformID.Win32NT) full = @"\\?\" + full;
    // The text goes into the file's `Zone.Identifier` alternate data stream and leaves the file's
    // content untouched.
    File.WriteAllText(full + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
  }
}
}
