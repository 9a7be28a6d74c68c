/*
 * Checks the Run entry written by WindowsStartup and restores the previous value on Dispose.
 */
using System;
using System.IO;
using Xunit;

namespace Garlavex {
public class WindowsStartupTests : IDisposable {
  readonly string savedRun = WindowsStartup.Read();
  public void Dispose() {MainWindowTests.RestoreRun(savedRun);}

  [Fact]
  public void TooLongCommandIsRefusedAndTheEntryStays() {
    WindowsStartup.Set(true, "/opt/BuyaNet.exe");
    // A 255-character path is refused with PathTooLongException, and the entry set just before
    // stays.
    Assert.Throws<PathTooLongException>(() => WindowsStartup.Set(true, "/" + new string('a', 250) + ".exe"));
    Assert.True(WindowsStartup.IsConfiguredFor("/opt/BuyaNet.exe"));
  }

  [Fact]
  public void FollowUpdateMovesOnlyTheEntryOfThePreviousPath() {
    MainWindowTests.RestoreRun("\"/other/Tool.exe\" --windows-startup");
    // FollowUpdate returns true but leaves an entry for another exe alone; only an entry for the
    // previous path moves to the new one.
    Assert.True(WindowsStartup.FollowUpdate("/opt/BuyaNet.exe", "/opt/BuyaNet 1.0.1.exe"));
    Assert.True(WindowsStartup.IsConfiguredFor("/other/Tool.exe"));
    WindowsStartup.Set(true, "/opt/BuyaNet.exe");
    Assert.True(WindowsStartup.FollowUpdate("/opt/BuyaNet.exe", "/opt/BuyaNet 1.0.1.exe"));
    Assert.True(WindowsStartup.IsConfiguredFor("/opt/BuyaNet 1.0.1.exe"));
  }
}
}
