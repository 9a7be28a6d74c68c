/*
 * Supplies the maintenance-password and grant-list dialogs, an update manifest check, two overlay
 * windows, per-user single-instance coordination and a portable self-update. Single-instance state
 * is a mutex plus show and exit events, all named after the user's SID and the release version. An
 * update runs in three processes. The running app copies a verified package beside itself as a
 * helper and starts it with ApplyMode. The helper swaps the EXE, starts the new file with
 * FinishMode and waits for a named ready event. The new release sets that event and then deletes
 * the helper.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Garlavex {
sealed class MaintenancePasswordDialog : Form {
  readonly TextBox password = new TextBox {UseSystemPasswordChar = true, MaxLength = 128, Dock = DockStyle.Fill};
  readonly CheckBox preapproved = new CheckBox {Dock = DockStyle.Fill};
  internal string Password {get{return password.Text;}}
  /// <summary>
  /// Reports true only when the box was enabled by canPreapprove and is ticked, so a hidden box can
  /// never grant preapproval.
  /// </summary>
  internal bool Preapproved {get{return preapproved.Enabled && preapproved.Checked;}}
  internal MaintenancePasswordDialog(string caption, string account, bool setting, bool canPreapprove = false, bool isPreapproved = false) {
    // The extra 55 pixels of height when canPreapprove is set match the preapproval row below,
    // which is 0 pixels high otherwise.
    Text = caption; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; ShowInTaskbar = false; MinimizeBox = MaximizeBox = false; ClientSize = new System.Drawing.Size(490, canPreapprove ? 255 : 200);
    var layout = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(15)};
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, canPreapprove ? 55 : 0));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    layout.Controls.Add(new Label {AutoSize = true, Text = account, AutoEllipsis = true}, 0, 0);
    layout.Controls.Add(password, 0, 1);
    layout.Controls.Add(new Label {Dock = DockStyle.Fill, Text = setting
      ? "Bu hesap için bakım parolası belirliyorsunuz. İzni Bakım izinleri listesinden kaldırabilirsiniz."
      : "Bakım parolası yetkili hesabınız için doğrulanır. Cihaz sahibi önceden izin verdiyse oturum doğrudan açılır."}, 0, 2);
    preapproved.Text = "Bu hesaba, bakım parolasıyla tekrar onay beklemeden ekranı görme ve kontrol etme izni ver.";
    preapproved.Visible = preapproved.Enabled = canPreapprove;
    preapproved.Checked = canPreapprove && isPreapproved;
    layout.Controls.Add(preapproved, 0, 3);
    Label feedback = new Label {AutoSize = true, ForeColor = System.Drawing.Color.DarkRed};
    layout.Controls.Add(feedback, 0, 4);
    FlowLayoutPanel actions = new FlowLayoutPanel {Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft};
    // The OK button deliberately has no DialogResult, so both a click and Enter (AcceptButton) go
    // through the validation handler before the dialog can close.
    Button cancel = new Button {Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel}, ok = new Button {Text = setting ? "Kaydet" : "İstek gönder", AutoSize = true};
    ok.Click += delegate {
      // MaxLength counts UTF-16 chars but the limit is 128 UTF-8 bytes, so 50 two-byte letters
      // (100 bytes) pass while 70 (140 bytes) are refused.
      int length = System.Text.Encoding.UTF8.GetByteCount(Password);
      // Setting mode needs at least 6 text elements, so a base letter plus a combining mark counts
      // once; verify mode only rejects an empty entry. The byte-limit message takes priority, and
      // on any failure the dialog stays open.
      if (length > 128 || (setting ? new System.Globalization.StringInfo(Password).LengthInTextElements < 6 : length == 0)) {feedback.Text = length > 128 ? "Parola en fazla 128 UTF-8 bayt olabilir." : setting ? "En az 6 karakter girin. Karakter türü serbesttir." : "Geçerli bakım parolasını girin."; return;}
      DialogResult = DialogResult.OK;
    };
    actions.Controls.AddRange(new Control[]{cancel, ok});
    layout.Controls.Add(actions, 0, 5);
    Controls.Add(layout);
    CancelButton = cancel;
    AcceptButton = ok;
    ActiveControl = password;
  }
}

sealed class MaintenanceGrantsDialog : Form {
  readonly ListBox list = new ListBox {Dock = DockStyle.Fill};
  /// <summary>
  /// Null until a row is picked; the caller reads it after an OK result to learn which grant to
  /// revoke.
  /// </summary>
  internal MaintenanceCredential Selected {get{return list.SelectedItem as MaintenanceCredential;}}
  internal MaintenanceGrantsDialog(MaintenanceCredential[] rows, bool canRevoke) {
    Text = "Bakım parolası izinleri"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; ShowInTaskbar = false; ClientSize = new System.Drawing.Size(400, 200);
    list.Items.AddRange(rows);
    var footer = new FlowLayoutPanel {Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft};
    var close = new Button {Text = "Kapat", DialogResult = DialogResult.Cancel, AutoSize = true};
    footer.Controls.Add(close);
    // Revoke appears only when revoking is allowed and there is something to revoke. It starts
    // disabled and becomes enabled once a row is selected, and it closes the dialog with OK.
    if(canRevoke && rows.Length > 0) {
      var revoke = new Button {Text = "İzni kaldır", Enabled = false, DialogResult = DialogResult.OK, AutoSize = true};
      list.SelectedIndexChanged += delegate {revoke.Enabled = Selected != null;};
      footer.Controls.Add(revoke);
    }
    Controls.Add(list);
    if(rows.Length == 0) {
      // An empty ListBox reserves only its single-line minimum height. Keep the
      // explanation visible instead of showing an apparently blank list.
      list.Visible = false;
      Controls.Add(new Label {Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "Kayıtlı bakım izni yok."});
    }
    // Added last so that, with WinForms docking laid out in reverse collection order, the bottom
    // footer is placed before the fill-docked list takes the rest of the space.
    Controls.Add(footer);
    CancelButton = close;
  }
}

sealed class UpdateManifest {
  public string Version {get;set;}
  public string Sha256 {get;set;}
  public long Size {get;set;}
  internal string FileName {get{return "BuyaNet " + Version + ".exe";}}
  internal bool IsNewerThan(System.Version installed) {
    System.Version candidate; if(!System.Version.TryParse(Version, out candidate) || candidate.Revision != -1 || candidate.Build < 0 || Version != candidate.ToString(3)) return false;
    // The installed revision is dropped before comparing. Size must be between 1 byte and
    // 52,428,800 bytes, and the hash must be exactly 64 hex digits; \z, unlike $, also rejects a
    // trailing newline.
    return candidate > new System.Version(installed.Major, installed.Minor, installed.Build) && Size > 0 && Size <= 50L * 1024 * 1024 && Sha256 != null && System.Text.RegularExpressions.Regex.IsMatch(Sha256, @"\A[0-9a-fA-F]{64}\z");
  }
}

sealed class RememberedLogin {
  public string Username {get;set;}
  public string Key {get;set;}
  public long Expires {get;set;}
  public bool Automatic {get;set;}
}
// Passive bottom-corner status for unattended connections. It accepts no input
// and never takes focus.
sealed class SessionIndicator : Form {
  const int IconSize = 24;
  const int Layered = 0x00080000;
  const int TransparentForInput = 0x00000020;
  internal const int NoActivate = 0x08000000;
  internal const int ToolWindow = 0x00000080;
  readonly System.Drawing.Icon sessionIcon;
  internal SessionIndicator(System.Drawing.Icon icon, System.Drawing.Rectangle workArea) {
    sessionIcon = icon;
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.Manual;
    AutoScaleMode = AutoScaleMode.None;
    ClientSize = new System.Drawing.Size(IconSize, IconSize);
    // This near-black colour doubles as the TransparencyKey, so everything except the drawn icon
    // is see-through.
    BackColor = System.Drawing.Color.FromArgb(1, 0, 1);
    TransparencyKey = BackColor;
    AlignToCorner(workArea);
    // Align again once shown, when the form has its real bounds.
    Shown += delegate {AlignToCorner(workArea);};
  }
  protected override bool ShowWithoutActivation {get{return true;}}
  protected override CreateParams CreateParams {
    get {CreateParams parameters = base.CreateParams;
      // The window is layered and transparent to input, so clicks pass through it. It never
      // activates, and as a tool window it stays out of Alt+Tab.
      parameters.ExStyle |= Layered | TransparentForInput | NoActivate | ToolWindow;
      return parameters;}
  }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    e.Graphics.DrawIcon(sessionIcon, new System.Drawing.Rectangle(ClientSize.Width - IconSize, ClientSize.Height - IconSize, IconSize, IconSize));
  }
  void AlignToCorner(System.Drawing.Rectangle area) {
    // This places the form at the work area's bottom-right, e.g. Right 1920 and Width 24 give X
    // 1896. Math.Max keeps the top-left inside the area if the form is larger than it.
    Location = new System.Drawing.Point(Math.Max(area.Left, area.Right - Width), Math.Max(area.Top, area.Bottom - Height));
  }
}
// Brief non-modal tray guidance. It stays above other apps and is shown
// without taking activation.
sealed class TrayNotice : Form {
  internal TrayNotice(string message, System.Drawing.Rectangle workArea) {
    Text = "BuyaNet";
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    TopMost = true;
    StartPosition = FormStartPosition.Manual;
    AutoScaleMode = AutoScaleMode.Dpi;
    BackColor = System.Drawing.Color.FromArgb(241, 245, 249);
    ClientSize = new System.Drawing.Size(360, 62);
    // This leaves a 12-pixel margin from the work area's bottom-right corner.
    Location = new System.Drawing.Point(workArea.Right - Width - 12, workArea.Bottom - Height - 12);
    Controls.Add(new Label {Dock = DockStyle.Fill, Text = message, Padding = new Padding(12, 6, 12, 6), TextAlign = System.Drawing.ContentAlignment.MiddleLeft});
    // The notice closes itself about one second after it is shown, and the timer is disposed with
    // the form.
    var timeout = new System.Windows.Forms.Timer {Interval = 1000};
    timeout.Tick += delegate {Close();};
    Shown += delegate {timeout.Start();};
    FormClosed += delegate {timeout.Dispose();};
  }
  protected override bool ShowWithoutActivation {get {return true;}}
  protected override CreateParams CreateParams {
    // This reuses the no-activate and tool-window styles but not input transparency, so unlike the
    // indicator this window still receives the mouse.
    get {var parameters = base.CreateParams; parameters.ExStyle |= SessionIndicator.NoActivate | SessionIndicator.ToolWindow; return parameters;}
  }
}
sealed class SingleInstance : IDisposable {
  /// <summary>
  /// Instances below this version are never asked to exit. Start waits for them, then gives up.
  /// </summary>
  static readonly Version FirstSupported = new Version(0,4,10,0);
  readonly string scope; readonly System.Threading.Mutex mutex; System.Threading.EventWaitHandle exitSignal, showSignal; bool ownsMutex;
  [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);
  internal SingleInstance() {
    // The Local namespace plus the user SID scopes the mutex and the events to this user in this
    // logon session.
    using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent()) scope = @"Local\Buyanet.UzaktanDestek." + identity.User.Value;
    mutex = new System.Threading.Mutex(false, scope);
  }
  /// <summary>
  /// Returns true only when this process owns the mutex and no instance below FirstSupported
  /// remains. A false result with a null message means a silent exit; otherwise the message is
  /// meant for the user.
  /// </summary>
  internal bool Start(Version version, bool interactive, out string message) {
    message = null;
    if(!Acquire(500)) {
      // A second launch that is not interactive quits quietly. An interactive one first tries to
      // bring the same-version window forward.
      if(!interactive || RequestShow(version)) return false;
      // Empty shell extractions, startup entries and user double-clicks can all
      // race. A same-version process never exits here; all other races focus the
      // live window instead of dismissing the customer with an empty message.
      RequestOlderInstanceExit(version);
      // A further 4.5 s lets an asked-to-exit instance release the mutex. Failing that, any
      // matching instance is signalled to show before the fallback message is given.
      if(!Acquire(4500)) {
        if(RequestShow(version) || FindInstance((other, pid) => SignalWindow(other, pid))) return false;
        message = "BuyaNet zaten açık. Pencereyi sistem tepsisindeki simgeden açabilirsiniz."; return false;
      }
    }
    var wait = System.Diagnostics.Stopwatch.StartNew();
    // This polls every 150 ms for up to 2.5 s. On a false return the mutex stays owned until
    // Dispose.
    while(HasLegacyInstance()) {
      // An older instance that is still running keeps this release from
      // starting. Say it plainly instead of exiting without a reason.
      if(wait.ElapsedMilliseconds >= 2500) {if(interactive) message = "Önceki BuyaNet sürümü açık. Sistem tepsisinden Çıkış’ı seçip yeni sürümü tekrar açın."; return false;}
      System.Threading.Thread.Sleep(150);
    }
    // The events are named per version, so exit and show requests reach exactly one release.
    // AutoReset means a single WaitOne(0) consumes each request.
    exitSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ExitSignalName(version));
    showSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowSignalName(version));
    return true;
  }
  /// <summary>
  /// A non-blocking poll that stays false until Start has created the events.
  /// </summary>
  internal bool HasExitRequest() {return exitSignal != null && exitSignal.WaitOne(0);}
  internal bool HasShowRequest() {return showSignal != null && showSignal.WaitOne(0);}
  string ShowSignalName(Version version) {return scope + ".Show." + version.ToString(4);}
  /// <summary>
  /// Same-version processes are signalled with their pid so they may take the foreground. If none
  /// can be enumerated, the event is opened by name alone.
  /// </summary>
  bool RequestShow(Version version) {return FindInstance((other, pid) => other == version && SignalWindow(other, pid)) || SignalWindow(version, 0);}
  bool SignalWindow(Version version, int processId) {
    try {
      // AllowSetForegroundWindow lets the signalled process bring its own window to the front. A
      // missing or inaccessible event simply yields false.
      using(var signal = System.Threading.EventWaitHandle.OpenExisting(ShowSignalName(version))) { if(processId != 0) AllowSetForegroundWindow(processId); return signal.Set();}
    }
    catch(System.Threading.WaitHandleCannotBeOpenedException) {return false;}
    catch(UnauthorizedAccessException) {return false;}
  }
  bool Acquire(int timeout) {
    try {ownsMutex = mutex.WaitOne(timeout);}
    catch(System.Threading.AbandonedMutexException) {ownsMutex = true;}
    return ownsMutex;
  }
  string ExitSignalName(Version version) {return scope + ".Exit." + version.ToString(4);}
  void RequestOlderInstanceExit(Version version) {
    FindInstance((other, pid) => {
      if(other < FirstSupported || other >= version) return false;
      try {
        using(var signal = System.Threading.EventWaitHandle.OpenExisting(ExitSignalName(other))) signal.Set();
        // Returning true stops the search, so only the first instance whose exit event opens gets
        // signalled.
        return true;
      } catch(System.Threading.WaitHandleCannotBeOpenedException) {return false;}
    });
  }
  static bool HasLegacyInstance() {return FindInstance((version, pid)=> version < FirstSupported);}
  // Identify running instances by process and product name in the current
  // Windows account session.
  static bool FindInstance(Func<Version, int, bool> match) {
    int selfId, session;
    using(var self = System.Diagnostics.Process.GetCurrentProcess()) {
      selfId = self.Id;
      session = self.SessionId;
    }
    bool found = false;
    // Every Process object is disposed. Once a match is found, the rest are skipped but still
    // disposed.
    foreach(var process in System.Diagnostics.Process.GetProcesses()) using(process) {
      try {
        if(found || process.Id == selfId) continue;
        string name = process.ProcessName;
        // The cheap name-prefix test runs before MainModule, which is slower and often denied.
        if(!name.StartsWith("BuyaDesk", StringComparison.OrdinalIgnoreCase)
          && !name.StartsWith("BuyaDestek", StringComparison.OrdinalIgnoreCase)
          && !name.StartsWith("BuyaNet", StringComparison.OrdinalIgnoreCase)
          && !name.StartsWith("Garlavex Uzaktan Destek", StringComparison.OrdinalIgnoreCase)) continue;
        if(process.SessionId != session) continue;
        var info = process.MainModule.FileVersionInfo;
        if(info.ProductName != "BuyaNet" && info.ProductName != "BuyaDesk"
          && info.ProductName != "BuyaDestek" && info.ProductName != "Buyanet Uzaktan Destek"
          && info.ProductName != "Garlavex Uzaktan Destek") continue;
        // Versions come from the file version resource, in four parts.
        var version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        if(match(version, process.Id)) {
          found = true;
        }
      }
      // Other users, elevated windows and already-exited race candidates must
      // not break the current user's single-instance check. All other failures
      // still surface because corrupting instance detection would be worse.
      catch (Exception error) {
        if(!(error is System.ComponentModel.Win32Exception || error is System.IO.IOException || error is InvalidOperationException || error is UnauthorizedAccessException || error is System.Security.SecurityException)) throw;
      }
    }
    return found;
  }
  public void Dispose() {
    if(showSignal != null) showSignal.Dispose();
    if(exitSignal != null) exitSignal.Dispose();
    // ReleaseMutex must run on the thread that acquired the mutex, which is the thread that called
    // Start.
    if(ownsMutex) mutex.ReleaseMutex();
    mutex.Dispose();
  }
}
static class PortableUpdate {
  internal const string ApplyMode = "--apply-update", FinishMode = "--finish-update";
  internal static void Start(string verifiedPackage, string hash, IntPtr owner) {
    string current = Application.ExecutablePath;
    string id = Guid.NewGuid().ToString("N");
    string folder = Path.GetDirectoryName(current);
    string helper = HelperPath(folder, id);
    bool helperCreated = false;
    using(var process = System.Diagnostics.Process.GetCurrentProcess()) {
      // For example: ApplyMode 4120 <32 hex> "<current name>.exe" <64 hex>. The file name is
      // quoted because it may contain spaces.
      string arguments = ApplyMode + " " + process.Id + " " + id + " \"" + Path.GetFileName(current) + "\" " + hash;
      try {
        // File.Copy does not overwrite, and the GUID makes the helper name unique.
        File.Copy(verifiedPackage, helper);
        helperCreated = true;
        SupportForm.MarkInternetDownload(helper);
        // ErrorDialog lets Windows report a launch failure against owner. A null process is turned
        // into an exception so the helper copy is removed.
        using(var started = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper, arguments) {UseShellExecute = true, ErrorDialog = true, ErrorDialogParentHandle = owner, WorkingDirectory = folder}))
          if(started == null) throw new InvalidOperationException();
      } catch {
        if(helperCreated) DeleteTemporary(helper);
        throw;
      }
    }
  }
  internal static void Apply(string[] args) {
    string executable = Application.ExecutablePath;
    string folder = Path.GetDirectoryName(executable);
    int parentId;
    Guid id;
    // Anything malformed ends the helper silently. It needs exactly five arguments and a positive
    // pid. The GUID must be in N format and the running EXE must be the helper for that GUID. The
    // old name must be a bare .exe file name with no directory part.
    if(args.Length != 5 || !int.TryParse(args[1], out parentId) || parentId <= 0 || !Guid.TryParseExact(args[2], "N", out id) || !SamePath(executable, HelperPath(folder, args[2])) || !string.Equals(args[3], Path.GetFileName(args[3]), StringComparison.Ordinal) || !string.Equals(Path.GetExtension(args[3]), ".exe", StringComparison.OrdinalIgnoreCase)) return;
    string previous = Path.Combine(folder, args[3]);
    Version current = typeof(PortableUpdate).Assembly.GetName().Version;
    string destination = Path.Combine(folder, new UpdateManifest{Version = current.ToString(3)}.FileName);
    string temporaryPayload = Path.Combine(folder, ".buyanet-payload-" + args[2] + ".exe");
    string versionedBackup = Path.Combine(folder, ".buyanet-backup-" + args[2] + ".exe");
    bool copiedPayload = false;
    try {
      // The update is refused if the helper would replace itself, if the old process is still
      // running or is a different executable, if that file is not an earlier release, or if a
      // backup with this GUID already exists.
      if(SamePath(executable, previous) || !WaitForPreviousInstance(parentId, previous) || !IsEarlierRelease(previous) || File.Exists(versionedBackup)) throw new InvalidOperationException();
      if(!HashMatches(executable, args[4])) throw new InvalidDataException();
      // An unrelated file already using the target name is reported and left untouched.
      if(!SamePath(previous, destination) && File.Exists(destination) && !UsableDestination(destination, args[4])) {MessageBox.Show("Aynı adlı farklı bir dosya var. Bu dosyayı başka bir konuma taşıyıp güncellemeyi tekrar deneyin.\n\n" + destination, "BuyaNet güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;}
      // The new release is installed from a copy, so the running helper file stays in place for
      // Finish to delete.
      File.Copy(executable, temporaryPayload);
      copiedPayload = true;
      SupportForm.MarkInternetDownload(temporaryPayload);
      InstallAndLaunch(temporaryPayload, previous, destination, versionedBackup, args[4], ()=>{
        SupportForm.MarkInternetDownload(destination);
        LaunchAndWait(destination, folder, args[2]);
      });
      // Startup is only switched after the new release is confirmed. A failure
      // leaves a single coherent EXE, and the old value (or no startup) remains.
      if(!WindowsStartup.FollowUpdate(previous, destination)) MessageBox.Show("Windows başlangıç yolu güncellenemedi. Ayarlar ekranından Windows ile başlat seçeneğini tekrar kaydedin.", "BuyaNet güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
    catch(Exception error) {
      // Unexpected exception types propagate. Expected update failures become a warning that says
      // where the previous EXE now is.
      if(!IsUpdateError(error)) throw;
      string message = File.Exists(versionedBackup)
        ? "Önceki sürümün yedeği bu dosyada: " + versionedBackup
        : "Güncelleme tamamlanamadı. Önceki EXE yerinde. BuyaNet’i aynı dosyadan açabilirsiniz.";
      var win32 = error as System.ComponentModel.Win32Exception;
      if(win32 != null) message += " Windows kodu: " + win32.NativeErrorCode;
      MessageBox.Show(message, "BuyaNet güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    } finally { if(copiedPayload) DeleteTemporary(temporaryPayload); }
  }
  internal static void InstallAndLaunch(string payload, string previous, string destination, string backup, string hash, Action launch) {
    // When the name stays the same, File.Replace swaps in the payload and keeps the old file as
    // backup. A launch failure puts the backup back.
    if(SamePath(previous, destination)) {
      File.Replace(payload, previous, backup);
      try {launch();} catch {File.Replace(backup, previous, null); throw;}
      DeleteTemporary(backup);
      return;
    }
    bool destinationExisted = File.Exists(destination);
    // An existing target is checked against the hash before anything is moved, and again after, in
    // case it changed meanwhile.
    if(destinationExisted && !UsableDestination(destination, hash)) throw new IOException();
    bool backedUp = false, destinationCreated = false;
    try {
      File.Move(previous, backup);
      backedUp = true;
      if(!destinationExisted) {File.Move(payload, destination); destinationCreated = true;}
      else if(!UsableDestination(destination, hash)) throw new IOException();
      launch();
    } catch {
      try {
        if(backedUp) File.Move(backup, previous);
        // After an exact old-EXE restore, the verified new payload is not used.
      } finally { if(destinationCreated) DeleteInstalledFile(destination, hash); }
      throw;
    }
    // The backup is removed only after the launch has been confirmed.
    DeleteTemporary(backup);
  }
  static void DeleteInstalledFile(string path, string hash) {
    // The hash check means only the file this update installed is deleted; expected failures are
    // ignored.
    try { if(File.Exists(path) && UsableDestination(path, hash)) DeleteTemporary(path); }
    catch (Exception error) {if(!IsUpdateError(error)) throw;}
  }
  static string ReadyEventName(string id) {return @"Local\BuyaDestek.UpdateReady." + id;}
  static void LaunchAndWait(string destination, string folder, string id) {
    bool created;
    using(var ready = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, ReadyEventName(id), out created))
    using(var updater = System.Diagnostics.Process.GetCurrentProcess()) {
      // An event that already exists by this name means another party holds it, so the launch is
      // aborted.
      if(!created) throw new InvalidOperationException();
      using(var relaunched = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(destination, FinishMode + " " + updater.Id + " " + id) {UseShellExecute = true, WorkingDirectory = folder})) {
      if(relaunched == null) throw new InvalidOperationException();
      var wait = System.Diagnostics.Stopwatch.StartNew();
      // This polls every 100 ms for up to 15 s. Success needs the ready event set while the new
      // process is still alive. If that process exits early, or time runs out, an exception is
      // thrown so InstallAndLaunch rolls back; on timeout the process is killed first.
      while(wait.ElapsedMilliseconds < 15000) {
        if(ready.WaitOne(100) && !relaunched.HasExited) return;
        if(relaunched.HasExited) throw new InvalidOperationException();
      }
      try {relaunched.Kill();relaunched.WaitForExit(3000);} catch (InvalidOperationException) {}
      throw new InvalidOperationException();
    }}
  }
  static bool UsableDestination(string path, string hash) {
    return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 && HashMatches(path, hash);
  }
  internal static bool HashMatches(string path, string expected) {
    // BitConverter gives "AB-CD"; stripping dashes gives "ABCD", which matches "abcd" when case is
    // ignored.
    using(var stream = File.OpenRead(path)) using(var sha = System.Security.Cryptography.SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), expected, StringComparison.OrdinalIgnoreCase);
  }
  internal static bool Finish(string[] args) {
    int parentId;
    Guid id;
    // Returns false for malformed arguments. When the ready event is missing it still returns true
    // but deletes nothing.
    if(args.Length != 3 || !int.TryParse(args[1], out parentId) || parentId <= 0 || !Guid.TryParseExact(args[2], "N", out id)) return false;
    System.Threading.EventWaitHandle ready;
    if(!System.Threading.EventWaitHandle.TryOpenExisting(ReadyEventName(args[2]), out ready)) return true;
    using(ready) ready.Set();
    string helper = HelperPath(Path.GetDirectoryName(Application.ExecutablePath), args[2]);
    // Deletion is best-effort and must never keep the relaunched process alive.
    System.Threading.Tasks.Task.Run(()=>{ for(int i = 0; i < 10 && File.Exists(helper); i++) { if(!WaitForPreviousInstance(parentId, helper)) return; DeleteTemporary(helper); if(File.Exists(helper)) System.Threading.Thread.Sleep(150); } });
    return true;
  }
  static bool WaitForPreviousInstance(int processId, string path) {
    System.Diagnostics.Process previous;
    // A pid that no longer exists counts as exited.
    try {previous = System.Diagnostics.Process.GetProcessById(processId);}
    catch(ArgumentException) {return true;}
    using(previous) {
      // Returns true once the process has exited or, if it runs the given EXE, when it exits
      // within 15 s. A different executable under that pid returns false.
      try {return previous.HasExited || (SamePath(previous.MainModule.FileName, path) && previous.WaitForExit(15000));}
      // An already-exited process can transiently deny MainModule; a still-live
      // process must keep the update fail-closed rather than deleting beneath it.
      catch(InvalidOperationException) {return previous.HasExited;}
      catch(System.ComponentModel.Win32Exception) {if(previous.HasExited) return true; throw;}
    }
  }
  static bool IsEarlierRelease(string path) {
    if((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
    string product = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductName;
    // Read its embedded manifest without executing or loading that EXE.
    return (product == "BuyaNet" || product == "BuyaDesk" || product == "BuyaDestek" || product == "Buyanet Uzaktan Destek" || product == "Garlavex Uzaktan Destek")
      && System.Reflection.AssemblyName.GetAssemblyName(path).Version < typeof(PortableUpdate).Assembly.GetName().Version;
  }
  /// <summary>
  /// This is a plain case-insensitive string compare. Paths are not normalised, so "C:\a\..\b" and
  /// "C:\b" differ.
  /// </summary>
  static bool SamePath(string first, string second) {return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);}
  static string HelperPath(string directory, string id) {
    return Path.Combine(directory, ".buyanet-update-" + id + ".exe");
  }
  /// <summary>
  /// These exception types count as expected update failures. They are reported or swallowed, while
  /// any other type propagates.
  /// </summary>
  internal static bool IsUpdateError(Exception ex) {
    return ex is IOException || ex is InvalidDataException || ex is BadImageFormatException || ex is UnauthorizedAccessException
      || ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is System.Security.SecurityException;
  }
  static void DeleteTemporary(string path) {try {File.Delete(path);} catch (Exception e) {if(!IsUpdateError(e)) throw;}}
}
}
