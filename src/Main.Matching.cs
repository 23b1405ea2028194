/*
 * Finds groups of same-colored gems on a GameObject grid indexed [x, y], filters them by gravity,
 * marks their gems for replacement and decides which bombs fire. FindAllValidMatches runs one of
 * two finders, chosen by verticalHorizontalMatching. FindAllVerticalHorizontalMatches scans
 * straight runs and merges crossing runs into T or L shapes. FindAll4ConnectedMatches groups cells
 * through FindGroupOfGems. The found list is stored in the shared matches field, and the result
 * can then be cut down to matches whose squish path is filled. ResolveMatches,
 * ResolveImmediateEffects and FindActiveImmediateEffectGems reuse grid traversals that take a
 * DelegateActionOnGem callback. Some callbacks report back only through the shared
 * neighboringGemMovedThisTurn and neighboringGemPushedThisTurn fields, so callers must reset those
 * fields before each traversal.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;

//Contains all grid functionality. Including finding gems
public partial class Main : MonoBehaviour {

    ///////////////////////////////////////////////////
    // BEGIN CODE
    ///////////////////////////////////////////////////	

    ////////////////////////////////////////////////////////
    ///// MATCH FINDING ALGORITHM
    ////////////////////////////////////////////////////////

    private void HandleNeighboringGem(GameObject neighboringGem, GemScript currentGemScript,
        ref HashSet<GameObject> visitedGems, ref Queue queue) {
        /*first we check if we visited the gem, if we did, we ignore it*/
        if (!visitedGems.Contains(neighboringGem)) {


            // The neighbor is recorded as visited before any validity test, so a null, empty or
            // differently colored neighbor is examined once and is not re-queued when reached from
            // another side. The method only feeds the caller's breadth-first queue: it enqueues
            // same-colored neighbors and never dequeues anything.
            visitedGems.Add(neighboringGem);


            /*second we need to check validity of gem, if it is not valid, we ignore it. 
			    This is the terminating step that stops us from walking on the path that 
				leads out of the grid (this happens naturally)*/
            if (neighboringGem == null)
                return;

            // An object named "Empty(Clone)" stands for an empty cell. Every method in this file
            // pairs this name test with the null test.
            if (neighboringGem.name == "Empty(Clone)") //for no-filler genre
                return;

            /*third we want to make sure the neighboringGem is the same color. We don't 
			care if it is bolted, bomb etc., as it is part of the 'path'. Once we find a non-matching gem
			our search on that path will halt due to queue of size 0*/
            GemScript neighboringGemScript = neighboringGem.GetComponent<GemScript>();

            if (neighboringGemScript.gemColor == currentGemScript.gemColor)
                queue.Enqueue(neighboringGem); //enqueue and continue traversal

            //no else because if it doesn't match, the method is useless
        }
    }

    /// <summary>
    /// Builds one Match per connected same-color group and then sets each group's direction from
    /// the spread of its gems. Every cell is passed to FindGroupOfGems, null cells included, and a
    /// null result is skipped.
    /// </summary>
    private ArrayList FindAll4ConnectedMatches(ref GameObject[,] cells) {
        ArrayList listOfGroupsOfMatchingGems = new ArrayList();
        foreach (GameObject gem in cells) {
            Match match = FindGroupOfGems(gem, ref cells);
            if (match != null) {
                // Only add this group if there is not already one in the list
                // that has at least two elements in common with this group.
                bool groupAlreadyInList = false;
                // A new group is dropped if it shares two or more gems with any group already
                // kept. For example, with {A,B,C} kept, a later {A,B,C} shares 3 and is dropped,
                // while a group sharing only one gem with each kept group is added. The loop keeps
                // scanning after the first hit.
                foreach (Match matchInList in listOfGroupsOfMatchingGems) {
                    int numCommon = 0;
                    foreach (GameObject gemInList in matchInList.listOfGems) {
                        if (match.listOfGems.Contains(gemInList))
                            numCommon += 1;
                    }
                    if (numCommon >= 2)
                        groupAlreadyInList = true;
                }// loop through matches already found

                if (!groupAlreadyInList)
                    listOfGroupsOfMatchingGems.Add(match);

            } //not null
        } //loop through gems in grid

        // Direction comes from pairwise comparison of world transform positions with exact float
        // inequality, not from grid coordinates. A group of one gem never enters the inner loop,
        // so its direction is left unchanged.
        foreach (Match match in listOfGroupsOfMatchingGems) {
            bool xDifferent = false;
            bool yDifferent = false;
            for (int i = 0; i < match.listOfGems.Count; i++) {
                for (int j = i + 1; j < match.listOfGems.Count; j++) {
                    GameObject gemA = (GameObject)match.listOfGems[i];
                    GameObject gemB = (GameObject)match.listOfGems[j];
                    if (gemA.transform.position.x != gemB.transform.position.x) {
                        xDifferent = true;
                    }
                    if (gemA.transform.position.y != gemB.transform.position.y) {
                        yDifferent = true;
                    }
                }
            }
            // The three ifs run in order, so Both overrides the single axes. For example, an L of
            // gems at (0,0), (1,0) and (0,1) differs in both x and y and becomes Both. A straight
            // row of three differs only in x and becomes Horizontal.
            if (xDifferent) {
                match.direction = Match.matchDirection.Horizontal;
            }
            if (yDifferent) {
                match.direction = Match.matchDirection.Vertical;
            }
            if (xDifferent && yDifferent) {
                match.direction = Match.matchDirection.Both;
            }
        }
        return listOfGroupsOfMatchingGems;
    }

    /// <summary>
    /// Scans straight runs in two passes. The vertical pass treats each cell as a head and counts
    /// matching cells above it. The horizontal pass does the same to the right and can fold a run
    /// into a crossing vertical match. Both passes share the count and pivot locals, which are
    /// reset after every head.
    /// </summary>
    private ArrayList FindAllVerticalHorizontalMatches(ref GameObject[,] cells) {
        ArrayList foundMatches = new ArrayList();

        // These hold the row or column of a bolted gem in the current run, with -1 meaning none
        // has been seen yet.
        int pivotCoordColumn = -1;
        int pivotCoordRow = -1;
        // This is the number of same-colored cells after the head, so a run of length L leaves
        // count at L - 1.
        int count = 0;        

        /* vertical column count */
        int topVerticalBounds = cells.GetUpperBound(1);
        // Dimension 1 is the row (y) axis and dimension 0 the column (x) axis, because the grid is
        // indexed [x, y].
        int topHorizontalBounds = cells.GetUpperBound(0);

        ///////////////////////////////////////////
        //VERTICAL CHECKING
        ///////////////////////////////////////////
        for (int i = 0; i <= cells.GetUpperBound(0); i++) {
            // Every cell is tried as a head, including cells in the middle of a run. With
            // minMatchCount 3 and a column matching in rows 0 to 4, head row 0 gives count 4 and a
            // 5-gem match. Head row 1 gives rows 1 to 4, head row 2 gives rows 2 to 4, and both
            // share at least 2 gems with it, so the duplicate test drops them. Head row 3 gives
            // count 1 and no match.
            for (int j = 0; j <= cells.GetUpperBound(1); j++) {
                GameObject gemHead = cells[i,j];

                /* get the below conditions out of the way */
                if (gemHead == null) continue;
                if (gemHead.name == "Empty(Clone)") continue; //no-filler genre (for now)
                GemScript gemHeadGemScript = gemHead.GetComponent<GemScript>();
                // Bombs and rocks cannot start a run. They can still sit inside one, because the
                // inner loop compares only color.
                if (gemHeadGemScript.type == GemScript.gemType.AreaBomb || gemHeadGemScript.type == GemScript.gemType.BoltedAreaBomb
                    || gemHeadGemScript.type == GemScript.gemType.Rock || gemHeadGemScript.type == GemScript.gemType.BoltedRock)
                    continue; //Ignore some gem types always

                // Check vertical match
                int row;
                // The walk stops at the first null, empty or differently colored cell. This leaves
                // row one past the last matching cell, or one past the top row.
                for (row = j + 1; row <= topVerticalBounds; row++) {
                    if (cells[i, row] == null) break;

                    GemScript gemScript = cells[i, row].GetComponent<GemScript>();
                    if (cells[i, row].name == "Empty(Clone)" || gemHeadGemScript.gemColor != gemScript.gemColor) //no-filler genre. vs gap genre
                        break;
                    count++;
                }

                // This is the same test as run length (count + 1) reaching minMatchCount. With
                // minMatchCount 3, the head needs two matching cells above it.
                if (count >= minMatchCount - 1) {
                    Match newMatch = (Match)ScriptableObject.CreateInstance("Match");
                    // This is the last matching row. row - 1 is at most the upper bound, so the
                    // Min only clamps.
                    int lastRow = Mathf.Min(cells.GetUpperBound(1), (row - 1));
                    for (int matchRow = j; matchRow <= lastRow; matchRow++) {
                        newMatch.listOfGems.Add(cells[i, matchRow]); //add the gem itself
                        // When a run holds several bolted gems, the pivot keeps the lowest of
                        // their rows under downward gravity and the highest under upward gravity.
                        if (cells[i, matchRow].GetComponent<GemScript>().type == GemScript.gemType.Bolted) {
                            newMatch.containsBoltedGem = true;
                            if (pivotCoordRow >= 0) {
                                if (directionOfGravity == Direction.down)
                                    pivotCoordRow = Mathf.Min(pivotCoordRow, matchRow);
                                else if (directionOfGravity == Direction.up)
                                    pivotCoordRow = Mathf.Max(pivotCoordRow, matchRow);
                            }
                            else
                                pivotCoordRow = matchRow;
                        }
                    } // vertical loop

                    newMatch.direction = Match.matchDirection.Vertical;
                    // The squish destination is the end of the run on the gravity side. Under left
                    // or right gravity it is not assigned here. For a run in rows 3 to 5, down
                    // gives y 3 and up gives y 5. With no gravity, an end touching the top or
                    // bottom edge wins, and otherwise the lower end wins. In a grid with upper
                    // bound 7, that gives 3.
                    if (directionOfGravity == Direction.down) {
                        newMatch.squishDestination.x = i;
                        newMatch.squishDestination.y = Mathf.Min(j, lastRow);
                    }
                    else if (directionOfGravity == Direction.up) {
                        newMatch.squishDestination.x = i;
                        newMatch.squishDestination.y = Mathf.Max(j, lastRow);
                    }
                    else if (directionOfGravity == Direction.none) {
                        newMatch.squishDestination.x = i;
                        if (j == 0 || lastRow == 0)
                            newMatch.squishDestination.y = 0;
                        else if (j == cells.GetUpperBound(1) || lastRow == cells.GetUpperBound(1))
                            newMatch.squishDestination.y = cells.GetUpperBound(1);
                        else
                            newMatch.squishDestination.y = Mathf.Min(j, lastRow);
                    }

                    // A new run is dropped when it shares at least minMatchCount - 1 gems with any
                    // match already found. With minMatchCount 3, that is two shared gems. This
                    // drops the sub-runs that come from mid-run heads.
                    bool isDuplicate = false;
                    foreach (Match match in foundMatches) {
                        int numCommon = 0;
                        foreach (GameObject gemInList in match.listOfGems) {
                            if (newMatch.listOfGems.Contains(gemInList)) {
                                numCommon += 1;
                            }
                        }
                        //number of gems to be in match for it to overlap.
                        if (numCommon >= minMatchCount - 1) {
                            isDuplicate = true;
                        }
                    }

                    if (!isDuplicate) {
                        // Length decides type. Exactly minMatchCount + 1 gems gives Long, and
                        // minMatchCount + 2 or more gives ExtraLong. For minMatchCount 3, that
                        // means 4 gems for Long and 5 or more for ExtraLong. A run of exactly
                        // minMatchCount keeps the Match default type.
                        if (newMatch.listOfGems.Count == (minMatchCount + 1)) {
                            newMatch.type = Match.matchType.Long;
                        }
                        else if (newMatch.listOfGems.Count >= (minMatchCount + 2)) {
                            newMatch.type = Match.matchType.ExtraLong;
                        }
                        foundMatches.Add(newMatch); //No duplicate
                    }
                }
                // pivotCoordRow and count must be reset for every head cell, otherwise the next
                // head would inherit this run's length and pivot.
                pivotCoordRow = -1;
                count = 0;
            }
        }

        ///////////////////////////////////////////
        //HORIZONTAL CHECKING
        ///////////////////////////////////////////
        for (int j = 0; j < (cells.GetUpperBound(1) + 1); j++) {
            for (int i = 0; i < (cells.GetUpperBound(0) + 1); i++) {

                GameObject gemHead = cells[i,j];

                /* get the below conditions out of the way */
                if (gemHead == null) continue;
                if (gemHead.name == "Empty(Clone)") continue; //no-filler genre (for now)
                GemScript gemHeadGemScript = gemHead.GetComponent<GemScript>();
                if (gemHeadGemScript.type == GemScript.gemType.AreaBomb || gemHeadGemScript.type == GemScript.gemType.BoltedAreaBomb
                    || gemHeadGemScript.type == GemScript.gemType.Rock || gemHeadGemScript.type == GemScript.gemType.BoltedRock)
                    continue; //Ignore some gem types always

                // Check horizontal match
                int column;
                // The run extends to the right and stops at the first null, empty or differently
                // colored cell, or one past the last column.
                for (column = i + 1; column <= topHorizontalBounds; column++) {
                    if (cells[column,j] == null) break;

                    GemScript gemScript = cells[column, j].GetComponent<GemScript>();
                    if (cells[column, j].name == "Empty(Clone)" || gemHeadGemScript.gemColor != gemScript.gemColor)
                        break;

                    count++;
                }

                /**** Same as vertical but with x and y */

                if (count >= minMatchCount - 1) {
                    // Horizontal runs are built only after every vertical run exists, so the merge
                    // test below can see all vertical matches.
                    Match newMatch = (Match)ScriptableObject.CreateInstance("Match");
                    int lastColumn = Mathf.Min(cells.GetUpperBound(0), (column - 1));
                    for (int matchColumn = i; matchColumn <= lastColumn; matchColumn++) {
                        newMatch.listOfGems.Add(cells[matchColumn, j]);
                        if (cells[matchColumn, j].GetComponent<GemScript>().type == GemScript.gemType.Bolted) {
                            newMatch.containsBoltedGem = true;
                            if (pivotCoordColumn >= 0) {
                                if (directionOfGravity == Direction.left)
                                    pivotCoordColumn = Mathf.Min(pivotCoordColumn, matchColumn);
                                else if (directionOfGravity == Direction.right)
                                    pivotCoordColumn = Mathf.Max(pivotCoordColumn, matchColumn);
                            }
                            else
                                pivotCoordColumn = matchColumn;
                        }
                    }

                    newMatch.direction = Match.matchDirection.Horizontal;
                    // Left gravity puts the destination at the leftmost column of the run and
                    // right gravity at the rightmost. With no gravity, an end on the left or right
                    // edge wins, and otherwise the left end wins. Under up or down gravity, this
                    // pass does not assign it.
                    if (directionOfGravity == Direction.left) {
                        newMatch.squishDestination.x = Mathf.Min(i, lastColumn);
                        newMatch.squishDestination.y = j;
                    }
                    else if (directionOfGravity == Direction.right) {
                        newMatch.squishDestination.x = Mathf.Max(i, lastColumn);
                        newMatch.squishDestination.y = j;
                    }
                    else if (directionOfGravity == Direction.none) {
                        newMatch.squishDestination.y = j;
                        if (i == 0 || lastColumn == 0)
                            newMatch.squishDestination.x = 0;
                        else if (i == cells.GetUpperBound(0) || lastColumn == cells.GetUpperBound(0))
                            newMatch.squishDestination.x = cells.GetUpperBound(0);
                        else
                            newMatch.squishDestination.x = Mathf.Min(i, lastColumn);
                    }

                    // Both tests below run against every earlier match, vertical ones and
                    // horizontal ones alike.
                    bool isDuplicate = false;
                    foreach (Match match in foundMatches) {
                        int numCommon = 0;
                        foreach (GameObject gemInList in match.listOfGems) {
                            if (newMatch.listOfGems.Contains(gemInList)) {
                                numCommon += 1;
                            }
                        }

                        if (numCommon >= minMatchCount - 1) {
                            isDuplicate = true;
                        }

                        // A horizontal run that shares exactly one gem with a vertical match is
                        // merged into it. For example, a vertical match in column 2, rows 0 to 2,
                        // and a horizontal run in row 0, columns 0 to 2, share (2,0). This yields
                        // one 5-gem TorLMatch squishing at (2,0). The merged match's direction
                        // becomes Both, so a later run crossing it is not merged again.
                        if (numCommon == 1 && match.direction == Match.matchDirection.Vertical) { //we have an OL. MERGE!
                            foreach (GameObject gem in newMatch.listOfGems) {
                                if (!match.listOfGems.Contains(gem))
                                    match.listOfGems.Add(gem);
                                else {
                                    // The squish point is the shared gem's currentCoord, not its
                                    // array indices.
                                    match.squishDestination.x = gem.GetComponent<GemScript>().currentCoord.x;
                                    match.squishDestination.y = gem.GetComponent<GemScript>().currentCoord.y;
                                }  
                            }
                            match.type = Match.matchType.TorLMatch;
                            match.direction = Match.matchDirection.Both;
                            isDuplicate = true;
                        }
                    }
                    // A merged run is flagged as a duplicate, so it is never added on its own.
                    if (!isDuplicate) {
                        if (newMatch.listOfGems.Count == (minMatchCount + 1)) {
                            newMatch.type = Match.matchType.Long;
                        }
                        else if (newMatch.listOfGems.Count >= (minMatchCount + 2)) {
                            newMatch.type = Match.matchType.ExtraLong;
                        }
                        foundMatches.Add(newMatch); //no duplicate
                    }
                }
                // Both pivots and count are reset for each head so that no value carries into the
                // next head cell.
                pivotCoordColumn = -1;
                pivotCoordRow = -1;
                count = 0;
            }
        }
        return foundMatches;
    }

    // find all matching gems
    // returns null if none is available.
    private ArrayList FindAllValidMatches(ref GameObject[,] grid) {
        // These flags are declared outside the match loop and carry from one match to the next
        // until they are reset below.
        bool matchInRightDirection = false;
        bool blocked = false;
        BackgroundTileScript backgroundTileScript;

        ArrayList validMatches = new ArrayList();
        if (verticalHorizontalMatching) {
            // The unfiltered list is stored in the shared matches field, while only the filtered
            // list is returned. When nothing matches, the returned list is empty.
            matches = FindAllVerticalHorizontalMatches(ref grid);
        }
        else {
            matches = FindAll4ConnectedMatches(ref grid);
        }
        GemScript squishGemScript;

        foreach (Match match in matches) {
            if (matchesOnlyValidInDirectionOfGravity) {
                // A vertical match passes only under up or down gravity, a horizontal one only
                // under left or right, and Both under any gravity. Under Direction.none, only Both
                // matches pass. A match failing this test is dropped without being walked.
                if (match.direction == Match.matchDirection.Vertical) {
                    if (directionOfGravity == Direction.down || directionOfGravity == Direction.up) {
                        matchInRightDirection = true;
                    }
                }
                if (match.direction == Match.matchDirection.Horizontal) {
                    if (directionOfGravity == Direction.left || directionOfGravity == Direction.right) {
                        matchInRightDirection = true;
                    }
                }
                if (match.direction == Match.matchDirection.Both) {
                    matchInRightDirection = true;
                }

                if (matchInRightDirection) {
                    // These start from the match's squish destination. Each gravity branch then
                    // replaces them with the gem farthest toward gravity. No branch runs under
                    // Direction.none, so the values stay as they are.
                    int squishGemX = match.squishDestination.x;
                    int squishGemY = match.squishDestination.y;
                    if (directionOfGravity == Direction.down) {
                        // The gem with the smallest y becomes the start, with ties keeping the
                        // first gem found. The column is then walked downward from that gem's own
                        // cell. A Blocker tile, a bolted gem or a bolted rock ends the walk with
                        // the match still allowed, and Gap tiles are skipped. A null or empty cell
                        // marks the match blocked. So a vertical match in rows 2 to 4 of column 5
                        // is kept only if every non-gap cell in column 5 below row 2 is filled,
                        // down to row 0 or the first stopper.
                        squishGemY = grid.GetUpperBound(1); // Start the squish destination search
                        // at the top of the grid and move downward
                        foreach (GameObject gem in match.listOfGems) {
                            GemScript gemScript = gem.GetComponent<GemScript>();
                            if (gemScript.currentCoord.y < squishGemY) {
                                squishGemY = gemScript.currentCoord.y;
                                squishGemX = gemScript.currentCoord.x;
                            }
                        }
                        int x = squishGemX;
                        for (int i = squishGemY; i >= 0; i--) {
                            backgroundTileScript = gridBackground[x, i].GetComponent<BackgroundTileScript>();
                            if (backgroundTileScript.type == BackgroundTileScript.TileType.Blocker) // Can't squish through tile blocker
                                break;
                            if (backgroundTileScript.type == BackgroundTileScript.TileType.Gap)
                                continue;
                            if (grid[x, i] == null || grid[x, i].name == "Empty(Clone)") {
                                blocked = true;
                                break;
                            }
                            squishGemScript = grid[x, i].GetComponent<GemScript>();
                            if (squishGemScript.type == GemScript.gemType.Bolted
                                || squishGemScript.type == GemScript.gemType.BoltedRock)
                                break;
                        }
                    }
                    else if (directionOfGravity == Direction.up) {
                        // This mirrors the downward case. The gem with the largest y starts the
                        // walk, which climbs the column to the top edge under the same stop, skip
                        // and blocked rules.
                        squishGemY = 0;  // Start the squish destination search at the bottom of the grid
                        // Work upward
                        foreach (GameObject gem in match.listOfGems) {
                            GemScript gemScript = gem.GetComponent<GemScript>();
                            if (gemScript.currentCoord.y > squishGemY) {
                                squishGemY = gemScript.currentCoord.y;
                                squishGemX = gemScript.currentCoord.x;
                            }
                        }
                        int x = squishGemX;
                        for (int i = squishGemY; i <= grid.GetUpperBound(1); i++) {
                            backgroundTileScript = gridBackground[x, i].GetComponent<BackgroundTileScript>();
                            if (backgroundTileScript.type == BackgroundTileScript.TileType.Blocker) // Can't squish through tile blocker
                                break;
                            if (backgroundTileScript.type == BackgroundTileScript.TileType.Gap)
                                continue;
                            if (grid[x, i] == null || grid[x, i].name == "Empty(Clone)") {
                                blocked = true;
                                break;
                            }
                            squishGemScript = grid[x, i].GetComponent<GemScript>();
                            if (squishGemScript.type == GemScript.gemType.Bolted
                                || squishGemScript.type == GemScript.gemType.BoltedRock)
                                break;
                        }
                    }
                    else if (directionOfGravity == Direction.left) {
                        // This mirrors the downward case along a row. The gem with the smallest x
                        // starts the walk, which moves left to column 0 under the same rules.
                        squishGemX = grid.GetUpperBound(0); // Start the squish destination search at the right side of the 
                        // grid and work toward the left
                        foreach (GameObject gem in match.listOfGems) {
                            GemScript gemScript = gem.GetComponent<GemScript>();
                            if (gemScript.currentCoord.x < squishGemX) {
                                squishGemY = gemScript.currentCoord.y;
                                squishGemX = gemScript.currentCoord.x;
                            }
                        }
                        int y = squishGemY;
                        for (int i = squishGemX; i >= 0; i--) {
                            backgroundTileScript = gridBackground[i, y].GetComponent<BackgroundTileScript>();
                            if (backgroundTileScript.type == BackgroundTileScript.TileType.Blocker) // Can't squish through tile blocker
                                break;
                            if (backgroundTileScript.type == BackgroundTileScript.TileType.Gap)
                                continue;
                            if (grid[i, y] == null || grid[i, y].name == "Empty(Clone)") {
                                blocked = true;
                                break;
                            }
                            squishGemScript = grid[i, y].GetComponent<GemScript>();
                            if (squishGemScript.type == GemScript.gemType.Bolted
                                || squishGemScript.type == GemScript.gemType.BoltedRock)
                                break;
                        }
                    }
                    else if (directionOfGravity == Direction.right) {
                        // This mirrors the leftward case. The gem with the largest x starts the
                        // walk, which moves right to the last column.
                        squishGemX = 0; // Start the squish destination search at the left side of the 
                        // grid and move right
                        foreach (GameObject gem in match.listOfGems) {
                            GemScript gemScript = gem.GetComponent<GemScript>();
                            if (gemScript.currentCoord.x > squishGemX) {
                                squishGemY = gemScript.currentCoord.y;
                                squishGemX = gemScript.currentCoord.x;
                            }
                        }
                        int y = squishGemY;
                        for (int i = squishGemX; i <= grid.GetUpperBound(0); i++) {
                            backgroundTileScript = gridBackground[i, y].GetComponent<BackgroundTileScript>();
                            if (backgroundTileScript.type == BackgroundTileScript.TileType.Blocker) // Can't squish through tile blocker
                                break;
                            if (backgroundTileScript.type == BackgroundTileScript.TileType.Gap)
                                continue;
                            if (grid[i, y] == null || grid[i, y].name == "Empty(Clone)") {
                                blocked = true;
                                break;
                            }
                            squishGemScript = grid[i, y].GetComponent<GemScript>();
                            if (squishGemScript.type == GemScript.gemType.Bolted
                                || squishGemScript.type == GemScript.gemType.BoltedRock)
                                break;
                        }
                    }
                    // Exception if they are matching with a gem that's bolted, then the match can move at most one space toward
                    // the squish destination.  The above, "blocked" calculation doesn't always evaluate this correctly.
                    if (match.containsBoltedGem && grid[squishGemX, squishGemY].GetComponent<GemScript>().type == GemScript.gemType.Bolted)
                        blocked = false;
                    // A Both match under Direction.none walks no path, so it always reaches this
                    // point unblocked and is kept.
                    if (!blocked) {
                        validMatches.Add(match);
                    }
                    // Both flags must be cleared here. Otherwise one blocked match would reject
                    // every later match, and one passing match would wave through later matches
                    // that face the wrong way.
                    matchInRightDirection = false;
                    blocked = false;
                }
            } //End of matches only valid if they are in the right direction of gravity.
            else {
                // With the gravity filter off, every match found is valid.
                validMatches.Add(match);
            }
        } //End for match in matches
        return validMatches; //For single board genre.
    }

    /// <summary>
    /// 
    /// Resolves any type of gem matching. At the basic level, we mark the gem for replacement.
    /// Future implementations can contain logic to move gems upward and bring new gems into 
    /// the matched areas.
    /// 
    /// @param matches: A list of the matches occuring on the grid where each "match" is a grouping of
    ///		gems that have the same color
    /// </summary>
    /// <param name="matches"></param>
    /// 

    //@SingleBoardMode
    private void ResolveMatches(ref ArrayList matches, ref GameObject[,] cells) {
        // Marks every gem of every match with replaceMe set and upgradeCount at -1. It also fires
        // bombs whose effect is not immediate, and clears a whole color for long matches when that
        // option is on. chainCount grows by one per match, so two matches in one call add 2.
        // maxNumGemsInMatch keeps the largest match size seen.
        GemScript gemScript;
        GameObject firstGem;

        string resultString = "Matches Count: " + matches.Count + "\n";
        foreach (Match match in matches) {
            foreach (GameObject gem in match.listOfGems) {
                gemScript = gem.GetComponent<GemScript>();
                gemScript.replaceMe = true;
                gemScript.upgradeCount = -1;
                // A matched color bomb marks every other gem of its color. MarkGemForRemoval skips
                // gems that are already marked, so overlapping effects do no extra work.
                if (!colorBombsHaveImmediateEffect && gemScript.type == GemScript.gemType.ColorBomb)
                    ActOnAllGemsOfAColor(gem, ref cells, new DelegateActionOnGem(MarkGemForRemoval));
                if (!areaBombsHaveImmediateEffect) {
                    if (gemScript.type == GemScript.gemType.AreaBomb || gemScript.type == GemScript.gemType.BoltedAreaBomb)
                        ActOnNeighboringGems(gem, ref cells, new DelegateActionOnGem(MarkGemForRemoval), NeighborType.eightConnected);
                }
            }
            // The first gem stands for the whole match, since every gem in a match shares its
            // color. For example, with minNumGemsForLongMatch 5, a 5-gem match marks all gems of
            // that color and tints the background.
            firstGem = (GameObject)match.listOfGems[0];
            if (longMatchesHaveImmediateEffect && match.listOfGems.Count >= minNumGemsForLongMatch) {
                ActOnAllGemsOfAColor(firstGem, ref cells, new DelegateActionOnGem(MarkGemForRemoval));
                ChangeBackgroundToGemColor(firstGem);
            }

            chainCount += 1;
            if (match.listOfGems.Count > maxNumGemsInMatch)
                maxNumGemsInMatch = match.listOfGems.Count;
            resultString += match.ToString();
        } //foreach match    

    }

    //@SingleBoardMode.
    /// <summary>
    ///     @SingleBoardMode
    /// 
    /// Resolves any type of gem matching. At the basic level, we mark the gem for replacement.
    /// Future implementations can contain logic to move gems upward and bring new gems into 
    /// the matched areas.
    /// 
    /// @param matches: A list of the matches occuring on the grid where each "match" is a gem with
    ///     an associated special effect.
    ///     
    ///     
    ///     NOTE: this method has been optimized for one pass.
    /// </summary>
    /// <param name="listOfImmediateEffectGems"></param>
    private void ResolveImmediateEffects(ref ArrayList listOfImmediateEffectGems,ref GameObject[,] grid) {
        // Returns at once when there is no list or when neither bomb kind has an immediate effect.
        // Each remaining non-empty gem sets atLeastOneImmediateEffectThisStep and is itself marked
        // to replace and explode. Area bombs explode their neighbors with a short camera shake,
        // and color bombs explode every other gem of their color.
        if (listOfImmediateEffectGems == null ||
            (!areaBombsHaveImmediateEffect && !colorBombsHaveImmediateEffect))
            return;


        GemScript gemScript;
        foreach (GameObject gem in listOfImmediateEffectGems) {
            if (gem == null || gem.name == "Empty(Clone)")
                continue;
            gemScript = gem.GetComponent<GemScript>();
            atLeastOneImmediateEffectThisStep = true;

            if (areaBombsHaveImmediateEffect) {
                if (gemScript.type == GemScript.gemType.AreaBomb || gemScript.type == GemScript.gemType.BoltedAreaBomb) {
                    NeighborType neighborType;
                    if (areaBombsHaveLongReach) {
                        // Long reach makes a 5x5 square around the bomb, at most 24 neighbors.
                        // Otherwise it is the 3x3 square, at most 8.
                        neighborType = NeighborType.twoAwayEightConnected;
                    }
                    else {
                        neighborType = NeighborType.eightConnected;
                    }
                    ActOnNeighboringGems(gem, ref grid, new DelegateActionOnGem(MarkGemForExplosion), neighborType);
                    // This is the DOTween camera shake, lasting 0.25 seconds at strength 0.01, and
                    // it runs once per exploding area bomb.
                    Camera.main.DOShakePosition(0.25f,.01f);
                }
            }
            if (colorBombsHaveImmediateEffect && gemScript.type == GemScript.gemType.ColorBomb) {
                ActOnAllGemsOfAColor(gem, ref grid, new DelegateActionOnGem(MarkGemForExplosion));
            }
            gemScript.replaceMe = true;
            gemScript.upgradeCount = -1;
            gemScript.explodeMe = true;
        }
    }

    /// <summary>
    /// **DELEGATE METHODS BELOW***
    /// We're using delegates to make the code below very modular so we can reuse basic traversals
    /// and add 
    /// 
    /// </summary>

    private void ActOnAllGemsOfAColor(GameObject gem, ref GameObject[,] grid, DelegateActionOnGem delegateActionOnGem) {
        // Scans the whole grid, skips empty cells and the source gem, and calls the delegate for
        // every gem whose gemColor equals the source gem's. The source gem itself is never passed
        // as the second argument.
        GameObject otherGem;
        GemScript otherGemScript;
        GemScript gemScript = gem.GetComponent<GemScript>();

        for (int i = 0; i <= grid.GetUpperBound(0); i++) {
            for (int j = 0; j <= grid.GetUpperBound(1); j++) {
                otherGem = grid[i, j];
                if (otherGem == null || otherGem.name == "Empty(Clone)" || otherGem == gem)
                    continue;

                otherGemScript = otherGem.GetComponent<GemScript>();

                if (otherGemScript.gemColor == gemScript.gemColor) {
                    delegateActionOnGem(ref gem, ref otherGem);
                }
            }
        }
    }

    /// <summary>
    /// The row index is the gem's world y cast to int, so this needs the gem to sit at its grid
    /// row. Unlike the color and neighbor traversals, it calls the delegate for every cell in the
    /// row, including null, empty and the gem itself, and leaves filtering to the delegate.
    /// </summary>
    private void ActOnAllGemsInRow(GameObject gem, ref GameObject[,] grid, DelegateActionOnGem delegateActionOnGem) {
        int y = (int)gem.transform.position.y;
        GameObject otherGem;
        for (int i = 0; i <= grid.GetUpperBound(0); i++) {
            otherGem = grid[i, y];
            delegateActionOnGem(ref gem, ref otherGem);

        }
    }

    /// <summary>
    /// The column index is the gem's world x cast to int. The delegate is called for every cell in
    /// the column, unfiltered.
    /// </summary>
    private void ActOnAllGemsInColumn(GameObject gem, ref GameObject[,] grid, DelegateActionOnGem delegateActionOnGem) {
        int x = (int)gem.transform.position.x;
        GameObject otherGem;
        for (int i = 0; i <= grid.GetUpperBound(1); i++) {
            otherGem = grid[x, i];
            delegateActionOnGem(ref gem, ref otherGem);
        }
    }

    /// <summary>
    /// Walks a square around the gem's currentCoord. The square is 3x3 for eightConnected and
    /// fourConnected and 5x5 for twoAwayEightConnected, and cells outside the grid are skipped.
    /// fourConnected keeps only cells at Manhattan distance 1. The delegate is called for every
    /// in-bounds cell, the centre included, while the returned count covers only non-empty cells
    /// other than the gem. For example, an eightConnected gem at corner (0,0) visits four cells and
    /// counts at most 3.
    /// </summary>
    private int ActOnNeighboringGems(GameObject gem, ref GameObject[,] grid, DelegateActionOnGem delegateActionOnGem, NeighborType neighborType) {

        GameObject otherGem;
        GemScript gemScript;
        int y, x;
        int neighborCount = 0; //to tell us if the same number of gems were found in grid.

        // A null or empty source returns 0 without calling the delegate at all.
        if (gem == null || gem.name == "Empty(Clone)")
            return neighborCount;

        gemScript = gem.GetComponent<GemScript>();
        y = gemScript.currentCoord.y;
        x = gemScript.currentCoord.x;
        int offset = 1;
        if (neighborType == NeighborType.twoAwayEightConnected) {
            offset = 2;
        }

        for (int i = x - offset; i <= x + offset; i++) {
            for (int j = y - offset; j <= y + offset; j++) {
                if (i < grid.GetLowerBound(0) || i > grid.GetUpperBound(0))
                    continue; // no out of bounds
                if (j < grid.GetLowerBound(1) || j > grid.GetUpperBound(1))
                    continue; // no out of bounds

                if (neighborType == NeighborType.fourConnected) {
                    if (Mathf.Abs((i - x)) + Mathf.Abs((j - y)) != 1)
                        continue;
                }

                otherGem = grid[i, j];

                if (otherGem != null && otherGem.name != "Empty(Clone)" && otherGem != gem) {
                    neighborCount += 1;
                }
                delegateActionOnGem(ref gem, ref otherGem);
                // Delegates compare equal when they share target and method, so this flash runs
                // only for explosion traversals created from MarkGemForExplosion on this instance.
                // On Normal or NoSpawn tiles, including the centre cell, it spawns a copy of the
                // background tile at the same grid position. The copy gets a white sprite at half
                // alpha, fades to clear over 0.5 seconds, and is destroyed after 0.5 seconds.
                if (delegateActionOnGem == new DelegateActionOnGem(MarkGemForExplosion)
                      && gridBackground[i, j] != null) {
                    if (gridBackground[i, j].GetComponent<BackgroundTileScript>().type == BackgroundTileScript.TileType.Normal ||
                        gridBackground[i, j].GetComponent<BackgroundTileScript>().type == BackgroundTileScript.TileType.NoSpawn) {
                        //to reset the tile to this state.
                        GameObject tileCopy = Instantiate(backgroundTile,
                                  new Vector3(i,j, 0),
                                  Quaternion.identity) as GameObject;
                        SpriteRenderer renderer = tileCopy.GetComponent<SpriteRenderer>();
                        renderer.sprite = Resources.Load<Sprite>("GridTiles/backgroundTileSquareWhitesm");
                        renderer.color = new Color(1f, 1f, 1f, 0.5f);
                        renderer.DOColor(new Color(1, 1, 1, 0.0f), 0.5f)
                            .SetEase(Ease.InOutQuart);
                        Destroy(tileCopy,0.5f);
                    }
                }

            }
        }
        return neighborCount;
    }


    /// <summary>
    /// Skips null, empty and self, and returns early for gems already marked, so repeated calls on
    /// the same gem change nothing. The upgradeCount of -1 also stops UpgradeGem from later acting
    /// on the gem.
    /// </summary>
    private void MarkGemForRemoval(ref GameObject gemCausingRemoval, ref GameObject gemToRemove) {
        if (gemToRemove != null && gemToRemove.name != "Empty(Clone)" && gemToRemove != gemCausingRemoval) {
            GemScript gemToRemoveScript = gemToRemove.GetComponent<GemScript>();
            if (gemToRemoveScript.replaceMe)
                return;
            gemToRemoveScript.replaceMe = true;
            gemToRemoveScript.upgradeCount = -1;
        }

    }
    /// <summary>
    /// There is no early return for gems already marked, so this also adds explodeMe to a gem that
    /// was marked only for plain removal.
    /// </summary>
    private void MarkGemForExplosion(ref GameObject gemCausingRemoval, ref GameObject gemToRemove) {
        if (gemToRemove != null && gemToRemove.name != "Empty(Clone)" && gemToRemove != gemCausingRemoval) {
            GemScript gemToRemoveScript = gemToRemove.GetComponent<GemScript>();
            gemToRemoveScript.replaceMe = true;
            gemToRemoveScript.upgradeCount = -1;
            gemToRemoveScript.explodeMe = true;
        }

    }

    /// <summary>
    /// Acts only on gems with upgradeCount 0 or more, so gems marked for removal at -1 are skipped.
    /// It raises upgradeCount to gemLevel + 1 when the count is below the level, and otherwise adds
    /// 1. For example, with gemLevel 2, a count of 0 becomes 3 and the next call makes it 4. Each
    /// upgrade also adds _scoreIncrement to the score.
    /// </summary>
    private void UpgradeGem(ref GameObject gemCausingUpgrade, ref GameObject gemToUpgrade) {
        if (gemToUpgrade != null && gemToUpgrade.name != "Empty(Clone)" && gemToUpgrade != gemCausingUpgrade) {
            GemScript gemToUpgradeScript = gemToUpgrade.GetComponent<GemScript>();
            if (gemToUpgradeScript.upgradeCount >= 0) {
                gemToUpgradeScript.replaceMe = true;
                if (gemToUpgradeScript.upgradeCount < gemToUpgradeScript.gemLevel) {
                    gemToUpgradeScript.upgradeCount = gemToUpgradeScript.gemLevel + 1;
                }
                else {
                    gemToUpgradeScript.upgradeCount += 1;
                }
                _scoreScript.score += _scoreIncrement;


            }
        }
    }


    /// <summary>
    /// This only ever sets the shared flag to true, so the caller must clear
    /// neighboringGemMovedThisTurn before each traversal.
    /// </summary>
    private void CheckNeighboringGemMovedThisTurn(ref GameObject gemCausingCheck, ref GameObject gemToCheck) {
        if (gemToCheck != null && gemToCheck.name != "Empty(Clone)" && gemToCheck != gemCausingCheck) {
            GemScript gemToCheckScript = gemToCheck.GetComponent<GemScript>();
            if (gemToCheckScript.hasMovedThisTurn) {
                neighboringGemMovedThisTurn = true;
            }
        }
    }

    //This call is written so that a squishing gem also counts for a pushing gem.
    //This makes in-place squishes count as squishing a neighboring gem.
    //Since this call is only used for triggering color bombs, this happens only for those.
    private void CheckNeighboringGemInDirectionOfGravity(ref GameObject gemCausingCheck, ref GameObject gemToCheck) {
        // Leaves the check when both gems are bolted types. Otherwise it sets the shared pushed
        // flag when the neighbor lies on the gravity axis: the same column under up or down
        // gravity, or the same row under left or right. No movement flag is read here. Under a
        // fourConnected traversal, the neighbor directly above or below counts under vertical
        // gravity. Under Direction.none, the flag is never set.
        bool foundBolted = false;
        if (gemToCheck != null && gemToCheck.name != "Empty(Clone)" && gemToCheck != gemCausingCheck) {
            GemScript gemToCheckScript = gemToCheck.GetComponent<GemScript>();
            //We will ignore cases where both gemCausingCheck and gemToCheck are bolted.
            if (gemToCheckScript.type == GemScript.gemType.Bolted || gemToCheckScript.type == GemScript.gemType.BoltedRock ||
                gemToCheckScript.type == GemScript.gemType.BoltedAreaBomb) {
                foundBolted = true;
            }
            if (foundBolted) {
                GemScript gemCheckingScript = gemCausingCheck.GetComponent<GemScript>();
                if (gemCheckingScript.type == GemScript.gemType.Bolted || gemCheckingScript.type == GemScript.gemType.BoltedRock ||
                    gemCheckingScript.type == GemScript.gemType.BoltedAreaBomb) {
                    return;
                }
            }

            if (directionOfGravity == Direction.down || directionOfGravity == Direction.up) {
                if (gemCausingCheck.GetComponent<GemScript>().currentCoord.x == gemToCheckScript.currentCoord.x) {
                    neighboringGemPushedThisTurn = true;
                }
            }
            else if (directionOfGravity == Direction.left || directionOfGravity == Direction.right) {
                if (gemCausingCheck.GetComponent<GemScript>().currentCoord.y == gemToCheckScript.currentCoord.y) {
                    neighboringGemPushedThisTurn = true;
                }
            }
        }
    }

    /// <summary>
    /// Only area bombs, plain or bolted, are armed through isActivatedByOtherGem, and color bombs
    /// near an activated gem are not.
    /// </summary>
    private void ActivateNeighboringSpecialEffectsGems(ref GameObject gemCausingCheck, ref GameObject gemToCheck) {
        if (gemToCheck != null && gemToCheck.name != "Empty(Clone)" && gemToCheck != gemCausingCheck) {
            GemScript gemToCheckScript = gemToCheck.GetComponent<GemScript>();

            if (gemToCheckScript.type == GemScript.gemType.AreaBomb || gemToCheckScript.type == GemScript.gemType.BoltedAreaBomb) {
                gemToCheckScript.isActivatedByOtherGem = true;
            }
        }
    }

    /// <summary>
    /// Collects the area bombs and color bombs that have an immediate effect, in column-by-column
    /// order. The list is empty when both options are off.
    /// </summary>
    private ArrayList FindImmediateEffectGems(ref GameObject[,] grid) {
        GameObject gem;
        GemScript gemScript;
        ArrayList immediateEffectGems = new ArrayList();

        if (!areaBombsHaveImmediateEffect && !colorBombsHaveImmediateEffect)
            return immediateEffectGems;

        // Loop through grid, finding immediate effect gems
        for (int i = 0; i <= grid.GetUpperBound(0); i++) {
            for (int j = 0; j <= grid.GetUpperBound(1); j++) {
                gem = grid[i, j];
                if (gem != null && gem.name != "Empty(Clone)") {
                    gemScript = gem.GetComponent<GemScript>();
                    if (areaBombsHaveImmediateEffect) {
                        if (gemScript.type == GemScript.gemType.AreaBomb || gemScript.type == GemScript.gemType.BoltedAreaBomb) {
                            immediateEffectGems.Add(gem);
                        }
                    }
                    if (colorBombsHaveImmediateEffect && gemScript.type == GemScript.gemType.ColorBomb) {
                        immediateEffectGems.Add(gem);
                    }
                }
            }
        }
        return immediateEffectGems;
    }

    // This function determines which of the immediate effect gems are actually activated and need removing
    // Color bombs are active if the player a move has just been executed, 
    // and one of their neighbors has been affected by the move (i.e moved one per turn, squished or pushed)
    // Areabombs are active if they are pushed or squished.
    private ArrayList FindActiveImmediateEffectGems(ref GameObject[,] grid) {
        // For each bomb, both shared flags are reset before its traversals. A bomb is active if it
        // moved and has at least one non-empty 4-neighbor, or if any 4-neighbor moved. Failing
        // that, it is active if a 4-neighbor lies on its gravity axis. For example, under downward
        // gravity, a still color bomb at (3,3) with a gem at (3,4) becomes active. Every active
        // bomb, color bombs included, arms the area bombs within the area-bomb radius.
        GemScript gemScript;
        ArrayList immediateEffectGems = FindImmediateEffectGems(ref grid);
        ArrayList activeEffectGems = new ArrayList();
        int neighborCount;
        bool gemActivated = false;

        foreach (GameObject immediateEffectGem in immediateEffectGems) {
            if (immediateEffectGem != null && immediateEffectGem.name != "Empty(Clone)") {
                gemScript = immediateEffectGem.GetComponent<GemScript>();
                gemActivated = false;
                neighboringGemMovedThisTurn = false;
                neighboringGemPushedThisTurn = false;
                neighborCount = ActOnNeighboringGems(immediateEffectGem, ref grid, new DelegateActionOnGem(CheckNeighboringGemMovedThisTurn), NeighborType.fourConnected);
                if ((gemScript.hasMovedThisTurn && neighborCount >= 1) || neighboringGemMovedThisTurn) {
                    activeEffectGems.Add(immediateEffectGem);
                    gemActivated = true;
                }
                else {
                    ActOnNeighboringGems(immediateEffectGem, ref grid, new DelegateActionOnGem(CheckNeighboringGemInDirectionOfGravity), NeighborType.fourConnected);
                    if (neighboringGemPushedThisTurn) {
                        activeEffectGems.Add(immediateEffectGem);
                        gemActivated = true;
                    }
                }
                if (gemActivated) {
                    NeighborType neighborType;
                    if (areaBombsHaveLongReach) {
                        neighborType = NeighborType.twoAwayEightConnected;
                    }
                    else {
                        neighborType = NeighborType.eightConnected;
                    }
                    ActOnNeighboringGems(immediateEffectGem, ref grid, new DelegateActionOnGem(ActivateNeighboringSpecialEffectsGems), neighborType);
                }
            }
        }

        // A bomb that activated itself and was also armed by another is in the result once.
        foreach (GameObject immediateEffectGem in immediateEffectGems) {
            // Bombs armed only by others are added here, after every bomb has been checked. They
            // do not arm further bombs within this call, because arming happens only in the first
            // loop.
            if (immediateEffectGem != null && immediateEffectGem.name != "Empty(Clone)") {
                gemScript = immediateEffectGem.GetComponent<GemScript>();
                if (gemScript.isActivatedByOtherGem && !activeEffectGems.Contains(immediateEffectGem)) {
                    activeEffectGems.Add(immediateEffectGem);
                }
            }
        }
        return activeEffectGems;
    }
}
