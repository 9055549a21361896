/*
 * Checks a signed update manifest and a downloaded installer, then waits for the running app to
 * exit, runs the installer silently into the app's folder, confirms the installed file version and
 * restarts the app. Main reads flag/value pairs and passes the manifest, package and current
 * version to Verify. Verify checks the RSA signature over the embedded payload, then checks the
 * payload's version, channel, URL, size, date, file location and SHA-256 against the package.
 * Verify runs again after the wait and just before setup starts. Any exception ends in one handler
 * that writes a result file and, unless only verifying, shows a warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Outer manifest: `signed` is the base64 payload and `signature` is the base64 signature over
/// exactly those decoded bytes.
/// </summary>
[DataContract]
class Envelope {
  [DataMember] public string algorithm;
  [DataMember] public string key_id;
  [DataMember] public string signed;
  [DataMember] public string signature;
}

/// <summary>
/// Signed payload, read only after the signature check; `published_at` is Unix time in seconds.
/// </summary>
[DataContract]
class Release {
  [DataMember] public int schema;
  [DataMember] public string version;
  [DataMember] public string channel;
  [DataMember] public string platform;
  [DataMember] public string url;
  [DataMember] public string sha256;
  [DataMember] public long size;
  [DataMember] public double published_at;
}

class Program {
  static T Parse<T>(byte[] bytes) {
    using (var ms = new MemoryStream(bytes)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
  }
  /// <summary>
  /// Accepts exactly three numeric parts of 1–4 digits: "2.10.3" gives Version(2,10,3), while
  /// "2.10" or "v2.10.3" throw. With three parts Revision is -1, which matches the three-part
  /// Version built from the file version later.
  /// </summary>
  static Version VersionOf(string text) {
    if (text == null || !Regex.IsMatch(text, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$")) throw new Exception("Invalid version.");
    return new Version(text);
  }
  static Release Verify(string manifest, string package, string current) {
    // Size cap is checked before the whole file is read into memory.
    if (new FileInfo(manifest).Length > 128 * 1024) throw new Exception("Manifest too large.");
    var env = Parse<Envelope>(File.ReadAllBytes(manifest));
    if (env.algorithm != "rsa-pkcs1v15-sha256" || env.key_id != "thelovebird-release-1") throw new Exception("Unknown signing key.");
    // The same decoded bytes are verified here and deserialized later, so no unsigned data gets
    // parsed.
    var payload = Convert.FromBase64String(env.signed);
    using (var rsa = new RSACryptoServiceProvider()) {
      // Keeps the imported public key from being saved to a key container.
      rsa.PersistKeyInCsp = false;
      rsa.ImportParameters(new RSAParameters {
        Modulus = Convert.FromBase64String("nXs5sDg34+CvqG6tAknYbxPGHNyyM6f+iV/xMoNjNPvkiiDk5zcdFRBC26L08Yyyizjw61CIB2jDp9AP0CRfvZh9H9yAPAKI4FYwXPghU5HJl6FrCtpKxx27rtbWMzma54sSOxcgSvDYqZN7SlcoCuVR53D2u/Lz/rbfEtf4cyxLYUN8FjQNdsaOcqNYdtR130lA2GxZ136WWXqTOHufSZ1Q5ICtlNzDwjetQ9AiftLE/9hsdynb1ZUWPCLdyCyly6Uj7HY8CBMPpRx1ritixE2wyGaTjOjdTn+PcFCpRMWtlm3FGniymVm9AtIJbuOTduPhoJGybqbwL7oDWxd9fjAGP8YG0KMVP2uyjZuVysMUVS+fNPbv/fVre7GAkKZN1vXLLTd2Rm00PPJP/gIE3oRlYijYjqyKALOQKd0uV+os6koTnBY0RhUndWlJEFoiWTPu5o7wu/1/awSwKZmjmAlEldg4RmbKf34/TNl9gT7jZzP2krCx41muk6c0TBRb"),
        Exponent = Convert.FromBase64String("AQAB") });
      if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(env.signature))) throw new Exception("Invalid update signature.");
    }
    var release = Parse<Release>(payload);
    // The version must be strictly newer: with 1.2.3 installed, 1.2.3 is rejected and 1.2.4
    // passes.
    if (release.schema != 1 || release.channel != "stable" || release.platform != "windows-x64" || VersionOf(release.version) <= VersionOf(current)) throw new Exception("This update is not newer than the installed app.");
    // The size must be 1 byte to 768 MiB (805,306,368 bytes), and the hash must be 64 lower-case
    // hex characters to match the format computed below.
    if (release.url != "https://downloads.example/showcase/updates/TheLoveBird-Setup-" + release.version + ".exe" || release.size <= 0 || release.size > 768L * 1024 * 1024 || release.sha256 == null || !Regex.IsMatch(release.sha256, "^[a-f0-9]{64}$")) throw new Exception("Invalid release metadata.");
    var now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
    // Accepts dates up to one day ahead and up to 366 days old.
    if (release.published_at > now + 86400 || release.published_at < now - 366d * 86400) throw new Exception("Invalid release date.");
    // The package must sit beside the manifest and carry the versioned name.
    if (Path.GetFileName(package) != "TheLoveBird-Setup-" + release.version + ".exe" || Path.GetDirectoryName(Path.GetFullPath(package)) != Path.GetDirectoryName(Path.GetFullPath(manifest))) throw new Exception("Unexpected update path.");
    var pkg = new FileInfo(package);
    // Links and junctions are rejected, and the length must match the signed size exactly.
    if ((pkg.Attributes & FileAttributes.ReparsePoint) != 0 || pkg.Length != release.size) throw new Exception("Unexpected package size or path.");
    using (var sha = SHA256.Create()) using (var fs = File.OpenRead(package)) {
      // BitConverter yields "AB-CD-..."; removing dashes and lower-casing matches the manifest
      // form.
      var actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
      if (actual != release.sha256) throw new Exception("Package verification failed.");
    }
    return release;
  }
  /// <summary>
  /// Refuses text that could break out of the quoted installer argument.
  /// </summary>
  static string Quote(string text) { if (text.Contains("\"") || text.Contains("\r") || text.Contains("\n")) throw new Exception("Invalid argument."); return "\"" + text + "\""; }
  [STAThread] static int Main(string[] args) {
    // Set before try so the handler can decide whether to show a dialog.
    bool verifyOnly = args.Contains("--verify-only");
    try {
      var values = new Dictionary<string, string>();
      // Flags are read in pairs and a repeated flag keeps its last value. A missing required flag
      // throws KeyNotFoundException, which the handler reports.
      for (int i = 0; i < args.Length; i++) {
        if (args[i] == "--verify-only") continue;
        if (i + 1 >= args.Length) throw new Exception("Missing argument.");
        values[args[i]] = args[++i];
      }
      var manifest = Path.GetFullPath(values["--manifest"]);
      var package = Path.GetFullPath(values["--package"]);
      var release = Verify(manifest, package, values["--current"]);
      if (verifyOnly) return 0;
      var app = Path.GetFullPath(values["--app"]);
      if (Path.GetFileName(app) != "TheLoveBird.exe" || !File.Exists(app)) throw new Exception("Application path not found.");
      int pid = int.Parse(values["--pid"]);
      // Waits up to 120 s. ArgumentException means no process has that id, so the app is treated
      // as already closed.
      try { using (var process = Process.GetProcessById(pid)) { if (!process.WaitForExit(120000)) throw new Exception("Application is still running. Try again later."); } } catch (ArgumentException) { }
      // Checks again because the files could change during the wait.
      Verify(manifest, package, values["--current"]);
      var si = new ProcessStartInfo(package, "/SP- /SILENT /NORESTART /SUPPRESSMSGBOXES /DIR=" + Quote(Path.GetDirectoryName(app)) + " /TASKS=" + Quote("desktopicon,toolpermissions")) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(package) };
      using (var p = Process.Start(si)) { p.WaitForExit(); if (p.ExitCode != 0) throw new Exception("Setup did not complete (" + p.ExitCode + "). Your files are preserved."); }
      var info = FileVersionInfo.GetVersionInfo(app);
      // Only the first three file-version parts are compared.
      var actualVersion = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
      if (actualVersion != VersionOf(release.version)) throw new Exception("Installed version could not be confirmed. Open the app or run setup again.");
      var restart = new ProcessStartInfo(app) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(app) };
      Process.Start(restart);
      return 0;
    } catch (Exception e) {
      // Timestamped result in the updater's own folder; write failures are ignored so the dialog
      // still appears.
      try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-result.txt"), DateTime.UtcNow.ToString("o") + " " + e.Message, Encoding.UTF8); } catch { }
      if (!verifyOnly) MessageBox.Show("TheLoveBird update could not complete.\n\n" + e.Message + "\n\nYour downloads and settings are preserved.", "TheLoveBird update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return 1;
    }
  }
}
