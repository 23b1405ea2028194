using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A level button on the saga map. Its child Text holds only the level number. An unlocked button
/// shows the best stars saved under "levelStars_" + number; pressing it loads the level.
/// </summary>
public class LevelButtonScript : MonoBehaviour {

	public bool isUnlocked;
	public GameObject lockImage;
	public GameObject star1;
	public GameObject star2;
	public GameObject star3;

	public void UnlockButton () {
		this.isUnlocked = true;
		if (this.lockImage != null) {
			this.lockImage.SetActive (false);
		}
		string starsKey = "levelStars_" + this.LevelNumber ();
		if (MyPlayerPrefs.HasKey (starsKey)) {
			this.showHideStars (true, MyPlayerPrefs.GetInt (starsKey));
		} else {
			this.showHideStars (false, 0);
		}
	}

	public void LockButton () {
		this.isUnlocked = false;
		if (this.lockImage != null) {
			this.lockImage.SetActive (true);
		}
		this.showHideStars (false, 0);
	}

	public void showHideStars (bool show, int stars) {
		GameObject[] starObjects = { this.star1, this.star2, this.star3 };
		for (int i = 0; i < starObjects.Length; i++) {
			if (starObjects[i] != null) {
				starObjects[i].SetActive (show && i < stars);
			}
		}
	}

	/// <summary>
	/// The button's click: a locked level does nothing.
	/// </summary>
	public void OnPress () {
		if (this.isUnlocked) {
			GameObject.Find ("UIManager").GetComponent<UIManager> ().LoadLevelFromMap (this.LevelNumber ());
		}
	}

	int LevelNumber () {
		return int.Parse (this.gameObject.GetComponentInChildren<Text> ().text);
	}
}
