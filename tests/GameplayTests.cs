using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Example;
using UnityEngine;
using Xunit;

// A level played from its start screen to its win or lose screen.
public class GameplayTests
{
	static readonly string[] Marks = { "", "a", "c", "r", "b", "br", "ba" };   // README's type marks, in GemScript.gemType order
	static readonly int[] Red3 = { 0, 3, 0, 0, 0, 0 };
	static readonly string[] RYB = {   // red, yellow, blue at the bottom left
		". . . . . .",
		". . . . . .",
		". . . . . .",
		". . . . . .",
		". . . . . .",
		"R Y B . . ." };

	// Map level 1 with a set board, laid out through Main's startingOverride as an editor level would be: rows top
	// first in the printout's codes ("." empty, "_" gap, "#" blocker), goals per colour (blue red yellow purple green
	// turquoise), moves; Random seeded; setup sets Main's other fields before the level starts.
	static Session Level (string[] rows, int[] goals, int moves, Action<Main> setup = null) {
		Session game = OnMapLayingOut(main => {
			var gems = new List<StartingOverride>();
			var gaps = new List<GridCoordinate>();
			var blockers = new List<GridCoordinate>();
			for (int r = 0; r < rows.Length; r++) {
				string[] codes = rows[r].Split(' ', StringSplitOptions.RemoveEmptyEntries);
				for (int x = 0; x < codes.Length; x++) {
					string code = codes[x];
					int y = rows.Length - 1 - r, colour = "BRYPGT".IndexOf(code[code.Length - 1]);
					if (code == "_") gaps.Add(new GridCoordinate(x, y));
					else if (code == "#") blockers.Add(new GridCoordinate(x, y));
					else if (code != ".") gems.Add(new StartingOverride { x = x, y = y, gemColor = colour < 0 ? "" : Scenes.Colours[colour],
						gemType = (GemScript.gemType)Array.IndexOf(Marks, colour < 0 ? code : code.Substring(0, code.Length - 1)) });
				}
			}
			main.startingOverride = gems.ToArray();
			main.gapsInTheGrid = gaps.ToArray();
			main.blockersInTheGrid = blockers.ToArray();
			main.randomGridConfig = main.randomGoalNumGems = main.randomNumMoves = false;
			main.goalNumGems = goals;
			main.goalNumMoves = moves;
			setup?.Invoke(main);
		});
		Assert.Contains("board 6x6, state noInput", game.Play(1));
		return game;
	}

	// A level laid out in the editor: tiles tagged "Grid" ("." empty, "#" blocker, "~" before a cell: no-spawn tile),
	// gems tagged "Gem" as in Level, goal objects tagged "Goal" (colour, count); map level 1 loaded on it.
	static Session EditorLevel (string[] rows, Action<Main> setup, params (string colour, int count)[] goals) {
		Session game = OnMapLayingOut(main => {
			for (int r = 0; r < rows.Length; r++) {
				string[] codes = rows[r].Split(' ', StringSplitOptions.RemoveEmptyEntries);
				for (int x = 0; x < codes.Length; x++) {
					Vector3 at = new Vector3(x, rows.Length - 1 - r, 0);
					GameObject tile = (GameObject)UnityEngine.Object.Instantiate(codes[x] == "#" ? main.blockingBackgroundTile : main.backgroundTile, at, Quaternion.identity);
					tile.tag = "Grid";
					if (codes[x].StartsWith("~")) tile.GetComponent<BackgroundTileScript>().type = BackgroundTileScript.TileType.NoSpawn;
					int colour = "BRYPGT".IndexOf(codes[x][codes[x].Length - 1]);
					if (colour >= 0) UnityEngine.Object.Instantiate(main._listOfGems[colour], at, Quaternion.identity);
				}
			}
			foreach (var (colour, count) in goals) {
				GameObject goal = new GameObject("Goal");
				goal.tag = "Goal";
				goal.AddComponent<GemScript>().gemColor = colour;
				GameObject text = new GameObject("Count");
				text.transform.SetParent(goal.transform, false);
				text.AddComponent<UnityEngine.UI.Text>().text = count.ToString();
			}
			main.randomGoalNumGems = main.randomNumMoves = false;
			main.goalNumMoves = 10;
			setup?.Invoke(main);
		});
		game.Run("press UIManager.LoadLevelFromMap 1");
		return game;
	}

