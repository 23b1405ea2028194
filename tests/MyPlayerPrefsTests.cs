/*
 * Checks the player-prefs store directly, without a game session. Each xUnit test gets a new
 * instance, so the constructor runs before every test. Because the store is static, the
 * constructor points it at a new random temp file and empties its tree before loading.
 */
using System.IO;
using SimpleJSON;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MyPlayerPrefsTests
{
	public MyPlayerPrefsTests () {
		StandInSettings.PlayerPrefsFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		MyPlayerPrefs.currentSavedData = new JSONClass();
		MyPlayerPrefs.LoadPlayerDataFromPlayerPrefs();
	}

	[Fact]
	public void PlayersKeepTheirOwnValues () {
		MyPlayerPrefs.SetInt("HighestLevelWon", 12);
		MyPlayerPrefs.SetLoggedInPlayer("fb-friend");
		// Switching to another player hides the default player's key rather than carrying it over.
		Assert.False(MyPlayerPrefs.HasKey("HighestLevelWon"));
		MyPlayerPrefs.SetInt("HighestLevelWon", 30);
		MyPlayerPrefs.SetLoggedInPlayer("default");
		Assert.Equal(12, MyPlayerPrefs.GetInt("HighestLevelWon"));
	}

	[Fact]
	public void ACollectionValueSetTwiceKeepsOneEntry () {
		MyPlayerPrefs.SetCollectionInt("Options", "Music", 1);
		MyPlayerPrefs.SetCollectionInt("Options", "SFX", 0);
		MyPlayerPrefs.SetCollectionInt("Options", "Music", 0);
		// Setting Music again drops its old entry and appends the new one at the end, so the
		// string holds each name only once.
		Assert.Equal("SFX:0;Music:0;", MyPlayerPrefs.GetString("Options"));
		Assert.Equal(0, MyPlayerPrefs.GetCollectionInt("Options", "Music"));
		Assert.False(MyPlayerPrefs.HasCollectionInt("Options", "ColorBlind"));
	}

	[Fact]
	public void TheSaveQueueListsEachChangedKeyUntilSaved () {
		MyPlayerPrefs.SetIntToBeSaved("HighestLevelWon", 9);
		MyPlayerPrefs.SetIntToBeSaved("levelScore_2", 900);
		// Saving writes the file but leaves the queue in place: SaveNum counts the two queued
		// keys, and Save_2 names the second one.
		MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
		Assert.True(MyPlayerPrefs.SaveNeeded());
		Assert.Equal(2, MyPlayerPrefs.GetInt("SaveNum"));
		Assert.Equal("levelScore_2", MyPlayerPrefs.GetString("Save_2"));

		MyPlayerPrefs.SetDataAsSaved();
		Assert.False(MyPlayerPrefs.SaveNeeded());
		Assert.False(MyPlayerPrefs.HasKey("SaveNum"));
		Assert.False(MyPlayerPrefs.HasKey("Save_1"));
		Assert.Equal(900, MyPlayerPrefs.GetInt("levelScore_2"));
	}

	[Fact]
	public void TheSaveIsReadBackAfterARestart () {
		MyPlayerPrefs.SetLoggedInPlayer("fb-player");
		MyPlayerPrefs.SetInt("levelStars_3", 2);
		MyPlayerPrefs.SavePlayerDataInPlayerPrefs();

		// With both the engine and the in-memory tree replaced, only the prefs file can bring the
		// player and the value back.
		UnityEngine.EngineLoop.Reset();
		MyPlayerPrefs.currentSavedData = new JSONClass();
		MyPlayerPrefs.LoadPlayerDataFromPlayerPrefs();
		MyPlayerPrefs.RestoreLastPlayer();
		Assert.Equal("fb-player", MyPlayerPrefs.GetCurrentUserId());
		Assert.Equal(2, MyPlayerPrefs.GetInt("levelStars_3"));

		// Once this flag says the player is not logged in, restoring falls back to the default
		// player.
		MyPlayerPrefs.SetString("UserIsLoggedInFB", "0");
		MyPlayerPrefs.RestoreLastPlayer();
		Assert.Equal("default", MyPlayerPrefs.GetCurrentUserId());
	}

	[Fact]
	public void OldFlatPrefsAreConvertedWithTheirTextAndNumbers () {
		File.WriteAllText(StandInSettings.PlayerPrefsFile, "{ \"HighestLevelWon\": 9, \"levelScore_2\": 700, \"Lives\": 3,"
			+ " \"Options\": \"Music:0;ColorBlind:1;\", \"PlayFabID\": \"PF000042\", \"UserID\": \"user-7\" }");
		// Converting puts the flat keys under the default player, keeping numbers as ints, text as
		// text and the Options string as a collection.
		UnityEngine.EngineLoop.Reset();
		MyPlayerPrefs.ConvertDataFormats();
		Assert.Equal("default", MyPlayerPrefs.GetCurrentUserId());
		Assert.Equal(new[] { 9, 700, 3 }, new[] { MyPlayerPrefs.GetInt("HighestLevelWon"), MyPlayerPrefs.GetInt("levelScore_2"), MyPlayerPrefs.GetInt("Lives") });
		Assert.Equal(1, MyPlayerPrefs.GetCollectionInt("Options", MyPlayerPrefs.OPTION_COLORBLIND));
		Assert.Equal("PF000042", MyPlayerPrefs.GetString("PlayFabID"));
		Assert.Equal("user-7", MyPlayerPrefs.GetString("UserID"));
	}
}
