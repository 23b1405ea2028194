using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The player's lives, kept under the MyPlayerPrefs key "Lives" (a new player gets 5). Below five,
/// one life comes back after every lifeRefillSeconds of play, with the time left shown on
/// UIManager's TxtcounterObject.
/// </summary>
public class CounterLives : MonoBehaviour {

	public const int maxLives = 5;
	public const float lifeRefillSeconds = 20f * 60f;

	public Text livesText;

	private bool timerIsRunning;
	private float secondsToNextLife;

	void Start () {
		this.ShowLives (this.GetLives ());
	}

	void Update () {
		int lives = this.GetLives ();
		if (lives < maxLives) {
			if (!this.timerIsRunning) {
				this.timerIsRunning = true;
				this.secondsToNextLife = lifeRefillSeconds;
			}
			this.secondsToNextLife -= Time.deltaTime;
			if (this.secondsToNextLife <= 0f) {
				// The next frame starts a new countdown if still below five.
				this.timerIsRunning = false;
				this.SetLives (lives + 1);
				return;
			}
		} else if (this.timerIsRunning) {
			this.timerIsRunning = false;
		}
		this.ShowLives (lives);
	}

	public void LoseOneLife () {
		this.SetLives (Mathf.Max (0, this.GetLives () - 1));
	}

	public void AddLives (int numLives) {
		this.SetLives (Mathf.Min (maxLives, this.GetLives () + numLives));
	}

	public void AddOneLifeFromConsole () {
		this.AddLives (1);
	}

	public void StopTimer () {
		this.timerIsRunning = false;
		this.secondsToNextLife = 0f;
		this.ShowLives (this.GetLives ());
	}

	int GetLives () {
		// No player is selected before MyPlayerPrefs has loaded; then nothing is created yet.
		if (string.IsNullOrEmpty ((string)MyPlayerPrefs.currentSavedData["loggedInPlayer"])) {
			return maxLives;
		}
		if (!MyPlayerPrefs.HasKey ("Lives")) {
			this.SetLives (maxLives);
		}
		return MyPlayerPrefs.GetInt ("Lives");
	}

	void SetLives (int lives) {
		MyPlayerPrefs.SetInt ("Lives", lives);
		MyPlayerPrefs.SavePlayerDataInPlayerPrefs ();
		this.ShowLives (lives);
	}

	void ShowLives (int lives) {
		if (this.livesText != null) {
			this.livesText.text = lives.ToString ();
		}
		UIManager uiManager = UIManager.instance;
		Text timerText = uiManager != null && uiManager.TxtcounterObject != null ? uiManager.TxtcounterObject.GetComponent<Text> () : null;
		if (timerText != null) {
			if (lives < maxLives && this.timerIsRunning) {
				int secondsLeft = (int)System.Math.Ceiling (this.secondsToNextLife);
				timerText.text = (secondsLeft / 60).ToString ("00") + ":" + (secondsLeft % 60).ToString ("00");
			} else {
				timerText.text = string.Empty;
			}
		}
	}
}
