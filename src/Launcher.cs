/*
 * Installs and runs a per-user game launcher, and also offers a dialog for the game's own
 * settings. Main parses the arguments into Options, which picks the Places layout: the real
 * profile folders, or a test folder. Main then takes a session mutex and removes a leftover .old
 * executable. If this copy is not the installed one, it copies itself into the launcher folder,
 * writes shortcuts and an uninstall entry, releases the mutex and relaunches the installed copy
 * with a marker flag. Otherwise it shows LauncherWindow. Unrecognized arguments switch to offline
 * manifest and package validation, and --desinstalar removes what the launcher created.
 */
namespace TelnoVo.Launcher;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// ===================== entrada =====================

internal sealed class Places {
	// Modo real: tudo dentro do perfil do usuário (%LOCALAPPDATA%), sem UAC.
	// Modo de teste (--pasta=): tudo dentro da pasta informada; atalhos em <pasta>/Atalhos.
	internal string Root, Launcher, Game, Desktop, StartMenu, Uninstall;
	/// <summary>
	/// False in test mode, so Register and Uninstall leave the registry untouched.
	/// </summary>
	internal bool Registry; // gravar Programas e Recursos / Apps do Windows
	internal string LauncherExe { get { return Path.Combine(Launcher, Installer.ExeName); } }

	/// <summary>
	/// Root sits under LocalApplicationData\TelnoVo, while shortcuts go to the user's real desktop
	/// and Programs menu.
	/// </summary>
	internal static Places Default() {
		string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelnoVo");
		return new Places {
			Root = root,
			Launcher = Path.Combine(root, "Launcher"),
			Game = Path.Combine(root, "Godot Beta"),
			Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
			StartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TelnoVo"),
			Registry = true
		};
	}
	/// <summary>
	/// A relative folder is resolved against the current directory, and in this layout every
	/// shortcut also stays inside the root.
	/// </summary>
	internal static Places ForTest(string folder) {
		string root = Path.GetFullPath(folder);
		return new Places {
			Root = root,
			Launcher = Path.Combine(root, "Launcher"),
			Game = Path.Combine(root, "Godot Beta"),
			Desktop = Path.Combine(root, "Atalhos", "Area de Trabalho"),
			StartMenu = Path.Combine(root, "Atalhos", "Menu Iniciar"),
			Registry = false
		};
	}
}

internal sealed class Options {
	internal Uri Channel = Updater.Channel;
	internal string Folder; // --pasta=: modo de teste (nada no registro, atalhos na própria pasta)
	internal bool Portable;
	internal bool AfterInstall, AfterUpdate, Uninstall;
	internal bool PlayWhenReady; // only lit together with Test
	/// <summary>
	/// Parse clamps this to 5..3600, and Forward passes it on only when it differs from 60.
	/// </summary>
	internal int IntervalSeconds = 60;
	internal bool Test; // any test override engages it
	/// <summary>
	/// Arguments no flag matched; if any are present, Main runs RunCommand instead of the launcher.
	/// </summary>
	internal string[] Rest = new string[0];

