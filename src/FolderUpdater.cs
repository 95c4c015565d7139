/*
 * Builds a new hub version folder from a published file manifest, then hands off to a helper
 * process that starts it and rolls back if it fails. ApplyAsync downloads the size-capped manifest
 * and checks its SHA-256 against the published value. Parse and Resolve then validate it. Files
 * whose hash already matches in the running or previous version folder are copied, and the rest
 * are downloaded as gzip objects, four at a time, into a .partial folder. That folder is renamed
 * and self-tested, and only then is the install state switched and this executable relaunched with
 * FinishArgument. RunFinish runs in that relaunched process and may call RollBack;
 * CleanupOldVersions later removes folders the state no longer names.
 */
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Hub;

/// <summary>
/// Folder-manifest update. The release publishes a manifest with every file's SHA-256 and size.
/// Files already present with the same hash in the running or the previous version folder are copied
/// locally instead of downloaded, so the download is only what actually changed. A version that fails
/// its self-test is discarded; one that exits with an error right after its start is rolled back to the
/// previous version, so a broken release cannot leave the install unusable.
/// </summary>
internal static class FolderUpdater
{
	/// <summary>
	/// The relaunched process receives this first, then the old process id, the new version and the
	/// previous version, which is the order RunFinish reads from args[1] to args[3].
	/// </summary>
	public const string FinishArgument = "--finish-update";
	/// <summary>
	/// Parse rejects a manifest with zero files or more than this many.
	/// </summary>
	private const int MaxFiles = 5000;
	/// <summary>
	/// Cap on the sum of unpacked file sizes, 1 GiB, checked in Parse as entries are added.
	/// </summary>
	private const long MaxTotalBytes = 1024L * 1024 * 1024;
	/// <summary>
	/// GetLimitedAsync refuses a manifest larger than 4 MiB, before it is hashed or parsed.
	/// </summary>
	private const int MaxManifestBytes = 4_194_304;
	/// <summary>
	/// Number of object downloads allowed to run at once through the semaphore in ApplyAsync.
	/// </summary>
	private const int Parallel = 4;

	/// <summary>
	/// True only for an absolute https manifest address, a 64-hex-digit manifest hash and a version
	/// that HubInstall accepts.
	/// </summary>
	public static bool CanApply(HubUpdateInfo info) => AllowedUri(info.Manifest) != null
		&& IsSha256(info.ManifestSha256) && HubInstall.IsSafeVersion(info.Version);

	/// <summary>Downloads the new version, switches current to it and starts it. False changes nothing and the normal download is used.</summary>
	public static async Task<(bool Applied, HubUpdateFailure Why, bool Rejected)> ApplyAsync(
		HubUpdateInfo info, IProgress<LoadProgress>? progress, int step, int totalSteps)
	{
		var root = HubInstall.Root!;
		var running = HubInstall.RunningVersion!;
		var manifestUri = AllowedUri(info.Manifest)!;
		if (root == null || running == null || manifestUri == null || !CanApply(info))
			return (false, HubUpdateFailure.Manifest, false);

		// The partial folder sits beside the target in the same parent, so the final
		// Directory.Move is a rename within the install root.
		var target = HubInstall.VersionDir(root, info.Version);
		var partial = target + ".partial";
		try
		{
			progress?.Report(new LoadProgress("Проверка обновления хаба...", step, totalSteps));
			using var http = HubHttp.Create(TimeSpan.FromSeconds(30));
			var manifestBytes = await HubHttp.RetryAsync(
				() => GetLimitedAsync(http, manifestUri, MaxManifestBytes),
				3, new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) });
			// The hash covers the exact downloaded bytes, so Parse only ever sees content matching
			// the published digest.
			if (!DownloadIntegrity.HashMatches(info.ManifestSha256, Convert.ToHexString(SHA256.HashData(manifestBytes))))
			{
				HubLog.Write("update: manifest SHA-256 mismatch");
				return (false, HubUpdateFailure.HashMismatch, true);
			}
			var manifest = Parse(manifestBytes, info.Version, out var why);
			if (manifest == null) { HubLog.Write("update: manifest rejected: " + why); return (false, HubUpdateFailure.Manifest, true); }

			// Removes leftovers of an interrupted attempt. A target folder is deleted only when it
			// is not the running version's folder.
			DeleteDirectoryQuietly(partial);
			if (Directory.Exists(target) && !SamePath(target, HubInstall.VersionDir(root, running)))
				Directory.Delete(target, true); // leftover from a failed attempt under the same name
			Directory.CreateDirectory(partial);

