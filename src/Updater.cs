/*
 * Keeps a local copy of the game current from a published release channel and picks a playable
 * install at launch. Playable reads active.json, then previous.json, and accepts a state only if
 * the files on disk still match the sizes it records and pass header checks. Refresh holds a lock
 * file while it compares the channel's release with the installed one. It either keeps the
 * installed copy, re-labels it, or downloads a resumable ZIP into staging, checks its digest,
 * extracts it into a new versions folder and swaps the state files atomically. Download progress
 * fills 0 to 0.9 and installation fills 0.9 to 0.999.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TelnoVo.Launcher {
	internal sealed class Updater {
		/// <summary>
		/// Default manifest location; each instance uses the channel given to its constructor, and
		/// package paths resolve relative to that channel.
		/// </summary>
		internal static readonly Uri Channel = new Uri(
			"https://updates.example/beta/godot/latest.json");
		internal const string GameExecutable = "TelnoVo.exe";
		private const string GamePack = "TelnoVo.pck";
		private const string ArchiveRoot = "TelnoVo_Godot_Beta/";
		/// <summary>
		/// Longest wait allowed for a single stream read before Read breaks the transfer.
		/// </summary>
		private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(60);
		/// <summary>
		/// Normalized to a full path once, so CheckFreeSpace and the TryDelete parent comparisons
		/// work on absolute paths.
		/// </summary>
		private readonly string root;
		private readonly Uri channel;
		private readonly HttpClient client;
		/// <summary>
		/// Byte offset the most recent Download started writing from: zero for a fresh download,
		/// otherwise the resumed length.
		/// </summary>
		internal long LastDownloadStart;
		internal Uri ChannelUri { get { return channel; } }

		internal Updater(string root, Uri channel, HttpClient client) {
			this.root = Path.GetFullPath(root);
			this.channel = channel;
			this.client = client;
		}
		internal static HttpClient CreateClient() {
			// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of
			// fetching from another host.
			HttpClient result = new HttpClient(new HttpClientHandler {
				AllowAutoRedirect = false,
			});
			result.Timeout = TimeSpan.FromSeconds(35);
			return result;
		}
		private string Active { get { return Path.Combine(root, "active.json"); } }
		private string Previous { get { return Path.Combine(root, "previous.json"); } }
		private string Versions { get { return Path.Combine(root, "versions"); } }
		private string Staging { get { return Path.Combine(root, "staging"); } }
		internal string Executable(Installation install) {
			return Path.Combine(Versions, install.directory, GameExecutable);
		}
		internal Installation Playable() {
			Installation active = ReadState(Active);
			if (IsUsable(active)) {
				return active;
			}
			Installation previous = ReadState(Previous);
			return IsUsable(previous) ? previous : null;
		}
		/// <summary>
		/// Returns null, never throws, for a missing file, a file over 8 KB, or any of the caught
		/// exception types raised while reading, parsing or validating. Callers treat null as "no
		/// installation".
		/// </summary>
		private static Installation ReadState(string path) {
			try {
				if (!File.Exists(path) || new FileInfo(path).Length > 8192) {
					return null;
				}
				Installation state = new JavaScriptSerializer().Deserialize<Installation>(File.ReadAllText(path));
				if (state == null || state.release == null || state.exeBytes <= 0
						|| state.pckBytes <= 0) {
					return null;
				}
				state.release.Validate();
				// The directory must be "<1 to 10 digits>-<32 lowercase hex>", and its number may
				// not exceed the release revision. "12-…" with revision 11 is rejected, while
				// "7-…" with revision 9 passes, which is the case a re-labelled install produces.
				Match directory = Regex.Match(state.directory ?? "",
					"\\A([0-9]{1,10})-[0-9a-f]{32}\\z");
				if (!directory.Success || long.Parse(directory.Groups[1].Value,
						CultureInfo.InvariantCulture) > state.release.revision) {
					return null;
				}
				return state;
			} catch (InvalidDataException) {
				return null;
			} catch (IOException) {
				return null;
			} catch (UnauthorizedAccessException) {
				return null;
			} catch (InvalidOperationException) {
				return null;
			} catch (ArgumentException) {
				return null;
			}
		}
		/// <summary>
		/// Sizes are compared first because it is cheap; a missing file raises
		/// FileNotFoundException, an IOException, and yields false.
		/// </summary>
		private bool IsUsable(Installation state) {
			if (state == null) {
				return false;
			}
			string exe = Executable(state);
			string pack = Path.Combine(Path.GetDirectoryName(exe), GamePack);
			try {
				if (new FileInfo(exe).Length != state.exeBytes
						|| new FileInfo(pack).Length != state.pckBytes) {
					return false;
				}
				ValidateFiles(exe, pack);
				return true;
			} catch (InvalidDataException) {
				return false;
			} catch (IOException) {
				return false;
			} catch (UnauthorizedAccessException) {
				return false;
			}
		}

		internal async Task<Installation> Refresh(IProgress<ProgressState> progress,
				CancellationToken cancel, Release known = null) {
			Directory.CreateDirectory(root);
			// FileShare.None makes this handle exclusive, so a second Refresh in any process fails
			// here with IOException while the first runs.
			FileStream guard = new FileStream(Path.Combine(root, "update.lock"),
				FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			try {
				Installation current = ReadState(Active) ?? ReadState(Previous);
				Report(progress, "Verificando atualizações…", 0);
				// A release already fetched by the caller skips the manifest request.
				Release release = known ?? await ReadRelease(cancel).ConfigureAwait(false);
				// Lower revisions are refused outright. An equal revision must carry the same
				// digest and size, and it returns early only when the installed files still check
				// out; otherwise it falls through and reinstalls.
				if (current != null && release.revision < current.release.revision) {
					throw new InvalidDataException(
						"O canal informou uma versão anterior à instalada.");
				}
				if (current != null && release.revision == current.release.revision) {
					if (release.sha256 != current.release.sha256
							|| release.bytes != current.release.bytes) {
						throw new InvalidDataException(
							"A versão publicada conflita com a versão instalada.");
					}
					if (IsUsable(current)) {
						return current;
					}
				}
				// A newer revision with identical bytes reuses the existing folder. Only
				// active.json is rewritten, and previous.json is removed.
				if (current != null && release.revision > current.release.revision
						&& release.sha256 == current.release.sha256
						&& release.bytes == current.release.bytes && IsUsable(current)) {
					Installation activated = new Installation {
						release = release, directory = current.directory,
						exeBytes = current.exeBytes, pckBytes = current.pckBytes
					};
					AtomicWrite(Active, new JavaScriptSerializer().Serialize(activated), null);
					if (File.Exists(Previous)) {
						File.Delete(Previous);
					}
					return activated;
				}
				Directory.CreateDirectory(Staging);
				Directory.CreateDirectory(Versions);
				// Leftover work folders from interrupted runs have 32-hex names; TryDelete refuses
				// anything that is not a plain work folder.
				foreach (string old in Directory.GetDirectories(Staging)) {
					if (Regex.IsMatch(Path.GetFileName(old), "\\A[0-9a-f]{32}\\z")) {
						TryDelete(Staging, old);
					}
				}
				// The partial file is named by digest. Partials for other releases are removed,
				// while this one is kept so Download can resume it.
				string archive = Path.Combine(Staging, release.sha256 + ".part");
				foreach (string stale in Directory.GetFiles(Staging, "*.part")) {
					if (!string.Equals(stale, archive, StringComparison.OrdinalIgnoreCase)) {
						TryDeleteFile(stale);
					}
				}
				string workId = Guid.NewGuid().ToString("N");
				string work = Path.Combine(Staging, workId);
				Directory.CreateDirectory(work);
				try {
					await Download(release, archive, progress, cancel).ConfigureAwait(false);
					Report(progress, "Instalando a versão " + release.version + "…", 0.9);
					string payload = Path.Combine(work, "payload");
					Directory.CreateDirectory(payload);
					Installation installation;
					try {
						// A structurally bad archive is deleted so the next attempt downloads it
						// again. Network or IO failures keep it for resuming.
						installation = Extract(release, archive, payload, progress, cancel);
					} catch (InvalidDataException) {
						TryDeleteFile(archive);
						throw;
					}
					cancel.ThrowIfCancellationRequested();
					// The folder is named "<revision>-<work id>", the shape ReadState and Prune
					// require.
					installation.directory = release.revision.ToString(
						CultureInfo.InvariantCulture) + "-" + workId;
					Directory.Move(payload, Path.Combine(Versions, installation.directory));
					// The old active.json becomes previous.json, which keeps a fallback for
					// Playable.
					AtomicWrite(Active, new JavaScriptSerializer().Serialize(installation),
						Previous);
					TryDeleteFile(archive);
					Prune(installation.directory);
					return installation;
				} finally {
					// Runs on success too; by then payload has been moved out, so only the empty
					// work folder remains.
					TryDelete(Staging, work);
				}
			} finally {
				if (guard != null) {
					guard.Dispose();
				}
			}
		}
		internal async Task<Release> ReadRelease(CancellationToken cancel) {
			using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get,
					channel)) {
				// Asks caches not to serve a stale manifest.
				request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue {
					NoCache = true,
				};
				using (HttpResponseMessage response = await client.SendAsync(
						request, HttpCompletionOption.ResponseHeadersRead,
						cancel).ConfigureAwait(false)) {
					response.EnsureSuccessStatusCode();
					using (Stream input = await response.Content.ReadAsStreamAsync()
							.ConfigureAwait(false)) {
						using (MemoryStream bytes = new MemoryStream()) {
							byte[] buffer = new byte[4096];
							int count;
							while ((count = await Read(input, buffer, cancel)
									.ConfigureAwait(false)) != 0) {
								// Stops reading as soon as the body would pass
								// Release.ManifestLimit, before buffering the excess.
								if (bytes.Length + count > Release.ManifestLimit) {
									throw new InvalidDataException(
										"O manifesto excede o tamanho permitido.");
								}
								bytes.Write(buffer, 0, count);
							}
							// Decodes as UTF-8 and drops a leading byte order mark before parsing.
							return Release.Parse(Encoding.UTF8.GetString(bytes.ToArray())
								.TrimStart('\uFEFF'));
						}
					}
				}
			}
		}
		private async Task Download(Release release, string part, IProgress<ProgressState>
				progress, CancellationToken cancel) {
			// Any existing partial is treated as a prefix of the package; one longer than the
			// published size cannot be, so it is discarded.
			long offset = File.Exists(part) ? new FileInfo(part).Length : 0L;
			if (offset > release.bytes) {
				TryDeleteFile(part);
				offset = 0;
			}
			SHA256 hash = SHA256.Create();
			try {
				byte[] buffer = new byte[131072];
				// The hash must cover the whole package, so bytes already on disk are hashed again
				// before any new bytes are appended. If the file turns out shorter than its
				// reported length, offset shrinks to what was actually read.
				if (offset > 0) {
					Report(progress, "Conferindo o que já foi baixado…",
						0.9 * offset / release.bytes);
					using (FileStream existing = new FileStream(part, FileMode.Open,
							FileAccess.Read, FileShare.Read, 131072)) {
						long already = 0;
						int count;
						while (already < offset && (count = existing.Read(buffer, 0,
								(int)Math.Min(buffer.Length, offset - already))) > 0) {
							cancel.ThrowIfCancellationRequested();
							hash.TransformBlock(buffer, 0, count, buffer, 0);
							already += count;
						}
						offset = already;
					}
				}
				// A complete partial whose digest matches returns without a network request. A
				// mismatch deletes the file and restarts from zero with a fresh hash.
				if (offset == release.bytes) {
					hash.TransformFinalBlock(new byte[0], 0, 0);
					try {
						VerifyDigest(release, offset, hash.Hash);
						return;
					} catch (InvalidDataException) {
						TryDeleteFile(part);
					}
					hash.Dispose();
					hash = SHA256.Create();
					offset = 0;
				}
				// Only the bytes still missing need room. For example, 300 MiB remaining requires
				// 364 MiB free.
				CheckFreeSpace(release.bytes - offset);
				using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get,
						new Uri(channel, release.file))) {
					if (offset > 0) {
						request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(
							offset, null);
					}
					using (HttpResponseMessage response = await client.SendAsync(request,
							HttpCompletionOption.ResponseHeadersRead, cancel)
							.ConfigureAwait(false)) {
						response.EnsureSuccessStatusCode();
						System.Net.Http.Headers.ContentRangeHeaderValue range =
							response.Content.Headers.ContentRange;
						// A resume is honoured only for a 206 that starts exactly at offset and,
						// when it states a total, the published size.
						bool append = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent
							&& range != null && range.From == offset
							&& (!range.Length.HasValue || range.Length.Value == release.bytes);
						if (!append && response.StatusCode != HttpStatusCode.OK) {
							throw new InvalidDataException(
								"O servidor respondeu um trecho inesperado do pacote.");
						}
						// A 200 answer to a range request carries the whole file, so the hash
						// restarts and FileMode.Create overwrites the partial.
						if (!append && offset > 0) {
							hash.Dispose();
							hash = SHA256.Create();
							offset = 0;
						}
						long remaining = release.bytes - offset;
						// When a length is declared it must equal the bytes still expected. For
						// example, size 1000 resumed at 400 must declare 600.
						if (response.Content.Headers.ContentLength != null
								&& response.Content.Headers.ContentLength.Value != remaining) {
							throw new InvalidDataException(
								"O tamanho publicado do pacote não corresponde ao arquivo recebido.");
						}
						LastDownloadStart = offset;
						long received = offset;
						bool overflow = false;
						using (Stream input = await response.Content.ReadAsStreamAsync()
								.ConfigureAwait(false))
						using (FileStream target = new FileStream(part, append ? FileMode.Append
								: FileMode.Create, FileAccess.Write, FileShare.None, 131072, true)) {
							Stopwatch pace = Stopwatch.StartNew();
							Report(progress, (append ? "Continuando o download da versão "
								: "Baixando a versão ") + release.version + "…",
								0.9 * received / release.bytes);
							int count;
							while ((count = await Read(input, buffer, cancel)
									.ConfigureAwait(false)) != 0) {
								received += count;
								// The chunk that crosses the published size is never written, and
								// the partial is deleted because its contents are unusable.
								if (received > release.bytes) {
									overflow = true;
									break;
								}
								await target.WriteAsync(buffer, 0, count, cancel)
									.ConfigureAwait(false);
								hash.TransformBlock(buffer, 0, count, buffer, 0);
								if (pace.ElapsedMilliseconds >= 120) {
									Report(progress, string.Format(
										"Baixando atualização… {0:F1} de {1:F1} MB",
										received / 1048576.0, release.bytes / 1048576.0),
										0.9 * received / release.bytes);
									pace.Restart();
								}
							}
							target.Flush(true);
						}
						if (overflow) {
							TryDeleteFile(part);
							throw new InvalidDataException(
								"O pacote recebido excede o tamanho publicado.");
						}
						hash.TransformFinalBlock(new byte[0], 0, 0);
						// A short transfer throws IOException but keeps the partial, so the next
						// Refresh resumes from it.
						if (received < release.bytes) {
							throw new IOException("O download terminou antes do fim. Tente novamente.");
						}
						try {
							VerifyDigest(release, received, hash.Hash);
						} catch (InvalidDataException) {
							TryDeleteFile(part);
							throw;
						}
					}
				}
			} finally {
				hash.Dispose();
			}
		}

		/// <summary>
		/// Fetches one small file next to the channel and accepts it only when its size and
		/// lowercase hex SHA-256 match the arguments exactly.
		/// </summary>
		internal async Task DownloadSmall(string relative, long bytes, string sha256,
				string destination, CancellationToken cancel) {
			using (HttpResponseMessage response = await client.GetAsync(
					new Uri(channel, relative), HttpCompletionOption.ResponseHeadersRead,
					cancel).ConfigureAwait(false)) {
				response.EnsureSuccessStatusCode();
				if (response.Content.Headers.ContentLength != null
						&& response.Content.Headers.ContentLength.Value != bytes) {
					throw new InvalidDataException(
						"O tamanho do launcher publicado não confere.");
				}
				using (Stream input = await response.Content.ReadAsStreamAsync()
						.ConfigureAwait(false))
				using (FileStream output = new FileStream(destination, FileMode.Create,
						FileAccess.Write, FileShare.None))
				using (SHA256 hash = SHA256.Create()) {
					byte[] buffer = new byte[65536];
					long total = 0;
					int count;
					while ((count = await Read(input, buffer, cancel)
							.ConfigureAwait(false)) != 0) {
						total += count;
						// The size is checked before writing, so at most the announced number of
						// bytes reaches the destination.
						if (total > bytes) {
							throw new InvalidDataException(
								"O launcher publicado excede o tamanho anunciado.");
						}
						output.Write(buffer, 0, count);
						hash.TransformBlock(buffer, 0, count, buffer, 0);
					}
					hash.TransformFinalBlock(new byte[0], 0, 0);
					string actual = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
					if (total != bytes || actual != sha256) {
						throw new InvalidDataException(
							"O launcher baixado falhou na verificação de integridade.");
					}
					output.Flush(true);
				}
			}
		}
		/// <summary>
		/// Wraps each read in a watchdog that combines the caller's token with ReadTimeout.
		/// </summary>
		private static async Task<int> Read(Stream input, byte[] buffer, CancellationToken cancel) {
			using (CancellationTokenSource watchdog = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
				watchdog.CancelAfter(ReadTimeout);
				// Disposing the stream on cancellation breaks a pending read that ignores the
				// token.
				using (watchdog.Token.Register(input.Dispose)) {
					try {
						return await input.ReadAsync(buffer, 0, buffer.Length, watchdog.Token)
							.ConfigureAwait(false);
					} catch (Exception error) {
						// If the watchdog fired, caller cancellation surfaces as
						// OperationCanceledException; otherwise the timeout surfaces as
						// IOException with the original error attached.
						if (!watchdog.IsCancellationRequested) {
							throw;
						}
						cancel.ThrowIfCancellationRequested();
						throw new IOException("A transferência ficou sem resposta. Tente novamente.", error);
					}
				}
			}
		}
		private Installation Extract(Release release, string path, string payload, IProgress<ProgressState>
				progress, CancellationToken cancel) {
			using (ZipArchive archive = ZipFile.OpenRead(path)) {
				Dictionary<string, ZipArchiveEntry> files = PackageFiles(archive);
				// Sizes come from the ZIP entries and are recorded in the state, where IsUsable
				// later compares them with the files on disk.
				Installation result = new Installation {
					release = release, exeBytes = files[GameExecutable].Length,
					pckBytes = files[GamePack].Length
				};
				long needed = 0;
				foreach (ZipArchiveEntry entry in files.Values) {
					needed += entry.Length;
				}
				// The space needed is the sum of the uncompressed entry lengths; every entry is
				// positive, so needed cannot be zero when it divides below.
				CheckFreeSpace(needed);
				long copied = 0;
				byte[] buffer = new byte[131072];
				Stopwatch pace = Stopwatch.StartNew();
				foreach (KeyValuePair<string, ZipArchiveEntry> item in files) {
					using (Stream input = item.Value.Open())
					using (FileStream output = new FileStream(Path.Combine(payload, item.Key), FileMode.CreateNew,
							FileAccess.Write, FileShare.None)) {
						long copiedFile = 0;
						int count;
						while ((count = input.Read(buffer, 0, buffer.Length)) != 0) {
							cancel.ThrowIfCancellationRequested();
							copiedFile += count;
							copied += count;
							// Each file must match its declared length exactly: too much data
							// fails inside the loop, too little fails after it.
							if (copiedFile > item.Value.Length) {
								throw new InvalidDataException("O tamanho de um arquivo extraído é inválido.");
							}
							output.Write(buffer, 0, count);
							if (pace.ElapsedMilliseconds >= 120) {
								Report(progress, "Instalando a versão " + release.version + "…",
									0.9 + 0.099 * copied / needed);
								pace.Restart();
							}
						}
						if (copiedFile != item.Value.Length) {
							throw new InvalidDataException("Um arquivo do jogo veio incompleto.");
						}
						output.Flush(true);
					}
				}
				ValidateFiles(Path.Combine(payload, GameExecutable), Path.Combine(payload, GamePack));
				return result;
			}
		}

		/// <summary>
		/// Maps allowed file names to entries. Only 2 to 4 entries are accepted: an optional empty
		/// root folder, the executable (up to 512 MiB), the pack (up to 8 GiB) and a readme (up to
		/// 1 MiB). Nested paths, empty or oversized files, and duplicates are rejected.
		/// </summary>
		private static Dictionary<string, ZipArchiveEntry> PackageFiles(ZipArchive archive) {
			Dictionary<string, ZipArchiveEntry> result = new Dictionary<string, ZipArchiveEntry>(
				StringComparer.Ordinal);
			if (archive.Entries.Count < 2 || archive.Entries.Count > 4) {
				throw new InvalidDataException("O ZIP tem uma estrutura diferente do pacote Godot.");
			}
			foreach (ZipArchiveEntry entry in archive.Entries) {
				if (entry.FullName == ArchiveRoot && entry.Length == 0) {
					continue;
				}
				if (!entry.FullName.StartsWith(ArchiveRoot, StringComparison.Ordinal)) {
					throw new InvalidDataException("O ZIP contém um caminho inesperado.");
				}
				string relative = entry.FullName.Substring(ArchiveRoot.Length);
				long limit;
				switch (relative) {
					case GameExecutable: limit = 512L << 20; break;
					case GamePack: limit = 8L << 30; break;
					case "LEIA-ME.txt": limit = 1L << 20; break;
					default: throw new InvalidDataException("O ZIP contém um arquivo inesperado.");
				}
				if (entry.Length <= 0 || entry.Length > limit || result.ContainsKey(relative)) {
					throw new InvalidDataException("O ZIP contém um arquivo inválido ou duplicado.");
				}
				result.Add(relative, entry);
			}
			if (!result.ContainsKey(GameExecutable) || !result.ContainsKey(GamePack)) {
				throw new InvalidDataException("O ZIP não contém os dois arquivos do jogo.");
			}
			return result;
		}
		/// <summary>
		/// Checks a package file on disk against a release: first its full digest and size, then
		/// its ZIP layout.
		/// </summary>
		internal static void ValidatePackage(Release release, string path) {
			using (FileStream input = File.OpenRead(path))
			using (SHA256 hash = SHA256.Create()) {
				VerifyDigest(release, input.Length, hash.ComputeHash(input));
			}
			using (ZipArchive archive = ZipFile.OpenRead(path)) {
				PackageFiles(archive);
			}
		}
		private static void VerifyDigest(Release release, long size, byte[] hash) {
			// The published digest must be lowercase hex, because the comparison is ordinal.
			string digest = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
			if (size != release.bytes || digest != release.sha256) {
				throw new InvalidDataException(
					"O download está incompleto ou falhou na verificação de integridade.");
			}
		}
		private static void ValidateFiles(string exe, string pack) {
			ValidateExecutable(exe);
			using (BinaryReader input = new BinaryReader(File.OpenRead(pack))) {
				// The pack must be at least 40 bytes and start with a fixed 32-bit value, read
				// little-endian.
				if (input.BaseStream.Length < 40 || input.ReadUInt32() != 0x43504447u) {
					throw new InvalidDataException("O arquivo de dados do jogo é inválido.");
				}
			}
		}
		private void CheckFreeSpace(long needed) {
			DriveInfo drive = new DriveInfo(Path.GetPathRoot(root));
			// Keeps a 64 MiB margin above the requested size on the drive that holds root.
			if (drive.AvailableFreeSpace < needed + (64L << 20)) {
				throw new IOException("Espaço insuficiente para instalar a atualização.");
			}
		}
		private void Prune(string current) {
			// Skips cleanup while any game process is running, since it may be using one of the
			// folders.
			if (Process.GetProcessesByName("TelnoVo").Length != 0) {
				return;
			}
			Installation previous = ReadState(Previous);
			foreach (string directory in Directory.GetDirectories(Versions)) {
				string name = Path.GetFileName(directory);
				// Keeps the new active folder and the folder that previous.json points to; other
				// folders are deleted only if they match the version naming pattern.
				if (name == current || (previous != null && name == previous.directory)) {
					continue;
				}
				if (Regex.IsMatch(name, "\\A[0-9]{1,10}-[0-9a-f]{32}\\z")) {
					TryDelete(Versions, directory);
				}
			}
		}
		private static void TryDeleteFile(string path) {
			try {
				if (File.Exists(path)) {
					File.Delete(path);
				}
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}
		}
		/// <summary>
		/// Checks the PE layout: the DOS signature, the header offset stored at 0x3C, then the PE
		/// signature and the machine field that the error message calls 64-bit Windows.
		/// </summary>
		internal static void ValidateExecutable(string exe) {
			using (BinaryReader input = new BinaryReader(File.OpenRead(exe))) {
				if (input.BaseStream.Length < 70 || input.ReadUInt16() != 0x5A4D) {
					throw new InvalidDataException("O executável do pacote é inválido.");
				}
				input.BaseStream.Position = 0x3C;
				uint header = input.ReadUInt32();
				// Leaves room for the 4-byte signature and 2-byte machine field that are read
				// next.
				if (header > input.BaseStream.Length - 6) {
					throw new InvalidDataException("O executável está incompleto.");
				}
				input.BaseStream.Position = header;
				if (input.ReadUInt32() != 0x4550u || input.ReadUInt16() != 0x8664) {
					throw new InvalidDataException("O executável não é Windows de 64 bits.");
				}
			}
		}

		/// <summary>
		/// Deletes a folder only if it sits directly under parent, is not a reparse point, and
		/// contains no subfolder except a "payload" folder that has no subfolders of its own.
		/// Anything else is left alone, and errors are ignored.
		/// </summary>
		private static void TryDelete(string parent, string directory) {
			string path = Path.GetFullPath(directory);
			if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(parent), StringComparison.OrdinalIgnoreCase)) {
				return;
			}
			try {
				if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
					return;
				}
				foreach (string child in Directory.GetDirectories(path)) {
					if (Path.GetFileName(child) != "payload" || (File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0
							|| Directory.GetDirectories(child).Length != 0) {
						return;
					}
				}
				Directory.Delete(path, true);
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}
		}
		/// <summary>
		/// Writes UTF-8 without a BOM to a unique temp file and flushes it to disk before swapping
		/// it in, so readers see either the old or the new content. When backup is given,
		/// File.Replace moves the old file there.
		/// </summary>
		internal static void AtomicWrite(string path, string value, string backup = null) {
			string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
					byte[] bytes = new UTF8Encoding(false).GetBytes(value);
					output.Write(bytes, 0, bytes.Length);
					output.Flush(true);
				}
				if (File.Exists(path)) {
					File.Replace(temp, path, backup);
				} else {
					File.Move(temp, path);
				}
			} finally {
				// Removes the temp file only when the swap did not happen.
				if (File.Exists(temp)) {
					File.Delete(temp);
				}
			}
		}
		private static void Report(IProgress<ProgressState> progress, string message, double fraction) {
			if (progress != null) {
				progress.Report(new ProgressState(message, fraction));
			}
		}
	}
}
