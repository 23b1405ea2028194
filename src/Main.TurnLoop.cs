using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine.UI;

public partial class Main : MonoBehaviour {

    public Direction AnalyzeInputDirection() { 
		
        // Stays none when there is no key release and no recognised swipe. Callers treat none as
        // "no move this frame".
        Direction inputDirection = Direction.none;
        bool validDirection = false;
       
		// Arrow keys take priority over a swipe in the same frame. GetKeyUp fires once per
		// release, so holding a key does not repeat the move.
		if ( Input.GetKeyUp(KeyCode.RightArrow) ) { // For Editor
			inputDirection = Direction.right;
		} else if ( Input.GetKeyUp(KeyCode.LeftArrow) ) {
			inputDirection = Direction.left;
		} else if ( Input.GetKeyUp(KeyCode.DownArrow) ) {
			inputDirection = Direction.down;
		} else if ( Input.GetKeyUp(KeyCode.UpArrow) ) {
			inputDirection = Direction.up;
		} else if (_touchManager.gesture != null) {
            if (_touchManager.gesture.swipe == EasyTouch.SwipeType.Down) {
                inputDirection = Direction.down;
            } else if (_touchManager.gesture.swipe == EasyTouch.SwipeType.Left) {
                inputDirection = Direction.left;
            } else if (_touchManager.gesture.swipe == EasyTouch.SwipeType.Right) {
                inputDirection = Direction.right;
            } else if (_touchManager.gesture.swipe == EasyTouch.SwipeType.Up) {
                inputDirection = Direction.up;
            }
        }

        // In tutorials, any direction not in tutorialAllowedDirections becomes none, so a blocked
        // swipe is ignored rather than handled as a move.
        if (inTutorial) {

            foreach (Direction dir in tutorialAllowedDirections) {

                if (dir == inputDirection) {
                    validDirection = true;
                }
            }

            if (!validDirection) {

                inputDirection = Direction.none;
            }
        }

        return inputDirection;
    }
	
