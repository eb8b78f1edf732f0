// Stand-in for the game that the launcher installs and starts (Updater.GameExecutable). It plays
// nothing: it prints the arguments the launcher gave it, the only part of a game the launcher sees.
namespace TelnoVo.Game;

using System;

internal static class Game {
	static void Main(string[] args) {
		foreach (var a in args) {
			Console.WriteLine(a);
		}
	}
}