	/// <summary>
	/// Each argument is tried against the flags in order, and anything unmatched goes to Rest. A
	/// non-numeric --intervalo makes int.Parse throw, which Main reports. For example,
	/// --intervalo=2 becomes 5 and --intervalo=9000 becomes 3600.
	/// </summary>
	internal static Options Parse(string[] args) {
		var o = new Options();
		var rest = new List<string>();
		foreach (var a in args) {
			if (a.StartsWith("--canal=", StringComparison.Ordinal)) {
				var uri = new Uri(a.Substring(8));
				if (!uri.IsLoopback || (uri.Scheme != "http" && uri.Scheme != "https")) {
					throw new ArgumentException("O canal só pode ser trocado por um endereço local de teste.");
				}
				o.Channel = uri;
				o.Test = true;
			} else if (a.StartsWith("--pasta=", StringComparison.Ordinal)) {
				o.Folder = a.Substring(8);
				o.Test = true;
			} else if (a.StartsWith("--intervalo=", StringComparison.Ordinal)) {
				o.IntervalSeconds = Math.Max(5, Math.Min(3600, int.Parse(a.Substring(12), CultureInfo.InvariantCulture)));
			} else if (a == "--portatil") {
				o.Portable = true;
			} else if (a == "--apos-instalar") {
				o.AfterInstall = true;
			} else if (a == "--apos-atualizar") {
				o.AfterUpdate = true;
			} else if (a == "--desinstalar") {
				o.Uninstall = true;
			} else if (a == "--jogar-quando-pronto") {
				o.PlayWhenReady = true;
			} else {
				rest.Add(a);
			}
		}
		// This check runs after the loop, so --jogar-quando-pronto only survives if --canal or
		// --pasta appears anywhere in the arguments.
		if (o.PlayWhenReady && !o.Test) {
			o.PlayWhenReady = false;
		}
		o.Rest = rest.ToArray();
		return o;
	}
	internal Places Places() { return Folder == null ? global::TelnoVo.Launcher.Places.Default() : global::TelnoVo.Launcher.Places.ForTest(Folder); }
	// Repassados ao relançar o launcher nos seus novos endereços.
	internal string Forward() {
		// Each option is added with a leading space, so the result can be appended straight after
		// the marker flag. Values that may contain spaces are quoted.
		string args = "";
		if (Channel != Updater.Channel) {
			args += " \"--canal=" + Channel.AbsoluteUri + "\"";
		}
		if (Folder != null) {
			// Made absolute because the relaunched process starts with the launcher folder as its
			// working directory, where a relative path would point somewhere else.
			args += " \"--pasta=" + Path.GetFullPath(Folder) + "\"";
		}
		if (IntervalSeconds != 60) {
			args += " --intervalo=" + IntervalSeconds.ToString(CultureInfo.InvariantCulture);
		}
		if (PlayWhenReady) {
			args += " --jogar-quando-pronto";
		}
		return args;
	}
}

// ===================== instalação =====================

internal static class Installer {
	internal const string ExeName = "BradeTix.exe";
	internal const string ShortcutName = "TelnoVo.lnk";
	const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelnoVoGodotAlpha";