			// Reuse sources are searched in this order: the running folder first, then the
			// previous version's folder if one is recorded and differs. Folders that do not exist
			// are dropped.
			var localDirs = new[] { HubInstall.VersionDir(root, running), PreviousDir(root, running) }
				.Where(d => d != null && Directory.Exists(d)).Select(d => d!).ToArray();
			var downloads = new List<(string Rel, ManifestFile File)>();
			long reused = 0;
			foreach (var (rel, file) in manifest.Files)
			{
				// Parse has already passed every path through Resolve, so a null result is not
				// expected here.
				var localPath = Resolve(partial, rel)!;
				Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
				// Reused bytes count the unpacked Size and only feed the log line.
				if (await TryReuseAsync(localDirs, rel, file, localPath))
					reused += file.Size;
				else
					downloads.Add((rel, file));
			}
			// The progress total uses the packed size when the manifest gives one and the unpacked
			// size otherwise. For example, a 10 MB file with Packed 3 MB adds 3 MB, matching the
			// compressed bytes that CountingStream reports.
			var toDownload = downloads.Sum(d => d.File.Packed > 0 ? d.File.Packed : d.File.Size);
			HubLog.Write($"update: {info.Version}: {manifest.Files.Count} files, reused {reused} bytes, " +
				$"downloading {downloads.Count} files ({toDownload} bytes)");

			// Progress arrives from 4 parallel downloads. The lock keeps the throttle check and its
			// timestamp together so two workers do not both pass the same window.
			long done = 0;
			var reportGate = new object();
			var lastReport = DateTime.MinValue;
			using var slots = new SemaphoreSlim(Parallel);
			// Holds the first object failure. Workers that get a slot after it is set return
			// without downloading.
			HubUpdateFailure? objectFailure = null;
			await Task.WhenAll(downloads.Select(async d =>
			{
				await slots.WaitAsync();
				try
				{
					if (objectFailure != null) return;
					// Objects are named by lowercase content hash and resolved relative to the
					// manifest's own folder.
					var uri = new Uri(manifestUri, "objects/" + d.File.Sha256.ToLowerInvariant() + ".gz");
					var error = await DownloadObjectAsync(http, uri, d.File, Resolve(partial, d.Rel)!, delta =>
					{
						// The running total is updated atomically on every chunk. A report inside
						// the 150 ms window is dropped rather than queued, so the bar can lag by
						// up to that long.
						var current = Interlocked.Add(ref done, delta);
						lock (reportGate)
						{
							if ((DateTime.UtcNow - lastReport).TotalMilliseconds < 150) return;
							lastReport = DateTime.UtcNow;
						}
						progress?.Report(new LoadProgress(
							SelfUpdater.FormatDownloadStatus(current, toDownload), step, totalSteps));
					});
					if (error != null) objectFailure ??= error.Value;
				}
				finally { slots.Release(); }
			}));
			if (objectFailure != null)
			{
				DeleteDirectoryQuietly(partial);
				// Only a verification failure sets Rejected; a plain network failure does not.
				return (false, objectFailure.Value, objectFailure.Value == HubUpdateFailure.HashMismatch);
			}

			progress?.Report(new LoadProgress("Установка обновления...", step, totalSteps));
			// The version folder appears under its final name only once every file has been
			// verified.
			Directory.Move(partial, target);
			var newExe = Path.Combine(target, "Hub.exe");
			// A new version without Hub.exe, or one failing the probe, is deleted before any state
			// is written, so the running version stays current.
			if (!File.Exists(newExe) || !SelfUpdater.ProbeNewExe(newExe))
			{
				HubLog.Write("update: " + info.Version + " did not pass self-test, keeping " + running);
				DeleteDirectoryQuietly(target);
				return (false, HubUpdateFailure.SelfTest, true);
			}

			// State is written after the self-test and before the relaunch, so the helper and
			// RollBack can find the running version recorded as previous.
			HubInstall.WriteState(root, info.Version, running);
			HubLog.Write("update: hub-install.json -> current " + info.Version + ", previous " + running);

