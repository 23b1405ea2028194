using System;
using UnityEngine;
using SimpleJSON;
using StringExtensions;

/// <summary>
/// Holds every player's progress in one JSON tree keyed by player ID, plus a top-level
/// "loggedInPlayer" entry naming whose sub-object all getters and setters read and write.
/// </summary>
public static class MyPlayerPrefs
{
	/// <summary>
	/// Replaced wholesale by LoadPlayerDataFromPlayerPrefs and ConvertDataFormats, so references to
	/// the old tree go stale after either call.
	/// </summary>
	public static JSONNode currentSavedData = new JSONClass();

	// playerID = "default" if not logged in otherwise the playerID that is logged in

	// whenever a NEW KEY is used to save data in PlayerPrefs, the invisible keysToSave array
	// must be updated as well so that all keys are saved again after a loss of internet connectivity
	public static string[] keysToSave = { "TutorialCompleted",
		                                  "UserID",
		                                  "Options",
		                                  "BundleVersion",
		                                  "levelStars_",
		                                  "levelScore_",
		                                  "PlayFabID",
		                                  "Lives",
		                                };

	public static string OPTION_MUSIC = "Music";
	public static string OPTION_SFX = "SFX";
	public static string OPTION_COLORBLIND = "ColorBlind";
	public static string OPTION_ASKED_FOR_RATING = "AskedForRating"; // Boolean yes/no

	public static void OutputCurrentDataForDebug()
	{
		Debug.Log ("MyPlayerPrefs: Your current Json object is: " + MyPlayerPrefs.currentSavedData.ToString() );
	}

	/// <summary>
	/// Order matters: the logout flag is written before "loggedInPlayer" changes, so it lands on
	/// the previous player's record, not the new one.
	/// </summary>
	public static void SetLoggedInPlayer ( string playerID )
	{
		// if the player has changed and a lastPlayer was logged in, mark lastPlayer as logged out
		string lastPlayer = (string) currentSavedData[ "loggedInPlayer" ];
		if ( !string.IsNullOrEmpty(lastPlayer) && !lastPlayer.Equals(playerID))
		{
			SetString( "UserIsLoggedInFB", "0" );
		}
		currentSavedData[ "loggedInPlayer" ] = playerID;
		if ( !playerID.Equals( "default" ))
		{
			currentSavedData[playerID][ "UserIsLoggedInFB"] = "1";
		}
		else
		{
			currentSavedData[playerID][ "UserIsLoggedInFB"] = "0";
		}
	}

	/// <summary>
	/// Only switches player when the stored one is not "default"; a player whose flag is not "1"
	/// falls back to "default".
	/// </summary>
	public static void RestoreLastPlayer()
	{
		string lastPlayer = (string) currentSavedData[ "loggedInPlayer" ];
		if (!string.IsNullOrEmpty(lastPlayer) && !lastPlayer.Equals("default"))
		{
			if (string.Equals((string) currentSavedData[lastPlayer][ "UserIsLoggedInFB" ], "1" ))
			{
				SetLoggedInPlayer(lastPlayer);
			}
			else
			{
				SetLoggedInPlayer("default");
			}
		}
	}