	// A fresh run on the map; the level scene it loads next is laid out by layOut once built, with Random seeded.
	static Session OnMapLayingOut (Action<Main> layOut) {
		Session game = TestGame.OnMap();
		Action<int> build = EngineLoop.SceneBuilder;
		EngineLoop.SceneBuilder = n => {
			build(n);
			layOut(TestGame.LiveMain());
			UnityEngine.Random.InitState(1);
		};
		return game;
	}

	// the printed board, one string a row, top first, cells one space apart
	static string[] Board (string screen) {
		return screen.Split('\n').SkipWhile(l => !l.StartsWith("board ")).Skip(1).TakeWhile(l => l.StartsWith("  "))
			.Select(l => string.Join(" ", l.Split(' ', StringSplitOptions.RemoveEmptyEntries))).ToArray();
	}

	static void Frames (float seconds) { for (float t = 0; t < seconds; t += Session.Step) EngineLoop.Frame(Session.Step); }

	static EncouragementScript Encouragement () { return UIManager.instance.encouragementPanel.GetComponent<EncouragementScript>(); }

	[Fact]
	public void AMoveSlidesEveryGemAllTheWayOrOneCellAndKeepsAnInputMadeDuringTheSlide () {
		string[] board = {
			". . . . . .",
			"_ . Y . . R",
			". . . . . .",
			"# . R bG . P",
			". . . . . .",
			". . . . . B" };
		Session game = Level(board, Red3, 10);
		// gaps are skipped, the blocker and the bolted gem stop gems; the preview drops in the right-hand column
		Assert.Equal(new[] {
			". . . . . .",
			"_ Y R . . .",
			". . . . . .",
			"# R . bG P .",
			". . . . . R",
			"B . . . . ." }, Board(game.Run("left")));
		// a swipe made while the right-arrow slide plays is played after it
		EngineLoop.PressKey(KeyCode.RightArrow);
		Frames(0.07f);
		string screen = game.Run("swipe up");
		Assert.Contains("movesText=\"7\"", screen);
		Assert.Equal(new[] {
			"Y . R . Y R",
			"_ . . . . P",
			". . . . . R",
			"# . . bG . B",
			". . . . . .",
			". G . . . ." }, Board(screen));

		game = Level(board, Red3, 10, main => UIManager.instance.gemsMoveAllTheWay = false);
		Assert.Equal(new[] {
			". . . . . .",
			"_ Y . . R .",
			". . . . . .",
			"# R . bG P .",
			". . . . . R",
			". . . . B ." }, Board(game.Run("left")));
	}

