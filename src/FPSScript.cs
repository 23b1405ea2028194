using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The frame counter on UIManager.fpsObject: every half second of game time it measures the frames per
/// second, writes them to Main.FPS and UIManager.FPS for the analytics events and shows them in its Text.
/// </summary>
public class FPSScript : MonoBehaviour {

	private float updateInterval = 0.5f;

	private int frames;
	private float elapsed;

	void Update () {
		this.frames++;
		this.elapsed += Time.deltaTime;
		if (this.elapsed >= this.updateInterval) {
			float fps = this.frames / this.elapsed;
			Main.FPS = fps;
			UIManager.FPS = fps;
			this.GetComponent<Text> ().text = fps.ToString ("0");
			this.frames = 0;
			this.elapsed = 0;
		}
	}
}
