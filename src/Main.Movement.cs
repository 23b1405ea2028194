using System.Collections;
using UnityEngine;

using Opencoding.CommandHandlerSystem;

using DG.Tweening;

public partial class Main : MonoBehaviour
{
	/// <summary>
	/// True when a gem has at least one orthogonal neighbour that is inside the grid, is neither a
	/// Blocker nor a Gap tile, and holds no piece. A null or placeholder gem always returns false.
	/// </summary>
	private bool CheckForSpaceAroundGem(GameObject gem, ref GameObject[,] grid)
	{
		GameObject tempGameObject;
		BackgroundTileScript tempTileScript;
		int width = 1;
		
		bool hasSpace = false; 
		
		if(gem == null || gem.name == "Empty(Clone)")
		{
			return hasSpace;
		}
		
		GemScript tempScript = gem.GetComponent<GemScript>();
		int row = tempScript.currentCoord.y;
		int col = tempScript.currentCoord.x;
		
		//loop through the grid
		for(int i = col - width; i <= col + width; i++) 
		{
			for(int j = row - width; j <= row + width; j++) 
			{				
				//Make sure we don't examine gems out of bounds, such as trying to 
				//access column -1, which would crash the program
				if(i < grid.GetLowerBound (0) || i > grid.GetUpperBound (0)) { continue; }
				if(j < grid.GetLowerBound (1) || j > grid.GetUpperBound (1)) { continue; }
				
				// Keeps only the four orthogonal neighbours. Diagonals and the gem's own cell have
				// a Manhattan distance other than 1.
				if(Mathf.Abs (i - col) + Mathf.Abs (j - row) != 1) { continue; } 
				
				// Tile type comes from gridBackground, so it must have the same bounds as grid.
				tempGameObject = gridBackground[i, j];

				tempTileScript = tempGameObject.GetComponent<BackgroundTileScript>();
				
				if(tempTileScript.type == BackgroundTileScript.TileType.Blocker || tempTileScript.type == BackgroundTileScript.TileType.Gap) { continue; }
				
				tempGameObject = grid[i, j];
				
				// An empty cell counts as space. A placeholder "Empty(Clone)" object is not null,
				// so it does not count as space.
				if(tempGameObject == null)
				{
					hasSpace = true;
					return hasSpace;
				}
			}
		}
		
		return hasSpace;
	}
	
	/// <summary>
	/// Stops at the first movable gem found. Only normal, AreaBomb, ColorBomb and Rock gems are
	/// tested, so bolted pieces never count as able to move.
	/// </summary>
	private bool CheckAtLeastOneGemAbleToMove(ref GameObject[,] grid)
	{
		bool ableToMove = false;
		
		GemScript gemScript;
		GameObject gemObject;
		
		for(int i=0; i <= grid.GetUpperBound(0); i++) 
		{
			for(int j=0; j <= grid.GetUpperBound(1); j++) 
			{
				gemObject = grid[i, j];
				
				if(gemObject == null) { continue; }
				
				gemScript = gemObject.GetComponent<GemScript>();
				
				if(gemScript.type == GemScript.gemType.Simple || gemScript.type == GemScript.gemType.AreaBomb || gemScript.type == GemScript.gemType.ColorBomb || gemScript.type == GemScript.gemType.Rock)
				{
					ableToMove = CheckForSpaceAroundGem(gemObject, ref grid);
					if(ableToMove)
					{
						return ableToMove;
					}
				}
			}
		}
		
		return ableToMove;
	}
	
	/// <summary>
	/// The match sound plays even when the gem is null or a placeholder and no colour change
	/// follows.
	/// </summary>
	private void ChangeBackgroundToGemColor(GameObject gem)
	{
		if(_UIManager.areSFXon)
		{
			GetComponent<AudioSource>().PlayOneShot(_UIManager.multiMatchSound);
		}
		
		if(gem != null && gem.name != "Empty(Clone)")
		{
			Color newColor;
			GemScript tempScript = gem.GetComponent<GemScript>();
	
			// Colours with no case fall back to white.
			switch(tempScript.gemColor) {
		        case "blue":
					if(usingPaintColor) {
						newColor = paint_blue;
					} else {
						newColor = seaTile_blue; 
					}
		        break;
			
	        	case "red":
					if(usingPaintColor) {
						newColor = paint_red;
					} else {
						newColor = seaTile_red; 
					}
		        break;
				
		        case "yellow":
					if(usingPaintColor) {
						newColor = paint_yellow;
					} else {
						newColor = seaTile_yellow; 
					}
		        break;
				
		        case "purple":
					if(usingPaintColor) {
						newColor = paint_purple;
					} else {
						newColor = seaTile_purple; 
					}
		        break;
				
		        case "green":
					if(usingPaintColor) {
						newColor = paint_green;
					} else {
						newColor = seaTile_green; 
					}
		        break;
				
				//paint colors
		        case "emerald":
					newColor = paint_emerald;
		        break;
				
		        case "orange":
					newColor = paint_orange;
		        break;
				
		        case "violet":
					newColor = paint_violet;
		        break;
				
		        case "pink":
					newColor = paint_pink;
		        break;
				
		        case "turquoise":
					newColor = seaTile_turquoise;
		        break;
				//end
				
		        default:
		                newColor = Color.white;
		        break;
			}

			doCameraColorAnimation(newColor);
		}
	}
	
