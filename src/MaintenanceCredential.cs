/*
 * Keeps per-account maintenance grants as one JSON list at StorePath. Create draws a random
 * 16-byte salt and stores it with a PBKDF2-SHA256 hash of 100000 iterations and 32 bytes, both as
 * Base64. Matches repeats that derivation with the stored salt and compares the Base64 strings.
 * Load and Save read and overwrite the whole list at once, so callers edit a loaded list and save
 * it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Garlavex {
/// <summary>
/// One account's maintenance grant on this device. Only a salt and a PBKDF2 hash of the password
/// are kept, never the password itself.
/// </summary>
sealed class MaintenanceCredential {
  /// <summary>
  /// Writable so tests can point the store at a temporary file before any load or save.
  /// </summary>
  internal static string StorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BuyaNet", "maintenance.json");
  public string Account {get;set;}
  public string Salt {get;set;}
  public string Hash {get;set;}
  public bool Preapproved {get;set;}
  internal static MaintenanceCredential Create(string account, string password, bool preapproved) {
    byte[] salt = new byte[16];
    using(var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
    return new MaintenanceCredential {Account = account, Salt = Convert.ToBase64String(salt), Hash = Derive(password, salt), Preapproved = preapproved};
  }
  internal bool Matches(string password) {return Hash == Derive(password, Convert.FromBase64String(Salt));}
  static string Derive(string password, byte[] salt) {
    using(var kdf = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256)) return Convert.ToBase64String(kdf.GetBytes(32));
  }
  /// <summary>
  /// A list of grants shows this text, so preapproved grants carry a suffix.
  /// </summary>
  public override string ToString() {return Preapproved ? Account + " (önceden onaylı)" : Account;}
  internal static List<MaintenanceCredential> Load() {
    // A missing file reads as an empty list rather than an error.
    return File.Exists(StorePath) ? new JavaScriptSerializer().Deserialize<List<MaintenanceCredential>>(File.ReadAllText(StorePath)) : new List<MaintenanceCredential>();
  }
  internal static void Save(List<MaintenanceCredential> grants) {
    Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
    File.WriteAllText(StorePath, new JavaScriptSerializer().Serialize(grants));
  }
}
}
