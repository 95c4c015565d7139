/*
 * Keeps each game in its own folder, with versions/, manifests/, a chunks/ cache of packed
 * downloads and the hub-game.json state file. An update first checks an RSA-signed pointer against
 * the catalog's keys, then downloads the manifest it names and checks its size and SHA-256 before
 * parsing it strictly. InstallAsync downloads only the chunks that neither the current release nor
 * the cache holds, using bounded workers. It then builds every file into versions/REL-nnn.partial,
 * moves that folder into place and records Current, Previous and PendingReady in the state file.
 * After the first start, MarkReady or RollBack settles PendingReady, and every network read goes
 * through GetBoundedAsync, which caps the size and fails on silence.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Hub;

/// Updates by a signed release pointer, a manifest verified against it and 4 MiB chunks.
internal static class InstalledGames
{
	/// <summary>
	/// Idle limit for a single read. GetBoundedAsync restarts it before each read, so it limits
	/// gaps in the data, not the total download time.
	/// </summary>
	static readonly TimeSpan Silence = TimeSpan.FromSeconds(45);
	/// <summary>
	/// The client's overall timeout is off; waiting is limited only by the Silence token in
	/// GetBoundedAsync.
	/// </summary>
	static readonly HttpClient Http = HubHttp.Create(Timeout.InfiniteTimeSpan);
	/// <summary>
	/// ReleaseId needs REL- plus 4 to 9 digits, so REL-0042 matches and REL-42 does not. Hex64
	/// accepts lowercase hex only, matching Convert.ToHexStringLower so hashes compare as plain
	/// strings. Reserved matches Windows device names, bare or with an extension, such as "nul.txt"
	/// or "COM3".
	/// </summary>
	static readonly Regex ReleaseId = new("^REL-(\\d{4,9})$"), Hex64 = new("^[0-9a-f]{64}$"),
		Reserved = new("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase);
	public const string LatestSchema = "battlecards-hub-latest/1";
	public const string ManifestSchema = "battlecards-hub-manifest/1";
	public const string Platform = "windows-x86_64";

	/// <summary>
	/// MaxChunkBytes limits a chunk's unpacked size; ParseManifest lets the packed size go 4096
	/// bytes past it. Workers is the number of parallel chunk downloads and Attempts the tries per
	/// chunk.
	/// </summary>
	const int MaxFiles = 20000, Workers = 4, Attempts = 3, MaxEnvelopeBytes = 256 * 1024,
		MaxManifestBytes = 16 * 1024 * 1024, MaxChunkBytes = 4 * 1024 * 1024;
	/// <summary>
	/// Limit on the sum of all file sizes in one release.
	/// </summary>
	const long MaxReleaseBytes = 8L * 1024 * 1024 * 1024;
	const bool TestLoopback = false;

	/// <summary>
	/// Uses the folder the user chose when it is set and not empty, otherwise Games/&lt;key&gt;
	/// under the hub data folder.
	/// </summary>
	public static string InstallDir(string key)
	{
		var custom = HubLocalSettings.InstallDir(key);
		return custom is { Length: > 0 } ? custom : Path.Combine(HubDataPaths.Games, key);
	}

	/// Whether the user chose where to put the game (persisted per key).
	public static bool HasInstallDir(string key)
	{
		var custom = HubLocalSettings.InstallDir(key);
		return custom is { Length: > 0 };
	}

	/// <summary>
	/// A missing or unreadable state file yields a new default state, and the error is only logged.
	/// A corrupt file therefore acts as if nothing was ever installed.
	/// </summary>
	public static InstalledState LoadState(string dir)
	{
		try
		{
			var file = Path.Combine(dir, "hub-game.json");
			if (File.Exists(file)) return JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(file)) ?? new();
		}
		catch (Exception ex) { HubLog.Write("installed: hub-game.json unreadable: " + ex.Message); }
		return new();
	}

	/// <summary>
	/// Goes through WriteAtomic, so a crash leaves either the old state or the new one.
	/// </summary>
	static void SaveState(string dir, InstalledState state) =>
		WriteAtomic(Path.Combine(dir, "hub-game.json"), JsonSerializer.SerializeToUtf8Bytes(state, new JsonSerializerOptions { WriteIndented = true }));

	/// Where one release lives: versions/REL-nnn.
	public static string VersionDir(string dir, string releaseId) => Path.Combine(dir, "versions", releaseId);

	/// The manifest of the current release, or null when it is missing or unreadable.
	public static ReleaseManifest? CurrentManifest(string key)
	{
		var dir = InstallDir(key);
		var state = LoadState(dir);
		// A release counts as installed only when its version folder exists and its stored
		// manifest passes the same strict parse as a download.
		if (state.Current is null || !Directory.Exists(VersionDir(dir, state.Current))) return null;
		try
		{
			var file = Path.Combine(dir, "manifests", state.Current + ".json");
			return File.Exists(file) ? ParseManifest(File.ReadAllBytes(file)) : null;
		}
		catch (Exception ex) { HubLog.Write($"installed {key}: manifest of {state.Current} unreadable: {ex.Message}"); return null; }
	}

	public static bool IsInstalled(string key) => CurrentManifest(key) is not null;

	/// Size of everything in the install folder (disk usage display).
	public static long DiskBytes(string key)
	{
		try
		{
			var di = new DirectoryInfo(InstallDir(key));
			// The total includes .partial folders and the chunk cache; any IO error reports 0.
			return di.Exists ? di.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
		}
		catch { return 0; }
	}

	/// Fetches and verifies the signed release pointer.
	public static async Task<ReleasePointer> FetchLatestAsync(LauncherProjectInfo catalog, CancellationToken cancel)
	{
		var url = HttpsUri(catalog.LatestUrl) ?? throw new InstalledGameException("catalog: LatestUrl must be https");
		// The envelope is read with a 256 KiB cap before any parsing.
		return VerifyPointer(await GetBoundedAsync(url, MaxEnvelopeBytes, cancel), catalog);
	}

	/// Signature is checked against the catalog's trusted keys; everything is fail-closed.
	public static ReleasePointer VerifyPointer(byte[] raw, LauncherProjectInfo catalog)
	{
		using var doc = JsonDocument.Parse(raw);
		var root = doc.RootElement;
		ExactKeys(root, "schema_version", "key_id", "payload", "signature");
		if (root.GetProperty("schema_version").GetInt32() != 1) throw new InstalledGameException("envelope: schema_version");
		var keyId = root.GetProperty("key_id").GetString() ?? "";
		// The key is chosen by key_id; an unknown or blank key fails before the signature is
		// looked at.
		if (catalog.Keys is null || !catalog.Keys.TryGetValue(keyId, out var pem) || string.IsNullOrWhiteSpace(pem))
			throw new InstalledGameException("envelope: unknown key_id " + keyId);
		var payload = Convert.FromBase64String(root.GetProperty("payload").GetString() ?? "");
		var signature = Convert.FromBase64String(root.GetProperty("signature").GetString() ?? "");
		using (var rsa = RSA.Create())
		{
			// Key text that starts with '<' is read as an RSA XML key, anything else as PEM.
			if (pem.TrimStart().StartsWith('<')) rsa.FromXmlString(pem); else rsa.ImportFromPem(pem);
			// Keys shorter than 3072 bits are refused even when the signature would verify.
			if (rsa.KeySize < 3072) throw new InstalledGameException("envelope: key too small");
			// The signature covers the decoded payload bytes, and the inner JSON below is parsed
			// from those same bytes only after they verify.
			if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
				throw new InstalledGameException("envelope: signature invalid");
		}
		// Inner payload: bound to the game, platform and channel.
		using var inner = JsonDocument.Parse(payload);
		var p = inner.RootElement;
		// notes_url is the only optional field; every other listed field is required, and any
		// extra field is rejected.
		AllowedKeys(p, new[] { "schema", "game_id", "platform", "channel", "release_id", "sequence", "client_version",
			"minimum_client_version", "protocol_version", "manifest_url", "manifest_size", "manifest_sha256" }, "notes_url");
		if (Str(p, "schema") != LatestSchema || Str(p, "platform") != Platform) throw new InstalledGameException("payload: schema/platform");
		if (Str(p, "game_id") != catalog.GameId || Str(p, "channel") != catalog.Channel) throw new InstalledGameException("payload: game_id/channel");
		var releaseId = Str(p, "release_id");
		var sequence = p.GetProperty("sequence").GetInt64();
		if (!ReleaseId.IsMatch(releaseId) || sequence < 1) throw new InstalledGameException("payload: release_id/sequence");
		var manifestUrl = Str(p, "manifest_url");
		var manifestSize = p.GetProperty("manifest_size").GetInt64();
		var manifestSha = Str(p, "manifest_sha256");
		// The manifest must be between 1 byte and 16 MiB, and its hash must be 64 lowercase hex
		// characters.
		if (HttpsUri(manifestUrl) is null || manifestSize < 1 || manifestSize > MaxManifestBytes || !Hex64.IsMatch(manifestSha))
			throw new InstalledGameException("payload: manifest");
		var notesUrl = p.TryGetProperty("notes_url", out var notesEl) ? notesEl.GetString() : null;
		// A notes URL that is not https is dropped instead of failing the pointer.
		if (notesUrl is not null && HttpsUri(notesUrl) is null) notesUrl = null;
		return new ReleasePointer(releaseId, sequence, Str(p, "client_version"), Str(p, "minimum_client_version"),
			p.GetProperty("protocol_version").GetInt32(), manifestUrl, manifestSize, manifestSha, notesUrl);
	}

	/// Releases withdrawn by the catalog or left broken locally are never re-offered.
	public static bool IsBanned(LauncherProjectInfo catalog, InstalledState state, string releaseId) =>
		(catalog.BannedReleases?.Contains(releaseId) ?? false) || state.Bad.Contains(releaseId);

	/// Fetches and verifies the project manifest against the pointer size and hash.
	public static async Task<ReleaseManifest> FetchManifestAsync(ReleasePointer pointer, CancellationToken cancel)
	{
		// VerifyPointer already checked the URL and capped ManifestSize at 16 MiB, so the
		// null-forgiving operator and the int cast hold. The declared size also serves as the
		// download limit.
		var raw = await GetBoundedAsync(HttpsUri(pointer.ManifestUrl)!, (int)pointer.ManifestSize, cancel);
		if (raw.Length != pointer.ManifestSize || Convert.ToHexStringLower(SHA256.HashData(raw)) != pointer.ManifestSha256)
			throw new InstalledGameException("manifest: size/hash mismatch");
		var manifest = ParseManifest(raw);
		// The manifest must repeat the signed pointer's release id, sequence and client version.
		// This ties the unsigned manifest to the signature through its hash.
		if (manifest.ReleaseId != pointer.ReleaseId || manifest.Sequence != pointer.Sequence || manifest.ClientVersion != pointer.ClientVersion)
			throw new InstalledGameException("manifest: does not match the pointer");
		return manifest;
	}

	/// <summary>
	/// Used both for downloaded manifests and for those stored under manifests/.
	/// </summary>
	public static ReleaseManifest ParseManifest(byte[] raw)
	{
		using var doc = JsonDocument.Parse(raw);
		var root = doc.RootElement;
		// Strictness: an unknown field is an integration bug, never ignored.
		ExactKeys(root, "schema", "release_id", "sequence", "client_version", "entrypoint", "files");
		if (Str(root, "schema") != ManifestSchema) throw new InstalledGameException("manifest: schema");
		var releaseId = Str(root, "release_id");
		if (!ReleaseId.IsMatch(releaseId)) throw new InstalledGameException("manifest: release_id");
		// The entrypoint passes the same path checks as file paths and must also be one of the
		// files, which is checked after the loop.
		var entrypoint = SafePath(Str(root, "entrypoint"));
		var files = new List<ManifestFile>();
		// Case-insensitive, so "Data/a.bin" and "data/A.bin" count as duplicates.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		long total = 0;
		foreach (var f in root.GetProperty("files").EnumerateArray())
		{
			ExactKeys(f, "path", "size", "sha256", "chunks");
			var path = SafePath(Str(f, "path"));
			if (!seen.Add(path)) throw new InstalledGameException("manifest: duplicate path " + path);
			var size = f.GetProperty("size").GetInt64();
			var sha256 = Str(f, "sha256");
			if (size < 0 || !Hex64.IsMatch(sha256)) throw new InstalledGameException("manifest: file " + path);
			// A file is an ordered chunk list while the file hash stays end to end.
			var chunks = new List<ManifestChunk>();
			long chunksTotal = 0;
			foreach (var c in f.GetProperty("chunks").EnumerateArray())
			{
				ExactKeys(c, "sha256", "size", "packed");
				var chash = Str(c, "sha256");
				var csize = c.GetProperty("size").GetInt32();
				var packed = c.GetProperty("packed").GetInt64();
				// Unpacked size must be 1 to 4 MiB and packed size 1 to 4 MiB plus 4096.
				if (!Hex64.IsMatch(chash) || csize < 1 || csize > MaxChunkBytes || packed < 1 || packed > MaxChunkBytes + 4096)
					throw new InstalledGameException("manifest: chunk of " + path);
				chunks.Add(new ManifestChunk(chash, csize, packed));
				chunksTotal += csize;
			}
			// For example, chunks of 4194304 and 1000 bytes need a file size of 4195304. An empty
			// file has no chunks and size 0.
			if (chunksTotal != size) throw new InstalledGameException("manifest: chunk sizes of " + path);
			files.Add(new ManifestFile(path, size, sha256, chunks));
			total += size;
		}
		// A release needs between 1 and 20000 files and at most 8 GiB in total.
		if (files.Count < 1 || files.Count > MaxFiles || total > MaxReleaseBytes) throw new InstalledGameException("manifest: limits");
		if (!seen.Contains(entrypoint)) throw new InstalledGameException("manifest: no entrypoint");
		// Raw bytes are kept so the stored manifest is the exact hashed document.
		return new ReleaseManifest(releaseId, root.GetProperty("sequence").GetInt64(), Str(root, "client_version"), entrypoint, files, raw);
	}

	/// Validates a manifest path: relative, portable, bounded.
	public static string SafePath(string name)
	{
		// Rejects empty or overlong names, backslashes, drive colons, wildcard characters, control
		// characters and a leading slash.
		if (string.IsNullOrEmpty(name) || name.Length > 220 || name.Contains('\\') || name.IndexOfAny(":<>\"|?*".ToCharArray()) >= 0 ||
			name.Any(c => c < ' ') || name.StartsWith('/'))
			throw new InstalledGameException("unsafe path " + name);
		foreach (var part in name.Split('/'))
		{
			// Each segment must be non-empty, so "a//b" and a trailing slash fail. It must not be
			// "." or "..", end in a dot or space, or be a device name, so "bin/aux.dll" is
			// rejected.
			if (part.Length == 0 || part == "." || part == ".." || part.EndsWith('.') || part.EndsWith(' ') || Reserved.IsMatch(part))
				throw new InstalledGameException("unsafe path " + name);
		}
		return name;
	}

	/// Chunks of the current release, mapped by their hash to the file, offset and size that hold them.
	static Dictionary<string, (string File, long Offset, int Size)> LocalChunks(string dir, ReleaseManifest? current)
	{
		// Offsets add up chunk sizes in file order, so chunks of 4 MiB and 100 bytes sit at 0 and
		// 4194304. TryAdd keeps the first place a repeated hash appears.
		var map = new Dictionary<string, (string File, long Offset, int Size)>();
		// Without a current release nothing can be reused, so a first install downloads every
		// chunk.
		if (current is null) return map;
		var root = VersionDir(dir, current.ReleaseId);
		foreach (var f in current.Files)
		{
			long offset = 0;
			foreach (var c in f.Chunks)
			{
				map.TryAdd(c.Sha256, (Path.Combine(root, f.Path.Replace('/', Path.DirectorySeparatorChar)), offset, c.Size));
				offset += c.Size;
			}
		}
		return map;
	}

	/// Bytes the update will actually download (missing packed chunks) and the unpacked size of the release.
	public static (long Download, long Unpacked) Plan(string key, ReleaseManifest manifest)
	{
		var dir = InstallDir(key);
		var local = LocalChunks(dir, CurrentManifest(key));
		var cache = Path.Combine(dir, "chunks");
		// A chunk shared by several files is counted once. Chunks found locally or already cached
		// are left out, and the packed sizes are summed. Unpacked is the full release size because
		// every file is rebuilt into the new folder.
		var missing = manifest.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Sha256)
			.Where(c => !local.ContainsKey(c.Sha256) && !File.Exists(Path.Combine(cache, c.Sha256 + ".gz")));
		return (missing.Sum(c => c.Packed), manifest.Files.Sum(f => f.Size));
	}

	/// Downloads, verifies and adopts a release. New versions are built in versions/REL-nnn.partial
	/// and then moved into place.
	public static async Task InstallAsync(string key, LauncherProjectInfo catalog, ReleaseManifest manifest,
		IProgress<ProjectDownloadProgress>? progress, Func<string, string, string, string> text, CancellationToken cancel)
	{
		var dir = InstallDir(key);
		Directory.CreateDirectory(dir);
		var current = CurrentManifest(key);
		var local = LocalChunks(dir, current);
		var cache = Path.Combine(dir, "chunks");
		Directory.CreateDirectory(cache);
		var chunkBase = ChunkBase(manifest, catalog);

		var (download, unpacked) = Plan(key, manifest);
		var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
		// Needs download plus unpacked plus 64 MiB free; a 100 MiB download with 2048 MiB unpacked
		// needs 2212 MiB. The text callback picks one of three languages.
		if (drive.AvailableFreeSpace < download + unpacked + 64L * 1024 * 1024)
			throw new InstalledGameException(text("Недостаточно места на диске", "Not enough disk space", "磁盘空间不足") + $": {(download + unpacked) / (1024 * 1024)} MB");

		// The .partial folder survives a failed or cancelled run, and step 2 keeps files in it
		// that are already complete.
		var partial = VersionDir(dir, manifest.ReleaseId) + ".partial";
		Directory.CreateDirectory(partial);

		// 1. download missing distinct chunks (retriable, bounded workers)
		var missing = manifest.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Sha256)
			.Where(c => !local.ContainsKey(c.Sha256) && !File.Exists(Path.Combine(cache, c.Sha256 + ".gz"))).ToList();
		var label = text("Загрузка", "Downloading", "下载中");
		// Updated with Interlocked because up to four workers add to it at once.
		long received = 0;
		progress?.Report(new ProjectDownloadProgress(label, 0, download, true));
		// Every task is created at once, but each waits on the gate, so at most Workers downloads
		// run together.
		using var gate = new SemaphoreSlim(Workers);
		// WhenAll ends after every task finishes and rethrows a failure, so a chunk that fails all
		// its attempts stops the install before any file is assembled.
		await Task.WhenAll(missing.Select(async c =>
		{
			await gate.WaitAsync(cancel);
			try
			{
				await DownloadChunkAsync(chunkBase, c, cache, cancel);
				// Progress counts packed bytes to match the planned download total.
				var done = Interlocked.Add(ref received, c.Packed);
				progress?.Report(new ProjectDownloadProgress(label, done, download, true));
			}
			finally { gate.Release(); }
		}));

		// 2. assemble files from local copies and cached downloads; every byte of the file
		// is hashed from the chunks themselves, the manifest entry is the end to end proof
		var building = text("Сборка файлов", "Assembling files", "正在组装文件");
		long assembledBytes = 0;
		foreach (var file in manifest.Files)
		{
			cancel.ThrowIfCancellationRequested();
			var target = Path.Combine(partial, file.Path.Replace('/', Path.DirectorySeparatorChar));
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			// A file already in .partial with the right size and hash is skipped, so a resumed
			// install does not rebuild it.
			if (!(File.Exists(target) && new FileInfo(target).Length == file.Size && await FileHashAsync(target, cancel) == file.Sha256))
			{
				// Bytes go to a .tmp file that replaces the target only after the hash matches, so
				// a target in .partial is never half written.
				var temp = target + ".tmp";
				using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
				{
					await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
					{
						foreach (var chunk in file.Chunks)
						{
							var data = await ReadChunkAsync(chunk, local, cache, chunkBase, cancel);
							hash.AppendData(data);
							await output.WriteAsync(data, cancel);
						}
					}
					// On a mismatch the .tmp file stays behind; step 3 of a later successful run
					// deletes it.
					if (Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
						throw new InstalledGameException("assembled file hash mismatch: " + file.Path);
				}
				File.Move(temp, target, overwrite: true);
			}
			// Assembly progress is in unpacked bytes, shown as determinate.
			assembledBytes += file.Size;
			progress?.Report(new ProjectDownloadProgress(building, assembledBytes, unpacked, false));
		}

		// 3. remove stray files of this version and persist the verified manifest
		var expected = new HashSet<string>(manifest.Files.Select(f => Path.GetFullPath(Path.Combine(partial, f.Path.Replace('/', Path.DirectorySeparatorChar)))), StringComparer.OrdinalIgnoreCase);
		// Full paths are compared case-insensitively. Leftover .tmp files and files the manifest
		// no longer lists are deleted, but empty folders stay.
		foreach (var stray in Directory.EnumerateFiles(partial, "*", SearchOption.AllDirectories))
			if (!expected.Contains(Path.GetFullPath(stray))) File.Delete(stray);
		Directory.CreateDirectory(Path.Combine(dir, "manifests"));
		// The manifest is saved before the swap, so CurrentManifest can read it as soon as the
		// folder is in place.
		WriteAtomic(Path.Combine(dir, "manifests", manifest.ReleaseId + ".json"), manifest.Raw);

		// 4. adopt (directory swap), keep previous for rollback, drop everything else
		var adopted = VersionDir(dir, manifest.ReleaseId);
		var state = LoadState(dir);
		// The same release already has a folder, as in a repair or when it is the Previous
		// release; it becomes Current if it is not already.
		if (Directory.Exists(adopted))
		{
			// same release re-finished (repair): keep the old tree until the new one is in place
			var aside = adopted + ".old";
			// Clears a .old folder left by an interrupted earlier swap, since Directory.Move needs
			// a free target name.
			if (Directory.Exists(aside)) Directory.Delete(aside, true);
			Directory.Move(adopted, aside);
			Directory.Move(partial, adopted);
			Directory.Delete(aside, true);
		}
		else
		{
			Directory.Move(partial, adopted);
		}
		// Installing REL-0042 over REL-0041 sets Previous to REL-0041 and Current to REL-0042.
		// PendingReady lets the first start choose MarkReady or RollBack.
		if (state.Current != manifest.ReleaseId) { state.Previous = state.Current; state.Current = manifest.ReleaseId; state.PendingReady = true; }
		// A release that installs successfully is removed from the local ban list.
		state.Bad.Remove(manifest.ReleaseId);
		SaveState(dir, state);
		// Runs after the save so it sees the new Current and Previous; .partial and .old folders
		// match neither and are removed as well.
		Cleanup(dir, state);
		HubLog.Write($"installed {key}: {manifest.ReleaseId} ready (previous {state.Previous ?? "-"}), downloaded {download} B");
	}

	static Uri ChunkBase(ReleaseManifest manifest, LauncherProjectInfo catalog)
	{
		// LatestUrl was checked as https in FetchLatestAsync, so the null-forgiving operator
		// holds.
		var minio = HttpsUri(catalog.LatestUrl)!;
		var p = minio.AbsolutePath; var i = p.LastIndexOf("/hub/", StringComparison.Ordinal);
		if (i < 0) throw new InstalledGameException("catalog: LatestUrl must be under /hub/");
		return new Uri(minio, p[..(i + 5)] + "chunks/");
	}

	static async Task DownloadChunkAsync(Uri chunkBase, ManifestChunk c, string cache, CancellationToken cancel)
	{
		// Chunks are sharded by the first two hex characters: chunks/ab/ab….gz.
		var url = new Uri(chunkBase, c.Sha256[..2] + "/" + c.Sha256 + ".gz");
		// The exception filter retries only while attempts remain and cancellation was not
		// requested; the last failure propagates.
		for (int attempt = 1; ; attempt++)
		{
			try
			{
				var packed = await GetBoundedAsync(url, (int)c.Packed, cancel);
				if (packed.Length != c.Packed) throw new InstalledGameException("chunk packed size mismatch " + c.Sha256);
				var data = Unpack(packed, c.Size);
				// The chunk is unpacked and hashed before it is cached, so the cache only holds
				// chunks that passed once.
				if (Convert.ToHexStringLower(SHA256.HashData(data)) != c.Sha256) throw new InstalledGameException("chunk hash mismatch " + c.Sha256);
				WriteAtomic(Path.Combine(cache, c.Sha256 + ".gz"), packed);
				return;
			}
			catch (Exception ex) when (attempt < Attempts && !cancel.IsCancellationRequested)
			{
				HubLog.Write($"installed: chunk {c.Sha256[..12]} attempt {attempt} failed: {ex.Message}");
				// Waits 2 seconds after the first failure and 4 after the second; cancelling
				// aborts the wait.
				await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancel);
			}
		}
	}

	/// Reads a chunk from the local source when it exists there and still matches its hash,
	/// otherwise from the cached download (downloaded on demand).
	static async Task<byte[]> ReadChunkAsync(ManifestChunk c, Dictionary<string, (string File, long Offset, int Size)> local,
		string cache, Uri chunkBase, CancellationToken cancel)
	{
		// The local source is the current release's file at the recorded offset; Plan already
		// assumed it needs no download.
		if (local.TryGetValue(c.Sha256, out var src) && File.Exists(src.File))
		{
			try
			{
				var data = new byte[c.Size];
				await using var input = new FileStream(src.File, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.Asynchronous);
				input.Seek(src.Offset, SeekOrigin.Begin);
				await input.ReadExactlyAsync(data, cancel);
				// A hash mismatch falls through to the cache path below.
				if (Convert.ToHexStringLower(SHA256.HashData(data)) == c.Sha256) return data;
			}
			catch (EndOfStreamException) { }
			HubLog.Write("installed: local chunk " + c.Sha256[..12] + " is damaged, downloading");
		}
		var cached = Path.Combine(cache, c.Sha256 + ".gz");
		// Downloads on demand when a local copy turned out damaged, because Plan never queued that
		// chunk.
		if (!File.Exists(cached)) await DownloadChunkAsync(chunkBase, c, cache, cancel);
		var dataFromCache = Unpack(await File.ReadAllBytesAsync(cached, cancel), c.Size);
		if (Convert.ToHexStringLower(SHA256.HashData(dataFromCache)) == c.Sha256) return dataFromCache;
		// A cached chunk that no longer matches is deleted and downloaded once more. That copy was
		// hashed inside DownloadChunkAsync, and the whole file hash is checked afterwards.
		File.Delete(cached);
		await DownloadChunkAsync(chunkBase, c, cache, cancel);
		return Unpack(await File.ReadAllBytesAsync(cached, cancel), c.Size);
	}

	/// <summary>
	/// Must produce exactly size bytes: fewer makes ReadExactly throw EndOfStreamException, and any
	/// extra byte throws here.
	/// </summary>
	static byte[] Unpack(byte[] packed, int size)
	{
		using var gzip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress);
		var data = new byte[size];
		gzip.ReadExactly(data);
		if (gzip.ReadByte() != -1) throw new InstalledGameException("chunk is larger than declared");
		return data;
	}

	/// Keeps only the current and previous versions.
	static void Cleanup(string dir, InstalledState state)
	{
		// Errors are only logged, so a failed cleanup does not fail an install that already
		// succeeded.
		try
		{
			foreach (var d in Directory.EnumerateDirectories(Path.Combine(dir, "versions")))
			{
				var id = Path.GetFileName(d);
				// With Current REL-0042 and Previous REL-0041, folders such as REL-0040 and
				// REL-0042.old are deleted.
				if (id != state.Current && id != state.Previous) Directory.Delete(d, true);
			}
			foreach (var f in Directory.EnumerateFiles(Path.Combine(dir, "manifests"), "*.json"))
			{
				var id = Path.GetFileNameWithoutExtension(f);
				if (id != state.Current && id != state.Previous) File.Delete(f);
			}
			var chunks = Path.Combine(dir, "chunks");
			if (Directory.Exists(chunks)) Directory.Delete(chunks, true);  // packed cache is only needed during an install
		}
		catch (Exception ex) { HubLog.Write("installed: cleanup failed: " + ex.Message); }
	}

	/// <summary>
	/// Returns the greatest name among the .partial folders by ordinal string order. Names that are
	/// not valid release ids are ignored, and any IO error gives null.
	/// </summary>
	public static string? PendingRelease(string key)
	{
		try
		{
			var dir = Path.Combine(InstallDir(key), "versions");
			if (!Directory.Exists(dir)) return null;
			return Directory.EnumerateDirectories(dir, "*.partial").Select(d =>
			{
				var name = Path.GetFileName(d); return name[..^".partial".Length];
			}).Where(r => ReleaseId.IsMatch(r)).OrderByDescending(r => r, StringComparer.Ordinal).FirstOrDefault();
		}
		catch { return null; }
	}

	/// Removes unfinished downloads and the chunk cache; without an installed release the
	/// empty folders and the chosen install folder go too.
	public static void DiscardPending(string key)
	{
		var dir = InstallDir(key);
		var versions = Path.Combine(dir, "versions");
		if (Directory.Exists(versions))
			foreach (var p in Directory.EnumerateDirectories(versions, "*.partial")) Directory.Delete(p, true);
		var chunks = Path.Combine(dir, "chunks");
		if (Directory.Exists(chunks)) Directory.Delete(chunks, true);
		// Only when nothing is installed are the empty folders and the user's folder choice
		// cleared.
		if (CurrentManifest(key) is null)
		{
			// nothing adopted yet: do not leave an empty release folder behind
			if (Directory.Exists(versions) && !Directory.EnumerateFileSystemEntries(versions).Any()) Directory.Delete(versions);
			if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
			// With the setting cleared, InstallDir falls back to the default folder.
			HubLocalSettings.SaveInstallDir(key, null);
		}
		HubLog.Write("installed " + key + ": pending download discarded");
	}

	/// Clears the pending flag once the adopted release starts for the first time.
	public static void MarkReady(string key, string releaseId)
	{
		var dir = InstallDir(key);
		var state = LoadState(dir);
		// Does nothing unless this release is current and still pending.
		if (state.Current != releaseId || !state.PendingReady) return;
		state.PendingReady = false;
		SaveState(dir, state);
		HubLog.Write($"installed {key}: {releaseId} confirmed ready");
	}

	/// The updated version failed its first start: back to the previous one and that
	/// release is never offered again. Returns false when there is nothing to roll back to.
	public static bool RollBack(string key, string releaseId)
	{
		var dir = InstallDir(key);
		var state = LoadState(dir);
		// Acts only on a current release still waiting for its first successful start.
		if (state.Current != releaseId || !state.PendingReady) return false;
		if (state.Previous is null || !Directory.Exists(VersionDir(dir, state.Previous)))
		{
			HubLog.Write($"installed {key}: {releaseId} failed its first start, nothing to roll back to");
			return false;
		}
		// The check keeps the ban list free of duplicates; IsBanned then skips this release.
		if (!state.Bad.Contains(releaseId)) state.Bad.Add(releaseId);
		state.PendingReady = false;
		state.Current = state.Previous;
		state.Previous = null;
		// State is saved before the folder is deleted, so an interrupted delete still leaves the
		// previous release current.
		SaveState(dir, state);
		try { Directory.Delete(VersionDir(dir, releaseId), true); File.Delete(Path.Combine(dir, "manifests", releaseId + ".json")); }
		catch (Exception ex) { HubLog.Write("installed: removing failed version: " + ex.Message); }
		HubLog.Write($"installed {key}: {releaseId} rolled back to {state.Current}");
		return true;
	}

	/// Re-hashes the installed release and returns the relative paths that fail.
	public static async Task<List<string>> VerifyAsync(string key, IProgress<ProjectDownloadProgress>? progress, string label, CancellationToken cancel)
	{
		// Checks only the files the manifest lists; extra files in the folder are not reported.
		var manifest = CurrentManifest(key) ?? throw new InstalledGameException("not installed");
		var root = VersionDir(InstallDir(key), manifest.ReleaseId);
		var bad = new List<string>();
		long total = manifest.Files.Sum(f => f.Size), done = 0;
		foreach (var file in manifest.Files)
		{
			var path = Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
			// Length is checked first, so a file of the wrong size is not hashed.
			if (!File.Exists(path) || new FileInfo(path).Length != file.Size || await FileHashAsync(path, cancel) != file.Sha256) bad.Add(file.Path);
			done += file.Size;
			progress?.Report(new ProjectDownloadProgress(label, done, total, false));
		}
		return bad;
	}

	/// <summary>
	/// Removes the update folders and state, but the install folder itself is deleted only when
	/// nothing else remains in it.
	/// </summary>
	public static void Uninstall(string key)
	{
		var dir = InstallDir(key);
		foreach (var sub in new[] { "versions", "manifests", "chunks" })
		{
			var p = Path.Combine(dir, sub);
			if (Directory.Exists(p)) Directory.Delete(p, true);
		}
		File.Delete(Path.Combine(dir, "hub-game.json"));
		if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
		HubLocalSettings.SaveInstallDir(key, null);
		HubLog.Write("installed " + key + ": uninstalled from " + dir);
	}

	static async Task<string> FileHashAsync(string path, CancellationToken cancel)
	{
		await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
		var hash = await SHA256.HashDataAsync(input, cancel);
		return Convert.ToHexStringLower(hash);
	}

	/// <summary>
	/// Completing at headers lets the body be streamed and capped instead of buffered whole.
	/// </summary>
	static async Task<byte[]> GetBoundedAsync(Uri url, int limit, CancellationToken cancel)
	{
		using var silence = CancellationTokenSource.CreateLinkedTokenSource(cancel);
		silence.CancelAfter(Silence);
		using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, silence.Token);
		response.EnsureSuccessStatusCode();
		// A declared length over the limit fails before the body is read; without that header the
		// loop below still enforces the limit.
		if (response.Content.Headers.ContentLength is { } length && length > limit) throw new InstalledGameException("response too large: " + url);
		await using var stream = await response.Content.ReadAsStreamAsync(silence.Token);
		using var buffer = new MemoryStream();
		var block = new byte[81920];
		while (true)
		{
			// a peer that goes silent fails instead of stalling the update forever
			silence.CancelAfter(Silence);
			var read = await stream.ReadAsync(block, silence.Token);
			if (read == 0) break;
			// Counts bytes as they arrive, so a server that sends more than declared is stopped at
			// the limit.
			if (buffer.Length + read > limit) throw new InstalledGameException("response too large: " + url);
			buffer.Write(block, 0, read);
			// DownloadThrottle gets the byte count and the caller's token rather than the silence
			// token.
			await DownloadThrottle.WaitAsync(read, cancel);
		}
		return buffer.ToArray();
	}

	/// <summary>
	/// A reader sees either the old file or the complete new one, never a partial write.
	/// </summary>
	static void WriteAtomic(string path, byte[] data)
	{
		var temp = path + ".tmp";
		File.WriteAllBytes(temp, data);
		File.Move(temp, path, overwrite: true);
	}

	/// <summary>
	/// Accepts only absolute https URIs without user info; anything else gives null.
	/// </summary>
	static Uri? HttpsUri(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var u) && string.IsNullOrEmpty(u.UserInfo) && u.Scheme == Uri.UriSchemeHttps ? u : null;
	/// <summary>
	/// A missing field throws from GetProperty; a present field that is not a string throws the
	/// module's own exception.
	/// </summary>
	static string Str(JsonElement e, string name) { var v = e.GetProperty(name); return v.ValueKind == JsonValueKind.String ? v.GetString()! : throw new InstalledGameException("not a string: " + name); }
	static void ExactKeys(JsonElement e, params string[] names) => AllowedKeys(e, names);
	/// <summary>
	/// Rejects non-objects, repeated names (JsonDocument keeps both), names outside both lists and
	/// any missing required name.
	/// </summary>
	static void AllowedKeys(JsonElement e, string[] required, params string[] optional)
	{
		if (e.ValueKind != JsonValueKind.Object) throw new InstalledGameException("not an object");
		var seen = new HashSet<string>();
		foreach (var p in e.EnumerateObject())
		{
			if (!seen.Add(p.Name) || !required.Contains(p.Name) && !optional.Contains(p.Name))
				throw new InstalledGameException("unexpected field " + p.Name);
		}
		foreach (var n in required) if (!seen.Contains(n)) throw new InstalledGameException("missing field " + n);
	}
}