	[CommandHandler]
	public void toggleTiles() {
		for(int i = 0; i <= _arrayOfShapes.GetUpperBound(0); i++)
		{
			for(int j = 0; j <= _arrayOfShapes.GetUpperBound(1); j++)
			{
				if(_arrayOfShapes[i, j] != null)
				{
					if(_arrayOfShapes[i, j].activeSelf) {
						_arrayOfShapes[i, j].SetActive(false);
					} else {
						_arrayOfShapes[i, j].SetActive(true);
					}
				}
			}
		}
	}
	
	[CommandHandler]
	public void toggleBackgroundGrid() {
		for(int i = 0; i <= gridBackground.GetUpperBound(0); i++)
		{
			for(int j = 0; j <= gridBackground.GetUpperBound(1); j++)
			{
				if(gridBackground[i, j] != null)
				{
					if(gridBackground[i, j].activeSelf) {
						gridBackground[i, j].SetActive(false);
					} else {
						gridBackground[i, j].SetActive(true);
					}
				}
			}
		}
	}

	public void setBackgroundGridEnabled(bool isEnabled, bool enableBackground) {

		//turn on only the background quad (image)
		_UIManager.backgroundQuadImage.SetActive(enableBackground);
		//center it in the middle
		_UIManager.backgroundQuadImage.transform.position = new Vector3(Camera.main.transform.position.x, Camera.main.transform.position.y, 0);

		//toggle the background grid appropriately
		for(int i=0; i <= gridBackground.GetUpperBound(0); i++) {
			for(int j=0; j <= gridBackground.GetUpperBound(1); j++) {
				if(gridBackground[i, j] != null) {
					if(isEnabled) {
						gridBackground[i, j].SetActive(true);
					} else {
						gridBackground[i, j].SetActive(false);
					}

					SpriteRenderer spriteRender = gridBackground[i, j].GetComponent<SpriteRenderer>();
					if(spriteRender != null) {
						// This uses the component's own enabled flag, not isEnabled, so renderers
						// and the first child follow this behaviour's state.
						spriteRender.enabled = enabled;
						spriteRender.color = Color.white;
						// The tile draws above its first child, which gets order 1.
						spriteRender.sortingOrder = 2;
					}

					if(gridBackground[i, j].transform.childCount >= 1) {
						GameObject child = gridBackground[i, j].transform.GetChild(0).gameObject;
						child.SetActive(enabled);

						SpriteRenderer spriteRenderChild = child.GetComponent<SpriteRenderer>();
						if(spriteRenderChild != null) {
							spriteRenderChild.enabled = enabled;
							spriteRenderChild.color = Color.white;
							spriteRenderChild.sortingOrder = 1;
						}
					}
				}
			}
		}
	}

	[CommandHandler]
	public void setBackgroundFalse() {
		setBackgroundGridEnabled(false, true);
	}

	[CommandHandler]
	public void setBackgroundTrue() {
		setBackgroundGridEnabled(true, true);
	}

	//this method is very similar to some methods of rendering a render texture as explained here: #http://docs.unity3d.com/ScriptReference/Camera.RenderToCubemap.html
	[CommandHandler]
	public void drawFullBackgroundTexture(bool enableBackground) {
		//setup the render camera
		if(renderCameraObject == null) {
			// The level text is part of the name, so each level's render camera is named by its
			// level.
			renderCameraObject = new GameObject("BackgroundRenderCamera" + _UIManager.levelText.text, typeof(Camera));

			if(renderCameraObject.GetComponent<Camera>() == null) {
				renderCameraObject.AddComponent<Camera>();
			}
		}
		
		renderCameraObject.SetActive(true);

		if(renderCamera == null) {
			renderCamera = renderCameraObject.GetComponent<Camera>();
			// Kept disabled so it draws only on the explicit Render call below, never every frame.
			renderCamera.enabled = false;
		}

		if(renderCamera == null) {
			Debug.LogError("GraphicsManager render camera is null");
			return;
		}

		// CopyFrom overwrites clear flags, target texture and culling mask. Every setting after
		// this line must stay after it.
		renderCamera.CopyFrom(Camera.main);

		renderCamera.clearFlags = CameraClearFlags.SolidColor;
		// With the background on, the camera keeps the main camera's background colour.
		if(!enableBackground) {
			renderCamera.backgroundColor = Color.clear;
		}
		renderCamera.enabled = true;
		renderCamera.targetTexture = backgroundRenderTexture;

		//Make the render camera in the same position as the main camera
		renderCameraObject.transform.position = Camera.main.transform.position;
		//render the background quad texture and the background grid
		
		//move the background square (image) to the default
		_UIManager.backgroundQuadObject.transform.position = new Vector3(Camera.main.transform.position.x, Camera.main.transform.position.y, 0);
		
		//move it to our temp drawing layer
		_UIManager.backgroundQuadObject.layer = LayerMask.NameToLayer("TempWorkingLayer");
		
		//resize the background quad to be big enough
		float cameraHeight = Camera.main.orthographicSize * 2;
		// A square quad with side 2 × orthographicSize covers the full view height. With size 5,
		// the quad is 10 × 10.
		_UIManager.backgroundQuadObject.transform.localScale = new Vector3(cameraHeight, cameraHeight, 1f);

		//re-enable all of the background grid tiles but only the grid
		setBackgroundGridEnabled(true, enableBackground);
		
		//render only the gameplay area background grid
		renderCamera.cullingMask = 0;
		// The & 31 keeps the shift below 32. NameToLayer returns -1 for an unknown name, and -1 &
		// 31 gives layer 31.
		renderCamera.cullingMask |= 1 << (LayerMask.NameToLayer("PuzzleGridBackground") & 31);
		
		//render to the selected texture
		renderCamera.Render();
		
		//disable the render camera so that it doesn't constantly show
		renderCamera.enabled = false;
		// The render happens synchronously in Render(), so the camera can be hidden at once.
		renderCameraObject.SetActive(false);
		
		//hide the background grid again
		setBackgroundGridEnabled(false, false);
		
		//clean up the drawing layers of the background square/game tiles
		_UIManager.backgroundQuadObject.layer = LayerMask.NameToLayer("PuzzleGridBackground");
		_UIManager.backgroundQuadObject.GetComponent<Renderer>().sortingLayerName = "PuzzleGridBackground";
		
		//re-enable the background quad (renderer texture)
		_UIManager.backgroundQuadObject.SetActive(true);
	}

