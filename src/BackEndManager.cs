/*
 * Runs the game's online back end from one Unity component: Facebook login and friends, PlayFab
 * login, cloud save, friend leaderboards and purchase validation. Start wires up the store events
 * and Facebook init. OnInitComplete then either waits for a restored Facebook session, which logs
 * into PlayFab with its token, or logs in silently by device id or a stored custom id. Shared
 * state lives in public static fields used by the many static PlayFab callbacks: id maps, friend
 * names, pictures and levels, the leaderboard, and flags other scripts poll. Two counters gather
 * parallel replies and act when they return to zero, and a coroutine retries logins.
 */
using UnityEngine;
using PlayFab;
using PlayFab.ClientModels;
using Facebook.Unity;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using Soomla.Store;
using Opencoding.CommandHandlerSystem;

/// <summary>
/// Scene component whose instance fields hold inspector-set UI references and whose static fields
/// hold session state. The static callbacks reach the scene through GameObject.Find("UIManager")
/// rather than through the instance field, so that object must exist under that name.
/// </summary>
public class BackEndManager : MonoBehaviour
{
    /// <summary>
    /// Label for the Facebook button, set to one of the three strings below: connectString when
    /// logged out, waitingString while a login request is pending, disconnectString once logged in.
    /// CheckNetworkAndSave compares it with waitingString to undo a login that never finished.
    /// </summary>
    public string buttonStatusString;
    public string connectString;
    public string disconnectString;
    public string waitingString;

    /// <summary>
    /// Dialog activated by FBLogIn when IsDeviceConnectedToInternet reports no connection.
    /// </summary>
    public GameObject noConnectionDialog;
    /// <summary>
    /// Replaced in Start by an Image component added to this object. LoadPictureCallback sets its
    /// sprite to the user's own Facebook picture, and FBLogout clears it.
    /// </summary>
    public Image currentFBUserProfilePicture;
    /// <summary>
    /// Prefab instantiated for each downloaded picture and for the player's own win-screen
    /// leaderboard row when no picture is stored.
    /// </summary>
    public Image fbFriendImagePrefab;

	/// <summary>
	/// Gates nearly all diagnostic logging; errors and a few messages log regardless of it.
	/// </summary>
	public static bool ShowDebug=false;

    /// <summary>
    /// Two-way maps between Facebook ids and PlayFab ids, filled by OnLoginResult for the player
    /// and by FetchFriendDataFromPlayFabCallBack for friends, and emptied on logout. An id absent
    /// here makes the leaderboard and level callbacks skip the entry or request a friend-list
    /// refresh.
    /// </summary>
    public static Dictionary<string, string> convertFBIdToPlayFabId = new Dictionary<string, string>();
    public static Dictionary<string, string> convertPlayFabIdToFBId = new Dictionary<string, string>();
    /// <summary>
    /// Map picture per level reached, rebuilt from scratch by BuildFBFriendProfilePictureArray. It
    /// holds one picture per level, so when friends share a level the first one found wins.
    /// </summary>
    public static Dictionary<int, Image> currentFBFriendsProfilePictures;
    /// <summary>
    /// Friend PlayFab id to highest level reached minus maxTutorialLevelNum; for example a stored
    /// HighestLevelWon of 12 with 5 tutorial levels is kept as 7.
    /// </summary>
    public static Dictionary<string, int> currentFBFriendsHighestLevelReachedByPFID;
    /// <summary>
    /// Facebook id to display name, including the player's own entry added by
    /// FBAPIFriendRequestCallback.
    /// </summary>
    public static Dictionary<string, string> FBFriendsNamesbyFBId = new Dictionary<string, string>();
    /// <summary>
    /// Facebook id to loaded picture. The player's entry points at currentFBUserProfilePicture, and
    /// friends' entries point at prefab instances.
    /// </summary>
    public static Dictionary<string, Image> FBFriendsProfilePicturesbyId;
    /// <summary>
    /// Current leaderboard rows keyed by position as a decimal string starting at "1".
    /// GetFriendLeaderBoardCallBack rebuilds it, and the win-screen refresh reorders it.
    /// </summary>
    public static Dictionary<string, LeaderBoard> LeaderBoardOfFriends = new Dictionary<string, LeaderBoard>();
    public static Dictionary<string, int> PFIDtoStatLeaderBoard = new Dictionary<string, int>();
    /// <summary>
    /// Level number used to build the statistic name "levelScore_" + value; the empty string means
    /// no level is set and the fetch is skipped.
    /// </summary>
    public static string levelToLoadLeaderBoard = "";
    /// <summary>
    /// Busy flags set true where the matching operation starts; this class sets them false only in
    /// ResetFlagsForLoadingScreen.
    /// </summary>
    public static bool LoadingLeaderBoard = false;
    public static bool SavingDataToPlayFab = false;
    public static bool UpdatingHighestLevels = false;
    public static bool UpdatingFriendList = false;

    /// <summary>
    /// ReadyForFriendUpdate is true while a ListenForFriendUpdate coroutine is waiting, which stops
    /// CheckNetworkAndSave from starting another one. FriendListNeedUpdating is the trigger that
    /// coroutine waits for.
    /// </summary>
    public static bool ReadyForFriendUpdate = false;
    public static bool FriendListNeedUpdating = false;

    /// <summary>
    /// Number of tutorial levels, copied from UIManager in Start. Stored level numbers include
    /// tutorial levels, and this count is subtracted to get the numbers used in levelScore keys and
    /// shown for friends.
    /// </summary>
    public static int maxTutorialLevelNum;

    /// <summary>
    /// Device ids filled by GetDeviceId; a call sets only the id of the running platform, and the
    /// login error handlers reset both to empty.
    /// </summary>
    public static string android_id = "";
    public static string ios_id = "";

    public UIManager uiManager;

    /// <summary>
    /// Facebook token and user id of the current session, used to log into PlayFab and to find the
    /// player's own rows and names.
    /// </summary>
    public static string CurrentFBToken;
    public static string CurrentFBUserID;
    /// <summary>
    /// callbackchecksum counts outstanding replies in the friend download, and saveCallBackCheckSum
    /// counts outstanding save requests. When either lands on zero, WaitForAllCallbacks or
    /// WaitForPlayFabDataAndStatUpdate runs its completion step.
    /// </summary>
    public static int callbackchecksum = 0;
    public static int saveCallBackCheckSum = 0;
    /// <summary>
    /// Copies of the last save payloads. The error callbacks resend them for at most three retries,
    /// and the success callbacks empty them.
    /// </summary>
    public static Dictionary<string, int> playerStatisticsToSaveBackUp;
    public static Dictionary<string, string> playerDataToSaveBackUp;

    /// <summary>
    /// FBIsInitialized is set only in OnInitComplete. isUserConnectedToPlayFab is set by every
    /// successful PlayFab login and gates most network calls.
    /// </summary>
    public static bool FBIsInitialized = false;
    public static bool isUserConnectedToPlayFab = false;
    /// <summary>
    /// Signals polled by other scripts: pictures or saved progress changed and the map should
    /// redraw.
    /// </summary>
    public static bool areTherePicturesToShow = false;
    public static bool areThereNewPosForPictures = false;
    /// <summary>
    /// Set just before a Facebook login is retried with CreateAccount true, so that OnLoginResult
    /// copies device data into the new account instead of merging it with server data.
    /// OnLoginResult then clears it.
    /// </summary>
    public static bool createdANewPlayFabAccountWithFB = false;
    /// <summary>
    /// Number of retries made by ReAttemptLogInToPlayFab, which stops after 10; nothing in this
    /// class resets it.
    /// </summary>
    public static int PlayFabConnectAttempts = 0;
    /// <summary>
    /// True while a Facebook connection is in progress. It is cleared on failure, on timeout, when
    /// the device reports no network, and when friend or save data has finished loading.
    /// </summary>
    public static bool PlayerConnectingToFB = false;
    /// <summary>
    /// Set when a save completes or is skipped, for code that waits on the save.
    /// </summary>
    public static bool SaveToPlayFabIsDone = false;
    /// <summary>
    /// One-shot flag: the next friend leaderboard reply is ignored, the existing
    /// LeaderBoardOfFriends is shown, and the flag is cleared.
    /// </summary>
    public static bool UseAlreadyLoadedLeaderboard = false;
    /// <summary>
    /// Stops FBGetProfilePic from downloading the user's picture twice; FBLogout resets it.
    /// </summary>
    public static bool AlreadyLoadedProfilePic = false;
    /// <summary>
    /// Retry counters for the two save requests; a retry is sent only while the counter is below 3,
    /// and success resets it to 0.
    /// </summary>
    public static int playerStatisticsToSaveAttempt = 0;
    public static int playerDataToSaveAttempt = 0;

    /// <summary>
    /// Holds the first BackEndManager whose Start runs; later instances leave it unchanged.
    /// </summary>
    public static BackEndManager instance = null; // Singleton

    // Events
    public delegate void SuccessfulLoginHandler(string path);
    public delegate void FailedLoginHandler(string message);
    public delegate void CallbackSuccess(string message, PlayFabAPIMethods method);
    public delegate void PlayFabErrorHandler(string message, PlayFabAPIMethods method);
    
    /// <summary>
    /// OnLoginFail is raised by OnLoginError with a readable message. OnPlayFabError is raised by
    /// OnPlayFabCallbackError and, on platforms other than Android and iOS, by GetDeviceId.
    /// OnPlayfabCallbackSuccess follows the device-id link and unlink calls. Each Invoke is guarded
    /// by a null check, so nothing is raised when nothing has subscribed.
    /// </summary>
    public static event FailedLoginHandler OnLoginFail;
    public static event PlayFabErrorHandler OnPlayFabError;
    public static event CallbackSuccess OnPlayfabCallbackSuccess;

    /// <summary>
    /// Setup runs in a fixed order. uiManager must already be assigned, because maxTutorialLevelNum
    /// is read from it. The friend maps must exist before any callback can run, and the store
    /// events are subscribed before the first purchase. InitializeBackEnd then begins Facebook
    /// setup, whose callback starts the PlayFab login, and the CheckNetworkAndSave loop starts
    /// last.
    /// </summary>
    void Start()
    {
        // Only the first instance to start claims the singleton.
        if (instance == null) // Singleton set-up
        {
            instance = this;
        }

        // set up playfab: Playstream in Prod
        PlayFabSettings.TitleId = "YOUR_TITLE_ID"; 

        // Read before any level conversion, since every stored-to-displayed level mapping
        // subtracts it.
        maxTutorialLevelNum = uiManager.lastTutorialLevel;

        currentFBFriendsHighestLevelReachedByPFID = new Dictionary<string, int>();
        // The inspector value is replaced by an Image on this object, whose sprite later receives
        // the user's profile picture.
        currentFBUserProfilePicture = gameObject.AddComponent<Image>();
        currentFBFriendsProfilePictures = new Dictionary<int, Image>();
        FBFriendsProfilePicturesbyId = new Dictionary<string, Image>();
        // Registers the methods marked with CommandHandler below as debug console commands.
        CommandHandlers.RegisterCommandHandlers(this);
        SoomlaStore.Initialize(new IAPStoreAssetsList());
        // A completed store purchase goes to PlayFab validation with the receipt JSON and
        // signature from the store's extra data. The item id travels along and decides what is
        // granted after consumption.
        StoreEvents.OnMarketPurchase += (pvi, payload, extra) => ValidateGoogleReceipt(extra["originalJson"], extra["signature"], pvi.ItemId);
        // Cancelled purchases close the loading screen. The failed-purchase screen's flag is true
        // only for the moves-and-bomb pack.
        StoreEvents.OnMarketPurchaseCancelled += (pvi) => { uiManager.HideLoadingScreenForPurchase(); uiManager.ShowFailedPurchaseScreen(Equals(pvi.ItemId, IAPStoreAssetsList.FIVE_MOVES_BOMB_PACK.ItemId)); };
        // Unexpected store errors always show the failure screen with the flag false.
        StoreEvents.OnUnexpectedStoreError += (errorCode) => { uiManager.HideLoadingScreenForPurchase(); uiManager.ShowFailedPurchaseScreen(false); };

        if (FB.IsLoggedIn)
        {
            buttonStatusString = disconnectString;
        }
        else
        {
            buttonStatusString = connectString;
        }
        // Facebook setup must precede the loop, since the loop reinitializes only while
        // FBIsInitialized is still false.
        InitializeBackEnd();
        StartCoroutine(CheckNetworkAndSave());
    }

    /// <summary>
    /// Also called from CheckNetworkAndSave while FBIsInitialized is false. When the SDK is already
    /// initialized, only ActivateApp runs and OnInitComplete is not called again, so
    /// FBIsInitialized keeps its current value.
    /// </summary>
    public void InitializeBackEnd()
    {
        if (FB.IsInitialized)
        {
            FB.ActivateApp(); 
        }
        else
        {
            // OnInitComplete runs when the SDK finishes; OnHideUnity is the required visibility
            // callback.
            FB.Init(this.OnInitComplete, this.OnHideUnity);
        }
    }

    /// <summary>
    /// Logs into PlayFab without Facebook: by device id on Android and iOS, otherwise by the custom
    /// id stored under UserID. Both first try with CreateAccount false; the shared error handler
    /// creates the account when the reply says the user was not found.
    /// </summary>
    public static void InitPlayFabSilentLogIn()
    {

        if (CheckForSupportedMobilePlatform())
        {
            
            if(ShowDebug){ Debug.Log("Hi mobile user, connecting to PlayFab...");}
            TestDeviceIdHasAccount();
        }
        else // For example if we are using Unity Editor or Web, etc
        {
            if(ShowDebug){ Debug.Log("Hi Unity Editor user, connecting to PlayFab...");}

            TestCustomIdHasAccount(); //password signIn style for device id's the one included here is from MyPlayerPrefs

        }
    }

    /////FACEBOOK.NET CALLBACK FUNCTIONS//////

    void OnInitComplete()
    {
        // Callback for FB.Init. A stored UserIsLoggedInFB of 1 means a Facebook session is
        // expected to come back, so the token wait runs. Any other value goes straight to the
        // silent PlayFab login with the connecting flag cleared.
        if(ShowDebug){ Debug.Log("FB init complete");}

        if (Facebook.Unity.FB.IsInitialized)
        {
            if(ShowDebug){ Debug.Log("FB initialized is true");}
            Facebook.Unity.FB.ActivateApp();
            FBIsInitialized = true;
        }
        else
        {
            Debug.LogError("FB.IsInitialized is false after calling FB.init");
        }
        if (MyPlayerPrefs.GetInt("UserIsLoggedInFB") == 1)
        {
            StartCoroutine(WaitForFBTokenReload());
        }
        else
        {
            if(ShowDebug){Debug.Log("FB.LoggedIn was false, initPlayFabSilent login starting");}

            PlayerConnectingToFB=false;
            InitPlayFabSilentLogIn();
        }
    }

    /// <summary>
    /// Inspector context-menu action that erases all Unity PlayerPrefs, not only MyPlayerPrefs
    /// data.
    /// </summary>
    [ContextMenu("Reset PlayerPrefs")]
    public void ResetPlayerPrefs()
    {
        PlayerPrefs.DeleteAll();
    }

    /// <summary>
    /// Starts a 1.5 second timeout in parallel, then waits, with no limit of its own, for the SDK
    /// to report a login. If the timeout fires first, the silent login starts; a Facebook login
    /// arriving later still continues down this path, so both PlayFab logins can run. Once logged
    /// in, it stores the token and user id, records the player locally, logs into PlayFab with the
    /// token and queues the picture and friend fetches.
    /// </summary>
    IEnumerator WaitForFBTokenReload()
    {
        StartCoroutine(WaitForFBTokenReloadTimeOut());
        if(ShowDebug){Debug.Log("BackEndManager: waiting for FB.IsLoggedIn to be true");}

        while(!FB.IsLoggedIn)
        {
                    yield return null;

        }

        if(ShowDebug){Debug.Log("BackEndManager: done waiting FB.IsLoggedIn is true");}

        // Both the user id and the token must be non-empty before anything is stored.
        if (!String.IsNullOrEmpty(AccessToken.CurrentAccessToken.UserId))
        {
            if (!String.IsNullOrEmpty(AccessToken.CurrentAccessToken.TokenString))
            {
                if(ShowDebug) { Debug.Log("You were already logged in Facebook"); }
                buttonStatusString= disconnectString;

                PlayerConnectingToFB = true;
                CurrentFBToken = AccessToken.CurrentAccessToken.TokenString;
                CurrentFBUserID = AccessToken.CurrentAccessToken.UserId;
                MyPlayerPrefs.SetLoggedInPlayer(AccessToken.CurrentAccessToken.UserId);
                MyPlayerPrefs.SavePlayerDataInPlayerPrefs();

                // CreateAccount is false here; OnLoginToPlayFabWithFacebookError retries with true
                // when no PlayFab account exists.
                LoginWithFacebook(CurrentFBToken,false);
                FBGetProfilePic();
                // Friend data is requested only after the PlayFab login succeeds, because
                // FBAPIFriendRequestCallback returns early without a PlayFab session.
                StartCoroutine(CheckPlayFabLogin());
            }
            else
            {
                Debug.LogError("FB log in error: the user id is empty or null after successfull silent login");

            }
        }
        else 
        {
            Debug.LogError("FB log in error: the token is empty or null after successfull silent login");
        }
    }

    /// <summary>
    /// Fallback for a restored session that does not come back in time: after 1.5 s without a
    /// Facebook login, it clears the connecting flag and starts the device or custom-id login.
    /// </summary>
    IEnumerator WaitForFBTokenReloadTimeOut()
    {
        yield return new WaitForSeconds(1.5f);

        if(!FB.IsLoggedIn)
        {
            if(ShowDebug){Debug.Log("BackEndManager: wait for FB.IsLoggedIn timeout after 1.5s");}
            PlayerConnectingToFB = false;
            InitPlayFabSilentLogIn();
        }
    }

    /// <summary>
    /// Runs for the whole session after a 10 second start delay. Each pass waits 1.5 s, acts, then
    /// waits another 1.5 s, so the checks repeat about every 3 s. Friend refreshes and PlayFab
    /// retries run only while the saga map is active.
    /// </summary>
    IEnumerator CheckNetworkAndSave()
    {
        yield return new WaitForSeconds(10f);
        while(true)
        {
            yield return new WaitForSeconds(1.5f);
            bool mapIsShown = uiManager.sagaMap.activeSelf;

            //update friends if needed
            if(FB.IsLoggedIn && isUserConnectedToPlayFab && mapIsShown &&!ReadyForFriendUpdate)
            {
                if(ShowDebug){Debug.Log("Automatic getting ready for friend update");}

                StartCoroutine(ListenForFriendUpdate());
            }

            // A button left at waitingString while the SDK is not logged in means the login never
            // completed, so the button and the connecting flag are reset.
            if(!FB.IsLoggedIn && buttonStatusString == waitingString)
            {
                if(ShowDebug){Debug.Log("Automatic reset of buttonStatusString");}
                PlayerConnectingToFB = false;
                buttonStatusString = connectString;

            }

            //check for playfab connection
            if(!isUserConnectedToPlayFab &&mapIsShown)
            {
                if(ShowDebug){Debug.Log("No connection to PlayFab: retrying ");}
                // The retry count is capped inside ReAttemptLogInToPlayFab, so this runs at most
                // ten real attempts per session.
                ReAttemptLogInToPlayFab();
            }

            if(!FBIsInitialized)
            {
                InitializeBackEnd(); // tries to reinitialize fb
            }

            yield return new WaitForSeconds(1.5f);

        }
    }

