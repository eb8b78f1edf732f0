/*
 * Drives the launcher as its user would, through Harness. Some tests run it to exit with
 * command-line words and check the exit code, output and error text. Others open its window, wait
 * for text to appear, or drag and close it with xdotool. Each test makes its own Channel in a
 * using block, which serves latest.json and a package under Www; Publish moves it to a new
 * revision mid-test. A fresh Updater on the game folder then reads back what the launcher left on
 * disk.
 */
namespace TelnoVo.Launcher.Tests;

using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Xunit;

// One test a job of the launcher, run as its user runs it.
public class JobTests {
	[Fact]
	public void ValidatesAManifest() {
		using (var channel = new Channel()) {
			var good = Harness.Run("--validate-manifest", Path.Combine(channel.Www, "latest.json"));
			Assert.Equal(0, good.Code);
			Assert.Contains("Manifesto válido · revisão 1 · Alpha 1", good.Output);
			// 8200 spaces inside braces is still well-formed JSON but passes the 8 KiB manifest
			// cap, so size alone must cause the refusal.
			string big = Path.Combine(channel.Folder, "grande.json");
			File.WriteAllText(big, "{" + new string(' ', 8200) + "}");
			// nenhum.json is never written, so the second case is a missing file.
			foreach (var bad in new[] { big, Path.Combine(channel.Folder, "nenhum.json") }) {
				var refused = Harness.Run("--validate-manifest", bad);
				Assert.Equal(1, refused.Code);
				Assert.NotEmpty(refused.Error);
			}
		}
	}

	[Fact]
	public void ValidatesAPackage() {
		using (var channel = new Channel()) {
			string manifest = Path.Combine(channel.Www, "latest.json"), zip = Path.Combine(channel.Www, channel.Latest().file);
			var good = Harness.Run("--validate-package", manifest, zip);
			Assert.Equal(0, good.Code);
			Assert.Contains("Pacote válido", good.Output);
			// One extra byte changes both length and hash, so the integrity check must turn it
			// into exit 1.
			File.AppendAllText(zip, "x");
			var refused = Harness.Run("--validate-package", manifest, zip);
			Assert.Equal(1, refused.Code);
			Assert.Contains("integridade", refused.Error);
		}
	}

	[Fact]
	public void AnswersOtherWordsWithUsage() {
		// An unknown word must give exit 2 with the usage text on the error stream.
		var result = Harness.Run("--validar", "x");
		Assert.Equal(2, result.Code);
		Assert.Contains("--validate-manifest", result.Error);
	}

	[Fact]
	public void InstallsChecksAndPlays() {
		using (var channel = new Channel()) {
			string dir = Harness.Temp();
			var result = Harness.Run("--pasta=" + dir, "--canal=" + channel.Url, "--jogar-quando-pronto");
			Assert.Equal(0, result.Code);
			// A non-portable run copies the launcher into Launcher/BradeTix.exe under the chosen
			// folder.
			Assert.True(File.Exists(Path.Combine(dir, "Launcher", "BradeTix.exe")));
			Assert.Contains("--launcher-revisao=1", result.Output);
			Assert.Contains("--canal-atualizacao=" + channel.Url, result.Output);
			// The game lives in Godot Beta under the folder; a new Updater finding revision 1
			// shows the install state is kept on disk.
			var active = channel.Updater(Path.Combine(dir, "Godot Beta")).Playable();
			Assert.Equal(1, active.release.revision);
		}
	}

	[Fact]
	public void InstalledCopyCleansUpAndOpens() {
		using (var channel = new Channel()) {
			var places = Places.ForTest(Harness.Temp());
			Directory.CreateDirectory(places.Launcher);
			File.Copy(Harness.Exe, places.LauncherExe);
			// An empty .old beside the installed copy must be deleted when that copy runs, and the
			// copy must still go on to play.
			File.WriteAllText(places.LauncherExe + ".old", "");
			var result = Harness.RunAt(places.LauncherExe, "--pasta=" + places.Root, "--canal=" + channel.Url, "--jogar-quando-pronto");
			Assert.False(File.Exists(places.LauncherExe + ".old"));
			Assert.Contains("--launcher-revisao=1", result.Output);
		}
	}