	private void ChangeGridBackgroundToColor(Color newColor) {
		SpriteRenderer spriteRender;

		for(int i=0; i <= gridBackground.GetUpperBound(0); i++) {
			for(int j=0; j <= gridBackground.GetUpperBound(1); j++) {
				if(gridBackground[i, j] == null) { continue; }
				
				gridBackground[i, j].SetActive(true);
				
				// Only Normal and NoSpawn tiles are recoloured, but every non-null tile is
				// activated.
				if(gridBackground[i, j].GetComponent<BackgroundTileScript>().type == BackgroundTileScript.TileType.Normal || 
					gridBackground[i, j].GetComponent<BackgroundTileScript>().type == BackgroundTileScript.TileType.NoSpawn) {
					
					spriteRender = gridBackground[i, j].GetComponent<SpriteRenderer>();
					
					// White selects one tile sprite and any other colour selects the other. The
					// tint then tweens to the given colour over 0.25 s.
					if(newColor == Color.white) {
						spriteRender.sprite = Resources.Load<Sprite>("GridTiles/backgroundTileSquareLargeGreen");
					} else {
						spriteRender.sprite = Resources.Load<Sprite>("GridTiles/backgroundTileSquareWhitesm");
					}
					
					spriteRender.DOColor(newColor, 0.25f).SetEase(Ease.OutQuart);
				}//end if
			}//end for
		}//end for

	}//end function ChangeGridBackgroundToColor
	

	
	private void ClearListOfMatches(ref ArrayList listOfMatches) 
	{ 
		if(listOfMatches != null) 
		{ 
			int count = listOfMatches.Count;
			
			for(int i = 0; i <= count - 1; i++) {
				Match match = listOfMatches[i] as Match;
				if(match != null) { 
					match.listOfGems.Clear(); 
				} 
				
				// Destroy runs even when the entry is not a Match, because match is then null.
				Destroy(match); 
			}

			// Emptied only after all matches are destroyed, since the loop indexes into the list.
			listOfMatches.Clear(); 
		} 
	}

	private void ResetUpgradeCounts(ref GameObject[,] cells) {
		for(int i = 0; i <= cells.GetUpperBound(0); i++) {
			for(int j = 0; j <= cells.GetUpperBound(1); j++) {
				GameObject gemInArray = cells[i, j];
				
				if(gemInArray != null && gemInArray.name != "Empty(Clone)") {
					GemScript gemScript  = gemInArray.GetComponent<GemScript>();
					gemScript.upgradeCount = 0;
				}
			}
		}
	}
	
	private void ResetMovedFlags (ref GameObject[,] cells) 
	{ 
		for(int i = 0; i <= cells.GetUpperBound (0); i++) 
		{ 
			for(int j = 0; j <= cells.GetUpperBound (1); j++) 
			{ 
				GameObject gemInArray = cells[i, j];
				
				if(gemInArray != null && gemInArray.name != "Empty(Clone)") { 
					GemScript gemScript  = gemInArray.GetComponent<GemScript>(); 
					gemScript.hasMovedThisTurn = false;
				} 
			} 
		} 
	}

	private void ResetIsMatchedThisStep (ref GameObject[,] cells) 
	{ 
		for(int i = 0; i <= cells.GetUpperBound (0); i++) 
		{ 
			for(int j = 0; j <= cells.GetUpperBound (1); j++) 
			{ 
				GameObject gemInArray = cells[i, j];
				
				if(gemInArray != null && gemInArray.name != "Empty(Clone)") { 
					GemScript gemScript  = gemInArray.GetComponent<GemScript>();
					gemScript.isMatchedThisStep = false;
				} 
			} 
		} 
	}
	
