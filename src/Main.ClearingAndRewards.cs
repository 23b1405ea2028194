/*
 * Clears matched gems from the board grid, scores them and shows tutorial or score-based
 * encouragement. The same class also tears down grids, runs debug checks that the grid and the gem
 * objects agree, offers console commands that force an outcome, grants rewards after purchases,
 * and decides whether the level is won. ClearAndScoreGems acts on cells whose gem has replaceMe
 * set. It adds to the per-color, bolted and rock tallies, and HasGameBeenWon later compares those
 * tallies with the goal counts. The chain count and the longest match length are read when
 * scoring, so they must already hold this turn's values before gems are cleared.
 */
using System;
using System.Linq;
using UnityEngine;
using Opencoding.CommandHandlerSystem;
using UnityEngine.UI;

public partial class Main : MonoBehaviour {

	private delegate void DelegateActionOnGem (ref GameObject gemCausingAction, ref GameObject gemToActUpon);

	public enum Direction
	{
		up,
		down,
		left,
		right,
		none
	}
	
	/// <summary>
	/// ContinueGameAfterMovesPurchase moves the game to either noInput or gridFull.
	/// </summary>
	public enum GameState
	{
		noInput,
		showHint,
		calculateMove,
		gemsMoving,
		gemsMovingAndMatchesResolving,
		matchesResolving,
		immediateEffectsResolving,
		checkInvalidMove,
		addNewGem,
		gridFull,
		allResolved,
		winLoseScreen,
		startScreen,
		loading,
		paused
	}

	/// <summary>
	/// The gridFull branch of ContinueGameAfterMovesPurchase resets the resolve state to
	/// evaluating.
	/// </summary>
	enum ResolveState
	{
		evaluating,
		resolving,
		animating,
		removing,
		resolved
	}

	enum NeighborType
	{
		fourConnected,
		eightConnected,
		twoAwayEightConnected
	}

	enum WinLoseCondition
	{
		win,
		ranOutOfMoves,
		gridFull,
		none
	}

