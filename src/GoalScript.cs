using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The start screen's goals: the level title (set by UIManager) and, for each colour with a goal,
/// how many gems of it to clear, shown as the top bar shows them before anything is cleared.
/// </summary>
public class GoalScript : GoalStatusScript {

	public Text levelNumText;

	void OnEnable () {
		this.InitializeGoalStatus ();
	}
}