	/// <summary>
	/// Copies the "default" player's progress onto the logged-in account, recording each level key
	/// through SetIntToBeSaved so it is queued for sending.
	/// </summary>
	public static void CopyDeviceDataToCurrentFBUser()
	{
		string loggedInPlayer = (string) currentSavedData["loggedInPlayer"];
		string levelStarsKeyToBeSaved;
		string levelScoreKeyToBeSaved;
		string levelScoreFound;
		int levelScoreFoundAsInt;
		int levelStarsFoundAsInt;
		string levelStarsFound;
		int highestLevelWon = 0;

		Debug.Log ("CopyDeviceDataToCurrentFBUser: currentSavedData BEFORE copy: ");
		OutputCurrentDataForDebug();

		if (!string.IsNullOrEmpty( loggedInPlayer ) && !loggedInPlayer.Equals("default") )
		{
			// Nothing is copied unless "default" has won at least one level; int.Parse throws if
			// the stored value is not numeric.
			if (!string.IsNullOrEmpty(currentSavedData[ "default"][ "HighestLevelWon"]))
			{
				highestLevelWon = int.Parse(currentSavedData[ "default" ][ "HighestLevelWon"]);
				SetIntToBeSaved( "HighestLevelWon" , highestLevelWon );

				// Keys ending in "_" are prefixes expanded to one key per level from 1 to
				// HighestLevelWon, e.g. 3 gives levelScore_1..levelScore_3.
				foreach ( string myKey in keysToSave )
				{
					if ( myKey.Equals( "levelScore_" ) )
					{
						for ( int i = 1; i <= highestLevelWon; i++ )
						{
							levelScoreKeyToBeSaved = myKey + i.ToString();
							if (!string.IsNullOrEmpty( currentSavedData["default" ][ levelScoreKeyToBeSaved ]))
							{
								levelScoreFound = currentSavedData[ "default" ][ levelScoreKeyToBeSaved ];
								levelScoreFoundAsInt = int.Parse( levelScoreFound );
								SetIntToBeSaved( levelScoreKeyToBeSaved, levelScoreFoundAsInt );
							}
						}
					}
					else if ( myKey.Equals( "levelStars_" ))
					{
						for ( int i = 1; i <= highestLevelWon; i++ )
						{
							levelStarsKeyToBeSaved = myKey + i.ToString();
							if (!string.IsNullOrEmpty( currentSavedData["default"][ levelStarsKeyToBeSaved ]))
							{
								levelStarsFound = currentSavedData["default" ][ levelStarsKeyToBeSaved ];
								levelStarsFoundAsInt = int.Parse( levelStarsFound );
								SetIntToBeSaved( levelStarsKeyToBeSaved, levelStarsFoundAsInt );
							}
						}
					}
					else if ( !string.IsNullOrEmpty( currentSavedData[ "default"][ myKey ]) && !myKey.Equals( "PlayFabID" ) ) // the new account keeps its own id
					{
						SetString( myKey, (string) currentSavedData[ "default"][ myKey ]);
					}
				}
			}
			else
			{
				Debug.Log( "MyPlayerPrefs local save cancelled: default has no levels won" );
			}
		}
		else
		{
			Debug.LogError( "MyPlayerPrefs local save failed: login player is blank, null or default" );
		}


		Debug.Log ("CopyDeviceDataToCurrentFBUser: currentSavedData AFTER copy: ");
		OutputCurrentDataForDebug();

		// if we have a scene loading bar, it does not know yet that playerIsConnectingToFB
		// can be set to false because this function is called async. Without having the
		// functions ro.pictures and ro.positions, the logic loop that determines when the
		// playerIsLoading false would never run and the loading bar would still run.
		// Setting these bools to true solves this problem.
		BackEndManager.PlayerConnectingToFB = false;
		BackEndManager.areTherePicturesToShow = true;
	}

	public static string GetCurrentUserId()
	{
		string loggedInPlayer = (string) currentSavedData["loggedInPlayer"];
		if ( !string.IsNullOrEmpty( loggedInPlayer ) )
		{
			return loggedInPlayer;
		}

		Debug.LogError( "MyPlayerPrefs Key failed to find current logged in player" );
		return string.Empty;
	}

	/// <summary>
	/// An empty string counts as absent, so a key set to "" reports false.
	/// </summary>
	public static bool HasKey( string keyToTry )
	{
		string loggedInPlayer = (string) currentSavedData["loggedInPlayer"];
		if ( !string.IsNullOrEmpty( loggedInPlayer ) )
		{
			return !string.IsNullOrEmpty(currentSavedData[loggedInPlayer][ keyToTry ]);
		}
		Debug.LogError( "MyPlayerPrefs Key failed to find current logged in player, tried: " + keyToTry );
		return false;
	}

	/**
     * Retrieves the value of the key as an int.
     * Similar to PlayerPrefs.
     */
	public static int GetInt(string keyToUse)
	{
		return int.Parse( GetValueFromKey( keyToUse ) );
	}

	/**
     * Sets the key to the given int.
     * Similar to PlayerPrefs.
     */
	public static void SetInt(string keyToUse, int value)
	{
		SetValueFromKey( keyToUse, value.ToString() );
	}

	/**
     * Retrieves the value of the key as a string.
     * Similar to PlayerPrefs.
     */
	public static string GetString(string keyToUse)
	{
		return GetValueFromKey( keyToUse );
	}

    /**
     * Sets the key to the given string.
     * Similar to PlayerPrefs.
     */
    public static void SetString(string keyToUse, string value)
	{
		SetValueFromKey( keyToUse, value );
	}