	[Fact]
	public async Task ResumesAPartialDownload() {
		using (var channel = new Channel()) {
			var release = channel.Latest();
			// The partial download is named after the release hash with .part under staging, and
			// holds the package's first 1000 bytes.
			string game = Harness.Temp(), part = Path.Combine(game, "staging", release.sha256 + ".part");
			Directory.CreateDirectory(Path.GetDirectoryName(part));
			File.WriteAllBytes(part, File.ReadAllBytes(Path.Combine(channel.Www, release.file)).Take(1000).ToArray());
			var updater = channel.Updater(game);
			var installed = await updater.Refresh(null, CancellationToken.None);
			// A start offset of 1000 shows the download went on from the partial file instead of
			// starting at zero.
			Assert.Equal(1000, updater.LastDownloadStart);
			Assert.Equal(1, updater.Playable().release.revision);
			Assert.Equal(installed.directory, updater.Playable().directory);
		}
	}

	[Fact]
	public async Task ReactivatesAnUnchangedPackage() {
		using (var channel = new Channel()) {
			string game = Harness.Temp();
			var first = await channel.Updater(game).Refresh(null, CancellationToken.None);
			channel.Publish(2);
			await channel.Updater(game).Refresh(null, CancellationToken.None);
			// Revision 3 reuses revision 2's package, so no download is needed for it.
			channel.Publish(3, same: true);
			// Without the package on the channel, only a re-activation can succeed.
			File.Delete(Path.Combine(channel.Www, channel.Latest().file));
			var again = await channel.Updater(game).Refresh(null, CancellationToken.None);
			Assert.Equal(3, again.release.revision);
			// Folder names start with the revision that unpacked them, so 2- shows revision 2's
			// folder was reused for revision 3.
			Assert.StartsWith("2-", again.directory);
			Assert.False(File.Exists(Path.Combine(game, "previous.json")));
			Assert.Equal(3, channel.Updater(game).Playable().release.revision);
			Assert.NotEqual(first.directory, again.directory);
		}
	}

	[Fact]
	public async Task FallsBackWhenTheChannelIsDown() {
		string dir = Harness.Temp();
		Uri url;
		// The channel is disposed after the first install, so url then points at a server that no
		// longer answers.
		using (var channel = new Channel()) {
			url = channel.Url;
			await channel.Updater(Path.Combine(dir, "Godot Beta")).Refresh(null, CancellationToken.None);
		}
		using (Harness.Open(dir, "--portatil", "--canal=" + url)) {
			Harness.WaitFor(() => Harness.Shows("Verificar atualiza"), "o link");
			Assert.True(Harness.Shows("O servidor de atualiza.* indispon"));
			// Offline, the window must still show the installed revision.
			Assert.True(Harness.Shows("instalada: Alpha 1 "));
		}
		// With no copy to play, Jogar becomes the retry.
		using (Harness.Open(Harness.Temp(), "--portatil", "--canal=" + url)) {
			Harness.WaitFor(() => Harness.Shows("Tentar novamente"), "Tentar novamente");
		}
	}

	[Fact]
	public void InstallsANewRevisionOnItsOwnAndStaysPortable() {
		using (var channel = new Channel()) {
			string dir = Harness.Temp();
			// Five seconds is the shortest check interval Options allows, so the window polls the
			// channel often enough to see revision 2 arrive.
			using (Harness.Open(dir, "--portatil", "--intervalo=5", "--canal=" + channel.Url)) {
				Harness.WaitFor(() => Harness.Shows("instalada: Alpha 1 "), "revisão 1");
				Assert.True(Harness.Shows("Tudo em dia. Clique em Jogar quando estiver pronto."));
				channel.Publish(2);
				Harness.WaitFor(() => Harness.Shows("instalada: Alpha 2 "), "revisão 2");
				Assert.Equal(2, channel.Updater(Path.Combine(dir, "Godot Beta")).Playable().release.revision);
				// A portable run never installs the launcher itself.
				Assert.False(Directory.Exists(Path.Combine(dir, "Launcher")));
			}
		}
	}