	/// <summary>
	/// Current coordinates come from the rounded local position, so a gem mid-tween snaps to the
	/// nearest cell. Next and previous are set to negOneCoord, meaning unset.
	/// </summary>
	private void UpdateCoordinates(ref GameObject[,] grid, bool updateCurrent, bool resetNext, bool resetPrevious) 
	{ 
		GameObject gem; GemScript gemScript; 
		for(int i = 0; i <= grid.GetUpperBound(0); i++) 
		{ 
			for(int j = 0; j <= grid.GetUpperBound(1); j++) 
			{ 
				gem = grid[i, j];
				if(gem != null && gem.name != "Empty(Clone)") 
				{ 
					gemScript  = gem.GetComponent<GemScript>(); 
					if(updateCurrent) 
					{ 
						gemScript.currentCoord.x = Mathf.RoundToInt (gem.transform.localPosition.x); 
						gemScript.currentCoord.y = Mathf.RoundToInt (gem.transform.localPosition.y);
					} 
					if(resetNext) 
					{ 
						gemScript.nextCoord.x = negOneCoord.x; 
						gemScript.nextCoord.y = negOneCoord.y;
					} 
					if (resetPrevious) 
					{ 
						gemScript.previousCoord.x = negOneCoord.x; 
						gemScript.previousCoord.y = negOneCoord.y;
					} 
				} 
			} 
		} 
	}
	