	private void Update() {
        #region Input Commands
        bool gemMovedCheck = false;
        WinLoseCondition winLoseCondition;
        ArrayList gemTypesToCheck = new ArrayList();

        if (!initializationIsComplete || gameState == GameState.loading)
        { // wait till initialization happens
            return;
        }
		
		if( Input.GetKeyDown(KeyCode.Menu) || Input.GetKeyDown(KeyCode.Escape)) {

            if (Input.GetKeyDown(KeyCode.Menu))
            {
                AnalyticsManager.logEventWithParameters("android_menuButton_pressed",
                    new Dictionary<string, string>
                    {
                        { "FPS", Main.FPS.ToString() },
                    });
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                AnalyticsManager.logEventWithParameters("android_backButton_pressed",
                    new Dictionary<string, string>
                    {
                        { "FPS", Main.FPS.ToString() },
                    });
            }

            if ( _UIManager.sagaMap.activeInHierarchy ) {
                if ( !_UIManager.mapMenuScreen.activeInHierarchy) {
					_UIManager.ShowMapMenuScreen();
				} else {
					_UIManager.HideMapMenuScreen();
				}
			} else {
				if ( !_UIManager.menuScreen.activeInHierarchy) {
					_UIManager.ShowGameMenuScreen();
				} else {
					_UIManager.HideGameMenuScreen();
				}
			}

		} 
        #endregion
        if ( gameState != GameState.noInput && Main.GameState.startScreen != gameState && gameState != GameState.winLoseScreen && gameState != GameState.loading && gameState != GameState.paused) {
			// While the grid is full and a shuffle is pending, input is not read, so no move can
			// start before the shuffle runs.
			if ( gameState != GameState.gridFull || !shuffleWhenFull ) {
				// Only one direction is buffered. Later swipes are dropped until the stored one is
				// used, so a burst of swipes cannot queue several moves.
				if ( storedInputDirection == Direction.none ) {
					storedInputDirection = AnalyzeInputDirection();
				}
			}
		}
		
		// The state machine waits while any tween tagged "Game_tween" is playing. A swipe read in
		// the step above is still kept in storedInputDirection, so one input made during an
		// animation is buffered and applied when the board settles.
		if ( DOTween.TotalPlayingTweens() > 0 ) {
            if ( DOTween.TweensById("Game_tween", true) != null ) {
				return;
			}
			
		}
		
	
		if ( gameState == GameState.noInput ) {
			if (storedInputDirection != Direction.none) {
				directionOfGravity = storedInputDirection;
				storedInputDirection = Direction.none;
			} else {
				directionOfGravity = AnalyzeInputDirection();
			}
			if ( directionOfGravity != Direction.none ) {
				// Clears the consumed gesture so the same swipe is not read again on the next
				// frame.
				_touchManager.gesture = null;
				gameState = GameState.calculateMove;

                // Stop current hint
                List<Tween> hintTweenList = DOTween.TweensById("Hint_tween", true);
                if (hintTweenList != null)
                {
                    foreach (Tween t in hintTweenList)
                    {
                        // Rewinding sends the hint tiles back to their starting pose before the
                        // move animates, so no tile is left mid-hint.
                        t.Rewind();
                    }
                }

            }
            else
            {
                if (hintTimer > 0) {
                    hintTimer -= Time.deltaTime;
                }

                // Display Hint
                if (hintTimer <= 0) {

                    // Resets the timer before entering showHint. After the hint, hintRepeatDelay
                    // is used instead, so the first hint and later repeats can use different
                    // delays.
                    hintTimer = hintStartDelay;

                    gameState = Main.GameState.showHint;
                    resolveState = ResolveState.evaluating;

                    // In screenshot capture mode the idle hint timer also drives capture. The
                    // first timeout takes the shot and the next one loads the following level.
                    if (_UIManager.capturingScreenshots) {

                        if (!_UIManager.thisLevelWasScreenshot) {
                            _UIManager.TakeScreenshotOfLoadedLevel();
                        } else {
                            _UIManager.LoadNextLevelForScreenshot();
                        }
                    }                    
                }
            }
		} else if (gameState == GameState.showHint) {
		

			if ( resolveState == ResolveState.evaluating ) {
				
				if ( verticalHorizontalMatching ) {
					// Check for Vertical or Horizontal Matches
					matches = FindAllVerticalHorizontalMatches(ref _arrayOfShapes);
				} // end if verticalHorizontalMatching
				else { // use 4 connected matching
					matches = FindAll4ConnectedMatches(ref _arrayOfShapes);
				}// end else use 4 connected matching
				
				if( matches.Count > 0 ) { 
					
					
					ArrayList horizontalMatches = new ArrayList();
					ArrayList verticalMatches = new ArrayList();
					ArrayList otherMatches = new ArrayList();
					
					for( int i = 0; i < matches.Count; i++) {
						
						Match thisMatch = (Match)matches[i];
						
						if ( thisMatch.direction == Match.matchDirection.Horizontal ) {
							horizontalMatches.Add(thisMatch);
						} else if ( thisMatch.direction == Match.matchDirection.Vertical ) {
							verticalMatches.Add(thisMatch);
						} else {
							otherMatches.Add(thisMatch);
						}
						
					} // end for each match
					
					
					// A match that is neither horizontal nor vertical wins, and only its first
					// entry is animated. Otherwise the larger of the vertical or horizontal lists
					// is animated in full, and vertical wins a tie.
					if ( otherMatches.Count > 0 ) {
						AnimateHint((Match)otherMatches[0]);
					}
					else if ( verticalMatches.Count >=  horizontalMatches.Count ) {
						foreach( Match thisMatch in verticalMatches) { // going with vertical animation if tie
							AnimateHint(thisMatch);
						}
					} else if ( horizontalMatches.Count > verticalMatches.Count ) {
						foreach( Match thisMatch in horizontalMatches) {
							AnimateHint(thisMatch);
						}
					} 
					
					
					// Don't evaluate after the first match has been resolved
					resolveState = ResolveState.animating;
				} else { // end if matches.Count > 0, no matches to resolve or animate, so we resolve this
					resolveState = ResolveState.resolved;
				} // end else no matches
					
				
			} // end if evaluating
			

			else {
				// Only have to deal with added gems and animations
				if ( resolveState == ResolveState.animating ) {
					resolveState = ResolveState.resolved;
				}
				else if ( resolveState == ResolveState.resolved ) {
                    gameState = GameState.noInput;
                    resolveState = ResolveState.evaluating;
                    hintTimer = hintRepeatDelay;
                }
			} // end else not evaluating
			
			
		}else if ( gameState == GameState.calculateMove ) {
			
			// The first pass commits nothing (false), so matches formed by tiles sliding together
			// can be found before the grid is finalised.
			CalculateMoveGems( directionOfGravity, ref _arrayOfShapes, ref matches);
			
			UpdateGridPostMovement(directionOfGravity , ref _arrayOfShapes, false);
			
			// Check if new matches created from gems moving together
			matches = FindAllValidMatches(ref _arrayOfShapes);
			
			if( matches.Count > 0) { // matches need resolve first
				
				foreach( Match thisMatch in matches ) {
					// A match is only acted on if its type is not None. If every match found is
					// None, the code falls through and commits the move with true.
					if ( thisMatch.type != Match.matchType.None ){ // can only have double matches if at least one did something
                        AnimateGemMovement(ref _arrayOfShapes);
						gameState = GameState.gemsMoving;
						return;
					}
				}
			}

            // Commits the movement. Matches found after this go through the resolve states before
            // any further movement.
            UpdateGridPostMovement(directionOfGravity, ref _arrayOfShapes, true);

            // Check if new matches created from gems moving together
            matches = FindAllValidMatches(ref _arrayOfShapes);

            if (matches.Count > 0)
            { // matches need resolve first
                resolveState = ResolveState.evaluating;
                gameState = GameState.gemsMovingAndMatchesResolving;
            }
            else
            { // we got all the gems on the grid now

                // No matches remain, so the full slide is calculated again and animated in one go.
                CalculateMoveGems(directionOfGravity, ref _arrayOfShapes, ref matches);

                UpdateGridPostMovement(directionOfGravity, ref _arrayOfShapes, false);

                // Setup Gem animations
                AnimateGemMovement(ref _arrayOfShapes);

                gameState = GameState.gemsMoving;
            }


		} else if ( gameState == GameState.gemsMovingAndMatchesResolving ) {
			
			if ( resolveState != ResolveState.resolved ) {
				
				ResolveAndAnimateMatches(ref matches);
				
			} else { // end resolveState != resolved
				
				
				ClearListOfMatches(ref matches);
				
				ResetUpgradeCounts(ref _arrayOfShapes);
				
				ResetIsMatchedThisStep(ref _arrayOfShapes);
				
				

                // The extra slide after a resolve runs only when movementIsAllTheWay is set.
                // Otherwise gems stay where the resolve left them until the next calculateMove.
                if (movementIsAllTheWay )
                {
                    CalculateMoveGems(directionOfGravity, ref _arrayOfShapes, ref matches);

                    UpdateGridPostMovement(directionOfGravity, ref _arrayOfShapes, false);

                    // Setup Gem animations
                    AnimateGemMovement(ref _arrayOfShapes);

                }
                // gemsMoving always re-checks for matches first, so chains caused by the resolve
                // are caught.
                resolveState = ResolveState.evaluating;
				gameState = GameState.gemsMoving;
			}
				
		}else if ( gameState == GameState.gemsMoving ) {
			
			if ( resolveState == ResolveState.evaluating ) {
				// Evaluate gem collisions in case a gem matched with a part of grid that just moved
				
				matches = FindAllValidMatches(ref _arrayOfShapes);
				if ( matches.Count > 0 ) {
					gameState = GameState.matchesResolving;
				} else {
					// Check Immediate Effects only if no match to resolve
					immediateEffectGems = FindActiveImmediateEffectGems(ref _arrayOfShapes);
					if( immediateEffectGems.Count > 0 ) {
						gameState = GameState.immediateEffectsResolving;
					} else {
						
						gameState = GameState.checkInvalidMove;
						
						resolveState = ResolveState.evaluating;
					}
				}
				
				// Set on every branch, so each following state starts in evaluating.
				resolveState = ResolveState.evaluating;
				
			} else {
				
				gameState = GameState.addNewGem;
				
			}
		} else if ( gameState == GameState.matchesResolving ) {
			if ( resolveState != ResolveState.resolved ) {
				
				ResolveAndAnimateMatches(ref matches);
				
			} else { // end resolve
				
				// Don't destroy gems again
				ClearListOfMatches(ref matches);
				
				ResetUpgradeCounts(ref _arrayOfShapes);

                ResetIsMatchedThisStep(ref _arrayOfShapes);
                resolveState = ResolveState.evaluating;
				// After a resolve, control returns to calculateMove so gems slide into the gaps.
				// This loop repeats until no match or immediate effect is left.
				gameState = GameState.calculateMove; // Now gems move after matches are done
				
			} // end resolveState resolved
			
		} else if ( gameState == GameState.immediateEffectsResolving ) {
			
			if ( resolveState != ResolveState.resolved ) {
				
				ResolveAndAnimateImmediateEffects(ref immediateEffectGems);
				
			} else { // end resolveState != resolved
				
				resolveState = ResolveState.evaluating;
				gameState = GameState.calculateMove;
				
				
			} // end resolveState resolved
			
		} else if ( gameState == GameState.checkInvalidMove ) {
			
			if ( resolveState == ResolveState.evaluating ) {
				// it's invalid move if no gem moved and none was destroyed
				// if invalid, animate invalidity and set resolveState = animating
				
				//confirm that one gem moved this Turn
				gemMovedCheck = CheckGemMovedThisTurn(ref _arrayOfShapes);
				
				//confirm there is at least one simple gem in the grid
				
				gemTypesToCheck.Clear();
				// These are the types that can move and match. If none are on the grid, the turn
				// is treated as moved, so a board without movers is never flagged as an invalid
				// move.
				gemTypesToCheck.Add(GemScript.gemType.Simple); // gems that can match and be moved.. that's what we're looking for
				gemTypesToCheck.Add(GemScript.gemType.AreaBomb);
				gemTypesToCheck.Add(GemScript.gemType.Rock);
				gemTypesToCheck.Add(GemScript.gemType.ColorBomb);
				
				if ( !IsGemTypeInGrid(ref _arrayOfShapes, gemTypesToCheck) ) {
					gemMovedCheck = true;
				}
				
				// A move is invalid only when nothing moved and nothing was destroyed. Either one
				// is enough to make the turn count.
				if ( !gemMovedCheck && !atLeastOneGemDestroyedThisTurn ) {
					
					AnimateInvalidMove(ref _arrayOfShapes);
					
					resolveState = ResolveState.animating;
				} else {
					
					
					resolveState = ResolveState.resolved;
				}
				
				
			} else if( resolveState == ResolveState.animating ) {
				
				resolveState = ResolveState.resolved;
				
			} else if ( resolveState == ResolveState.resolved ) {
				
				gameState = GameState.addNewGem;
				resolveState = ResolveState.evaluating;
			} // end else if resolve is resolved
			
		} else if (gameState == GameState.addNewGem) {
			
			// don't add new gem if we reached win condition
			// if not had a match, don't add new gem
			
			// if there's just no gems on the board that can be moved anymore, then it's also a "new move" so we can add a gem
			
			gemMovedCheck = CheckGemMovedThisTurn(ref _arrayOfShapes);
			
			if ( !gemMovedCheck ) { // if we haven't moved a gem this turn anyway, so no new gem
				//confirm there is at least one simple gem in the grid
				
				gemTypesToCheck.Clear();
				gemTypesToCheck.Add(GemScript.gemType.Simple); // gems that can match and be moved.. that's what we're looking for
				gemTypesToCheck.Add(GemScript.gemType.AreaBomb);
				gemTypesToCheck.Add(GemScript.gemType.Rock);
				gemTypesToCheck.Add(GemScript.gemType.ColorBomb);
				
				if ( !IsGemTypeInGrid(ref _arrayOfShapes, gemTypesToCheck) ) {
					gemMovedCheck = true;
				} else { // there's mover types left
					
					// Check if there's enough of them to move
					if ( CountNumGemsIgnoreNoSpawns(ref _arrayOfShapes) < maxNumGemsInGrid && !CheckAtLeastOneGemAbleToMove(ref _arrayOfShapes)) { // there's gems, but no mover exists
						allMoveableGemsAreStuckThisTurn = true;
					} // end if there's movers and toppers to move
				} // end else there's mover types left
			} // end gemMovedCheck
			
			
			
			winLoseCondition = CheckWinLoseConditionMet(ref _arrayOfShapes, false);

            // On the last intro tutorial level the win/lose result is ignored, so that level never
            // ends here.
            if (Application.loadedLevel == _UIManager.lastIntroTutorialLevel)
            {
                winLoseCondition = WinLoseCondition.none;
            }

            if (gemMovedCheck || atLeastOneGemDestroyedThisTurn || allMoveableGemsAreStuckThisTurn) {
				
				// A full grid still receives the new tile. The full state is decided after it has
				// been placed.
				if ( winLoseCondition == WinLoseCondition.none || winLoseCondition == WinLoseCondition.gridFull) {
					if ( resolveState == ResolveState.evaluating) {
						
						// AddNewGemToGrid may itself set winLoseScreen when no empty cell is
						// found. The checks against winLoseScreen below keep that result from
						// being overwritten.
						AddNewGemToGrid(ref _arrayOfShapes);

						// The move counter drops only on turns that actually add a tile. Invalid
						// moves cost nothing.
						_numMovesScript.setNumMoves(_numMovesScript.numMoves - 1);

                        resolveState = ResolveState.animating;
					} else if ( resolveState == ResolveState.animating ) {
						
						resolveState = ResolveState.resolved;
						
					} else if ( resolveState == ResolveState.resolved ) {
						
						winLoseCondition = CheckWinLoseConditionMet(ref _arrayOfShapes, false);
                        
						if ( winLoseCondition == WinLoseCondition.gridFull && gameState != GameState.winLoseScreen ) {
							gameState = GameState.gridFull;
							resolveState = ResolveState.evaluating;
							
						} else if ( gameState != GameState.winLoseScreen ) { // might have won game, so don't want to count as a finished move
							
							gameState = GameState.allResolved;
							resolveState = ResolveState.evaluating;
							
						}
						
						
					}
				} else {
					
					if ( gameState != GameState.winLoseScreen ) {
						
						gameState = GameState.allResolved;
						resolveState = ResolveState.evaluating;

					}
					
				}
				
				
				
			} else {
				
				if ( gameState != GameState.winLoseScreen ) {
					// just skip this step
					gameState = GameState.allResolved;
					resolveState = ResolveState.evaluating;

				}
				
			}
			
		} else if ( gameState == GameState.gridFull ) {
			
			if (shuffleWhenFull) {
				
				if ( resolveState == ResolveState.evaluating ) {
					
					ShuffleAndAnimateGems(ref _arrayOfShapes);
					resolveState = ResolveState.animating;
					
				} else if ( resolveState == ResolveState.animating ) {
					
					resolveState = ResolveState.resolved;
					
				} else if ( resolveState == ResolveState.resolved ) {
					
					winLoseCondition = CheckWinLoseConditionMet(ref _arrayOfShapes, true);
					
					// The lose screen is active only when the shuffle left the grid full.
					// Otherwise play continues from allResolved.
					if ( winLoseCondition == WinLoseCondition.gridFull && loseScreen.activeSelf ) {
						gameState = GameState.winLoseScreen;
						resolveState = ResolveState.evaluating; // will test win conditions again, but fail the next time
						
					} else {
						gameState = GameState.allResolved;
						resolveState = ResolveState.evaluating;
					}
					
					
				}
				
			}
			
			
			
		} else if ( gameState == GameState.allResolved ) { // finalize
			
			// These are per-turn counters. They must be cleared here, or the next tile would
			// become a special gem based on the previous turn's chains.
			chainCount = 0;
			maxNumGemsInMatch = 0;
			atLeastOneImmediateEffectThisStep = false;
			atLeastOneGemDestroyedThisTurn = false;
			allMoveableGemsAreStuckThisTurn = false;
			
			_touchManager.gesture = null;
			
			ResetMovedFlags(ref _arrayOfShapes);
			
			resolveState = ResolveState.evaluating;
			
			
			hintTimer = hintStartDelay;

			
			// Keeps a win/lose or start screen that was set during this turn.
			if (gameState != GameState.winLoseScreen && gameState != GameState.startScreen )
				gameState = GameState.noInput;
			
            #region CheckGrid

            // Debugging 
            checkGrid(ref _arrayOfShapes);

            #endregion

        } // done

        else if (gameState == GameState.winLoseScreen || gameState == GameState.startScreen || gameState == GameState.loading || gameState == GameState.paused)
        {
            // nothing happens now, nothing left that needs to move
        }
        else
        {
            Debug.LogWarning("Update(): unknown gameState" + gameState);
        }
    }
	
	
	/// <summary>
	/// Places the current nextGem on the board, then picks and prepares the gem shown in the
	/// preview. The index chosen here decides the next gem, not the one being placed.
	/// </summary>
	private void AddNewGemToGrid( ref GameObject[,] grid) {
		
		
		int nextGemListIndex = 0;
		int newGemY = 0;
		int newGemX = 0;
		
		int randomIndex = 0;
		
		ArrayList freeCellIndices = new ArrayList();
		bool overrideRandom = false;
		
		BackgroundTileScript currentBackTile;
		GemScript newGemScript;
		GemScript templateGemScript;
		bool alreadyInBag = false;
		
		ArrayList listOfTypesToCheck = new ArrayList();
		
		float tweenTime = 0.075f;
		
		Sequence gemSequence = DOTween.Sequence().Pause();

        nextGemListIndex = UnityEngine.Random.Range(0, _listOfGems.Length);

        SpriteRenderer renderer;

        Image imageA, imageB;
        bool isImageAHidden;

        newGemScript = _listOfGems[nextGemListIndex].GetComponent<GemScript>();
        // A long match or a long enough chain turns the next gem into a special gem. Its color is
        // taken from a random plain gem, or it is colorless for area bombs when those have an
        // immediate effect.
        if (this.maxNumGemsInMatch >= minNumGemsForLongMatch && !longMatchesHaveImmediateEffect) { // Check for longer matches to make Color Bombs
			
			
			for( int i = 0; i <= _listOfSpecialGems.GetUpperBound(0); i++ ) {
				templateGemScript = _listOfSpecialGems[i].GetComponent<GemScript>();
				if ( newGemScript.gemColor == templateGemScript.gemColor && templateGemScript.type == GemScript.gemType.ColorBomb ){
					nextGemListIndex = i;
					overrideRandom = true;
					break;
				}
			}
			
		} // end maxNumGemsInMatch >= minNumGemsForLongMatch

		else if ( chainCount >= minChainForSpecialGem ) {

			for( int i = 0; i <= _listOfSpecialGems.GetUpperBound(0); i++ ) {
				
				templateGemScript = _listOfSpecialGems[i].GetComponent<GemScript>();
				
				if ( areaBombsHaveImmediateEffect ) { // don't care about color
					
					if ( templateGemScript.gemColor == string.Empty && templateGemScript.type == GemScript.gemType.AreaBomb) {
						nextGemListIndex = i;
						overrideRandom = true;
						break;
					} // end if AreaBombsHaveImmdediateEffect
					
				} else { // Chain special gems always need to match the color of the matched gems that caused them
					
					if ( newGemScript.gemColor == templateGemScript.gemColor && templateGemScript.type == GemScript.gemType.AreaBomb){
						
						nextGemListIndex = i;
						overrideRandom = true;
						break;
					} // end if gem color and type match
					
				} // end if not AreaBombsHaveImmdediateEffect
				
			} // end for each special gem
		} else if ( includeBoltedGems ) {
			// check that at least one gem is in grid, but not also Bolt
			listOfTypesToCheck.Clear();
			listOfTypesToCheck.Add(GemScript.gemType.Bolted);
			
			// A bolted gem is offered only when none is on the grid, the gem being placed is
			// Simple and the grid is not empty.
			if ( !IsGemTypeInGrid(ref _arrayOfShapes, listOfTypesToCheck) && nextGem.GetComponent<GemScript>().type == GemScript.gemType.Simple && CountNumGems(ref _arrayOfShapes) > 0) {
				for( int i = 0; i <= _listOfSpecialGems.GetUpperBound(0); i++ ) {
					
					templateGemScript = _listOfSpecialGems[i].GetComponent<GemScript>();
					
					if ( newGemScript.gemColor == templateGemScript.gemColor && templateGemScript.type == GemScript.gemType.Bolted) {
						
						nextGemListIndex = i;
						overrideRandom = true;
						break;
					} // end if gem color and type match
					
				} // end for each special gem
			}
			
		} else if ( includeRockGems ) {
			listOfTypesToCheck.Clear();
			listOfTypesToCheck.Add(GemScript.gemType.Rock);
			
			if ( !IsGemTypeInGrid(ref _arrayOfShapes, listOfTypesToCheck) && nextGem.GetComponent<GemScript>().type == GemScript.gemType.Simple ) {
				

				for( int i = 0; i <= _listOfSpecialGems.GetUpperBound(0); i++ ) {
					templateGemScript = _listOfSpecialGems[i].GetComponent<GemScript>();
		
					if ( templateGemScript.type == GemScript.gemType.Rock) {
						nextGemListIndex = i;
						overrideRandom = true;
						break;
					} 
					
				}
			}
			
		}


        if (!overrideRandom)
        {

			
			// The bag holds one gem of each color from _listOfGems, in random order. The loop ends
			// only once the bag holds as many gems as _listOfGems has entries, so each color there
			// must be distinct.
			if( bagOfNextGems == null || bagOfNextGems.Count == 0 ) {
				
				bagOfNextGems = new ArrayList();
				
				while( bagOfNextGems.Count < _listOfGems.Length ){
					// Generate random for each gem until none of the color is already in the bag
					
					nextGemListIndex = UnityEngine.Random.Range(0, _listOfGems.Length);
					
					templateGemScript = _listOfGems[nextGemListIndex].GetComponent<GemScript>();
					
					foreach( GameObject bagGem in bagOfNextGems ) {
						if ( templateGemScript.gemColor == bagGem.GetComponent<GemScript>().gemColor ) {
							alreadyInBag = true;
						}
					} // end foreach bag gems
					
					if ( !alreadyInBag ) {
						
						// Bag gems are instantiated off screen and are moved onto the grid only
						// when they come up as nextGem.
						bagOfNextGems.Add(Instantiate(_listOfGems[nextGemListIndex], offScreen, transform.rotation) as GameObject );
						
					} // end if !alreadyInBag
					alreadyInBag = false;
					
				} // end while loop
				
			} // end if we need a new bag
			
		} // end not overriden by special gem condition

		
		// Determine the column to add a gem
		
		if ( directionOfGravity == Direction.down ) {
			
			// With gravity down, the search starts from the last row and stops at the first row
			// that has an empty Traversable cell. freeCellIndices then holds that row's free column
			// indices.
			for ( int i = grid.GetUpperBound(1); i >= 0; i-- ) {  // last index of row
				
				for ( int j = 0; j <= grid.GetUpperBound(0); j++) { // all columns
					
					currentBackTile = gridBackground[j, i].GetComponent<BackgroundTileScript>();
					
					// BACKGROUND SPECIAL TILES
					if ( currentBackTile.type != BackgroundTileScript.TileType.Normal ) {
						continue;
					} // end if not Traversable
					
					
					if ( grid[j, i] == null ) {
						freeCellIndices.Add(j);
                    }


                } // end for each
				
				if( freeCellIndices.Count > 0) {
					
					newGemY = i;
					
					// highlight column
					if ( Application.loadedLevel == 4 ) {
						AnimateHighlightColumnOrRow( ref gridBackground, i, false);
					}
					
					
					break;
				}
			} // end for reverse columns

			// The integer form of Random.Range excludes its upper bound, so every free cell can be
			// picked: with 3 free cells the index is 0, 1 or 2.
			randomIndex = UnityEngine.Random.Range(0, freeCellIndices.Count);
			
			if ( freeCellIndices.Count > 0 ) {
				newGemX = (int)freeCellIndices[randomIndex];
				
			} else {
                // No empty cell is left to drop into, so the lose screen is shown and Update sees
                // winLoseScreen.
                _UIManager.animateInScreen(loseScreen);

				gameState = GameState.winLoseScreen;
				
			}
			
		} else if ( directionOfGravity == Direction.up ) {
			for ( int i = 0; i <= grid.GetUpperBound(1); i++ ) {  // first index of row
				
				for ( int j = 0; j <= grid.GetUpperBound(0); j++) { // all columns
					
					currentBackTile = gridBackground[j, i].GetComponent<BackgroundTileScript>();
					
					// BACKGROUND SPECIAL TILES
					if ( currentBackTile.type != BackgroundTileScript.TileType.Normal ) {
						continue;
					} // end if not Traversable
					
					
					if ( grid[j, i] == null ) {
						freeCellIndices.Add(j);
					}
					
					
				} // end for each
				
				if( freeCellIndices.Count > 0) {
					
					newGemY = i;
					
					// highlight column
					if ( Application.loadedLevel == 4 ) {
						AnimateHighlightColumnOrRow( ref gridBackground, i, false);
					}
					
					break;
				}
			} // end for columns
			
			randomIndex = UnityEngine.Random.Range(0, freeCellIndices.Count);
			
			if ( freeCellIndices.Count > 0 ) {
				newGemX = (int)freeCellIndices[randomIndex];
				
			} else {
                _UIManager.animateInScreen(loseScreen);
                gameState = GameState.winLoseScreen;
				
			}
		} else if ( directionOfGravity == Direction.left ) {
			// For left and right gravity the roles swap. The outer index is the column, and
			// freeCellIndices collects free row indices.
			for ( int i = grid.GetUpperBound(0); i >= 0; i-- ) {  // last index of column
				
				for ( int j = 0; j <= grid.GetUpperBound(1); j++) { // all rows
					
                    currentBackTile = gridBackground[i, j].GetComponent<BackgroundTileScript>();
					
					// BACKGROUND SPECIAL TILES
					if ( currentBackTile.type != BackgroundTileScript.TileType.Normal ) {
						continue;
					} // end if not Traversable
					
					
					if ( grid[i, j] == null ) {
						freeCellIndices.Add(j);
					}
					
					
				} // end for each
				
				if( freeCellIndices.Count > 0) {
					
					newGemX = i;
					
					// highlight column
					if ( Application.loadedLevel == 4 ) {
						AnimateHighlightColumnOrRow( ref gridBackground, i, true);
					}
					
					break;
				}
			} // end for reverse columns
			
			randomIndex = UnityEngine.Random.Range(0, freeCellIndices.Count);
			
			if ( freeCellIndices.Count > 0 ) {
				newGemY = (int)freeCellIndices[randomIndex];
				
			} else {
                _UIManager.animateInScreen(loseScreen);
                gameState = GameState.winLoseScreen;
				
			}
		} else if ( directionOfGravity == Direction.right ) {
			for ( int i = 0; i <= grid.GetUpperBound(0); i++ ) {  // first index of column
				
				for ( int j = 0; j <= grid.GetUpperBound(1); j++) { // all rows
					
					currentBackTile = gridBackground[i, j].GetComponent<BackgroundTileScript>();
					
					// BACKGROUND SPECIAL TILES
					if ( currentBackTile.type != BackgroundTileScript.TileType.Normal ) {
						continue;
					} // end if not Traversable
					
					
					if ( grid[i, j] == null ) {
						freeCellIndices.Add(j);
					}
					
					
				} // end for each
				
				if( freeCellIndices.Count > 0) {
					newGemX = i;
					
					// highlight column
					if ( Application.loadedLevel == 4 ) {
						AnimateHighlightColumnOrRow( ref gridBackground, i, true);
					}
					
					break;
				}
			} // end for columns
			
			randomIndex = UnityEngine.Random.Range(0, freeCellIndices.Count);


            if (freeCellIndices.Count > 0)
            {
                newGemY = (int)freeCellIndices[randomIndex];

            }
            else
            {
                _UIManager.animateInScreen(loseScreen);
                gameState = GameState.winLoseScreen;
            }

		}
		
		// With no empty cell the lose screen is up, and no gem may be placed over another.
		if ( freeCellIndices.Count == 0 ) {
			gemSequence.Kill();
			return;
		}
		
		// Analytics fire once per level, when exactly three moves have been used.
		if ( goalNumMoves - _numMovesScript.numMoves == 3 ) {
            int currentLevel = Application.loadedLevel - _UIManager.lastTutorialLevel;

            AnalyticsManager.logEventWithParameters("Grid_FPS",
                new Dictionary<string, string>
                {
                    { "FPS", Main.FPS.ToString() },
                    { "levelNum", currentLevel.ToString() },
                });

		} // end if goal is 3 moves away
		
		//////////
		// UI   //
		
		if ( Application.loadedLevel == 4 ) {
			tweenTime = 0.2f;
			if ( goalNumMoves - _numMovesScript.numMoves == 3 ) {
				_UIManager.nextArea.SetActive(true);
				_UIManager.scorePanel.SetActive(false);
				_UIManager.tutorialTextBottom.text = "A preview of the new tile is shown below.";
			}
		} else if ( Application.loadedLevel == 6 ) {
			tweenTime = 0.2f;
			if ( goalNumMoves - _numMovesScript.numMoves == 0 ) {
				_UIManager.nextArea.SetActive(true);
				_UIManager.scorePanel.SetActive(false);
				_UIManager.tutorialTextBottom.text = "The next tile is shown below.";
			}
		}
		
		imageA = _UIManager.nextImageA.GetComponent<Image>();
		imageB = _UIManager.nextImageB.GetComponent<Image>();
		
		
		// A and B alternate as the preview slot. A scale of zero on A means A is hidden, so B is
		// shrunk and A gets the new preview.
		if ( _UIManager.nextImageA.transform.localScale == new Vector3(0f, 0f, 0f) ) {
			isImageAHidden = true;
		} else {
			isImageAHidden = false;
		}
		
		// Setup grid pos for new gem
		
		nextGem.transform.position = new Vector3((float)newGemX, (float)newGemY, 0f);
		
		// Starts at zero scale so the sequence below can grow it in after the preview shrinks out.
		nextGem.transform.localScale = new Vector3(0f, 0f, 0f);
		
        
		if ( isImageAHidden ) {
			gemSequence.Append((imageB.transform.DOScale(new Vector3(0f, 0f, 0f), tweenTime).SetEase(Ease.InOutQuart)));
		} else {
			gemSequence.Append((imageA.transform.DOScale(new Vector3(0f, 0f, 0f), tweenTime).SetEase(Ease.InOutQuart)));
		}
		gemSequence.Append((this.nextGem.transform.DOScale(new Vector3(1f, 1f, 1f), tweenTime).SetEase(Ease.InOutQuart)));
		gemSequence.AppendInterval(tweenTime / 2);

		newGemScript = nextGem.GetComponent<GemScript>();
		newGemScript.currentCoord.x = newGemX;
		newGemScript.currentCoord.y = newGemY;
		
		// nextGem is placed before it is reassigned, so this line must stay ahead of the
		// instantiate below.
		_arrayOfShapes[newGemX, newGemY] = nextGem;

        // Place new gem into grid
        if (overrideRandom)
        { // Add new gem
            nextGem = Instantiate(_listOfSpecialGems[nextGemListIndex], offScreen, transform.rotation) as GameObject;
            renderer = _listOfSpecialGems[nextGemListIndex].GetComponent<SpriteRenderer>();
			
		} else {
			// remove bag from bag of gems and replace bagOfNextGems with nextGem
			nextGem = (GameObject)bagOfNextGems[0];
			bagOfNextGems.RemoveAt(0);
			renderer = nextGem.GetComponent<SpriteRenderer>();
		}

        // Put on the grid's sorting layer so the gem draws with the board rather than at the
        // off-screen spawn.
        nextGem.GetComponent<Renderer>().sortingLayerName = "PuzzleGrid";

        // Child objects are the color-blind overlays. They are shown and layered only when the
        // mode is on.
        foreach (Transform child in nextGem.transform)
        {
            GameObject childGO = child.gameObject;
            if (_UIManager.isColorBlindModeOn)
            {
                childGO.SetActive(true);
                childGO.GetComponent<Renderer>().sortingLayerName = "PuzzleGrid";
            }
            else
            {
                childGO.SetActive(false);
            }


        }

        GemScript gemScript = nextGem.GetComponent<GemScript>();
        if (isImageAHidden)
        {

            if (_UIManager.isColorBlindModeOn && !string.IsNullOrEmpty(gemScript.type.ToString()) && !string.IsNullOrEmpty(gemScript.gemColor))
            {

                // In color-blind mode the preview sprite is loaded from a resource path built as
                // type_color.
                imageA.sprite = UnityEngine.Object.Instantiate(Resources.Load<Sprite>("SeaTilesAnimals/" + gemScript.type.ToString() + "_" + gemScript.gemColor));
            }
            else
            {
                imageA.sprite = renderer.sprite;
            }

            gemSequence.Append((imageA.transform.DOScale(new Vector3(1f, 1f, 1f), tweenTime / 2).SetEase(Ease.InOutQuart)));
		} else {
            if (_UIManager.isColorBlindModeOn && !string.IsNullOrEmpty(gemScript.type.ToString()) && !string.IsNullOrEmpty(gemScript.gemColor))
            {
                imageB.sprite = UnityEngine.Object.Instantiate(Resources.Load<Sprite>("SeaTilesAnimals/" + gemScript.type.ToString() + "_" + gemScript.gemColor));
            }
            else
            {
                imageB.sprite = renderer.sprite;
            }

			gemSequence.Append((imageB.transform.DOScale(new Vector3(1f, 1f, 1f), tweenTime / 2).SetEase(Ease.InOutQuart)));
		}
		
	// The sequence is created paused and started only once every step has been appended.
	gemSequence.Play();
		
	} // AddNewGemToGrid

    public void doCameraColorAnimation(Color newColor) {

        // Levels after the tutorials use the full background texture. Tutorial levels use the
        // background grid, which doneCameraColor re-enables afterwards.
        if ( Application.loadedLevel > _UIManager.lastTutorialLevel ) {
		    drawFullBackgroundTexture(false);
		} else {
		    setBackgroundGridEnabled(true, false);
		}
		Sequence cameraSequence = DOTween.Sequence();
		
		// The color is set at once and then tweened. The callback resets it to white, so the tint
		// shows only as a flash.
		Camera.main.backgroundColor = newColor;
		ChangeGridBackgroundToColor(newColor);
        
		cameraSequence.Append(Camera.main.DOColor(newColor, 0.25f).SetEase(Ease.OutQuart) );
		cameraSequence.AppendCallback(doneCameraColor);
		
		cameraSequence.Play();
		
	}
	
	
	public void doneCameraColor() {
		
		Camera.main.backgroundColor = Color.white;
		ChangeGridBackgroundToColor(Color.white);
		
		if ( Application.loadedLevel > _UIManager.lastTutorialLevel ) {
		    drawFullBackgroundTexture(true);
		} else {
		    setBackgroundGridEnabled(true, true);
		}
	}
	
	
}
