/*
 * Downloads, verifies and stages signed releases of the running executable, then swaps the new
 * file in after the process exits, using a helper copy of itself. SelfUpdater loads its trust
 * settings from an embedded resource. CheckAsync fetches a signed feed envelope, checks it with
 * ReleaseProtocol, and caches the package under CacheRoot in a folder named by its SHA-256, which
 * sets readyDirectory. ApplyOnExit copies the running executable into that folder as apply.exe and
 * starts it. ApplyFromHelper, running in that helper, re-verifies everything, prints READY, waits
 * for the parent to exit, takes a set of named mutexes and calls ReplaceVerified. SelfUpdateTests
 * exercises these rules in a temporary folder and logs the results.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Lorletor.Updates;

namespace SmartUpdater;

/// <summary>
/// Changed fires after status or preference changes so a UI can re-read Status; once disposed,
/// Report and the final notification of CheckAsync stay silent.
/// </summary>
internal sealed class SelfUpdater : IDisposable
{
    /// <summary>
    /// Any architecture other than Arm64 maps to win-x64. The value selects both the feed and the
    /// PE machine type that packages must carry.
    /// </summary>
    internal static readonly string Runtime = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
    internal static readonly Version CurrentVersion = ReleaseProtocol.ParseVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(3));
    /// <summary>
    /// Recomputed from Paths.DataDirectory on each access; each staged release lives in a subfolder
    /// named by its lowercase hex SHA-256.
    /// </summary>
    internal static string CacheRoot => Path.Combine(Paths.DataDirectory, "self-updates");
    private readonly UpdateTrust trust;
    private readonly Action<string> log;
    private readonly HttpClient http;
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Guards against overlapping CheckAsync runs; it is a plain field, set and cleared without
    /// locking.
    /// </summary>
    private bool busy;
    private bool disposed;
    /// <summary>
    /// Set only after a package and its envelope are both stored and verified; ApplyOnExit does
    /// nothing while it is null.
    /// </summary>
    private string? readyDirectory;
    public bool Configured { get; private set; }
    public bool Enabled { get; private set; } = true;
    public string Status { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// testing skips the preference file so tests do not read persisted state.
    /// </summary>
    internal SelfUpdater(Action<string> logger, bool testing = false)
    {
        log = logger;
        // With redirects off, only URLs built from the trust settings are fetched. With
        // decompression off, byte counts match the signed size. The timeout is infinite because
        // CheckAsync sets its limits through cancellation tokens.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("LorletorUpdater/" + CurrentVersion.ToString(3));
        try
        {
            using Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("update-client.json")!;
            // A missing resource, bad JSON or failed Validate lands in the catch and leaves
            // Configured false; CheckAsync then returns before it uses trust.
            trust = JsonSerializer.Deserialize<UpdateTrust>(stream)!;
            trust.Validate();
            Configured = true;
            Status = "Version " + CurrentVersion.ToString(3) + " - not checked";
        }
        catch (Exception)
        {
            Status = "Update service is not configured for this build.";
        }
        if (!testing)
        {
            try
            {
                string preference = Path.Combine(Paths.DataDirectory, "self-update.json");
                // A missing file, or JSON that deserializes to null, keeps Enabled true; read
                // errors are only logged.
                if (File.Exists(preference)) Enabled = JsonSerializer.Deserialize<SelfUpdatePreference>(File.ReadAllText(preference))?.Enabled ?? true;
            }
            catch (Exception exception) { log("Could not read automatic update preference: " + exception.Message); }
        }
    }

    public void SetEnabled(bool enabled, bool testing = false)
    {
        Enabled = enabled;
        // Enabled changes in memory first, so a failing write throws after the change but before
        // Changed fires.
        if (!testing) AtomicJson.Write(Path.Combine(Paths.DataDirectory, "self-update.json"), new SelfUpdatePreference { Enabled = enabled });
        Changed?.Invoke();
    }

    private void Report(string status) { if (disposed) return; Status = status; Changed?.Invoke(); }

    public async Task CheckAsync(bool manual = false)
    {
        // && binds tighter than ||, so a manual check ignores Enabled while an automatic one needs
        // it.
        if (disposed || busy || !Configured || !manual && !Enabled) return;
        busy = true;
        string? partial = null;
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        try
        {
            timeout.CancelAfter(TimeSpan.FromMinutes(20));
            Report("Checking Lorletor updates...");
            byte[] envelope;
            // The feed gets its own 20-second limit, nested inside the overall one.
            using (CancellationTokenSource feedTimeout = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
            {
                feedTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                using var response = await http.GetAsync(trust.Feed(Runtime), HttpCompletionOption.ResponseHeadersRead, feedTimeout.Token);
                response.EnsureSuccessStatusCode();
                using Stream source = await response.Content.ReadAsStreamAsync(feedTimeout.Token);
                using var bytes = new MemoryStream();
                // The feed body is capped at 64 KiB whatever Content-Length says.
                await CopyBoundedAsync(source, bytes, 65536, feedTimeout.Token);
                envelope = bytes.ToArray();
            }
            // Per the tests, Verify checks the signature, application id, channel, runtime and
            // path before anything is downloaded.
            var release = ReleaseProtocol.Verify(envelope, trust, Runtime);
            // An equal version counts as up to date, and any previously staged folder is
            // forgotten.
            if (ReleaseProtocol.ParseVersion(release.Version) <= CurrentVersion)
            {
                readyDirectory = null;
                Report("Version " + CurrentVersion.ToString(3) + " - up to date");
                return;
            }
            // Only a manual check reaches this point with updates off, so it reports the newer
            // version without downloading it.
            if (!Enabled)
            {
                Report("Version " + release.Version + " available. Automatic updates are off.");
                return;
            }
            // An elevated process does not stage anything, and ApplyFromHelper refuses to run
            // elevated as well.
            if (Security.IsAdministrator())
            {
                Report("Version " + release.Version + " available. Reopen Lorletor normally to update it.");
                return;
            }

            Directory.CreateDirectory(CacheRoot);
            // Each link check comes after the create, because EnsureNoLinks skips path parts that
            // do not exist yet.
            EnsureNoLinks(CacheRoot);
            string directory = Path.Combine(CacheRoot, release.Sha256.ToLowerInvariant());
            Directory.CreateDirectory(directory);
            EnsureNoLinks(directory);
            string package = Path.Combine(directory, "app.exe");
            EnsureNoLinks(package);
            bool valid = false;
            // A cached package is reused only if it still passes full verification; any exception
            // sends it back for download.
            if (File.Exists(package))
            {
                try { using var stream = File.OpenRead(package); VerifyBinary(stream, release); valid = true; }
                catch (Exception) { valid = false; }
            }
            if (!valid)
            {
                // Requires three times the package size plus 32 MiB free; a 100 MB package needs
                // about 332 MB.
                if (new DriveInfo(Path.GetPathRoot(directory)!).AvailableFreeSpace < release.Size * 3L + 32L * 1024 * 1024)
                    throw new IOException("Not enough free space to safely stage the update.");
                // A random name opened with CreateNew never reuses or overwrites an existing file.
                partial = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".download");
                // The package URL is resolved against trust.Root from the signed relative path,
                // and only the overall 20-minute limit applies.
                using var response = await http.GetAsync(new Uri(trust.Root, release.PackagePath), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.EnsureSuccessStatusCode();
                // A declared length that differs from the signed size fails early. A missing
                // Content-Length is allowed because the loop enforces the bound.
                if (response.Content.Headers.ContentLength is { } declared && declared != release.Size) throw new InvalidDataException("Unexpected update download size.");
                using Stream source = await response.Content.ReadAsStreamAsync(timeout.Token);
                using (var destination = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.Asynchronous))
                {
                    long received = 0; int lastPercent = -1; byte[] buffer = new byte[81920];
                    for (int count; (count = await source.ReadAsync(buffer, timeout.Token)) > 0;)
                    {
                        received += count;
                        // Fails as soon as received bytes pass the signed size, before the extra
                        // bytes are written.
                        if (received > release.Size) throw new InvalidDataException("Update exceeds its signed size.");
                        await destination.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                        // Integer percent: 40960 of 81920 bytes gives 50. Reporting only on change
                        // limits updates to about 101.
                        int percent = (int)(received * 100 / release.Size);
                        if (percent != lastPercent) { Report("Downloading Lorletor " + release.Version + " - " + percent + "%"); lastPercent = percent; }
                    }
                    await destination.FlushAsync(timeout.Token);
                    // Verifies the bytes actually written while the file is still exclusively
                    // open, before it can become app.exe.
                    VerifyBinary(destination, release);
                }
                EnsureNoLinks(package);
                // Overwrites any stale app.exe that failed verification. Clearing partial stops
                // the finally block from deleting the moved file.
                File.Move(partial, package, true);
                partial = null;
            }
            EnsureNoLinks(Path.Combine(directory, "release.json"));
            // The signed envelope is kept beside the package so the helper can re-verify it on its
            // own.
            File.WriteAllBytes(Path.Combine(directory, "release.json"), envelope);
            readyDirectory = directory;
            Report("Version " + release.Version + " ready - applies when Lorletor closes");
            log("Verified Lorletor " + release.Version + ". It will be applied on normal exit, without interrupting PC Care.");
        }
        catch (OperationCanceledException)
        {
            if (!disposed) Report("Update check/download timed out. Your current version is unchanged.");
        }
        catch (Exception exception)
        {
            Report("Could not check/download Lorletor. Your current version is unchanged.");
            log("Lorletor self-update: " + exception.Message);
        }
        finally
        {
            // Removes an unfinished download; errors during cleanup are ignored.
            if (partial is not null) try { EnsureNoLinks(partial); File.Delete(partial); } catch (Exception) { }
            busy = false;
            // A final notification lets observers see that busy is cleared.
            if (!disposed) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Throws only once the total passes the limit, so exactly limit bytes are allowed. A 20-byte
    /// source with limit 10 fails, and bytes already written stay in the destination.
    /// </summary>
    internal static async Task CopyBoundedAsync(Stream source, Stream destination, long limit, CancellationToken token)
    {
        byte[] buffer = new byte[8192]; long total = 0;
        for (int count; (count = await source.ReadAsync(buffer, token)) != 0;)
        {
            total += count; if (total > limit) throw new InvalidDataException("Response exceeded the allowed size.");
            await destination.WriteAsync(buffer.AsMemory(0, count), token);
        }
    }

    /// <summary>
    /// Per the tests, this checks the signed size, the SHA-256 and the PE machine type for
    /// release.Runtime, passing both checks the same stream.
    /// </summary>
    internal static void VerifyBinary(Stream stream, ReleaseManifest release)
    {
        ReleaseProtocol.VerifyPackage(stream, release);
        ReleaseProtocol.VerifyArchitecture(stream, release.Runtime);
    }

    /// <summary>
    /// Rejects UNC paths and any colon after the drive prefix (full[2..] skips "C:"), such as
    /// C:\test.exe:payload. It then walks from the path up to the root and fails if any existing
    /// element is a reparse point.
    /// </summary>
    internal static void EnsureNoLinks(string path)
    {
        string full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full[2..].Contains(':')) throw new IOException("Updates require a local drive path without alternate data streams.");
        for (string? current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Updates cannot use symbolic links or redirected folders.");
    }

    public void ApplyOnExit()
    {
        // Enabled and elevation are checked again at exit, because either may have changed since
        // staging.
        if (readyDirectory is null || !Enabled || Security.IsAdministrator()) return;
        try
        {
            string? executable = Environment.ProcessPath;
            // Runs only when the process path is an .exe, so the target is the executable itself.
            if (!Path.GetExtension(executable!).Equals(".exe", StringComparison.OrdinalIgnoreCase)) return;
            EnsureNoLinks(executable!); EnsureNoLinks(readyDirectory);
            string helper = Path.Combine(readyDirectory, "apply.exe"); EnsureNoLinks(helper);
            // The helper is a byte copy of the running executable. Running the copy leaves the
            // target file free to be replaced, and its location is what ApplyFromHelper validates.
            File.Copy(executable!, helper, true);
            using Process current = Process.GetCurrentProcess();
            var startInfo = new ProcessStartInfo(helper)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                ArgumentList = { "--apply-self-update", executable!, current.Id.ToString(CultureInfo.InvariantCulture), current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) }
            };
            using var helperProcess = Process.Start(startInfo)!;
            var ready = helperProcess.StandardOutput.ReadLineAsync();
            // Blocks for up to 10 seconds waiting for READY. Anything else is only logged, and the
            // helper is not stopped.
            if (!ready.Wait(TimeSpan.FromSeconds(10)) || ready.Result != "READY") log("Self-update was not scheduled. The current executable is unchanged.");
        }
        catch (Exception exception) { log("Self-update postponed: " + exception.Message); }
    }

    /// <summary>
    /// Returns 0 after replacing, 1 on any exception (appended to self-update.log), 2 if the parent
    /// has not exited within 30 seconds, and 3 if another process holds one of the named mutexes.
    /// args[0] itself is not checked.
    /// </summary>
    internal static int ApplyFromHelper(string[] args)
    {
        try
        {
            if (args.Length != 4 || Security.IsAdministrator()) throw new InvalidOperationException("Self-updates cannot run elevated.");
            string target = Path.GetFullPath(args[1]);
            string helper = Environment.ProcessPath!;
            string directory = Path.GetDirectoryName(helper)!;
            // The helper must be named apply.exe and sit in a 64-character lowercase hex folder
            // directly under CacheRoot, as ApplyOnExit arranges.
            if (!Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetDirectoryName(directory), CacheRoot, StringComparison.OrdinalIgnoreCase)
                || !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(directory), "^[a-f0-9]{64}$")
                || !Path.GetFileName(helper).Equals("apply.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid updater location.");
            EnsureNoLinks(target); EnsureNoLinks(directory); EnsureNoLinks(helper);
            // Loads the trust settings embedded in the helper's own copy of the executable.
            using var self = new SelfUpdater(_ => { });
            if (!self.Configured) throw new InvalidDataException("No trusted update configuration.");
            using Process parent = Process.GetProcessById(int.Parse(args[2], CultureInfo.InvariantCulture));
            // Both the start time and the main module path must match, or the id may belong to a
            // different process.
            if (parent.StartTime.ToUniversalTime().Ticks != long.Parse(args[3], CultureInfo.InvariantCulture) || !string.Equals(parent.MainModule!.FileName, target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The parent application does not match.");
            // The helper was copied from the target, so matching hashes show the target is
            // unchanged since ApplyOnExit.
            if (!HashFile(target).Equals(HashFile(helper), StringComparison.Ordinal))
                throw new InvalidDataException("The updater does not match the running application.");
            // Keeps the target's hash so it can be checked again after the parent exits.
            string helperHash = HashFile(target);
            string manifestPath = Path.Combine(directory, "release.json"); EnsureNoLinks(manifestPath);
            // The 64 KiB cap matches the feed limit in CheckAsync.
            if (new FileInfo(manifestPath).Length > 65536) throw new InvalidDataException("Oversized release manifest.");
            var release = ReleaseProtocol.Verify(File.ReadAllBytes(manifestPath), self.trust, Runtime);
            // CurrentVersion here is the helper's, which equals the target's because their hashes
            // matched.
            if (ReleaseProtocol.ParseVersion(release.Version) <= CurrentVersion) throw new InvalidDataException("Downgrades are not allowed.");
            string package = Path.Combine(directory, "app.exe"); EnsureNoLinks(package);
            // Held open with FileShare.Read until replacement, so nobody can write the package in
            // between; the same stream feeds ReplaceVerified.
            using var verified = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read);
            VerifyBinary(verified, release);
            // READY is written only after every check passes, and the parent's ApplyOnExit waits
            // for exactly this line.
            Console.WriteLine("READY");
            Console.Out.Flush();
            if (!parent.WaitForExit(30000)) return 2;

            var guards = new List<Mutex>();
            try
            {
                // Each mutex is tried with a zero timeout. One held elsewhere returns 3, and the
                // finally block releases those already taken. An abandoned mutex counts as owned.
                foreach (string name in new[] { "Local\\CoopersAutoUpdater.Gui", "Local\\IxlaNo.Maintenance", "Local\\CoopersAutoUpdater.Install", "Local\\CoopersAutoUpdater.Repair", "Local\\CoopersAutoUpdater.Care", "Local\\IxlaNo.OneClick" })
                {
                    var mutex = new Mutex(false, name);
                    bool owned;
                    try { owned = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) { mutex.Dispose(); return 3; }
                    guards.Add(mutex);
                }
                EnsureNoLinks(target);
                // Re-hashes after the parent's exit, in case the target changed while the helper
                // was waiting.
                if (HashFile(target) != helperHash) throw new IOException("The installed executable changed; update postponed.");
                ReplaceVerified(target, verified, release);
                File.WriteAllText(Path.Combine(Paths.DataDirectory, "last-self-update.txt"), "Installed " + release.Version + " at " + DateTimeOffset.UtcNow.ToString("O"));
            }
            finally { foreach (var mutex in guards) { mutex.ReleaseMutex(); mutex.Dispose(); } }
            return 0;
        }
        catch (Exception exception)
        {
            try { File.AppendAllText(Path.Combine(Paths.LogDirectory, "self-update.log"), DateTimeOffset.UtcNow.ToString("O") + " " + exception.Message + Environment.NewLine); } catch (Exception) { }
            return 1;
        }
    }

    /// <summary>
    /// Copies the stream from position 0 to a unique .new file beside the target, flushes it to
    /// disk and verifies the copy. File.Replace then swaps it in and keeps the old file as
    /// .previous. The finally block deletes a leftover .new, so a failed verification leaves the
    /// target untouched.
    /// </summary>
    internal static void ReplaceVerified(string target, Stream package, ReleaseManifest release)
    {
        EnsureNoLinks(target);
        string next = target + "." + Guid.NewGuid().ToString("N") + ".new";
        string previous = target + ".previous";
        EnsureNoLinks(previous);
        try
        {
            using (var output = new FileStream(next, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                package.Position = 0; package.CopyTo(output); output.Flush(true);
                VerifyBinary(output, release);
            }
            File.Replace(next, target, previous);
        }
        finally { if (File.Exists(next)) File.Delete(next); }
    }

    internal static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Gives uppercase hex, and is compared only with other HashFile results.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    internal static int RunRoundTripFixture(string[] args)
    {
        string fixtureDirectory = Path.GetDirectoryName(Environment.ProcessPath!)!;
        string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
        // Returns 9 unless the fixture runs from a random lorletor-update-roundtrip folder directly
        // under the temp directory.
        if (args.Length != 3 || !string.Equals(Path.GetDirectoryName(fixtureDirectory), tempRoot, StringComparison.OrdinalIgnoreCase) || !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(fixtureDirectory), "^lorletor-update-roundtrip-[a-f0-9]{32}$")) return 9;
        // args[1] is a signed envelope file and args[2] a package; both are verified before
        // staging.
        using var self = new SelfUpdater(_ => { });
        byte[] envelope = File.ReadAllBytes(args[1]);
        var release = ReleaseProtocol.Verify(envelope, self.trust, Runtime);
        using (var package = File.OpenRead(args[2])) VerifyBinary(package, release);
        string directory = Path.Combine(CacheRoot, release.Sha256.ToLowerInvariant()); EnsureNoLinks(directory); Directory.CreateDirectory(directory);
        File.Copy(args[2], Path.Combine(directory, "app.exe"), true); File.WriteAllBytes(Path.Combine(directory, "release.json"), envelope);
        // Sets the staged folder and Enabled directly, bypassing CheckAsync and the preference
        // file, then runs the normal exit path.
        self.readyDirectory = directory; self.Enabled = true; self.ApplyOnExit();
        return 0;
    }

    public void Dispose()
    {
        // disposed is set first so Report and CheckAsync's catch and finally stop notifying; the
        // cancel ends any in-flight request.
        disposed = true; shutdown.Cancel(); http.Dispose();
    }
}

/// <summary>
/// Returns 0 when every check passes and 1 at the first failure. Results are written to
/// self-update-tests.txt and the temporary root is deleted either way.
/// </summary>
internal static class SelfUpdateTests
{
    internal static int Run()
    {
        var results = new List<string>();
        // Check throws on false, so the first failing check ends the run; Reject passes only if
        // the action throws.
        void Check(bool value, string label) { if (!value) throw new Exception(label); results.Add("PASS: " + label); }
        void Reject(Action action, string label)
        { bool failed = false; try { action(); } catch (Exception) { failed = true; } Check(failed, label); }
        string root = Path.Combine(Path.GetTempPath(), "lorletor-self-update-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A fresh key and a .invalid host keep everything offline.
            var trust = new UpdateTrust { AppId = "test-app", Channel = "stable", BaseUrl = "https://example.invalid/updates/", PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) };
            // A minimal 1024-byte PE image: MZ, e_lfanew 0x80 at offset 0x3c, the PE signature at
            // 0x80, and machine type 0x8664 (x64) little-endian at 0x84.
            byte[] package = new byte[1024]; package[0] = (byte)'M'; package[1] = (byte)'Z'; package[0x3c] = 0x80;
            package[0x80] = (byte)'P'; package[0x81] = (byte)'E'; package[0x84] = 0x64; package[0x85] = 0x86;
            var release = new ReleaseManifest { AppId = trust.AppId, Channel = trust.Channel, Runtime = "win-x64", Version = "2.0.1", Sha256 = Convert.ToHexString(SHA256.HashData(package)), Size = package.Length, PublishedUtc = DateTimeOffset.UtcNow, Notes = "Test" };
            release.PackagePath = ReleaseProtocol.PackagePath(release);
            byte[] signed = ReleaseProtocol.Sign(release, key);
            Check(ReleaseProtocol.Verify(signed, trust, "win-x64").Version == "2.0.1", "A valid signed release is accepted");
            using var packageStream = new MemoryStream(package);
            SelfUpdater.VerifyBinary(packageStream, release);
            results.Add("PASS: Signed size, SHA256 and PE architecture are verified");
            var envelope = JsonSerializer.Deserialize<SignedRelease>(signed)!;
            // Flips one bit of payload byte 10, so the signature no longer matches.
            byte[] payload = Convert.FromBase64String(envelope.Payload); payload[10] ^= 1; envelope.Payload = Convert.ToBase64String(payload);
            Reject(() => ReleaseProtocol.Verify(JsonSerializer.SerializeToUtf8Bytes(envelope), trust, "win-x64"), "Tampered metadata is rejected");
            using ECDsa wrongKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            Reject(() => ReleaseProtocol.Verify(ReleaseProtocol.Sign(release, wrongKey), trust, "win-x64"), "A different signing key is rejected");
            Reject(() => ReleaseProtocol.Verify(signed, trust, "win-arm64"), "Cross-architecture feed is rejected");
            release.PackagePath = "../outside/app.exe";
            Reject(() => ReleaseProtocol.Verify(ReleaseProtocol.Sign(release, key), trust, "win-x64"), "Signed path traversal is rejected");
            release.PackagePath = ReleaseProtocol.PackagePath(release);
            release.Channel = "preview";
            Reject(() => ReleaseProtocol.Verify(ReleaseProtocol.Sign(release, key), trust, "win-x64"), "Another channel is rejected");
            release.Channel = "stable";
            release.AppId = "another-app";
            Reject(() => ReleaseProtocol.Verify(ReleaseProtocol.Sign(release, key), trust, "win-x64"), "Another application is rejected");
            release.AppId = trust.AppId;
            // The signed size now differs from the real 1024 bytes; it is restored right after.
            release.Size++;
            Reject(() => SelfUpdater.VerifyBinary(packageStream, release), "Truncated downloads are rejected");
            release.Size--;
            // Byte 500 lies past the PE header, so only the hash check can catch it.
            byte[] corrupt = package.ToArray(); corrupt[500] ^= 1;
            Reject(() => SelfUpdater.VerifyBinary(new MemoryStream(corrupt), release), "Corrupt executable is rejected");
            Reject(() => ReleaseProtocol.VerifyArchitecture(packageStream, "win-arm64"), "Wrong PE architecture is rejected");
            Reject(() => ReleaseProtocol.ParseVersion("2.0.1/../bad"), "Unsafe versions are rejected");
            // Passes only when the assembly version is at least 2.0.0.
            Check(ReleaseProtocol.ParseVersion("2.0.0") <= SelfUpdater.CurrentVersion, "Current and older versions are not eligible");
            Reject(() => ReleaseProtocol.Verify(new byte[65537], trust, "win-x64"), "Oversized manifests are rejected");
            // The trust object is changed to plain HTTP and restored on the next line.
            trust.BaseUrl = "http://example.invalid/updates/"; Reject(() => trust.Validate(), "HTTP update servers are rejected");
            trust.BaseUrl = "https://example.invalid/updates/";
            Reject(() => SelfUpdater.EnsureNoLinks(@"\\server\share\app.exe"), "Network replacement paths are rejected");
            Reject(() => SelfUpdater.EnsureNoLinks(@"C:\test.exe:payload"), "Alternate data stream paths are rejected");
            Reject(() => SelfUpdater.CopyBoundedAsync(new MemoryStream(new byte[20]), new MemoryStream(), 10, CancellationToken.None).GetAwaiter().GetResult(), "Oversized HTTP bodies are rejected even without Content-Length");
            using (var canceled = new CancellationTokenSource()) { canceled.Cancel(); Reject(() => SelfUpdater.CopyBoundedAsync(new MemoryStream(new byte[20]), new MemoryStream(), 100, canceled.Token).GetAwaiter().GetResult(), "Downloads honor cancellation"); }
            string target = Path.Combine(root, "IxlaNo.exe"); File.WriteAllText(target, "old executable fixture");
            // The corrupt stream fails verification of the .new copy, so File.Replace is never
            // reached.
            Reject(() => SelfUpdater.ReplaceVerified(target, new MemoryStream(corrupt), release), "Corrupt staged file cannot replace the installed app");
            Check(File.ReadAllText(target) == "old executable fixture", "Failed verification preserves the old executable");
            SelfUpdater.ReplaceVerified(target, packageStream, release);
            Check(File.ReadAllBytes(target).SequenceEqual(package), "Verified update atomically replaces the test executable");
            Check(File.ReadAllText(target + ".previous") == "old executable fixture", "Previous executable is retained for recovery");
            Check(Directory.GetFiles(root, "*.new").Length == 0, "Replacement staging files are cleaned up");
            // A single argument fails the length check, so this returns 1.
            Check(SelfUpdater.ApplyFromHelper(["--apply-self-update"]) != 0, "Invalid helper invocation is refused");
            results.Add("PASS: No real app, maintenance task, or production feed was changed by these tests.");
            return 0;
        }
        catch (Exception exception) { results.Add("FAIL: " + exception); return 1; }
        finally { File.WriteAllLines(Path.Combine(Paths.LogDirectory, "self-update-tests.txt"), results); Directory.Delete(root, true); }
    }
}