	/*
	 * This method will result in a change within the grid. The grid will be recalculated according to user input and gravity. 
	 * An array containing all matches will also be set up, or if gameplay causes matches. 
	 */
	private bool CalculateMoveGems(Direction direction, ref GameObject[,] grid, ref ArrayList matches) 
	{ 
		// Returns true if at least one gem got a new nextCoord that differs from its current cell.
		// Every non-empty, non-gap cell gets nextCoord written, so callers can read nextCoord for
		// every gem afterwards.
		bool anyGemsMoved = false;
		
		BackgroundTileScript bgTile;
		
		GameObject cellObject;
		GemScript gemScript;
		
		// Write cursors for the next free cell in the direction of gravity. They are reset per
		// column (up/down) or per row (left/right) before that line is scanned.
		int previousRowNotGap = 0; 
		int previousColNotGap = 0;

		Match match = null;

		//This code is added to account for unusual gem placements, where there are gaps on the grid and the gems
		//that are supposed to fall there don't. For example, this is an issue in level 110 (random generation - no user created levels),
		//where four gems never fall into what is supposed to be places for a line pattern to be made. Instead the gaps stay empty
		//and matching stops working altogether because it stops here.
		ArrayList gapsInLine = new ArrayList();
		bool cursorOnGap = false;
		
		if(direction == Direction.down) 
		{ 
			// Scans each column from row 0 upward, so the gem nearest the low edge claims the
			// lowest free row first. This keeps the relative order of gems in the column.
			for(int col = 0; col <= grid.GetUpperBound(0); col++) 
			{ 
				previousRowNotGap = 0; 

				//this next section of code is a little workaround that took some time to figure out. We need to allow gaps in the grid,
				//but here there is a tendency to take the furthest unit available, which in the case of allowing gaps is incorrect
				//and leaves us with one empty square on a grid that should not have one.
				//we work around this by finding any gap(s) on our column and skipping over any and all. gaps.
				gapsInLine.Clear();
				// Gap rows for this column only, rebuilt per column from gapsInTheGrid, so gaps in
				// other columns never shift this cursor.
				gapsInLine = new ArrayList();

				GridCoordinate coord;
				for(int i=0; i < gapsInTheGrid.Length; i++) {
					coord = gapsInTheGrid[i];

					if(coord.x == col) {
						gapsInLine.Add(coord.y);
					}
				}

				for(int row = 0; row <= grid.GetUpperBound(1); row++) 
				{ 
					cellObject = grid[col, row]; 
					bgTile = gridBackground[col, row].GetComponent<BackgroundTileScript>();
					
					//apply the workaround from above to skip where gaps are if they are contiguous (starting with our first gap, we again skip all adjacent gaps)
					if(gapsInLine != null && gapsInLine.Count > 0) {
						cursorOnGap = false;
						// Moves the cursor past any run of gap rows starting at its current value.
						// With gaps at rows 2 and 3 and the cursor at 2, it lands on 4. If every
						// row from the cursor up is a gap, the cursor stays unchanged.
						for(int i=previousRowNotGap; i <= grid.GetUpperBound(1); i++) {
							foreach(int gapLoc in gapsInLine) {
								if(i == gapLoc) {
									cursorOnGap = true;
									break;
								}
							}

							if(!cursorOnGap) {
								previousRowNotGap = i;
								break;
							}
							
							cursorOnGap = false;
						}
					}

					if(bgTile.type == BackgroundTileScript.TileType.Gap) { continue; }
					
					//is the grid currently a blocker - resets the gaps, just above a blocker
					if(bgTile.type == BackgroundTileScript.TileType.Blocker) 
					{ 
						// Nothing may fall through a blocker, so the next gem above it lands
						// directly above the blocker rather than below it.
						previousRowNotGap = row + 1; 
					} 
					else 
					{ 
						// A null cell is an open space. The cursor stays put so the next gem above
						// can fill it.
						if(cellObject == null) { continue; }
						if(cellObject.name != "Empty(Clone)") 
						{ 
							gemScript = cellObject.GetComponent<GemScript>(); 
							if(!gemScript.replaceMe) 
							{ 
								//if we have a bolted rock or bolted areaBomb, we don't want to move it
								if(gemScript.type == GemScript.gemType.Bolted || gemScript.type == GemScript.gemType.BoltedRock || gemScript.type == GemScript.gemType.BoltedAreaBomb) {
									gemScript.nextCoord.x = gemScript.currentCoord.x;
									gemScript.nextCoord.y = gemScript.currentCoord.y;
									
									// A bolted gem holds its cell like a blocker, so the next free
									// cell is the one just past it.
									previousRowNotGap = row + 1;
								} else {
									if(row != previousRowNotGap) 
									{ 
										// When movement is not all the way, a gem advances at most
										// one cell per step. Cursor 0 with the gem at row 3
										// becomes cursor 2.
										if(!movementIsAllTheWay && previousRowNotGap <= row - 1) {
											previousRowNotGap = row - 1;
										}

										gemScript.nextCoord.x = col; 
										gemScript.nextCoord.y = previousRowNotGap; 
										
										anyGemsMoved = true;
									} 
									else 
									{ 
										gemScript.nextCoord.x = gemScript.currentCoord.x; 
										gemScript.nextCoord.y = gemScript.currentCoord.y; 
									} 
									
									// The cell just assigned, whether by moving or staying, is now
									// taken.
									previousRowNotGap++;
								}
							} 
							else 
							{ 
								// This only logs. A null list still throws in the foreach below.
								if(matches == null || matches.Count == 0) { Debug.LogWarning("CalculateMoveGems: list of matches is empty or null"); } 
								
								match = null;
								// No break is used, so if a gem appears in several matches, the
								// last match in the list wins.
								foreach(Match potentialMatch in matches) 
								{ 
									foreach(GameObject gem in potentialMatch.listOfGems) 
									{ 
										if(gem == cellObject) { match = potentialMatch; }
									}
								} 

								if(match == null) 
								{ 
									// A gem flagged for replacement but in no match keeps its cell
									// and occupies it.
									gemScript.nextCoord.x = gemScript.currentCoord.x; 
									gemScript.nextCoord.y = gemScript.currentCoord.y; 
									previousRowNotGap++;
								} 
								//Don't move it if it's already in the destination
								//or if it has no destination and we don't want that
								else if(match.squishDestination.Equals(gemScript.currentCoord) || (!matchesOnlyValidInDirectionOfGravity && match.squishDestination.Equals(negOneCoord))) 
								{ 
									// A gem that already sits on the squish destination, or whose
									// match has no destination when that is allowed, stays and
									// occupies its cell.
									gemScript.nextCoord.x = gemScript.currentCoord.x;
									gemScript.nextCoord.y = gemScript.currentCoord.y;
									previousRowNotGap++;
								} 
								else
								{ 
									// The gem slides to its match's squish destination instead of
									// falling. The cursor is not advanced, so its old cell is free
									// for the next gem.
									gemScript.nextCoord.x = match.squishDestination.x;
									gemScript.nextCoord.y = match.squishDestination.y;
									anyGemsMoved = true;
								} 
							}
						 } 
					} //end if
				} //end for
			} //end for
		} //end if 
		else if(direction == Direction.up) 
		{ 
			for(int col = 0; col <= grid.GetUpperBound(0); col++) 
			{ 
				// Mirror of the down case: the cursor starts at the top row and moves downward.
				previousRowNotGap = grid.GetUpperBound(1); 
				
				//this next section of code is a little workaround that took some time to figure out. We need to allow gaps in the grid,
				//but here there is a tendency to take the furthest unit available, which in the case of allowing gaps is incorrect
				//and leaves us with one empty square on a grid that should not have one.
				//we work around this by finding any gap(s) on our column and skipping over any and all. gaps.
				gapsInLine.Clear();
				gapsInLine = new ArrayList();
				
				GridCoordinate coord;
				for(int i=0; i < gapsInTheGrid.Length; i++) {
					coord = gapsInTheGrid[i];
					
					if(coord.x == col) {
						gapsInLine.Add(coord.y);
					}
				}

				//beginning at the top, moving down rows and columns. note that we're starting at the UPPERBOUND
				for(int row = grid.GetUpperBound(1); row >= 0; row--) 
				{ 
					cellObject = grid[col, row]; 
					bgTile = gridBackground[col, row].GetComponent<BackgroundTileScript>();
					
					//apply the workaround from above to skip where gaps are if they are contiguous (starting with our first gap, we again skip all adjacent gaps)
					if(gapsInLine != null && gapsInLine.Count > 0) {
						cursorOnGap = false;
						// Skips a run of gap rows going downward from the cursor, mirroring the
						// upward skip in the down case.
						for(int i=previousRowNotGap; i >= 0; i--) {
							foreach(int gapLoc in gapsInLine) {
								if(i == gapLoc) {
									cursorOnGap = true;
									break;
								}
							}
							
							if(!cursorOnGap) {
								previousRowNotGap = i;
								break;
							}
							
							cursorOnGap = false;
						}
					}

					if(bgTile.type == BackgroundTileScript.TileType.Gap) { continue; }
					
					//is the grid currently a blocker - resets the gaps, just below a blocker
					if(bgTile.type == BackgroundTileScript.TileType.Blocker) 
					{ 
						// The next gem below a blocker stops directly under it.
						previousRowNotGap = row - 1; 
					} 
					else 
					{ 
						if(cellObject == null) { continue; }
						if(cellObject.name != "Empty(Clone)") 
						{ 
							gemScript = cellObject.GetComponent<GemScript>(); 
							if(!gemScript.replaceMe) 
							{ 
								//if we have a bolted rock or bolted areaBomb, we don't want to move it
								if(gemScript.type == GemScript.gemType.Bolted || gemScript.type == GemScript.gemType.BoltedRock || gemScript.type == GemScript.gemType.BoltedAreaBomb) {
									gemScript.nextCoord.x = gemScript.currentCoord.x;
									gemScript.nextCoord.y = gemScript.currentCoord.y;
									
									previousRowNotGap = row - 1;
								} else {
									//should we be operating on this square
									if(row != previousRowNotGap) 
									{ 
										// One-cell-per-step limit in this direction. Cursor 7 with
										// the gem at row 4 becomes cursor 5.
										if(!movementIsAllTheWay && previousRowNotGap >= row + 1) {
											previousRowNotGap = row + 1;
										}

										gemScript.nextCoord.x = col; 
										gemScript.nextCoord.y = previousRowNotGap; 
										
										anyGemsMoved = true;
									} 
									else 
									{ 
										gemScript.nextCoord.x = gemScript.currentCoord.x; 
										gemScript.nextCoord.y = gemScript.currentCoord.y; 
									} 
									
									previousRowNotGap--;
								}
							} 
							else 
							{ 
								if(matches == null || matches.Count == 0) { Debug.LogWarning("CalculateMoveGems: list of matches is empty or null"); } 
								
								match = null;
								foreach(Match potentialMatch in matches) 
								{ 
									foreach(GameObject gem in potentialMatch.listOfGems) 
									{ 
										if(gem == cellObject) { match = potentialMatch; }
									}
								} 
								if(match == null) 
								{ 
									gemScript.nextCoord.x = gemScript.currentCoord.x; 
									gemScript.nextCoord.y = gemScript.currentCoord.y; 
									previousRowNotGap--;
								} 
								//Don't move it if it's already in the destination
								//or if it has no destination and we don't want that
								else if(match.squishDestination.Equals(gemScript.currentCoord) || (!matchesOnlyValidInDirectionOfGravity && match.squishDestination.Equals(negOneCoord))) 
								{ 
									gemScript.nextCoord.x = gemScript.currentCoord.x;
									gemScript.nextCoord.y = gemScript.currentCoord.y;
									previousRowNotGap--;
								} 
								else
								{ 
									gemScript.nextCoord.x = match.squishDestination.x;
									gemScript.nextCoord.y = match.squishDestination.y;
									anyGemsMoved = true;
								} 
							}
						}
					} //end if
				} //end for
			} //end for
		} //end if 
		else if(direction == Direction.left) 
		{ 
			for(int row = 0; row <= grid.GetUpperBound(1); row++) 
			{ 
				// Left case: the same algorithm over rows, with columns taking the place of rows.
				// Gap positions are therefore collected by matching y and storing x.
				previousColNotGap = 0; 

				//this next section of code is a little workaround that took some time to figure out. We need to allow gaps in the grid,
				//but here there is a tendency to take the furthest unit available, which in the case of allowing gaps is incorrect
				//and leaves us with one empty square on a grid that should not have one.
				//we work around this by finding any gap(s) on our column and skipping over any and all. gaps.
				gapsInLine.Clear();
				gapsInLine = new ArrayList();
				
				GridCoordinate coord;
				for(int i=0; i < gapsInTheGrid.Length; i++) {
					coord = gapsInTheGrid[i];
					
					if(coord.y == row) {
						gapsInLine.Add(coord.x);
					}
				}

				for (int col = 0; col <= grid.GetUpperBound(0); col++)  
				{ 
					cellObject = grid[col, row]; 
					bgTile = gridBackground[col, row].GetComponent<BackgroundTileScript>();
					
					//apply the workaround from above to skip where gaps are if they are contiguous (starting with our first gap, we again skip all adjacent gaps)
					if(gapsInLine != null && gapsInLine.Count > 0) {
						cursorOnGap = false;
						for(int i=previousColNotGap; i <= grid.GetUpperBound(0); i++) {
							foreach(int gapLoc in gapsInLine) {
								if(i == gapLoc) {
									cursorOnGap = true;
									break;
								}
							}
							
							if(!cursorOnGap) {
								previousColNotGap = i;
								break;
							}
							
							cursorOnGap = false;
						}
					}

					if(bgTile.type == BackgroundTileScript.TileType.Gap) { continue; }
					
					//is the grid currently a blocker - resets the gaps, just to the left of a blocker
					if(bgTile.type == BackgroundTileScript.TileType.Blocker) 
					{ 
						// The next gem to the right of a blocker stops directly beside it.
						previousColNotGap = col + 1; 
					} 
					else 
					{ 
						if(cellObject == null) { continue; }
						if(cellObject.name != "Empty(Clone)") 
						{ 
							gemScript = cellObject.GetComponent<GemScript>(); 
							if(!gemScript.replaceMe) 
							{ 
								//if we have a bolted rock or bolted areaBomb, we don't want to move it
								if(gemScript.type == GemScript.gemType.Bolted || gemScript.type == GemScript.gemType.BoltedRock || gemScript.type == GemScript.gemType.BoltedAreaBomb) {
									gemScript.nextCoord.x = gemScript.currentCoord.x;
									gemScript.nextCoord.y = gemScript.currentCoord.y;
									
									previousColNotGap = col + 1;
								} else {
									if(col != previousColNotGap) 
									{ 
										if(!movementIsAllTheWay && previousColNotGap <= col - 1) {
											previousColNotGap = col - 1;
										}

										gemScript.nextCoord.x = previousColNotGap; 
										gemScript.nextCoord.y = row; 
										
										anyGemsMoved = true;
									} 
									else 
									{ 
										gemScript.nextCoord.x = gemScript.currentCoord.x; 
										gemScript.nextCoord.y = gemScript.currentCoord.y; 
									} 
									
									previousColNotGap++;
								}
							} 
							else {
								if(matches == null || matches.Count == 0) { Debug.LogWarning("CalculateMoveGems: list of matches is empty or null"); } 
								
								match = null;
								foreach(Match potentialMatch in matches) 
								{ 
									foreach(GameObject gem in potentialMatch.listOfGems) 
									{ 
										if(gem == cellObject) { match = potentialMatch; }
									}
								} 
								if(match == null) 
								{ 
									gemScript.nextCoord.x = gemScript.currentCoord.x; 
									gemScript.nextCoord.y = gemScript.currentCoord.y; 
									previousColNotGap++;
								} 
								//Don't move it if it's already in the destination
								//or if it has no destination and we don't want that
								else if(match.squishDestination.Equals(gemScript.currentCoord) || (!matchesOnlyValidInDirectionOfGravity && match.squishDestination.Equals(negOneCoord))) 
								{ 
									gemScript.nextCoord.x = gemScript.currentCoord.x;
									gemScript.nextCoord.y = gemScript.currentCoord.y;
									previousColNotGap++;
								} 
								else
								{ 
									gemScript.nextCoord.x = match.squishDestination.x;
									gemScript.nextCoord.y = match.squishDestination.y;
									anyGemsMoved = true;
								} 
							}
						}
					} //end if
				} //end for
			} //end for
		} //end if 
		else if(direction == Direction.right) 
		{ 
			for(int row = 0; row <= grid.GetUpperBound(1); row++) 
			{ 
				// Right case: the cursor starts at the last column and moves toward column 0.
				previousColNotGap = grid.GetUpperBound(0);
				
				//this next section of code is a little workaround that took some time to figure out. We need to allow gaps in the grid,
				//but here there is a tendency to take the furthest unit available, which in the case of allowing gaps is incorrect
				//and leaves us with one empty square on a grid that should not have one.
				//we work around this by finding any gap(s) on our column and skipping over any and all. gaps.
				gapsInLine.Clear();
				gapsInLine = new ArrayList();
				
				GridCoordinate coord;
				for(int i=0; i < gapsInTheGrid.Length; i++) {
					coord = gapsInTheGrid[i];
					
					if(coord.y == row) {
						gapsInLine.Add(coord.x);
					}
				}
				
				//beginning at the right, moving left
				for (int col = grid.GetUpperBound(0); col >= 0; col--)  
				{ 
					cellObject = grid[col, row]; 
					bgTile = gridBackground[col, row].GetComponent<BackgroundTileScript>();
					
					//apply the workaround from above to skip where gaps are if they are contiguous (starting with our first gap, we again skip all adjacent gaps)
					if(gapsInLine != null && gapsInLine.Count > 0) {
						cursorOnGap = false;
						for(int i=previousColNotGap; i >= 0; i--) {
							foreach(int gapLoc in gapsInLine) {
								if(i == gapLoc) {
									cursorOnGap = true;
									break;
								}
							}
							
							if(!cursorOnGap) {
								previousColNotGap = i;
								break;
							}
							
							cursorOnGap = false;
						}
					}

					if(bgTile.type == BackgroundTileScript.TileType.Gap) { continue; }
					
					//is the grid currently a blocker - resets the gaps, just to the right of a blocker
					if(bgTile.type == BackgroundTileScript.TileType.Blocker) 
					{ 
						// The next gem to the left of a blocker stops directly beside it.
						previousColNotGap = col - 1; 
					} 
					else 
					{ 
						if(cellObject == null) { continue; }
						if(cellObject.name != "Empty(Clone)") 
						{ 
							gemScript = cellObject.GetComponent<GemScript>(); 
							if(!gemScript.replaceMe) 
							{ 
								//if we have a bolted rock or bolted areaBomb, we don't want to move it
								if(gemScript.type == GemScript.gemType.Bolted || gemScript.type == GemScript.gemType.BoltedRock || gemScript.type == GemScript.gemType.BoltedAreaBomb) {
									gemScript.nextCoord.x = gemScript.currentCoord.x;
									gemScript.nextCoord.y = gemScript.currentCoord.y;
									
									previousColNotGap = col - 1;
								} else {
									if(col != previousColNotGap) 
									{ 
										if(!movementIsAllTheWay && previousColNotGap >= col + 1) {
											previousColNotGap = col + 1;
										}

										gemScript.nextCoord.x = previousColNotGap; 
										gemScript.nextCoord.y = row; 
										
										anyGemsMoved = true;
									} 
									else 
									{ 
										gemScript.nextCoord.x = gemScript.currentCoord.x; 
										gemScript.nextCoord.y = gemScript.currentCoord.y; 
									} 
									
									previousColNotGap--;
								}
							} 
							else 
							{ 
								if(matches == null || matches.Count == 0) { Debug.LogWarning("CalculateMoveGems: list of matches is empty or null"); } 
								
								match = null;
								foreach(Match potentialMatch in matches) 
								{ 
									foreach(GameObject gem in potentialMatch.listOfGems) 
									{ 
										if(gem == cellObject) { match = potentialMatch; }
									}
								} 
								if(match == null) 
								{ 
									gemScript.nextCoord.x = gemScript.currentCoord.x; 
									gemScript.nextCoord.y = gemScript.currentCoord.y; 
									previousColNotGap--;
								} 
								//Don't move it if it's already in the destination
								//or if it has no destination and we don't want that
								else if(match.squishDestination.Equals(gemScript.currentCoord) || (!matchesOnlyValidInDirectionOfGravity && match.squishDestination.Equals(negOneCoord))) 
								{ 
									gemScript.nextCoord.x = gemScript.currentCoord.x;
									gemScript.nextCoord.y = gemScript.currentCoord.y;
									previousColNotGap--;
								} 
								else
								{ 
									gemScript.nextCoord.x = match.squishDestination.x;
									gemScript.nextCoord.y = match.squishDestination.y;
									anyGemsMoved = true;
								} 
							}
						}
					} //end if
				} //end for
			} //end for 
		} //end if 
		
		return anyGemsMoved;
	}
	