    /// <summary>
    /// Waits each frame until FriendListNeedUpdating is set by CheckForNewFriendsAndUpdateCallBack
    /// or by the highest-level leaderboard callback. It then requests the user's name and friends,
    /// with 200x200 pictures, from the Graph API and refreshes the profile picture. Both flags are
    /// cleared after the request, so the next loop pass can start a fresh listener.
    /// </summary>
    IEnumerator ListenForFriendUpdate()
    {
        ReadyForFriendUpdate = true;

        while(!FriendListNeedUpdating)
        {
            yield return null;
        }

        if(ShowDebug){Debug.Log("Checking for facebook friends playing ThreeSwipes");}

        FB.API("me?fields=name,friends.fields(name,id,picture.width(200).height(200))", HttpMethod.GET, FBAPIFriendRequestCallback);

        FBGetProfilePic();
        FriendListNeedUpdating = false;
        ReadyForFriendUpdate = false;
        ListenForFriendUpdate();
    }


    /// <summary>
    /// Waits frame by frame for any PlayFab login to succeed, then requests the same
    /// name-and-friends Graph data as the refresh listener.
    /// </summary>
    IEnumerator CheckPlayFabLogin()
    {
        if(ShowDebug){Debug.Log("Waiting for PlayFab login...");}

        while(!isUserConnectedToPlayFab)
        {
            yield return null;
        }
        if(ShowDebug){Debug.Log("PlayFab Login complete, fetching friend info");}
        FB.API("me?fields=name,friends.fields(name,id,picture.width(200).height(200))", HttpMethod.GET, FBAPIFriendRequestCallback);
    }

    /// <summary>
    /// Clears the four busy flags together. Each is set true where its operation starts, and
    /// nothing else here sets them false.
    /// </summary>
    public static void ResetFlagsForLoadingScreen()
    {
        LoadingLeaderBoard = false;
        SavingDataToPlayFab = false;
        UpdatingHighestLevels = false;
        UpdatingFriendList = false;
    }

    /// <summary>
    /// Visibility callback handed to FB.Init; takes no action.
    /// </summary>
    void OnHideUnity(bool isGameShown)
    {

    }


    ///////Main backend save trigger/////

    void OnApplicationQuit()
    {
        // Only on Android and iOS. Progress is written to local prefs first, so it is kept locally
        // whatever happens to the PlayFab request, and then it is pushed to PlayFab if a save is
        // pending.
        if(CheckForSupportedMobilePlatform())
        {
            Debug.Log("Game is going to quit, checking if save needed");
            MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
            SaveOnPauseOrBeforeQuit();
        }
    }

    /// <summary>
    /// The save check runs on both transitions, going to the background and returning, as long as a
    /// PlayFab session exists. Only on return, and only with Facebook initialized, does it log
    /// analytics and refresh friends' levels. The refresh is skipped while UpdatingHighestLevels is
    /// true, and that flag stays set until ResetFlagsForLoadingScreen runs.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if(CheckForSupportedMobilePlatform() && isUserConnectedToPlayFab)
        {
            if(ShowDebug){Debug.Log("Game is paused, checking if save needed");}
            SaveOnPauseOrBeforeQuit();

        }

