/*
 * Checks the rules under the launcher's jobs by calling its types directly, without starting a
 * process. Release.Parse is fed manifest text, and Updater.Refresh is handed releases built by
 * Announce. Playable and pruning are tested against edited active.json and previous.json files.
 * The rest covers Installer's install and uninstall, Options.Parse and Forward, and the
 * GameSettings window reading and writing the game's config.cfg. Each manifest refusal changes one
 * piece of Good, which passes as written.
 */
namespace TelnoVo.Launcher.Tests;

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The rules the jobs rest on.
public class RuleTests {
	/// <summary>
	/// The hash mixes upper and lower case, so parsing it also checks that sha256 comes back
	/// lowercased.
	/// </summary>
	const string Hash = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";
	const string Good = "{\"schema\":1,\"revision\":5,\"version\":\"Alpha 5 (teste)\",\"file\":\"beta/jogo.zip\",\"bytes\":100,\"sha256\":\"" + Hash
		+ "\",\"launcher\":{\"build\":\"1.2.0\",\"file\":\"BradeTix.exe\",\"bytes\":10,\"sha256\":\"" + Hash + "\"}}";

	/// <summary>
	/// Each row changes one field of Good: an unknown schema, a revision of 0 or ten billion, angle
	/// brackets in the version, a size of 0 or one byte over 8 GiB (8589934592 + 1), a non-hex
	/// hash, a package path that climbs, uses backslashes, starts at the root or is not a zip, a
	/// one-part build, or a launcher file that is not an exe.
	/// </summary>
	[Theory]
	[InlineData("\"schema\":1", "\"schema\":2")]
	[InlineData("\"revision\":5", "\"revision\":0")]
	[InlineData("\"revision\":5", "\"revision\":10000000000")]
	[InlineData("Alpha 5 (teste)", "Alpha <5>")]
	[InlineData("\"bytes\":100", "\"bytes\":0")]
	[InlineData("\"bytes\":100", "\"bytes\":8589934593")]
	[InlineData("\"sha256\":\"0", "\"sha256\":\"x")]
	[InlineData("beta/jogo.zip", "beta/../jogo.zip")]
	[InlineData("beta/jogo.zip", "beta\\\\jogo.zip")]
	[InlineData("beta/jogo.zip", "/beta/jogo.zip")]
	[InlineData("beta/jogo.zip", "beta/jogo.exe")]
	[InlineData("\"build\":\"1.2.0\"", "\"build\":\"1\"")]
	[InlineData("BradeTix.exe", "BradeTix.zip")]
	[InlineData("}}", null)]
	public void RefusesABadManifest(string field, string value) {
		// Good must parse first, so every throw below comes from the edit alone.
		Assert.Equal(Hash.ToLowerInvariant(), Release.Parse(Good).sha256);
		// No value pads the manifest past the 8 KiB cap, with every field still valid.
		string bad = Good.Replace(field, value ?? "}" + new string(' ', Release.ManifestLimit) + "}");
		Assert.Throws<InvalidDataException>(() => Release.Parse(bad));
	}

