/*
 * Drives a game session through Facebook log in and log out, friends' pictures on the saga map and
 * the friends' score tables on the start and win screens, and checks the printed screen text and
 * MyPlayerPrefs. Friends builds the services JSON that TestGame.Start or TestGame.OnMap runs
 * against. Account reads that file back to check what the game wrote. LoggedIn gives a session
 * already logged in as fb-1.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

// Facebook log in and out, friends on the map, friends' leaderboards on the start and win screens.
public class FacebookTests
{
	// The user fb-1 (Ann) and two friends with accounts: Bob has reached map level 6, Cat level 3.
	static string Friends (string ownAccount = "") {
		// ownAccount is pasted straight after the accounts array opens, with nothing added, so a
		// caller must end it with a comma. The empty default leaves only the two friends'
		// accounts.
		return "{ \"facebook\": { \"users\": [ { \"id\": \"fb-1\", \"name\": \"Ann\", \"friends\": [\"fb-2\", \"fb-3\"] },"
			+ " { \"id\": \"fb-2\", \"name\": \"Bob\" }, { \"id\": \"fb-3\", \"name\": \"Cat\" } ] }, \"accounts\": [ " + ownAccount
			+ " { \"playFabId\": \"PF000002\", \"facebookId\": \"fb-2\", \"data\": { \"HighestLevelWon\": \"12\" }, \"statistics\": { \"HighestLevelWon\": 12, \"levelScore_1\": 900 } },"
			+ " { \"playFabId\": \"PF000003\", \"facebookId\": \"fb-3\", \"data\": { \"HighestLevelWon\": \"9\" }, \"statistics\": { \"HighestLevelWon\": 9, \"levelScore_1\": 300 } } ] }";
	}

	/// <summary>
	/// The file is read and parsed on every call, so the result holds whatever the game has written
	/// so far. First throws when no account matches, which fails the test.
	/// </summary>
	static JObject Account (string key, string id) {
		JObject services = JObject.Parse(File.ReadAllText(StandInSettings.ServicesFile));
		return (JObject)services["accounts"].First(a => (string)a[key] == id);
	}

	static Example.Session LoggedIn () {
		Example.Session game = TestGame.OnMap(Friends());
		game.Run("press BackEndManager.FBLogInLogOutFromMapMenuScreen");
		return game;
	}

	[Fact]
	public void LogInMakesAnAccountWithTheDeviceProgress () {
		Example.Session game = TestGame.Start(Friends());
		OnlineTests.WinLevelOne(game, 500);
		game.Run("press UIManager.ShowSagaMapFromWinScreen");
		game.Run("press UIManager.ShowMapMenuScreenButtonPress");
		string screen = game.Run("press BackEndManager.FBLogInLogOutFromMapMenuScreen");
		Assert.Contains("btn_connectToFB_light=\"Disconnect from Facebook\"", screen);
		Assert.Contains("2 unlocked, next available 2, stars", screen);
		Assert.Contains("your picture", screen);
		Assert.Equal("fb-1", MyPlayerPrefs.GetCurrentUserId());
		// The account is only read after the pause; the test relies on the device progress being
		// in the file by then.
		game.Run("pause");
		JObject account = Account("facebookId", "fb-1");
		Assert.Equal((string)account["playFabId"], MyPlayerPrefs.GetString("PlayFabID"));
		// "8" is the HighestLevelWon a single win of level 1 leaves, the same value
		// WinningShowsWinScriptsNumbersAndSavesStarsAndScore reads from MyPlayerPrefs.
		Assert.Equal("8", (string)account["data"]["HighestLevelWon"]);
		Assert.Equal(500, (int)account["statistics"]["levelScore_1"]);
	}

	[Fact]
	public void LogInTakesTheProgressOfAnExistingAccount () {
		// This account has won up to HighestLevelWon 10 and holds stars for levels 1 to 3. After
		// logging in, the fresh device shows that progress in place of its own.
		Example.Session game = TestGame.Start(Friends("{ \"playFabId\": \"PF000001\", \"facebookId\": \"fb-1\", \"data\": { \"HighestLevelWon\": \"10\","
			+ " \"TutorialCompleted\": \"1\", \"levelStars\": \"1:3;2:1;3:2;\" }, \"statistics\": { \"HighestLevelWon\": 10 } },"));
		string screen = game.Run("press BackEndManager.FBLogInLogOutFromPlayScreen");
		Assert.Contains("[sagaMap] 60 levels, 4 unlocked, next available 4, stars 1:*** 2:* 3:**", screen);
		Assert.Equal("PF000001", MyPlayerPrefs.GetString("PlayFabID"));
	}

	[Fact]
	public void LogInOfflineShowsTheNoConnectionDialog () {
		Example.Session game = TestGame.OnMap(Friends(), online: false);
		Assert.Contains("[noConnectionDialog]", game.Run("press BackEndManager.FBLogInLogOutFromPlayScreen"));
		// Offline, the user id stays "default", so nothing of the login was kept.
		Assert.Equal("default", MyPlayerPrefs.GetCurrentUserId());
	}

	[Fact]
	public void LogOutClearsTheFriendsAndSignsInWithTheDevice () {
		Example.Session game = LoggedIn();
		game.Run("press UIManager.ShowMapMenuScreenButtonPress");
		string screen = game.Run("press BackEndManager.FBLogInLogOutFromMapMenuScreen");
		Assert.Contains("btn_connectToFB_light=\"Connect to Facebook\"", screen);
		Assert.DoesNotContain("friends beside", screen);
		Assert.DoesNotContain("your picture", screen);
		Assert.Empty(BackEndManager.FBFriendsNamesbyFBId);
		// After logging out, the game signs back in with the account tied to the device id
		// "device-test".
		Assert.Equal((string)Account("androidDeviceId", "device-test")["playFabId"], MyPlayerPrefs.GetString("PlayFabID"));
		Assert.Equal(0, MyPlayerPrefs.GetInt("UserIsLoggedInFB"));

		// After a restart the user is still not logged in, so the log out was saved.
		TestGame.Restart();
		Assert.Equal("default", MyPlayerPrefs.GetCurrentUserId());
	}

	[Fact]
	public void FriendsPicturesSitBesideTheLevelsTheyReachedAndMoveOnResume () {
		Example.Session game = LoggedIn();
		Assert.Contains("friends beside 3 6", game.Screen());

		string services = File.ReadAllText(StandInSettings.ServicesFile);
		// Parse and ToString give Json.NET's indented form, whatever form the game wrote. Only
		// Bob's statistics value matches, because the data value "12" is followed by a quote. The
		// data pairs HighestLevelWon 9 with map level 3 and 12 with level 6, so 14 should put Bob
		// beside 8.
		File.WriteAllText(StandInSettings.ServicesFile, JObject.Parse(services).ToString().Replace("\"HighestLevelWon\": 12", "\"HighestLevelWon\": 14"));
		game.Run("pause");
		Assert.Contains("friends beside 3 8", game.Run("resume"));
	}

	[Fact]
	public void AFriendFetchCutOffByALostConnectionHoldsBackNoLaterLogIn () {
		Example.Session game = TestGame.OnMap(Friends());
		// The method is called directly rather than through Run, so frames are stepped by hand
		// below. The loop stops on the first frame in which callbackchecksum is no longer zero, or
		// after 600 frames.
		BackEndManager.instance.FBLogInLogOutFromMapMenuScreen();
		// the connection drops once the friends' accounts have been asked for, before their data is
		for (int f = 0; f < 600 && BackEndManager.callbackchecksum == 0; f++) UnityEngine.EngineLoop.Frame(Example.Session.Step);
		// The connection is off for one second of waiting, so the friends' data requests made
		// after that point fail.
		StandInSettings.Online = false;
		game.Run("wait 1");
		StandInSettings.Online = true;
		game.Run("press BackEndManager.FBLogInLogOutFromMapMenuScreen");
		Assert.Contains("friends beside 3 6", game.Run("press BackEndManager.FBLogInLogOutFromMapMenuScreen"));
	}

	[Fact]
	public void TheStartAndWinScreensShowTheFriendsScores () {
		Example.Session game = LoggedIn();
		float start = UnityEngine.Time.time;
		string screen = game.Run("press UIManager.LoadLevelFromMap 1");
		// The start screen must appear within 8 seconds of game time even though the friends'
		// scores are fetched first.
		Assert.True(UnityEngine.Time.time - start < 8);
		Assert.Contains("nameTexts_1=\"Bob\" nameTexts_2=\"Cat\" scoreTexts_1=\"900\" scoreTexts_2=\"300\"", screen);

		game.Run("press UIManager.StartPlayingGame");
		// The score is set directly to 500, which places Ann between Bob's 900 and Cat's 300 on
		// the win screen.
		UIManager.instance.scorePanel.GetComponent<ScoreScript>().score = 500;
		screen = game.Run("cmd ForceWinLevel");
		Assert.Contains("[winScreen] rankTexts_1=\"1\" rankTexts_2=\"2\" rankTexts_3=\"3\" nameTexts_1=\"Bob\" nameTexts_2=\"Ann\" nameTexts_3=\"Cat\" scoreTexts_1=\"900\" scoreTexts_2=\"500\" scoreTexts_3=\"300\"", screen);
	}

	[Fact]
	public void NotLoggedInTheStartScreenComesAtOnceWithNoLeaderboard () {
		Example.Session game = TestGame.OnMap(Friends());
		string screen = game.Run("press UIManager.LoadLevelFromMap 1");
		Assert.Contains("[startScreen] emptyText=\"Connect to Facebook to compare scores with friends\"", screen);
		Assert.DoesNotContain("nameTexts_1", screen);
	}
}
