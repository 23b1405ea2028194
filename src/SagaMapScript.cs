/*
 * Drives the level map: it locks and unlocks the level buttons, places the indicator and scrolls
 * the map to it, and lays friends' profile pictures beside the buttons. Each button's level number
 * is parsed from its child Text, so every button tagged LevelBtn must show an integer. Update
 * polls static flags on BackEndManager that backend work raises, and clears each flag once
 * handled. The scroll target is derived from the indicator's local y and the content height, then
 * kept in normalizedMapPosition so RecenterMapDisplay can reapply it later.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;

public class SagaMapScript : MonoBehaviour {

	private float normalizedMapPosition;
	private UIManager uiManager;

	public GameObject[] levelButtons;
	public MapIndicator mapIndicator;

	public Image mapIndicatorImage;
	public Sprite defaultProfileSprite;
	public ScrollRect mapScrollRect;

	public GameObject friendPictureFrame;
	public GameObject friendPicturesHolder;
	public List < GameObject > fbFriendPictureFrames = new List < GameObject >();
	public bool isMapUpdated;

	public bool RecenterMap;

	void Awake () {
		this.uiManager = GameObject.Find("UIManager").GetComponent<UIManager> ();
		// Found once in Awake, so buttons created or tagged later are never part of the map.
		this.levelButtons = GameObject.FindGameObjectsWithTag ("LevelBtn");
	}

	void Start () {
		this.mapIndicator.StartAnimation ();
	}

	void Update () {
		if ( BackEndManager.areTherePicturesToShow || BackEndManager.areThereNewPosForPictures )
		{
			if ( BackEndManager.areTherePicturesToShow )
			{
				// The player data is reloaded before the map is rebuilt, because UpdateMapStatus
				// reads nextAvailableLevel from the UIManager.
				this.uiManager.InitUIManagerWithPlayerData( false );
				this.UpdateMapStatus ();
				BackEndManager.areTherePicturesToShow = false;
			}
			if ( BackEndManager.areThereNewPosForPictures )
			{
				this.ShowFriendProfilePictures ();
				BackEndManager.areThereNewPosForPictures = false;
			}
		}
	}

	/// <summary>
	/// Unlocks the button numbered by HighestLevelWon minus lastTutorialLevel and moves the
	/// indicator onto the next one, unlocking it when the 0.6 s tween ends.
	/// </summary>
	public void MoveMapIndicatorToNewLevel() {
		//normalized map position is fraction of map scroll that is scrollable
		int highestLevelWonNonTutorial = MyPlayerPrefs.GetInt( "HighestLevelWon" ) - this.uiManager.lastTutorialLevel;
		// Vertical offset for the scroll calculation, 10 units lower per level: with
		// nextAvailableLevel 5 it is 340 - 50 = 290.
		float rebasedNormalizedMapIndicatorY = 340f - (this.uiManager.nextAvailableLevel * 10);
		foreach (GameObject button in this.levelButtons) {
			LevelButtonScript levelScript = button.GetComponent<LevelButtonScript >();
			Text buttonText = button.GetComponentInChildren<Text>();
			int levelButtonNumber = int.Parse( buttonText.text );
			// With HighestLevelWon 8 and lastTutorialLevel 3, button 5 is unlocked here and button
			// 6 becomes the next available level.
			if (levelButtonNumber == highestLevelWonNonTutorial ) {
				// Unlock the current max unlocked level
				levelScript.UnlockButton ();
			}
			if ( levelButtonNumber == (highestLevelWonNonTutorial + 1))
			{
				this.uiManager.nextAvailableLevel = highestLevelWonNonTutorial + 1;
				rebasedNormalizedMapIndicatorY = 340f - (this.uiManager.nextAvailableLevel * 10);
				// Play Mellow animation until Mellow is on Max unlocked Level
				Vector3 mapIndicatorNewPosition = new Vector3 ( button.transform.localPosition.x, button.transform.localPosition.y + 20f, button.transform.localPosition.z );

				// Captured by the OnComplete callback, so the next level unlocks only once the 0.6
				// s slide has finished.
				LevelButtonScript levelButtonToUpdateScript = button.GetComponent<LevelButtonScript >();
				// Uses the indicator's position after the tween, so recentring shows the new level.
				this.normalizedMapPosition = (mapIndicatorNewPosition.y - rebasedNormalizedMapIndicatorY)/mapScrollRect.content.sizeDelta.y;
				mapIndicator.transform.DOLocalMove( mapIndicatorNewPosition, 0.6f ). OnComplete( () =>
					{
						// Unlock 1 next level
						levelButtonToUpdateScript.UnlockButton ();
						this.mapIndicator.StartAnimation ();          
					});
			}
		}
		// The flag is cleared right after the tween starts, without waiting for it to finish.
		this.uiManager.progressWasMade = false;
	}

	public void RecenterMapDisplay ()
	{
		// A position of 0 means no scroll target has been worked out yet, so the map is left where
		// it is.
		if ( this.normalizedMapPosition != 0 && this.mapScrollRect != null )
		{
			this.mapScrollRect.verticalNormalizedPosition = this.normalizedMapPosition;
		}
	}

	// If player resumes the game, then its called from UIManager testStart() function
	public void UpdateMapStatus() {
		
		float rebasedNormalizedMapIndicatorY = 340f - (this.uiManager.nextAvailableLevel * 10f);

		// When the debug flag is set, button lock states are left as they are, but pictures and
		// scroll position are still refreshed.
		if (this.uiManager.levelsDebugLockedOrUnlocked == false) {
			foreach (GameObject button in this.levelButtons) {
				Text buttonText = button.GetComponentInChildren<Text>();
				if (int.Parse (buttonText.text) <= this.uiManager.nextAvailableLevel) {
					button.GetComponent<LevelButtonScript> ().UnlockButton ();

					// Check Max unlocked level, match button with mellow
					if (int.Parse (buttonText.text) == this.uiManager.nextAvailableLevel) {
						// The indicator sits 20 units above the next available level's button.
						this.mapIndicator.transform.localPosition = 
							new Vector3 (button.transform.localPosition.x, button.transform.localPosition.y + 20f, 
								button.transform.localPosition.z);
					}
				} else {
					button.GetComponent<LevelButtonScript> ().LockButton ();
				}
			}
		}
		this.ShowFriendProfilePictures ();
		this.UpdateMapIndicatorProfilePicture ();
		// Uses the indicator's current position, so if no button matched nextAvailableLevel the
		// map scrolls to wherever the indicator already was.
		float normalizedPos = (this.mapIndicator.transform.localPosition.y - rebasedNormalizedMapIndicatorY) / mapScrollRect.content.sizeDelta.y;
		this.normalizedMapPosition = normalizedPos;
		this.mapScrollRect.verticalNormalizedPosition = normalizedPos;
		isMapUpdated = true;
	}

	public void UpdateMapIndicatorProfilePicture()
	{
		Image myImage = this.uiManager.GetComponent<BackEndManager> ().currentFBUserProfilePicture;
		if ( myImage != null && myImage.sprite != null )
		{
			this.mapIndicatorImage.sprite = myImage.sprite;
		}
		else
		{
			this.mapIndicatorImage.sprite = this.defaultProfileSprite;
		}
	}

	public void ShowFriendProfilePictures()
	{
		// Keys are map positions: position n belongs to button n + 1, so position 9 goes beside
		// button 10, while position 60 is shown on button 60 itself.
		Dictionary< int, Image> myImages = BackEndManager.currentFBFriendsProfilePictures;
		if ( myImages != null && myImages.Count > 0 )
		{
			foreach( int posOnMap in myImages.Keys )
			{
				foreach( GameObject button in this.levelButtons )
				{
					Text buttonText = button.GetComponentInChildren<Text>();
					int levelButtonNumber = int.Parse( buttonText.text );

					// posOnMap 60 is a special place holder that is shown on level button 60 itself;
					// every other posOnMap is offset by -1 from the level button number
					if ( !( posOnMap == 60 && levelButtonNumber == 60 ) && levelButtonNumber - 1 != posOnMap )
					{
						continue;
					}



					if ( myImages[ posOnMap ] != null && myImages[ posOnMap ].sprite != null )
					{
						// Frames go 40 units right of their button, or 85 units left for buttons
						// 24 to 26 and for position 60.
						int xOffset;
						// Select correct x coordinate for the picture frame in most cases
						if ( levelButtonNumber == 24 || levelButtonNumber == 25 || levelButtonNumber == 26 )
						{
							xOffset = -85;
						}
						else
						{
							xOffset = 40;
						}
						if ( posOnMap == 60 )
						{
							// a special xOffset for the place holder position
							xOffset = -85;
						}

						Vector3 framePosition = new Vector3 ( button.transform.localPosition.x + xOffset, button.transform.localPosition.y, button.transform.localPosition.z );

						/*
						 * if pictures have been destroyed (off the map)
						 * pictures are only invalidated if everything is deleted or 1 of 12 possible pictures have changed
						 * 95% of the time, if pictures are to be shown, they are already instantiated on the map
						 */
						bool pictureAlreadyExists = false;
						GameObject newProfilePictureFrame = null;
						// An existing frame is reused if its img_Profile image is empty or already
						// shows this friend's sprite; otherwise a new frame is instantiated.
						if ( this.fbFriendPictureFrames != null && this.fbFriendPictureFrames.Count > 0)
						{
							foreach( GameObject instantiatedPfp in this.fbFriendPictureFrames )
							{
								Image[] friendsPfpSetOfImages = instantiatedPfp.GetComponentsInChildren<Image>();
								foreach( Image fPfpChildImg in friendsPfpSetOfImages )
								{
									if ( fPfpChildImg.name == "img_Profile" )
									{
										if ( fPfpChildImg.sprite == null ||fPfpChildImg.sprite == myImages[ posOnMap ].sprite )
										{
											newProfilePictureFrame = instantiatedPfp;
											pictureAlreadyExists = true;
											break;
										}
									}
								}
								if ( pictureAlreadyExists )
								{
									break;
								}
							}
						}
						if ( !pictureAlreadyExists )
						{
							newProfilePictureFrame = Instantiate( this.friendPictureFrame, new Vector3( 0,0,0 ), this.transform.rotation) as GameObject;
						}

						// Parenting with worldPositionStays false makes the local position and
						// unit scale set next relative to the holder.
						newProfilePictureFrame.transform.SetParent( this.friendPicturesHolder.transform, false );
						newProfilePictureFrame.transform.localPosition = framePosition;
						newProfilePictureFrame.transform.localScale = new Vector3( 1, 1, 1 );

						newProfilePictureFrame.SetActive( true );
						Image[] imgs = newProfilePictureFrame.GetComponentsInChildren<Image>();
						foreach( Image img in imgs )
						{
							if ( img.name == "img_Profile" )
							{
								img.sprite = myImages[ posOnMap ].sprite;
							}
						}

						if ( this.fbFriendPictureFrames == null )
						{
							this.fbFriendPictureFrames = new List < GameObject > ();
						}
						// Reused frames are already in the list, so only new frames are added.
						if ( !this.fbFriendPictureFrames.Contains( newProfilePictureFrame ))
						{
							this.fbFriendPictureFrames.Add( newProfilePictureFrame );
						}
					}
				}
			}
		}
		else
		{
			// An empty or missing picture set destroys every frame and drops the list; the null
			// check above rebuilds it when pictures arrive again.
			if ( this.fbFriendPictureFrames != null )
			{
				foreach( GameObject frame in this.fbFriendPictureFrames )
				{
					Destroy( frame );
				}

				this.fbFriendPictureFrames = null;
			}
		}
	}


	public int UpdateAllLevelsToUnlocked( ) {
		// Starts at 1, so with no buttons the result is 1.
		int highestLevelNumber = 1;

		foreach (GameObject button in this.levelButtons) {
			button.GetComponent<LevelButtonScript> ().UnlockButton ();
			Text buttonText = button.GetComponentInChildren<Text>();
			if ( int.Parse( buttonText.text ) > highestLevelNumber)
			{
				highestLevelNumber = int.Parse( buttonText.text );
			}
		}
		return highestLevelNumber;
	}

	public void UpdateAllLevelsToLocked( ) {
		foreach (GameObject button in this.levelButtons) {
			Text buttonText = button.GetComponentInChildren<Text>();
			if ( int.Parse( buttonText.text ) == 1)
			{
				button.GetComponent<LevelButtonScript>().UnlockButton();
				// Here the indicator is placed 30 units above button 1, not 20 as elsewhere.
				this.mapIndicator.transform.localPosition = new Vector3 ( button.transform.localPosition.x, button.transform.localPosition.y + 30f, button.transform.localPosition.z );
			}
			else
			{
				button.GetComponent<LevelButtonScript>().LockButton();
			}
		}
	}
}