	// Completa as partes ausentes da versão para comparar: sem isto 1.0.0 parece maior que 1.0.
	internal static Version Normalize(Version v) {
		return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
	}
	internal static Version Current { get { return Normalize(new Version(Program.Build)); } }
	internal static Version BuildOf(string exe) {
		try {
			string info = FileVersionInfo.GetVersionInfo(exe).FileVersion;
			Version v;
			return Version.TryParse(info ?? "", out v) ? Normalize(v) : new Version(0, 0, 0, 0);
		} catch (FileNotFoundException) {
			return new Version(0, 0, 0, 0);
		}
	}
	// Foi aberto de onde o launcher deve viver: o próprio arquivo é a referência,
	// nunca o nome da pasta (pode ter sido renomeada pelo usuário).
	internal static bool IsInstalledCopy(Places p, string current) {
		return string.Equals(Path.GetFullPath(current), Path.GetFullPath(p.LauncherExe), StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Returns true when the running copy is not the installed one, which tells Main to relaunch.
	/// An installed copy that is equal or newer is kept, but shortcuts are still rewritten and the
	/// registry entry refreshed.
	/// </summary>
	internal static bool EnsureInstalled(Places p, string current) {
		if (IsInstalledCopy(p, current)) {
			CreateShortcuts(p, false);
			return false;
		}
		Directory.CreateDirectory(p.Launcher);
		if (!File.Exists(p.LauncherExe) || BuildOf(p.LauncherExe) < BuildOf(current)) {
			// The stage sits in the target folder, so the final Move is a rename within the same
			// volume, and the GUID keeps concurrent runs from colliding.
			string stage = p.LauncherExe + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				File.Copy(current, stage);
				// Validation happens before the existing executable is touched, so a bad copy
				// fails with the installed file unchanged and the finally block deletes the stage.
				Updater.ValidateExecutable(stage);
				if (File.Exists(p.LauncherExe)) {
					// The current executable is renamed rather than deleted; CleanupOld removes
					// the .old file on a later start.
					string old = p.LauncherExe + ".old";
					if (File.Exists(old)) {
						File.Delete(old);
					}
					File.Move(p.LauncherExe, old);
				}
				File.Move(stage, p.LauncherExe);
			} finally {
				if (File.Exists(stage)) {
					File.Delete(stage);
				}
			}
		}
		// replace is true so that existing shortcuts are pointed at this installation.
		CreateShortcuts(p, true);
		Register(p);
		return true; // the running copy must relaunch from its permanent home
	}
	/// <summary>
	/// With replace false, existing links are left as they are. A failure in one folder is
	/// swallowed and does not stop the other.
	/// </summary>
	internal static void CreateShortcuts(Places p, bool replace) {
		string[] places = new[] { p.Desktop, p.StartMenu };
		foreach (var dir in places) {
			if (string.IsNullOrEmpty(dir)) {
				continue;
			}
			string link = Path.Combine(dir, ShortcutName);
			if (!replace && File.Exists(link)) {
				continue;
			}
			try {
				Directory.CreateDirectory(dir);
				WriteShortcut(link, p.LauncherExe, "Abrir o TelnoVo (confere atualizações antes de jogar)");
			} catch (Exception) {
				// Atalho ausente não impede jogar; o próximo abrir tenta de novo.
			}
		}
	}
	// Cria o atalho via WScript.Shell, sem dependência extra.
	static void WriteShortcut(string link, string target, string description) {
		// Drives the COM shell object by late binding, and releases both COM objects in finally
		// even if a property set fails.
		Type shell = Type.GetTypeFromProgID("WScript.Shell");
		if (shell == null) {
			throw new InvalidOperationException("WScript.Shell indisponível.");
		}
		object shellInstance = Activator.CreateInstance(shell);
		object shortcut = null;
		try {
			shortcut = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shellInstance, new object[] { link });
			var s = shortcut.GetType();
			s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
			s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(target) });
			// ",0" selects the first icon embedded in the executable.
			s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { target + ",0" });
			s.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { description });
			s.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
		} finally {
			if (shortcut != null) {
				System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
			}
			System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shellInstance);
		}
	}
	/// <summary>
	/// Writes under HKCU, so no elevation is needed. UninstallString runs this executable with
	/// --desinstalar, which Main routes to Uninstall.
	/// </summary>
	static void Register(Places p) {
		if (!p.Registry) {
			return;
		}
		try {
			using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
				key.SetValue("DisplayName", "TelnoVo (Alpha)");
				key.SetValue("DisplayVersion", Program.Build);
				key.SetValue("Publisher", "TelnoVo");
				key.SetValue("DisplayIcon", p.LauncherExe + ",0");
				key.SetValue("InstallLocation", p.Root);
				key.SetValue("UninstallString", "\"" + p.LauncherExe + "\" --desinstalar");
				key.SetValue("NoModify", 1, RegistryValueKind.DWord);
				key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
			}
		} catch (Exception) {
			// Registro indisponível (política da máquina): o jogo funciona mesmo assim.
		}
	}
	// O launcher antigo pode ainda estar fechando quando este termina de trocar o
	// executável; some sozinho na inicialização seguinte.
	internal static void CleanupOld(Places p) {
		// Makes up to 20 attempts 250 ms apart, roughly five seconds, and stops as soon as the
		// file is gone; only IO and access errors are retried.
		string old = p.LauncherExe + ".old";
		for (int i = 0; i < 20 && File.Exists(old); i++) {
			try {
				File.Delete(old);
			} catch (IOException) {
				Thread.Sleep(250);
			} catch (UnauthorizedAccessException) {
				Thread.Sleep(250);
			}
		}
	}
	// Launcher em operação: baixa, confere e troca o executável.
	// Assíncrono para não travar a interface enquanto baixa.
	internal static async Task SelfUpdate(Updater updater, LauncherRelease next, Places p, CancellationToken cancel) {
		Directory.CreateDirectory(p.Launcher);
		// The name is built from the first 16 characters of the announced hash, so a hash shorter
		// than that makes Substring throw.
		string candidate = Path.Combine(p.Launcher, "novo-" + next.sha256.Substring(0, 16) + ".exe.tmp");
		try {
			await updater.DownloadSmall(next.file, next.bytes, next.sha256, candidate, cancel).ConfigureAwait(false);
			Updater.ValidateExecutable(candidate);
			// A file that validates but carries a different normalized version is rejected before
			// the installed executable is touched.
			if (BuildOf(candidate) != next.Number()) {
				throw new InvalidDataException("O launcher baixado não tem a versão anunciada.");
			}
			// The order is: delete the old backup, move the current executable aside, then move
			// the candidate in.
			string old = p.LauncherExe + ".old";
			if (File.Exists(old)) {
				File.Delete(old);
			}
			if (File.Exists(p.LauncherExe)) {
				File.Move(p.LauncherExe, old);
			}
			try {
				File.Move(candidate, p.LauncherExe);
			} catch {
				// If the final move fails and nothing sits at the target, the backup is put back
				// so the launcher is not left missing; the error is still rethrown.
				if (!File.Exists(p.LauncherExe) && File.Exists(old)) {
					File.Move(old, p.LauncherExe);
				}
				throw;
			}
		} finally {
			// Only a candidate that was never moved into place still exists here.
			if (File.Exists(candidate)) {
				File.Delete(candidate);
			}
		}
	}
	// Só apaga o que este launcher criou.
	internal static void Uninstall(Places p) {
		// Shortcuts, the empty Start Menu folder, the registry key and the game folder go
		// immediately; the launcher folder is left to a delayed cmd because this executable is
		// still running.
		string[] shortcutDirs = new[] { p.Desktop, p.StartMenu };
		foreach (var dir in shortcutDirs) {
			// The null check comes first only in the condition, and ?? keeps Path.Combine from
			// throwing on a null folder.
			string link = Path.Combine(dir ?? "", ShortcutName);
			if (!string.IsNullOrEmpty(dir) && File.Exists(link)) {
				File.Delete(link);
			}
		}
		if (!string.IsNullOrEmpty(p.StartMenu) && Directory.Exists(p.StartMenu) && Directory.GetFileSystemEntries(p.StartMenu).Length == 0) {
			Directory.Delete(p.StartMenu);
		}
		if (p.Registry) {
			try {
				Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
			} catch (Exception) {
			}
		}
		// The game folder is deleted only if it carries active.json or a versions folder.
		DeleteOwned(p.Game, "active.json");
		// O executável de quem desinstala não pode apagar a si mesmo: encerra
		// depois de sair e aí some a pasta dele.
		if (Directory.Exists(p.Launcher) && File.Exists(p.LauncherExe)) {
			// ping -n 4 waits about three seconds, long enough for this process to exit and
			// release its own executable before rmdir removes the launcher folder, and then the
			// root folder, which a plain rmdir removes only when nothing else is left in it.
			Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + p.Launcher + "\" & rmdir \"" + p.Root + "\" 2>nul") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
		}
		// Succeeds only if the root is already empty; otherwise the cmd started above removes it
		// after the launcher folder is gone.
		if (Directory.Exists(p.Root) && Directory.GetFileSystemEntries(p.Root).Length == 0) {
			Directory.Delete(p.Root);
		}
	}
	/// <summary>
	/// A root folder that is a junction or symlink is left alone, so the recursive delete never
	/// runs through it.
	/// </summary>
	static void DeleteOwned(string dir, string marker) {
		if (!Directory.Exists(dir)) {
			return;
		}
		// Exige marcador próprio: nunca apaga uma pasta que não é nossa.
		if (!File.Exists(Path.Combine(dir, marker)) && !Directory.Exists(Path.Combine(dir, "versions"))) {
			return;
		}
		if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) {
			return;
		}
		Directory.Delete(dir, true);
	}
}