	[Fact]
	public void DoesNotPlayWhileTheGameRuns() {
		using (var channel = new Channel()) {
			string dir = Harness.Temp();
			// FakeGame keeps a game process running, so play must be refused with a message.
			using (var game = Harness.FakeGame())
			using (Harness.Open(dir, "--portatil", "--jogar-quando-pronto", "--canal=" + channel.Url)) {
				try {
					Harness.WaitFor(() => Harness.Shows("TelnoVo j.* aberto"), "a recusa");
				} finally {
					game.Kill();
				}
			}
		}
	}

	[Fact]
	public void UpdatesItself() {
		using (var channel = new Channel()) {
			// The test assembly stands in for the newer build: a 64-bit PE with file version 1.2.0.
			channel.Offer(typeof(JobTests).Assembly.Location, "1.2.0");
			var places = Places.ForTest(Harness.Temp());
			// Played only if the update did not happen, so a broken update ends rather than waits.
			Harness.Run("--pasta=" + places.Root, "--canal=" + channel.Url, "--jogar-quando-pronto");
			Assert.Equal("1.2.0.0", Installer.BuildOf(places.LauncherExe).ToString());
			Assert.Equal(Installer.Current, Installer.BuildOf(places.LauncherExe + ".old"));
		}
	}

	[Fact]
	public void UninstallsWhatItInstalled() {
		using (var channel = new Channel()) {
			var places = Places.ForTest(Harness.Temp());
			Harness.Run("--pasta=" + places.Root, "--canal=" + channel.Url, "--jogar-quando-pronto");
			// A real install keeps its shortcuts outside its folder, so the folder is left empty.
			Directory.Delete(Path.Combine(places.Root, "Atalhos"), true);
			places.Desktop = places.StartMenu = null;
			Installer.Uninstall(places);
			Assert.False(Directory.Exists(places.Game));
			// The root folder goes away later than the game folder, so it is polled for up to 15
			// rather than checked once.
			Harness.WaitFor(() => !Directory.Exists(places.Root), "a pasta do TelnoVo", 15);
		}
	}

	[Fact]
	public void MovesAndCloses() {
		string dir = Harness.Temp();
		// Nothing listens on a free port, so the window settles on Tentar novamente without a
		// channel.
		using (var window = Harness.Open(dir, "--portatil", "--canal=http://127.0.0.1:" + Harness.FreePort() + "/latest.json")) {
			Harness.WaitFor(() => Harness.Shows("Tentar novamente"), "a janela");
			var before = Position();
			// Presses at 100,100 inside the window and drags 40 right and 30 down; the window must
			// move by exactly that.
			Harness.Sh("xdotool", "search", "--onlyvisible", "--name", "^TelnoVo .* Alpha Godot$", "mousemove", "--window", "%1", "100", "100",
				"mousedown", "1", "mousemove_relative", "40", "30", "mouseup", "1");
			Assert.Equal(new Point(before.X + 40, before.Y + 30), Position());
			// × sits 12 pixels in from the top right corner.
			Harness.Sh("xdotool", "search", "--onlyvisible", "--name", "^TelnoVo .* Alpha Godot$", "mousemove", "--window", "%1", "626", "24", "click", "1");
			// Clicking × must end the process within ten seconds with exit code 0.
			Assert.True(window.Process.WaitForExit(10000), "a janela não fechou");
			Assert.Equal(0, window.Process.ExitCode);
		}
	}

	/// <summary>
	/// Reads the window's place from xdotool's "Position: x,y" line; if the line is missing, the
	/// groups are empty and int.Parse throws.
	/// </summary>
	static Point Position() {
		var match = Regex.Match(Harness.Sh("xdotool", "search", "--onlyvisible", "--name", "^TelnoVo .* Alpha Godot$", "getwindowgeometry"), "Position: (\\d+),(\\d+)");
		return new Point(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
	}
}