			// Relaunches the currently running executable, not the new one. That helper process
			// starts the new version once this process has exited.
			var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden };
			psi.ArgumentList.Add(FinishArgument);
			psi.ArgumentList.Add(Environment.ProcessId.ToString());
			psi.ArgumentList.Add(info.Version);
			psi.ArgumentList.Add(running);
			if (Wpf.App.StartInTray) psi.ArgumentList.Add("--tray");
			Process.Start(psi)?.Dispose();
			return (true, HubUpdateFailure.None, false);
		}
		catch (Exception e)
		{
			HubLog.Write("update: folder update failed: " + e.Message);
			DeleteDirectoryQuietly(partial);
			return (false, HubUpdateFailure.Download, false);
		}
	}

	private sealed class Manifest
	{
		public int Schema { get; set; }
		public string Project { get; set; } = "";
		public string Version { get; set; } = "";
		public Dictionary<string, ManifestFile> Files { get; set; } = new();
	}
	private sealed class ManifestFile
	{
		public string Sha256 { get; set; } = "";
		public long Size { get; set; }
		public long Packed { get; set; }
	}

	/// <summary>Runs in the helper process: waits for the old process to exit, starts the new version and
	/// rolls back to the previous one if it cannot start or exits with an error.</summary>
	public static void RunFinish(string[] args)
	{
		// Malformed arguments make the helper return silently without starting anything.
		if (args.Length < 4 || !int.TryParse(args[1], out var oldPid)
			|| !HubInstall.IsSafeVersion(args[2]) || !HubInstall.IsSafeVersion(args[3]) || HubInstall.Root is not { } root)
			return;
		var newVersion = args[2];
		var previousVersion = args[3];
		SelfUpdater.WaitForOriginalProcessToExit(oldPid);
		var newExe = Path.Combine(HubInstall.VersionDir(root, newVersion), "Hub.exe");
		try
		{
			var psi = new ProcessStartInfo(newExe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(newExe)! };
			if (args.Skip(4).Contains("--tray")) psi.ArgumentList.Add("--tray");
			using var proc = Process.Start(psi);
			// If WaitForExit times out after StartWatch, the new version is treated as started.
			// Rollback happens only when no process was created or when it exits with a nonzero
			// code inside that window.
			if (proc == null || (proc.WaitForExit((int)SelfUpdater.StartWatch.TotalMilliseconds) && proc.ExitCode != 0))
			{
				HubLog.Write($"update: {newVersion} exited with " +
					$"{(proc == null ? "no process" : proc.ExitCode.ToString())}, rolling back to {previousVersion}");
				RollBack(root, newVersion, previousVersion);
			}
		}
		catch (Exception e)
		{
			HubLog.Write("update: could not start the new Hub, rolling back: " + e.Message);
			RollBack(root, newVersion, previousVersion);
		}
	}

	private static void RollBack(string root, string failed, string previous)
	{
		try
		{
			// Makes the previous version current again and clears previous. The failed version is
			// then recorded through RejectUpdate.
			HubInstall.WriteState(root, previous, null);
			HubLocalSettings.RejectUpdate(failed);
		}
		catch (Exception e) { HubLog.Write("update: rollback state write failed: " + e.Message); }
		// Starts the Hub.exe at the install root even when the state write above failed.
		SelfUpdater.StartQuietly(Path.Combine(root, "Hub.exe"));
	}

	/// <summary>Removes every version folder except the running, previous and current versions.</summary>
	public static void CleanupOldVersions()
	{
		if (HubInstall.Root is not { } root) return;
		try
		{
			var state = HubInstall.ReadState(root);
			// Kept names are rebuilt as "app-" plus the version and compared case-insensitively
			// against folder names. A leftover such as "app-2.0.partial" matches no kept name and
			// is removed too.
			var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var v in new[] { state.Current, state.Previous, HubInstall.RunningVersion })
				if (v != null) keep.Add("app-" + v);
			foreach (var dir in Directory.GetDirectories(root, "app-*"))
			{
				var name = Path.GetFileName(dir);
				if (keep.Contains(name)) continue;
				HubLog.Write("update: removing old version folder " + name);
				DeleteDirectoryQuietly(dir);
			}
		}
		catch (Exception e) { HubLog.Write("update: cleanup failed: " + e.Message); }
	}

	private static string? PreviousDir(string root, string running)
	{
		var previous = HubInstall.ReadState(root).Previous;
		// Returns null when there is no previous version or it equals the running one, so the same
		// folder is not searched twice.
		return previous == null || previous.Equals(running, StringComparison.OrdinalIgnoreCase)
			? null : HubInstall.VersionDir(root, previous);
	}

	private static async Task<bool> TryReuseAsync(string[] dirs, string rel, ManifestFile file, string destination)
	{
		foreach (var dir in dirs)
		{
			var source = Resolve(dir, rel);
			try
			{
				// The cheap size comparison runs before hashing, so a file of the wrong length is
				// never read.
				if (source == null || !File.Exists(source) || new FileInfo(source).Length != file.Size) continue;
				// The file on disk is hashed first because it may have been tampered with since install.
				if (!DownloadIntegrity.HashMatches(file.Sha256, await DownloadIntegrity.Sha256HexAsync(source))) continue;
				File.Copy(source, destination, true);
				return true;
			}
			catch { /* locked or unreadable, try the other directory or download */ }
		}
		// False sends the file to the download list.
		return false;
	}

	private static async Task<HubUpdateFailure?> DownloadObjectAsync(
		HttpClient http, Uri uri, ManifestFile file, string destination, Action<long> report)
	{
		// Bytes go to a .download file that replaces the destination only after size and hash
		// pass.
		var tmp = destination + ".download";
		for (var attempt = 1; attempt <= 3; attempt++)
		{
			// Network (compressed) bytes move the progress bar; a failed attempt takes its share back.
			long reported = 0;
			try
			{
				using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
				{
					response.EnsureSuccessStatusCode();
					await using (var net = await response.Content.ReadAsStreamAsync())
					{
						var counted = new CountingStream(net, delta => { reported += delta; report(delta); });
						await using (var gz = new GZipStream(counted, CompressionMode.Decompress))
						using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
						using (var idleWindow = new CancellationTokenSource(HubHttp.IdleTimeout))
						{
							await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
							{
								var buffer = new byte[81920];
								long total = 0;
								int count;
								while ((count = await gz.ReadAsync(buffer, idleWindow.Token)) > 0)
								{
									// Every completed read proves progress and gets a fresh idle window.
									idleWindow.CancelAfter(HubHttp.IdleTimeout);
									total += count;
									// Size is checked while inflating: a payload that lies about its size never fills the disk.
									if (total > file.Size) return Fail(tmp, HubUpdateFailure.HashMismatch, uri);
									hasher.AppendData(buffer, 0, count);
									await output.WriteAsync(buffer.AsMemory(0, count));
								}
								// A payload shorter than the manifest size fails the same way as a
								// longer one.
								if (total != file.Size) return Fail(tmp, HubUpdateFailure.HashMismatch, uri);
							}
							// The digest is compared after the output file has been closed, over
							// exactly the bytes that were written.
							if (!DownloadIntegrity.HashMatches(file.Sha256, Convert.ToHexString(hasher.GetHashAndReset())))
								return Fail(tmp, HubUpdateFailure.HashMismatch, uri);
						}
					}
				}
				File.Move(tmp, destination, true);
				return null;
			}
			catch (Exception e)
			{
				// Takes this attempt's compressed bytes back out of the shared progress total.
				report(-reported);
				TryDelete(tmp);
				HubLog.Write($"update: {uri.AbsolutePath} attempt {attempt} failed: {e.Message}");
				// Waits 1 s after the first failure and 2 s after the second. A third failure ends
				// with Download.
				if (attempt < 3) await Task.Delay(TimeSpan.FromSeconds(attempt));
			}
		}
		return HubUpdateFailure.Download;
	}

	private static HubUpdateFailure Fail(string tmp, HubUpdateFailure failure, Uri uri)
	{
		HubLog.Write("update: " + uri.AbsolutePath + " failed verification");
		TryDelete(tmp);
		return failure;
	}

	/// <summary>Reports the network (compressed) bytes as they are read, so the bar moves at full granularity.</summary>
	private sealed class CountingStream(Stream inner, Action<long> onRead) : Stream
	{
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override int Read(byte[] buffer, int offset, int count)
		{
			var read = inner.Read(buffer, offset, count);
			// A zero-byte read at the end of the stream is not reported.
			if (read > 0) onRead(read);
			return read;
		}
		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
		{
			var read = await inner.ReadAsync(buffer, token);
			if (read > 0) onRead(read);
			return read;
		}
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}

	/// <summary>Besides its SHA-256, the manifest is checked by content: schema, version, every path
	/// inside the install folder (Resolve-confined, no dot segments, no ADS), a cap on file count and total size,
	/// and hex digests.</summary>
	private static Manifest? Parse(byte[] bytes, string expectedVersion, out string why)
	{
		why = null!;
		Manifest? manifest;
		// Property names match case-insensitively. Malformed JSON becomes a reason string instead
		// of an exception.
		try { manifest = JsonSerializer.Deserialize<Manifest>(bytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
		catch (JsonException e) { why = "json: " + e.Message; return null; }
		// Only schema 1 is accepted.
		if (manifest == null || manifest.Schema != 1) { why = "schema"; return null; }
		// The version inside the manifest must equal the requested version exactly, so a manifest
		// from another release is refused even though its hash matched.
		if (!string.Equals(manifest.Version, expectedVersion, StringComparison.Ordinal)) { why = "version " + manifest.Version; return null; }
		if (manifest.Files.Count > MaxFiles || manifest.Files.Count == 0) { why = "file count " + manifest.Files.Count; return null; }
		// Dictionary keys use the default ordinal comparer, so the entry must be named exactly
		// "Hub.exe".
		if (!manifest.Files.ContainsKey("Hub.exe")) { why = "no Hub.exe"; return null; }
		long total = 0;
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var (rel, file) in manifest.Files)
		{
			// "a/b.txt" and "A/B.txt" meaning the same file on NTFS must not hide inside the manifest.
			if (Resolve(@"C:\probe\app", rel) == null || !seen.Add(rel.Replace('\\', '/'))) { why = "path " + rel; return null; }
			if (!IsSha256(file.Sha256) || file.Size < 0 || file.Packed < 0) { why = "entry " + rel; return null; }
			total += file.Size;
			// The total is checked after each entry, so it stops at the 1 GiB cap long before a
			// long could overflow.
			if (total > MaxTotalBytes) { why = "too large"; return null; }
		}
		return manifest;
	}

	/// <summary>Rejects absolute paths, drives, ADS, traversal and anything that resolves outside the root,
	/// so a hostile manifest cannot write outside the version folder.</summary>
	internal static string? Resolve(string root, string rel)
	{
		// Rejecting ':' excludes both drive letters and alternate data stream names. Leading
		// separators would make the path rooted.
		if (string.IsNullOrWhiteSpace(rel) || rel.Length > 260 || rel.Contains(':') || rel.StartsWith('/') || rel.StartsWith('\\')) return null;
		var segments = rel.Split(['/', '\\']);
		// Segments ending in a space or dot are refused because Windows trims those, letting two
		// distinct names refer to one file.
		if (segments.Any(s => s.Length == 0 || s == "." || s == ".." || s.EndsWith(' ') || s.EndsWith('.')
			|| s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) return null;
		// The trailing separator stops a sibling from passing the prefix test. For example, root
		// "C:\x\app-1" must not accept "C:\x\app-10\f".
		var prefix = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
		var full = Path.GetFullPath(Path.Combine(prefix, Path.Combine(segments)));
		return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
	}

	private static Uri? AllowedUri(string? value)
		=> Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? u : null;
	/// <summary>
	/// Uri.IsHexDigit accepts both upper and lower case.
	/// </summary>
	private static bool IsSha256(string? value) => value != null && value.Length == 64 && value.All(Uri.IsHexDigit);

	private static async Task<byte[]> GetLimitedAsync(HttpClient http, Uri uri, int limit)
	{
		using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
		response.EnsureSuccessStatusCode();
		// A missing Content-Length compares false here and leaves the check to the streaming loop.
		if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("manifest too large");
		await using var stream = await response.Content.ReadAsStreamAsync();
		using var buffer = new MemoryStream();
		var chunk = new byte[81920];
		int read;
		while ((read = await stream.ReadAsync(chunk)) > 0)
		{
			buffer.Write(chunk, 0, read);
			// The limit is checked after each chunk, so at most limit plus one 81920-byte chunk is
			// buffered before the exception.
			if (buffer.Length > limit) throw new InvalidDataException("manifest too large");
		}
		return buffer.ToArray();
	}

	/// <summary>
	/// Trailing backslashes are trimmed, so "C:\a\" and "C:\a" compare equal.
	/// </summary>
	private static bool SamePath(string a, string b) =>
		string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Best effort: any error while deleting is ignored.
	/// </summary>
	private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
	private static void DeleteDirectoryQuietly(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
}
