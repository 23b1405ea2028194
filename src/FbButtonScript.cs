using UnityEngine;

/// <summary>
/// Shows or hides the play menu's "connect to Facebook" button.
/// </summary>
public class FbButtonScript : MonoBehaviour {

	public GameObject fbButton;

	public void ShowFBButton () {
		this.fbButton.SetActive (true);
	}

	public void HideFBButton () {
		this.fbButton.SetActive (false);
	}
}
