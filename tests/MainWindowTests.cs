/*
 * Drives a shown SupportForm as a user would and checks grants, sessions, password input rules and
 * the startup Run entry. The constructor moves the grant store into a fresh temporary folder, and
 * the field initializer saves the current Run value for Dispose to write back. Opening a modal
 * dialog blocks the click, so each test queues an Answer for the dialog type before pressing the
 * button. Parallel runs are off because the store path and Run key are shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Garlavex {
public class MainWindowTests : IDisposable {
  readonly string folder = Path.Combine(Path.GetTempPath(), "buyanet-" + Guid.NewGuid().ToString("N"));
  readonly string savedRun = WindowsStartup.Read();
  readonly SupportForm form;
  public MainWindowTests() {
    Directory.CreateDirectory(folder);
    MaintenanceCredential.StorePath = Path.Combine(folder, "grants.json");
    form = new SupportForm(null, true);
    form.Show();
  }
  public void Dispose() {form.Dispose(); RestoreRun(savedRun); Directory.Delete(folder, true);}
  internal static void RestoreRun(string value) {
    // A null value deletes the entry, with no error if it is already gone; any other value is
    // written back as it was.
    using(var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
      if(value == null) key.DeleteValue("MiroRel", false); else key.SetValue("MiroRel", value);
  }
  static T Find<T>(Control root, string text = null) where T : Control {
    foreach(Control child in root.Controls) {
      // Depth-first: a child that is a T with matching text, or any text when text is null, wins;
      // otherwise that child's descendants are searched before the next sibling.
      T found = child as T != null && (text == null || child.Text == text) ? (T)child : Find<T>(child, text);
      if(found != null) return found;
    }
    return null;
  }
  // Acts on the next modal window of that type once the message loop is idle, as a user would.
  static void Answer(string type, Action<Form> act) {
    EventHandler idle = null;
    idle = delegate {
      Form open = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == type);
      if(open == null) return;
      // Unsubscribing before act lets act queue another Answer for a nested dialog without this
      // handler firing again.
      Application.Idle -= idle; act(open);
    };
    Application.Idle += idle;
  }
  static bool Submit(Form dialog, string password) {
    Find<TextBox>(dialog).Text = password;
    // The last button of the first FlowLayoutPanel is taken as the confirming one; true means
    // DialogResult stayed None, so the dialog is still open.
    Find<FlowLayoutPanel>(dialog).Controls.Cast<Button>().Last().PerformClick();
    return dialog.DialogResult == DialogResult.None;
  }
  // A refused password closes the dialog, so a broken rule fails the test instead of leaving it open.
  static void Accept(Form dialog, string password) {if(Submit(dialog, password)) dialog.Close();}
  void Press(string text) {Find<Button>(form, text).PerformClick();}
  void SetGrant(string account, string password, bool preapproved) {
    Find<TextBox>(form).Text = account;
    Answer("MaintenancePasswordDialog", d => {Find<CheckBox>(d).Checked = preapproved; Accept(d, password);});
    Press("Bakım parolası belirle…");
  }
  bool Request(string account, string password, DialogResult owner = DialogResult.None) {
    Find<TextBox>(form).Text = account;
    // The message box is answered OK unless an owner answer is given, and the result is whether a
    // SessionIndicator window is open afterwards.
    Answer("MaintenancePasswordDialog", d => {Accept(d, password); Answer("MessageBoxForm", box => box.DialogResult = owner == DialogResult.None ? DialogResult.OK : owner);});
    Press("Bakım isteği gönder…");
    return Application.OpenForms.OfType<SessionIndicator>().Any();
  }

  [Fact]
  public void StartupOptionWritesAndRemovesTheRunValue() {
    CheckBox option = Find<CheckBox>(form, "Windows ile başlat");
    // CheckBox has no PerformClick, so the protected OnClick is raised through reflection, which
    // toggles the box.
    MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
    // A box that starts checked is clicked once first, so the next click always turns the option
    // on.
    if(option.Checked) click.Invoke(option, new object[]{EventArgs.Empty});
    click.Invoke(option, new object[]{EventArgs.Empty});
    Assert.Equal("\"" + Application.ExecutablePath + "\" --windows-startup", WindowsStartup.Read());
    // A new form must read the Run value back and show the option checked.
    using(var restarted = new SupportForm(null, true)) Assert.True(Find<CheckBox>(restarted, "Windows ile başlat").Checked);
    click.Invoke(option, new object[]{EventArgs.Empty});
    Assert.Null(WindowsStartup.Read());
  }

  [Fact]
  public void GrantsAreSetListedRevokedAndOpenASession() {
    SetGrant("ayse", "parola1", true);
    SetGrant("mehmet", "parola2", false);
    string[] listed = null;
    Answer("MaintenanceGrantsDialog", d => {
      var list = Find<ListBox>(d);
      listed = list.Items.Cast<object>().Select(row => row.ToString()).ToArray();
      // Index 1 is the second grant, the one without preapproval, so only the first remains in the
      // store.
      list.SelectedIndex = 1;
      Find<Button>(d, "İzni kaldır").PerformClick();
    });
    Press("Bakım izinleri…");
    Assert.Equal(new[]{"ayse (önceden onaylı)", "mehmet"}, listed);
    Assert.Equal("ayse", MaintenanceCredential.Load().Single().Account);
    Assert.True(Request("ayse", "parola1"));
    Press("Bakım oturumunu sonlandır");
    Assert.False(Application.OpenForms.OfType<SessionIndicator>().Any());
  }

  [Fact]
  public void RequestsWithoutAGrantMatchOrOwnerConsentOpenNoSession() {
    SetGrant("ayse", "parola1", true);
    SetGrant("mehmet", "parola2", false);
    Assert.False(Request("ayse", "parola2"));
    Assert.False(Request("ali", "parola1"));
    // A grant without preapproval opens a session only when the owner's message box is answered
    // Yes.
    Assert.False(Request("mehmet", "parola2", DialogResult.No));
    Assert.True(Request("mehmet", "parola2", DialogResult.Yes));
    Press("Bakım oturumunu sonlandır");
  }

  [Fact]
  public void PasswordDialogsKeepInvalidInputOpen() {
    bool[] stayedOpen = null;
    Find<TextBox>(form).Text = "ayse";
    Answer("MaintenancePasswordDialog", d => {
      Find<CheckBox>(d).Checked = true;
      // Five copies of a three-code-unit sequence and 128 copies of 'ş' must both keep the dialog
      // open; the accepted password starts with that sequence, and its hash must not match the
      // plain digit.
      stayedOpen = new[]{Submit(d, string.Concat(Enumerable.Repeat("1\uFE0F\u20E3", 5))), Submit(d, new string('ş', 128))};
      Accept(d, "1\uFE0F\u20E3" + "23456");
    });
    Press("Bakım parolası belirle…");
    Assert.Equal(new[]{true, true}, stayedOpen);
    MaintenanceCredential[] saved = MaintenanceCredential.Load().ToArray();
    Assert.True(saved.Single().Preapproved && saved[0].Matches("1\uFE0F\u20E3" + "23456") && !saved[0].Matches("123456"));
    bool emptyStayedOpen = false, hiddenBoxCounted = true, anyAccepted = false;
    Answer("MaintenancePasswordDialog", d => {
      Find<CheckBox>(d).Checked = true;
      // In the request dialog a checked box must leave Preapproved false, and a non-matching
      // password still leads to a message box.
      hiddenBoxCounted = ((MaintenancePasswordDialog)d).Preapproved;
      emptyStayedOpen = Submit(d, "");
      Accept(d, "x");
      Answer("MessageBoxForm", box => {anyAccepted = true; box.DialogResult = DialogResult.OK;});
    });
    Press("Bakım isteği gönder…");
    Assert.True(emptyStayedOpen && anyAccepted);
    Assert.False(hiddenBoxCounted);
  }
}
}
