using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The feedback dialog's parts: its title, the player's text and the "please write something" warning.
/// </summary>
public class FeedbackDialogScript : MonoBehaviour {

	public Text feedbackDialogTitle;
	public InputField feedbackInputField;
	public Text warningText;
}
