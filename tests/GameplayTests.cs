using System;
using System.Collections.Generic;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

public class GameplayTests
{
	// Map level 1 on a set board: rows top first in the printout's gem codes ("." empty, "_" gap, "#" blocker), laid
	// out through Main's startingOverride like an editor level; goals per colour (blue red yellow purple green
	// turquoise), moves; Random seeded; setup sets other flags on the level's Main before it starts.
	static Session Level (string[] rows, int[] goals, int moves, Action<Main> setup = null, int seed = 1) {
		Session game = TestGame.Start();
		game.Run("cmd SkipTutorial");
		Action<int> build = EngineLoop.SceneBuilder;
		EngineLoop.SceneBuilder = n => {
			build(n);
			Main main = GameObject.FindGameObjectWithTag("MainGameObject").GetComponent<Main>();
			var gems = new List<StartingOverride>();
			var gaps = new List<GridCoordinate>();
			var blockers = new List<GridCoordinate>();
			for (int r = 0; r < rows.Length; r++) {
				string[] codes = rows[r].Split(' ', StringSplitOptions.RemoveEmptyEntries);
				for (int x = 0; x < codes.Length; x++) {
					string code = codes[x];
					int y = rows.Length - 1 - r;
					if (code == "_") gaps.Add(new GridCoordinate(x, y));
					else if (code == "#") blockers.Add(new GridCoordinate(x, y));
					else if (code != ".") {
						char last = code[code.Length - 1];
						bool coloured = char.IsUpper(last);
						string colour = coloured ? Array.Find(Scenes.Colours, c => char.ToUpper(c == "turquoise" ? 't' : c[0]) == last) : "";
						string mark = coloured ? code.Substring(0, code.Length - 1) : code;
						var type = mark == "" ? GemScript.gemType.Simple : mark == "c" ? GemScript.gemType.ColorBomb : mark == "a" ? GemScript.gemType.AreaBomb
							: mark == "b" ? GemScript.gemType.Bolted : mark == "r" ? GemScript.gemType.Rock : mark == "br" ? GemScript.gemType.BoltedRock : GemScript.gemType.BoltedAreaBomb;
						gems.Add(new StartingOverride { gemType = type, gemColor = colour, x = x, y = y });
					}
				}
			}
			main.startingOverride = gems.ToArray();
			main.gapsInTheGrid = gaps.ToArray();
			main.blockersInTheGrid = blockers.ToArray();
			main.randomGridConfig = main.randomGoalNumGems = main.randomNumMoves = false;
			main.goalNumGems = goals;
			main.goalNumMoves = moves;
			setup?.Invoke(main);
			UnityEngine.Random.InitState(seed);
		};
		game.Run("press UIManager.LoadLevelFromMap 1");
		game.Run("press UIManager.StartPlayingGame");
		return game;
	}

	static Main Live () { return GameObject.FindGameObjectWithTag("MainGameObject").GetComponent<Main>(); }

	static void Dump (string name, Session game, params string[] cmds) {
		string log = game.Screen();
		foreach (string cmd in cmds) log += "> " + cmd + "\n" + game.Run(cmd);
		File.WriteAllText("/tmp/gameplay/" + name + ".txt", log);
	}

	static readonly int[] Red3 = { 0, 3, 0, 0, 0, 0 };

