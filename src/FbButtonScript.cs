using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows or hides a "connect to Facebook" button; its text says BackEndManager.buttonStatusString.
/// </summary>
public class FbButtonScript : MonoBehaviour {

	public GameObject fbButton;

	public void ShowFBButton () {
		this.fbButton.SetActive (true);
	}

	public void HideFBButton () {
		this.fbButton.SetActive (false);
	}

	void Update () {
		Text label = this.fbButton.GetComponent<Text> ();
		if (label != null && BackEndManager.instance != null) {
			label.text = BackEndManager.instance.buttonStatusString;
		}
	}
}