	/// <summary>
	/// Walks every cell and destroys each gem that has replaceMe set, nulling its slot and adding
	/// to the turn's score. The total score and atLeastOneGemDestroyedThisTurn change only when at
	/// least one cell was cleared, but totalNumGemsDestroyed is updated on every call.
	/// </summary>
	private void ClearAndScoreGems(ref GameObject[,] cells)
	{
		int numGemsCleared = 0;
		// A chainCount of zero or less still scores at 1x.
		int scoreMultiplier = Mathf.Max(chainCount, 1);
		int longMatchMultiplier = 1;

		int rockBonusMultiplier = 2;
		int bombBonus = 5;

		int scoreThisTurn = 0;
		string colorOfGemDestroyed = string.Empty;
		string encouragementText = string.Empty;

		// The long-match doubling covers the whole turn because it comes from the longest match,
		// and it applies only to simple and bolted gems.
		if(maxNumGemsInMatch >= minNumGemsForLongMatch) {
			longMatchMultiplier = 2;
		}

		for (int i = 0; i <= cells.GetUpperBound(0); i++) {
			for (int j = 0; j <= cells.GetUpperBound(1); j++) {
				GameObject tempGemObject = cells [i, j];

				if (tempGemObject == null) {
					continue;
				}

				// Placeholder empty clones are destroyed and counted. Destroy takes effect at the
				// end of the frame, so the object can still be read below.
				if(tempGemObject.name == "Empty(Clone)") {
					Debug.LogWarning("ClearAndScoreGems: empty clone being destroyed");
					Destroy(tempGemObject); 
					cells[i,j] = null;
					numGemsCleared++;
				}

				GemScript tempGemScript = tempGemObject.GetComponent<GemScript>();

				if(tempGemScript.replaceMe == true) {
					// Finds the gem's index in numClearedGems by matching its color against the
					// prefab list, and the first matching prefab wins. A color with no prefab adds
					// to no per-color tally.
					for(int k = 0; k <= _listOfGems.GetUpperBound(0); k++) {
						if(tempGemScript.gemColor == _listOfGems[k].GetComponent<GemScript>().gemColor) {
							numClearedGems[k]++;
							colorOfGemDestroyed = tempGemScript.gemColor;
							break;
						}
					}

					// Bolted gems of all three kinds feed the bolted goal tally, and a bolted rock
					// also counts as a rock just below.
					if(tempGemScript.type == GemScript.gemType.Bolted || tempGemScript.type == GemScript.gemType.BoltedRock || tempGemScript.type == GemScript.gemType.BoltedAreaBomb) {
						numClearedBoltedGems++;
					}

					// Rocks earn a flat double increment that ignores the chain and long-match
					// multipliers. With _scoreIncrement 10, a rock or bolted rock scores 20.
					if(tempGemScript.type == GemScript.gemType.Rock || tempGemScript.type == GemScript.gemType.BoltedRock) {
						numClearedRockGems++;
						scoreThisTurn += _scoreIncrement * rockBonusMultiplier;
					}

					//score increments - do not need ifs like above b/c rocks cannot be bombs
					if(tempGemScript.type == GemScript.gemType.Simple || tempGemScript.type == GemScript.gemType.Bolted) {
						// Example: with increment 10, chainCount 3 and the longest match at or
						// above minNumGemsForLongMatch, each simple or bolted gem scores 10*3*2 =
						// 60.
						scoreThisTurn += _scoreIncrement * scoreMultiplier * longMatchMultiplier;
					}

					// Bombs earn a flat five increments, for example 50 at increment 10, whatever
					// the chain.
					if(tempGemScript.type == GemScript.gemType.AreaBomb || tempGemScript.type == GemScript.gemType.BoltedAreaBomb) {
						scoreThisTurn += _scoreIncrement * bombBonus;
					}

					// The destroyed flag makes checkGrid skip this object while it is still
					// findable by tag before the deferred Destroy runs.
					tempGemScript.destroyed = true;
					
					Destroy(tempGemObject);
					cells[i,j] = null;
					numGemsCleared++;
				}
			}
		}
		if(numGemsCleared > 0){
			atLeastOneGemDestroyedThisTurn = true;

			//encouragements
			if(Application.loadedLevel <= _UIManager.lastTutorialLevel) {

				// On the first two tutorial levels every clearing turn gets a low encouragement.
				if(Application.loadedLevel == 1) {
					_UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.low, string.Empty);
				}
				else if(Application.loadedLevel == 2) {
					_UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.low, string.Empty);
				}
				else if(Application.loadedLevel == 3 && _scoreScript.score == 0) { 
					// Prompts for the color not just cleared. colorOfGemDestroyed holds the color
					// of the last replaceMe gem found in scan order.
					if(colorOfGemDestroyed == "green") {
						encouragementText = "Combine 3 blue tiles";
					}
					else {
						encouragementText = "Combine 3 green tiles";
					}
					_UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.manual, encouragementText);
				
					_goalStatusScript.InitializeGoalStatus();
					_UIManager.topUI.SetActive(true);
					_UIManager.topUIMenuButton.SetActive(false);
					_UIManager.topUINumMoves.SetActive(false);
				}
				else if(Application.loadedLevel == 4 && _scoreScript.score == 0) { 
					if(colorOfGemDestroyed == "yellow") {
						encouragementText = "Combine 3 red tiles";
					}
					else {
						encouragementText = "Combine 3 yellow tiles";
					}
					_UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.manual, encouragementText);
				}

			}
			else { //after the tutorial levels
				//total score should look like it shot up quickly
				if(scoreThisTurn >= 10*_scoreIncrement && scoreThisTurn < 12*_scoreIncrement) {
					_UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.low, string.Empty);
				}
				else if(scoreThisTurn >= 12*_scoreIncrement && scoreThisTurn < 15*_scoreIncrement) {
					_UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.medium, string.Empty);
				}
				else if(scoreThisTurn >= 15*_scoreIncrement) {
					_UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.high, string.Empty);
				}
			}
			// The score is added only after the level-3 and level-4 checks for a score of 0 have
			// run.
			_scoreScript.score += scoreThisTurn;
		}
		totalNumGemsDestroyed += numGemsCleared;
	}

	/// <summary>
	/// Destroys every gem object and, through ref, sets the caller's array variable to null. A null
	/// grid just stays null.
	/// </summary>
	private void ClearGrid(ref GameObject[,] grid)
	{
		if (grid != null) {
			for (int i = 0; i <= grid.GetUpperBound (0); i++) {
				for (int j = 0; j <= grid.GetUpperBound (1); j++) {
					if (grid [i, j] == null) {
						continue;
					}

					Destroy (grid [i, j]);           
				}           
			}      
		}
		grid = null;

	}

	/// <summary>
	/// Logs a text dump with rows from top (highest j) to bottom, one section per enabled flag;
	/// null grid logs nothing.
	/// </summary>
	private void PrintGrid(ref GameObject[,] grid, bool current, bool previous, bool next, bool colors)
	{
		GameObject tempGemObject;
		GemScript tempGemScript;

		string result = "PrintGrid() Current State of Grid \n\n";

		if (grid == null) {
			return;
		}

		if (previous) {
			
			result += "--- Previous Grid Coordinates --- \n";

			for (int j = grid.GetUpperBound (1); j >= 0; j--) {
				string line = j.ToString () + " ";
				
				for (int i = 0; i <= grid.GetUpperBound (0); i++) {

					// Null cells and placeholder clones print as "[ , ]" instead of a coordinate.
					if (grid [i, j] == null || grid[i,j].name == "Empty(Clone)") {
						line += "[ , ]";
					} else {
						tempGemObject = grid [i, j];
						tempGemScript = tempGemObject.GetComponent<GemScript> ();
						line += tempGemScript.previousCoord.ToString ();
					}
				}
				line += "\n";
				result += line;
			}
			result += "\n";
		}

		if (current) {
			
			result += "--- Current Grid Coordinates --- \n";
			
			for (int j = grid.GetUpperBound (1); j >= 0; j--) {
				string line = j.ToString () + " ";
				
				for (int i = 0; i <= grid.GetUpperBound (0); i++) {
					
					if (grid [i, j] == null || grid[i,j].name == "Empty(Clone)") {
						line += "[ , ]";
					} else {
						tempGemObject = grid [i, j];
						tempGemScript = tempGemObject.GetComponent<GemScript> ();
						line += tempGemScript.currentCoord.ToString ();
					}
				}
				line += "\n";
				result += line;
			}
			result += "\n";
		}

		if (next) {
			result += "--- Next Grid Coordinates --- \n";
			
			for (int j = grid.GetUpperBound (1); j >= 0; j--) {
				string line = j.ToString () + " ";
				
				for (int i = 0; i <= grid.GetUpperBound(0); i++) {
				
					if (grid[i,j] == null || grid[i,j].name == "Empty(Clone)") {
						line += "[ , ]";
					} else {
						tempGemObject = grid[i,j];
						tempGemScript = tempGemObject.GetComponent<GemScript>();
						line += tempGemScript.nextCoord.ToString();
					}
				}
				line += "\n";
				result += line;
			}
			result += "\n";
		}
		
		if (colors) {
			result += "--- Gem Colors --- \n";
			
			for (int j = grid.GetUpperBound (1); j >= 0; j--) {
				string line = j.ToString () + " ";

				for (int i = 0; i <= grid.GetUpperBound (0); i++) {

					if (grid [i, j] == null || grid[i,j].name == "Empty(Clone)") {
						line += "[     ]";
					} else {
						tempGemObject = grid [i, j];
						if(tempGemObject == null) {
							Debug.LogError("PrintGrid: gem is null");
						}
						tempGemScript = tempGemObject.GetComponent<GemScript> ();
						if(tempGemScript == null) {
							Debug.LogError("PrintGrid: gemScript is null");
						}
						line = line + "[" + tempGemScript.gemColor + "]";
					}
				}
				line += "\n";
				result += line;
			}
			result += "\n";
		}
		Debug.Log(result);
	}

	/// <summary>
	/// Only logs warnings and changes nothing. It assumes gem local positions are in grid units, so
	/// rounding x and y gives the cell index.
	/// </summary>
	private void checkGrid(ref GameObject[,] grid) {

		//checks two things

		//first, if an object is not in the grid, give a warning

		//second, if an object is in the grid and thinks it is in the grid, then make sure its current coord record lines up with its location, i.e. is not wrong
		GameObject[] objectArray = GameObject.FindGameObjectsWithTag("Gem");

		for(int i = 0; i < objectArray.Length; i++) {

			GameObject tempGemObject = objectArray[i];

			int objectX = Mathf.RoundToInt(tempGemObject.transform.localPosition.x);
			int objectY = Mathf.RoundToInt(tempGemObject.transform.localPosition.y);

			bool objectFound = false;

			//filter out gems that got zoomed out
			if(objectX == 1000 && objectY == 1000) {
				continue;
			}

			for (int j = 0; j <= grid.GetUpperBound (0); j++) {
				for (int k = 0; k <= grid.GetUpperBound (1); k++) {
					if(grid[j,k] != null && grid[j,k].name != "Empty(Clone)") {
						if(grid[j,k] == tempGemObject) {
							objectFound = true;
							break;
						}
					}
				}
			}

			// Gems flagged destroyed are skipped because FindGameObjectsWithTag can still return
			// them before the deferred Destroy runs.
			if(objectFound == false && !tempGemObject.GetComponent<GemScript>().destroyed) {
				Debug.LogWarning("checkGrid: gem is not in the grid - [" + objectX + "," + objectY + "] " + tempGemObject.GetComponent<GemScript>().ToString());
			}
		}

		//in grid
		for (int j = 0; j <= grid.GetUpperBound (0); j++) {
			for (int k = 0; k <= grid.GetUpperBound (1); k++) {
				if(grid[j,k] == null || grid[j,k].name == "Empty(Clone)") {
					continue;
				}

				GameObject tempGemObject = grid[j,k];
				GemScript tempGemScript = tempGemObject.GetComponent<GemScript>();

				int tempGemObjectX = Mathf.RoundToInt(tempGemObject.transform.localPosition.x);
				int tempGemObjectY = Mathf.RoundToInt(tempGemObject.transform.localPosition.y);
				
				// Compares the stored currentCoord with the rounded local position, for example
				// currentCoord [2,3] against a position that rounds to [2,4].
				if(tempGemScript.currentCoord.x != tempGemObjectX || tempGemScript.currentCoord.y != tempGemObjectY) {
					string debugString = "checkGrid: gem current coord doesn't match its position \n";
					debugString += tempGemScript.gemColor + " currentCoord: " + tempGemScript.currentCoord.ToString() + " actual:[" + tempGemObjectX + "," + tempGemObjectY + "]\n";
					debugString += "replaceMe: " + tempGemScript.replaceMe + " destroyed: " + tempGemScript.destroyed; 
					Debug.LogWarning(debugString);
				}
			}
		}
	}

	/// <summary>
	/// The CommandHandler attribute exposes these methods as console commands, and OnDestroy
	/// unregisters this instance's handlers.
	/// </summary>
	[CommandHandler(Description = "Forces the current level to be won")]
	void ForceWinLevel() {
		ShowWinLoseScreen(true, 0, false, 0, 0, 0, true);
	}
	
	[CommandHandler(Description = "Forces the current level to be lost")]
	void ForceLoseLevel() {
		ShowWinLoseScreen(false, 0, false, 0, 0, 0, true);
	}

	[CommandHandler(Description = "Forces the number of moves to zero")]
	void ForceRunOutOfMoves() {
		// Sets the moves to zero, then runs the normal win/lose check on the live grid.
		_numMovesScript.setNumMoves(0);
		CheckWinLoseConditionMet(ref _arrayOfShapes, false);
	}

	void OnDestroy() {
		CommandHandlers.UnregisterCommandHandlers(this);
	}
	
	/// <summary>
	/// Queues an area bomb as the next gem, shows its sprite in the preview, and adds five moves.
	/// The level reported to analytics counts from the last tutorial level.
	/// </summary>
	public void AddFiveMovesAndABomb() {
		GemScript tempGemScript;
		SpriteRenderer spriteRenderer;

		bool isImageAHidden = false;

		int level = Application.loadedLevel - _UIManager.lastTutorialLevel;

		UnityEngine.UI.Image nextImageA = _UIManager.nextImageA.GetComponent<UnityEngine.UI.Image>();
		UnityEngine.UI.Image nextImageB = _UIManager.nextImageB.GetComponent<UnityEngine.UI.Image>();

		// When image A is scaled to zero, the bomb sprite goes into image B; otherwise it goes
		// into image A.
		if(_UIManager.nextImageA.transform.localScale == new Vector3(0.0f, 0.0f, 0.0f)) {
			isImageAHidden = true;	//in position B - so if A is asked for - that means B exists
		}

		//find area bomb using listofspecialgems 
		
		for (int i = 0; i <= _listOfSpecialGems.GetUpperBound(0); i++){
			tempGemScript = _listOfSpecialGems[i].GetComponent<GemScript>();

			// Only the uncolored area-bomb prefab qualifies. It is instantiated off screen and
			// stored as nextGem.
			if(tempGemScript.gemColor == string.Empty && tempGemScript.type == GemScript.gemType.AreaBomb) {
				nextGem = Instantiate (_listOfSpecialGems [i], offScreen , transform.rotation) as GameObject;
				spriteRenderer = _listOfSpecialGems[i].GetComponent<SpriteRenderer>();

				if(isImageAHidden) {
					nextImageB.sprite = spriteRenderer.sprite;
				} 
				else {
					nextImageA.sprite = spriteRenderer.sprite;
				}
			}
		}

		_numMovesScript.setNumMoves(_numMovesScript.numMoves + 5);
		numFiveMovesOneBombUsed++;

		AnalyticsManager.logEventWithParameters("giving_five_moves_one_bomb", new System.Collections.Generic.Dictionary<string, string>() {
			{ "levelNum", UIManager.LevelNumToString (level, "level") }});
		Debug.Log ("Main: added 5 extra moves and a bomb is next!");
	}

	public void ContinueGameAfterMovesPurchase() {

		// Gems are counted through CountNumGemsIgnoreNoSpawns so the total can be compared with
		// maxNumGemsInGrid.
		int numGemsInGrid = CountNumGemsIgnoreNoSpawns(ref _arrayOfShapes);

		// Turns touch input back on before the state is chosen.
		GetComponent<EasyTouch>().enabled = true;

		// When the grid is at capacity, play resumes only if a match exists. Otherwise the game
		// goes straight to gridFull so the full-grid outcome is handled.
		if(numGemsInGrid >= maxNumGemsInGrid) {
			if(verticalHorizontalMatching) {
				matches = FindAllVerticalHorizontalMatches(ref _arrayOfShapes);
			}
			else {
				matches = FindAll4ConnectedMatches(ref _arrayOfShapes);
			}

			if(matches.Count <= 0) {
				gameState = GameState.gridFull;
				resolveState = ResolveState.evaluating;
			}
			else {
				gameState = GameState.noInput;
			}
		}
		else {
			gameState = GameState.noInput;
		}
	}
	
	public void AddFiveLives() {
		CounterLives tempCounterLives = _UIManager.counterObject.GetComponent<CounterLives>();

		AnalyticsManager.logEventWithParameters ("giving_five_lives", new System.Collections.Generic.Dictionary<string, string>() {
		});
		Debug.Log ("Main: adding five lives to the upcoming lives counter!");
		
		// Lives are added only when a saved "Lives" key exists, and the timer is stopped after
		// adding them. The analytics event and the log run regardless.
		if(MyPlayerPrefs.HasKey("Lives")) {
			tempCounterLives.AddLives(5);
			tempCounterLives.StopTimer();
		}
	}

	/// <summary>
	/// Returns true only when every color goal, the bolted goal and the rock goal are met and moves
	/// are not negative. A goal of zero counts as met.
	/// </summary>
	public bool HasGameBeenWon() {
		
		int numGemsInGrid;
		int numGemsLeftToClearForFullLevelClear = 0;
		int numBoltedGemsLeft = 0;
		int numRockGemsLeft = 0;
		bool boltedGoalMet = false;
		bool rockGoalMet = false;
		bool hasGameBeenWon = false;

		numGemsInGrid = CountNumGemsIgnoreNoSpawns (ref _arrayOfShapes);

		//number of pops for each color gem
		if(goalNumGems != null) {
			for (int i = 0; i <= goalNumGems.GetUpperBound (0); i++) {
				if (goalNumGems [i] > 0) {
					// Clears over a color's goal are clamped to zero so they cannot offset another
					// color. For example, goal 10 with 12 cleared adds 0, and goal 10 with 7
					// cleared adds 3.
					numGemsLeftToClearForFullLevelClear += Mathf.Max (goalNumGems [i] - numClearedGems [i], 0);
				}
			}
		}
		
		//number of BOLTED pops - regular and area bombs
		if (goalNumBoltedGems > 0) {
			if(numClearedBoltedGems >= goalNumBoltedGems) {
				boltedGoalMet = true;
			}
			numBoltedGemsLeft = goalNumBoltedGems - numClearedBoltedGems;
		}
		else {
			boltedGoalMet = true;
		}

		//number of ROCK pops - regular and area bombs
		if (goalNumRockGems > 0) {
			if(numClearedRockGems >= goalNumRockGems) {
				rockGoalMet = true;
			}
			numRockGemsLeft = goalNumRockGems - numClearedRockGems;
		}
		else {
			rockGoalMet = true;
		}

		if (numGemsLeftToClearForFullLevelClear <= 0 && _numMovesScript.numMoves >= 0 && boltedGoalMet && rockGoalMet) {
			hasGameBeenWon = true;
		}
		
		return hasGameBeenWon;

	}
}