	[Fact]
	public void ExMove () {
		Dump("move", Level(new[] {
			". . . . . .",
			"_ . Y . . R",
			". . . . . .",
			"# . R bG . P",
			". . . . . .",
			". . . . . B" }, Red3, 10), "left", "right");
	}
	[Fact]
	public void ExOneCell () {
		Dump("onecell", Level(new[] {
			". . . . . .",
			"_ . Y . . R",
			". . . . . .",
			"# . R bG . P",
			". . . . . .",
			". . . . . B" }, Red3, 10, m => UIManager.instance.gemsMoveAllTheWay = false), "left", "right");
	}
	[Fact]
	public void ExChain () {
		Dump("chain", Level(new[] {
			". . . . . .",
			"R . . . . .",
			"R . . . . .",
			"G . . . . .",
			"G . . . . .",
			"G G G . . R" }, new[] { 0, 3, 0, 0, 5, 0 }, 10), "down", "left");
	}
	[Fact]
	public void ExLong () {
		Dump("long", Level(new[] {
			". . . . . .",
			". . . . . .",
			"B . . . . .",
			"B . . . . B",
			"B . . . . .",
			"B . B . . R" }, new[] { 9, 3, 0, 0, 5, 0 }, 10), "down");
	}
	[Fact]
	public void ExColourBomb () {
		Dump("colourbomb", Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"cB . . . . .",
			"B . . . . B",
			"B . B . . R" }, new[] { 9, 3, 0, 0, 5, 0 }, 10), "down");
	}
	[Fact]
	public void ExBomb () {
		Dump("bomb", Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . r .",
			". . . . bG .",
			". . . . a R",
			". . Y . . B" }, new[] { 9, 3, 0, 0, 5, 0 }, 10), "down", "left");
	}
	[Fact]
	public void ExInvalid () {
		Dump("invalid", Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"R Y B . . ." }, Red3, 10), "down", "left");
	}
	[Fact]
	public void ExFull () {
		Dump("full", Level(new[] {
			"B R Y P G T",
			"R Y P G T B",
			"Y P G T B R",
			"P G T B R Y",
			"G T B R Y P",
			"T B R Y P ." }, Red3, 10), "left", "up");
	}
	[Fact]
	public void ExOut () {
		Dump("out", Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"R Y B . . ." }, Red3, 2), "up", "down", "press UIManager.DontBuyMovesButtonPressed", "press UIManager.RestartGameFromLoseScreen");
	}
	[Fact]
	public void ExChainL () {
		Dump("chainL", Level(new[] {
			". . . . . .",
			". . . . . .",
			"G R . . . .",
			"G R . . . .",
			"G G G . . .",
			"Y R B . . ." }, new[] { 0, 3, 0, 0, 5, 0 }, 10), "down", "up");
	}
	[Fact]
	public void ExFull2 () {
		Dump("full2", Level(new[] {
			"B R Y P G T",
			"R Y P G T B",
			"Y P G T B R",
			"P G T B R Y",
			"G T B R Y P",
			"T B R Y P ." }, Red3, 10), "right");
	}
	[Fact]
	public void ExWin () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"R . . . . .",
			"R R . . . ." }, Red3, 10);
		Dump("win", game, "down", "wait 2", "press UIManager.ShowSagaMapFromWinScreen");
		File.AppendAllText("/tmp/gameplay/win.txt", File.ReadAllText(Path.Combine(TestGame.Dir, "playerprefs.json")));
	}
	[Fact]
	public void ExBolted () {
		Dump("bolted", Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"R . . . . .",
			"R Y . . . ." }, Red3, 10, m => m.includeBoltedGems = true), "down", "left", "right", "up");
	}
	[Fact]
	public void ExRock () {
		Dump("rock", Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"r . . . . .",
			"r . . . . .",
			"r Y . . . ." }, Red3, 10, m => { m.includeRockGems = true; m.goalNumRockGems = 1; }), "down", "left", "right", "up");
	}
	static void Frames (float seconds) { for (float t = 0; t < seconds; t += Session.Step) EngineLoop.Frame(Session.Step); }
	static string Enc () { var p = UIManager.instance.encouragementPanel; return p.activeInHierarchy + ":" + p.GetComponent<EncouragementScript>().encouragementText.text; }
	[Fact]
	public void ExFrames () {
		string log = "";
		// buffered input
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"Y . B . . ." }, Red3, 10);
		EngineLoop.PressKey(KeyCode.RightArrow);
		Frames(0.07f);
		log += "mid: " + Live().gameState + "\n";
		log += game.Run("swipe up");
		// shuffle
		game = Level(new[] {
			"B R Y P G T",
			"R Y P G T B",
			"Y P G T B R",
			"P G T B R Y",
			"G T B R Y P",
			"T B R Y P ." }, Red3, 10);
		EngineLoop.PressKey(KeyCode.RightArrow);
		for (int f = 0; f < 120; f++) { EngineLoop.Frame(Session.Step); if (UIManager.instance.encouragementPanel.activeInHierarchy) { log += "frame " + f + " " + Enc() + " " + Live().gameState + "\n"; break; } }
		float shown = 0; while (UIManager.instance.encouragementPanel.activeInHierarchy && shown < 3) { EngineLoop.Frame(Session.Step); shown += Session.Step; }
		log += "shown for " + shown + "\n";
		// long flash
		game = Level(new[] {
			". . . . . .",
			". . . . . .",
			"B . . . . .",
			"B . . . . B",
			"B . . . . .",
			"B . B . . R" }, new[] { 9, 3, 0, 0, 5, 0 }, 10);
		EngineLoop.PressKey(KeyCode.DownArrow);
		for (int f = 0; f < 120; f++) { EngineLoop.Frame(Session.Step); if (Camera.main.backgroundColor != Color.white) { log += "flash frame " + f + " " + Camera.main.backgroundColor + " enc " + Enc() + "\n"; break; } }
		log += game.Run("wait 0") ;
		log += "after " + Camera.main.backgroundColor + " " + Enc() + "\n";
		// hint
		game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"R R R . . ." }, Red3, 10);
		var gem = Live()._arrayOfShapes[0, 0];
		for (int f = 0; f < 150; f++) { EngineLoop.Frame(Session.Step); if (gem.transform.position != new Vector3(0, 0, 0)) { log += "hint frame " + f + " " + gem.transform.position + " " + Live().gameState + "\n"; break; } }
		EngineLoop.PressKey(KeyCode.UpArrow);
		EngineLoop.Frame(Session.Step); EngineLoop.Frame(Session.Step);
		log += "after key " + gem.transform.position + " " + Live().gameState + " hint " + (DG.Tweening.DOTween.TweensById("Hint_tween", true) != null) + "\n";
		log += game.Run("wait 0");
		File.WriteAllText("/tmp/gameplay/frames.txt", log);
	}
	[Fact]
	public void ExWin2 () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			"R . . . . .",
			". . . . . .",
			"R . . . . .",
			"R . . . . ." }, Red3, 10);
		Dump("win2", game, "down", "press UIManager.ShowSagaMapFromWinScreen", "press UIManager.LoadLevelFromMap 1");
		File.AppendAllText("/tmp/gameplay/win2.txt", File.ReadAllText(Path.Combine(TestGame.Dir, "playerprefs.json")));
	}
	[Fact]
	public void ExLose () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"R Y B . . ." }, Red3, 1);
		Dump("lose", game, "up", "left", "press UIManager.DontBuyMovesButtonPressed", "left", "press UIManager.ShowSagaMapFromLoseScreen");
	}
	[Fact]
	public void ExBomb2 () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . a r",
			"R Y . . . .",
			"R Y . . . .",
			"R Y B . bG ." }, new[] { 1, 3, 3, 0, 0, 0 }, 10, m => { m.goalNumBoltedGems = 1; m.goalNumRockGems = 1; });
		Dump("bomb2", game, "down");
		File.AppendAllText("/tmp/gameplay/bomb2.txt", Live().numClearedBoltedGems + " " + Live().numClearedRockGems + "\n");
	}
	[Fact]
	public void ExBolted2 () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"r . . . . .",
			"r . . . . .",
			"r Y . . P ." }, Red3, 10, m => m.includeBoltedGems = true);
		Dump("bolted2", game, "down", "right", "up", "left", "down");
	}
	[Fact]
	public void ExRock2 () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"B Y . . P ." }, Red3, 10, m => m.includeRockGems = true);
		Dump("rock2", game, "up", "right", "left");
	}
	[Fact]
	public void ExStuck () {
		Session game = Level(new[] {
			"bB bR bY bP bG bT",
			"bR bY bP bG bT bB",
			"bY bP bG bT bB bR",
			"bP bG bT bB bR bY",
			"bG bT bB bR bY bP",
			"bT bB bR bY bP ." }, Red3, 10);
		Dump("stuck", game, "left", "right");
	}
	[Fact]
	public void ExOrange () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"R Y B . . ." }, Red3, 5);
		var nm = UIManager.instance.topUI.GetComponent<NumMovesScript>();
		string log = nm.movesText.text + " " + nm.movesText.color + "\n";
		game.Run("up");
		log += nm.movesText.text + " " + nm.movesText.color + "\n";
		game = Level(new[] {
			". . . . . .",
			". . . . . .",
			"B . . . . .",
			"B . . . . B",
			"B . . . . .",
			"B . B . . R" }, new[] { 9, 3, 0, 0, 5, 0 }, 10);
		var cam = Camera.main.backgroundColor;
		log += "cam " + cam + "\n";
		EngineLoop.PressKey(KeyCode.DownArrow);
		for (int f = 0; f < 120; f++) { EngineLoop.Frame(Session.Step); if (Camera.main.backgroundColor != cam) { log += "flash frame " + f + " " + Camera.main.backgroundColor + " " + (Color)new Color32(83, 122, 248, 255) + "\n"; break; } }
		File.WriteAllText("/tmp/gameplay/orange.txt", log);
	}
}
