/*
 * Drives console commands through `game.Run` and checks the effects on the returned screen text,
 * on `UIManager`, on saved preferences and on the JSON services file. `Logged` redirects
 * `Console.Error` for a batch of commands and returns what was written there, for results that
 * only show up in the log. Each test builds its own session with a `TestGame` helper at the stage
 * it needs: started, on the map or playing a level. Several tests edit the services file or the
 * working directory and then check that the game picks up the change.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// Every [CommandHandler] command runs by its name through the example's `cmd`.
public class ConsoleTests
{
	// What the game logs while the commands run.
	static string Logged (Session game, params string[] lines) {
		StringWriter log = new StringWriter();
		TextWriter stderr = Console.Error;
		Console.SetError(log);
		try {
			foreach (string line in lines) Assert.DoesNotContain("error:", game.Run(line));
		} finally {
			Console.SetError(stderr);
		}
		return log.ToString();
	}

	[Fact]
	public void OutcomesAreForced () {
		Session game = TestGame.Playing();
		// Running out of moves leaves 0 moves and opens the buy-moves screen, not the lose screen.
		string screen = game.Run("cmd ForceRunOutOfMoves");
		Assert.Contains("[buyMovesScreen]", screen);
		Assert.Contains("movesText=\"0\"", screen);
		screen = game.Run("cmd ForceLoseLevel");
		Assert.Contains("[loseScreen]", screen);
		// After a forced loss the lives text must read 4.
		Assert.Contains("livesText=\"4\"", screen);
		Assert.Contains("[winScreen]", game.Run("cmd ForceWinLevel"));
	}

	[Fact]
	public void BoardAndBarsAreShownAndHidden () {
		Session game = TestGame.Playing();
		UIManager ui = UIManager.instance;
		// Each toggle is run twice: the first run hides the part and the second shows it again, so
		// the test ends with both bars visible.
		Assert.DoesNotContain("[topUI]", game.Run("cmd toggleTopBar"));
		Assert.Contains("[topUI]", game.Run("cmd toggleTopBar"));
		Assert.DoesNotContain("[nextArea]", game.Run("cmd toggleNextArea"));
		Assert.Contains("[nextArea]", game.Run("cmd toggleNextArea"));
		Assert.DoesNotContain("[nextArea]", game.Run("cmd HideBottomUIBar"));
		// Hiding the bottom bar removes the next area and also clears the level text.
		Assert.Equal("", ui.levelText.text);
		// The board is printed while a gem or a grid tile shows; in play the grid is drawn into the background.
		Assert.DoesNotContain("board", game.Run("cmd toggleTiles"));
		Assert.Contains("board", game.Run("cmd toggleBackgroundGrid"));
		Assert.DoesNotContain("board", game.Run("cmd setBackgroundFalse"));
		// Turning the background off must leave the background quad image active.
		Assert.True(ui.backgroundQuadImage.activeSelf);
		Assert.Contains("board", game.Run("cmd setBackgroundTrue"));
		Assert.DoesNotContain("board", game.Run("cmd drawFullBackgroundTexture true"));
		Assert.True(ui.backgroundQuadObject.activeSelf);
		game.Run("cmd toggleBackgroundQuad");
		// The quad object was active after the full background texture was drawn, so a single
		// toggle must turn it off.
		Assert.False(ui.backgroundQuadObject.activeSelf);
	}

	[Fact]
	public void RuleSwitchesTakeEffectInTheNextLevel () {
		Session game = TestGame.OnMap();
		game.Run("cmd ToggleImmediateMatches");
		game.Run("cmd ToggleMovementDistance");
		game.Run("cmd ToggleGridShuffling");
		UIManager ui = UIManager.instance;
		Assert.False(ui.matchesRequireSquishing || ui.gemsMoveAllTheWay || ui.gridShufflesWhenFull);
		// With a fixed seed the level's board is the same on every run.
		UnityEngine.Random.InitState(1);
		game.Play(1);
		game.Run("swipe down");
		// Gems moved one cell: one still has an empty cell under it (the top row is where the next gem comes in).
		GameObject[,] gems = TestGame.LiveMain()._arrayOfShapes;
		// A cell holding a clone named "Empty(Clone)" counts as empty, just like a null cell.
		Func<int, int, bool> filled = (x, y) => gems[x, y] != null && gems[x, y].name != "Empty(Clone)";
		// Columns 0 to 5 are checked, with rows 1 to 4 each compared against the cell at y - 1.
		Assert.Contains(Enumerable.Range(0, 6), x => Enumerable.Range(1, 4).Any(y => filled(x, y) && !filled(x, y - 1)));
	}

	[Fact]
	public void LevelsAreUnlockedLockedAndProgressResetOrTheTutorialSkipped () {
		Session game = TestGame.Start();
		// The map must report 60 levels throughout, with 1, then 60, then 1 unlocked.
		Assert.Contains("[sagaMap] 60 levels, 1 unlocked", game.Run("cmd SkipTutorial"));
		Assert.Equal(1, MyPlayerPrefs.GetInt("TutorialCompleted"));
		Assert.Contains("[sagaMap] 60 levels, 60 unlocked", game.Run("cmd UnlockAllLevels"));
		Assert.Contains("[sagaMap] 60 levels, 1 unlocked, next available 1", game.Run("cmd LockAllLevels"));
		// Resetting progress returns to the play menu and also removes the tutorial flag.
		Assert.Contains("[playMenuScreen]", game.Run("cmd ResetProgress"));
		Assert.False(MyPlayerPrefs.HasKey("TutorialCompleted"));
		Assert.Contains("scene 1", game.Run("press UIManager.ShowSagaMapFromPlayScreen"));
	}

	[Fact]
	public void PausedTimeStopsTheLivesCountdown () {
		Session game = TestGame.Start();
		// Reads the value of the `TxtcounterObject` attribute from a screen dump.
		Func<string, string> countdown = screen => Regex.Match(screen, "TxtcounterObject=\"([^\"]*)\"").Groups[1].Value;
		string before = countdown(game.Run("cmd SetLivesToZero"));
		game.Run("cmd PauseGame");
		// Pausing sets `Time.timeScale` to 0. Five seconds of waiting must then leave the
		// countdown text unchanged, and after unpausing the same wait must change it.
		Assert.Equal(0f, Time.timeScale);
		Assert.Equal(before, countdown(game.Run("wait 5")));
		game.Run("cmd UnPauseGame");
		Assert.Equal(1f, Time.timeScale);
		Assert.NotEqual(before, countdown(game.Run("wait 5")));
	}

	[Fact]
	public void LocalDataIsShownAndErased () {
		Session game = TestGame.OnMap();
		Assert.Contains("\"TutorialCompleted\":\"1\"", Logged(game, "cmd ShowPlayerData"));
		Assert.Contains("Saved JSON object deleted", Logged(game, "cmd EraseJSONInPlayerPrefs"));
		// Erasing the saved JSON removes the `SavedData` key, and skipping the tutorial writes it
		// back.
		Assert.False(PlayerPrefs.HasKey("SavedData"));
		game.Run("cmd SkipTutorial");
		Assert.True(PlayerPrefs.HasKey("SavedData"));
		game.Run("cmd DeletePlayerPrefs");
		// Spaces and newlines are stripped first, so the file only has to hold an empty JSON
		// object in any layout.
		Assert.Equal("{}", File.ReadAllText(StandInSettings.PlayerPrefsFile).Replace(" ", "").Replace("\n", ""));
	}

	[Fact]
	public void ServerAndFacebookCommandsReachTheirServices () {
		Session game = TestGame.OnMap("{ \"facebook\": { \"users\": [ { \"id\": \"fb-1\", \"name\": \"Ann\", \"friends\": [\"fb-2\"] }, { \"id\": \"fb-2\", \"name\": \"Bob\" } ] },"
			+ " \"accounts\": [ { \"playFabId\": \"PF000009\", \"facebookId\": \"fb-2\", \"statistics\": { \"levelScore_1\": 900 } } ] }");
		JObject services = JObject.Parse(File.ReadAllText(StandInSettings.ServicesFile));
		// The test device's account gets fresh statistics in the services file before the stats
		// are loaded. The assertions then expect HighestLevelWon 9 and 3 stars for level 2 in the
		// local preferences.
		services["accounts"].First(a => (string)a["androidDeviceId"] == "device-test")["statistics"] = JObject.Parse("{ \"HighestLevelWon\": 8, \"levelScore_1\": 100, \"levelScore_2\": 200 }");
		File.WriteAllText(StandInSettings.ServicesFile, services.ToString());
		Assert.Contains("You are connected to the internet", Logged(game, "cmd CheckForInternet", "cmd LoadFBStats"));
		Assert.Equal(9, MyPlayerPrefs.GetInt("HighestLevelWon"));
		Assert.Equal(3, MyPlayerPrefs.GetInt("levelStars_2"));

		game.Run("cmd FBLogIn");
		Assert.Equal(1, MyPlayerPrefs.GetInt("UserIsLoggedInFB"));
		BackEndManager backEnd = UIManager.instance.GetComponent<BackEndManager>();
		// The user ID, the profile picture and the loaded flag are cleared after login, so the
		// checks below show that the four commands set them again.
		BackEndManager.CurrentFBUserID = null;
		backEnd.currentFBUserProfilePicture.sprite = null;
		BackEndManager.AlreadyLoadedProfilePic = false;
		string log = Logged(game, "cmd FBGetCurrentUserID", "cmd FBGetProfilePic", "cmd FBGetTokenInfo", "cmd PFGetFriendList");
		Assert.Equal("fb-1", BackEndManager.CurrentFBUserID);
		Assert.NotNull(backEnd.currentFBUserProfilePicture.sprite);
		Assert.Contains("FB token permissions", log);
		Assert.Contains("username: Bob PF000009", log);

		Assert.Contains("nameTexts_1=\"Bob\" scoreTexts_1=\"900\"", game.Run("press UIManager.LoadLevelFromMap 1"));
		// Changing the score in the file from 900 to 950 shows that `PFGetLeaderBoard` reads the
		// services again instead of reusing the leaderboard shown on the level screen.
		File.WriteAllText(StandInSettings.ServicesFile, File.ReadAllText(StandInSettings.ServicesFile).Replace("900", "950"));
		Assert.Contains("scoreTexts_1=\"950\"", game.Run("cmd PFGetLeaderBoard"));

		game.Run("cmd FBLogout");
		Assert.Equal(0, MyPlayerPrefs.GetInt("UserIsLoggedInFB"));
		game.Run("cmd DeletePlayFabData");
		services = JObject.Parse(File.ReadAllText(StandInSettings.ServicesFile));
		// Deleting the account data leaves that account's statistics object empty.
		Assert.Empty(services["accounts"].First(a => (string)a["playFabId"] == "PF000009")["statistics"]);
	}

	[Fact]
	public void CrashTestsThrowAndReportAndAnUnknownCommandSaysSo () {
		Session game = TestGame.Start();
		// The exact replies show that a throwing command and an unknown name both come back as one
		// "error:" line from `Run`, rather than as an exception.
		Assert.Equal("error: ThrowAnException threw Exception: Command line test exception\n", game.Run("cmd ThrowAnException"));
		Assert.Contains("Crashlytics exception NonFatal", Logged(game, "cmd CrashlyticsTestCrash"));
		Assert.Equal("error: unknown command: NoSuchCommand\n", game.Run("cmd NoSuchCommand"));
	}

	[Fact]
	public void ScreenshotsAreTakenOfEveryScene () {
		Session game = TestGame.Playing();
		// a build of ten scenes (Application.levelCount), to keep the test short
		EngineLoop.SceneCount = 10;
		string current = Directory.GetCurrentDirectory();
		// The capture runs from the test directory so the PNG files land there. The old directory
		// is restored in `finally`.
		Directory.SetCurrentDirectory(TestGame.Dir);
		try {
			game.Run("cmd TakeScreenshotsOfAllLevels");
			Assert.Contains("scene 9", game.Run("wait 60"));
		} finally {
			Directory.SetCurrentDirectory(current);
		}
		Assert.False(UIManager.instance.capturingScreenshots);
		string[] files = Directory.GetFiles(TestGame.Dir, "*.png").Select(Path.GetFileName).ToArray();
		// Ten scenes must give nine PNG files, including the two names checked below.
		Assert.Equal(9, files.Length);
		Assert.Contains(files, name => name.EndsWith("level__00-6.png"));
		Assert.Contains(files, name => name.EndsWith("level__002.png"));
	}
}