	/// <summary>
	/// Builds the release a channel would announce for a zip: its bare file name, its length, and
	/// its SHA-256 as 64 lowercase hex characters, with the dashes from BitConverter.ToString
	/// removed. It has no launcher part.
	/// </summary>
	static Release Announce(string zip, long revision) {
		using (var sha = SHA256.Create()) {
			return new Release {
				schema = 1, revision = revision, version = "Alpha " + revision, file = Path.GetFileName(zip), bytes = new FileInfo(zip).Length,
				sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "").ToLowerInvariant()
			};
		}
	}

	[Fact]
	public async Task RefreshRefusesWhatDoesNotFollowTheInstalledCopy() {
		using (var channel = new Channel()) {
			string game = Harness.Temp();
			var updater = channel.Updater(game);
			var first = channel.Latest();
			channel.Publish(2);
			await updater.Refresh(null, CancellationToken.None);
			var latest = channel.Latest();
			// Once revision 2 is installed, offering revision 1 again is refused as older.
			Assert.Contains("anterior", (await Refused(updater, first)).Message);
			// Revision 2 carrying revision 1's package differs from the installed revision 2, so
			// it must be refused as a conflict.
			var conflict = Announce(Path.Combine(channel.Www, first.file), 2);
			Assert.Contains("conflita", (await Refused(updater, conflict)).Message);
			// A package with one file more than the game's.
			string extra = Path.Combine(channel.Www, "extra.zip");
			File.Copy(Path.Combine(channel.Www, latest.file), extra);
			using (var zip = ZipFile.Open(extra, ZipArchiveMode.Update)) {
				using (var writer = new StreamWriter(zip.CreateEntry("TelnoVo_Godot_Beta/extra.dll").Open())) {
					writer.Write("x");
				}
			}
			var unexpected = Announce(extra, 3);
			Assert.Contains("inesperado", (await Refused(updater, unexpected)).Message);
			// A refused package must not leave its partial download behind in staging.
			Assert.False(File.Exists(Path.Combine(game, "staging", unexpected.sha256 + ".part")));
			var tampered = Announce(Path.Combine(channel.Www, latest.file), 3);
			// The real package with a hash of all f fails the integrity check after download, and
			// its .part must also be removed.
			tampered.sha256 = new string('f', 64);
			Assert.Contains("integridade", (await Refused(updater, tampered)).Message);
			Assert.False(File.Exists(Path.Combine(game, "staging", tampered.sha256 + ".part")));
			// After all four refusals, revision 2 must still be the one that plays.
			Assert.Equal(2, updater.Playable().release.revision);
		}
	}

	static Task<InvalidDataException> Refused(Updater updater, Release known) {
		return Assert.ThrowsAsync<InvalidDataException>(() => updater.Refresh(null, CancellationToken.None, known));
	}

	[Fact]
	public async Task PlayableFallsBackAndPruneKeepsTwo() {
		using (var channel = new Channel()) {
			string game = Harness.Temp(), active = Path.Combine(game, "active.json");
			var updater = channel.Updater(game);
			for (int revision = 1; revision <= 3; revision++) {
				channel.Publish(revision);
				await updater.Refresh(null, CancellationToken.None);
			}
			// Only the first two characters of each folder name are kept, so the check reads the
			// revision prefixes left after pruning.
			var kept = Directory.GetDirectories(Path.Combine(game, "versions")).Select(d => Path.GetFileName(d).Substring(0, 2)).OrderBy(n => n);
			Assert.Equal(new[] { "2-", "3-" }, kept);
			string good = File.ReadAllText(active);
			var current = updater.Playable();
			// Each edit breaks active.json in a different way: an exe size off by one, a folder
			// that does not exist, or text over the 8 KiB cap. Each time, Playable must fall back
			// to revision 2.
			foreach (var broken in new[] {
				good.Replace("\"exeBytes\":" + current.exeBytes, "\"exeBytes\":" + (current.exeBytes + 1)),
				good.Replace("\"directory\":\"3-", "\"directory\":\"4-"),
				good + new string(' ', 8192)
			}) {
				// Guards that Replace changed the file, so a missed match cannot pass silently.
				Assert.NotEqual(good, broken);
				File.WriteAllText(active, broken);
				Assert.Equal(2, updater.Playable().release.revision);
			}
			// With both files unreadable, nothing is playable and Playable returns null.
			File.WriteAllText(Path.Combine(game, "previous.json"), "{");
			Assert.Null(updater.Playable());
		}
	}

	[Fact]
	public void InstallReplacesOnlyAnOlderCopy() {
		var places = Places.ForTest(Harness.Temp());
		Directory.CreateDirectory(places.Launcher);
		// The stand-in game is a 64-bit exe of version 1.0; the test assembly is one of 1.2.
		File.Copy(Path.Combine(Harness.Root, "stubs", "game", "bin", "Debug", "net48", "TelnoVo.exe"), places.LauncherExe);
		// A 1.0 copy is older, so it is replaced by the current build and kept as .old.
		Assert.True(Installer.EnsureInstalled(places, Harness.Exe));
		Assert.Equal(Installer.Current, Installer.BuildOf(places.LauncherExe));
		Assert.Equal(new Version(1, 0, 0, 0), Installer.BuildOf(places.LauncherExe + ".old"));
		File.Copy(typeof(RuleTests).Assembly.Location, places.LauncherExe, true);
		// A 1.2 copy is newer than the current build, so it stays in place while EnsureInstalled
		// still returns true.
		Assert.True(Installer.EnsureInstalled(places, Harness.Exe));
		Assert.Equal(new Version(1, 2, 0, 0), Installer.BuildOf(places.LauncherExe));
	}

	[Fact]
	public void UninstallDeletesOnlyWhatIsItsOwn() {
		var places = Places.ForTest(Harness.Temp());
		Directory.CreateDirectory(places.Game);
		File.WriteAllText(Path.Combine(places.Game, "save.dat"), "");
		Directory.CreateDirectory(places.StartMenu);
		File.WriteAllText(Path.Combine(places.StartMenu, "Outro.lnk"), "");
		File.WriteAllText(Path.Combine(places.StartMenu, Installer.ShortcutName), "");
		// Uninstall must leave the unknown save.dat and the other shortcut, removing only its own
		// shortcut.
		Installer.Uninstall(places);
		Assert.True(File.Exists(Path.Combine(places.Game, "save.dat")));
		Assert.Equal(new[] { Path.Combine(places.StartMenu, "Outro.lnk") }, Directory.GetFileSystemEntries(places.StartMenu));
	}

	[Fact]
	public void OptionsKeepToTestMode() {
		// A channel on a non-loopback host or a non-http scheme throws ArgumentException.
		Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--canal=http://example.com/latest.json" }));
		Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--canal=ftp://127.0.0.1/latest.json" }));
		Assert.Throws<FormatException>(() => Options.Parse(new[] { "--intervalo=cinco" }));
		// Intervals are clamped to 5..3600 seconds, and --jogar-quando-pronto alone does not turn
		// play on.
		Assert.Equal(5, Options.Parse(new[] { "--intervalo=1" }).IntervalSeconds);
		Assert.Equal(3600, Options.Parse(new[] { "--intervalo=99999" }).IntervalSeconds);
		Assert.False(Options.Parse(new[] { "--jogar-quando-pronto" }).PlayWhenReady);
		Assert.Equal("", Options.Parse(new string[0]).Forward());
		var test = Options.Parse(new[] { "--pasta=teste", "--canal=http://127.0.0.1:8089/latest.json", "--intervalo=7", "--jogar-quando-pronto", "--apos-instalar" });
		// Forward writes each kept option after a space, quotes the channel and the full folder
		// path, and drops --apos-instalar.
		Assert.Equal(" \"--canal=http://127.0.0.1:8089/latest.json\" \"--pasta=" + Path.GetFullPath("teste") + "\" --intervalo=7 --jogar-quando-pronto", test.Forward());
	}

	[Fact]
	public void SettingsShowAndKeepTheGameConfig() {
		string home = Harness.Temp(), config = Path.Combine(home, "Godot", "app_userdata", "TelnoVo", "config.cfg");
		// Pointing XDG_CONFIG_HOME at a temp folder makes the game's config path land under it.
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
		Directory.CreateDirectory(Path.GetDirectoryName(config));
		File.WriteAllText(config, "[geral]\nidioma=\"pt\"\n\n[video]\nmodo=\"sem_bordas\"\nvsync=true\nresolucao=\"1920x1080\"\n");
		using (var window = new GameSettings()) {
			var boxes = window.Controls.OfType<ComboBox>().ToArray();
			var volume = window.Controls.OfType<TrackBar>().Single();
			Assert.Equal("Janela sem bordas", boxes[0].Text);
			Assert.Equal("1920x1080", boxes[1].Text);
			Assert.False(boxes[1].Enabled);
			// The file has no [audio] section, so the volume shows its default of 70.
			Assert.Equal(70, volume.Value);
			boxes[0].SelectedIndex = 0;
			// Resolution is editable only in windowed mode, the first entry.
			Assert.True(boxes[1].Enabled);
			volume.Value = 40;
			window.Show();
			window.Controls.OfType<ThemeButton>().First(b => b.Text == "Salvar").PerformClick();
			Assert.Equal(DialogResult.OK, window.DialogResult);
		}
		// Saving rewrites only modo, keeps every other line in order, and appends a new [audio]
		// section with the volume.
		Assert.Equal("[geral]\nidioma=\"pt\"\n\n[video]\nmodo=\"janela\"\nvsync=true\nresolucao=\"1920x1080\"\n\n[audio]\nvolume=40\n", File.ReadAllText(config));
	}
}