        if(!pause)
        {
            if(!FB.IsInitialized){return;}
            else{
                AnalyticsManager.logEventWithParameters("Returning_From_Background",new Dictionary<string,string>{{"FB_linked_account",FB.IsLoggedIn.ToString()}});
            }
            if(ShowDebug){Debug.Log("Game is returning from pause, checking if friend info reload needed");}
            if(isUserConnectedToPlayFab && !UpdatingHighestLevels)
            {
                PlayFabGetFriendHighestLevelUpdate();
            }
        }
    }

    /// <summary>
    /// MyPlayerPrefs.SaveNeeded decides whether anything changed since the last confirmed save.
    /// </summary>
    void SaveOnPauseOrBeforeQuit()
    {
        if(MyPlayerPrefs.SaveNeeded())
        {
            if(ShowDebug){Debug.Log("Saving was needed, saving now");}
            SavePlayerDataToPlayFab();
        }
        else{if(ShowDebug){Debug.Log("Game already saved");}}
    }

    /////////FACEBOOK.NET CALLS/////////

    public void FBLogInLogOut()
    {
        // Toggles the Facebook session: logged in goes to FBLogout, otherwise to FBLogIn.
        if (FB.IsLoggedIn)
        {
            FBLogout();
        }
        else
        {
            FBLogIn();
        }
        
    }

    /// <summary>
    /// Each of the five entry points below logs which screen the button was pressed on, with
    /// tutorial completion and the highest level past the tutorial, then toggles the login. With
    /// HighestLevelWon 12 and 5 tutorial levels it reports 7; a missing key reports 0.
    /// </summary>
    public void FBLogInLogOutFromStartScreen()
    {
        bool tutorial_completed = false;
        int highestLevel = 0;
        if(MyPlayerPrefs.HasKey("HighestLevelWon")){highestLevel = (MyPlayerPrefs.GetInt("HighestLevelWon")-maxTutorialLevelNum);}
        if(MyPlayerPrefs.HasKey("TutorialCompleted")&&MyPlayerPrefs.GetInt("TutorialCompleted")==1){tutorial_completed = true;}

        AnalyticsManager.logEventWithParameters("startScreen_FB_Press",new Dictionary<string,string>{{"tutorial_completed",tutorial_completed.ToString()},{"highestLevelUnlocked",highestLevel.ToString()}});
        FBLogInLogOut();
    }

    public void FBLogInLogOutFromWinScreen()
    {
        bool tutorial_completed = false;
        int highestLevel = 0;
        if(MyPlayerPrefs.HasKey("HighestLevelWon")){highestLevel = (MyPlayerPrefs.GetInt("HighestLevelWon")-maxTutorialLevelNum);}
        if(MyPlayerPrefs.HasKey("TutorialCompleted")&&MyPlayerPrefs.GetInt("TutorialCompleted")==1){tutorial_completed = true;}

        AnalyticsManager.logEventWithParameters("winScreen_FB_Press",new Dictionary<string,string>{{"tutorial_completed",tutorial_completed.ToString()},{"highestLevelUnlocked",highestLevel.ToString()}});
        FBLogInLogOut();
    }

    public void FBLogInLogOutFromGameMenuScreen()
    {
        bool tutorial_completed = false;
        int highestLevel = 0;
        if(MyPlayerPrefs.HasKey("HighestLevelWon")){highestLevel = (MyPlayerPrefs.GetInt("HighestLevelWon")-maxTutorialLevelNum);}
        if(MyPlayerPrefs.HasKey("TutorialCompleted")&&MyPlayerPrefs.GetInt("TutorialCompleted")==1){tutorial_completed = true;}

        AnalyticsManager.logEventWithParameters("gameMenu_FB_Press",new Dictionary<string,string>{{"tutorial_completed",tutorial_completed.ToString()},{"highestLevelUnlocked",highestLevel.ToString()}});
        FBLogInLogOut();
    }

    public void FBLogInLogOutFromMapMenuScreen()
    {
        bool tutorial_completed = false;
        int highestLevel = 0;
        if(MyPlayerPrefs.HasKey("HighestLevelWon")){highestLevel = (MyPlayerPrefs.GetInt("HighestLevelWon")-maxTutorialLevelNum);}
        if(MyPlayerPrefs.HasKey("TutorialCompleted")&&MyPlayerPrefs.GetInt("TutorialCompleted")==1){tutorial_completed = true;}

        AnalyticsManager.logEventWithParameters("mapMenu_FB_Press",new Dictionary<string,string>{{"tutorial_completed",tutorial_completed.ToString()},{"highestLevelUnlocked",highestLevel.ToString()}});
        FBLogInLogOut();
    }

    public void FBLogInLogOutFromPlayScreen()
    {
        bool tutorial_completed = false;
        int highestLevel = 0;
        if(MyPlayerPrefs.HasKey("HighestLevelWon")){highestLevel = (MyPlayerPrefs.GetInt("HighestLevelWon")-maxTutorialLevelNum);}
        if(MyPlayerPrefs.HasKey("TutorialCompleted")&&MyPlayerPrefs.GetInt("TutorialCompleted")==1){tutorial_completed = true;}

        AnalyticsManager.logEventWithParameters("PlayScreen_FB_Press",new Dictionary<string,string>{{"tutorial_completed",tutorial_completed.ToString()},{"highestLevelUnlocked",highestLevel.ToString()}});
        FBLogInLogOut();
    }

    /// <summary>
    /// Mirrors FB.IsLoggedIn for callers that bind to an instance method.
    /// </summary>
    public bool isUserLoggedInToFB()
    {
        if(FB.IsLoggedIn)
        {
            return true;
        }
        else{
            return false;
        }
    }

    //////CONSOLE COMMANDS//////

    [CommandHandler(Description = "set timescale to 0")]
    private void PauseGame()
    {
        // Debug console commands follow; they change game state directly and are not reached
        // through the normal flow.
        Time.timeScale = 0f;
    }

    [CommandHandler(Description = "set timescale to 1")]
    private void UnPauseGame()
    {
        Time.timeScale = 1f;
    }

    /// <summary>
    /// Removes lives one at a time through CounterLives so its own bookkeeping runs for each; with
    /// 3 stored lives, LoseOneLife is called three times.
    /// </summary>
    [CommandHandler(Description = "set lives to 0")]
    private void SetLivesToZero()
    {
        CounterLives counterLivesScript = uiManager.counterObject.GetComponent<CounterLives>();
        if (MyPlayerPrefs.HasKey("Lives"))
        {
            int lives = MyPlayerPrefs.GetInt("Lives");
            for (int i = 1; i <= lives;i++ )
            {
                counterLivesScript.LoseOneLife();
            }
        }
    }

    /// <summary>
    /// Runs the statistics import on demand; see CheckForPFStatisticsConflict.
    /// </summary>
    [CommandHandler(Description = "Check for Statistics Conflict")]
    private void LoadFBStats()
    {
        CheckForPFStatisticsConflict();
    }

    [CommandHandler(Description = "Adds one life")]
    private void AddOneLife()
    {
        CounterLives counterLivesScript = uiManager.counterObject.GetComponent<CounterLives>();
        counterLivesScript.AddOneLifeFromConsole();
    }

    /// <summary>
    /// Goes through the same connection test as a real purchase, after closing the buy-lives
    /// dialog.
    /// </summary>
    [CommandHandler(Description = "test buy five lives")]
    public void BuyLives()
    {
        Debug.Log("Buying item: " + IAPStoreAssetsList.FIVE_LIVES_PACK.ItemId);
        uiManager.HideBuyLivesDialog();
        CheckPlayFabConnectionBeforePurchase(IAPStoreAssetsList.FIVE_LIVES_PACK.ItemId);
    }

    [CommandHandler(Description = "test buy five moves and a bomb")]
    public void BuyMoves()
    {
        // Scene index 0 counts as no level loaded, so the moves pack cannot be bought there.
        if(Application.loadedLevel!=0)
        {
            uiManager.HideBuyMovesScreenAndAttemptPurchase();
            Debug.Log("Buying item: " + IAPStoreAssetsList.FIVE_MOVES_BOMB_PACK.ItemId);
            CheckPlayFabConnectionBeforePurchase(IAPStoreAssetsList.FIVE_MOVES_BOMB_PACK.ItemId);
        }
        else
        {
            Debug.Log("Please load a level before buying 5 moves and a bomb");
        }
    }

    [CommandHandler(Description = "test buy an item")]
    private void BuyTest()
    {
        Debug.Log("Buying item: " + IAPStoreAssetsList.TEST_ANDROID.ItemId);
        CheckPlayFabConnectionBeforePurchase(IAPStoreAssetsList.TEST_ANDROID.ItemId);
    }
    
    [CommandHandler(Description = "Move a component up")]
    private void MoveUpComponent()
    {
        
    }

    [CommandHandler(Description = "Delete the PlayerPrefs")]
    private void DeletePlayerPrefs()
    {
        PlayerPrefs.DeleteAll();
    }

    [CommandHandler(Description = "Check for an internet connection")]
    private void CheckForInternet()
    {
        bool isConnected = InternetReachabilityVerifier.Instance.status == InternetReachabilityVerifier.Status.NetVerified;

        Debug.Log("Internet status: " + InternetReachabilityVerifier.Instance.status);
        if(isConnected){Debug.Log("You are connected to the internet");}
        Debug.Log("Unity status: " + Application.internetReachability);
    }

    /// <summary>
    /// Looks up the Cloud Script endpoint first and runs the named server action only when that
    /// lookup succeeds.
    /// </summary>
    [CommandHandler(Description = "Delete all PlayFab user info online")]
    private void DeletePlayFabData()
    {
         GetCloudScriptUrlRequest request = new GetCloudScriptUrlRequest { Testing = false};
         PlayFabClientAPI.GetCloudScriptUrl(request, 
         result => {
             Debug.Log("Cloud URL is set");
             PlayFabClientAPI.RunCloudScript(new RunCloudScriptRequest
            {
                ActionId = "deleteallplayers"
            }, CloudScriptRequestCallBack, CloudScriptRequestErrorCallBack);

         },
              error => {
                   Debug.Log("Failed to retrieve Cloud Script URL");
               });
    }

    private void CloudScriptRequestErrorCallBack(PlayFabError error)
    {
        Debug.Log("PlayFab run cloud script error, code: " + error.HttpCode + " , message: " + error.ErrorMessage);
    }

    /// <summary>
    /// The action log and return value come from the server action.
    /// </summary>
    private void CloudScriptRequestCallBack(RunCloudScriptResult result)
    {
        Debug.Log("The result of the cloud function is: " + result.ActionLog);
        Debug.Log("and return value: " + result.Results.ToString());
    }

    [CommandHandler(Description = "Output the JSON object of MyPlayerPrefs")]
    private void ShowPlayerData()
    {
        MyPlayerPrefs.OutputCurrentDataForDebug();
    }

    [CommandHandler(Description = "Get Facebook Token Information")]
    private void FBGetTokenInfo()
    {
		if(FB.IsLoggedIn)
		{
	        Debug.Log("FB token permissions: " + AccessToken.CurrentAccessToken.Permissions + ", expires: "+ AccessToken.CurrentAccessToken.ExpirationTime);
		}
		else{Debug.Log("Please log in FB first");}
    }

    /// <summary>
    /// Works on Unity PlayerPrefs directly rather than MyPlayerPrefs, deleting only the SavedData
    /// key.
    /// </summary>
    [CommandHandler(Description = "Erase the saved JSON object in the player prefs")]
    private void EraseJSONInPlayerPrefs()
    {
        if(PlayerPrefs.HasKey("SavedData"))
        {
            PlayerPrefs.DeleteKey("SavedData");
            Debug.Log("Saved JSON object deleted from PlayerPrefs");
        }
        else{Debug.Log("No JSON data found in PlayerPrefs");}
        
    }


    ///////PLAYFAB CALLS//////

    [CommandHandler(Description="Get friend list from PlayFab")]
    private void PFGetFriendList()
    {
        // Debug command that logs the PlayFab friend list. It checks the network and the PlayFab
        // session first, and starts a login retry instead when there is no session.
        if(!IsDeviceConnectedToInternet())
        {
            Debug.Log("No internet at PFGetFriendList, returning");
            return;
        }

        if(!isUserConnectedToPlayFab)
        {
            ReAttemptLogInToPlayFab();
            return;
        }

        PlayFabClientAPI.GetFriendsList(new GetFriendsListRequest { IncludeFacebookFriends = true}, GetFriends, FriendListError);
    }

    /// <summary>
    /// Logs each friend's name and PlayFab id; it does not change any state.
    /// </summary>
    static void GetFriends ( GetFriendsListResult result )
    {
        List<FriendInfo> myFriends = result.Friends;
        Debug.Log("Fetching your friend list");
        foreach (FriendInfo myFriend in myFriends)
        {
            Debug.Log("username: " + myFriend.Username + " " + myFriend.FriendPlayFabId);
        }
    }

    /// <summary>
    /// Asks PlayFab for the friend list, including Facebook friends. The callback sets
    /// FriendListNeedUpdating when PlayFab knows a friend this session has not mapped yet.
    /// UpdatingFriendList is set even when Facebook is logged out and nothing is sent.
    /// </summary>
    public static void CheckForNewFriendsAndUpdate()
    {
        UpdatingFriendList =true;
        if (FB.IsLoggedIn)
        {
            
            PlayFabClientAPI.GetFriendsList(new GetFriendsListRequest { IncludeFacebookFriends = true}, CheckForNewFriendsAndUpdateCallBack, FriendListError);
        }
    }

    /// <summary>
    /// A friend whose PlayFab id is missing from convertPlayFabIdToFBId means the local friend data
    /// is stale. One such friend is enough to trigger the refresh that ListenForFriendUpdate
    /// performs.
    /// </summary>
    static void CheckForNewFriendsAndUpdateCallBack ( GetFriendsListResult result )
    {
        List<FriendInfo> myFriends = result.Friends;
        bool shouldUpdateList = false;
         if(ShowDebug){Debug.Log("Check for new friend: your have " + myFriends.Count + " friends");}

        foreach (FriendInfo myFriend in myFriends)
        {
            string friendFBId;
            if (convertPlayFabIdToFBId.TryGetValue(myFriend.FriendPlayFabId,out friendFBId))
            {
                string fetchname;
                if (FBFriendsNamesbyFBId.TryGetValue(friendFBId,out fetchname))
                {
                }

            }

            else
            {
                 if(ShowDebug){Debug.Log("The PlayFab id "+ myFriend.FriendPlayFabId +" was not in our friend list");}
                shouldUpdateList=true;
            }
        }
        if(shouldUpdateList)
        {
            if(ShowDebug){Debug.Log("New friend found, updating friend list and fetching info");}
            FriendListNeedUpdating = true;
            
        }
    }

    /// <summary>
    /// Shared error path: it logs, then HandlePlayFabError starts a login retry if the session
    /// expired.
    /// </summary>
    static void FriendListError(PlayFabError error)
    {
        if(ShowDebug){Debug.Log("PlayFab get friend list error, code: " + error.HttpCode + " , message: " + error.ErrorMessage);}
        HandlePlayFabError(error.ErrorMessage);

    }

    /// <summary>
    /// Requests the top 20 friend entries of the HighestLevelWon statistic. UpdatingHighestLevels
    /// is set even when Facebook is logged out and no request goes out.
    /// </summary>
    public static void PlayFabGetFriendHighestLevelUpdate()
    {
        UpdatingHighestLevels =true;
        
        if (FB.IsLoggedIn)
        {
            if(ShowDebug){Debug.Log("PlayFab making request to check for highest level updates");}
            
            PlayFabClientAPI.GetFriendLeaderboard(new GetFriendLeaderboardRequest { StatisticName = "HighestLevelWon", MaxResultsCount = 20}, GetFriendHighestLevelWonLeaderBoardCallBack, GetFriendHighestLevelWonLeaderBoardErrorCallBack);
        }
    }

    /// <summary>
    /// Compares each entry's value with the stored level and records any change. It sets
    /// FriendListNeedUpdating for entries it cannot place. For mapped friends missing from the
    /// board, it requests their HighestLevelWon user data one by one. Map pictures are rebuilt only
    /// when a level changed. Example with 5 tutorial levels: stored 7 and statistic 14 give 9, so
    /// the entry becomes 9 and a refresh follows.
    /// </summary>
    static void GetFriendHighestLevelWonLeaderBoardCallBack(GetLeaderboardResult result)
    {
        List<PlayerLeaderboardEntry> myFriends = result.Leaderboard;
        List<string> idsInLeaderboard = new List<string>();

        string fetchid = string.Empty; 
        string fetchname = string.Empty;
        int previousLevel=0;
        bool needToRefresh = false;
        int newLevel = 0;

        foreach (PlayerLeaderboardEntry myFriend in myFriends)
        {
            idsInLeaderboard.Add(myFriend.PlayFabId);

            if (convertPlayFabIdToFBId.ContainsKey(myFriend.PlayFabId))
            {
                fetchid = convertPlayFabIdToFBId[myFriend.PlayFabId];

                if (FBFriendsNamesbyFBId.ContainsKey(fetchid))
                {
                    fetchname = FBFriendsNamesbyFBId[fetchid];

                    // TryGetValue also fills previousLevel for the comparison below.
                    if(currentFBFriendsHighestLevelReachedByPFID.TryGetValue(myFriend.PlayFabId,out previousLevel))
                    { 
                        // Statistic values include tutorial levels and stored levels do not.
                        newLevel = myFriend.StatValue-maxTutorialLevelNum;
         
                        // Any mapped friend with a stored level sets FriendListNeedUpdating, so
                        // the listener refetches friends after each of these checks.
                        FriendListNeedUpdating=true;
                        if(previousLevel!=newLevel)
                        {
                            needToRefresh = true;
                            currentFBFriendsHighestLevelReachedByPFID[myFriend.PlayFabId] =  newLevel;
                            if(ShowDebug){Debug.Log("Friend " + fetchname + " on level " + previousLevel + " is now on level " + newLevel);}
                        }
                    }
                   else if (!String.Equals(fetchid,CurrentFBUserID))
                   {
                      if(ShowDebug){Debug.Log("Your friend " + fetchname + " was not in the highest level reached list, adding them");}
                      FriendListNeedUpdating=true;
                   }
                }
            }
            else
            {
                if(ShowDebug){
                    Debug.Log("Highest level Leaderboard: "  + myFriend.StatValue + " " + myFriend.PlayFabId + " " + myFriend.Position);
                    Debug.Log("The PlayFab id "+ myFriend.PlayFabId +" was not in our friend list, adding them");
                }

                // A PlayFab id with no Facebook mapping belongs to a friend this session has not
                // loaded yet.
                FriendListNeedUpdating = true;
            }
        }

        // The board holds at most 20 rows, so mapped friends can be missing from it. Their level
        // is read from user data instead, with the PlayFab id passed as custom data so the
        // callback knows whose level arrived.
        foreach (string idInSaveList in convertPlayFabIdToFBId.Keys)
        {
            if (!idsInLeaderboard.Contains(idInSaveList))
            {
                  if(ShowDebug){Debug.Log("Saved friend " + idInSaveList + " was not in the leaderboard, checking player data");}
                     List<string> keysToFetchForNotFriend = new List<string>(); 
                     keysToFetchForNotFriend.Add("HighestLevelWon"); 
                
                    PlayFabClientAPI.GetUserData(new GetUserDataRequest(){
                        PlayFabId = idInSaveList,
                        Keys = keysToFetchForNotFriend
                    },GetPlayFabUserHighestLevelDataCallBack,GetPlayFabUserHighestLevelDataErrorCallBack,idInSaveList);
            }
    
        }

        if (needToRefresh)
        {
            if(ShowDebug){
                Debug.Log("Updating friend pic on map");
            }
            BuildFBFriendProfilePictureArray();
            areThereNewPosForPictures = true;
        }

    }

    /// <summary>
    /// Even a failed lookup sets the redraw flag, so the map still refreshes with the levels it
    /// has.
    /// </summary>
    static void GetPlayFabUserHighestLevelDataErrorCallBack(PlayFabError error)
    {
        areThereNewPosForPictures= true;
        if(ShowDebug){
            Debug.Log("PlayFab get friend highest level error, code: " + error.HttpCode + " , error: " + error.ErrorMessage);
        }
        HandlePlayFabError(error.ErrorMessage);
    }

    /// <summary>
    /// Updates the level only for ids already tracked, so it never adds a friend. The stored string
    /// is parsed with int.Parse and reduced by maxTutorialLevelNum. areThereNewPosForPictures is
    /// set whether or not anything changed.
    /// </summary>
    static void GetPlayFabUserHighestLevelDataCallBack(GetUserDataResult result, string userid)
    {
        Dictionary<string,UserDataRecord> data = result.Data;
        UserDataRecord userData;
        if (data.TryGetValue("HighestLevelWon", out userData))
        {
            int highestLevel = int.Parse(userData.Value)-maxTutorialLevelNum;

            if(currentFBFriendsHighestLevelReachedByPFID.ContainsKey(userid))
            {
                currentFBFriendsHighestLevelReachedByPFID[userid] = highestLevel;
                if(ShowDebug){
                    Debug.Log("PlayFab friend not on leaderboard result " + userid + " highest level reached: "+ highestLevel);
                }
                BuildFBFriendProfilePictureArray();
            }
        }
        areThereNewPosForPictures = true;
    }

    static void GetFriendHighestLevelWonLeaderBoardErrorCallBack(PlayFabError error)
    {
        if(ShowDebug){Debug.Log("PlayFab get highest level won leaderboard error, code: " + error.HttpCode + " , message: " + error.ErrorMessage);}
        HandlePlayFabError(error.ErrorMessage);
    }

    /// <summary>
    /// Fetches the top 20 friend entries for one statistic; the replies go to
    /// GetFriendLeaderBoardCallBack.
    /// </summary>
    static void PlayFabGetFriendLeaderBoard(string statToUse)
    {
                    GetFriendLeaderboardRequest request = new GetFriendLeaderboardRequest(); 
                    request.StatisticName = statToUse;
                     if(ShowDebug){Debug.Log("Fetching LeaderBoard for stat: " + request.StatisticName);}
                    request.MaxResultsCount = 20;

                    PlayFabClientAPI.GetFriendLeaderboard(request, GetFriendLeaderBoardCallBack, GetFriendLeaderBoardErrorCallBack);
        
    }

    /// <summary>
    /// Start-screen leaderboard for levelToLoadLeaderBoard. Without network, the board is cleared
    /// and shown empty. Without a PlayFab session, the existing board is shown while a login retry
    /// starts. Without Facebook, the existing board is shown. Otherwise it fetches the statistic
    /// levelScore_&lt;level&gt;, for example levelScore_4.
    /// </summary>
    public static void PFGetLeaderBoardForLevelToBeLoaded()
    {
        LoadingLeaderBoard=true;
        UIManager uimanager =  GameObject.Find("UIManager").GetComponent<UIManager>();
        if(!IsDeviceConnectedToInternet())
        {
            LeaderBoardOfFriends = new Dictionary<string, LeaderBoard>();
            uimanager.startScreenLeaderboardPanelScript.UpdateAndShowLeaderboard();
            if(ShowDebug){Debug.Log("No internet at PFGetLeaderBoardForLevelToBeLoaded, returning");}
            return;
        }

        if (!isUserConnectedToPlayFab)
        {
            uimanager.startScreenLeaderboardPanelScript.UpdateAndShowLeaderboard();
            ReAttemptLogInToPlayFab();
            return;
        }
        if (FB.IsLoggedIn)
        {
            if (levelToLoadLeaderBoard != "")
            {
                PlayFabGetFriendLeaderBoard("levelScore_" + levelToLoadLeaderBoard);
            }
            else{if(ShowDebug){Debug.Log("levelToLoadLeaderBoard is not set to any level");}}
        }
        else
        {
            uimanager.startScreenLeaderboardPanelScript.UpdateAndShowLeaderboard();
            if(ShowDebug){Debug.Log("Please log in Facebook first");}
        }
    }
    
    /// <summary>
    /// Console variant using the loaded scene: the scene index minus the tutorial count gives the
    /// level, so scene 8 with 5 tutorial levels asks for levelScore_3.
    /// </summary>
    [CommandHandler(Description = "Get leader board for current loaded level")]
    private void PFGetLeaderBoard()
    {
        int currentLevelNum = 0;

        UIManager uimanager =  GameObject.Find("UIManager").GetComponent<UIManager>();

        if(!IsDeviceConnectedToInternet())
        {
            Debug.Log("No internet at PFGetLeaderBoard, returning");
            LeaderBoardOfFriends = new Dictionary<string, LeaderBoard>();
            uimanager.startScreenLeaderboardPanelScript.UpdateAndShowLeaderboard();
            return;
        }

        if(!isUserConnectedToPlayFab)
        {
            ReAttemptLogInToPlayFab();
            return;
        }
        if (FB.IsLoggedIn)
        {
            if(Application.loadedLevel!=0)
            {
                currentLevelNum=(Application.loadedLevel-maxTutorialLevelNum);
                PlayFabGetFriendLeaderBoard("levelScore_"+currentLevelNum.ToString());
                
            }
            else
            {
                Debug.Log("Please load a level first");
            }
            
        }
        else
        {
            Debug.Log("Please log in Facebook first");
        }
    }

    /// <summary>
    /// Rebuilds LeaderBoardOfFriends in the order of the reply. An entry is kept only when its
    /// PlayFab id maps to a Facebook id with a known name and its score is non-zero. Kept rows are
    /// numbered 1, 2, 3 without gaps, so a skipped entry leaves no hole. Rows get the stored
    /// picture when one exists.
    /// </summary>
    static void GetFriendLeaderBoardCallBack ( GetLeaderboardResult result )
    {
        List<PlayerLeaderboardEntry> myFriends = result.Leaderboard;
        string currentFriendFBId = string.Empty;
        string currentFriendName = string.Empty;
        int currentPosition=0;
        LeaderBoard tempLeaderBoardRow;
        UIManager uimanager =  GameObject.Find("UIManager").GetComponent<UIManager>();
        
        // When UseAlreadyLoadedLeaderboard is set, this reply is dropped and the flag cleared, so
        // only the next reply is skipped.
        if(UseAlreadyLoadedLeaderboard)
        {
            if(ShowDebug){Debug.Log("BackendManager: New load of learboard is not needed");}
            uimanager.startScreenLeaderboardPanelScript.UpdateAndShowLeaderboard();
            UseAlreadyLoadedLeaderboard = false;
            return;
        }

        // A new dictionary replaces the old board, so rows from a previously shown level never mix
        // in.
        LeaderBoardOfFriends = new Dictionary<string, LeaderBoard>();

        if(ShowDebug){
            Debug.Log("Leaderboard length: " + myFriends.Count);
        }

        foreach (PlayerLeaderboardEntry myFriend in myFriends)
        {
              if (convertPlayFabIdToFBId.ContainsKey(myFriend.PlayFabId))
              {
                  currentFriendFBId = convertPlayFabIdToFBId[myFriend.PlayFabId];

                  if (FBFriendsNamesbyFBId.ContainsKey(currentFriendFBId))
                  {
                    currentFriendName = FBFriendsNamesbyFBId[currentFriendFBId];

                    // Zero scores are left out of the board.
                    if (myFriend.StatValue!=0)
                    {
                        tempLeaderBoardRow = ScriptableObject.CreateInstance<LeaderBoard> ();

                        tempLeaderBoardRow.playerName = currentFriendName;
                        tempLeaderBoardRow.playerScore = myFriend.StatValue.ToString();
                        tempLeaderBoardRow.playerFBID = currentFriendFBId;

                        if(FBFriendsProfilePicturesbyId.ContainsKey(currentFriendFBId))
                        {
                            Debug.Log("BackendManager.cs GetFriendLeaderBoardCallBack Adding profile picture to leaderboard for id: " + currentFriendFBId);
                            tempLeaderBoardRow.playerImage = FBFriendsProfilePicturesbyId[currentFriendFBId];
                            Debug.Log("Finished adding profile picture to leaderboard");
                        }
                        // The position counts kept rows only and ignores PlayFab's Position value.
                        currentPosition++;
                        LeaderBoardOfFriends.Add(currentPosition.ToString(),tempLeaderBoardRow);
                    }
                    else{if(ShowDebug){Debug.Log("Not included in leaderboard: " + currentFriendName + " " + myFriend.StatValue + " " + myFriend.PlayFabId + " " + myFriend.Position);}}
                  }
              }
              else
              {
                 if(ShowDebug){Debug.Log("Skipped because not in Convert dictionary: " + myFriend.StatValue + " " + myFriend.PlayFabId + " " + myFriend.Position);}
              }
        }

        uimanager.startScreenLeaderboardPanelScript.UpdateAndShowLeaderboard();
    }

    /// <summary>
    /// Drops the row whose playerFBID matches and shifts the later rows down one. Example: 1 A, 2
    /// self, 3 B becomes 1 A, 2 B. Rows are read in dictionary enumeration order and renumbered
    /// from their keys, so the shift relies on entries enumerating in position order, as they do
    /// when inserted 1, 2, 3 in sequence. An empty board is left as is.
    /// </summary>
    private static void RemoveCurrentPlayerFromLeaderBoard(string playerFBId)
    {
        Dictionary<string, LeaderBoard> newPositions = new Dictionary<string, LeaderBoard> ();
        LeaderBoard tempLeaderBoardPos = ScriptableObject.CreateInstance<LeaderBoard> ();
        int currentNum=0;
        bool alreadyFoundSelf = false;

        if(LeaderBoardOfFriends.Count == 0)
        {
            return;
        }
        
        //track through the dictionary
        foreach (string key in LeaderBoardOfFriends.Keys)
        {
            tempLeaderBoardPos = LeaderBoardOfFriends[key];
            currentNum = int.Parse(key);
           if (String.Equals(playerFBId, tempLeaderBoardPos.playerFBID))
           {
                alreadyFoundSelf = true;
           }
            //check if we're at self, switch bool, don't add
            //if after, add with decremented num
            //if before or we're at first pos, add with num
           else if(alreadyFoundSelf)
           {
                currentNum--;
                newPositions.Add(currentNum.ToString(), tempLeaderBoardPos);
           }

            else
            {
                newPositions.Add(currentNum.ToString(), tempLeaderBoardPos);
            }
        }
        LeaderBoardOfFriends = newPositions;

    }


    /// <summary>
    /// Inserts the player's row before the first row whose score is less than or equal to
    /// finalScore, and shifts every later row up one; on a tie the player goes above. Example: 1 A
    /// 500, 2 B 300 with 400 gives 1 A, 2 self, 3 B. With 100 nothing qualifies and self is
    /// appended as 3. On an empty board self becomes 1. Scores go through int.Parse, so every
    /// playerScore must be numeric.
    /// </summary>
    private static void AddCurrentPlayerToLeaderBoard(LeaderBoard currentPlayerEntry, int finalScore)
    {
        Dictionary<string, LeaderBoard> newPositions = new Dictionary<string, LeaderBoard> ();
        LeaderBoard tempLeaderBoardPos = ScriptableObject.CreateInstance<LeaderBoard> ();
        int currentNum=0;
        int nextNum = 0;
        bool alreadyAdded = false;
        int tempScore;

        //track through the dictionary
        foreach (string key in LeaderBoardOfFriends.Keys)
        {
            tempLeaderBoardPos = LeaderBoardOfFriends[key];
            currentNum = int.Parse(key);
            tempScore = int.Parse(tempLeaderBoardPos.playerScore);
           
            //check if the final score is higher and not added
            // add the score and then add one where you were high score, 
            // stil just one position higher
            if (finalScore >= tempScore && alreadyAdded == false)
            {
                newPositions.Add(currentNum.ToString(),currentPlayerEntry);
                nextNum = currentNum + 1;
                newPositions.Add(nextNum.ToString(), tempLeaderBoardPos);
                alreadyAdded = true;
            }

            //this is if we're at a position after our score 
            //increment to make sure we fit in
            else if(alreadyAdded)
            {
                currentNum++;
                newPositions.Add(currentNum.ToString(), tempLeaderBoardPos);
            }

            // this is the fallback to just add if we're before current position
            else
            {
                newPositions.Add(currentNum.ToString(), tempLeaderBoardPos);
            }
        }
        if(!alreadyAdded)
        {
            currentNum++;
            newPositions.Add(currentNum.ToString(),currentPlayerEntry);
        }

        LeaderBoardOfFriends = newPositions;

    }

    //this is to refresh leaderboard for win screen
    // need to rebuild leaderboard now with current player and current score added
    public static void RefreshLeaderBoardForWinScreen(string levelLoadedKey, int currentPlayerScore, bool refreshNeeded)
    {
        // Rebuilds the win-screen board after a new best score. The player's old row is removed,
        // and a row with the new score is inserted in score order. The row reuses the stored name
        // and picture when known, otherwise "Me" and a new prefab instance. Without Facebook, or
        // when refreshNeeded is false, the current board is shown unchanged.
        LeaderBoard tempLeaderBoardPos = ScriptableObject.CreateInstance<LeaderBoard> ();
        UIManager uimanager =  GameObject.Find("UIManager").GetComponent<UIManager>();
        BackEndManager backendmanager = uimanager.GetComponent<BackEndManager>();

        string playerName = string.Empty;
        

        if(!FB.IsLoggedIn)
        {
            if(ShowDebug){Debug.Log("Not connected to facebook for leaderboard, showing default");}
            uimanager.winScreenLeaderboardPanelScript.UpdateAndShowLeaderboard();
            return;
        }

        if(!refreshNeeded)
        {
            if(ShowDebug){Debug.Log("No leaderboard to refresh: no better score recorded");}
            uimanager.winScreenLeaderboardPanelScript.UpdateAndShowLeaderboard();
            return;
        }

        if(ShowDebug){
            foreach (string key in LeaderBoardOfFriends.Keys)
            {
                tempLeaderBoardPos = LeaderBoardOfFriends[key];

              Debug.Log("OLD leaderboard, pos: " + key + " , name: " + tempLeaderBoardPos.playerName + " , score: " + tempLeaderBoardPos.playerScore);

            }
        }

        // Removing first keeps the player from appearing twice when an older score was already on
        // the board.
        RemoveCurrentPlayerFromLeaderBoard(CurrentFBUserID);

        //need to reset this in case we've skipped our current entry
        tempLeaderBoardPos = ScriptableObject.CreateInstance<LeaderBoard> ();

        // The name map holds the player's own entry once FBAPIFriendRequestCallback has run.
        if(FBFriendsNamesbyFBId.ContainsKey(CurrentFBUserID))
        {
            playerName = FBFriendsNamesbyFBId[CurrentFBUserID];
        }
        else
        {
            playerName = "Me";
        }

        tempLeaderBoardPos.playerName = playerName;
        tempLeaderBoardPos.playerScore = currentPlayerScore.ToString();
        tempLeaderBoardPos.playerFBID = CurrentFBUserID;

        if(FBFriendsProfilePicturesbyId.ContainsKey(CurrentFBUserID))
        {
            tempLeaderBoardPos.playerImage = FBFriendsProfilePicturesbyId[CurrentFBUserID];
        }
        else
        {
            tempLeaderBoardPos.playerImage = Instantiate(backendmanager.fbFriendImagePrefab, new Vector3(1000,1000,0), Quaternion.identity) as Image;
        }
        
        // The insert uses the same score that is written to the row, so its position and displayed
        // value agree.
        AddCurrentPlayerToLeaderBoard(tempLeaderBoardPos, currentPlayerScore);

        if(ShowDebug){
            foreach (string key in LeaderBoardOfFriends.Keys)
            {
                tempLeaderBoardPos = LeaderBoardOfFriends[key];

              Debug.Log("NEW leaderboard, pos: " + key + " , name: " + tempLeaderBoardPos.playerName + " , score: " + tempLeaderBoardPos.playerScore);

            }
        }

        uimanager.winScreenLeaderboardPanelScript.UpdateAndShowLeaderboard();

    }

    /// <summary>
    /// Failed leaderboard fetches leave the previous board in place; only an expired session is
    /// acted on.
    /// </summary>
    static void GetFriendLeaderBoardErrorCallBack(PlayFabError error)
    {
        if(ShowDebug){Debug.Log("PlayFab get leaderboard error, code: " + error.HttpCode + " , message: " + error.ErrorMessage);}
        HandlePlayFabError(error.ErrorMessage);
    }

    ///////FACEBOOK.NET/////

    [CommandHandler(Description = "Get Facebook Id")]
    private void FBGetCurrentUserID()
    {
        // Debug command: asks the Graph API for /me and stores the returned id in CurrentFBUserID.
        if (FB.IsLoggedIn)
        {
            FB.API("/me", HttpMethod.GET, delegate (IGraphResult response) {
                
		        CurrentFBUserID = response.ResultDictionary["id"].ToString();
                });

        }
        else
        {
            Debug.Log("Please log in FB first");
        }
    }



    /// <summary>
    /// Requests read permissions for profile, email and friends. Errors and cancellations restore
    /// the connect button. On success, mobile platforms take the user id from the access token,
    /// while other platforms need an extra /me request because GetDeviceId returns false there.
    /// Both paths end in LoginCallback. When offline, the no-connection dialog opens instead.
    /// </summary>
    [CommandHandler(Description = "Log in Facebook")]
    private void FBLogIn()
    {
        if (FB.IsLoggedIn)
        {
            Debug.Log("You are logged in");
        }
        else if(IsDeviceConnectedToInternet()){
            PlayerConnectingToFB = true;
            buttonStatusString = waitingString;
            FB.LogInWithReadPermissions(new List<string>() { "public_profile", "email", "user_friends" }, result =>
            {
                if (result.Error != null)
                {
                    Debug.Log("Facebook Error: " + result.Error);
                    PlayerConnectingToFB=false;
                    buttonStatusString = connectString;
                }
                else if (!FB.IsLoggedIn || result.Cancelled)
                {
                    Debug.Log("Facebook Abort: Login cancelled by Player");
                    PlayerConnectingToFB=false;
                    buttonStatusString = connectString;
                }
				else {
                    // GetDeviceId works here as a platform test; as a side effect it also fills
                    // the device id fields.
                    if(GetDeviceId())
                    {
                        LoginCallback(result,AccessToken.CurrentAccessToken.UserId);
                        
                    }
                    else
                    {
                        LoginFBAndGetUserId(result);

                    }
                }
            });
        }
        else
        {
            if(ShowDebug){Debug.Log("Your device is not connected: QX");}
            noConnectionDialog.SetActive(true);
        }
    }

    /// <summary>
    /// Non-mobile path: the user id comes from the /me reply. A reply without an id key ends the
    /// login with only a debug log, leaving the button at waitingString until the loop resets it.
    /// </summary>
    void LoginFBAndGetUserId (ILoginResult result)
    {
        if (FB.IsLoggedIn)
        {
            FB.API("/me", HttpMethod.GET, delegate (IGraphResult response) {
                if (response.Error != null)
                {
                    Debug.Log("Facebook fetch user id for Unity Editor failed: FB response error");
                }
                else
                {
                    if (response.ResultDictionary.ContainsKey("id"))
                    {
		                CurrentFBUserID = response.ResultDictionary["id"].ToString();
                        if(ShowDebug){Debug.Log("Unity Editor - Your FB id is: " + CurrentFBUserID);}
                        LoginCallback(result,CurrentFBUserID);

                    }
                    else{if(ShowDebug){Debug.Log("Facebook fetch user id for Unity Editor failed: FB response dict lacks id key");}}
                }
            });
        }
        else
        {
            Debug.LogError("Not logged in to FB in FB login callback");
        }
    }

    /// <summary>
    /// Logs the login for analytics, then hands over to the coroutine that waits for the access
    /// token.
    /// </summary>
    void LoginCallback (ILoginResult result, string userId)
    {
        AnalyticsManager.logEventWithParameters("FB_login",new Dictionary<string,string>{{"fb_id",userId}});
        
        if(ShowDebug){ Debug.Log("Facebook Login success, id: " + userId);}
        StartCoroutine (WaitForFBToken (userId));
    }

    /// <summary>
    /// Parallel guard for WaitForFBToken: if after 1.5 s there is still no session or no token, it
    /// falls back to the device or custom-id PlayFab login.
    /// </summary>
    IEnumerator WaitForFBTokenTimeout ()
    {
        yield return new WaitForSeconds(1.5f);

        if(!FB.IsLoggedIn || AccessToken.CurrentAccessToken == null)
        {
            if(ShowDebug){Debug.Log("BackEndManager: wait for FB.IsLoggedIn timeout after 1.5s");}
            PlayerConnectingToFB = false;
            InitPlayFabSilentLogIn();
        }
    }

    /// <summary>
    /// Waits each frame until the SDK exposes an access token, then stores it and the user id,
    /// records the player as logged in locally and logs into PlayFab with the token. The button
    /// switches to disconnect before PlayFab answers. The friend fetch waits in CheckPlayFabLogin
    /// for the PlayFab session.
    /// </summary>
    IEnumerator WaitForFBToken (string userId)
    {
        StartCoroutine (WaitForFBTokenTimeout ()); // timeout method just in case
        if(ShowDebug){Debug.Log("Waiting for FB token");}
        while (AccessToken.CurrentAccessToken == null)
        {
            yield return null;
        }
        if(ShowDebug){Debug.Log("Done waiting for FB token");}
        
        if (AccessToken.CurrentAccessToken==null)
        {
            Debug.LogError("Current FB token is null ");
        }
        else{CurrentFBToken = AccessToken.CurrentAccessToken.TokenString;} // this is used for connecting to playfab
        CurrentFBUserID = userId;

        MyPlayerPrefs.SetLoggedInPlayer(userId);
        MyPlayerPrefs.SavePlayerDataInPlayerPrefs();

        LoginWithFacebook(AccessToken.CurrentAccessToken.TokenString,false);

        if(ShowDebug){MyPlayerPrefs.OutputCurrentDataForDebug();}

        buttonStatusString = disconnectString;
        FBGetProfilePic();

        StartCoroutine(CheckPlayFabLogin());
    }

    /// <summary>
    /// Signs out of Facebook and drops every friend map, picture and leaderboard row, so the next
    /// account starts empty. The local logged-in flag is cleared, progress is saved, and the silent
    /// device or custom-id login is started. areTherePicturesToShow tells the map to redraw without
    /// friends.
    /// </summary>
    [CommandHandler(Description = "Log out of Facebook")]
    private void FBLogout()
    {
        if (FB.IsLoggedIn)
        {
            
            AnalyticsManager.logEventWithParameters("FB_logout",new Dictionary<string,string>{{"fb_id",AccessToken.CurrentAccessToken.UserId}});
            
            FB.LogOut();
            buttonStatusString = connectString;

            convertFBIdToPlayFabId = new Dictionary<string, string>();
            convertPlayFabIdToFBId = new Dictionary<string, string>();
            currentFBFriendsHighestLevelReachedByPFID = new Dictionary<string, int>();
            currentFBUserProfilePicture.sprite = null;
            FBFriendsNamesbyFBId = new Dictionary<string, string>();
            LeaderBoardOfFriends = new Dictionary<string, LeaderBoard>();
            
            // Destroys the Image components held in the level-to-picture map before the maps are
            // replaced.
            foreach(Image fbProfilePic in currentFBFriendsProfilePictures.Values)
            {
                Destroy(fbProfilePic);
            }

            currentFBFriendsProfilePictures = new Dictionary<int, Image>();
            FBFriendsProfilePicturesbyId = new Dictionary<string, Image>();

            // With this stored as 0, OnInitComplete on the next launch skips waiting for a
            // Facebook session.
            MyPlayerPrefs.SetInt("UserIsLoggedInFB", 0);
            MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
            // The save is issued before InitPlayFabSilentLogIn, while the Facebook-linked session
            // is still the current one.
            SavePlayerDataToPlayFab();
            InitPlayFabSilentLogIn();

            AlreadyLoadedProfilePic=false;
            areTherePicturesToShow=true;
            PlayerConnectingToFB=false;
            if(ShowDebug){Debug.Log("You have signed out of FB");}
        }
        else{if(ShowDebug){Debug.Log("You are not logged in FB");}}
    }



    /// <summary>
    /// Requests the user's 200x200 picture once per login; AlreadyLoadedProfilePic short-circuits
    /// repeat calls until logout resets it.
    /// </summary>
    [CommandHandler(Description = "Get FB Profile Picture")]
    private void FBGetProfilePic()
    {
        if (FB.IsLoggedIn)
        {
            if(AlreadyLoadedProfilePic)
            {
                if(ShowDebug){Debug.Log("Profile picture has already been loaded");}
                return;
            }
            if(ShowDebug){Debug.Log("Facebook Fetching Player's Profile Pic");}
             FB.API("me?fields=picture.width(200).height(200)", HttpMethod.GET, delegate (IGraphResult result){
                 // Replies without a result dictionary are dropped silently.
                 if (result.ResultDictionary != null)
                 {
                     GetFBProfilePictureCallBack(result);
                 }
            });
        }
        else
        {
            Debug.Log("You are not logged in FB");
        }
    }

   /// <summary>
   /// Pulls the URL out of the nested reply and downloads it as the profile picture for
   /// CurrentFBUserID.
   /// </summary>
   void GetFBProfilePictureCallBack(IGraphResult result)
   {
        if (result.Error == null) {
            // get picture returns a json object with previously unfriendly data structure
            // so this func attempts to make it fit with all of the dictionaries and whatnot
            string picURLstring = DeserializePictureURLObject(result);
            if(ShowDebug){Debug.Log("FB fetching profile pic for fb id: " + CurrentFBUserID + " url: " + picURLstring);}
            StartCoroutine(LoadPictureEnumerator(picURLstring,"profile", CurrentFBUserID));
        } else {
            Debug.LogError("Facebook Error: profile picture API call failed " + result.Error);
        }
   }

    /// <summary>
    /// Follows picture, then data, then url in the Graph reply and returns the URL string, or null
    /// when a key is missing.
    /// </summary>
    public string DeserializePictureURLObject(IGraphResult pictureObj)
    {
        IDictionary<string, object> picDictionary = pictureObj.ResultDictionary;
        object pictureObject = null;
        object dataObject = null;
        object urlObject = null;

        if (picDictionary.TryGetValue("picture", out pictureObject))
        {
            Dictionary<string, object> picDict = pictureObject as Dictionary<string, object>;


            if (picDict.TryGetValue("data", out dataObject))
            {
                Dictionary<string, object> picDictData = dataObject as Dictionary<string, object>;

                if (picDictData.TryGetValue("url", out urlObject))
                {
                    return (string)urlObject;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Receives a downloaded texture. Every call first instantiates a prefab Image. "profile" puts
    /// the sprite on currentFBUserProfilePicture and updates the saga map. "friend" puts it on the
    /// new Image, stores that under the Facebook id and counts one reply toward callbackchecksum.
    /// Sprites cover the whole texture with the pivot at the bottom-left.
    /// </summary>
    public void LoadPictureCallback(Texture2D texture, string pictureType, string userFBId)
    {
        Image fbIndicatorPlayer =  Instantiate(fbFriendImagePrefab, new Vector3(1000,1000,0), Quaternion.identity) as Image;

        UIManager uimanager =  GameObject.Find("UIManager").GetComponent<UIManager>();
        
        if(pictureType == "profile")
        {
            if(ShowDebug){Debug.Log("Loading FB pic as new indicator picture");}
               currentFBUserProfilePicture.sprite = Sprite.Create(texture, new Rect(0,0,texture.width,texture.height),new Vector2(0,0));
               // Only the first picture per id is stored; the ContainsKey guard keeps
               // Dictionary.Add from throwing on a repeat.
               if(!FBFriendsProfilePicturesbyId.ContainsKey(userFBId))
               {
                   FBFriendsProfilePicturesbyId.Add(userFBId, currentFBUserProfilePicture);
               }
               AlreadyLoadedProfilePic = true;
               uimanager.sagaMap.GetComponent<SagaMapScript>().UpdateMapIndicatorProfilePicture();
        }
        else if(pictureType == "friend")
        {
            fbIndicatorPlayer.sprite = Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(0,0));
            if(!FBFriendsProfilePicturesbyId.ContainsKey(userFBId))
            {
                FBFriendsProfilePicturesbyId.Add(userFBId, fbIndicatorPlayer);
            }
            // The picture unit is counted even when the id was already stored, so the friend
            // download can still reach zero.
            WaitForAllCallbacks(-1,"load FB pic");
        }
        // The new instance is destroyed unless it was stored, which covers profile calls and
        // friends whose picture was already stored.
        if(!FBFriendsProfilePicturesbyId.ContainsValue(fbIndicatorPlayer))
        {
            Destroy(fbIndicatorPlayer.gameObject);
        }
    }

    /// <summary>
    /// Downloads the URL with Unity's WWW and passes the texture on with the type and id unchanged.
    /// </summary>
    public IEnumerator LoadPictureEnumerator(string url, string pictureType, string userid)
    {   
        WWW www = new WWW (url);
        yield return www;
        LoadPictureCallback(www.texture,pictureType, userid);
    }

    ///////C# Internet Checking//////

    public static bool IsDeviceConnectedToInternet()
    {
        // The result depends only on Unity's reachability. Any state other than NotReachable
        // returns true at the early return, and when NotReachable the final expression evaluates
        // to false. It also clears PlayerConnectingToFB whenever the device reports no network.
        bool isConnected = (InternetReachabilityVerifier.Instance.status == InternetReachabilityVerifier.Status.NetVerified);
        bool isNotConnected = (Application.internetReachability == NetworkReachability.NotReachable);

        if(isNotConnected)
        {
            PlayerConnectingToFB = false;
        }

        if(!isNotConnected)
        {
            return true;
        }
        return (isConnected && !isNotConnected);
    }

    /// <summary>
    /// Alternative check that fetches a page and requires a marker string in its first 80
    /// characters; an empty reply or a missing marker returns false. It blocks the calling thread
    /// for as long as the request takes.
    /// </summary>
    public static bool IsDeviceConnectedToInternetGGCheck()
    {
        Debug.Log("Checking internet connection...");
        string testContent = GetHtmlFromUrl("http://google.com");

        if (testContent == string.Empty)
        {
            return false;
        }

        if (!testContent.Contains("schema.org/WebPage"))
        {
            return false;
        }

        return true;
    }


    /// <summary>
    /// Synchronous GET with 2 second connect and read timeouts. A status from 200 to 298 yields the
    /// characters from a single Read into an 80-char buffer. Unused slots stay '\0' and are
    /// appended too, so a successful result is 80 characters long. Any other status returns an
    /// empty string, and any exception is caught and also returns empty.
    /// </summary>
    public static string GetHtmlFromUrl(string resource)
    {
        string html = string.Empty;
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(resource);
        req.Timeout = 2000; //2 seconds
        req.ReadWriteTimeout = 2000; //2 seconds

        try
        {
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                bool is200ok = (int)resp.StatusCode < 299 && (int)resp.StatusCode >= 200;
                if (is200ok)
                {
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    {
                        char[] cs = new char[80];
                        sr.Read(cs, 0, cs.Length);
                        foreach (char ch in cs)
                        {
                            html += ch;
                        }
                    }
                }
            }
        }
        catch
        {
            return string.Empty;
        }

        return html;
    }

    /// <summary>
    /// Single retry path for lost PlayFab sessions. When offline it does nothing. Otherwise it
    /// allows up to 10 attempts in total, using the stored Facebook token when the SDK is logged
    /// in, else the silent device or custom-id login. Later calls only log an error.
    /// </summary>
    private static void ReAttemptLogInToPlayFab()
    {
        if(!IsDeviceConnectedToInternet())
        {
            if(ShowDebug){Debug.Log("No internet at ReAttemptLogInToPlayFab, returning");}
            return;
        }
        // The counter is checked before it is incremented, so attempts 1 through 10 run and the
        // eleventh call logs instead.
        if(PlayFabConnectAttempts<10)
        {
            if(IsDeviceConnectedToInternet())
            {
                if(ShowDebug){Debug.Log("Attempting to login PlayFab after failed attempt");}
                PlayFabConnectAttempts++;
                if (FB.IsLoggedIn)
                {
                    LoginWithFacebook(CurrentFBToken,false);
                }
                else
                {
                    PlayerConnectingToFB=false;
                    InitPlayFabSilentLogIn();
                }
            }
        }
        else
        {
            Debug.LogError("Playfab login attempt failed 10 times");
        }
    }
    /////FACEBOOK FRIEND CALLS/////

    void FBAPIFriendRequestCallback (IGraphResult result)
    {
        // Handles the name-and-friends Graph reply and needs both network and a PlayFab session,
        // otherwise it returns, retrying login when PlayFab is missing. Each friend adds two units
        // to callbackchecksum, one for the picture and one for PlayFab data. Each branch below
        // either starts that work or subtracts the units it will not use, so the total returns to
        // zero once every friend is settled.
        if(!IsDeviceConnectedToInternet())
        {
            if(ShowDebug){Debug.Log("No internet at FBAPIFriendRequestCallback, returning");}
            return;
        }
        if(!isUserConnectedToPlayFab)
        {
            ReAttemptLogInToPlayFab();
            return;
        }
        if (result.Error != null)
        {
            Debug.LogError("Facebook Fetch Info Error: "+result.Error);
            PlayerConnectingToFB = false;
            buttonStatusString = connectString;
        }
        else if (!FB.IsLoggedIn)
        {
            Debug.Log("Facebook Abort: Login cancelled by Player");
            PlayerConnectingToFB=false;
            buttonStatusString = connectString;
        }
        else
        {
            // Both dictionaries start with the player's own name and id; friend is overwritten for
            // each friend in the loop.
            Dictionary<string, string> profile = DeserializeJSONProfile(result);
            Dictionary<string, string> friend = DeserializeJSONProfile(result);
            List<object> friends = DeserializeJSONFriends(result);
            string userName = profile["name"];
            string fetchedFBPlayerID;
            string fetchedNameOfFriend;
            string fetchedPictureURL;
            string userFBId = profile["id"];

            // Only the first reply in a session stores the player's name and logs the friend
            // count.
            if (!FBFriendsNamesbyFBId.ContainsKey(userFBId))
            {
                FBFriendsNamesbyFBId.Add(userFBId,userName);
                AnalyticsManager.logEventWithParameters("FB_friends",new Dictionary<string,string>{{"fb_id",userFBId},{"friends",friends.Count.ToString()}});
            }

            if(ShowDebug){Debug.Log("FB user " + userName + ", you have " + friends.Count + " friends playing this game");}
            FBGetProfilePic();

            // get ID's, save to static method, if friend is on PlayFab, update on UI

            if(friends.Count>0)
            {   
                // Example: 3 friends add 6. A known friend with a stored level subtracts 2 at
                // once. A known friend without one subtracts 1 now and 1 when its PlayFab data
                // arrives. A new friend subtracts 1 when its picture loads and 1 from the PlayFab
                // chain.
                WaitForAllCallbacks(2*friends.Count, "first call");
                string friendPlayFabId;

                for (int i = 0; i < friends.Count; i++)
                {   
                    friend = GetFriendAtPositionFromFriendList(friends,i);
                    fetchedPictureURL = friend["image_url"];
                    fetchedNameOfFriend = friend["name"];
                    fetchedFBPlayerID = friend["id"];

                    // A mapped friend already has its picture and ids, so at most its PlayFab
                    // level can be missing.
                    if(convertFBIdToPlayFabId.TryGetValue(fetchedFBPlayerID,out friendPlayFabId))
                    {
                        if(currentFBFriendsHighestLevelReachedByPFID.ContainsKey(friendPlayFabId))
                        {
                           WaitForAllCallbacks(-2, "already have highest level won info"); // subtracting 1 for pic, 1 for data
                        }
                        else
                        {
                            if(ShowDebug){Debug.Log("Checking highest score info for " + fetchedNameOfFriend);}
                            FetchFriendDataFromPlayFab(fetchedFBPlayerID); //subtracts 1 at end
                            WaitForAllCallbacks(-1, "done updating info"); //subtrac 1 for download call, leaves one for fetch pf data
                        }
                    }

                    else
                    {
                        // A friend with a stored name but no PlayFab mapping has been seen before,
                        // so neither download is repeated.
                        if(!FBFriendsNamesbyFBId.ContainsKey(fetchedFBPlayerID))
                        {   
                            if(ShowDebug){
                                Debug.Log("Adding the name " + fetchedNameOfFriend + " to your friends data");
                            }
                            
                            FBFriendsNamesbyFBId.Add(fetchedFBPlayerID,fetchedNameOfFriend);
                            FetchFriendDataFromPlayFab(fetchedFBPlayerID);
                            StartCoroutine(LoadPictureEnumerator(fetchedPictureURL, "friend", fetchedFBPlayerID));
                        }
                        else
                        {
                            if(ShowDebug){Debug.Log("Your friend " + fetchedNameOfFriend + " was alreading in your FB list");}
                            WaitForAllCallbacks(-2, "already have friend info"); // subtracting 1 for download and one for PF
                        }
                    }
                }
            }
        }
    }

    // this method waits for all callbacks before doing things
    // -1 for picture, -1 for playfab fetch

    public static void WaitForAllCallbacks(int addorsubtract, string source)
    {
        // Adds the change to callbackchecksum. When the total lands exactly on zero, it rebuilds
        // the level-to-picture map, signals the map to redraw and ends the connecting state. A
        // total that passes zero without landing on it, for example from 1 to -1, does not fire.
        callbackchecksum += addorsubtract;
        if (callbackchecksum == 0)
        {
            
            BuildFBFriendProfilePictureArray(); // initialize/reset the picture array that the map uses
            areThereNewPosForPictures = true;
            PlayerConnectingToFB = false;
        }
    }

    /// <summary>
    /// For each stored picture, follows the Facebook id to a PlayFab id and then to a stored level,
    /// and keys the picture by that level. A picture without a mapping or a level is left out, and
    /// when two friends share a level only the first one enumerated is kept.
    /// </summary>
    public static void BuildFBFriendProfilePictureArray()
    {
        currentFBFriendsProfilePictures = new Dictionary<int, Image>();

        string pfid;
        int highestLevel;

        foreach (string fetchedFBPlayerId in FBFriendsProfilePicturesbyId.Keys)
        {

            
            if(convertFBIdToPlayFabId.TryGetValue(fetchedFBPlayerId,out pfid))
            {
                
                if(currentFBFriendsHighestLevelReachedByPFID.TryGetValue(pfid, out highestLevel))
                {
                    
                    // The first picture for a level wins; a second Add would throw.
                    if (!currentFBFriendsProfilePictures.ContainsKey(highestLevel))                 
                    {
                          currentFBFriendsProfilePictures.Add(highestLevel,FBFriendsProfilePicturesbyId[fetchedFBPlayerId]);
                    }
                               
                }
                
            }
           
        }
    }

    /// <summary>
    /// Copies name and id from the Graph reply when present; a missing key is simply absent from
    /// the result.
    /// </summary>
    Dictionary<string, string> DeserializeJSONProfile (IGraphResult response)
    {

        IDictionary<string, object> profile = response.ResultDictionary;
        object name, id;
        Dictionary<string, string> tempdict = new Dictionary<string, string>();

        if(profile.TryGetValue("name", out name))
        {
            tempdict["name"] = (string)name;
        }
        if (profile.TryGetValue("id", out id))
        {
           tempdict["id"] = (string)id;
        }

        return tempdict;
    }


    /// <summary>
    /// Returns the data arrays under invitable_friends and friends joined into one list, or an
    /// empty list when neither is present.
    /// </summary>
    public List<object> DeserializeJSONFriends(IGraphResult response)
    {
        IDictionary<string, object> profile = response.ResultDictionary;
        object friendsPage;

        List<object> listOfFriends = new List<object>();

        //get friend list for invitable and current
        // this is FB friends who *do not* play our game
        if (profile.TryGetValue("invitable_friends", out friendsPage))
        {
            // Assigned, not appended, so entries from invitable_friends come first and friends
            // follow.
            listOfFriends = (List<object>)((Dictionary<string, object>)friendsPage)["data"];
        }
        
        // this is FB friends who *do* play our game
        if(profile.TryGetValue("friends", out friendsPage))
        {
            listOfFriends.AddRange((List<object>)((Dictionary<string, object>)friendsPage)["data"]);
        }

        return listOfFriends;
  
    }

    /// <summary>
    /// Flattens one friend entry to id, name and image_url. The casts expect id, name and
    /// picture.data.url to exist, so a missing key throws.
    /// </summary>
    public Dictionary<string,string> GetFriendAtPositionFromFriendList (List<object> friends, int position)
    {
        Dictionary<string, object> theFriend = (Dictionary<string, object>)friends[position];
        Dictionary<string,string> returnfriend = new Dictionary<string, string>();

        returnfriend["id"] = (string)theFriend["id"];
        returnfriend["name"] = (string)theFriend["name"];
        //JSON data from FB has no deserializable structure to sub resonse data for images from Graph pic requests
        Dictionary<string, object> pictureDictionary = (Dictionary<string, object>)theFriend["picture"];
        Dictionary<string, object> pictureDataDictionary = (Dictionary<string, object>)pictureDictionary["data"];
        returnfriend["image_url"] = (string)pictureDataDictionary["url"];
        return returnfriend;
    }


    /// <summary>
    /// Starts the per-friend PlayFab chain: resolve the Facebook id to a PlayFab id, then AddFriend
    /// and a HighestLevelWon lookup. The Facebook id travels as custom data so the callback knows
    /// which friend answered.
    /// </summary>
    public static void FetchFriendDataFromPlayFab(string friendFBID)
    {
        List<string> friendIdToCheck = new List<string>();
        friendIdToCheck.Add(friendFBID);
        
        PlayFabClientAPI.GetPlayFabIDsFromFacebookIDs(new GetPlayFabIDsFromFacebookIDsRequest(){
                    FacebookIDs = friendIdToCheck
                },FetchFriendDataFromPlayFabCallBack,FetchFriendDataFromPlayFabErrorCallBack,friendFBID);

    }

    /// <summary>
    /// Reads the first result entry, since the request carried one id. An empty PlayFab id means
    /// the friend has no PlayFab account linked to Facebook, and the PlayFab unit is settled right
    /// away. Otherwise the ids are recorded both ways, the friend is added on PlayFab, and the
    /// user-data callback settles the unit.
    /// </summary>
    static void FetchFriendDataFromPlayFabCallBack(GetPlayFabIDsFromFacebookIDsResult result, string friendFBID)
    {
        string friendPFID = result.Data[0].PlayFabId;

        if (!string.IsNullOrEmpty(friendPFID))
        {
            // Guarded adds keep a repeated reply from throwing.
            if (!convertFBIdToPlayFabId.ContainsKey(friendFBID))
            {
                convertFBIdToPlayFabId.Add(friendFBID, friendPFID); //FB ID, PFID
            }

            if (!convertPlayFabIdToFBId.ContainsKey(friendPFID))
            {
                convertPlayFabIdToFBId.Add(friendPFID, friendFBID); //PFID, FB id
            }

            //add to friend list in play fab linked with this id
            PlayFabClientAPI.AddFriend(new AddFriendRequest(){
                    FriendPlayFabId = friendPFID
                }, AddFBFriendToPlayFabCallBack, AddFBFriendToPlayFabErrorCallBack);
         

            List<string> keysToFetch = new List<string>(); 
                 keysToFetch.Add("HighestLevelWon"); 
                
                PlayFabClientAPI.GetUserData(new GetUserDataRequest(){
                    PlayFabId = friendPFID,
                    Keys = keysToFetch
                },GetPlayFabUserDataCallBack,GetPlayFabUserDataErrorCallBack,friendPFID);
                
        }
        else
        {
        WaitForAllCallbacks(-1,"Friend Needs New Version");
            if(ShowDebug){ Debug.Log("Friend lacks PlayFab account linked with Facebook account");}
            
        }
    }

    /// <summary>
    /// Only logs whether PlayFab created the friendship; the friend download does not wait on it.
    /// </summary>
    static void AddFBFriendToPlayFabCallBack(AddFriendResult result)
    {
        if(result.Created)
        {
            if(ShowDebug){
                Debug.Log("FB friend added to PlayFab");

            }
        }
        else
        {
            if(ShowDebug){
                Debug.Log("FB friend add to PlayFab: return was false");
            }
        }
    }

    static void AddFBFriendToPlayFabErrorCallBack(PlayFabError error)
    {
        if(ShowDebug){
            Debug.Log("PlayFab add friend result, code: " + error.HttpCode + " , message: " + error.ErrorMessage);

        }
        HandlePlayFabError(error.ErrorMessage);

    }

    /// <summary>
    /// Stores the friend's level as the stored value minus maxTutorialLevelNum, inserting or
    /// overwriting, and settles one unit. A missing HighestLevelWon key also settles the unit, so
    /// friends who have no progress do not stall the download.
    /// </summary>
    static void GetPlayFabUserDataCallBack(GetUserDataResult result, string friendPFID)
    {
        Dictionary<string,UserDataRecord> data = result.Data;
        UserDataRecord userData;
        if (data.TryGetValue("HighestLevelWon", out userData))
        {
            int friendHighestLevel = int.Parse(userData.Value) - maxTutorialLevelNum;
            if (currentFBFriendsHighestLevelReachedByPFID.ContainsKey(friendPFID))
            {
                currentFBFriendsHighestLevelReachedByPFID[friendPFID] = friendHighestLevel;
            }
            else
            {
                currentFBFriendsHighestLevelReachedByPFID.Add(friendPFID, friendHighestLevel);
            }

            //now we're done checking for PF data.
            WaitForAllCallbacks(-1, "PlayFab Get Friend");
        }
        else
        {
            WaitForAllCallbacks(-1, "No PlayFab data");
            if(ShowDebug){Debug.Log("PlayFab get friend highest level: HighestLevelWon not found in dict");}
        }
    }

    /// <summary>
    /// Failures settle the unit too, so the friend download can still finish.
    /// </summary>
    static void GetPlayFabUserDataErrorCallBack(PlayFabError error)
    {
        if(ShowDebug){Debug.Log("PlayFab get friend highest level error, code: " + error.HttpCode + " , error: " + error.ErrorMessage);}
        WaitForAllCallbacks(-1, "PlayFab Get Friend failed");
        HandlePlayFabError(error.ErrorMessage);
    }

    /// <summary>
    /// Settles only the PlayFab unit; the picture download started alongside it settles its own.
    /// </summary>
    static void FetchFriendDataFromPlayFabErrorCallBack(PlayFabError error)
    {
        if(ShowDebug){Debug.Log("PlayFab get id from a FB id error, code: " + error.HttpCode + " , error: " + error.ErrorMessage);}
        WaitForAllCallbacks(-1, "PlayFab Get Friend Id failed");
        HandlePlayFabError(error.ErrorMessage);
    }

    /// This is part of the current save logic:
    /// 1. Check for conflicts with server: check local highest level, get remaining scores
    /// 2. Store highest level = max level between local and server, still have device stars and scores
    /// 3. Check for conflicting data: between local and server: note, if they're identical, update
    /// 4. persist all data back to server: check for save needed
    /// 5. update local data with resuls and save as is
    public static void CheckForPFStatisticsConflict()
    {
        // Reads all statistics. If HighestLevelWon is present and a score exists for the level
        // right after it, every levelScore statistic is copied into local data, those levels get 3
        // stars, and HighestLevelWon rises to the highest scored level, capped at 60 past the
        // tutorial. Example with 5 tutorial levels: statistic 15 gives 10, so levelScore_11 must
        // exist; scores up to levelScore_13 make it 18.
        if(!IsDeviceConnectedToInternet())
        {
            if(ShowDebug){Debug.Log("No internet at CheckForPFStatisticsConflict, returning");}
            return;
        }

        if(!isUserConnectedToPlayFab)
        {
            ReAttemptLogInToPlayFab();
            return;
        }

        GetUserStatisticsRequest request = new GetUserStatisticsRequest(); 
        
        PlayFabClientAPI.GetUserStatistics(request,
            (GetUserStatisticsResult result) => { 
                if(result.UserStatistics.ContainsKey("HighestLevelWon"))
                {
                    int numToStore = result.UserStatistics["HighestLevelWon"];
                    // The server statistic includes tutorial levels, so the count is subtracted to
                    // match the levelScore numbering.
                    numToStore -= maxTutorialLevelNum;

                    Debug.Log("PlayFab highest level stat found: "+ numToStore + " , current: " + (MyPlayerPrefs.GetInt("HighestLevelWon")-maxTutorialLevelNum).ToString());

                    numToStore ++;

                    // should add back to make sure we're always
                    // one level higher if key is not in dict
                    string scorekeyToLookFor = "levelScore_"+numToStore.ToString();

                    int keyNum;
                    string[] splitKey;

                    // Without a score for the level after HighestLevelWon, nothing changes
                    // locally.
                    if(result.UserStatistics.ContainsKey(scorekeyToLookFor))
                    {
                    
                        foreach(string key in result.UserStatistics.Keys)
                        {
                            if(!String.Equals(key,"HighestLevelWon"))
                            {

                                splitKey = key.Split('_');

                                if(splitKey.Length>1)
                                {

                                    // Any statistic with an underscore must have a number after
                                    // it, or int.Parse throws.
                                    keyNum = int.Parse(splitKey[1]);
                                    if(keyNum > numToStore)
                                    {
                                        numToStore = keyNum;
                                    }

                                    // Every level with a server score gets 3 stars queued locally.
                                    MyPlayerPrefs.SetIntToBeSaved("levelStars_"+keyNum, 3);

                                    MyPlayerPrefs.SetIntToBeSaved(key,result.UserStatistics[key]);
                                }
                            }
                        }

                        //don't allow more than 60
                        numToStore = Mathf.Min(numToStore, 60);
                        // The tutorial count is added back to store the raw level number.
                        numToStore += maxTutorialLevelNum;
                        
                        Debug.Log("set HighestLevelWon: " + numToStore);
                        MyPlayerPrefs.SetInt("HighestLevelWon",numToStore);

                        MyPlayerPrefs.SavePlayerDataInPlayerPrefs();

                        areTherePicturesToShow = true;
                    }
                }
            }, (PlayFabError error) => { 
                if(ShowDebug){Debug.Log("PlayFab get statistics error, code: " + error.HttpCode + " , error: " + error.ErrorMessage);}
                HandlePlayFabError(error.ErrorMessage);
            });
    }

    /// <summary>
    /// Starts the merge between local and server progress by reading all of the player's user data.
    /// It needs network and a PlayFab session, otherwise it returns or retries login.
    /// </summary>
    public static void CheckForConflictsAndSaveData()
    {
        if(!IsDeviceConnectedToInternet())
        {
            if(ShowDebug){Debug.Log("No internet at CheckForConflictsAndSaveData, returning");}
            return;
        }

        if(!isUserConnectedToPlayFab)
        {
            ReAttemptLogInToPlayFab();
            return;
        }

        GetUserDataRequest request = new GetUserDataRequest();
        PlayFabClientAPI.GetUserData(request, CheckForDataConflictCallBack, CheckForDataConflictErrorCallBack);
    }

    static void CheckForDataConflictErrorCallBack(PlayFabError error)
    {
        if(ShowDebug){Debug.Log("PlayFab get highest level error, code: " + error.HttpCode + " , error: " + error.ErrorMessage);}
        HandlePlayFabError(error.ErrorMessage);
    }

    /// <summary>
    /// Merges server and local progress key by key. With both HighestLevelWon values present, the
    /// higher wins: a higher local value is queued for upload, a higher server value is written
    /// locally. Stars and scores for levels 1 to that level minus the tutorial count are compared
    /// the same way, and values held only locally are queued. Example: local 12, server 10, 5
    /// tutorial levels queues 12 and compares levels 1 to 7.
    /// </summary>
    static void CheckForDataConflictCallBack(GetUserDataResult result, string userid)
    {
        Dictionary<string,UserDataRecord> currentUserPlayFabData = result.Data;
        Dictionary<string, string> serverData = new Dictionary<string, string>();
        string serverValue;
        int serverHighestLevelWon = 0; // need to set to 0: this works for new or previous players
        int selfHighestLevelWon =0; // need to set to 0, player could lack this: new player or new version
        int maxLevelToLoad =0;
        int serverStarNum = 0;
        int currentStarNum = 0;
        int serverScoreNum =0;
        int currentScoreNum = 0;
        string levelStarToGet = string.Empty;
        string levelScoreToGet = string.Empty;

        // Flattened first, so per-level values can be looked up as levelStars_N and levelScore_N.
        serverData = ConvertPlayFabDataResult(currentUserPlayFabData);

        if (serverData.TryGetValue("HighestLevelWon", out serverValue))
        {
            serverHighestLevelWon = int.Parse(serverValue);
  
           //success case for existing player: server has the num, check to see if we have one as well        
            if(MyPlayerPrefs.HasKey("HighestLevelWon"))
            {
                selfHighestLevelWon = MyPlayerPrefs.GetInt("HighestLevelWon");

                if(ShowDebug){
                    Debug.Log("Data Save: comparing local max: " + selfHighestLevelWon + " to server max: " + serverHighestLevelWon);
                }

                if(selfHighestLevelWon>serverHighestLevelWon)
                {
                    MyPlayerPrefs.SetIntToBeSaved("HighestLevelWon", selfHighestLevelWon);
                    if(ShowDebug){Debug.Log("Higher level won in Prefs: " + selfHighestLevelWon + " marking it to be saved");}
                }
                else if(selfHighestLevelWon<serverHighestLevelWon)
                {
                    MyPlayerPrefs.SetInt("HighestLevelWon", serverHighestLevelWon);
                    if(ShowDebug){Debug.Log("Higher level won on PlayFab: " + serverHighestLevelWon );}

                }
                //either way we want this:
                maxLevelToLoad = Mathf.Max(selfHighestLevelWon,serverHighestLevelWon) - maxTutorialLevelNum;
                
                // Level numbers here start at 1 after the tutorial.
                for(int i =1; i<=maxLevelToLoad;i++)
                {
                    levelStarToGet = "levelStars_"+i.ToString();
                    levelScoreToGet = "levelScore_"+i.ToString();
                    
                    // if we have data (the star number) on server, check equality, etc
                   if(serverData.TryGetValue(levelStarToGet,out serverValue))
                   {
                        serverStarNum = int.Parse(serverValue);
                        if(MyPlayerPrefs.HasKey(levelStarToGet))
                        {
                            currentStarNum = MyPlayerPrefs.GetInt(levelStarToGet);
                            if(serverStarNum > currentStarNum)
                            {
                                if(ShowDebug){
                                Debug.Log("Higher star value for " + levelStarToGet + " on PlayFab: " + serverStarNum + " then in myprefs: " + currentStarNum);

                                }
                                // Server wins: written locally with SetInt, which does not queue
                                // it for upload.
                                MyPlayerPrefs.SetInt(levelStarToGet, serverStarNum);

                            }
                            else if(serverStarNum < currentStarNum)
                            {
                                if(ShowDebug){
                                Debug.Log("setint Higher star value for " + levelStarToGet + " in MyPrefs: " + currentStarNum + " then on playFab: " + serverStarNum);

                                }
                                // Local wins: SetIntToBeSaved queues it for the next upload.
                                MyPlayerPrefs.SetIntToBeSaved(levelStarToGet, currentStarNum);
                            }
                        }
                        else
                        {   
                            if(ShowDebug){
                            Debug.Log("Adding to myprefs key: " + levelStarToGet + " value: " + serverStarNum);
                            }                                      
                            MyPlayerPrefs.SetInt(levelStarToGet,serverStarNum);
                            
                        }
                   }
                  else
                  {
                        // The server has no stars for this level, so any local value is queued for
                        // upload.
                        if(MyPlayerPrefs.HasKey(levelStarToGet))
                        {
                            currentStarNum = MyPlayerPrefs.GetInt(levelStarToGet);
                            if(ShowDebug){
                            Debug.Log("setint Adding to myprefs key: " + levelStarToGet + " value: " + currentStarNum);
                            }
                            MyPlayerPrefs.SetIntToBeSaved(levelStarToGet,currentStarNum);

                        }

                  }
                  //score keys:
                  if(serverData.TryGetValue(levelScoreToGet, out serverValue))
                  {
                        serverScoreNum = int.Parse(serverValue);
                        if(MyPlayerPrefs.HasKey(levelScoreToGet))
                        {
                            currentScoreNum = MyPlayerPrefs.GetInt(levelScoreToGet);
                            if(serverScoreNum > currentScoreNum)
                            {
                                if(ShowDebug){
                                Debug.Log("Higher score value for " + levelScoreToGet + " on PlayFab: " + serverScoreNum + " then in myprefs: " + currentScoreNum);
                                }
                                MyPlayerPrefs.SetInt(levelScoreToGet, serverScoreNum);

                            }
                            else if(serverScoreNum < currentScoreNum)
                            {
                                if(ShowDebug){
                                Debug.Log("setint saved Higher score value for " + levelScoreToGet + " in MyPrefs: " + currentScoreNum + " then on playFab: " + serverScoreNum);
                                }
                                MyPlayerPrefs.SetIntToBeSaved(levelScoreToGet, currentScoreNum);
                            }
                        }
                        else
                        {
                          if(ShowDebug){
                          Debug.Log("Adding to myprefs key: " + levelScoreToGet + " value: " + serverScoreNum);
                          }
                          MyPlayerPrefs.SetInt(levelScoreToGet,serverScoreNum);
                        }
                   }
                   else
                   {
                        if(MyPlayerPrefs.HasKey(levelScoreToGet))
                        {
                            currentScoreNum = MyPlayerPrefs.GetInt(levelScoreToGet);
                            if(ShowDebug){
                            Debug.Log("setint Adding to myprefs key: " + levelScoreToGet + " value: " + currentScoreNum);
                            }
                            MyPlayerPrefs.SetIntToBeSaved(levelScoreToGet,currentScoreNum);

                        }
                   }

                }

                // Merge finished: the connecting flag is cleared and the map asked to redraw
                // before saving.
                PlayerConnectingToFB=false;
                areTherePicturesToShow = true;
                MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
                
                // An upload follows only when some local value won and was queued.
                if(MyPlayerPrefs.SaveNeeded())
                {
                    SavePlayerDataToPlayFab();
                }

            }
            else // new player:
            {
                //Going to set all data from server and start flow over again
                if(ShowDebug){
                    Debug.Log("Player does not yet have a local highest level, getting data from server");
                }
                // No local progress, so the server copy is loaded wholesale instead of merged.
                LoadPlayerDataFromPlayFab();
                
            }

        }
        else // server has no data on current player
        {
            if(ShowDebug){Debug.Log("PlayFab get current player highest level: HighestLevelWon not found in dict");}
            // No server progress: local HighestLevelWon is seeded with the tutorial count only
            // when it is missing.
            if(!MyPlayerPrefs.HasKey("HighestLevelWon"))
            {
                MyPlayerPrefs.SetInt("HighestLevelWon",maxTutorialLevelNum);
                areTherePicturesToShow=true;

            }
        }
    }

    /// <summary>
    /// Turns PlayFab user data into flat pairs. The packed strings levelScores and levelStars, for
    /// example "1:500;2:300;", expand to levelScore_1 = 500 and levelScore_2 = 300. The empty piece
    /// after the last semicolon has no colon and is skipped. Other keys are copied unless their
    /// name contains Star or Score, so separately stored per-level keys never override the packed
    /// values.
    /// </summary>
    public static Dictionary<string, string> ConvertPlayFabDataResult (Dictionary<string,UserDataRecord> currentUserPlayFabData)
    {
        string value;
        Dictionary<string, string> convertedData = new Dictionary<string, string>();
        if(ShowDebug){
            Debug.Log("Starting to convert data from playfab, length of data: " + currentUserPlayFabData.Count);
        }
        

        foreach(string key in currentUserPlayFabData.Keys)
        {
            
            bool tester;
            value = currentUserPlayFabData[key].Value;
            if (string.Equals(key, "levelScores"))
            {
                //stored as "level:score;level:score;..."
                string[] levelScores = value.Split(';');
                
                for(int q = 0; q< levelScores.Length; q++)
                {
                    string[] levelAndScore = levelScores[q].Split(':');
                    
                    if(!convertedData.ContainsKey(levelAndScore[0]) && levelAndScore.Length==2)
                    {
                        
                        convertedData.Add("levelScore_"+levelAndScore[0],levelAndScore[1]);
                    }
                }
            }

            else if(string.Equals(key, "levelStars"))
            {
            //stored as "level:stars;level:stars;..."

                string[] levelStars = value.Split(';');

                for(int q =0; q<levelStars.Length; q++)
                {
                    string[] levelAndStars = levelStars[q].Split(':');

                    if(!convertedData.ContainsKey(levelAndStars[0]) && levelAndStars.Length==2)
                    {
                        convertedData.Add("levelStars_"+levelAndStars[0],levelAndStars[1]);
                    }
                }
            }
            else
            {
                // Regex.IsMatch with a plain word acts as a case-sensitive substring test.
                tester = Regex.IsMatch(key,"Star") || Regex.IsMatch(key,"Score");
                if(!tester && !convertedData.ContainsKey(key))
                {

                    convertedData.Add(key, value);
                }
            }
        }

        return convertedData;
    }

    /// <summary>
    /// Builds one user-data request and one statistics request and sends both at once.
    /// saveCallBackCheckSum rises by 2, and each request's reply, or its absence, subtracts 1, so
    /// SaveToPlayFabIsDone turns true once both have answered. Changed keys come from slots Save_1
    /// to Save_N, where N is SaveNum and each slot names a changed key. Score and HighestLevelWon
    /// keys also become statistics.
    /// </summary>
    public static void SavePlayerDataToPlayFab()
    {
        SavingDataToPlayFab =true;
        // TutorialCompleted and Lives are read as ints, SaveNum drives the queued keys, and the
        // remaining keys are read as strings.
        string[] keysToSave = new string[]{"TutorialCompleted","Options","UserID","BundleVersion","FacebookUserID","SaveNum","PlayFabID","Lives"};
        int highestLevelWon = 0;
        int saveNum = 0;
        string slotKey, queuedKey;
        int numFetched;
        Dictionary<string, string> playerDataToSave = new Dictionary<string, string>();
        Dictionary<string,int> playerStatisticsToSave = new Dictionary<string, int>();
        Dictionary<string,string> queuedValues = new Dictionary<string, string>();
        playerStatisticsToSaveBackUp = new Dictionary<string,int>();
        playerDataToSaveBackUp = new Dictionary<string,string>();

        if(!IsDeviceConnectedToInternet())
        {
            if(ShowDebug){Debug.Log("No internet at SavePlayerDataToPlayFab, returning");}
			// SaveToPlayFabIsDone is set even though nothing was sent, so code waiting on it is
			// not left blocked.
			SaveToPlayFabIsDone= true;
            return;
        }

        if(!isUserConnectedToPlayFab)
        {
            ReAttemptLogInToPlayFab();
			SaveToPlayFabIsDone= true;
            return;
        }

        WaitForPlayFabDataAndStatUpdate(2,"Initial call");

        // HighestLevelWon goes into both data and statistics. It is added first, so a queued
        // HighestLevelWon key is not added twice.
        if(MyPlayerPrefs.HasKey("HighestLevelWon"))
        {
            highestLevelWon = MyPlayerPrefs.GetInt("HighestLevelWon");
            playerDataToSave.Add("HighestLevelWon",highestLevelWon.ToString());
            playerStatisticsToSave.Add("HighestLevelWon", highestLevelWon);
            
        }

        

        // loop through the keysToSave array to save info that we need to, there's a lot so we skip some
        for(int i = 0; i<keysToSave.Length;i++)
        {
            if(string.Equals(keysToSave[i],"SaveNum"))
            {
                // if we have the number of keys, loop to save the key and value for each, including facebook id
                if(MyPlayerPrefs.HasKey("SaveNum"))
                {
                    saveNum = MyPlayerPrefs.GetInt("SaveNum");
                    
                    // Example: SaveNum 2 with Save_1 = levelScore_3 and Save_2 = levelStars_3
                    // queues both, and only levelScore_3 becomes a statistic.
                    for(int j = 1; j<=saveNum;j++)
                    {
                        slotKey = "Save_"+j.ToString();
                        if(MyPlayerPrefs.HasKey(slotKey))
                        {
                            queuedKey = MyPlayerPrefs.GetString(slotKey);
                            if(MyPlayerPrefs.HasKey(queuedKey))
                            {
                                numFetched = MyPlayerPrefs.GetInt(queuedKey);
                                // A key named in two slots is sent once.
                                if(!queuedValues.ContainsKey(queuedKey))
                                {
                                    queuedValues.Add(queuedKey, numFetched.ToString());
                                }

                                if(Regex.IsMatch(queuedKey,"Score")|| Regex.IsMatch(queuedKey,"LevelWon"))
                                {
                                    if(!playerStatisticsToSave.ContainsKey(queuedKey))
                                    {
                                        playerStatisticsToSave.Add(queuedKey,numFetched);
                                        Debug.Log("Saving stats key: " + queuedKey + " , value: "+ numFetched.ToString());
                                    }
                                }
                                          
                            }
                        }
                    }
                }
            }
            else if(string.Equals(keysToSave[i],"BundleVersion") || string.Equals(keysToSave[i],"FacebookUserID") || 
            string.Equals(keysToSave[i],"UserID") || string.Equals(keysToSave[i],"Options") || string.Equals(keysToSave[i],"PlayFabID"))
            {
                // These string keys are sent even when absent, with whatever
                // MyPlayerPrefs.GetString returns for them.
                playerDataToSave.Add(keysToSave[i],MyPlayerPrefs.GetString(keysToSave[i]));
                
            }
            else
            {
                if(MyPlayerPrefs.HasKey(keysToSave[i]))
                {
                    numFetched = MyPlayerPrefs.GetInt(keysToSave[i]);
                    playerDataToSave.Add(keysToSave[i],numFetched.ToString());
                }
            }
        }

        if(queuedValues.Count>0)
        {
    
            // Both packed strings are rebuilt in full from level 1, not only for the changed
            // levels.
            playerDataToSave.Add("levelStars",ConvertDataForPlayFabSave(queuedValues,"levelStars_"));
            playerDataToSave.Add("levelScores",ConvertDataForPlayFabSave(queuedValues,"levelScore_"));
        }

        if(playerDataToSave.Count>0)
        {
            UpdateUserDataRequest request = new UpdateUserDataRequest();
            request.Data = playerDataToSave;
            playerDataToSaveBackUp = playerDataToSave;
            request.Permission = UserDataPermission.Public;

            PlayFabClientAPI.UpdateUserData(request,PlayFabDataUpdateCallBack,PlayFabDataUpdateErrorCallBack);
        }
        else
        {
            // Nothing to send still settles its unit, so the save can complete.
            WaitForPlayFabDataAndStatUpdate(-1, "no data to save in dict");
            if(ShowDebug){Debug.Log("PlayFab saved data: nothing was added to dictionary to save");}
        }

        if (playerStatisticsToSave.Count>0)
        {
            UpdateUserStatisticsRequest statisticsRequest = new UpdateUserStatisticsRequest();
            statisticsRequest.UserStatistics = playerStatisticsToSave;
            playerStatisticsToSaveBackUp = playerStatisticsToSave;
            PlayFabClientAPI.UpdateUserStatistics(statisticsRequest,UpdateUserStatisticsCallback,UpdateUserStatisticsErrorCallback);
        }
        else
        {
            WaitForPlayFabDataAndStatUpdate(-1, "no stats to save in dict");
            if(ShowDebug){Debug.Log("PlayFab saved stats: nothing was added to stats dictionary to save");}
        }
    }

    /// <summary>
    /// Builds the packed "level:value;" string for levels 1 to the stored HighestLevelWon,
    /// preferring a queued value and falling back to the stored one; levels with neither are left
    /// out. Example: queued levelStars_2 = 3 and stored levelStars_1 = 2 give "1:2;2:3;". Returns
    /// an empty string when HighestLevelWon is missing.
    /// </summary>
    static string ConvertDataForPlayFabSave(Dictionary<string, string> queuedValues, string levelKeyToUse)
    {
        int highestLevelWon = 0;
        string keytofetch = string.Empty;
        string returnstring = string.Empty;

        if(MyPlayerPrefs.HasKey("HighestLevelWon"))
        {   
            highestLevelWon = MyPlayerPrefs.GetInt("HighestLevelWon");
            for(int i =1;i<=highestLevelWon;i++)
            {
                keytofetch = levelKeyToUse + i.ToString();
                if(queuedValues.ContainsKey(keytofetch))
                {
                    returnstring = returnstring + i.ToString() + ":" + queuedValues[keytofetch] + ";";
                }
                else if(MyPlayerPrefs.HasKey(keytofetch))
                {
                    returnstring = returnstring + i.ToString()  + ":" + MyPlayerPrefs.GetString(keytofetch) + ";";
                }
            }
            
        }
        if(ShowDebug){           
            Debug.Log("Converting data before save, result: " + returnstring);
        }
        return returnstring;
        
    }

    /// <summary>
    /// Wipes progress on PlayFab and locally. The server gets null values for the progress data
    /// keys, the HighestLevelWon statistic reset to the tutorial count, and every levelScore
    /// statistic up to the old highest level set to 0. Locally the same keys and the levelStars
    /// keys are deleted. Nothing is reset when HighestLevelWon was never stored. Unlike a normal
    /// save, it neither touches saveCallBackCheckSum nor retries.
    /// </summary>
    public static void ResetAllProgressForCurrentPlayer()
    {
        Dictionary<string, string> playerDataToSave = new Dictionary<string, string>();
        Dictionary<string,int> playerStatisticsToSave = new Dictionary<string, int>();
        int highestLevelWon = 0;
        string scoreKey = string.Empty;
        string starsKey = string.Empty;

        if(MyPlayerPrefs.HasKey("HighestLevelWon"))
        {   
            highestLevelWon = MyPlayerPrefs.GetInt("HighestLevelWon");

            if(!playerDataToSave.ContainsKey("HighestLevelWon"))
            {
                // The data keys are sent with null values.
                playerDataToSave.Add("HighestLevelWon",null);
            }
            if(!playerStatisticsToSave.ContainsKey("HighestLevelWon"))
            {
                // Statistics take ints, so HighestLevelWon goes back to the tutorial count and
                // every score goes to 0.
                playerStatisticsToSave.Add("HighestLevelWon",maxTutorialLevelNum);
            }
            if(!playerDataToSave.ContainsKey("TutorialCompleted"))
            {
                playerDataToSave.Add("TutorialCompleted",null);
            }
            if(!playerDataToSave.ContainsKey("levelScores"))
            {
                playerDataToSave.Add("levelScores",null);
            }
            if(!playerDataToSave.ContainsKey("levelStars"))
            {
                playerDataToSave.Add("levelStars", null);
            }
            for(int i =1;i<=highestLevelWon;i++)
            {
                scoreKey = "levelScore_"+i.ToString();
                if(!playerStatisticsToSave.ContainsKey(scoreKey))
                {

                    playerStatisticsToSave.Add(scoreKey,0);
                }
            }
        }

        // set PlayerPrefs data to nil
        if(MyPlayerPrefs.HasKey("HighestLevelWon"))
        {
            highestLevelWon = MyPlayerPrefs.GetInt("HighestLevelWon");
            MyPlayerPrefs.DeleteKey("HighestLevelWon");
            MyPlayerPrefs.DeleteKey("TutorialCompleted");

            for(int i =1;i<=highestLevelWon;i++)
            {
                starsKey = "levelStars_"+i.ToString();
                scoreKey = "levelScore_"+i.ToString();
                MyPlayerPrefs.DeleteKey(starsKey);
                MyPlayerPrefs.DeleteKey(scoreKey);
            }
        }
        // Saving locally after the deletes makes the reset persist even if the server calls fail.
        MyPlayerPrefs.SavePlayerDataInPlayerPrefs();

        if(playerDataToSave.Count>0)
        {
            UpdateUserDataRequest request = new UpdateUserDataRequest();
            request.Data = playerDataToSave;
            request.Permission = UserDataPermission.Public;

            PlayFabClientAPI.UpdateUserData(request,PlayFabResetDataCallBack,PlayFabResetDataCallBackError);
        }
        else
        {
            Debug.Log("PlayFab reset data: nothing was added to dictionary of data to reset");
        }

        if (playerStatisticsToSave.Count>0)
        {
            UpdateUserStatisticsRequest statisticsRequest = new UpdateUserStatisticsRequest();
            statisticsRequest.UserStatistics = playerStatisticsToSave;
            PlayFabClientAPI.UpdateUserStatistics(statisticsRequest,ResetUserStatisticsCallback,ResetUserStatisticsErrorCallback);
        }
        else
        {
            Debug.Log("PlayFab reset stats: nothing was added to stats dictionary to reset");
        }

        areTherePicturesToShow = true;
    }

    /// <summary>
    /// The reset callbacks below only log; any error also goes through HandlePlayFabError.
    /// </summary>
    static void ResetUserStatisticsCallback(UpdateUserStatisticsResult result)
    {
        Debug.Log("PlayFab reset callback: user statistics completed");
    }

    static void PlayFabResetDataCallBack(UpdateUserDataResult result)
    {
        Debug.Log("PlayFab reset Data Callback, data version: "+ result.DataVersion);
    }

    static void ResetUserStatisticsErrorCallback(PlayFabError error)
    {
        Debug.Log("PlayFab user stats reset error, code: " + error.HttpCode + " , error: " + error.ErrorMessage);
        HandlePlayFabError(error.ErrorMessage);
    }

    static void PlayFabResetDataCallBackError (PlayFabError error)
    {
        Debug.Log("PlayFab user data reset error, code: " + error.HttpCode + " , error: " + error.ErrorMessage);
        HandlePlayFabError(error.ErrorMessage);
    }

    /// <summary>
    /// Settles its save unit first. Any retry settles another unit when it answers, and
    /// playerStatisticsToSaveAttempt allows at most three retries until a success resets it.
    /// </summary>
    static void UpdateUserStatisticsErrorCallback(PlayFabError error)
    {
        WaitForPlayFabDataAndStatUpdate(-1, "save statistics callback error");
        Debug.LogError("PlayFab save user stats error, retrying, code: " + error.HttpCode + " , error: " + error.ErrorMessage);
        HandlePlayFabError(error.ErrorMessage);

        if(playerStatisticsToSaveBackUp.Count>0 && playerStatisticsToSaveAttempt<3)
        {
            if(ShowDebug){Debug.Log("Retrying to save player statistics, attempt num: " + playerStatisticsToSaveAttempt);}
            playerStatisticsToSaveAttempt++;
            PlayFabClientAPI.UpdateUserStatistics(new UpdateUserStatisticsRequest(){
                UserStatistics = playerStatisticsToSaveBackUp
            },UpdateUserStatisticsCallback,UpdateUserStatisticsErrorCallback);
        }
    }

    /// <summary>
    /// Before settling the unit, it marks local data as saved, drops the backup and resets the
    /// retry count.
    /// </summary>
    static void UpdateUserStatisticsCallback(UpdateUserStatisticsResult result)
    {
        MyPlayerPrefs.SetDataAsSaved(); // this and below sets "saving as not needed since/if complete
        playerStatisticsToSaveBackUp = new Dictionary<string, int>();
        playerStatisticsToSaveAttempt = 0;

        WaitForPlayFabDataAndStatUpdate(-1, "save statistic callback");
        if(ShowDebug){Debug.Log("PlayFab update callback: user statistics completed");}
    }


    /// <summary>
    /// Reads all user data for the logged-in player; the replies go to LoadPlayFabUserDataCallBack.
    /// </summary>
    public static void LoadPlayerDataFromPlayFab()
    {
        string id =string.Empty;
        
        if(!IsDeviceConnectedToInternet())
        {
            if(ShowDebug){Debug.Log("No internet at LoadPlayerDataFromPlayFab, returning");}
            return;
        }

        if(!isUserConnectedToPlayFab)
        {
            ReAttemptLogInToPlayFab();
            return;
        }

        
        GetUserDataRequest request = new GetUserDataRequest();
        PlayFabClientAPI.GetUserData(request,LoadPlayFabUserDataCallBack,LoadPlayFabUserDataErrorCallBack,id);
        
    }

    /// <summary>
    /// Copies server data into local data unless the server's HighestLevelWon is lower than the
    /// local one, in which case nothing is loaded. A server copy without HighestLevelWon is loaded
    /// as is. Keys pass through ConvertPlayFabDataResult first, so per-level values come from the
    /// packed strings.
    /// </summary>
    public static void LoadPlayFabUserDataCallBack(GetUserDataResult result, string emptyid)
    {
        
        Dictionary<string,UserDataRecord> currentUserPlayFabData = result.Data;
        Dictionary<string, string> serverData = new Dictionary<string, string>();
        UserDataRecord highestLevelRecord;
        int serverHighestLevelWon=0;
        
        if(currentUserPlayFabData.TryGetValue("HighestLevelWon", out highestLevelRecord))
        {
            serverHighestLevelWon = int.Parse(highestLevelRecord.Value);

            // Loading a lower server copy would overwrite newer local progress, so the load stops
            // here.
            if(MyPlayerPrefs.HasKey("HighestLevelWon") && serverHighestLevelWon < MyPlayerPrefs.GetInt("HighestLevelWon"))
            {
                Debug.Log("PlayFabManager load data cancelled: current data has higher level won then PlayFab data");
                return;
            }
        }

        

        serverData = ConvertPlayFabDataResult(currentUserPlayFabData);

        foreach(string key in serverData.Keys)
        {
            MyPlayerPrefs.SetValueFromKey(key,serverData[key]);
        }

        if(ShowDebug)
        {
            Debug.Log("PlayFab load data: " + serverData.Count + " items added to JSON");

        }

        PlayerConnectingToFB = false;
        areTherePicturesToShow = true;
        MyPlayerPrefs.SavePlayerDataInPlayerPrefs();

    }

    public static void LoadPlayFabUserDataErrorCallBack(PlayFabError error)
    {
        Debug.Log("PlayFab data update error, code: " + error.HttpCode + " , error: " + error.ErrorMessage);
        HandlePlayFabError(error.ErrorMessage);
    }

    /// <summary>
    /// Mirrors the statistics callback for the data request: marks data saved, clears the backup
    /// and retry count, then settles one unit.
    /// </summary>
    static void PlayFabDataUpdateCallBack(UpdateUserDataResult result)
    {
        MyPlayerPrefs.SetDataAsSaved();
        playerDataToSaveAttempt =0;
        playerDataToSaveBackUp = new Dictionary<string, string>();
        WaitForPlayFabDataAndStatUpdate(-1, "update data callback");
            if(ShowDebug){Debug.Log("PlayFab Update Data Callback, data version: " + result.DataVersion);}
    }

    /// <summary>
    /// Settles its unit before any retry, and allows at most three retries until a success resets
    /// the counter.
    /// </summary>
    static void PlayFabDataUpdateErrorCallBack(PlayFabError error)
    {
        WaitForPlayFabDataAndStatUpdate(-1, "update data callback error");
        Debug.LogError("PlayFab save data error, retrying, code: " + error.HttpCode + " , error: " + error.ErrorMessage);
        HandlePlayFabError(error.ErrorMessage);
        if(playerDataToSaveBackUp.Count>0 && playerDataToSaveAttempt<3)
        {
            if(ShowDebug){Debug.Log("Retrying to save player data, attempt num: " + playerDataToSaveAttempt);}
            playerDataToSaveAttempt++;
            PlayFabClientAPI.UpdateUserData(new UpdateUserDataRequest(){
                Data = playerDataToSaveBackUp,
                Permission = UserDataPermission.Public
            },PlayFabDataUpdateCallBack,PlayFabDataUpdateErrorCallBack);
        }
    }

    /// <summary>
    /// Adds to saveCallBackCheckSum and marks the save done when the total lands exactly on zero.
    /// </summary>
    static void WaitForPlayFabDataAndStatUpdate(int increment, string source)
    {
        saveCallBackCheckSum += increment;
        if (saveCallBackCheckSum==0)
        {
            
            SaveToPlayFabIsDone = true;

        }
    }

    /// <summary>
    /// Links a Facebook token to the logged-in PlayFab account; failures go through
    /// HandlePlayFabError.
    /// </summary>
    public void LinkFacebookAccountToPlayFab (string fbAccessToken)
    {

        PlayFabClientAPI.LinkFacebookAccount(new LinkFacebookAccountRequest(){
                 AccessToken = fbAccessToken
            }, LinkFacebookAccountToPlayFabCallBack, LinkFacebookAccountToPlayFabErrorCallBack);

    }


    static void LinkFacebookAccountToPlayFabCallBack( LinkFacebookAccountResult result)
    {
        if(ShowDebug){Debug.Log("Your Facebook account is linked to your PlayFab account");}
    }

    static void LinkFacebookAccountToPlayFabErrorCallBack(PlayFabError error)
    {
        if(ShowDebug){Debug.Log("PlayFab link FB account error, code: " + error.HttpCode + " , error: " + error.ErrorMessage);}

        HandlePlayFabError(error.ErrorMessage);
    }

    /// <summary>
    /// Unlinks Facebook from the PlayFab account. It needs network and a PlayFab session, otherwise
    /// it returns or retries login.
    /// </summary>
    public void UnLinkFacebookAccountToPlayFab ()
    {
        if(!IsDeviceConnectedToInternet())
        {
            if(ShowDebug){Debug.Log("No internet at UnLinkFacebookAccountToPlayFab, returning");}
            return;
        }

        if(!isUserConnectedToPlayFab)
        {
            ReAttemptLogInToPlayFab();
            return;
        }

        UnlinkFacebookAccountRequest request = new UnlinkFacebookAccountRequest();
        PlayFabClientAPI.UnlinkFacebookAccount(request, UnLinkFacebookAccountToPlayFabCallBack, UnLinkFacebookAccountToPlayFabErrorCallBack);

    }

    static void UnLinkFacebookAccountToPlayFabCallBack( UnlinkFacebookAccountResult result)
    {
        Debug.Log("Your Facebook account is unlinked to your PlayFab account");
    }

    static void UnLinkFacebookAccountToPlayFabErrorCallBack(PlayFabError error)
    {
        Debug.Log("PlayFab unlink attempt result: " + error.ErrorMessage);
        HandlePlayFabError(error.ErrorMessage);
    }

    /////////PlayFab Calls///

    public static void OnTestDeviceIdHasAccountError( PlayFabError error )
    {
        // Error path for the account probes and for custom-id logins. A 400 reply saying the user
        // was not found repeats the login with CreateAccount true, using the device id on mobile
        // and the custom id elsewhere. The ids cleared above are filled again by GetDeviceId.
        // Other errors go to HandlePlayFabError.
        android_id = "";
        ios_id = "";
        if(ShowDebug){Debug.Log("PlayFab account not found, code: " + error.HttpCode + " , msg: " + error.ErrorMessage);}
        if (error.ErrorDetails != null)
            foreach(string key in error.ErrorDetails.Keys)
            if (ShowDebug) Debug.Log("PlayFab Error : " + key + " -> " + error.ErrorDetails[key]);
        if (error.HttpCode == 400 && error.ErrorMessage.Contains("User not found"))
        {
            if(ShowDebug){Debug.Log("No PlayFound account found, let's make one");}
            if(GetDeviceId())
            {
                LoginWithDeviceId(true);
            }
            else
            {
                LoginWithCustomId(true);
            }
        }
        else
        {
            if(IsDeviceConnectedToInternet())
            {
                Debug.LogError("PlayFab error checking for existing account: " + error.ErrorMessage);
            }
            HandlePlayFabError(error.ErrorMessage);
        }
    }
    

    /// <summary>
    /// Fires the on play fab error.
    /// </summary>
    /// <param name="error">Error.</param>
    private static void OnPlayFabCallbackError(PlayFabError error)
    {
        // Forwards only the message to OnPlayFabError, tagged Generic.
        string errorMessage = error.ErrorMessage;

        if(OnPlayFabError != null)
        {
            OnPlayFabError.Invoke (errorMessage, PlayFabAPIMethods.Generic);
        }
    }

    //link logic, unlink logic
    static void OnLinkAndroidDeviceIdSuccess (LinkAndroidDeviceIDResult result)
    {
        // Each link or unlink callback logs and raises OnPlayfabCallbackSuccess with its matching
        // PlayFabAPIMethods value.
        UnityEngine.Debug.Log("Linking Android Success!");
        if(OnPlayfabCallbackSuccess != null)
        {
            OnPlayfabCallbackSuccess.Invoke (string.Empty, BackEndManager.PlayFabAPIMethods.LinkAndroidDeviceID);
        }
    }

    static void OnLinkIosDeviceIdSuccess (LinkIOSDeviceIDResult result)
    {
        UnityEngine.Debug.Log("Linking iOS Success!");
        if(OnPlayfabCallbackSuccess != null)
        {
            OnPlayfabCallbackSuccess.Invoke (string.Empty, BackEndManager.PlayFabAPIMethods.LinkIOSDeviceID);
        }
    }
        
    static void OnUnlinkAndroidDeviceIdSuccess (UnlinkAndroidDeviceIDResult result)
    {
        UnityEngine.Debug.Log ("Unlink Android Success!");
        android_id = "";
        ios_id = "";

        if (OnPlayfabCallbackSuccess != null) 
        {
            OnPlayfabCallbackSuccess.Invoke (string.Empty, BackEndManager.PlayFabAPIMethods.UnlinkAndroidDeviceID);
        }
    }

    static void OnUnlinkIosDeviceIdSuccess (UnlinkIOSDeviceIDResult result)
    {
        UnityEngine.Debug.Log ("Unlink iOS Success!");

        if (OnPlayfabCallbackSuccess != null) 
        {
            OnPlayfabCallbackSuccess.Invoke (string.Empty, BackEndManager.PlayFabAPIMethods.UnlinkIOSDeviceID);
        }
    }

    /// <summary>
    /// Probes for an existing account with CreateAccount false. Android is tried before iOS, and
    /// GetDeviceId sets only the id of the running platform.
    /// </summary>
    public static void TestDeviceIdHasAccount()
    {
        if (GetDeviceId())
        {
            if (!string.IsNullOrEmpty (android_id))
            {
                if(ShowDebug){
                    UnityEngine.Debug.Log ("Testing Android Device ID: " + android_id);
                }
                var request = new LoginWithAndroidDeviceIDRequest (){AndroidDeviceId = android_id,
                    TitleId = PlayFabSettings.TitleId,CreateAccount= false};
                PlayFabClientAPI.LoginWithAndroidDeviceID (request, OnLoginResult, OnTestDeviceIdHasAccountError, null);
            }
            else if (!string.IsNullOrEmpty (ios_id))
            {
                if(ShowDebug){
                    UnityEngine.Debug.Log ("Testing IOS Device ID: " + ios_id);
                }
                var request = new LoginWithIOSDeviceIDRequest () {DeviceId = ios_id,
                    TitleId = PlayFabSettings.TitleId,CreateAccount= false};
                PlayFabClientAPI.LoginWithIOSDeviceID (request, OnLoginResult, OnTestDeviceIdHasAccountError, null);
            }
        }
    }

    /// <summary>
    /// Platforms other than Android and iOS use the UserID string from MyPlayerPrefs as the custom
    /// id; without it no login is attempted.
    /// </summary>
    public static void TestCustomIdHasAccount()
    {
        if(MyPlayerPrefs.HasKey("UserID"))
        {
            string customId = MyPlayerPrefs.GetString("UserID");           
            if(ShowDebug){Debug.Log ("Testing Custom Device ID: " + customId);}
                var request = new LoginWithCustomIDRequest () {CustomId = customId,
                    TitleId = PlayFabSettings.TitleId,CreateAccount= false};
                PlayFabClientAPI.LoginWithCustomID (request, OnLoginResult, OnTestDeviceIdHasAccountError, null);
        }else{Debug.LogError("Playfab error, custom ad ID used for signup not found in the player prefs");}
    }


    /// <summary>
    /// Logins with the custom id.
    /// </summary>
    ///
    public static void LoginWithCustomId (bool createAccount)
    {
        // Same custom-id login with a caller-chosen CreateAccount; true is used after a not-found
        // reply.
        if(!IsDeviceConnectedToInternet())
        {
            if(ShowDebug){Debug.Log("No internet in LoginwithCustomId, returning");}
            return;
        }

        if(MyPlayerPrefs.HasKey("UserID"))
        {
            string customId = MyPlayerPrefs.GetString("UserID");

            if(ShowDebug){Debug.Log ("Testing Custom Device ID: " + customId);}
            var request = new LoginWithCustomIDRequest () {CustomId = customId,
                TitleId = PlayFabSettings.TitleId,CreateAccount= createAccount};
            PlayFabClientAPI.LoginWithCustomID (request, OnLoginResult, OnTestDeviceIdHasAccountError, null);
        }else{Debug.LogError("Playfab error, custom ad id for signup not found");}
    }

    /// <summary>
    /// Links the device identifier.
    /// </summary>
    public static void LinkDeviceId()
    {
        // Links this device's id to the logged-in PlayFab account; failures go to
        // OnPlayFabCallbackError.
        if (GetDeviceId())
        {
            if (!string.IsNullOrEmpty (android_id))
            {
                UnityEngine.Debug.Log ("Linking Android");
                PlayFabClientAPI.LinkAndroidDeviceID (new LinkAndroidDeviceIDRequest () { AndroidDeviceId = android_id }, OnLinkAndroidDeviceIdSuccess, OnPlayFabCallbackError, null);
            }
            else if (!string.IsNullOrEmpty (ios_id))
            {
                UnityEngine.Debug.Log ("Linking iOS");
                PlayFabClientAPI.LinkIOSDeviceID (new LinkIOSDeviceIDRequest () { DeviceId = ios_id }, OnLinkIosDeviceIdSuccess, OnPlayFabCallbackError, null);
            }
        }
    }

    /// <summary>
    /// Unlinks the device identifier.
    /// </summary>
    public static void UnlinkDeviceId()
    {
        // Removes the device-id link; failures go to OnPlayFabCallbackError.
        if (GetDeviceId())
        {
            if (!string.IsNullOrEmpty (android_id))
            {
                UnityEngine.Debug.Log ("Unlinking Android");
                var request = new UnlinkAndroidDeviceIDRequest () { };
                PlayFabClientAPI.UnlinkAndroidDeviceID (request, OnUnlinkAndroidDeviceIdSuccess, OnPlayFabCallbackError, null);
            }
            else if (!string.IsNullOrEmpty (ios_id))
            {
                UnityEngine.Debug.Log ("Unlinking iOS");
                var request = new UnlinkIOSDeviceIDRequest () { };
                PlayFabClientAPI.UnlinkIOSDeviceID (request, OnUnlinkIosDeviceIdSuccess, OnPlayFabCallbackError, null);
            }
        }
    }

    /// <summary>
    /// Logins the with device identifier.
    /// </summary>
    /// 
    public static void LoginWithDeviceId (bool createAccount)
    {
        // Unlike the probe, this login's failures go to OnLoginError, which raises OnLoginFail.
        if(!IsDeviceConnectedToInternet())
        {
            Debug.Log("No internet at LoginWithDeviceId, returning");
            return;
        }

        if (GetDeviceId())
        {
            if (!string.IsNullOrEmpty (android_id))
            {
                if(ShowDebug){
                    UnityEngine.Debug.Log ("Using Android Device ID: " + android_id);
                }
                PlayFabClientAPI.LoginWithAndroidDeviceID (new LoginWithAndroidDeviceIDRequest () {AndroidDeviceId = android_id, TitleId = PlayFabSettings.TitleId, CreateAccount = createAccount}, OnLoginResult, OnLoginError, null);
            }
            else if (!string.IsNullOrEmpty (ios_id))
            {
                if(ShowDebug){
                    UnityEngine.Debug.Log ("Using IOS Device ID: " + ios_id);
                }
                PlayFabClientAPI.LoginWithIOSDeviceID (new LoginWithIOSDeviceIDRequest () {DeviceId = ios_id, TitleId = PlayFabSettings.TitleId, CreateAccount = createAccount}, OnLoginResult, OnLoginError, null);
            }
        }
    }

    /// <summary>
    /// Logs into PlayFab with a Facebook access token; when offline it returns without sending
    /// anything. Success goes to OnLoginResult, failure to OnLoginToPlayFabWithFacebookError.
    /// </summary>
    private static void LoginWithFacebook(string token, bool createAccount)
    {
        if(!IsDeviceConnectedToInternet())
        {
            if(ShowDebug){Debug.Log("No internet at LoginWithFacebook, returning");}
            return;
        }

        if(ShowDebug){
            Debug.Log("PlayFab login using FB token, title id: " + PlayFabSettings.TitleId);
        }

        PlayFabClientAPI.LoginWithFacebook(new LoginWithFacebookRequest { AccessToken = token, TitleId = PlayFabSettings.TitleId, CreateAccount = createAccount}, OnLoginResult, OnLoginToPlayFabWithFacebookError);
    }

    /// <summary>
    /// A 400 user-not-found reply means the Facebook account has no PlayFab account yet, so the
    /// login repeats with CreateAccount true. Other errors are logged when online and go to
    /// HandlePlayFabError.
    /// </summary>
    private static void OnLoginToPlayFabWithFacebookError(PlayFabError error)
    {
        if(ShowDebug)
        {
            Debug.Log("PlayFab Facebook id not found: " + error + " , http code: " + error.HttpCode + " , msg:" + error.ErrorMessage);
            
            if (error.ErrorDetails != null)
            {
                foreach(string key in error.ErrorDetails.Keys)
                {
                    Debug.Log("PlayFab Error : " + key + " -> " + error.ErrorDetails[key]);
                }
            }
        }
        

        if (error.HttpCode == 400 && error.ErrorMessage.Contains("User not found"))
        {
            if(ShowDebug){
                Debug.Log("No PlayFound account found, let's make one");
            }
            // Set before the retry so OnLoginResult can tell a new account from an existing one.
            createdANewPlayFabAccountWithFB=true;
            LoginWithFacebook(CurrentFBToken, true);

        }
        else
        {
            if(IsDeviceConnectedToInternet())
            {
                Debug.LogError("PlayFab error checking for existing account: " + error.ErrorMessage);
            }

            HandlePlayFabError(error.ErrorMessage);
        }
    }

    /// <summary>
    /// Checks for supported mobile platform.
    /// </summary>
    public static bool CheckForSupportedMobilePlatform()
    {
        // True only for Android and iPhone players; the editor and all other platforms return
        // false.
        if ((Application.platform != RuntimePlatform.Android) && (Application.platform != RuntimePlatform.IPhonePlayer))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Raises the on login result event.
    /// </summary>
    /// <param name="result">Result.</param>
    static private void OnLoginResult(LoginResult result)
    {
        // Every successful PlayFab login lands here. It marks the session connected and stores the
        // PlayFab id locally and in analytics and crash reports. With Facebook logged in, it
        // records the player's own id pair and either copies device data into a freshly created
        // account or merges with existing server data. Without Facebook, it merges only when a
        // save is pending for the default user.
        if(ShowDebug){
            Debug.Log("PlayFab login success, ID is: " + result.PlayFabId);
        }

        isUserConnectedToPlayFab=true;

        MyPlayerPrefs.SetString("PlayFabID",result.PlayFabId);
        MyPlayerPrefs.SavePlayerDataInPlayerPrefs();

        Dictionary<string, object> properties = new Dictionary<string, object>() {{ "playfab_id", result.PlayFabId}};
        AnalyticsManager.logUserProperties(properties);
        AnalyticsManager.logEventWithParameters("PlayFab_login",new Dictionary<string,string>{{"playfab_id",result.PlayFabId},
        {"FB_linked_account",FB.IsLoggedIn.ToString()}});

        Fabric.Crashlytics.Crashlytics.SetUserIdentifier(result.PlayFabId);

        // this code is to make sure that the fb id is associated with the current playfab uid
        if(FB.IsLoggedIn)
        {   
            if(ShowDebug){Debug.Log("PlayFab login: FB.IsLoggedIn is true ");}

            // converting the ids between FB and PlayFab
            if (!convertFBIdToPlayFabId.ContainsKey(CurrentFBUserID))
            {
                convertFBIdToPlayFabId.Add(CurrentFBUserID,result.PlayFabId);
            }

            if (!convertPlayFabIdToFBId.ContainsKey(result.PlayFabId))
            {
                convertPlayFabIdToFBId.Add(result.PlayFabId,CurrentFBUserID);
            }

            if(createdANewPlayFabAccountWithFB)
            {
                if(ShowDebug){Debug.Log("New PlayFab account: copying default data to current FB user");}
                // A new account takes the device's progress as its starting data instead of
                // merging.
                MyPlayerPrefs.CopyDeviceDataToCurrentFBUser();
                MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
                createdANewPlayFabAccountWithFB = false;
            }
            else
            {
                if(ShowDebug){Debug.Log("Already had PlayFab account: checking for conflicts");}
                CheckForConflictsAndSaveData();
                MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
            }
        }
        else
        {
            // The merge runs only for the default device user, and only when there are unsaved
            // changes.
            if(MyPlayerPrefs.SaveNeeded() && String.Equals(MyPlayerPrefs.GetCurrentUserId(),"default"))
            {
                if(ShowDebug){Debug.Log("Default device data save was needed: saving to PlayFab now");}
                MyPlayerPrefs.SetLoggedInPlayer("default");
                MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
                CheckForConflictsAndSaveData();
            }
        }
    }

    /// <summary>
    /// Fills ios_id from Unity's device identifier, or android_id from the Android secure settings
    /// through JNI, and returns true on those two platforms. On any other platform it raises
    /// OnPlayFabError and returns false; callers also use it as a platform test.
    /// </summary>
    private static bool GetDeviceId()
    {
        if (CheckForSupportedMobilePlatform())
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                ios_id = SystemInfo.deviceUniqueIdentifier;
                return true;
            }
            // JNI path: reads the secure-settings id through the current activity's content
            // resolver.
            AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            AndroidJavaObject contentResolver = currentActivity.Call<AndroidJavaObject>("getContentResolver");
            AndroidJavaClass secure = new AndroidJavaClass("android.provider.Settings$Secure");
            android_id = secure.CallStatic<string>("getString", contentResolver, "android_id");
            return true;
        } else 
        {
            if (OnPlayFabError!=null)
                OnPlayFabError.Invoke("Must be using android or ios platforms to use deveice id.", BackEndManager.PlayFabAPIMethods.Generic);
            return false;
        }
        
    }

    /**IAP Validation **/
    public void IOSValidateReceipt(string receiptBase64, string itemId)
    {
        // Sends the iOS receipt to PlayFab for validation with a fixed currency and price. The
        // item id rides along as custom data through every later step of the purchase flow.
        Debug.Log("Validating IOS receipt for item " + itemId + " with receiptBase64: " + receiptBase64 );

        PlayFabClientAPI.ValidateIOSReceipt (new ValidateIOSReceiptRequest ()
            {ReceiptData = receiptBase64, CurrencyCode = "USD", PurchasePrice=99},   IOSValidateReceiptResultCallBack, IOSValidateReceiptErrorCallback, itemId);
    }

    /// <summary>
    /// After validation, logs revenue and fetches the player's inventory to find the instance to
    /// consume.
    /// </summary>
    public static void IOSValidateReceiptResultCallBack(ValidateIOSReceiptResult result)
    {
        Debug.Log("IOS Receipt Verification complete for item: " + result.CustomData);

        AnalyticsManager.logEventWithParameters("IOS_receipt_verified",new Dictionary<string,string>{{"itemId",(string)result.CustomData}});
        AnalyticsManager.logRevenueEvent((string)result.CustomData, 1, 0.99);
        
        GetUserInventoryRequest request = new GetUserInventoryRequest();
        PlayFabClientAPI.GetUserInventory(request, GetInventoryRequestCallBack, GetInventoryRequestErrorCallBack, result.CustomData);

    }

    /// <summary>
    /// Picks the first inventory item whose ItemId matches the purchased id passed as custom data,
    /// then asks PlayFab to consume one use of it, passing the id on so the consume callback can
    /// grant the reward. An empty inventory ends the flow here. Regex.IsMatch treats ItemId as a
    /// pattern, so an id contained within the purchased id also matches.
    /// </summary>
    public static void GetInventoryRequestCallBack(GetUserInventoryResult result)
    {
        string instanceIDToConsume = string.Empty;
        Debug.Log("Inventory for item " + result.CustomData + " has been returned!");

        List<ItemInstance> inventory = result.Inventory;

        if(inventory.Count==0)
        {
            Debug.Log("Returned player inventory is empty");
            return;
        }

        // get the instance id 
        foreach(ItemInstance userInventoryItem in inventory)
        {
            Debug.Log("user inventory itemId: " + userInventoryItem.ItemId + ", instanceId: " + userInventoryItem.ItemInstanceId);
            if(Regex.IsMatch((string)result.CustomData, userInventoryItem.ItemId))
            {
                Debug.Log(userInventoryItem.ItemId + " matches " + result.CustomData);
                instanceIDToConsume = userInventoryItem.ItemInstanceId;
                AnalyticsManager.logEventWithParameters("picked_item_to_consume",new Dictionary<string,string>{{"itemId",userInventoryItem.ItemId},{"instanceId",userInventoryItem.ItemInstanceId},
                {"remainingUses",userInventoryItem.RemainingUses.ToString()}});
                break;
            }
        }

        //call back to PlayFab that item has been consumed
        ConsumeItemRequest request = new ConsumeItemRequest();
        // One use is consumed per purchase.
        request.ConsumeCount=1;
        request.ItemInstanceId = instanceIDToConsume;
        
        PlayFabClientAPI.ConsumeItem(request,ConsumePurchasedItemCallBack, ConsumePurchasedItemErrorCallBack,result.CustomData);
    }

    /// <summary>
    /// Inventory failures log details and go through HandlePlayFabError; the loading screen is left
    /// as it is.
    /// </summary>
    public static void GetInventoryRequestErrorCallBack(PlayFabError error)
    {
        if(ShowDebug){Debug.Log("Get User Inventory failed: " + error + " , http code: " + error.HttpCode + " , msg:" + error.ErrorMessage);
            if (error.ErrorDetails != null)
            {
                foreach(string key in error.ErrorDetails.Keys)
                {
                     Debug.Log("PlayFab Error : " + key + " -> " + error.ErrorDetails[key]);
                }
            }
        }

       HandlePlayFabError(error.ErrorMessage);
    }

    public static void IOSValidateReceiptErrorCallback(PlayFabError error)
    {
        if(ShowDebug){
            Debug.Log("IOS Receipt Verification failed: " + error + " , http code: " + error.HttpCode + " , msg:" + error.ErrorMessage);
            if (error.ErrorDetails != null)
            {
                foreach(string key in error.ErrorDetails.Keys)
                {
                     Debug.Log("PlayFab Error : " + key + " -> " + error.ErrorDetails[key]);
                }
            }
        }
       HandlePlayFabError(error.ErrorMessage);
    }

    /// <summary>
    /// Entry of the Android purchase flow, called from the store purchase event. It is followed by
    /// validation, then the inventory lookup, then consumption, then the reward.
    /// </summary>
    public void ValidateGoogleReceipt(string receiptJson, string signature, string itemId)
    {
        Debug.Log("Validating Google receipt for item " + itemId + " with json: " + receiptJson +  " , signature: " + signature);

        PlayFabClientAPI.ValidateGooglePlayPurchase (new ValidateGooglePlayPurchaseRequest()
            {ReceiptJson = receiptJson, Signature = signature}, GGValidateReceiptResultCallBack, GGValidateReceiptErrorCallBack, itemId);
    }

    /// <summary>
    /// Same continuation as the iOS path: log revenue, then fetch the inventory with the item id as
    /// custom data.
    /// </summary>
    public static void GGValidateReceiptResultCallBack(ValidateGooglePlayPurchaseResult result)
    {
        Debug.Log("Google Receipt Verification complete for item: " + result.CustomData);
        AnalyticsManager.logEventWithParameters("Android_receipt_verified",new Dictionary<string,string>{{"itemId",(string)result.CustomData}});
        AnalyticsManager.logRevenueEvent((string)result.CustomData, 1, 0.99);
        
        GetUserInventoryRequest request = new GetUserInventoryRequest();
        PlayFabClientAPI.GetUserInventory(request, GetInventoryRequestCallBack, GetInventoryRequestErrorCallBack, result.CustomData);

    }

    public static void GGValidateReceiptErrorCallBack(PlayFabError error)
    {
        if(ShowDebug){Debug.Log("Google Receipt Verification failed: " + error + " , http code: " + error.HttpCode + " , msg:" + error.ErrorMessage);
            if (error.ErrorDetails != null)
            {
                foreach(string key in error.ErrorDetails.Keys)
                {
                     Debug.Log("PlayFab Error : " + key + " -> " + error.ErrorDetails[key]);
                }
            }
        }
       HandlePlayFabError(error.ErrorMessage);
    }
    
    /// <summary>
    /// Last step of a purchase: grants five moves and a bomb or five lives according to the item id
    /// and shows the matching dialog; any other id shows the failure screen. It requires an object
    /// tagged MainGameObject and one named UIManager in the scene.
    /// </summary>
    public static void ConsumePurchasedItemCallBack (ConsumeItemResult result)
    {
        GameObject mainGameObject = GameObject.FindGameObjectWithTag("MainGameObject");
        Main mainScript = mainGameObject.GetComponent<Main>();
        UIManager uiManager =  GameObject.Find("UIManager").GetComponent<UIManager>();
        Debug.Log("Item " + result.CustomData + " has been consumed!");

        AnalyticsManager.logEventWithParameters("item_consumed",new Dictionary<string,string>{{"itemId",(string)result.CustomData}});

        //hide loading screen
        uiManager.HideLoadingScreenForPurchase();

        // Equals here is object.Equals between the custom data and the item id string.
        if(Equals(result.CustomData,IAPStoreAssetsList.FIVE_MOVES_BOMB_PACK.ItemId))
        {
            mainScript.AddFiveMovesAndABomb();
            uiManager.ShowMovesPurchaseSuccessDialog();
        }
        else if(Equals(result.CustomData,IAPStoreAssetsList.FIVE_LIVES_PACK.ItemId))
        {
            mainScript.AddFiveLives();
            uiManager.ShowBuyLivesSuccessDialog();
        }
        else
        {
            Debug.LogError("Consume item could not be processed with invalid item id: " + result.CustomData.ToString());
            uiManager.ShowFailedPurchaseScreen(false);
        }
    }

    /// <summary>
    /// A failed consume logs details and goes through HandlePlayFabError; no reward is granted.
    /// </summary>
    public static void ConsumePurchasedItemErrorCallBack (PlayFabError error)
    {
        if(ShowDebug){Debug.Log("Consume item failed: " + error + " , http code: " + error.HttpCode + " , msg:" + error.ErrorMessage);
            if (error.ErrorDetails != null)
            {
                foreach(string key in error.ErrorDetails.Keys)
                {
                     Debug.Log("PlayFab Error : " + key + " -> " + error.ErrorDetails[key]);
                }
            }
        }

        HandlePlayFabError(error.ErrorMessage);
    }

    /// <summary>
    /// Central hook used by most PlayFab error callbacks. A message containing "invalid ticket"
    /// means the session expired and starts a login retry; other messages are ignored here.
    /// </summary>
    public static void HandlePlayFabError(string error)
    {
        if(ShowDebug){Debug.Log("Checking invalid ticket: " + error);}
        if (Regex.IsMatch(error, "invalid ticket"))
        {
            if(ShowDebug){Debug.Log("Invalid ticket found, refreshing login");}
            ReAttemptLogInToPlayFab();
        }
    }

    /// <summary>
    /// Runs before any purchase. Without a PlayFab session, it shows failure and retries login.
    /// Otherwise it writes HighestLevelWon to user data as a connection test, and the store
    /// purchase starts only when that write succeeds, so the later receipt validation has a working
    /// session. A missing HighestLevelWon is sent as 0.
    /// </summary>
    public static void CheckPlayFabConnectionBeforePurchase(string itemToPurchase)
    {
        int highestLevelWon = 0;
        Dictionary<string, string> playerDataToSave = new Dictionary<string, string>();
        UIManager uiManager =  GameObject.Find("UIManager").GetComponent<UIManager>();

        if(!isUserConnectedToPlayFab)
        {
            ReAttemptLogInToPlayFab();
            uiManager.HideLoadingScreenForPurchase();
            // The failure screen's flag is true only for the moves-and-bomb pack.
            uiManager.ShowFailedPurchaseScreen(Equals(itemToPurchase,IAPStoreAssetsList.FIVE_MOVES_BOMB_PACK.ItemId));

            return;
        }

        if(MyPlayerPrefs.HasKey("HighestLevelWon"))
        {
            highestLevelWon = MyPlayerPrefs.GetInt("HighestLevelWon");
        }

        uiManager.ShowLoadingScreenForPurchase();
        playerDataToSave.Add("HighestLevelWon",highestLevelWon.ToString());
        UpdateUserDataRequest request = new UpdateUserDataRequest();
            request.Data = playerDataToSave;
            request.Permission = UserDataPermission.Public;

            PlayFabClientAPI.UpdateUserData(request, 
            (UpdateUserDataResult result) => {
                                            if(ShowDebug){
                                                Debug.Log("PlayFab test connection success data version: " +  result.DataVersion + ", starting buying flow");
                                            }
                                            // The purchase starts only after PlayFab accepts the
                                            // write.
                                            StoreInventory.BuyItem(itemToPurchase);
                                            },
            (PlayFabError error) => {
                                        uiManager.HideLoadingScreenForPurchase();
                                        uiManager.ShowFailedPurchaseScreen(Equals(itemToPurchase,IAPStoreAssetsList.FIVE_MOVES_BOMB_PACK.ItemId));
                                        if(ShowDebug){
                                            Debug.Log("PlayFab test connection error: " + error.ErrorMessage);
                                        }
                                        HandlePlayFabError(error.ErrorMessage);
                                    }
        );
        
    }


    /// <summary>
    /// Raises the on login error event.
    /// </summary>
    /// <param name="error">Error.</param>
    /// 
    
    private static void OnLoginError (PlayFabError error)
    {
        // Maps the error code to a readable message and raises OnLoginFail, then clears both
        // device ids. The username case groups as (InvalidParams with a Username detail) or
        // InvalidUsername, because && binds tighter than ||.
        string errorMessage = string.Empty;

        // Special Cases:
        // Invalid Password
        if(error.Error == PlayFabErrorCode.InvalidParams && error.ErrorDetails.ContainsKey("Password"))
        {
            errorMessage = "Invalid Password";
        }         
        // Invalid Username
        else if(error.Error == PlayFabErrorCode.InvalidParams && error.ErrorDetails.ContainsKey("Username") || error.Error == PlayFabErrorCode.InvalidUsername)
        {
            errorMessage = "Invalid Username";
        }            
        // Account not found
        else if(error.Error == PlayFabErrorCode.AccountNotFound)
        {
            errorMessage = "Account Not Found, you must have a linked PlayFab account. Start by registering a new account or using your device id";
        }
        // Account Banned
        else if(error.Error == PlayFabErrorCode.AccountBanned)
        {
            errorMessage = "Account Banned";
        }
        else if(error.Error == PlayFabErrorCode.InvalidUsernameOrPassword)
        {
            errorMessage = "Invalid Username or Password";
        }
        else
        {
            errorMessage = string.Format("Error {0}: {1}", error.HttpCode, error.ErrorMessage);
        }

        if(OnLoginFail != null)
        {
            OnLoginFail.Invoke (errorMessage);
        }

        android_id = "";
        ios_id = "";

    }

    /// <summary>
    /// Tags passed with OnPlayFabError and OnPlayfabCallbackSuccess; this class raises only Generic
    /// and the four device-id link and unlink values.
    /// </summary>
    public enum PlayFabAPIMethods
    {
        Generic,
        RegisterPlayFabUser,
        LoginWithPlayFab,
        LoginWithDeviceId,
        GetAccountInfo,
        UpdateDisplayName,
        SendAccountRecoveryEmail,
        AddUsernamePassword,
        LinkAndroidDeviceID,
        LinkIOSDeviceID,
        LinkFacebookId,
        LinkGameCenterId,
        UnlinkAndroidDeviceID,
        UnlinkIOSDeviceID,
        UnlinkFacebookId,
        UnlinkGameCenterId
    }

}