	[Fact]
	public void SquishedMatchesMergeTAndLShapesAndChainWhileGoalsAndScoreCount () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			"G R . . . .",
			"G R . . . .",
			"G G G . . .",
			"Y R B . . ." }, new[] { 0, 4, 0, 0, 5, 0 }, 10);
		// the green L (five, so long: double) clears, then the reds drop onto the wall and clear as a chain (x2)
		string screen = game.Run("down");
		Assert.Equal(new[] {
			". . R . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"Y . B . . ." }, Board(screen));
		Assert.Contains("scoreText=\"220\"", screen);
		Assert.Contains("goalTexts_red=\"1\" goalTexts_green=\"0\"", screen);
		Assert.Contains("movesText=\"9\"", screen);
	}

	[Fact]
	public void ALongMatchClearsItsColourScoresDoubleFlashesAndPraises () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			"B . . . . .",
			"B . . . . B",
			"B . . . . .",
			"B . B . . R" }, new[] { 9, 3, 0, 0, 0, 0 }, 10);
		Color32 blue = new Color32(83, 122, 248, 255);
		bool flashed = false;
		EngineLoop.PressKey(KeyCode.DownArrow);
		for (int f = 0; f < 120 && !UIManager.instance.encouragementPanel.activeSelf; f++) {
			EngineLoop.Frame(Session.Step);
			flashed |= Camera.main.backgroundColor == (Color)blue;
		}
		Assert.True(flashed);
		// six blue at 10 x 2 = 120, twelve increments: medium praise, gone within 1.25 s
		Assert.Equal("Great", Encouragement().encouragementText.text);
		Frames(1.25f);
		Assert.False(UIManager.instance.encouragementPanel.activeSelf);
		string screen = game.Run("wait 0");
		Assert.DoesNotContain("B", string.Join("|", Board(screen)));
		Assert.Contains("goalTexts_blue=\"3\"", screen);
		Assert.Contains("scoreText=\"120\"", screen);
		Assert.Equal(Color.white, Camera.main.backgroundColor);
	}

	[Fact]
	public void TwoMatchesInATurnMakeTheNextGemABombAndAMovedBombBlastsFiveByFive () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . a r",
			"R Y . . . .",
			"R Y . . . .",
			"R Y B . bG ." }, new[] { 2, 3, 3, 0, 0, 0 }, 10, main => { main.goalNumBoltedGems = 1; main.goalNumRockGems = 1; });
		// two matches (6 x 10 x chain 2), then the bomb that fell blasts B, bG and the rock (20 each) and itself (50)
		string screen = game.Run("down");
		Assert.Equal(new[] {
			". . R . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . ." }, Board(screen));
		Assert.Contains("scoreText=\"230\"", screen);
		Assert.Contains("next: a\n", screen);
		Assert.Equal(new[] { 1, 1 }, new[] { TestGame.LiveMain().numClearedBoltedGems, TestGame.LiveMain().numClearedRockGems });
	}

	[Fact]
	public void AColourBombInAMatchClearsItsColour () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"cB . . . . .",
			"B . . . . B",
			"B . B . . R" }, new[] { 9, 3, 0, 0, 0, 0 }, 10);
		string screen = game.Run("down");
		Assert.Equal(new[] {
			". R . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . R" }, Board(screen));
		Assert.Contains("goalTexts_blue=\"4\"", screen);
		Assert.Contains("scoreText=\"40\"", screen);
	}

	[Fact]
	public void BoltedGemsSpawnAndNeverMoveRocksStartNoMatchAndTheBoltedGoalHoldsTheWin () {
		Session game = Level(new[] {
			"r . . . . .",
			"r . . . . .",
			"r . . . . R",
			". . . . . .",
			". . . Y . R",
			". . . . . R" }, Red3, 10, main => { main.includeBoltedGems = true; main.goalNumBoltedGems = 1; });
		// the reds clear, the rocks squished on the floor stay; red is met but the bolted goal is not
		string screen = game.Run("down");
		Assert.Contains("goalTexts_red=\"0\"", screen);
		Assert.Contains("state noInput", screen);
		Assert.Contains("next: bB\n", screen);
		Assert.Equal(new[] { "r . . . . .", "r . . . . .", "r . . Y . ." }, Board(screen).Skip(3));
		// the bolted gem drops at the bottom, then stays while the rest fall onto it
		game.Run("up");
		Assert.Equal(new[] {
			". . . P . .",
			". . . . . .",
			". . . . . .",
			"r . . . . .",
			"r . . Y . .",
			"r . R bB . ." }, Board(game.Run("down")));
	}

	[Fact]
	public void AnInvalidMoveNudgesTheGemsAndCostsNoMoveAndAddsNoGem () {
		Session game = Level(RYB, Red3, 10);
		GameObject gem = TestGame.LiveMain()._arrayOfShapes[0, 0];
		float lowest = 0;
		EngineLoop.PressKey(KeyCode.DownArrow);
		for (int f = 0; f < 30; f++) {
			EngineLoop.Frame(Session.Step);
			lowest = Mathf.Min(lowest, gem.transform.position.y);
		}
		Assert.True(lowest < -0.1f);
		string screen = game.Run("wait 0");
		Assert.Equal(RYB, Board(screen));
		Assert.Contains("movesText=\"10\"", screen);
		Assert.Contains("next: R\n", screen);
	}

	[Fact]
	public void AValidTurnDropsThePreviewOppositeTheMoveShowsANewOneAndCountsDown () {
		Session game = Level(RYB, Red3, 5);
		NumMovesScript moves = UIManager.instance.topUI.GetComponent<NumMovesScript>();
		Assert.NotEqual((Color)new Color32(241, 90, 34, 255), moves.movesText.color);
		string screen = game.Run("up");
		Assert.Equal(new[] { "R Y B . . .", ". R . . . ." }, new[] { Board(screen)[0], Board(screen)[5] });
		Assert.Contains("next: Y\n", screen);
		Assert.Contains("movesText=\"4\"", screen);
		Assert.Equal((Color)new Color32(241, 90, 34, 255), moves.movesText.color);

		// the last of two free cells in the line can be picked
		game = Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". R . Y . .",
			". . . . . .",
			"# . # # # ." }, Red3, 5);
		UnityEngine.Random.InitState(4);
		Assert.Equal("# . # # # R", Board(game.Run("up"))[5]);
	}

	[Fact]
	public void ARandomFillLargerThanTheFreeCellsFillsThemAll () {
		string[] board = Board(Level(new[] {
			". . . . . .",
			". . . . . .",
			". . _ . . .",
			". . . . . .",
			". . . . . .",
			"R . . . . ." }, Red3, 10, main => { main.randomGridConfig = true; main.randomGridFillPercentage = 1f; }).Screen());
		Assert.Equal(35, board.Sum(row => row.Split(' ').Count(cell => cell != "_" && cell != ".")));
	}

	[Fact]
	public void LeftIdleARunOnTheBoardShakesAndAMoveStopsIt () {
		Level(new[] {
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			". . . . . .",
			"R R R . . ." }, Red3, 10);
		GameObject gem = TestGame.LiveMain()._arrayOfShapes[1, 0];
		bool shook = false;
		for (int f = 0; f < 150 && !shook; f++) {
			EngineLoop.Frame(Session.Step);
			shook = gem.transform.position != new Vector3(1, 0, 0);
		}
		Assert.True(shook);
		EngineLoop.PressKey(KeyCode.UpArrow);
		Frames(2 * Session.Step);
		Assert.Null(DOTween.TweensById("Hint_tween", true));
		Assert.Equal(Main.GameState.calculateMove, TestGame.LiveMain().gameState);
	}

	[Fact]
	public void AFullGridWithoutARunShufflesAndOneStillStuckIsLost () {
		Session game = Level(new[] {
			"B R Y P G T",
			"R Y P G T B",
			"Y P G T B R",
			"P G T B R Y",
			"G T B R Y P",
			"T B R Y P ." }, Red3, 10);
		EngineLoop.PressKey(KeyCode.RightArrow);
		for (int f = 0; f < 60 && !UIManager.instance.encouragementPanel.activeSelf; f++) EngineLoop.Frame(Session.Step);
		Assert.Equal("Shuffle", Encouragement().encouragementText.text);
		string screen = game.Run("wait 0");
		Assert.Equal(new[] { "B", "B", "B" }, Board(screen).Skip(3).Select(row => row.Split(' ')[0]));
		Assert.Contains("state noInput", screen);

		// a bolted gem that can't move: the shuffle lines its colour up across it
		game = Level(new[] {
			"B R Y P G T",
			"R Y P G T bR",
			"Y P G T B R",
			"P G T B R Y",
			"G T B R Y P",
			"T B R Y P ." }, Red3, 10);
		game.Run("right");
		Assert.Equal(new[] { "R", "bR", "R" }, Board(game.Run("wait 0")).Take(3).Select(row => row.Split(' ')[5]));

		// rocks and two colours: no run can be made
		game = Level(new[] {
			"r r r r r r",
			"r r r r r r",
			"r r r r r r",
			"r r r r r r",
			"r r r r r r",
			"R Y r r r ." }, Red3, 10);
		screen = game.Run("right");
		Assert.Contains("[loseScreen]", screen);
		Assert.Contains("livesText=\"4\"", screen);
	}

	[Fact]
	public void WinningShowsWinScriptsNumbersAndSavesStarsAndScore () {
		Session game = Level(new[] {
			". . . . . .",
			". . . . . .",
			"R . . . . .",
			". . . . . .",
			"R . . . . .",
			"R . . . . ." }, Red3, 2);
		// score 30, one move left (the win takes one): total 50 of full score 75 (60 + 15) is two stars
		string screen = game.Run("down");
		Assert.Contains("[winScreen]", screen);
		Assert.Contains("scoreText=\"30\" bonusText=\"20\" totalText=\"50\" stars=2", screen);
		Assert.Equal(8, MyPlayerPrefs.GetInt("HighestLevelWon"));
		Assert.Equal(new[] { 2, 50 }, new[] { MyPlayerPrefs.GetInt("levelStars_1"), MyPlayerPrefs.GetInt("levelScore_1") });
		Assert.Contains("[sagaMap] 60 levels, 2 unlocked, next available 2, stars 1:**", game.Run("press UIManager.ShowSagaMapFromWinScreen"));
	}

	[Fact]
	public void OutOfMovesOffersMovesDecliningLosesAndTheLoseScreenRestartsOrShowsTheMap () {
		Session game = Level(RYB, Red3, 1);
		string screen = game.Run("up");
		Assert.Contains("[buyMovesScreen]", screen);
		Assert.Contains("movesText=\"0\"", screen);
		screen = game.Run("press UIManager.DontBuyMovesButtonPressed");
		Assert.Contains("[loseScreen]", screen);
		Assert.Contains("livesText=\"4\"", screen);
		// the lost board takes no more moves
		screen = game.Run("left");
		Assert.DoesNotContain("[buyMovesScreen]", screen);
		Assert.Equal("R Y B . . .", Board(screen)[0]);

		Assert.Contains("[startScreen] emptyText=\"Connect to Facebook to compare scores with friends\" levelNumText=\"Level 1\" goalTexts_red=\"3\"",
			game.Run("press UIManager.RestartGameFromLoseScreen"));
		game.Run("press UIManager.StartPlayingGame");
		game.Run("up");
		game.Run("press UIManager.DontBuyMovesButtonPressed");
		screen = game.Run("press UIManager.ShowSagaMapFromLoseScreen");
		Assert.Contains("[sagaMap] 60 levels, 1 unlocked", screen);
		Assert.DoesNotContain("[loseScreen]", screen);
	}

	[Fact]
	public void AnEditorLevelReadsItsGoalsByColourWhateverGoalArrayItHad () {
		Session game = EditorLevel(new[] { "R Y B", ". . .", ". . ." }, main => main.goalNumGems = new int[1], ("turquoise", 3));
		Assert.Contains("goalTexts_turquoise=\"3\"", game.Screen());
		Assert.Contains("board 3x3", game.Run("press UIManager.StartPlayingGame"));
	}

	[Fact]
	public void ATurnWithNoFreeSpawnCellIsLostAndKeepsEveryGem () {
		// only the gem on the no-spawn tiles moves; no normal cell is left for the new gem
		Session game = EditorLevel(new[] { "G Y # ~B ~." }, null, ("red", 3));
		game.Run("press UIManager.StartPlayingGame");
		string screen = game.Run("right");
		Assert.Contains("[loseScreen]", screen);
		Assert.DoesNotContain("Shuffle", screen);
		Assert.Equal(new[] { "G Y # . B" }, Board(screen));

		game = EditorLevel(new[] { "~B", "~.", "#", "Y", "G" }, null, ("red", 3));
		game.Run("press UIManager.StartPlayingGame");
		screen = game.Run("down");
		Assert.Contains("[loseScreen]", screen);
		Assert.Equal(new[] { ".", "B", "#", "Y", "G" }, Board(screen));
	}
}