	/// <summary>
	/// The collection is one string of "subKey:value;" pairs, e.g. "a:3;b:7;". Setting a subKey
	/// drops its old pair and appends the new one at the end, so each subKey appears once.
	/// </summary>
	public static void SetCollectionInt( string collectionKey, string subKey, int value )
	{
		string currentList = GetString( collectionKey );
		string newList = string.Empty;
		if ( !string.IsNullOrEmpty( currentList ))
		{
			string[] mysubArray = currentList.Split( ';' );
			foreach ( string sub in mysubArray )
			{
				if (!string.IsNullOrEmpty( sub ))
				{
					string[] myValues = sub.Split( ':' );
					if ( myValues.Length > 0 )
					{
						if ( string.Equals( myValues[0], subKey ))
						{
							continue;
						}
					}

					// need to make sure we keep the existing key:value pairs in our savedList
					newList = newList + sub + ";";
				}
			}
		}

		// at the end, we add the new subKey to the existing list
		newList = newList + subKey + ":" + value + ";";
		SetString( collectionKey, newList );
	}

	/// <summary>
	/// Returns the first matching pair's value, or 0 when the list is empty or lacks the subKey; a
	/// non-numeric value throws.
	/// </summary>
	public static int GetCollectionInt( string collectionKey, string subKey )
	{
		string currentList = GetString( collectionKey );
		string newList = string.Empty;
		if ( !string.IsNullOrEmpty( currentList ))
		{
			string[] mysubArray = currentList.Split( ';' );
			foreach ( string sub in mysubArray )
			{
				string[] myValues = sub.Split( ':' );
				if ( myValues.Length > 1 )
				{
					if ( string.Equals( myValues[0], subKey ))
					{
						Debug.Log ( myValues[1]);
						return int.Parse( myValues[1] );
					}
				}
			}
		}
		// if we have nothing in the list, we did not set the subKey so we return 0
		// second position if we DO have a string, we did not find the subKey in our saved list so we return 0
		return 0;
	}

	public static bool HasCollectionInt( string collectionKey, string subKey )
	{
		string currentList = GetString( collectionKey );
		string newList = string.Empty;
		if ( !string.IsNullOrEmpty( currentList ))
		{
			string[] mysubArray = currentList.Split( ';' );
			foreach ( string sub in mysubArray )
			{
				string[] myValues = sub.Split( ':' );
				if ( myValues.Length > 1 )
				{
					if ( string.Equals( myValues[0], subKey ))
					{
						return true;
					}
				}
			}
		}
		// if we have nothing (""), we did not set the subKey so we return false
		// second position if we DO have something, we did not find the subKey in our saved list so we return false
		return false;
	}


	/**
     * Sets the key to the given int and records the key as a save to be sent.
     */
	public static void SetIntToBeSaved( string keyToUse, int value )
	{
		int saveNum = 1;
		string saveKeyName = string.Empty;

		SetValueFromKey ( keyToUse, value.ToString() );
		if ( HasKey( "SaveNum" ))
		{
			saveNum = GetInt( "SaveNum" ) + 1; // will alter representative save number

			// save by Num
			saveKeyName = "Save_" + saveNum.ToString();

			DeleteKey( "SaveNum" );
		}
		else
		{
			// save by Num
			saveKeyName = "Save_" + saveNum.ToString();
		}
		SetInt( "SaveNum", saveNum );
		SetValueFromKey( saveKeyName, keyToUse );
	}

	/**
	 * Deletes the key to the given key.
	 * Similar to PlayerPrefs.
	 */
	public static void DeleteKey( string keyToUse )
	{
		string loggedInPlayer = (string) currentSavedData["loggedInPlayer"];
		if ( !string.IsNullOrEmpty( loggedInPlayer ) )
		{
			currentSavedData[loggedInPlayer].Remove( keyToUse );
		}
		else
		{
			Debug.LogError( "MyPlayerPrefs Delete Key failed to find current logged in player" );
		}
	}

	// Retrieves the value given a key
	public static string GetValueFromKey(string keyToUse)
	{
		string loggedInPlayer = (string) currentSavedData["loggedInPlayer"];
		if ( !string.IsNullOrEmpty( loggedInPlayer ) )
		{
			return currentSavedData[loggedInPlayer] [ keyToUse ];
		}

		Debug.LogError( "MyPlayerPrefs GetKey failed to find current logged in player" );

		return string.Empty;
	}

	// Sets a value given a key
	public static void SetValueFromKey(string keyToAdd, string value)
	{
		string loggedInPlayer = (string) currentSavedData["loggedInPlayer"];
		if ( !string.IsNullOrEmpty( loggedInPlayer ) )
		{
			currentSavedData[loggedInPlayer][keyToAdd ] = value;
		}
		else
		{
			OutputCurrentDataForDebug();
			Debug.LogError( "MyPlayerPrefs SetValueFromKey failed to find current logged in player: " + loggedInPlayer + ", tried: " + keyToAdd + " " + value );
		}
	}

