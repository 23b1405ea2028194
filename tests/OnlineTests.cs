/*
 * Drives whole game sessions against the server files to check sign-in by device id and the
 * uploads after a win, an option change and a quit. It also checks how device and server progress
 * merge at sign-in, and a full reset. Each test reads the account back from the services file
 * through DeviceAccount, so its assertions see what the session wrote to the server, not the local
 * prefs.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

// Signing in to the game's server, saving, loading and merging progress, resetting it.
public class OnlineTests
{
	// The server's account for this device, as the services file holds it.
	static JObject DeviceAccount () {
		JObject services = JObject.Parse(File.ReadAllText(StandInSettings.ServicesFile));
		// Matches on the device id that TestGame.Start sets. With no matching account this returns
		// null, and the callers' indexers then throw.
		return (JObject)services["accounts"].FirstOrDefault(a => (string)a["androidDeviceId"] == StandInSettings.DeviceId);
	}

	// Past the tutorial, level 1 played and won with that score: the win screen.
	internal static string WinLevelOne (Example.Session game, int score) {
		game.Run("cmd SkipTutorial");
		game.Play(1);
		// The score is set on the score panel before the forced win, so the win records exactly
		// that number.
		UIManager.instance.scorePanel.GetComponent<ScoreScript>().score = score;
		return game.Run("cmd ForceWinLevel");
	}

	/// <summary>
	/// This holds one account for the test device, with HighestLevelWon 9 and stars and scores for
	/// map levels 1 and 2. The map shows this as 3 levels unlocked.
	/// </summary>
	const string ServerProgress = "{ \"accounts\": [ { \"playFabId\": \"PF000007\", \"androidDeviceId\": \"device-test\","
		+ " \"data\": { \"HighestLevelWon\": \"9\", \"TutorialCompleted\": \"1\", \"levelStars\": \"1:3;2:2;\", \"levelScores\": \"1:100;2:700;\" },"
		+ " \"statistics\": { \"HighestLevelWon\": 9, \"levelScore_1\": 100, \"levelScore_2\": 700 } } ] }";

	[Fact]
	public void StartSignsInWithTheDeviceIdAndTheMenuShowsThePlayerId () {
		Example.Session game = TestGame.Start();
		string id = (string)DeviceAccount()["playFabId"];
		Assert.Equal(id, MyPlayerPrefs.GetString("PlayFabID"));
		Assert.Contains("userIDText=\"player ID: " + id + "\"", game.Run("press UIManager.ShowMapMenuScreenButtonPress"));

		TestGame.Restart();
		// A second start with the same device id signs in to the existing account instead of
		// adding another.
		Assert.Single(JObject.Parse(File.ReadAllText(StandInSettings.ServicesFile))["accounts"]);
		Assert.Equal(id, MyPlayerPrefs.GetString("PlayFabID"));
	}

	[Fact]
	public void OfflineTheGamePlaysOnAndSignsInWhenTheMapShowsOnline () {
		Example.Session game = TestGame.Start(online: false);
		Assert.Contains("board 6x6", game.Run("press UIManager.ShowSagaMapFromPlayScreen"));
		game.Run("cmd SkipTutorial");
		Assert.False(MyPlayerPrefs.HasKey("PlayFabID"));

		StandInSettings.Online = true;
		// The wait lets the running session notice it is online and sign in without a restart.
		game.Run("wait 15");
		Assert.Equal((string)DeviceAccount()["playFabId"], MyPlayerPrefs.GetString("PlayFabID"));
	}

	[Fact]
	public void WinningAnOptionAndQuittingSaveToTheServer () {
		Example.Session game = TestGame.Start();
		WinLevelOne(game, 500);
		game.Run("press UIManager.ShowSagaMapFromWinScreen");
		JObject account = DeviceAccount();
		Assert.Equal("8", (string)account["data"]["HighestLevelWon"]);
		Assert.Equal("1:500;", (string)account["data"]["levelScores"]);
		Assert.Equal(500, (int)account["statistics"]["levelScore_1"]);
		Assert.False(MyPlayerPrefs.SaveNeeded());
		// Uploading after the win also emptied the save queue.
		Assert.False(MyPlayerPrefs.HasKey("SaveNum"));

		game.Run("press UIManager.ShowMapMenuScreenButtonPress");
		game.Run("toggle musicToggle off");
		Assert.Contains("Music:0", (string)DeviceAccount()["data"]["Options"]);

		game.Run("cmd SetLivesToZero");
		// Losing lives is not uploaded at once: the server still holds 5 until the quit saves 0.
		Assert.Equal("5", (string)DeviceAccount()["data"]["Lives"]);
		game.Run("quit");
		Assert.Equal("0", (string)DeviceAccount()["data"]["Lives"]);
	}

	[Fact]
	public void SigningInTakesTheServersHigherProgressAndSendsUpTheDevicesHigher () {
		Example.Session game = TestGame.Start(ServerProgress, online: false);
		WinLevelOne(game, 500);
		game.Run("press UIManager.ShowSagaMapFromWinScreen");

		StandInSettings.Online = true;
		game = TestGame.Restart();
		// The merge goes key by key. The server's 9 and level 2's 700 win over the device, while
		// the device's 500 for level 1 beats the server's 100 and is sent up.
		Assert.Contains("[sagaMap] 60 levels, 3 unlocked, next available 3, stars 1:*** 2:**", game.Screen());
		Assert.Equal(9, MyPlayerPrefs.GetInt("HighestLevelWon"));
		Assert.Equal(700, MyPlayerPrefs.GetInt("levelScore_2"));
		JObject account = DeviceAccount();
		Assert.Equal(500, (int)account["statistics"]["levelScore_1"]);
		Assert.Equal("1:500;2:700;", (string)account["data"]["levelScores"]);
	}

	[Fact]
	public void ResetClearsTheProgressOnTheDeviceAndTheServer () {
		Example.Session game = TestGame.Start(ServerProgress);
		Assert.Contains("[sagaMap] 60 levels, 3 unlocked, next available 3, stars 1:*** 2:**", game.Screen());
		Assert.Contains("[playMenuScreen]", game.Run("press UIManager.ResetAllProgress"));
		Assert.False(MyPlayerPrefs.HasKey("HighestLevelWon"));
		Assert.False(MyPlayerPrefs.HasKey("levelScore_2"));
		JObject account = DeviceAccount();
		Assert.Null(account["data"]["HighestLevelWon"]);
		Assert.Null(account["data"]["levelScores"]);
		// Reset deletes the data keys but writes the statistics back to starting values, 7 and 0,
		// instead of removing them.
		Assert.Equal(7, (int)account["statistics"]["HighestLevelWon"]);
		Assert.Equal(0, (int)account["statistics"]["levelScore_2"]);
		Assert.Contains("tutorialText=\"Tutorial 1", game.Run("press UIManager.ShowSagaMapFromPlayScreen"));
		Assert.Contains("[sagaMap] 60 levels, 1 unlocked, next available 1", game.Run("cmd SkipTutorial"));
	}
}