	//make a sequense that makes a transition to the scales we want
	//for animating gem motion
	//used for activation, motion, etc
	private void AnimatedSequencedMotionScale(GameObject gem, Vector3 posA, Vector3 scale, float duration) {
		if(_UIManager.areSFXon)
		{
			GetComponent<AudioSource>().PlayOneShot(_UIManager.matchingSound);
		}
		
		// The shared id "Game_tween" lets every game tween be stopped or checked together.
		Sequence mySequence = DOTween.Sequence().SetId("Game_tween"); //allows the option to stop by proper ID
		mySequence.Append(gem.transform.DOMove(posA, duration).SetEase(Ease.OutQuart));
		// The scale starts only after the move finishes. Its length is a fixed 0.25 s, whatever
		// the duration value.
		mySequence.Append(gem.transform.DOScale(scale, 0.25f).SetEase(Ease.OutQuart));
	}
	
	//for animating float to float locations of the sequences
	//copying effect doesn't have any scaling so we use a
	//different method for animating those
	private void AnimatedSequencedMotion(GameObject gem, Vector3 posA, Vector3 posB, float duration, string tweenID) {
		Sequence mySequence = DOTween.Sequence().SetId(tweenID);
		mySequence.Append(gem.transform.DOMove(posA, duration).SetEase(Ease.OutQuart));
		// Both legs take duration seconds each, so the whole motion lasts 2 × duration.
		mySequence.Append(gem.transform.DOMove(posB, duration).SetEase(Ease.OutQuart));
	}
	
	/*
	 * Handle the exploding gems from implosion during gem gameObject animation.
	 */
	private void AnimatedSequenceExplosion(GameObject gem, Vector3 scale) {
		if(_UIManager.areSFXon)
		{
			GetComponent<AudioSource>().PlayOneShot(_UIManager.poppingSound);
		}
		
		//add to the gameobject itself before it's deleted
		GameObject explosion = Instantiate(explosionEffect, new Vector3(gem.transform.position.x, gem.transform.position.y, 0), transform.rotation) as GameObject;

		gem.transform.DOScale(scale, 0.25f).SetEase(Ease.OutQuart).SetId("Game_tween");

		//destroy the effects after a little time so we don't have too much of it onscreen
		Destroy(explosion, 1f);
	}
}