	/// <summary>
	/// Without stored data the tree stays as it is and only "default" is selected.
	/// </summary>
	public static void LoadPlayerDataFromPlayerPrefs()
	{
		if(PlayerPrefs.HasKey( "SavedData" ) )
		{
			currentSavedData = JSON.Parse( PlayerPrefs.GetString( "SavedData" ) );
		}
		// new installs and total removal of PlayerPrefs will set playerID to the default player which is not logged in
		else
		{
			SetLoggedInPlayer( "default" );
		}
	}

	/**
	 * Check if the save is needed
	 * set by SavePlayerDataInPlayerPrefs();
	 * set by SetDataAsSaved();
	 */
	public static bool SaveNeeded()
	{
		if ( HasKey( "SaveNeeded" ) )
		{
			return GetValueFromKey( "SaveNeeded" ).Equals( "yes" );
		}
		return false;
	}

	/// <summary>
	/// Clears the queue by deleting Save_1..Save_SaveNum and SaveNum itself, so the next
	/// SetIntToBeSaved starts again at Save_1.
	/// </summary>
	public static void SetDataAsSaved()
	{
		string saveKeyName = string.Empty;
		int numOfSaves = 1;
		int i;

		SetString( "SaveNeeded", "no" );
		if ( MyPlayerPrefs.HasKey( "SaveNum" ) )
		{
			numOfSaves = MyPlayerPrefs.GetInt( "SaveNum");
			for ( i = 1; i <= numOfSaves; i++ )
			{
				saveKeyName = "Save_" + i.ToString();
				if ( MyPlayerPrefs.HasKey( saveKeyName ))
				{
					MyPlayerPrefs.DeleteKey( saveKeyName );
				}
			}
			MyPlayerPrefs.DeleteKey( "SaveNum" );
		}
	}

	/// <summary>
	/// The flag is set before serialising so the stored JSON carries SaveNeeded="yes".
	/// </summary>
	public static void SavePlayerDataInPlayerPrefs()
	{
		SetString( "SaveNeeded", "yes" );
		PlayerPrefs.SetString( "SavedData", currentSavedData.ToString() );
	}

	/// <summary>
	/// Rebuilds the tree from flat PlayerPrefs keys, discarding whatever was loaded; the player
	/// must be selected first or every SetString below has no target.
	/// </summary>
	public static void ConvertDataFormats()
	{
		string levelStarsKeyToBeSaved;
		string levelScoreKeyToBeSaved;
		int highestLevelWon = 0;

		currentSavedData = new JSONClass();

		if ( PlayerPrefs.HasKey( "FacebookUserID" ))
		{
			SetLoggedInPlayer( PlayerPrefs.GetString( "FacebookUserID" ));
		}
		else
		{
			SetLoggedInPlayer( "default" );
		}

		if (PlayerPrefs.HasKey( "HighestLevelWon"))
		{
			highestLevelWon = PlayerPrefs.GetInt( "HighestLevelWon" );
			SetInt( "HighestLevelWon" , highestLevelWon );
		}

				foreach ( string myKey in keysToSave )
				{
					if ( myKey.Equals( "levelScore_" ) )
					{
						for ( int i = 1; i <= highestLevelWon; i++ )
						{
							levelScoreKeyToBeSaved = myKey + i.ToString();
							if (PlayerPrefs.HasKey( levelScoreKeyToBeSaved ))
							{
								SetString( levelScoreKeyToBeSaved, PlayerPrefs.GetInt( levelScoreKeyToBeSaved ).ToString() );
							}
						}
					}
					else if ( myKey.Equals( "levelStars_" ))
					{
						for ( int i = 1; i <= highestLevelWon; i++ )
						{
							levelStarsKeyToBeSaved = myKey + i.ToString();
							if (PlayerPrefs.HasKey( levelStarsKeyToBeSaved ))
							{
								SetString( levelStarsKeyToBeSaved, PlayerPrefs.GetInt( levelStarsKeyToBeSaved ).ToString() );
							}

						}
					}
					else if ( myKey.Equals( "BundleVersion" ) || myKey.Equals( "UserID" ) || myKey.Equals( "Options" ) || myKey.Equals( "PlayFabID" ) )
					{
						if ( PlayerPrefs.HasKey( myKey ))
						{
							SetString( myKey, PlayerPrefs.GetString( myKey ) );
						}
					}
					else if ( PlayerPrefs.HasKey( myKey) )
					{
						SetString( myKey, PlayerPrefs.GetInt( myKey ).ToString());
					}
				}
	}
}