// ===================== configurações do jogo =====================

// Lê/escreve o config.cfg do usuário com escrita atômica.
internal sealed class GameSettings : Form {
	/// <summary>
	/// Indexes match ModeLabels: the combo shows the labels and Save writes Modes[SelectedIndex].
	/// </summary>
	static readonly string[] Modes = { "janela", "tela_cheia", "sem_bordas" };
	static readonly string[] ModeLabels = { "Modo janela", "Tela cheia", "Janela sem bordas" };
	static readonly string[] Resolutions = { "1280x720", "1366x768", "1600x900", "1920x1080", "2560x1440" };
	readonly ComboBox mode, resolution;
	readonly TrackBar volume;
	readonly Label valueLabel;
	readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Godot", "app_userdata", "TelnoVo", "config.cfg");

	internal GameSettings() {
		Text = "Configurações de TelnoVo";
		ClientSize = new Size(376, 236);
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		ShowInTaskbar = false;
		MaximizeBox = false;
		MinimizeBox = false;
		BackColor = Color.FromArgb(35, 23, 15);
		ForeColor = Color.FromArgb(255, 226, 164);
		Font = new Font("Segoe UI", 10);
		var lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
		AddLabel("Modo de tela", 23, 20, 132);
		// A missing or unknown value gives IndexOf -1, so Choices falls back to index 0 (windowed)
		// for mode and index 2 (1600x900) for resolution.
		mode = Choices(ModeLabels, 20, Array.IndexOf(Modes, Value(lines, "video", "modo")), 0);
		AddLabel("Resolução", 23, 65, 132);
		resolution = Choices(Resolutions, 65, Array.IndexOf(Resolutions, Value(lines, "video", "resolucao")), 2);
		// Resolution can only be chosen in windowed mode, index 0; the next line applies the same
		// rule to the initial state.
		mode.SelectedIndexChanged += delegate { resolution.Enabled = mode.SelectedIndex == 0; };
		resolution.Enabled = mode.SelectedIndex == 0;
		valueLabel = AddLabel("", 23, 112, 180);
		int level;
		// A missing or non-numeric volume becomes 70, and the next line clamps it, so 150 turns
		// into 100.
		if (!int.TryParse(Value(lines, "audio", "volume"), out level)) {
			level = 70;
		}
		volume = new TrackBar { Bounds = new Rectangle(21, 137, 334, 38), Minimum = 0, Maximum = 100, Value = Math.Min(100, Math.Max(0, level)), TickStyle = TickStyle.None };
		volume.ValueChanged += delegate { valueLabel.Text = "Volume da música · " + volume.Value + "%"; };
		valueLabel.Text = "Volume da música · " + volume.Value + "%";
		Controls.Add(volume);
		var save = new ThemeButton("Salvar", true, 10) { Bounds = new Rectangle(244, 182, 108, 37) };
		save.Click += Save;
		Controls.Add(save);
		// Cancel closes the dialog through its DialogResult, while Save closes it only when Save
		// sets OK.
		var cancel = new ThemeButton("Cancelar", false, 10) { Bounds = new Rectangle(128, 182, 106, 37), DialogResult = DialogResult.Cancel };
		Controls.Add(cancel);
		AcceptButton = save;
		CancelButton = cancel;
	}
	Label AddLabel(string title, int x, int y, int width) {
		var label = new Label { Text = title, Bounds = new Rectangle(x, y, width, 28), TextAlign = ContentAlignment.MiddleLeft };
		Controls.Add(label);
		return label;
	}
	ComboBox Choices(string[] items, int y, int selected, int fallback) {
		var box = new ComboBox { Bounds = new Rectangle(159, y, 193, 28), DropDownStyle = ComboBoxStyle.DropDownList };
		box.Items.AddRange(items);
		box.SelectedIndex = selected < 0 ? fallback : selected;
		Controls.Add(box);
		return box;
	}
	/// <summary>
	/// Re-reads the file and edits only three keys in place, so other sections and keys stay as
	/// they were. On error the message is shown and the dialog stays open.
	/// </summary>
	void Save(object sender, EventArgs args) {
		try {
			// Saving is refused while any process named TelnoVo is running.
			if (Process.GetProcessesByName("TelnoVo").Length > 0) {
				throw new IOException("Feche o jogo antes de salvar por aqui.");
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
			SetValue(lines, "audio", "volume", volume.Value.ToString());
			// Strings are written in quotes; Value strips them again when reading.
			SetValue(lines, "video", "modo", "\"" + Modes[mode.SelectedIndex] + "\"");
			SetValue(lines, "video", "resolucao", "\"" + Resolutions[resolution.SelectedIndex] + "\"");
			Updater.AtomicWrite(path, string.Join("\n", lines) + "\n", null);
			DialogResult = DialogResult.OK;
		} catch (Exception ex) {
			MessageBox.Show(this, ex.Message, "Configurações", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}
	/// <summary>
	/// Tracks the current section from header lines and returns the first matching key, trimmed and
	/// unquoted, or an empty string when absent. For example, a line modo = "tela_cheia" under
	/// [video] yields tela_cheia.
	/// </summary>
	static string Value(IEnumerable<string> lines, string section, string key) {
		bool inside = false;
		foreach (var raw in lines) {
			string line = raw.Trim();
			if (line.StartsWith("[")) {
				inside = line == "[" + section + "]";
			}
			int eq = line.IndexOf('=');
			if (inside && eq > 0 && line.Substring(0, eq).Trim() == key) {
				return line.Substring(eq + 1).Trim().Trim('"');
			}
		}
		return "";
	}
	/// <summary>
	/// A missing section is appended at the end, after a blank line when the file isn't empty.
	/// Otherwise the first matching key is replaced, or a new one is inserted just before the next
	/// header. For example, with [audio], volume=50, [video], a new audio key lands at index 2,
	/// before [video].
	/// </summary>
	static void SetValue(List<string> lines, string section, string key, string value) {
		int header = lines.FindIndex(line => line.Trim() == "[" + section + "]");
		if (header < 0) {
			if (lines.Count > 0) {
				lines.Add("");
			}
			lines.Add("[" + section + "]");
			lines.Add(key + "=" + value);
			return;
		}
		int i = header + 1;
		for (; i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++) {
			string line = lines[i];
			int eq = line.IndexOf('=');
			if (eq > 0 && line.Substring(0, eq).Trim() == key) {
				lines[i] = key + "=" + value;
				return;
			}
		}
		lines.Insert(i, key + "=" + value);
	}
}

// ===================== programa =====================

internal static class Program {
	/// <summary>
	/// Read by Installer.Current and written to the registry as DisplayVersion.
	/// </summary>
	internal const string Build = "1.1.0";
	/// <summary>
	/// The Local\ prefix limits the mutex to the current logon session.
	/// </summary>
	const string MutexName = @"Local\TelnoVo.GodotBeta.Launcher";
	/// <summary>
	/// A value still set after the mutex is released makes Main start that executable.
	/// </summary>
	internal static string Relaunch;

	[STAThread]
	static int Main(string[] args) {
		Options options = null;
		try {
			options = Options.Parse(args);
			// Command mode skips the mutex, the installation step and the window.
			if (options.Rest.Length > 0) {
				return RunCommand(options.Rest);
			}
			var places = options.Places();
			if (options.Uninstall) {
				return Uninstall(places);
			}
			// Uma cópia por sessão; após instalar ou atualizar espera a anterior largar o mutex.
			using (var mutex = new Mutex(false, MutexName)) {
				bool owner;
				try {
					// A copy relaunched after an install or update waits up to 15 s for the
					// previous one to let go. A normal open doesn't wait, so a second copy exits
					// at once with 0.
					owner = mutex.WaitOne(options.AfterInstall || options.AfterUpdate ? 15000 : 0);
				} catch (AbandonedMutexException) {
					// An abandoned wait still grants ownership, so the launcher carries on.
					owner = true;
				}
				if (!owner) {
					return 0;
				}
				try {
					Installer.CleanupOld(places);
					// Portable mode skips installation and runs the window from wherever the
					// executable is.
					if (!options.Portable && Installer.EnsureInstalled(places, Application.ExecutablePath)) {
						Relaunch = places.LauncherExe;
					} else {
						Application.EnableVisualStyles();
						Application.SetCompatibleTextRenderingDefault(false);
						using (var window = new LauncherWindow(false, options, places)) {
							Application.Run(window);
						}
					}
				} finally {
					// Released before the relaunch below, so the new process can acquire the mutex
					// within its 15 s wait.
					mutex.ReleaseMutex();
				}
			}
			if (Relaunch != null) {
				// A copy started from outside the launcher folder passes --apos-instalar; the
				// installed copy relaunching itself passes --apos-atualizar.
				bool first = !Installer.IsInstalledCopy(places, Application.ExecutablePath);
				string marker = first ? "--apos-instalar" : "--apos-atualizar";
				// Nova cópia segue sozinha; o mutex já foi largado acima.
				Process.Start(new ProcessStartInfo(Relaunch, marker + options.Forward()) { WorkingDirectory = Path.GetDirectoryName(Relaunch), UseShellExecute = false });
			}
			return 0;
		} catch (Exception ex) {
			// Diagnóstico de linha de comando (validação) precisa ir para o console;
			// o usuário final vê a caixa.
			if (args.Length > 0 && options != null && options.Rest.Length > 0) {
				Console.Error.WriteLine(ex.Message);
			} else {
				MessageBox.Show(ex.Message, "TelnoVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			return 1;
		}
	}
	/// <summary>
	/// Refuses while a TelnoVo process is running, and makes No the default answer so that Enter
	/// does not remove anything.
	/// </summary>
	static int Uninstall(Places places) {
		if (Process.GetProcessesByName("TelnoVo").Length > 0) {
			MessageBox.Show("Feche o TelnoVo antes de desinstalar.", "TelnoVo", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return 1;
		}
		var answer = MessageBox.Show("Remover o TelnoVo deste computador?\n\nSai o jogo instalado, o launcher e os atalhos. Sua conta, personagens e progresso ficam guardados no servidor.", "Desinstalar TelnoVo", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
		if (answer != DialogResult.Yes) {
			return 0;
		}
		Installer.Uninstall(places);
		MessageBox.Show("TelnoVo foi removido.", "TelnoVo", MessageBoxButtons.OK, MessageBoxIcon.Information);
		return 0;
	}

	/// <summary>
	/// Returns 2 for unrecognized usage; validation failures throw, and Main prints them to stderr
	/// and returns 1.
	/// </summary>
	static int RunCommand(string[] args) {
		if (args.Length == 2 && args[0] == "--validate-manifest") {
			var release = ReadManifest(args[1]);
			Console.WriteLine("Manifesto válido · revisão {0} · {1}", release.revision, release.version);
			return 0;
		}
		if (args.Length == 3 && args[0] == "--validate-package") {
			Updater.ValidatePackage(ReadManifest(args[1]), args[2]);
			Console.WriteLine("Pacote válido: tamanho, SHA-256 e estrutura.");
			return 0;
		}
		Console.Error.WriteLine("Use --validate-manifest ARQUIVO ou --validate-package MANIFESTO ZIP.");
		return 2;
	}

	static Release ReadManifest(string path) {
		// The size is checked before reading, so an oversized file is never loaded; a missing file
		// makes FileInfo.Length throw.
		if (new FileInfo(path).Length > Release.ManifestLimit) {
			throw new InvalidDataException("Manifesto grande demais.");
		}
		return Release.Parse(File.ReadAllText(path));
	}
}
