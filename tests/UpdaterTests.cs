/*
 * Runs Program.exe under mono as a child process on manifests written to temp folders, and checks
 * how it refuses them through its exit code and the reason at the end of update-result.txt.
 * Manifest builds the files, Verify builds the arguments, and Start or AssertFails launch and
 * check. All tests share one result file, so overlapping runs would interfere.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// Starts Program.exe under mono as the app does and reads its exit code and update-result.txt.
// The release key's private half is the vendor's, so every manifest here ends at the signature.
public class UpdaterTests {
  static readonly string Dir = AppContext.BaseDirectory, Result = Path.Combine(Dir, "update-result.txt");

  /// <summary>
  /// Padding spaces go before the closing brace, so the JSON stays the same while the file grows;
  /// 128 * 1024 of them exceeds the size check.
  /// </summary>
  static string Manifest(string keyId, int padding) {
    var folder = Directory.CreateTempSubdirectory().FullName;
    var record = "{\"schema\":1,\"version\":\"1.2.4\",\"channel\":\"stable\",\"platform\":\"windows-x64\",\"sha256\":\"" + new string('0', 64) + "\",\"size\":1}";
    var path = Path.Combine(folder, "manifest.json");
    File.WriteAllText(path, "{\"algorithm\":\"rsa-pkcs1v15-sha256\",\"key_id\":\"" + keyId + "\",\"signed\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(record))
      + "\",\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"" + new string(' ', padding) + "}");
    File.WriteAllText(Path.Combine(folder, "setup.exe"), "x");
    File.WriteAllText(Path.Combine(folder, "app.exe"), "x");
    return path;
  }

  static Process Start(params string[] args) {
    // Deleting the old result first means any file read later was written by this run.
    File.Delete(Result);
    var si = new ProcessStartInfo("mono") { WorkingDirectory = Dir };
    si.ArgumentList.Add(Path.Combine(Dir, "Program.exe"));
    foreach (var a in args) si.ArgumentList.Add(a);
    return Process.Start(si);
  }

  /// <summary>
  /// --verify-only stays last so that [..^1] can drop it.
  /// </summary>
  static string[] Verify(string manifest) =>
    new[] { "--manifest", manifest, "--package", Path.Combine(Path.GetDirectoryName(manifest), "setup.exe"), "--current", "1.2.3", "--verify-only" };

  static void AssertFails(string reason, params string[] args) {
    using var p = Start(args);
    Assert.True(p.WaitForExit(60000));
    Assert.Equal(1, p.ExitCode);
    // The leading space means the reason must follow other text in the file.
    Assert.EndsWith(" " + reason, File.ReadAllText(Result));
  }

  [Fact]
  public void VerifyJobRefusesManifestNotSignedByReleaseKey() => AssertFails("Invalid update signature.", Verify(Manifest("thelovebird-release-1", 0)));

  [Fact]
  public void ApplyJobRefusesManifestAndShowsWarning() {
    var m = Manifest("thelovebird-release-1", 0);
    var args = Verify(m)[..^1]; // the same arguments without --verify-only
    using var p = Start([.. args, "--app", Path.Combine(Path.GetDirectoryName(m), "app.exe"), "--pid", "999999"]);
    try {
      // Polls every 100 ms, up to 600 times (60 s), then waits 2 s more so an early exit would
      // show.
      for (int i = 0; i < 600 && !File.Exists(Result); i++) Thread.Sleep(100);
      Thread.Sleep(2000);
      Assert.EndsWith(" Invalid update signature.", File.ReadAllText(Result));
      Assert.False(p.HasExited, "the warning box should hold the process until it is closed");
    } finally { p.Kill(); }
  }

  [Theory]
  [InlineData("thelovebird-release-1", 128 * 1024, false, "Manifest too large.")]
  [InlineData("another-key", 0, false, "Unknown signing key.")]
  [InlineData("thelovebird-release-1", 0, true, "Missing argument.")]
  public void ChecksBeforeSignature(string keyId, int padding, bool flagWithoutValue, string reason) {
    var args = Verify(Manifest(keyId, padding));
    // "--current" repeated as the last argument has no value after it.
    AssertFails(reason, flagWithoutValue ? [.. args, "--current"] : args);
  }
}
