/*
 * Drives the game's menus, dialogs, level loading and analytics events from one MonoBehaviour that
 * registers itself as the shared UIManager.instance. Awake loads saved player data, reconciles the
 * stored bundle version and reads the sound and colour-blind options. Start locks the map and
 * works out nextAvailableLevel from saved progress. LoadLevel turns map numbers into scene indices
 * by adding lastTutorialLevel, and for non-tutorial levels also requests that level's leaderboard.
 * The start screen appears only once two flags are set: levelDoneLoading, through
 * levelInitializationFinished, and leaderboardDone, through WaitForLeaderboard or its 8-second
 * timeout. ShowSagaMap shows a loading screen while an FB connection or a PlayFab save finishes,
 * each with its own timeout coroutine; the dialog methods toggle GameObjects, pause Main through
 * EasyTouch and gameState, and log an event tagged with the level number minus the tutorial
 * scenes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine.UI;

using Opencoding.CommandHandlerSystem;
using DG.Tweening;
using Fabric.Crashlytics;

/// <summary>
/// The first instance to run Awake becomes UIManager.instance; a later instance still runs all of
/// its own setup but does not replace the shared reference.
/// </summary>
public class UIManager : MonoBehaviour
{
		//Logic to lose and win, if matches must be squished or are immeditely resolved, full grid
		//loses or extends the board, and the direction gems move when swiping
		public bool matchesRequireSquishing = true;
		/// <summary>
		/// This flag and the two beside it are only flipped here, by the console commands near the
		/// end of the class; the messages those commands log say the change applies from the next
		/// level.
		/// </summary>
		public bool gemsMoveAllTheWay = true;
		public bool gridShufflesWhenFull = true;

		public GameObject winScreen;
		public LeaderboardPanelScript winScreenLeaderboardPanelScript;
		public GameObject loseScreen;
		public GameObject startScreen;
		public LeaderboardPanelScript startScreenLeaderboardPanelScript;
		public GameObject topUI;
		public GameObject nextArea;
		public GameObject nextImageA;
		public GameObject nextImageB;
		public GameObject scorePanel;
		public GameObject menuScreen;
		public GameObject sagaMap;
		public GameObject mapMenuScreen;
		public GameObject encouragementPanel;
		public GameObject playMenuScreen;
		public GameObject buyMovesScreen;
		public GameObject enjoymentDialog;
		public GameObject feedbackDialog;
		public GameObject feedbackSentDialog;
		public GameObject ratingsDialog;
		public GameObject tutorialUI;
		public Text levelText;
		public GameObject fpsObject;
		public GameObject counterObject;
		public GameObject TxtcounterObject;
		public GameObject endTutorialScreen;
		public Text tutorialText;
		public Text tutorialTextBottom;
		public GameObject tutorialSwipingHandImage;
		/// <summary>
		/// Scene index of the last tutorial scene, subtracted from Application.loadedLevel
		/// throughout to get the player-facing level number: with 4 here, scene 9 shows as Level 5
		/// and is logged as level_005.
		/// </summary>
		public int lastTutorialLevel;
		/// <summary>
		/// LoadLevel treats scene numbers at or below this as tutorial steps, with a "Tutorial n/m"
		/// label and no leaderboard request; the leaderboard wait decides on lastTutorialLevel
		/// instead, so the two thresholds are checked separately.
		/// </summary>
		public int lastIntroTutorialLevel;
		public GameObject topUIMenuButton;
		public GameObject topUINumMoves;
		public GameObject gameStartScreen;
		public GameObject startScreenDialog;
		public GameObject loadingScreen;
		public GameObject loadingScreenToGame;
		public GameObject MovesPurchaseSuccessDialog;
		public GameObject FailedPurchaseDialog;
		public GameObject LoadingDialogDuringPurchase;
		public GameObject ConfirmExitLevelDialog;
		public GameObject BuyLivesDialog;
		public GameObject BuyLivesSuccessDialog;
		/// <summary>
		/// Set by ShowFailedPurchaseScreen and read, then cleared, by HideFailedPruchasedScreen,
		/// which reopens the buy-moves screen when it is true.
		/// </summary>
		public bool ShowBuyMovesAfterFailedDialog;

		public AudioClip slidingSound;
		public AudioClip poppingSound;
		public AudioClip matchingSound;
		public AudioClip multiMatchSound;
		public AudioClip losingSound;
		public AudioClip winningSound;
		public AudioClip buttonClickSound;

		/// <summary>
		/// Filled in by Awake from the saved options; a missing option counts as on.
		/// </summary>
		public bool areSFXon;
		public AudioSource musicAudioSource;

		public bool isColorBlindModeOn;

		/// <summary>
		/// When true, each path that shows the map ends by starting WaitForMapIndicatorBeforeMove,
		/// either directly or after the map-update or save wait (or its timeout) finishes.
		/// </summary>
		public bool progressWasMade;


		private Main main;
		private TrackedBundleVersionInfo currentRunningVersion;

		//Very important, which levels are currently unlocked for the user
		public int nextAvailableLevel;
		/// <summary>
		/// Both LockAllLevels and UnlockAllLevels set this to true; Start resets it to false
		/// straight after its own LockAllLevels call.
		/// </summary>
		public bool levelsDebugLockedOrUnlocked;

		//A debug feature where we take screenshots of all the levels and save them to files
		public bool capturingScreenshots;
		/// <summary>
		/// TakeScreenshotOfLoadedLevel sets this and LoadNextLevelForScreenshot clears it, so it
		/// marks whether the scene now loaded has been captured during a capturingScreenshots run.
		/// </summary>
		public bool thisLevelWasScreenshot;
		/// <summary>
		/// Chosen just before ConfirmExitLevelDialog opens, because that one dialog serves both the
		/// exit-to-map and the restart button; ShowSagaMapFromConfirmExitLevelDialog reads it to
		/// pick which one to carry out.
		/// </summary>
		public bool restartGameAfterConfirmExitLevelDialog;

		/// <summary>
		/// The two gates for the start screen, both cleared by LoadLevel;
		/// checkForDoneLoadLevelAndLeaderboardBeforeStartLevel shows the screen only once both are
		/// true and the loaded scene is past the tutorial.
		/// </summary>
		private bool levelDoneLoading;
		private bool leaderboardDone;

		//Animations
		//Current Screen Animation Objects
		protected GameObject screenToAnimate;
		/// <summary>
		/// These interior panels are what the animations move; screenToAnimate, declared just
		/// above, remembers the last one chosen so doneAnimateOutScreen can tell which outer screen
		/// to switch off.
		/// </summary>
		public GameObject winScreenInteriorDialog;
		public GameObject loseScreenInteriorDialog;
		public GameObject buyMovesScreenInteriorDialog;
		
		//Background image
		public GameObject backgroundQuadImage;
		/// <summary>
		/// Hidden whenever the start screen or the map is shown, and toggled by the
		/// toggleBackgroundQuad console command.
		/// </summary>
		public GameObject backgroundQuadObject;

		/////////////////////////////////////////////
		/// Command Line                      ///////
		/////////////////////////////////////////////

		public void toggleObjectActive(GameObject go )
		{
			// Flips the object's own active flag, so an object whose parent is inactive stays
			// hidden even after it is switched on here.
			if( go.activeSelf )
			{
				go.SetActive(false);
			}
			else
			{
				go.SetActive(true);
			}
		}
		
		/////////////////////////////////////////////
		/// Command Line Functions            ///////
		/////////////////////////////////////////////
		
		
		//toggle the top bar
		[CommandHandler]
		public void toggleTopBar()
		{
			// Like the two commands below, this is exposed to the command console because Awake
			// registers this instance with CommandHandlers.
			toggleObjectActive(topUI);
		}
		
		//toggle the bottom tool bar
		[CommandHandler]
		public void toggleNextArea()
		{
			toggleObjectActive(nextArea);
		}
		
		//toggle the background quad
		[CommandHandler]
		public void toggleBackgroundQuad()
		{
			toggleObjectActive(backgroundQuadObject);
		}

		protected static UIManager _instance;
		public static UIManager instance
		{
			get{ return _instance; }
			set{ _instance = value; }
		}
		/// <summary>
		/// Static and written nowhere in this class; many analytics events attach it as a string
		/// under the "FPS" key.
		/// </summary>
		public static float FPS = 0;

		/// <summary>
		/// Saved data must be loaded before anything here reads MyPlayerPrefs, so the two load
		/// calls come first and the version, sound and colour-blind checks follow.
		/// </summary>
		void Awake()
		{
			if( _instance == null )
			{
				instance = this;
			}
			Application.targetFrameRate = 60;

			currentRunningVersion = new TrackedBundleVersion().current;

			Debug.Log("version num: " + currentRunningVersion.ToString());
			// Loads local player data and then restores the last account; every later HasKey and
			// GetCollectionInt lookup depends on these two calls having run.
			MyPlayerPrefs.LoadPlayerDataFromPlayerPrefs( ); //load local data
			MyPlayerPrefs.RestoreLastPlayer( ); // load local account data and fb if restoring last account


            //Check and set app version
            if (MyPlayerPrefs.HasKey("BundleVersion")) //load the previous version number from local version
            {
                // previous version exists
                //if this is a new version, then load the version setup values
                String previousVersion = MyPlayerPrefs.GetString("BundleVersion");
                // The stored version string is rewritten only when the running build compares
                // greater; an equal or older build leaves it untouched and skips the save.
                if (currentRunningVersion > previousVersion)
                {
                    //Right now we are not forcing people to reset, so we will set
                    //the progress as is for whatever has been unlocked before
                    MyPlayerPrefs.SetString("BundleVersion", currentRunningVersion.ToString());
                    //don't call BackEndManager save player data because it does not even try if internet is not available
                    MyPlayerPrefs.SavePlayerDataInPlayerPrefs(); 
                }
            }
            else
            {
                // previous version does NOT exist
                //save the new version number
                MyPlayerPrefs.SetString("BundleVersion", currentRunningVersion.ToString());
                //don't call BackEndManager save player data because it does not even try if internet is not available
                MyPlayerPrefs.SavePlayerDataInPlayerPrefs(); 
            }

			//Sound Options
			if( MyPlayerPrefs.HasCollectionInt( "Options", MyPlayerPrefs.OPTION_MUSIC ) )
			{
				// Music is muted only by a stored 0; any other stored value, or no stored value,
				// leaves it playing.
				if( MyPlayerPrefs.GetCollectionInt( "Options", MyPlayerPrefs.OPTION_MUSIC ) == 0 )
				{
					musicAudioSource.mute = true;
				}
				else
				{
					musicAudioSource.mute = false;
				}
			}
			else
			{
				musicAudioSource.mute = false;
			}
			
			// Sound effects follow the same rule as music: only a stored 0 turns them off.
			if( MyPlayerPrefs.HasCollectionInt( "Options", MyPlayerPrefs.OPTION_SFX ) )
			{
				if( MyPlayerPrefs.GetCollectionInt( "Options", MyPlayerPrefs.OPTION_SFX ) == 0 )
				{
					areSFXon = false;
				}
				else
				{
					areSFXon = true;
				}
			}
			else
			{
				areSFXon = true;
			}
			
			if( MyPlayerPrefs.HasCollectionInt( "Options", MyPlayerPrefs.OPTION_COLORBLIND ) )
			{
				if( MyPlayerPrefs.GetCollectionInt( "Options", MyPlayerPrefs.OPTION_COLORBLIND ) == 1)
				{
					isColorBlindModeOn = true;
				}
				else
				{
					isColorBlindModeOn = false;
				}
			}
			else
			{
				// Music and sound effects default to on when their options are missing, but only
				// an explicit 1 turns colour-blind mode on.
				isColorBlindModeOn = false;
			}
			
			
			// Locks the screen to portrait before the first screen is shown.
			Screen.orientation = ScreenOrientation.Portrait;
			
			//initialize commnad handlers
			CommandHandlers.RegisterCommandHandlers( this );
			
			// The level label shows only in debug builds; LoadLevel still writes text into it
			// either way.
			if( Debug.isDebugBuild )
			{
				levelText.gameObject.SetActive(true);
			}
			else
			{
				levelText.gameObject.SetActive(false);
			}

			// Clears both start-screen gates and the animation target so no earlier value can open
			// the start screen early.
			levelDoneLoading = false;
			leaderboardDone = false;
			screenToAnimate = null;
		}

		// Use this for initialization
		void Start()
		{
			// LockAllLevels sets nextAvailableLevel to 1 and shows the map through
			// ShowSagaMapWithoutLoad; InitUIManagerWithPlayerData then recomputes
			// nextAvailableLevel from saved progress and shows the play menu. Main is still unset
			// here, so the grid and touch steps in ShowSagaMapWithoutLoad are skipped.
			if( BackEndManager.ShowDebug )
				Debug.Log("UIManager is locking all levels");
			// LockAllLevels also sets levelsDebugLockedOrUnlocked, which is why it is reset to
			// false on the next lines.
			LockAllLevels( ); //start by locking all levels
			progressWasMade = false;
			levelsDebugLockedOrUnlocked = false;
			InitUIManagerWithPlayerData( true );
		}
		
		public void ShowMapHideTutorial( )
		{
			sagaMap.SetActive( true );
			tutorialUI.SetActive( false );
		}
		
		public void HideMap( )
		{
			sagaMap.SetActive( false );
		}
		
		public void HideMapShowTutorial( )
		{
			sagaMap.SetActive( false );
			tutorialUI.SetActive( true );
		}
		
		/// <summary>
		/// Works out nextAvailableLevel, a map number, from the saved tutorial flag and
		/// HighestLevelWon, a scene index; only a call from Start also refreshes the map and opens
		/// the play menu.
		/// </summary>
		public void InitUIManagerWithPlayerData( bool calledFromStart )
		{
			SagaMapScript sagaMapScript = sagaMap.GetComponent<SagaMapScript>( );
			if (BackEndManager.ShowDebug)
				Debug.Log ("InitUIManagerWithPlayerData: MyPlayerPrefs.HasKey (TutorialCompleted) -> " + MyPlayerPrefs.HasKey ("TutorialCompleted"));

			// Progress counts only when TutorialCompleted is stored as 1; otherwise
			// nextAvailableLevel keeps whatever value it already had.
			if( MyPlayerPrefs.HasKey( "TutorialCompleted" ) && MyPlayerPrefs.GetInt( "TutorialCompleted" ) == 1)
			{
				int highestLevelWon;
				int highestLevelWonNonTutorial;
				if( MyPlayerPrefs.HasKey( "HighestLevelWon" ) )
				{
					highestLevelWon = MyPlayerPrefs.GetInt( "HighestLevelWon" );
					highestLevelWonNonTutorial = highestLevelWon - lastTutorialLevel;
					// Example: lastTutorialLevel 4, HighestLevelWon 9, levelCount 30 gives a
					// non-tutorial 5, and since 10 < 30 the next level is 6. If the highest win is
					// already the last scene (29), the next level stays at 25, the last one.
					if( highestLevelWon+1 < Application.levelCount )
					{
						nextAvailableLevel = highestLevelWonNonTutorial+1;
					}
					else
					{
						nextAvailableLevel = highestLevelWonNonTutorial;
					}
				}
				else
				{
					highestLevelWon = lastTutorialLevel+1;
					highestLevelWonNonTutorial = 1;
					nextAvailableLevel = 1;
				}
				if( calledFromStart )
				{
					sagaMapScript.UpdateMapStatus( );
					ShowPlayMenuScreen( );
				}
			}
			else
			{
				if( BackEndManager.ShowDebug )
					Debug.Log ("InitUIManagerWithPlayerData: Tutorial was not completed");
				if( calledFromStart )
				{
					ShowPlayMenuScreen( );
				}
			}
		}
		
		/// <summary>
		/// Sets the background quad's sort order and sorting layer; LoadLevel calls this with 3 and
		/// "PuzzleGrid" before loading a tutorial step.
		/// </summary>
		public void setBackgroundImageDrawOrder( int order, string layer )
		{
			// sets the individually specified bg image to the specified draw order from the script
			Renderer rend = backgroundQuadImage.GetComponent<Renderer>( );
			rend.sortingOrder = order;
			rend.sortingLayerName = layer;
		}
		
		/// <summary>
		/// Unity calls this after each scene load with the new scene's index; scene 0 is skipped,
		/// and for any other scene Main is looked up again by tag because it comes from the newly
		/// loaded scene.
		/// </summary>
		public void  OnLevelWasLoaded( int level )
		{
			if(level > 0)
			{
				main = GameObject.FindGameObjectWithTag("MainGameObject").GetComponent<Main>( );
				
				menuScreen.SetActive( false );
				mapMenuScreen.SetActive( false );
				endTutorialScreen.SetActive( false );
				// Main is marked uninitialized and loading before its init coroutine starts; the
				// coroutine is run by this component, not by Main.
				main.initializationIsComplete = false;
				main.gameState = Main.GameState.loading;
				StartCoroutine( main.InitializeGameVariablesCoroutine( ) );
			
			}
		}
		
		/// <summary>
		/// Sets the level-loaded gate and runs the shared check, which opens the start screen only
		/// if the leaderboard gate is already set.
		/// </summary>
		public void levelInitializationFinished()
		{
			levelDoneLoading = true;
			checkForDoneLoadLevelAndLeaderboardBeforeStartLevel( );
		}
		
		/// <summary>
		/// Hides the game UI and the map, writes the player-facing level number, and slides the
		/// start dialog in; swipes stay off and Main stays in startScreen until StartPlayingGame
		/// finishes its animation.
		/// </summary>
		public void ShowStartScreen( )
		{
			EasyTouch bgtouches = main.GetComponent<EasyTouch>();
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
			Debug.Log("ShowStartScreen loaded level is: " + Application.loadedLevel + " lastTutorialLevel is: "+lastTutorialLevel);
			loadingScreenToGame.SetActive(false);
			winScreen.SetActive( false );
			loseScreen.SetActive( false );
			topUI.SetActive( false );
			nextArea.SetActive( false );
			main.ShowGrid( false );
			backgroundQuadObject.SetActive( false );
			tutorialText.text = string.Empty;
			tutorialTextBottom.text = string.Empty;
			HideMap( );
			tutorialUI.SetActive( false );
			startScreen.GetComponent<GoalScript>( ).levelNumText.text = "Level "+nonTutorialLoadedLevel;
			
			startScreen.SetActive( true );
			// The dialog starts 640 units up and drops to 0 over 0.4 s with an OutBack ease, so it
			// overshoots a little and settles.
			Vector3 startPosition = new Vector3( startScreenDialog.transform.localPosition.x, 640, 0);
			startScreenDialog.transform.localPosition = startPosition;
			startScreenDialog.transform.DOLocalMoveY( 0, 0.40f ).SetEase( DG.Tweening.Ease.OutBack );	
			bgtouches.enabled = false;
			main.gameState = Main.GameState.startScreen;
		}
		
		/// <summary>
		/// Called from the start screen's play button: it either asks for lives or animates the
		/// dialog out and hands over to endStartScreenAnimation.
		/// </summary>
		public void StartPlayingGame( )
		{
			EasyTouch bgtouches = main.GetComponent<EasyTouch>();
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("startScreen_startPlayingButton_pressed", new Dictionary<string,string>{{"FPS",FPS.ToString()},{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
			
			// Only a stored Lives value of exactly 0 blocks play; a missing Lives key lets the
			// level start.
			if( MyPlayerPrefs.HasKey( "Lives" ) && MyPlayerPrefs.GetInt( "Lives" ) == 0)
			{
				ShowBuyLivesDialog( );
				return;
			}
			
			// The dialog moves to -1000 over 0.3 s, and the sequence callback runs
			// endStartScreenAnimation only after the slide ends, so the board appears once the
			// dialog has left.
			Sequence mySequence = DOTween.Sequence();
			mySequence.Append(startScreenDialog.transform.DOLocalMoveY( -1000, 0.3f ).SetEase( DG.Tweening.Ease.InBack ));
			mySequence.AppendCallback( endStartScreenAnimation );
			mySequence.Play ();
		}
		
		/// <summary>
		/// Slides an interior panel in from 640 to 0. Any screen other than the win or lose screen
		/// animates the buy-moves panel, so only those three screens animate correctly here.
		/// </summary>
		public void animateInScreen( GameObject screen )
		{
			screen.SetActive( true );
			// screenToAnimate is set here so that doneAnimateOutScreen can later tell which outer
			// screen to switch off.
			if( screen == winScreen )
			{
				screenToAnimate = winScreenInteriorDialog;
			}
			else if( screen == loseScreen )
			{
				screenToAnimate = loseScreenInteriorDialog;
			}
			else
			{
				screenToAnimate = buyMovesScreenInteriorDialog;
			}
			
			Vector3 startPosition = new Vector3( screenToAnimate.transform.localPosition.x, 640, 0);
			screenToAnimate.transform.localPosition = startPosition;
			screenToAnimate.transform.DOLocalMoveY( 0, 0.40f ).SetEase( DG.Tweening.Ease.OutBack );	
		}
		
		/// <summary>
		/// Slides the panel down to -1000 and then calls doneAnimateOutScreen; any screen other
		/// than winScreen is treated as the lose screen.
		/// </summary>
		public void animateOutScreen( GameObject screen )
		{
			
			if( screen == winScreen )
			{
				screenToAnimate = winScreenInteriorDialog;
			}
			else
			{
				screenToAnimate = loseScreenInteriorDialog;
			}
			
			Sequence mySequence = DOTween.Sequence();
			mySequence.Append(screenToAnimate.transform.DOLocalMoveY( -1000, 0.3f ).SetEase( DG.Tweening.Ease.InBack ));
			mySequence.AppendCallback( doneAnimateOutScreen );
			mySequence.Play ();
		}
		
		public void doneAnimateOutScreen( )
		{
				
				// Switches off winScreen when the stored panel is the win panel, and loseScreen
				// for any other stored panel, including the buy-moves panel.
				if( screenToAnimate != null )
				{
					if( screenToAnimate == winScreenInteriorDialog )
					{
						winScreen.SetActive( false );
					}
					else 
					{
						loseScreen.SetActive( false );
					}
					
				}
		}
		
		/// <summary>
		/// Leaves the start screen and shows the board. The score is reset before the score and
		/// move scripts enter game state, and the run ends with swipes enabled and Main in noInput,
		/// the same state UnpauseGameAndEnableSwipes restores.
		/// </summary>
		public void endStartScreenAnimation( )
		{
			EasyTouch bgtouches = main.GetComponent<EasyTouch>();

			startScreen.SetActive( false );
			winScreen.SetActive( false );
			loseScreen.SetActive( false );
			endTutorialScreen.SetActive( false );
			HideMap( );
			
			// Runs before the inGameState flags are set, so the scripts count from a fresh score.
			main._scoreScript.InitializeScoreStatus( );
			
			main._scoreScript.inGameState = true;
			main._numMovesScript.inGameState = true;
			
			scorePanel.SetActive( true );
			topUI.SetActive( true );
			topUIMenuButton.SetActive( true );
			topUINumMoves.SetActive(true);
			nextArea.SetActive( true );

			main.ShowGrid( true );
			main.drawFullBackgroundTexture( true );
			tutorialText.text = main.tutorialString;
			bgtouches.enabled = true;
			main.gameState = Main.GameState.noInput;
		}
		
		/// <summary>
		/// Reloads the current scene through LoadLevel, so the start screen appears again once both
		/// gates are set; the flag asks BackEndManager to reuse the leaderboard it already has.
		/// </summary>
		public void RestartGame( )
		{
			// Set before LoadLevel because LoadLevel itself requests a leaderboard for any
			// non-tutorial level.
			BackEndManager.UseAlreadyLoadedLeaderboard = true;
			if(BackEndManager.ShowDebug)
				Debug.Log("Restarting game: no new leaderboard needs to be loaded");
			LoadLevel( Application.loadedLevel );
			
		}
		
		/// <summary>
		/// Opens the play menu and decides whether it shows the FB button.
		/// </summary>
		public void ShowPlayMenuScreen( )
		{
			bool playerIsLoggedInToFB = false;
			bool tutorialIsCompleted = false;

			if( MyPlayerPrefs.HasKey( "UserIsLoggedInFB" ) && MyPlayerPrefs.GetInt( "UserIsLoggedInFB" ) == 1 )
				playerIsLoggedInToFB = true;
			
			if( MyPlayerPrefs.HasKey( "TutorialCompleted" ) && MyPlayerPrefs.GetInt( "TutorialCompleted" ) == 1 )
				tutorialIsCompleted = true;
			
			// The FB button shows only when the tutorial is complete and the player is not yet
			// logged in to FB.
			if( playerIsLoggedInToFB || !tutorialIsCompleted )
			{
				playMenuScreen.GetComponent<FbButtonScript>().HideFBButton( );
			}
			else
			{
				playMenuScreen.GetComponent<FbButtonScript>().ShowFBButton( );
			}
			playMenuScreen.SetActive( true );
		}
		
		/// <summary>
		/// Shows the map immediately, with no save, FB wait or tutorial check, and hides all other
		/// screens; TutorialCompleted and LockAllLevels use this.
		/// </summary>
		public void ShowSagaMapWithoutLoad( )
		{
			///called when the tutorial is over
			SagaMapScript sagaMapScript = sagaMap.GetComponent<SagaMapScript>( );
			sagaMapScript.RecenterMap = true;
			sagaMapScript.RecenterMapDisplay();
			
			ShowMapHideTutorial( );
			startScreen.SetActive( false );
			winScreen.SetActive( false );
			loseScreen.SetActive( false );
			endTutorialScreen.SetActive( false );
			
			menuScreen.SetActive( false );
			mapMenuScreen.SetActive( false );
			playMenuScreen.SetActive( false );
			
			topUI.SetActive( false );
			nextArea.SetActive( false );
			
			// Main is unset until a level scene has loaded, so the grid and touch changes are
			// skipped before then.
			if( main != null )
			{
				main.ShowGrid( false );
				main.GetComponent<EasyTouch>().enabled = false;
			}
			
			backgroundQuadObject.SetActive( false );
			levelText.text = string.Empty;
			// If time has been stopped, this sets it running again so the map can animate.
			if(Time.timeScale == 0)
				Time.timeScale = 1;
			
		}
		
		/// <summary>
		/// levelNum is the map button's number; LoadLevel adds the tutorial offset because the map
		/// is active when the button is pressed.
		/// </summary>
		public void LoadLevelFromMap( int levelNum )
		{
			String levelButtonPressedEvent = "map_levelButton" + levelNum + "_pressed";
			
			bool tutorialIsCompleted = false;
			int highestLevelWonNonTutorial = 0;
			
			if( MyPlayerPrefs.HasKey( "HighestLevelWon" ) )
			{
				highestLevelWonNonTutorial = MyPlayerPrefs.GetInt( "HighestLevelWon" )-lastTutorialLevel;
			}
			if( MyPlayerPrefs.HasKey( "TutorialCompleted" ) && MyPlayerPrefs.GetInt( "TutorialCompleted" ) == 1 )
				tutorialIsCompleted = true;
			
            AnalyticsManager.logEventWithParameters(levelButtonPressedEvent, new Dictionary<string, string>{{"tutorial_completed",tutorialIsCompleted.ToString()},{"highestLevelWon",highestLevelWonNonTutorial.ToString()},{"FPS",FPS.ToString()}});
			
			LoadLevel( levelNum );
		}
		
		/// <summary>
		/// Logs the play-button press, shows the map, and then logs the frame rate seen on the map.
		/// </summary>
		public void ShowSagaMapFromPlayScreen( )
		{
			bool tutorialIsCompleted = false;
			int highestLevelWonNonTutorial = 0;
			
			if( MyPlayerPrefs.HasKey( "HighestLevelWon" ) )
			{
				highestLevelWonNonTutorial = MyPlayerPrefs.GetInt( "HighestLevelWon" )-lastTutorialLevel;
			}
			if( MyPlayerPrefs.HasKey( "TutorialCompleted" ) && MyPlayerPrefs.GetInt( "TutorialCompleted" ) == 1 )
				tutorialIsCompleted = true;
			
            AnalyticsManager.logEventWithParameters("PlayScreen_playButton_pressed", new Dictionary<string, string>{{"tutorial_completed",tutorialIsCompleted.ToString()},{"highestLevelWon",highestLevelWonNonTutorial.ToString()}});
			
			ShowSagaMap( );
            AnalyticsManager.logEventWithParameters("Map_FPS", new Dictionary<string,string>{{"FPS",FPS.ToString()}});
			
		}
		
		/// <summary>
		/// Picks one of three routes in priority order: an FB connection in progress (which needs
		/// the device online), then a pending local save, then a plain display. In each route a
		/// missing TutorialCompleted key loads the tutorial instead of the map; the check is for
		/// the key alone, not its value. After the route runs, every other screen is hidden.
		/// </summary>
		public void ShowSagaMap( )
		{
			SagaMapScript sagaMapScript = sagaMap.GetComponent<SagaMapScript>();
			bool playerIsConnectingToFB = false;
			
			// Read before any branch so that the save route depends on the state at entry.
			bool saveIsNeeded = MyPlayerPrefs.SaveNeeded( );
			
			if( BackEndManager.IsDeviceConnectedToInternet( ) && BackEndManager.PlayerConnectingToFB )
			{
				playerIsConnectingToFB = true;
			}
			
			
			// The map's update flag is cleared before WaitForMapUpdate starts, so the wait lasts
			// until the map script sets it again or the 8-second timeout hides the loading screen.
			if( playerIsConnectingToFB )
			{
				sagaMapScript.isMapUpdated = false;
				loadingScreen.SetActive( true );
				StartCoroutine( WaitForMapUpdate() );
				
				// HideMapShowTutorial runs before LoadLevel(0), so LoadLevel sees the map inactive
				// and maps 0 to scene 1, the first tutorial step.
				if( !MyPlayerPrefs.HasKey( "TutorialCompleted" ) )
				{
					HideMapShowTutorial( );
					LoadLevel( 0 ); //load tutorial
					playMenuScreen.SetActive( false );
				}
				else
				{
					sagaMapScript.RecenterMapDisplay();
					ShowMapHideTutorial( );
				}
			}
			else if( saveIsNeeded )
			{
				// Only this route and the FB route show the loading screen; their wait coroutines,
				// or the timeouts, hide it again.
				loadingScreen.SetActive( true );
				// The done flag is cleared before the save starts, so WaitForSave waits for this
				// save rather than seeing a result left over from an earlier one.
				BackEndManager.SaveToPlayFabIsDone = false;
				BackEndManager.SavePlayerDataToPlayFab( );
				if( !MyPlayerPrefs.HasKey( "TutorialCompleted" ) )
				{
					HideMapShowTutorial( );
					LoadLevel( 0 ); //load tutorial
					playMenuScreen.SetActive( false );
				}
				else
				{
					sagaMapScript.RecenterMapDisplay();
					ShowMapHideTutorial( );
				}
				// Started after the save request, so the loading screen stays up until
				// BackEndManager reports the save done or 5 seconds pass.
				StartCoroutine( WaitForSave( ) );
			}
			else
			{
				// Only this route starts the map indicator directly; the other two start it from
				// their wait coroutines.
				if( !MyPlayerPrefs.HasKey( "TutorialCompleted" ) )
				{
					HideMapShowTutorial( );
					LoadLevel( 0 ); //load tutorial
					playMenuScreen.SetActive( false );
				}
				else
				{
					sagaMapScript.RecenterMapDisplay();
					ShowMapHideTutorial( );
					//animation in the map
					if( progressWasMade )
						StartCoroutine( WaitForMapIndicatorBeforeMove( ) );
					
				}
			}
			
			// These hides run after every route, including the tutorial route, so the play menu is
			// switched off a second time there.
			startScreen.SetActive( false );
			winScreen.SetActive( false );
			loseScreen.SetActive( false );
			endTutorialScreen.SetActive( false );
			
			menuScreen.SetActive( false );
			mapMenuScreen.SetActive( false );
			playMenuScreen.SetActive( false );
			
			topUI.SetActive( false );
			nextArea.SetActive( false );
			
			// Main can still be unset when the map opens before any level has loaded.
			if( main != null )
			{
				main.ShowGrid( false );
				main.GetComponent<EasyTouch>().enabled = false;
			}
			
			backgroundQuadObject.SetActive( false );
			levelText.text = string.Empty;
			if(Time.timeScale == 0)
				Time.timeScale = 1;
			
		}
		
		/// <summary>
		/// Waits frame by frame until the map script reports it is updated, with
		/// WaitUntilTimeOutForMap running alongside; the timeout hides the loading screen but does
		/// not stop this loop.
		/// </summary>
		IEnumerator WaitForMapUpdate( )
		{
		
			SagaMapScript sagaMapScript = sagaMap.GetComponent<SagaMapScript>();
			
			// Runs alongside the polling loop below rather than before it.
			StartCoroutine( WaitUntilTimeOutForMap( ) );
			
			if( BackEndManager.ShowDebug )
				Debug.Log( "waiting for map" );
			while( sagaMapScript.isMapUpdated == false )
			{
				yield return null;
			}
			if( BackEndManager.ShowDebug )
				Debug.Log( "done waiting for map" );
			
			loadingScreen.SetActive( false );
			
			if( progressWasMade )
				StartCoroutine( WaitForMapIndicatorBeforeMove( ) );
			
			//this is done to recenter the map again, when we were waiting for the trophies to download
			//sometimes happens when loading the map before logging in to FB and Playfab
			sagaMapScript.isMapUpdated = true;
			sagaMapScript.RecenterMap = true;
		}
		
		/// <summary>
		/// After 8 seconds, if the map has still not updated, hides the loading screen and, when
		/// progress was made, starts the indicator move.
		/// </summary>
		IEnumerator WaitUntilTimeOutForMap( )
		{
			SagaMapScript sagaMapScript = sagaMap.GetComponent<SagaMapScript>();
			
			
			yield return new WaitForSeconds( 8 );
			
			if( sagaMapScript.isMapUpdated == false )
			{
				if( BackEndManager.ShowDebug )
				{
					Debug.Log( "Map load timeout: waited for 8 seconds");
					Debug.Log( "Map timeout: user connecting to fb "+ BackEndManager.PlayerConnectingToFB);
				}
				
				loadingScreen.SetActive( false );
				
				if( progressWasMade )
					StartCoroutine( WaitForMapIndicatorBeforeMove( ) );
				
			}
		}
		
		/// <summary>
		/// Stops any current indicator animation, waits half a second, logs the highest
		/// non-tutorial level won if one is stored, and then moves the indicator to the new level.
		/// </summary>
		IEnumerator WaitForMapIndicatorBeforeMove( )
		{
			SagaMapScript sagaMapScript = sagaMap.GetComponent<SagaMapScript>();
			int highestLevelWonNonTutorial = 0;
			if( BackEndManager.ShowDebug )
				Debug.Log("SagaMapScript: waiting 0.5s before map indicator move");
			sagaMapScript.mapIndicator.KillAnimation();
			yield return new WaitForSeconds( 0.5f );
			
			if( MyPlayerPrefs.HasKey( "HighestLevelWon" ) )
			{
				highestLevelWonNonTutorial = MyPlayerPrefs.GetInt( "HighestLevelWon" )-lastTutorialLevel;
				
                AnalyticsManager.logEventWithParameters("Moving_Map_Indicator", new Dictionary<string, string>{{"highestLevelWon",highestLevelWonNonTutorial.ToString()}});
			}
			
			sagaMapScript.MoveMapIndicatorToNewLevel();
		}
		
		/// <summary>
		/// Same shape as WaitForMapUpdate but polls BackEndManager.SaveToPlayFabIsDone, with a
		/// 5-second timeout running alongside.
		/// </summary>
		IEnumerator WaitForSave( )
		{
			StartCoroutine( WaitUntilTimeOutForSave( ) );
			
			if( BackEndManager.ShowDebug )
				Debug.Log( "waiting for save" );
			while( BackEndManager.SaveToPlayFabIsDone == false )
			{
				yield return null;
			}
			if( BackEndManager.ShowDebug )
				Debug.Log( "done waiting for save" );
			
			loadingScreen.SetActive( false );
			
			if( progressWasMade )
				StartCoroutine( WaitForMapIndicatorBeforeMove( ) );
		}
		
		/// <summary>
		/// After 5 seconds an unfinished save no longer holds the loading screen; the save itself
		/// is left to finish on its own.
		/// </summary>
		IEnumerator WaitUntilTimeOutForSave( )
		{
			yield return new WaitForSeconds( 5 );
			
			if( !BackEndManager.SaveToPlayFabIsDone )
			{
				if( BackEndManager.ShowDebug )
					Debug.Log( "Save timeout: waited for 5 seconds");
				
				loadingScreen.SetActive( false );
				
				if( progressWasMade )
					StartCoroutine( WaitForMapIndicatorBeforeMove( ) );
				
			}
		}
		
		/// <summary>
		/// Marks Main as loading and loads the next scene index, clamped to the last scene: with
		/// levelCount 30 and scene 29 loaded, scene 29 loads again.
		/// </summary>
		public void LoadNextLevel( )
		{
			main.initializationIsComplete = false;
			main.gameState = Main.GameState.loading;
			
			int levelNum;
			int loadLevelNum = Application.loadedLevel+1;
			// levelCount - 1 is the last valid scene index.
			if( loadLevelNum >= Application.levelCount)
			{
				loadLevelNum = Application.levelCount-1;
			}
			levelNum = loadLevelNum-lastTutorialLevel;
			
			
			
			LoadLevel( loadLevelNum );
			
		}
		
		/// <summary>
		/// nextAvailableLevel is a map number; LoadLevel adds lastTutorialLevel to it only while
		/// the map is active.
		/// </summary>
		public void LoadNextAvailableLevel( )
		{
			LoadLevel( nextAvailableLevel );
		}
		
		/// <summary>
		/// Takes a map number when the map is active and a scene index otherwise, with 0 meaning
		/// the first tutorial step. Tutorial steps load straight away; other levels reset the
		/// start-screen gates, request the level's leaderboard, show the loading screen and start
		/// WaitForLeaderboard.
		/// </summary>
		public void LoadLevel( int levelNum )
		{
			// Computed from the raw argument; the map branch below computes it again once the
			// offset has been added.
			int nonTutorialLevel = levelNum-lastTutorialLevel;
			String analyticsLevelString;
			int highestLevelWonNonTutorial = 0;
			
			// Restarts time in case a menu left it stopped.
			Time.timeScale = 1;
			
			// 0 loads scene 1; when the map menu is open, the map is swapped for the tutorial UI.
			if( levelNum == 0 ) // load tutorial screen instead of normal screen
			{
				levelNum = 1; //will now be level 1
				if( mapMenuScreen.activeSelf )
				{
					HideMapShowTutorial( );
				}
			}
			else if( sagaMap.activeSelf && levelNum > 0 ) // offset the level num to be higher so that it is the proper level!
			{
				// Example: with lastTutorialLevel 4, map level 3 becomes scene 7 and
				// nonTutorialLevel stays 3.
				levelNum = levelNum + lastTutorialLevel;
				
				nonTutorialLevel = levelNum-lastTutorialLevel;
			
				// Map levels 7, 9 and 21 load scenes 5, 6 and 7 instead of the offset scene, while
				// nonTutorialLevel keeps the map number; the tutorial-threshold checks below then
				// compare the remapped scene number.
				if( nonTutorialLevel == 7 )
				{
					levelNum = 5;
				}
				else if( nonTutorialLevel == 9 )
				{
					levelNum = 6;
				}
				else if( nonTutorialLevel == 21 )
				{
					levelNum = 7;
				}
				
			}
			
			// Read only for the analytics events; a missing key logs 0.
			if( MyPlayerPrefs.HasKey( "HighestLevelWon" ) )
			{
				highestLevelWonNonTutorial = MyPlayerPrefs.GetInt( "HighestLevelWon" )-lastTutorialLevel;
			}

			
			// Tutorial steps take this branch: every menu screen is hidden and the scene loads
			// with no leaderboard request.
			if( levelNum <= lastIntroTutorialLevel )
			{
				levelText.text = "Tutorial " + levelNum + "/" + lastTutorialLevel;

				analyticsLevelString = "tutorial_loadStep" + LevelNumToString( levelNum, string.Empty );
                AnalyticsManager.logEventWithParameters(analyticsLevelString, new Dictionary<string, string>{{"tutorialLastStep",LevelNumToString( lastTutorialLevel, "level" )},{"highestLevelWon",highestLevelWonNonTutorial.ToString()}});
				
				//tutorial we don't wait
				if(BackEndManager.ShowDebug)
					Debug.Log( "UIManager LoadLevel loading tutorial, hiding all ui screens" );
				startScreen.SetActive( false );
				winScreen.SetActive( false );
				loseScreen.SetActive( false );
				endTutorialScreen.SetActive( false );
				menuScreen.SetActive( false );
				mapMenuScreen.SetActive( false );
				playMenuScreen.SetActive( false );

				// Cleared here even though the tutorial path never waits for the leaderboard,
				// since the start-screen check also needs a scene past the tutorial.
				levelDoneLoading = false;
				setBackgroundImageDrawOrder(3, "PuzzleGrid");
				Application.LoadLevel( levelNum );
				
			}
			else
			{
				// Both gates and the panel's ready flag are cleared before the leaderboard
				// request, so a result from the previous level cannot open this level's start
				// screen.
				LeaderboardPanelScript.leaderBoardReadyToView = false;
				leaderboardDone = false;
				levelDoneLoading = false;

				// The leaderboard is requested by the player-facing number as a string, not by
				// scene index.
				BackEndManager.levelToLoadLeaderBoard = nonTutorialLevel.ToString( );
				BackEndManager.ResetFlagsForLoadingScreen( );
				BackEndManager.PFGetLeaderBoardForLevelToBeLoaded( );
				Debug.Log("Showing LoadingScreen");
				// This loading screen stays up until ShowStartScreen hides it, or until a
				// screenshot is taken in capture mode.
				loadingScreenToGame.SetActive( true );
				Application.LoadLevel( levelNum );
				levelText.text = "Level " + nonTutorialLevel;
                AnalyticsManager.logEventWithParameters("level_load", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLevel, "level" )},{"highestLevelWon",highestLevelWonNonTutorial.ToString()}});
			}
			
			
			// A scene past lastTutorialLevel waits for the leaderboard; otherwise the loading
			// screen is hidden at once.
			if( levelNum > lastTutorialLevel ) // no waiting for the leaderboard in the tutorial
			{
				StartCoroutine( WaitForLeaderboard( levelNum ) );
			}
			else
			{
				loadingScreenToGame.SetActive( false );
			}
		}
		
		/// <summary>
		/// Logs whether the request came from the map menu and loads the first tutorial step.
		/// </summary>
		public void LoadTutorial( bool map_menu )
		{
            AnalyticsManager.logEventWithParameters("tutorial_load_from_menu_screen" , new Dictionary<string,string>{{"user_action_from_map",map_menu.ToString()}});
			
			LoadLevel( 0 );
		}

		/// <summary>
		/// Uses the same numbering as LoadLevel but leaves both gates unchanged, requests no
		/// leaderboard and shows no loading screen, so the start screen opens when
		/// levelInitializationFinished runs if leaderboardDone is still true from before.
		/// </summary>
		public void LoadLevelWithNoLeaderBoardRefresh( int levelNum )
		{
			//used in between levels, when the leaderboard exposed has not been exposed yet, so no need to expose again when pushing start playing
			int nonTutorialLevel = levelNum-lastTutorialLevel;
			Time.timeScale = 1;
			String analyticsLevelString;
			
			if( levelNum == 0 ) // load tutorial screen instead of normal screen
			{
				levelNum = 1; //will now be level 1
				if( mapMenuScreen.activeSelf )
				{
					HideMapShowTutorial( );
				}
			}
			else if( sagaMap.activeSelf && levelNum > 0 ) // offset the level num to be higher so that it is the proper level!
			{
				levelNum = levelNum + lastTutorialLevel;
				
				nonTutorialLevel = levelNum-lastTutorialLevel;
				
				
				if( nonTutorialLevel == 7 )
				{
					levelNum = 5;
				}
				else if( nonTutorialLevel == 9 )
				{
					levelNum = 6;
				}
				else if( nonTutorialLevel == 21 )
				{
					levelNum = 7;
				}
			}
			
			if( levelNum <= lastIntroTutorialLevel )
			{
				levelText.text = "Tutorial " + levelNum + "/" + lastTutorialLevel;
				analyticsLevelString = "tutorial_loadStep" + LevelNumToString( levelNum, string.Empty );
                AnalyticsManager.logEventWithParameters(analyticsLevelString, new Dictionary<string, string>{{"tutorialLastStep",LevelNumToString( lastTutorialLevel, "level" )}});
			}
			else
			{
				levelText.text = "Level " + nonTutorialLevel;
                AnalyticsManager.logEventWithParameters("level_load", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLevel, "level" )}});
			}


			// Loads whichever scene the branches above chose, tutorial step or not.
			Application.LoadLevel( levelNum );
		}
		
		/// <summary>
		/// Called by both gate setters and by the leaderboard timeout, so whichever sets the last
		/// gate is the one that opens the start screen.
		/// </summary>
		private void checkForDoneLoadLevelAndLeaderboardBeforeStartLevel( )
		{
			// The scene check keeps tutorial scenes from opening the start screen even when both
			// gates are set.
			if( leaderboardDone && levelDoneLoading && Application.loadedLevel > lastTutorialLevel )
			{
				ShowStartScreen( );
			}
		}
		
		/// <summary>
		/// Sets leaderboardDone once the leaderboard panel is ready, or at once when the user is
		/// not logged in to FB; levelNum is not read.
		/// </summary>
		IEnumerator WaitForLeaderboard( int levelNum )
		{
			// In the not-logged-in case this ends without running the gate check, so the start
			// screen then opens from levelInitializationFinished.
			if( BackEndManager.instance.isUserLoggedInToFB( ) == true )
			{
				leaderboardDone = false;
			}
			else
			{
				leaderboardDone = true;
				yield break;
			}
			
			// The timeout runs alongside the wait loop below.
			StartCoroutine( WaitUntilTimeOut( ) );
			
			if( BackEndManager.ShowDebug )
				Debug.Log( "waiting for leaderboard" );
			while( LeaderboardPanelScript.leaderBoardReadyToView == false )
			{
				yield return null;
			}
			if( BackEndManager.ShowDebug )
				Debug.Log( "done waiting for leaderboard" );
			leaderboardDone = true;
			
			checkForDoneLoadLevelAndLeaderboardBeforeStartLevel( );
		}
		
		/// <summary>
		/// After 8 seconds an unready leaderboard is given up on: the gate is set and the start
		/// screen check runs.
		/// </summary>
		IEnumerator WaitUntilTimeOut( )
		{
			yield return new WaitForSeconds( 8 );
			
			// Checking leaderboardDone as well stops the timeout from opening the start screen a
			// second time when the wait loop has already finished.
			if( LeaderboardPanelScript.leaderBoardReadyToView == false)
			{
				if( BackEndManager.ShowDebug )
					Debug.Log( "Leaderboard timeout: waited for 8 seconds");
				// dismiss leaderboard
				if( leaderboardDone == false )
				{
					leaderboardDone = true;
					
					checkForDoneLoadLevelAndLeaderboardBeforeStartLevel( );
				}
			}
		}
		
		/// <summary>
		/// Logs the button press before opening the menu; code that needs the menu without an event
		/// calls ShowGameMenuScreen directly.
		/// </summary>
		public void ShowGameMenuScreenButtonPress( )
		{
			AnalyticsManager.logEventWithParameters("gameScreen_menuButton_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
			ShowGameMenuScreen( );
			
		}
		
		/// <summary>
		/// Shows the map, FB and restart buttons only once the tutorial is complete, then opens the
		/// menu and pauses the game.
		/// </summary>
		public void ShowGameMenuScreen( )
		{
			Transform[] allChildren;
			GameObject btn_map;
			// The true argument includes inactive children, so buttons hidden on an earlier visit
			// can be found and shown again.
			allChildren = menuScreen.GetComponentsInChildren<Transform>(true);
			foreach(Transform child in allChildren) {
				
				if( child != null && child.gameObject != null && String.Equals(child.gameObject.name, "btn_toMap" ) )
				{
					btn_map = child.gameObject;
					if( MyPlayerPrefs.HasKey( "TutorialCompleted" ) && MyPlayerPrefs.GetInt( "TutorialCompleted" ) == 1 )
					{
						btn_map.active = true;
					}
					else
					{
						btn_map.active = false;
					}
				}
				else if( child != null && child.gameObject != null && String.Equals(child.gameObject.name, "btn_connectToFB_light" ))
				{
					GameObject btn_facebook = child.gameObject;
					if( MyPlayerPrefs.HasKey( "TutorialCompleted" ) && MyPlayerPrefs.GetInt( "TutorialCompleted" ) == 1 )
					{
						btn_facebook.active = true;
					}
					else
					{
						btn_facebook.active = false;
					}
				}
				else if( child != null && child.gameObject != null && String.Equals(child.gameObject.name, "btn_restart" ))
				{
					GameObject btn_restart = child.gameObject;
					if( MyPlayerPrefs.HasKey( "TutorialCompleted" ) && MyPlayerPrefs.GetInt( "TutorialCompleted" ) == 1 )
					{
						btn_restart.active = true;
					}
					else
					{
						btn_restart.active = false;
					}
				}
			}
			
			// Pausing turns off EasyTouch and puts Main in paused until HideGameMenuScreen undoes
			// it.
			menuScreen.SetActive( true );
			PauseGameAndDisableSwipes( );
			

		}
		
		public void HideGameMenuScreenButtonPress( )
		{	
            AnalyticsManager.logEventWithParameters("gameMenu_closeButton_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
			HideGameMenuScreen( );
		}
		
		/// <summary>
		/// Reverses ShowGameMenuScreen: hides the menu, enables swipes and returns Main to noInput.
		/// </summary>
		public void HideGameMenuScreen( )
		{	
			menuScreen.SetActive( false );
			UnpauseGameAndEnableSwipes( );
		}
		
		/// <summary>
		/// Stores the board state on BuyMovesScript so that, if the player declines,
		/// HideBuyMovesScreenAndShowLosingScreen can build the lose screen from it later.
		/// </summary>
		public void ShowBuyMovesScreen( bool isGridFull, int numGemsLeft, int numBoltedGemsLeft, int numRockGemsLeft, bool forced )
		{
			BuyMovesScript buyMovesScript = buyMovesScreen.GetComponent<BuyMovesScript>();
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;

			buyMovesScript.isGridFull = isGridFull;
			buyMovesScript.numGemsLeft = numGemsLeft;
			buyMovesScript.numBoltedGemsLeft = numBoltedGemsLeft;
			buyMovesScript.numRockGemsLeft = numRockGemsLeft;
			buyMovesScript.forced = forced;
			
			
			// The screen animates in before the game is paused, and the pause stays in place until
			// the player chooses.
			animateInScreen( buyMovesScreen );
			PauseGameAndDisableSwipes( );
            AnalyticsManager.logEventWithParameters("buyMovesScreen_shown", new Dictionary<string, string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
		}
		
		/// <summary>
		/// Handles the decline button: logs it, resumes input, and asks Main for the lose screen
		/// using the stored board state.
		/// </summary>
		public void DontBuyMovesButtonPressed( )
		{	
			int levelNum = Application.loadedLevel-lastTutorialLevel;
            AnalyticsManager.logEventWithParameters("buyMovesScreen_dontBuyButton_pressed", new Dictionary<string, string>{{"levelNum",LevelNumToString( levelNum, "level" )}});
			// Swipes are re-enabled before the lose screen is requested, so Main's state ends as
			// winLoseScreen and the board takes no more moves.
			UnpauseGameAndEnableSwipes( );
			HideBuyMovesScreenAndShowLosingScreen( );
		}
		
		public void HideBuyMovesScreen( )
		{	
			buyMovesScreen.SetActive( false );
		}
		
		/// <summary>
		/// Only hides the buy-moves screen.
		/// </summary>
		public void HideBuyMovesScreenAndAttemptPurchase( )
		{	
			HideBuyMovesScreen( );
		}
		
		public void HideBuyMovesScreenAndShowLosingScreen( )
		{	
			BuyMovesScript buyMovesScript = buyMovesScreen.GetComponent<BuyMovesScript>();
			// The stored values are read before the screen is hidden, and the lose screen is
			// requested first.
			main.ShowWinLoseScreen( false, 0, buyMovesScript.isGridFull, buyMovesScript.numGemsLeft, buyMovesScript.numBoltedGemsLeft, buyMovesScript.numRockGemsLeft, buyMovesScript.forced ); //false because this is losing screen, buyMovesScrip.isGridFull to know if the grid was full or not
			HideBuyMovesScreen( );
		}
		
		/// <summary>
		/// Swipes are turned off on the EasyTouch component that sits on Main's object.
		/// </summary>
		private void PauseGameAndDisableSwipes( )
		{
			main.GetComponent<EasyTouch>().enabled = false;
			main.gameState = Main.GameState.paused;
		}
		
		/// <summary>
		/// Shared by the menu close and the buy-moves decline paths; both end with Main in noInput.
		/// </summary>
		private void UnpauseGameAndEnableSwipes( )
		{
			main.GetComponent<EasyTouch>().enabled = true;
			main.gameState = Main.GameState.noInput;
		}
		
		
		public void ShowMapMenuScreenButtonPress( )
		{
			AnalyticsManager.logEventWithParameters("map_menuButton_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
			
			ShowMapMenuScreen( );
			
		}
		
		/// <summary>
		/// Only activates the map menu; the map stays as it is.
		/// </summary>
		public void ShowMapMenuScreen( )
		{
			
			mapMenuScreen.SetActive( true );

		}

		
		public void HideMapMenuScreenButtonPress( )
		{	
			AnalyticsManager.logEventWithParameters("mapMenu_closeButton_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
			
			HideMapMenuScreen( );
		}
		
		/// <summary>
		/// Closing the map menu goes through ShowSagaMap, which hides the map menu along with
		/// everything else and may also save or wait for FB.
		/// </summary>
		public void HideMapMenuScreen( )
		{	
			ShowSagaMap( );
		}
		
		public void ShowSagaMapFromLoseScreen( )
		{
			AnalyticsManager.logEventWithParameters("loseScreen_mapButton_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
			
			ShowSagaMap( );
		}
		
		
		public void HideConfirmExitLevelDialog( )
		{
			
			ConfirmExitLevelDialog.SetActive( false );
		}
		
		/// <summary>
		/// Confirming costs one life before either restarting or leaving, so both choices of the
		/// shared dialog spend a life.
		/// </summary>
		public void ShowSagaMapFromConfirmExitLevelDialog( )
		{
			
			counterObject.GetComponent<CounterLives>( ).LoseOneLife( );
			
			HideConfirmExitLevelDialog( );
			// The flag was set by whichever menu button opened the dialog.
			if( restartGameAfterConfirmExitLevelDialog )
			{
				RestartGame( );
			}
			else
			{
				ShowSagaMap( );
			}
		}
		
		/// <summary>
		/// Asks for confirmation only when the level is in progress; otherwise goes straight to the
		/// map with no life lost.
		/// </summary>
		public void ShowSagaMapFromGameMenuScreen( )
		{
			Transform[] allChildren = ConfirmExitLevelDialog.GetComponentsInChildren<Transform>(true);
			Text confirmButtonText;
			GameObject go = GameObject.FindGameObjectWithTag("MainGameObject");
			main = go.GetComponent<Main>( );
			NumMovesScript numMovesScript = topUI.GetComponent<NumMovesScript>();
			
            AnalyticsManager.logEventWithParameters("gameMenu_backToMap_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
			
			// Relabels the shared dialog's confirm button, since the restart path writes its own
			// label into the same button.
			foreach(Transform child in allChildren) {
				
				if( child != null && child.gameObject != null && String.Equals(child.gameObject.name, "btn_toMap" ) )
				{
					confirmButtonText = child.gameObject.GetComponentInChildren<Text>(true);
					confirmButtonText.text = "Exit to Map";
				}
					
			}
			
			// The level counts as in progress when the move count has changed from its goal and
			// the game has not been won.
			if( main.goalNumMoves != numMovesScript.numMoves && !main.HasGameBeenWon() )
			{
				restartGameAfterConfirmExitLevelDialog = false;
				ConfirmExitLevelDialog.SetActive( true );
			}
			else
				ShowSagaMap( );
			
		}
		
		/// <summary>
		/// Shows the map and, once only, asks whether the player enjoys the game when
		/// HighestLevelWon is at least 14; that value is a scene index, so with lastTutorialLevel 4
		/// it is Level 10.
		/// </summary>
		public void ShowSagaMapFromWinScreen( )
		{
			AnalyticsManager.logEventWithParameters("winScreen_nextLevel_pressed", new Dictionary<string,string>{{"FPS",FPS.ToString()}});
			ShowSagaMap( );
			
			// The asked-for-rating option is set straight away and saved locally and to PlayFab,
			// so the prompt does not appear again even if the dialog is dismissed.
			if( !MyPlayerPrefs.HasCollectionInt( "Options", MyPlayerPrefs.OPTION_ASKED_FOR_RATING ) &&
			    MyPlayerPrefs.HasKey( "HighestLevelWon" ) && 
			    MyPlayerPrefs.GetInt( "HighestLevelWon" ) >= 14 )
			{
				Debug.Log( "UIManager.cs ShowSagaMapFromWinScreen, opens does not have optionaskedforrating" );
				ShowEnjoymentDialog( );
				MyPlayerPrefs.SetCollectionInt( "Options", MyPlayerPrefs.OPTION_ASKED_FOR_RATING, 1 );
				MyPlayerPrefs.SavePlayerDataInPlayerPrefs( );
				BackEndManager.SavePlayerDataToPlayFab( );
			}
		}
		
		public void ShowSagaMapFromStartScreen( )
		{
			AnalyticsManager.logEventWithParameters("startScreen_MapButton_pressed", new Dictionary<string,string>{{"FPS",FPS.ToString()}});
			ShowSagaMap( );
		}
		
		public void RestartGameFromWinScreen( )
		{
			AnalyticsManager.logEventWithParameters("winScreen_retryButton_pressed", new Dictionary<string,string>{{"FPS",FPS.ToString()}});
			RestartGame( );
		}
		
		public void RestartGameFromLoseScreen( )
		{
			AnalyticsManager.logEventWithParameters("loseScreen_retryButton_pressed", new Dictionary<string,string>{{"FPS",FPS.ToString()}});
			RestartGame( );
		}
		
		/// <summary>
		/// Mirrors ShowSagaMapFromGameMenuScreen but with the restart label and the restart flag
		/// set; an untouched or won level restarts without confirmation.
		/// </summary>
		public void RestartGameFromGameMenuScreen( )
		{
			//Ask for confirmation if restarting will cause the player to lose a life
			Transform[] allChildren = ConfirmExitLevelDialog.GetComponentsInChildren<Transform>(true);
			Text confirmButtonText;
			main = GameObject.FindGameObjectWithTag("MainGameObject").GetComponent<Main>( );
			NumMovesScript numMovesScript = topUI.GetComponent<NumMovesScript>();
			
            AnalyticsManager.logEventWithParameters("gameMenu_restartLevel_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
			
			foreach(Transform child in allChildren) {
				
				if( child != null && child.gameObject != null && String.Equals(child.gameObject.name, "btn_toMap" ) )
				{
					confirmButtonText = child.gameObject.GetComponentInChildren<Text>(true);
					confirmButtonText.text = "Restart Level";
				}
					
			}
			
			// Same in-progress check as the exit-to-map path.
			if( main.goalNumMoves != numMovesScript.numMoves && !main.HasGameBeenWon() )
			{
				restartGameAfterConfirmExitLevelDialog = true;
				ConfirmExitLevelDialog.SetActive( true );
			}
			else
				RestartGame( );
		}
		
		/// <summary>
		/// Shows the purchase wait dialog; this method and the other dialog methods below log the
		/// level number minus the tutorial scenes.
		/// </summary>
		public void ShowLoadingScreenForPurchase( )
		{
			LoadingDialogDuringPurchase.SetActive( true );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("loadingDialogForPurchase_shown", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
		}
		
		public void HideLoadingScreenForPurchase( )
		{
			LoadingDialogDuringPurchase.SetActive( false );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("loadingDialogForPurchase_hidden", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
		}
		
		/// <summary>
		/// Remembers whether the buy-moves screen should return when this dialog is closed.
		/// </summary>
		public void ShowFailedPurchaseScreen( bool showBuyMoves )
		{
			
			FailedPurchaseDialog.SetActive( true );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("purchaseFailedScreen_shown", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
			
			// Consumed by HideFailedPruchasedScreen.
			ShowBuyMovesAfterFailedDialog = showBuyMoves;
			
		}
		
		public void HideFailedPruchasedScreen( )
		{
			FailedPurchaseDialog.SetActive( false );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("purchaseFailedScreen_OKButtonPressed", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
			
			// The buy-moves screen animates back in without a new pause call; the flag is cleared
			// so a later close does not reopen it.
			if( ShowBuyMovesAfterFailedDialog )
			{
				animateInScreen( buyMovesScreen );
				ShowBuyMovesAfterFailedDialog = false;
			}
		}
		
		public void ShowMovesPurchaseSuccessDialog( )
		{
			MovesPurchaseSuccessDialog.SetActive( true );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("movesPurchaseSuccess_shown", new Dictionary<string, string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
		}
		
		/// <summary>
		/// Main resumes play before the event is logged.
		/// </summary>
		public void HideMovesPurchaseSuccessDialog( )
		{
			MovesPurchaseSuccessDialog.SetActive( false );
			main.ContinueGameAfterMovesPurchase( );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("movesPurchaseSuccess_keepPlayingButtonPressed", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
		}
		
		/// <summary>
		/// StartPlayingGame opens this when the stored Lives value is 0.
		/// </summary>
		public void ShowBuyLivesDialog( )
		{
			BuyLivesDialog.SetActive( true );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("buyLivesScreen_shown", new Dictionary<string, string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
		}
		
		public void HideBuyLivesDialog( )
		{
			BuyLivesDialog.SetActive( false );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("buyLivesScreen_cancelButtonPressed", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
		}
		
		public void ShowBuyLivesSuccessDialog( )
		{
			BuyLivesSuccessDialog.SetActive( true );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("buyLivesSuccess_shown", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
		}
		
		public void HideBuyLiveSuccessDialog( )
		{
			BuyLivesSuccessDialog.SetActive( false );
			
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            AnalyticsManager.logEventWithParameters("buyLivesSuccess_keepPlayingButtonPressed", new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
		}
		
		/// <summary>
		/// Resets the current player's progress through BackEndManager, relocks the map, points the
		/// next level back at 1 and returns to the play menu.
		/// </summary>
		public void ResetAllProgress( )
		{
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
			BackEndManager.ResetAllProgressForCurrentPlayer( );
			// The map is switched on only around the lock call and switched off again afterwards,
			// with the play menu shown in its place.
			sagaMap.SetActive( true );
			sagaMap.GetComponent<SagaMapScript>().UpdateAllLevelsToLocked( );
			
            AnalyticsManager.logEventWithParameters("reset_progress" , new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
			nextAvailableLevel = 1; //set this so we can always start at the first level
			
			sagaMap.SetActive( false );
			playMenuScreen.SetActive( true );
		}
		
		/// <summary>
		/// Marks the tutorial as done, saves locally, and shows the map without a save or wait.
		/// </summary>
		public void TutorialCompleted( )
		{
			MyPlayerPrefs.SetInt( "TutorialCompleted", 1 );
			// A HighestLevelWon already stored is kept; otherwise it starts at lastTutorialLevel,
			// which InitUIManagerWithPlayerData turns into a next level of 1 (4 - 4 = 0, plus 1).
			if( !MyPlayerPrefs.HasKey( "HighestLevelWon" ) )
				MyPlayerPrefs.SetInt( "HighestLevelWon", lastTutorialLevel );
			MyPlayerPrefs.SavePlayerDataInPlayerPrefs( );
			
            AnalyticsManager.logEventWithParameters("tutorial_completed" , new Dictionary<string,string>{{"endTutorialScreen","hide"}});
			
			
			endTutorialScreen.SetActive( false );
			
			
			ShowSagaMapWithoutLoad( );
			
		}
		
		/// <summary>
		/// Zero-pads the number to three digits after the prefix and an underscore: (7, "level")
		/// gives "level_007", 42 gives "level_042" and 123 gives "level_123". A negative number is
		/// under 10, so -3 gives "level_00-3".
		/// </summary>
		public static string LevelNumToString( int levelNum, string prefix )
		{
			string returnString = string.Empty;
			
			if( levelNum < 10 )
			{
				returnString = prefix + "_00" + levelNum;
			}
			else if( levelNum < 100 )
			{
				returnString = prefix + "_0" + levelNum;
			}
			else
			{
				returnString = prefix + "_" + levelNum;
			}
			
			return returnString;
		}
		
		//debug commands
		[CommandHandler(Description = "Unlocks all the levels in the game")]
		private void UnlockAllLevels()
		{
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
            // Logged before the map changes, tagged with the level loaded at the time of the
            // command.
            AnalyticsManager.logEventWithParameters("unlock_all_levels" , new Dictionary<string,string>{{"levelNum",LevelNumToString( nonTutorialLoadedLevel, "level" )}});
			levelsDebugLockedOrUnlocked = true;
			sagaMap.SetActive( true );
			// The map script unlocks every level and returns the level the player should play
			// next, which becomes nextAvailableLevel.
			nextAvailableLevel = sagaMap.GetComponent<SagaMapScript>().UpdateAllLevelsToUnlocked( );
			sagaMap.SetActive( false );
			ShowSagaMap( );
			
		}

		//debug commands
		[CommandHandler(Description = "Locks all the levels in the game except for level 1")]
		private void LockAllLevels()
		{
			// Start runs this as well as the console command, which is why it ends by showing the
			// map.
			if(BackEndManager.ShowDebug)
				Debug.Log("UIManager: locking levels in LockAllLevels");
			
			sagaMap.SetActive( true );
			sagaMap.GetComponent<SagaMapScript>().UpdateAllLevelsToLocked( );
			sagaMap.SetActive( false );
			levelsDebugLockedOrUnlocked = true;
			nextAvailableLevel = 1; //set next available level to level 1
			
			ShowSagaMapWithoutLoad( );
			
		}
		
		//debug commands
		[CommandHandler(Description = "Throws an exception for testing purposes")]
		private void ThrowAnException()
		{
			// Throws on purpose so exception reporting can be tried from the console.
			throw new Exception( "Command line test exception" );
		}
		
		[CommandHandler(Description = "Cause a Crashlytics test crash for testing purposes")]
		private void CrashlyticsTestCrash()
		{
			// Sends a non-fatal test report through the Crashlytics plugin.
			Crashlytics.ThrowNonFatal( );
		}

		//debug commands
		[CommandHandler(Description = "Toggle whether matches need to be squished or are resolved immediately")]
		private void ToggleImmediateMatches()
		{
			// Each run of this command flips the setting and logs its new value.
			if( matchesRequireSquishing )
			{
				matchesRequireSquishing = false;
				Debug.Log( "Matches will now be resolved immediately. (Starting with the next level.)" );
			}
			else
			{
				matchesRequireSquishing = true;
				Debug.Log( "Matches will now require squishing. (Starting with the next level.)" );
			}
		}
		
		//debug commands
		[CommandHandler(Description = "Toggle whether movement is all the way or 1 space at a time ")]
		private void ToggleMovementDistance()
		{
			// Flips between moving gems one cell per swipe and as far as they can go.
			if( gemsMoveAllTheWay )
			{
				gemsMoveAllTheWay = false;
				Debug.Log( "Gems will now move 1 space at a time. (Starting with the next level.)" );
			}
			else
			{
				gemsMoveAllTheWay = true;
				Debug.Log( "Gems will now move as far as they can. (Starting with the next level.)" );
			}
		}
		
		//shuffle the grid when it is full so that we can still match
		[CommandHandler(Description = "Toggle grid shuffle when full")]
		private void ToggleGridShuffling()
		{
			// When this is off, a full grid ends the level as a loss instead of shuffling.
			if( gridShufflesWhenFull )
			{
				gridShufflesWhenFull = false;
				Debug.Log( "Filling up the grid will triger a loss. (Starting with the next level.)" );
			}
			else
			{
				gridShufflesWhenFull = true;
				Debug.Log( "Grid will be shuffled when full. (Starting with the next level.)" );
			}
		}

		//debug commands
		[CommandHandler(Description = "Takes a screenshot of every level and saves it to a file")]
		private void TakeScreenshotsOfAllLevels()
		{
			// Starts the screenshot run at 1, which is scene 1 while the map is hidden and 1 +
			// lastTutorialLevel while it is shown; the run goes on through
			// TakeScreenshotOfLoadedLevel and LoadNextLevelForScreenshot.
			capturingScreenshots = true;
			thisLevelWasScreenshot = false;
			LoadLevel( 1 );	
		}
		
		[CommandHandler(Description = "Resets the player's progress")]
		private void ResetProgress()
		{
			// Runs the same reset as the public ResetAllProgress.
			ResetAllProgress( );
		}
		
		[CommandHandler(Description = "Skips the tutorial")]
		private void SkipTutorial()
		{
			// Marks the tutorial complete and jumps to the map.
			TutorialCompleted( );
		}

		[CommandHandler(Description = "Hide the bottom UI bar in the levels (for screenshots)")]
		private void HideBottomUIBar()
		{
			// Hides the bottom bar, the FPS display and the level label so that screenshots show
			// only the board.
			nextArea.SetActive( false );
			fpsObject.SetActive( false );
			levelText.text = string.Empty;
		}
		
		public void TakeScreenshotOfLoadedLevel( )
		{
			//find out the level num to add to the analytics string
			int nonTutorialLoadedLevel = Application.loadedLevel-lastTutorialLevel;
			
			// Example: scene 9 with lastTutorialLevel 4 gives "threeSwipeslevel__005.png", with
			// two underscores because LevelNumToString adds its own.
			String screenShotFileName = LevelNumToString( nonTutorialLoadedLevel, "threeSwipeslevel_" )+".png";
			loadingScreenToGame.SetActive( false );
			// The loading screen is hidden just before the capture so it does not appear in the
			// image.
			Application.CaptureScreenshot(screenShotFileName);
			thisLevelWasScreenshot = true;
		}
		
		public void LoadNextLevelForScreenshot( )
		{
			thisLevelWasScreenshot = false;
			
			// Moves on to the next scene index, and ends the run after the last scene instead of
			// loading past it.
			if( Application.loadedLevel+1 < Application.levelCount )
			{
				
				LoadLevel( Application.loadedLevel+1 );
			}
			else
			{
				capturingScreenshots = false;
			}
		}
		
		/// <summary>
		/// First step of the rating flow; its answer leads to ShowRatingsDialog or
		/// ShowFeedbackDialog, and each of those closes this dialog.
		/// </summary>
		public void ShowEnjoymentDialog( )
		{
			enjoymentDialog.SetActive( true );
			
			AnalyticsManager.logEventWithParameters("enjoymentDialog_shown", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
		}
		
		public void ShowRatingsDialog( )
		{
			enjoymentDialog.SetActive( false );
			ratingsDialog.SetActive( true );
			
            AnalyticsManager.logEventWithParameters("ratingsDialog_shown", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
		}
		
		/// <summary>
		/// yes opens the game's store page; either answer is logged.
		/// </summary>
		public void HideRatingsDialog( bool yes )
		{
			ratingsDialog.SetActive( false );
			if( yes )
			{
                AnalyticsManager.logEventWithParameters("ratingsDialog_yes_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
				
				Application.OpenURL("market://details?id=com.example.threeswipes");
			}
			else
			{
                AnalyticsManager.logEventWithParameters("ratingsDialog_no_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
			}
		}
		
		public void ShowFeedbackDialog( )
		{
			enjoymentDialog.SetActive( false );
			feedbackDialog.SetActive( true );
			
            AnalyticsManager.logEventWithParameters("feedbackDialog_shown", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
		}
		
		/// <summary>
		/// Same as ShowFeedbackDialog but first sets the dialog title for the menu entry point; the
		/// buttons keep their text.
		/// </summary>
		public void ShowFeedbackDialogFromMenu( )
		{
			//show title from menu, or whatsnew from win screen etc..
			Text feedbackDialogTitle = feedbackDialog.GetComponent<FeedbackDialogScript>().feedbackDialogTitle;
			feedbackDialogTitle.text = "Tell Us What We Could Improve";
			//yes button text is the same, and so is no
			
			enjoymentDialog.SetActive( false );
			feedbackDialog.SetActive( true );
			
            AnalyticsManager.logEventWithParameters("feedbackDialog_shown", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
		}
		
		/// <summary>
		/// A submit with empty input shows the warning and returns early, leaving the dialog open;
		/// a submit with text sends the feedback and shows the sent dialog, and a cancel just logs.
		/// </summary>
		public void HideFeedbackDialog( bool submit )
		{
			if( submit )
			{
				String userFeedback = feedbackDialog.GetComponent<FeedbackDialogScript>().feedbackInputField.text;
				if( userFeedback == null || userFeedback == string.Empty )
				{
					feedbackDialog.GetComponent<FeedbackDialogScript>().warningText.gameObject.SetActive ( true );
					return;
				}
				else
				{
					//send the feedback to analytics
                    AnalyticsManager.logEventWithParameters("feedbackDialog_yes_pressed", new Dictionary<string, string>{{"feedback",userFeedback}});
					
					// The feedback text is also recorded in Crashlytics as a custom exception,
					// filling both the message and the detail fields.
					Crashlytics.RecordCustomException( "UserFeedback", userFeedback, userFeedback );
					ShowFeedbackSentDialog( );
				}
				
				//User submitted feedback, and will show him a show sent screen
			}
			else
			{
                AnalyticsManager.logEventWithParameters("feedbackDialog_no_pressed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
			}
			// Reached by a cancel or by a non-empty submit, never by the empty-input early return.
			feedbackDialog.SetActive( false );
		}
		
		/// <summary>
		/// Opened only after feedback has been submitted with text.
		/// </summary>
		public void ShowFeedbackSentDialog( )
		{
			feedbackSentDialog.SetActive( true );
			
            AnalyticsManager.logEventWithParameters("feedbackSentDialog_shown", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
		}
		
		/// <summary>
		/// Closing logs the frame rate, like the other dialog events.
		/// </summary>
		public void HideFeedbackSentDialog( )
		{
			feedbackSentDialog.SetActive( false );
			AnalyticsManager.logEventWithParameters("feedbackSentDialog_closed", new Dictionary<string, string>{{"FPS",FPS.ToString()}});
		}
}
