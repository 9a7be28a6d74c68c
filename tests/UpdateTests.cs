/*
 * Checks the update path: which manifests count as newer, that a download is kept only when
 * version, size and SHA-256 agree, that install rolls back when launching fails, how Finish treats
 * its arguments, and that a file gets an Internet zone mark. Each test works in its own temporary
 * folder, removed on Dispose.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace Garlavex {
public class UpdateTests : IDisposable {
  readonly string folder = Path.Combine(Path.GetTempPath(), "buyanet-" + Guid.NewGuid().ToString("N"));
  public UpdateTests() {Directory.CreateDirectory(folder);}
  public void Dispose() {Directory.Delete(folder, true);}
  /// <summary>
  /// Uppercase hex without dashes, the form the manifests in these tests carry.
  /// </summary>
  static string Sha256(byte[] data) {using(var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");}
  string Write(string name, string text) {string path = Path.Combine(folder, name); File.WriteAllText(path, text); return path;}

  [Fact]
  public void OnlyACanonicalNewerVersionWithSizeAndHashIsNewer() {
    var installed = new Version(1, 0, 0, 7);
    Func<string, long, string, bool> newer = (version, size, sha) => new UpdateManifest {Version = version, Size = size, Sha256 = sha}.IsNewerThan(installed);
    string hash = new string('a', 64);
    Assert.True(newer("1.0.1", 50L * 1024 * 1024, hash));
    Assert.False(newer("1.0.0", 1, hash));
    Assert.False(newer("1.1", 1, hash));
    Assert.False(newer("1.0.1.0", 1, hash));
    Assert.False(newer("1.0.01", 1, hash));
    Assert.False(newer("1.0.1", 0, hash));
    Assert.False(newer("1.0.1", 50L * 1024 * 1024 + 1, hash));
    Assert.False(newer("1.0.1", 1, hash.Substring(1)));
    Assert.False(newer("1.0.1", 1, new string('g', 64)));
  }

  [Fact]
  public void DownloadPassesOnlyTheFileOfTheManifest() {
    byte[] package = {77, 90, 1, 2, 3};
    // The package is written beside the manifest, named with the version the manifest announces.
    File.WriteAllBytes(Path.Combine(folder, "BuyaNet 1.0.1.exe"), package);
    Func<string, long, string, string> download = (version, size, hash) => {
      UpdateManifest manifest;
      return SupportForm.Download(new Uri(Write("manifest.json", "{\"Version\":\"" + version + "\",\"Sha256\":\"" + hash + "\",\"Size\":" + size + "}")), out manifest);
    };
    string file = download("1.0.1", package.Length, Sha256(package));
    Assert.Equal(package, File.ReadAllBytes(file));
    File.Delete(file);
    // A version that is not newer yields null; a wrong hash or size throws InvalidDataException.
    Assert.Null(download("1.0.0", package.Length, Sha256(package)));
    Assert.Throws<InvalidDataException>(() => download("1.0.1", package.Length, Sha256(new byte[1])));
    Assert.Throws<InvalidDataException>(() => download("1.0.1", package.Length + 1, Sha256(package)));
  }

  [Fact]
  public void InstallAndLaunchKeepsOneCoherentExe() {
    string previous = Path.Combine(folder, "BuyaNet.exe"), destination = Path.Combine(folder, "BuyaNet 1.0.1.exe"), backup = Path.Combine(folder, ".backup.exe");
    Action fail = () => {throw new InvalidOperationException();};
    string hash = Sha256(System.Text.Encoding.UTF8.GetBytes("new"));
    Write("BuyaNet.exe", "old");
    // A throwing launch must leave the old exe in place and no file at the destination; a working
    // launch leaves only the destination.
    Assert.Throws<InvalidOperationException>(() => PortableUpdate.InstallAndLaunch(Write("payload", "new"), previous, destination, backup, hash, fail));
    Assert.Equal("old", File.ReadAllText(previous));
    Assert.False(File.Exists(destination));
    PortableUpdate.InstallAndLaunch(Write("payload", "new"), previous, destination, backup, hash, () => {});
    Assert.False(File.Exists(previous) || File.Exists(backup));
    Assert.Equal("new", File.ReadAllText(destination));
    // Updating in place with a payload whose hash differs and a throwing launch must keep the
    // destination content.
    Assert.Throws<InvalidOperationException>(() => PortableUpdate.InstallAndLaunch(Write("payload", "newer"), destination, destination, backup, hash, fail));
    Assert.Equal("new", File.ReadAllText(destination));
  }

  [Fact]
  public void FinishRefusesOnlyMalformedArguments() {
    Assert.False(PortableUpdate.Finish(new[]{PortableUpdate.FinishMode, "x"}));
    Assert.True(PortableUpdate.Finish(new[]{PortableUpdate.FinishMode, "1", Guid.NewGuid().ToString("N")}));
  }

  [Fact]
  public void MarkInternetDownloadWritesZoneThree() {
    SupportForm.MarkInternetDownload(Write("BuyaNet.exe", "exe"));
    Assert.Contains("ZoneId=3", File.ReadAllText(Path.Combine(folder, "BuyaNet.exe:Zone.Identifier")));
  }
}
}
