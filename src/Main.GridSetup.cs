using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;

public partial class Main : MonoBehaviour {

	/// <summary>
	/// Counts how many gems are in the grid, doesn't binarily count size = 1 or size = 0.
	/// Returns the 'WinLoseCondition' that has been met, 'none' otherwise.
	/// </summary>
	private WinLoseCondition CheckWinLoseConditionMet(ref GameObject[,] grid, bool alreadyShuffled = false) {

		// Summary counters below count remaining goals, not gems on the board; only
		// totalGemsInGrid reflects the board contents.
		int numGemsLeft   = 0;
		int numBoltedGemsLeft = 0;
		int numRockGemsLeft   = 0;
		bool boltedWin = false;
		bool rockWin   = false;
		WinLoseCondition result = WinLoseCondition.none;
		bool isGridFull = false;
		ArrayList legalMoves = new ArrayList();

		// make sure the number of gems is actually capable of reaching max capacity
		int totalGemsInGrid = CountNumGemsIgnoreNoSpawns(ref _arrayOfShapes);

		// see if grid reach required number of gems
		if (goalNumGems != null) {
			for (int i = 0; i <= goalNumGems.GetUpperBound(0); ++i) {
				if (goalNumGems[i] > 0) {
					// Adds only the shortfall per colour, clamped at zero, so clearing extra of
					// one colour never offsets another colour still owed.
					numGemsLeft = numGemsLeft + Mathf.Max(goalNumGems[i] - numClearedGems[i], 0);
				}
			}
		}

		// see if enough bolted gems have been cleared
		if (goalNumBoltedGems > 0) {
			if (numClearedBoltedGems >= goalNumBoltedGems) {
				boltedWin = true;
			}
			// Remaining bolted count is unclamped here, so over-clearing yields a negative value
			// that is passed on to the screens.
			numBoltedGemsLeft = goalNumBoltedGems - numClearedBoltedGems;
		}
		// otherwise there are no bolted gems to worry about
		else {
			// A goal of zero or less means the bolted condition is already satisfied.
			boltedWin = true;
		}

		// see if enough rock gems have been cleared
		if (goalNumRockGems > 0) {
			if (numClearedRockGems >= goalNumRockGems) {
				rockWin = true;
			}
			numRockGemsLeft = goalNumRockGems - numClearedRockGems;
		}
		// otherwise there are no rock gems to worry about
		else {
			// A goal of zero or less means the rock condition is already satisfied.
			rockWin = true;
		}

		// grid full check
		if (totalGemsInGrid >= maxNumGemsInGrid) {
			// Here "isGridFull" means the grid is at or above capacity; it is what gates the
			// legal-move search and is reported to the screens.
			isGridFull = true;
		}

		// Win is tested before running out of moves, so clearing the last goal on the final move
		// still counts as a win even when numMoves is 0.
		if (numGemsLeft <= 0 && _numMovesScript.numMoves >= 0 && boltedWin && rockWin) {
			result = WinLoseCondition.win;
			// On a win the move counter is decremented once more before it is shown on the win
			// screen.
			_numMovesScript.setNumMoves(_numMovesScript.numMoves - 1);
			ShowWinLoseScreen(true, _numMovesScript.numMoves, isGridFull, numGemsLeft, numBoltedGemsLeft, numRockGemsLeft);
		}
		else {
			// Reached only when the goals are unmet; zero or fewer moves ends in the buy-moves
			// screen rather than a loss screen.
			if (_numMovesScript.numMoves <= 0) {
				result = WinLoseCondition.ranOutOfMoves;
				_UIManager.ShowBuyMovesScreen(isGridFull, numGemsLeft, numBoltedGemsLeft, numRockGemsLeft, false);
			}
			else if (isGridFull) {
				// The legal-move search must use the same matching rule as play, so the level's
				// matching mode picks which finder runs.
				if (verticalHorizontalMatching) {
					legalMoves = FindAllVerticalHorizontalMatches(ref _arrayOfShapes);
				}
				else {
					legalMoves = FindAll4ConnectedMatches(ref _arrayOfShapes);
				}
				
				// no more moves are left - grid is full, but no possible matches
				if (legalMoves.Count <= 0) {
					result = WinLoseCondition.gridFull;
				}
			}
			if (result == WinLoseCondition.gridFull) {
				if (shuffleWhenFull) {
					// With shuffling enabled the loss screen appears only on the check made after
					// a shuffle, so the caller gets one chance to reshuffle a full, stuck grid.
					if (alreadyShuffled) {
						ShowWinLoseScreen(false, _numMovesScript.numMoves, isGridFull, numGemsLeft, numBoltedGemsLeft, numRockGemsLeft);
					}
				}
				// if we don't shuffle if there are no possible moves left – then end the game
				else {
					ShowWinLoseScreen(false, _numMovesScript.numMoves, isGridFull, numGemsLeft, numBoltedGemsLeft, numRockGemsLeft);
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Two-phase step driven by repeated calls: the first call resolves and starts movement
	/// animation, the next clears, scores and settles the grid. Each call advances exactly one
	/// phase.
	/// </summary>
	private void ResolveAndAnimateMatches(ref ArrayList matches) {
		if (resolveState == ResolveState.evaluating) {
			ResolveMatches (ref matches, ref _arrayOfShapes);
			CalculateMoveGems (directionOfGravity, ref _arrayOfShapes, ref matches);
			AnimateGemMovement (ref _arrayOfShapes);
			resolveState = ResolveState.animating;
		}
		else if (resolveState == ResolveState.animating) {
			ClearAndScoreGems (ref _arrayOfShapes);
			UpdateGridPostMovement (directionOfGravity, ref _arrayOfShapes); 
			resolveState = ResolveState.resolved;
		}
		else {
			Debug.LogWarning ("ResolveAndAnimateMatches(): unknown resolveState" + resolveState);
		}
	}

	/// <summary>
	/// Three-phase version of the above; if the resolve pass produced no immediate effect the state
	/// stays resolved and the animate phases are skipped.
	/// </summary>
	private void ResolveAndAnimateImmediateEffects(ref ArrayList immediateEffectGems) {
		if (resolveState == ResolveState.evaluating) {
			ResolveImmediateEffects (ref immediateEffectGems, ref _arrayOfShapes);
			if (atLeastOneImmediateEffectThisStep == true) {
				resolveState = ResolveState.resolving;
			}
			else {
				resolveState = ResolveState.resolved;
			}
		}
		else if (resolveState == ResolveState.resolving) {
			AnimateGemMovement (ref _arrayOfShapes);
			resolveState = ResolveState.animating;

		}
		else if (resolveState == ResolveState.animating) {
			ClearAndScoreGems (ref _arrayOfShapes);
			UpdateGridPostMovement (directionOfGravity, ref _arrayOfShapes);
			resolveState = ResolveState.resolved;
		}
		else {
			Debug.LogWarning ("ResolveAndAnimateImmediateEffects(): unknown resolveState" + resolveState);
		}
	}

	/// <summary>
	/// Checks for GO's that are tagged as 'tiles' made in the editor during 'Play Mode' time.
	/// This is separate so that level designers might make quick changes in the editor and quickly test them out.
	/// Returns true if tiles were found, false otherwise.
	/// </summary>
	private bool CheckForGridCreatedInEditor() {

		// Reads the level from objects tagged in the scene; tiles set the grid size, gems fill it,
		// goals and moves text set the targets.
		GameObject[] tilesInGrid = GameObject.FindGameObjectsWithTag("Grid");
		GameObject[] gemsInGrid = GameObject.FindGameObjectsWithTag("Gem");
		GameObject[] goalsInGrid = GameObject.FindGameObjectsWithTag("Goal");
		GameObject numMovesInGrid = GameObject.FindGameObjectWithTag("NumMoves");
		GameObject[] editorOnlyInGrid = GameObject.FindGameObjectsWithTag("EditorOnly");
		GameObject[] setupOnlyInGrid = GameObject.FindGameObjectsWithTag("SetupOnly");

		int x = 0;
		int y = 0;
		int numBlockers = 0;
		int numGaps = 0;
		int numNoSpawns = 0;

		// There are no tiles to find in the grid during 'Play Mode' time – exit function false
		if (tilesInGrid.Length == 0) {
			// No Grid-tagged tiles means no editor layout; the caller falls back to generating the
			// grid.
			return false;
		}

		_gridWidth = 0;
		_gridHeight = 0;

		// find the largest coordinates to size the grid
		foreach (GameObject tile in tilesInGrid) {
			x = Mathf.RoundToInt(tile.transform.localPosition.x);
			y = Mathf.RoundToInt(tile.transform.localPosition.y);

			// reset the maximum width of the grid assuming the game objects in the grid are not in order
			if (x > (_gridWidth-1)) {
				// Size is the largest rounded local coordinate plus one, e.g. tiles at x = 0..6
				// give a width of 7. Tiles may come in any order.
				_gridWidth = x + 1;
			}

			// reset the maximum height of the grid assuming the game objects in the grid are not in order
			if (y > (_gridHeight-1)) {
				_gridHeight = y + 1;
			}

			// count the blocker, gap and noSpawn tiles so their coordinate arrays can be sized
			BackgroundTileScript tileScript = tile.GetComponent<BackgroundTileScript>();
			if (tileScript.type == BackgroundTileScript.TileType.Blocker) {
				++numBlockers;
			}
			else if (tileScript.type == BackgroundTileScript.TileType.Gap) {
				++numGaps;
			}
			else if (tileScript.type == BackgroundTileScript.TileType.NoSpawn) {
				++numNoSpawns;
			}
		}

		// create the grid instance if it does not already exist
		if (_arrayOfShapes == null || _arrayOfShapes.GetUpperBound(0) != (_gridWidth-1) || _arrayOfShapes.GetUpperBound(1) != (_gridHeight-1)) {
			_arrayOfShapes = new GameObject[_gridWidth, _gridHeight];
		}

		// create the background grid instance if it does not already exist
		if (gridBackground == null || gridBackground.GetUpperBound(0) != (_gridWidth-1) || gridBackground.GetUpperBound(1) != (_gridHeight-1)) {
			gridBackground = new GameObject[_gridWidth, _gridHeight];
		}

		// size gapsInTheGrid to hold the gap tiles set in the editor
		if (numGaps > 0) {
			// These coordinate arrays are kept from earlier runs when a level has none of that
			// tile type, so stale entries can survive.
			if (gapsInTheGrid == null || gapsInTheGrid.Length != numGaps) {
				gapsInTheGrid = new GridCoordinate[numGaps];
			}
		}

		// size blockersInTheGrid to hold the blocker tiles set in the editor
		if (numBlockers > 0) {
			if (blockersInTheGrid == null || blockersInTheGrid.Length != numBlockers) {
				blockersInTheGrid = new GridCoordinate[numBlockers];
			}
		}

		// size noSpawnsInTheGrid to hold the noSpawn tiles set in the editor
		if (numNoSpawns > 0) {
			if (noSpawnsInTheGrid == null || noSpawnsInTheGrid.Length != numNoSpawns) {
				noSpawnsInTheGrid = new GridCoordinate[numNoSpawns];
			}
		}

		// fill the background grid with the tiles
		foreach (GameObject tile in tilesInGrid) {
			x = Mathf.RoundToInt(tile.transform.localPosition.x);
			y = Mathf.RoundToInt(tile.transform.localPosition.y);

			// warn if something is already there
			if (gridBackground[x, y] != null) {
				Debug.LogWarning ("CheckForGridCreatedInEditor(): gridBackground[" + x + "," + y + "] already contains an object: " + gridBackground[x, y]);
			}

			gridBackground[x, y] = tile;

			// deactivate the grid game object prior to making them visible later
			gridBackground[x, y].SetActive(false);

			BackgroundTileScript bts = tile.GetComponent<BackgroundTileScript>();

			// store the coordinates of the blocker, gap and noSpawn tiles set in the editor
			if (bts.type == BackgroundTileScript.TileType.Blocker) {
				// Slots are filled from the end backwards, using the count from the first pass as
				// the next free index; both passes must classify tiles identically or this
				// overruns.
				blockersInTheGrid[numBlockers - 1] = new GridCoordinate(x, y);
				--numBlockers;
			}
			else if (bts.type == BackgroundTileScript.TileType.Gap) {
				gapsInTheGrid[numGaps - 1] = new GridCoordinate(x, y);
				--numGaps;
			}
			else if (bts.type == BackgroundTileScript.TileType.NoSpawn) {
				noSpawnsInTheGrid[numNoSpawns - 1] = new GridCoordinate(x, y);
				--numNoSpawns;
			}

		}
		
		// fill the grid with gems
		foreach (GameObject gem in gemsInGrid) {
			x = Mathf.RoundToInt(gem.transform.localPosition.x);
			y = Mathf.RoundToInt(gem.transform.localPosition.y);

			// allows the gem to match if it is replaced in Play time
			GemScript tempGS = gem.GetComponent<GemScript>();
			if (tempGS == null) {
				Debug.LogError("Main.cs CheckForGridCreatedInEditor(): gemScript for tiles found in the grid is null");
			}
			// The stored coordinate must equal the grid position for the gem to be matched after
			// being placed in the editor.
			tempGS.currentCoord.x = x;
			tempGS.currentCoord.y = y;

			foreach (Transform child in gem.transform) {
				GameObject texture = child.gameObject;

				// if we're in colorblind mode - make the gem's symbol visible
				if (_UIManager.isColorBlindModeOn) {
					texture.SetActive(true);
					texture.GetComponent<Renderer>().sortingLayerName = "PuzzleGrid";
				}
				// otherwise keep it hidden
				else {
					texture.SetActive(false);
				}
			}

			// warn if something is already there
			if (_arrayOfShapes[x, y] != null) {
				Debug.LogWarning ("CheckForGridCreatedInEditor(): _arrayOfShapes[" + x + "," + y + "] already contains an object: " + _arrayOfShapes[x, y]);
			}

			_arrayOfShapes[x, y] = gem;

			// deactivate the grid game object prior to making them visible later
			_arrayOfShapes[x, y].SetActive(false);
		}

		// fill the goalGems
		if (goalsInGrid.Length > 0) {
			if (goalNumGems == null || goalNumGems.Length != System.Math.Max(goalsInGrid.Length, _listOfGems.Length)) {
				// Length is at least the gem palette size because the goals are indexed by palette
				// position below, not by goal order.
				goalNumGems = new int[System.Math.Max(goalsInGrid.Length, _listOfGems.Length)];
			} else {
				// only the goals found below count
				System.Array.Clear(goalNumGems, 0, goalNumGems.Length);
			}
			foreach (GameObject goal in goalsInGrid) {
				bool foundMatch = false;

				GemScript goalGS = goal.GetComponent<GemScript>();
				for (int i = 0; i <= _listOfGems.GetUpperBound(0); ++i) {
					GemScript listGemGS = _listOfGems[i].GetComponent<GemScript>();
					if (listGemGS.gemColor == goalGS.gemColor) {
						// The goal count is read from the goal's child Text; non-numeric text
						// makes Convert throw.
						goalNumGems[i] = System.Convert.ToInt32(goal.GetComponentInChildren<Text>().text);
						foundMatch = true;
						break;
					}
				}
				// Goals that match no simple gem colour are checked against special gems; only
				// Bolted and Rock goals are stored.
				if (!foundMatch) {
					for (int i = 0; i <= _listOfSpecialGems.GetUpperBound(0); ++i) {
						GemScript listGemGS = _listOfSpecialGems[i].GetComponent<GemScript>();
						if (goalGS.type == GemScript.gemType.Bolted && goalGS.gemColor == listGemGS.gemColor) {
							goalNumBoltedGems = System.Convert.ToInt32(goal.GetComponentInChildren<Text>().text);
							break;
						}
						else if (goalGS.type == GemScript.gemType.Rock && goalGS.gemColor == listGemGS.gemColor) {
							goalNumRockGems = System.Convert.ToInt32(goal.GetComponentInChildren<Text>().text);
							break;
						}
					}
				}
			}
		}

		// fill the numMoves
		if (numMovesInGrid != null) {
			goalNumMoves = System.Convert.ToInt32(numMovesInGrid.GetComponent<Text>().text);
		}

		// disable any editor-only game objects
		foreach (GameObject editorObj in editorOnlyInGrid) {
			editorObj.SetActive(false);
		}

		// disable any setup-only game objects
		foreach (GameObject setupObj in setupOnlyInGrid) {
			setupObj.SetActive(false);
		}

		return true;
	}

	/// <summary>
	/// Generates the grid background.
	/// </summary>
	private void GenerateGridBackground() {
		GameObject newTile;
		bool isGapTile = false;
		bool isBlockerTile = false;

		// create the background grid instance if it does not already exist
		if (gridBackground == null) {
			// Unlike the editor path, an existing array is reused without checking its size
			// against the current dimensions.
			gridBackground = new GameObject[_gridWidth, _gridHeight];
		}
		
		// allocate all background gems
		for (int d = 0; d <= _gridWidth-1; ++d) {
			for (int e = 0; e <= _gridHeight-1; ++e) {
				// Cells already filled, such as tiles read from the editor layout, are left
				// untouched.
				if (gridBackground[d, e] == null) {

					// check to see if this tile is a gap
					if (gapsInTheGrid != null) {
						foreach (GridCoordinate element in gapsInTheGrid) {	
							if ((element.x == d) && (element.y == e)) {
								isGapTile = true;
							}
						}
					}

					// check to see if this tile is a blocker
					if (blockersInTheGrid != null) {
						foreach (GridCoordinate element in blockersInTheGrid) {	
							if ((element.x == d) && (element.y == e)) {
								isBlockerTile = true;
							}
						}
					}

					// Blocker takes precedence when a cell is listed as both gap and blocker.
					if (isBlockerTile) {
						if (blockingBackgroundTile == null) {
							Debug.LogError ("Main: blockingBackgroundTile is null");
						}
			
						if (transform.Equals(null)) {
							Debug.LogError ("Main: transform.rotation is null");
						}
						newTile = Instantiate (blockingBackgroundTile, new Vector3 (d, e, 0), transform.rotation) as GameObject;
					}
					else if (isGapTile) {
						if (gapBackgroundTile == null) {
							Debug.LogError ("Main: gapBackgroundTile is null");
						}
			
						if (transform.Equals(null)) {
							Debug.LogError ("Main: transform.rotation is null");
						}
						newTile = Instantiate (gapBackgroundTile, new Vector3 (d, e, 0), transform.rotation) as GameObject;
					}
					else {
						if (backgroundTile == null) {
							Debug.LogError ("Main: backgroundTile is null");
						}
			
						if (transform.Equals(null)) {
							Debug.LogError ("Main: transform.rotation is null");
						}
						newTile = Instantiate (backgroundTile, new Vector3 (d, e, 0), transform.rotation) as GameObject;
					}

					if (newTile == null) {
						Debug.LogError ("Main: newTile is null");
					}
					newTile.GetComponent<Renderer>().sortingLayerName = "PuzzleGridBackground";
					gridBackground[d, e] = newTile;
					gridBackground[d, e].SetActive(false);
					// The flags carry across iterations, so they must be reset for each new cell.
					isGapTile = false;
					isBlockerTile = false;
				}
			}
		}
	}

	public void ShowGrid(bool setActive) {
		GameObject myGameObject;

		// Tiles and gems start fully transparent and fade to their target colour over 0.75 s; the
		// shared tween id lets every fade be found by that id.
		Color32 fadedColor = new Color32(255, 255, 255, 0);
		Color32 visibleColor = new Color32(255, 255, 255, 255);

		if (gridBackground != null && _arrayOfShapes != null) {
			for (int d = 0; d <= _gridWidth-1; ++d) {
				for (int e = 0; e <= _gridHeight-1; ++e) {
					// show the background grid
					myGameObject = gridBackground[d, e];
					if (myGameObject != null) {
						if (setActive) {
							// Background tiles fade to their own configured colour and alpha; the
							// reset after this block keeps that colour from reaching the gem fade.
							visibleColor = myGameObject.GetComponent<BackgroundTileScript>().targetAlpha;
							myGameObject.SetActive(setActive);
							Renderer myRenderer = myGameObject.GetComponent<Renderer>();
							if (myRenderer != null) {
								SpriteRenderer mySpriteRenderer = myRenderer.GetComponent<SpriteRenderer>();
								if (mySpriteRenderer != null) {
									mySpriteRenderer.color = fadedColor;
									mySpriteRenderer.DOColor(visibleColor, 0.75f).SetEase(Ease.OutQuart).SetId("Game_tween"); 
								}
							}
						}
						else {
							myGameObject.SetActive(setActive);
						}
					}
					visibleColor = new Color32(255, 255, 255, 255);
					// show the grid
					myGameObject = _arrayOfShapes[d, e];
					if (myGameObject != null) {
						if (setActive) {
							myGameObject.SetActive(setActive);
							SpriteRenderer spriteRenderer = myGameObject.GetComponent<SpriteRenderer>();
							if (spriteRenderer != null) {
								spriteRenderer.color = fadedColor;
								spriteRenderer.DOColor(visibleColor, 0.75f).SetEase(Ease.OutQuart).SetId("Game_tween"); 
							}
						}
						else {
							myGameObject.SetActive(setActive);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Fills the grid with gems. It should only be used during 'start' and 'reshuffle' time.
	/// </summary>
	private void FillGridWithGems(ref GameObject[,] grid) {
		// Clamp the fill to the grid: at most the top row, at least -1. A fill height of -1 leaves
		// the column empty because the row loop runs while j <= maxFill.
		_maxFillHeight = Mathf.Min(_maxFillHeight, (_gridHeight-1));
		_minFillHeight = Mathf.Max(_minFillHeight, -1);

		GameObject myGem;
		GemScript myGemScript;
		GemScript compareMyGemScript;
		int countGemsBelow = 0;
		int countGemsLeft  = 0;

		int maxFill = _maxFillHeight;

		// fill the grid with gems
		for (int i = 0; i <= _gridWidth - 1; ++i) {
			if (_randomFillHeight) {
				// Upper bound is exclusive for ints, hence +1 so _maxFillHeight itself can be
				// chosen.
				maxFill = Random.Range(_minFillHeight, (_maxFillHeight+1));
			}
			for (int j = 0; j <= maxFill; ++j) {

				// randomely pick a gem type/color from the array of gems
				int index = Random.Range(0, _listOfGems.Length);
				myGem = _listOfGems[index];
				myGemScript = myGem.GetComponent<GemScript>();

				// check to see if there are gems below the current one that match so we can prevent
				// 3 in a row gems next to a newly spawned one.
				countGemsBelow = 0;
				countGemsLeft  = 0;
				// Count same-coloured gems directly below and to the left; two in a row plus the
				// new gem would already be a match at spawn.
				for (int k = (j-1); k >= 0; --k) {
					if ((grid[i, k] == null) || (grid[i, k].name == "Empty(Clone)")) {
						break;
					}
					else {
						compareMyGemScript = grid[i, k].GetComponent<GemScript>();
						if (myGemScript.gemColor != compareMyGemScript.gemColor) {
							break;
						}
						else {
							++countGemsBelow;
						}
					}
				}

				for (int k = (i-1); k >= 0; --k) {
					if ((grid[k, j] == null) || (grid[k, j].name == "Empty(Clone)")) {
						break;
					}
					else {
						compareMyGemScript = _arrayOfShapes[k, j].GetComponent<GemScript>();
						if (myGemScript.gemColor != compareMyGemScript.gemColor) {
							break;
						}
						else {
							++countGemsLeft;
						}

					}
				}

				// Shifting to the next palette colour breaks the run in the direction tested, but
				// the new colour is not checked again, so a run can still form in the other
				// direction.
				if (countGemsBelow >= 2 || countGemsLeft >= 2) {
					index = (index+1) % _listOfGems.Length;
				}
				myGem = Instantiate (_listOfGems [index], new Vector3 (i, j, 0), transform.rotation) as GameObject;
				myGemScript = myGem.GetComponent<GemScript>();
				myGemScript.currentCoord.x = i;
				myGemScript.currentCoord.y = j;
				myGem.GetComponent<Renderer>().sortingLayerName = "PuzzleGrid";
				grid[i, j] = myGem;
			}
		}
	}

	/// <summary>
	/// Top-level function responsible for initializing any editor-guided gem placement, as well as the random fill, 
	///	if set in the editor (i.e. you want 30% to be filled randomly) and randomFill is set to true.
	/// </summary>
	private void ConfigureGridWithGems(ref GameObject[,] grid) {
		GameObject myGem;
		GemScript myGemScript;
		BackgroundTileScript bts;
		int gemIndex = 0;
		int numGemsToPlace;

		// create the grid instance if it does not already exist
		if (grid == null) {
			grid = new GameObject[_gridWidth, _gridHeight];
		}

		// assign any overrides for the starting gems
		if (startingOverride != null) {
			foreach (StartingOverride item in startingOverride) {
				if (item.gemType == GemScript.gemType.Simple) {
					for (int i = 0; i <= _listOfGems.GetUpperBound(0); ++i) {
						myGemScript = _listOfGems[i].GetComponent<GemScript>();
						if (myGemScript.gemColor == item.gemColor) {
							gemIndex = i;
							break;
						}
					}
					// If no colour matches, gemIndex keeps its previous value (0 at first), so an
					// unlisted colour spawns that gem instead.
					myGem = Instantiate(_listOfGems[gemIndex], new Vector3(item.x, item.y, 0), transform.rotation) as GameObject;
					myGemScript = myGem.GetComponent<GemScript>();
					myGemScript.currentCoord.x = item.x;
					myGemScript.currentCoord.y = item.y;
				}
				else {
					for (int i = 0; i <= _listOfSpecialGems.GetUpperBound(0); ++i) {
						myGemScript = _listOfSpecialGems[i].GetComponent<GemScript>();
						if (myGemScript.gemColor == item.gemColor && myGemScript.type == item.gemType) {
							gemIndex = i;
							break;
						}
					}
					myGem = Instantiate(_listOfSpecialGems[gemIndex], new Vector3(item.x, item.y, 0), transform.rotation) as GameObject;
					myGemScript = myGem.GetComponent<GemScript>();
					myGemScript.currentCoord.x = item.x;
					myGemScript.currentCoord.y = item.y;
				}
				myGem.GetComponent<Renderer>().sortingLayerName = "PuzzleGrid";
				grid[item.x, item.y] = myGem;
				grid[item.x, item.y].SetActive(false);
			}
		}

		// fill the grid with randomly placed gems given a percentage of the grid size
		if (randomGridConfig) {
			// Truncates, e.g. 8 x 9 grid at 0.3 gives 21 gems, but never more than the free normal
			// tiles, or the while loop below would never end.
			numGemsToPlace = ((int)((float)_gridWidth * (float)_gridHeight * randomGridFillPercentage));
			int numFreeNormalTiles = 0;
			for (int x = 0; x < _gridWidth; ++x) {
				for (int y = 0; y < _gridHeight; ++y) {
					if (grid[x, y] == null && gridBackground[x, y].GetComponent<BackgroundTileScript>().type == BackgroundTileScript.TileType.Normal) {
						++numFreeNormalTiles;
					}
				}
			}
			numGemsToPlace = Mathf.Min(numGemsToPlace, numFreeNormalTiles);
			int tempX = Random.Range(0, _gridWidth);
			int tempY = Random.Range(0, _gridHeight);
			bts = gridBackground[tempX, tempY].GetComponent<BackgroundTileScript>();
			for (int i = 0; i < numGemsToPlace; ++i) {
				while (grid[tempX, tempY] != null || bts.type != BackgroundTileScript.TileType.Normal) {
					tempX = Random.Range(0, _gridWidth);
					tempY = Random.Range(0, _gridHeight);
					
					// check to see what the background tile is – if it's a gap then don't generate a normal gem - try again
					bts = gridBackground[tempX, tempY].GetComponent<BackgroundTileScript>();
				}

				// pick a gem type/color from the array of gems in turn
				gemIndex = i % _listOfGems.Length;
				myGem = Instantiate(_listOfGems[gemIndex], new Vector3(tempX, tempY, 0), transform.rotation) as GameObject;
				myGemScript = myGem.GetComponent<GemScript>();
				myGemScript.currentCoord.x = tempX;
				myGemScript.currentCoord.y = tempY;
				myGem.GetComponent<Renderer>().sortingLayerName = "PuzzleGrid";
				grid[tempX, tempY] = myGem;
				grid[tempX, tempY].SetActive(false);
			}

		}
	}

	/// <summary>
	/// Counts the number gems present in the grid, NON-binarily, not just if it's 0 or 1 or a reference value.
	/// </summary>
	private int CountNumGems(ref GameObject[,] grid) {
		int count = 0;
		for (int i = 0; i <= grid.GetUpperBound(0); ++i) {
			for (int j = 0; j <= grid.GetUpperBound(1); ++j) {
				GameObject currentItem = grid[i, j];
				if (currentItem != null && currentItem.name != "Empty(Clone)") {
					++count;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Counts the number gems present in the grid, NON-binarily, ignores no spawn tiles.
	/// </summary>
	private int CountNumGemsIgnoreNoSpawns(ref GameObject[,] grid) {
		int count = 0;
		for (int i = 0; i <= grid.GetUpperBound(0); ++i) {
			for (int j = 0; j <= grid.GetUpperBound(1); ++j) {
				GameObject currentItem = grid[i, j];
				// Cells holding the "Empty(Clone)" placeholder count as empty.
				if (currentItem != null && currentItem.name != "Empty(Clone)") {
					// if the tile in the background isn't a no spawn - count it!
					if (gridBackground[i, j].GetComponent<BackgroundTileScript>().type != BackgroundTileScript.TileType.NoSpawn) {
						++count;
					}
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Checks whether any gem in the grid is of a type in the given list of gem types.
	/// </summary>
	private bool IsGemTypeInGrid(ref GameObject[,] grid, ArrayList gemTypeList) {
		bool found = false;
		if (gemTypeList.Count == 0) {
			return found;
		}
		for (int i = 0; i <= grid.GetUpperBound(0); ++i) {
			for (int j = 0; j <= grid.GetUpperBound(1); ++j) {
				GameObject currentItem = grid[i, j];
				if (currentItem != null && currentItem.name != "Empty(Clone)") {
					GemScript.gemType type = currentItem.GetComponent<GemScript>().type;
					foreach (GemScript.gemType element in gemTypeList) {
						if (type == element) {
							found = true;
							break;
						}
					}
				}
			}
		}
		return found;
	}

	/// <summary>
	/// Returns a fully parsed list of gems in the grid so that they may be stored in the time machine.
	/// </summary>
	private Dictionary<string, string> ListAllGemsInGridByType(ref GameObject[,] grid) {
		Dictionary<string, string> undoDictionary = new Dictionary<string, string>();

		GameObject myGameObject;
		GemScript myGemScript;
		GemScript compareGemScript;

		int[] tempListOfGemCounts        = new int[_listOfGems.Length];
		int[] tempListOfSpecialGemCounts = new int[_listOfSpecialGems.Length];

		int areaBombCount = 0;
		int boltedRockCount = 0;
		int rockCount = 0;
		int boltedAreaBombCount = 0;

		string undoKey;
		string undoKeyBase = "gemsInGrid_";

		// initialize all to 0 objects in grid
		for (int i = 0; i <= tempListOfGemCounts.GetUpperBound(0); ++i) {
			tempListOfGemCounts[i] = 0;
		}
		for (int i = 0; i <= tempListOfSpecialGemCounts.GetUpperBound(0); ++i) {
			tempListOfSpecialGemCounts[i] = 0;
		}
		
		// parse the grid
		for (int i = 0; i <= grid.GetUpperBound(0); ++i) {
			for (int j = 0; j <= grid.GetUpperBound(1); ++j) {
				myGameObject = grid[i, j];
				// Placeholders are not skipped here; they reach the type checks and are counted
				// only if their type matches one of them.
				if (myGameObject != null) {
					myGemScript = myGameObject.GetComponent<GemScript>();

					if (myGemScript.type == GemScript.gemType.Simple) {
						for (int k = 0; k <= _listOfGems.GetUpperBound(0); ++k) {
							compareGemScript = _listOfGems[k].GetComponent<GemScript>();
							if (myGemScript.gemColor == compareGemScript.gemColor) {
								tempListOfGemCounts[k]++;
								break;
							}
						}
					}
					else if (myGemScript.type == GemScript.gemType.Bolted) {
						for (int k = 0; k <= _listOfSpecialGems.GetUpperBound(0); ++k) {
							compareGemScript = _listOfSpecialGems[k].GetComponent<GemScript>();
							if (compareGemScript.type == GemScript.gemType.Bolted && myGemScript.gemColor == compareGemScript.gemColor) {
								tempListOfSpecialGemCounts[k]++;
								break;
							}
						}
					}
					else if (myGemScript.type == GemScript.gemType.AreaBomb) {
						++areaBombCount;
					}
					else if (myGemScript.type == GemScript.gemType.BoltedAreaBomb) {
						++boltedAreaBombCount;
					}
					else if (myGemScript.type == GemScript.gemType.BoltedRock) {
						++boltedRockCount;
					}
					else if (myGemScript.type == GemScript.gemType.Rock) {
						++rockCount;
					}
				}
			}
		}

		// combine the type and string values of all unique gems into a dictionary
		// also ignore all gems that have a count of 0
		for (int i = 0; i <= tempListOfGemCounts.GetUpperBound(0); ++i) {
			if (tempListOfGemCounts[i] > 0) {
				compareGemScript = _listOfGems[i].GetComponent<GemScript>();
				// Keys combine type and colour, e.g. gemsInGrid_simple_Red; palette entries
				// sharing a type and colour would make Add throw on the duplicate key.
				undoKey = undoKeyBase + compareGemScript.type.ToString() + "_" + compareGemScript.gemColor.ToString();
				undoDictionary.Add(undoKey, tempListOfGemCounts[i].ToString());
			}
		}
		for (int i = 0; i <= tempListOfSpecialGemCounts.GetUpperBound(0); ++i) {
			if (tempListOfSpecialGemCounts[i] > 0) {
				compareGemScript = _listOfSpecialGems[i].GetComponent<GemScript>();
				undoKey = undoKeyBase + compareGemScript.type.ToString() + "_" + compareGemScript.gemColor.ToString();
				undoDictionary.Add(undoKey, tempListOfSpecialGemCounts[i].ToString());
			}
		}

		// add any extra gems to the dictionary that are not colored or current in the _listOfSpecialGems[] nor _listOfGems[]
		if (areaBombCount > 0) {
			undoKey = undoKeyBase + GemScript.gemType.AreaBomb.ToString();
			undoDictionary.Add(undoKey, areaBombCount.ToString());
		}
		
		if (boltedAreaBombCount > 0) {
			undoKey = undoKeyBase + GemScript.gemType.BoltedAreaBomb.ToString();
			undoDictionary.Add(undoKey, boltedAreaBombCount.ToString());
		}
		
		if (boltedRockCount > 0) {
			undoKey = undoKeyBase + GemScript.gemType.BoltedRock.ToString();
			undoDictionary.Add(undoKey, boltedRockCount.ToString());
		}
		
		if (rockCount > 0) {
			undoKey = undoKeyBase + GemScript.gemType.Rock.ToString();
			undoDictionary.Add(undoKey, rockCount.ToString());
		}

		return undoDictionary;
	}

	/// <summary>
	/// Calculates the column based off of world position.
	/// </summary>
	private int CalculateColumnBasedOnWorldPosition(float worldX) {
		// Rounds to the nearest column, then clamps into 0..width-1 so off-board positions map to
		// the edge column.
		int i = (int)Mathf.Round(worldX);
		if (i < 0) {
			i = 0;
		}
		if (i >= _gridWidth) {
			i = _gridWidth - 1;
		}
		return i;
	}

	/// <summary>
	/// Calculates the next highest row given a column to scan through.
	/// </summary>
	private int CalculateNextHighestRow(int column, ref GameObject[,] grid) {
		// Returns the lowest empty row, scanning up from row 0, or -1 if the column is full.
		// Placeholder objects count as occupied.
		int row = -1;
		for (int i = 0; i <= grid.GetUpperBound(1); ++i) {
			if (grid[column, i] == null) {
				row = i;
				break;
			}
		}
		return row;
	}

	/// <summary>
	/// Top-level function used to find connected gems.
	/// Expensive, but unavoidable, we're going to have to brute force this function.
	/// </summary>
	private Match FindGroupOfGems(GameObject rootGem, ref GameObject[,] grid) {
		Queue myQueue = new Queue();
		HashSet<GameObject> hashVisited = new HashSet<GameObject>();

		// Returns null for empty cells, placeholders, gems already matched this step, and groups
		// smaller than minMatchCount.
		if (rootGem == null) {
			return null;
		}
		if (rootGem.name == "Empty(Clone)") {
			return null;
		}
		
		GemScript rootGemScript = rootGem.GetComponent<GemScript>();
		
		if (rootGemScript.isMatchedThisStep == true) {
			return null;
		}
		
		myQueue.Enqueue(rootGem);
		hashVisited.Add(rootGem);
		
		Match group = (Match)ScriptableObject.CreateInstance("Match");
		
		// traverse the graph
		while (myQueue.Count > 0) {
			GameObject current = (GameObject)myQueue.Dequeue();
			
			if (current == null) {
				continue;
			}
			if (current.name == "Empty(Clone)") {
				continue;
			}			
			
			GemScript currentGemScript = current.GetComponent<GemScript>();
			
			// The root is always added; other cells are added only if their colour matches the
			// root. Neighbour filtering is left to HandleNeighboringGem.
			if (group.listOfGems.Contains(current) == false && currentGemScript.gemColor == rootGemScript.gemColor) {
				group.listOfGems.Add(current);
			}			
			
			GameObject neighbor;
			// The grid index is taken from world position truncated to int, so gems must sit at
			// their cell coordinates; a gem still moving can be read in the wrong cell.
			int row = (int)current.transform.position.y;
			int column = (int)current.transform.position.x;

			if (diagonalMatching) {
				// The 3x3 scan includes the gem's own cell; the visited set keeps it from being
				// queued again.
				for (int i=column-1; i<=column+1; i++) {
					for (int j=row-1; j<=row+1; j++) {
						if (i<grid.GetLowerBound(0) || i>grid.GetUpperBound(0)) {
							continue;
						}
						if (j<grid.GetLowerBound(1) || j>grid.GetUpperBound(1)) {
							continue;
						}
						neighbor = grid[i, j];
						HandleNeighboringGem(neighbor, currentGemScript, ref hashVisited, ref myQueue);
					}
				}
			}
			else {
				// west
				if ((column - 1) >= grid.GetLowerBound(0)) {
					neighbor = grid[column - 1, row];
					HandleNeighboringGem(neighbor, currentGemScript, ref hashVisited, ref myQueue);
				}

				// north
				if ((row + 1) <= grid.GetUpperBound(1)) {
					neighbor = grid[column, row + 1];
					HandleNeighboringGem(neighbor, currentGemScript, ref hashVisited, ref myQueue);
				}

				// east
				if ((column + 1) <= grid.GetUpperBound(0)) {
					neighbor = grid[column + 1, row];
					HandleNeighboringGem(neighbor, currentGemScript, ref hashVisited, ref myQueue);
				}

				// south
				if ((row - 1) >= grid.GetLowerBound(1)) {
					neighbor = grid[column, row - 1];
					HandleNeighboringGem(neighbor, currentGemScript, ref hashVisited, ref myQueue);
				}
			}
		}
		
		// Matching algorithm.
		if (group.listOfGems.Count >= minMatchCount) {
			foreach (GameObject item in group.listOfGems) {
				item.GetComponent<GemScript>().isMatchedThisStep = true;
			}
		}
		else {
			group.listOfGems.Clear();
			// The group is a ScriptableObject, so a rejected group is destroyed rather than left
			// for garbage collection.
			GameObject.Destroy(group);
			group = null;
		}
		return group;
	}
}
