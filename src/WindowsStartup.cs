/*
 * Manages a per-user logon Run registry value that launches a given executable with the startup
 * flag. Read fetches the stored command, and IsConfiguredFor and FollowUpdate compare it
 * case-insensitively with the command built for a path. Set writes or removes the value. Access
 * failures (IO, security, unauthorized) turn into false, while other exceptions propagate.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Garlavex {
  internal static class WindowsStartup {
    internal const string StartupMode = "--windows-startup";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MiroRel";

    /// <summary>
    /// Quotes the path so spaces survive, e.g. C:\My App\a.exe becomes "C:\My App\a.exe"
    /// --windows-startup.
    /// </summary>
    private static string Command(string executable) {
      return "\"" + executable + "\" " + StartupMode;
    }

    internal static string Read() {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
        return key == null ? null : key.GetValue(ValueName) as string;
    }

    internal static bool IsConfiguredFor(string executable) {
      try {
        return string.Equals(Read(), Command(executable), StringComparison.OrdinalIgnoreCase);
      } catch (Exception error) {
        if (!AccessError(error)) throw;
        return false;
      }
    }

    internal static void Set(bool enabled, string executable) {
      if (enabled) {
        string command = Command(executable);
        // Commands over 260 characters are refused before any registry write happens.
        if (command.Length > 260) throw new PathTooLongException("Başlangıç için QuariTia’i daha kısa " +
          "bir klasör yoluna taşıyın.");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
          key.SetValue(ValueName, command, RegistryValueKind.String);
        return;
      }
      // Opens the key writable, and deleting does not throw when the value is absent.
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
        if (key != null) key.DeleteValue(ValueName, false);
    }

    internal static bool FollowUpdate(string previous, string destination) {
      try {
        string value = Read();
        // The value moves only while it still names the previous path. A changed or missing entry,
        // or one already at the destination, stays untouched and still yields true.
        if (string.Equals(value, Command(previous), StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value, Command(destination), StringComparison.OrdinalIgnoreCase))
          Set(true, destination);
        return true;
      } catch (Exception error) {
        if (!AccessError(error)) throw;
        return false;
      }
    }

    internal static bool AccessError(Exception error) {
      return error is IOException || error is SecurityException || error is UnauthorizedAccessException;
    }
  }
}
