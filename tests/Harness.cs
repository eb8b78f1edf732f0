// The tests share one display, the channel's stand-in and the game's process name, so they run
// one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TelnoVo.Launcher.Tests;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

internal sealed class Result {
	internal int Code;
	internal string Output, Error;
}

internal static class Harness {
	internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
	internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BradeTix.exe");

	static Harness() {
		// Installer.Uninstall finds the stand-in cmd.exe on PATH, as the launcher started by ./start does.
		Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
	}
	static string FindRoot(string dir) {
		while (!File.Exists(Path.Combine(dir, "stubs", "channel"))) {
			dir = Path.GetDirectoryName(dir);
		}
		return dir;
	}
	internal static string Temp() {
		string dir = Path.Combine(Path.GetTempPath(), "bradetix-teste-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}
	static ProcessStartInfo Info(string file, string[] args) {
		var info = new ProcessStartInfo(file, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))) {
			UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
			StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
		};
		info.EnvironmentVariables["LANG"] = "C.UTF-8";
		return info;
	}
	// Starts the launcher as a user does (Mono runs a managed exe that Process.Start is given) and
	// waits until its output closes: the copies it relaunches and the game it starts write to the
	// same output, so that covers the whole chain.
	internal static Result RunAt(string exe, params string[] args) {
		using (var process = Process.Start(Info(exe, args))) {
			var error = process.StandardError.ReadToEndAsync();
			var output = process.StandardOutput.ReadToEndAsync();
			if (!output.Wait(TimeSpan.FromSeconds(120))) {
				Stop(Array.Find(args, a => a.StartsWith("--pasta=")) ?? exe);
				Assert.Fail("O launcher não terminou: " + string.Join(" ", args));
			}
			process.WaitForExit();
			return new Result { Code = process.ExitCode, Output = output.Result, Error = error.Result };
		}
	}
	internal static Result Run(params string[] args) { return RunAt(Exe, args); }
	internal static Window Open(string dir, params string[] args) {
		return new Window(dir, Process.Start(Info(Exe, args.Prepend("--pasta=" + dir).ToArray())));
	}
	internal static void Stop(string mark) {
		Process.Start("pkill", "-f \"" + mark + "\"").WaitForExit();
	}
	internal static string Sh(string file, params string[] args) {
		using (var process = Process.Start(Info(file, args))) {
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			Assert.True(process.ExitCode == 0, file + " falhou: " + process.StandardError.ReadToEnd());
			return output.Trim();
		}
	}
	internal static void WaitFor(Func<bool> condition, string what, int seconds = 60) {
		var clock = Stopwatch.StartNew();
		while (!condition()) {
			Assert.True(clock.Elapsed.TotalSeconds < seconds, "Esperando: " + what);
			Thread.Sleep(200);
		}
	}
	// Mono gives each control its own X window named after its text, so a visible caption is
	// what the player sees. xdotool reads the Latin-1 name: patterns keep to ASCII.
	internal static bool Shows(string text) {
		using (var process = Process.Start(Info("xdotool", new[] { "search", "--onlyvisible", "--name", text }))) {
			string found = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return found.Trim().Length > 0;
		}
	}
	// A process with the game's name, which the launcher's "game running" checks look for.
	internal static Process FakeGame() {
		string sleep = Path.Combine(Temp(), "TelnoVo");
		File.Copy("/bin/sleep", sleep);
		Sh("chmod", "+x", sleep);
		return Process.Start(sleep, "60");
	}
	internal static int FreePort() {
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}
}

// A launcher window left open, ended with every copy started for the same folder.
internal sealed class Window : IDisposable {
	readonly string dir;
	internal readonly Process Process;

	internal Window(string dir, Process process) {
		this.dir = dir;
		Process = process;
	}
	public void Dispose() {
		Harness.Stop(dir);
		Process.Dispose();
	}
}

// The stand-in channel of stubs/, served by nginx on a free loopback port.
internal sealed class Channel : IDisposable {
	internal readonly string Folder = Harness.Temp();
	internal readonly Uri Url;
	internal string Www { get { return Path.Combine(Folder, "www"); } }

	internal Channel() {
		Url = new Uri(Script("start", Folder, Harness.FreePort().ToString()));
	}
	static string Script(params string[] args) { return Harness.Sh(Path.Combine(Harness.Root, "stubs", "channel"), args); }
	internal void Publish(int revision, bool same = false) {
		Script("publish", Folder, revision.ToString(), same ? "same" : "");
	}
	internal void Offer(string exe, string build) { Script("launcher", Folder, exe, build); }
	internal Release Latest() { return Release.Parse(File.ReadAllText(Path.Combine(Www, "latest.json"))); }
	internal Updater Updater(string game) { return new Updater(game, Url, global::TelnoVo.Launcher.Updater.CreateClient()); }
	public void Dispose() { Script("stop", Folder); }
}
