/*
 * Animates the gem board and shuffles it, using DOTween tweens over a 2D array of gem GameObjects.
 * Each gem's GemScript carries currentCoord, nextCoord and previousCoord. A shuffle runs in three
 * steps: ShuffleGemsPosition asks MoveGemsToMakeAMatch to line up one match and then scatters the
 * other movable gems at random, UpdateGridPostShuffle commits nextCoord into the grid, and
 * AnimateShuffledGems tweens the gems. After a move, other code fills nextCoord,
 * UpdateGridPostMovement commits it cell by cell in an order that avoids overwriting, and
 * AnimateGemMovement tweens the objects. Most grid walkers skip null cells and placeholders named
 * Empty(Clone), and the shared hasBeenShuffled flag must be false on every gem when a shuffle
 * starts.
 */
using UnityEngine;
using DG.Tweening;

public partial class Main : MonoBehaviour {
    #region Animation
    /// <summary>
    /// Shakes the gems of a hinted match toward the cell the match would squish into. Each gem not
    /// on squishDestination is aimed one eighth of its distance toward it, plus 0.09 more. For a
    /// horizontal match into (3,5), a gem at (1,5) gets sign +1 and x = 2*0.125 + 1 + 0.09 = 1.34,
    /// and one at (5,5) gets x = -0.25 + 5 - 0.09 = 4.66. The aimed point and the gem's own cell
    /// both go to AnimatedSequencedMotion with the Hint_tween id.
    /// </summary>
    void AnimateHint(Match match)
    {
        GemScript gemScript;
        Vector3 nextCoord, currCoord;
        float shakeTime = 0.3f;
        float x, y;
        float spacer = 0.125f;
        float shakeSize = 0.09f;
        float shakeSign = 1.0f;

        // The first pass handles every gem except the one on the destination. It must run first
        // because it leaves shakeSign set by the last gem it touched, and the second pass reuses
        // that sign.
        foreach (GameObject gem in match.listOfGems)
        {
            gemScript = gem.GetComponent<GemScript>();
            currCoord = new Vector3(gemScript.currentCoord.x, gemScript.currentCoord.y, 0);
            if (match.squishDestination.x != gemScript.currentCoord.x || match.squishDestination.y != gemScript.currentCoord.y)
            {
                x = gemScript.currentCoord.x;
                y = gemScript.currentCoord.y;
                if (match.direction == Match.matchDirection.Horizontal)
                {
                    shakeSign = Mathf.Sign(match.squishDestination.x - gemScript.currentCoord.x);
                    x = ((match.squishDestination.x - gemScript.currentCoord.x) * spacer) + gemScript.currentCoord.x + (shakeSign * shakeSize);
                }
                else if (match.direction == Match.matchDirection.Vertical)
                {
                    shakeSign = Mathf.Sign(match.squishDestination.y - gemScript.currentCoord.y);
                    y = ((match.squishDestination.y - gemScript.currentCoord.y) * spacer) + gemScript.currentCoord.y + (shakeSign * shakeSize);
                }
                else
                {
                    // For any other direction the axis is chosen per gem: a gem in the
                    // destination's column shakes along y, one in its row shakes along x, and a
                    // gem sharing neither keeps its own position as the target.
                    if (match.squishDestination.x == gemScript.currentCoord.x)
                    {
                        shakeSign = Mathf.Sign(match.squishDestination.y - gemScript.currentCoord.y);
                        y = ((match.squishDestination.y - gemScript.currentCoord.y) * spacer) + gemScript.currentCoord.y + (shakeSign * shakeSize);
                    }
                    else if (match.squishDestination.y == gemScript.currentCoord.y)
                    {
                        shakeSign = Mathf.Sign(match.squishDestination.x - gemScript.currentCoord.x);
                        x = ((match.squishDestination.x - gemScript.currentCoord.x) * spacer) + gemScript.currentCoord.x + (shakeSign * shakeSize);
                    }
                }

                nextCoord = new Vector3(x, y, 0);
                AnimatedSequencedMotion(gem, nextCoord, currCoord, shakeTime, "Hint_tween");
            }
        }

        // The second pass nudges only the gem sitting on squishDestination, by 0.09 along the
        // match axis. It uses the sign left by the first pass, or 1 when no other gem set it. For
        // directions other than Horizontal and Vertical, its target equals its own cell.
        foreach (GameObject gem in match.listOfGems)
        {
            gemScript = gem.GetComponent<GemScript>();
            currCoord = new Vector3(gemScript.currentCoord.x, gemScript.currentCoord.y, 0);
            if (match.squishDestination.x == gemScript.currentCoord.x && match.squishDestination.y == gemScript.currentCoord.y)
            {
                x = gemScript.currentCoord.x;
                y = gemScript.currentCoord.y;
                if (match.direction == Match.matchDirection.Vertical)
                {
                    y = gemScript.currentCoord.y  + (shakeSize * shakeSign);
                }
                else if (match.direction == Match.matchDirection.Horizontal)
                {
                    x = gemScript.currentCoord.x + (shakeSize * shakeSign);
                }
                nextCoord = new Vector3(x, y, 0);
                AnimatedSequencedMotion(gem, nextCoord, currCoord, shakeTime, "Hint_tween");
            }
        }
    }

    /// <summary>
    /// Flashes the background tiles of one column or one row gray and back to white, 0.2 s each way
    /// with InOutQuart. When isColumn is true, position is the first index; otherwise it is the
    /// second index. Each tile gets its own two-step sequence, inserted at time 0 of a paused
    /// parent, so all tiles flash together once the parent plays. An out-of-range position leaves
    /// the parent empty, and it is still played. Every tile in the line must have a SpriteRenderer.
    /// </summary>
    void AnimateHighlightColumnOrRow(ref GameObject[,] tiles, int position, bool isColumn)
    {
        SpriteRenderer spriteBackground;
        Sequence bottomMostSequence = DOTween.Sequence().Pause();
        Sequence sequence;

        if (isColumn)
        { 
            if (position >= 0 && position <= tiles.GetUpperBound(0))
            {
                for (int i = 0; i <= tiles.GetUpperBound(1); i++)
                {
                    sequence = DOTween.Sequence();
                    spriteBackground = tiles[position, i].GetComponent<SpriteRenderer>();
                    sequence.Append(spriteBackground.DOColor(Color.gray, 0.2f).SetEase(Ease.InOutQuart));
                    sequence.Append(spriteBackground.DOColor(Color.white, 0.2f).SetEase(Ease.InOutQuart));

                    bottomMostSequence.Insert(0.000f, sequence);
                }
            }
            bottomMostSequence.Play(); 
        }
        else
        {
            if (position >= 0 && position <= tiles.GetUpperBound(1))
            {
                for (int i = 0; i <= tiles.GetUpperBound(0); i++)
                {
                    sequence = DOTween.Sequence();
                    spriteBackground = tiles[i, position].GetComponent<SpriteRenderer>();
                    sequence.Append(spriteBackground.DOColor(Color.gray, 0.2f).SetEase(Ease.InOutQuart));
                    sequence.Append(spriteBackground.DOColor(Color.white, 0.2f).SetEase(Ease.InOutQuart));

                    bottomMostSequence.Insert(0.000f, sequence);
                }
            }
            bottomMostSequence.Play(); 
        }
    }

    /// <summary>
    /// Nudges every movable gem 0.125 units in directionOfGravity over 0.075 s, tagged Game_tween,
    /// as feedback for a rejected move. Empty(Clone) placeholders and the three bolted types are
    /// skipped. A gravity value outside the four handled directions yields a target equal to the
    /// gem's own cell.
    /// </summary>
    void AnimateInvalidMove(ref GameObject[,] grid)
    {
        GameObject gem;
        GemScript gemScript;
        Vector3 nextCoord, currCoord;
        float shakeTime = 0.075f;
        float x, y;
        float spacer = 0.125f;

        for (int i = 0; i <= grid.GetUpperBound(0); i++)
        {
            for (int j = 0; j <= grid.GetUpperBound(1); j++)
            {
                if (grid[i, j] == null || grid[i, j].name == "Empty(Clone)")
                { continue; }
                 
                gem = grid[i, j];
                gemScript = gem.GetComponent<GemScript>();

                if (gemScript.type == GemScript.gemType.Bolted || gemScript.type == GemScript.gemType.BoltedRock || gemScript.type == GemScript.gemType.BoltedAreaBomb)
                { continue; }

                currCoord = new Vector3(gemScript.currentCoord.x, gemScript.currentCoord.y, 0);
                // Down lowers y and up raises it, which is the same axis convention
                // UpdateGridPostMovement uses when choosing its traversal order.
                if (directionOfGravity == Direction.down)
                {
                    x = gemScript.currentCoord.x;
                    y = gemScript.currentCoord.y - spacer;
                }
                else if (directionOfGravity == Direction.up)
                {
                    x = gemScript.currentCoord.x;
                    y = gemScript.currentCoord.y + spacer;
                }
                else if (directionOfGravity == Direction.left)
                {
                    x = gemScript.currentCoord.x - spacer;
                    y = gemScript.currentCoord.y;
                }
                else if (directionOfGravity == Direction.right)
                {
                    x = gemScript.currentCoord.x + spacer;
                    y = gemScript.currentCoord.y;
                }
                else
                {
                    x = gemScript.currentCoord.x;
                    y = gemScript.currentCoord.y;
                }

                nextCoord = new Vector3(x, y, 0);
                AnimatedSequencedMotion(gem, nextCoord, currCoord, shakeTime, "Game_tween");
            }
        }
    }

    /// <summary>
    /// Tweens every gem toward its nextCoord after the grid has been updated. A gem flagged
    /// explodeMe gets the explosion sequence, and one flagged replaceMe gets a move combined with a
    /// scale. Any other gem moves only when its rounded localPosition differs from nextCoord, using
    /// DOMove over 0.175 * 0.75 = 0.13125 s with OutBack overshoot 0.775. The sliding sound plays
    /// once, after the loop, if at least one gem slid and SFX are enabled.
    /// </summary>
    void AnimateGemMovement(ref GameObject[,] cells)
    {
        GameObject gem;
        GemScript gemScript;
        Vector3 nextCoord;
        // Passed to both the explosion helper and the replace helper; its y and z components are
        // zero.
        Vector3 shrinkScale = new Vector3(0.2f, 0, 0);
        float dropTime = 0.175f;
        int x, y;
        bool playSlidingSound = false;

        for (int i = 0; i <= cells.GetUpperBound(0); i++)
        {
            for (int j = 0; j <= cells.GetUpperBound(1); j++)
            {
                if (cells[i, j] == null || cells[i, j].name == "Empty(Clone)")
                { continue; }

                gem = cells[i, j];
                gemScript = gem.GetComponent<GemScript>();

                nextCoord = new Vector3(gemScript.nextCoord.x, gemScript.nextCoord.y, 0);

                // Rounds the rendered local position to whole cell indices, so that small float
                // drift does not count as a move in the slide check below.
                x = Mathf.RoundToInt(gem.transform.localPosition.x);
                y = Mathf.RoundToInt(gem.transform.localPosition.y);
                // Diagnostics only. The first check logs when the stored currentCoord and the
                // rounded position differ on both axes; the second logs when nextCoord still holds
                // the negOneCoord sentinel. Neither stops the animation.
                if (gemScript.currentCoord.x != x && gemScript.currentCoord.y != y) { Debug.LogWarning("AnimateGemMovement: gem will move diagonally \n" + gemScript.gemColor + " currentCoord: " + gemScript.currentCoord + " actual: " + x + "," + y + "]"); }
                if (gemScript.nextCoord.Equals(negOneCoord)) { Debug.LogWarning("AnimateGemMovement: next coordinate is [-1,-1], nextCoord: " + gemScript.nextCoord + " negOneCoord: " + negOneCoord); }

                if (gemScript.explodeMe)
                {
                    AnimatedSequenceExplosion(gem, shrinkScale);
                }
                else if (gemScript.replaceMe)
                {
                    AnimatedSequencedMotionScale(gem, nextCoord, shrinkScale, dropTime);
                }
                else
                {
                    // Because the comparison uses the rounded position, a gem already at its
                    // destination gets no tween and does not set the flag for the sliding sound.
                    if (x != gemScript.nextCoord.x || y != gemScript.nextCoord.y)
                    {
                        playSlidingSound = true;
                        gem.transform.DOMove(nextCoord, dropTime*0.75f).SetEase(Ease.OutBack, 0.775f).SetId("Game_tween");
                    }
                }
            }
        }

        if (_UIManager.areSFXon && playSlidingSound)
        {
            GetComponent<AudioSource>().PlayOneShot(_UIManager.slidingSound);
        }
    }

    /// <summary>
    /// Sends every shuffled gem to the board centre and then on to its nextCoord, 0.5 s per leg
    /// with InOutQuart. All per-gem sequences start at time 0 of one paused parent tagged
    /// Game_tween, so the whole board gathers and spreads in unison. Null slots, which fill the
    /// tail of the shuffle array, are skipped. Bolted gems are also skipped, so a bolted gem placed
    /// in the guaranteed match does not travel.
    /// </summary>
    void AnimateShuffledGems(ref GameObject[,] grid, ref GameObject[] allShuffledGems)
    {
        GemScript gemScript;
        Vector3 center, nextCoord;
        float dropTime = 0.5f;
        float centerX, centerY;

        Sequence bottomMostSequence = DOTween.Sequence().Pause().SetId("Game_tween");

        // Integer division followed by a half-step back on even sizes puts the centre on the
        // middle of the index range. For 8 columns, 8/2 = 4 becomes 3.5, halfway between 0 and 7.
        // For 7 columns, 7/2 = 3 is the middle cell and stays unchanged.
        centerX = (grid.GetUpperBound(0) + 1) / 2;
        if ((grid.GetUpperBound(0) + 1) % 2 == 0)
        {
            centerX = centerX - 0.5f;
        }
        centerY = (grid.GetUpperBound(1) + 1) / 2;
        if ((grid.GetUpperBound(1) + 1) % 2 == 0)
        {
            centerY = centerY - 0.5f;
        }
        center = new Vector3(centerX, centerY, 0);

        Sequence individualGemSequence;
        foreach (GameObject gem in allShuffledGems)
        {
            if (gem == null)
            { continue; }
            gemScript = gem.GetComponent<GemScript>();
            if (gemScript.type == GemScript.gemType.Bolted)
            { continue; }

            nextCoord = new Vector3(gemScript.nextCoord.x, gemScript.nextCoord.y, 0);
            individualGemSequence = DOTween.Sequence();
            // Only the two child DOMove tweens run per gem; the Game_tween id sits on the parent
            // sequence.
            individualGemSequence.Append(gem.transform.DOMove(center, dropTime).SetEase(Ease.InOutQuart));
            individualGemSequence.Append(gem.transform.DOMove(nextCoord, dropTime).SetEase(Ease.InOutQuart));
            bottomMostSequence.Insert(0.000f, individualGemSequence);
        }
        bottomMostSequence.Play();
    }
    #endregion

    #region Shuffle
    /// <summary>
    /// Runs the shuffle steps in their required order: ShuffleGemsPosition assigns nextCoord and
    /// clears the old cells, UpdateGridPostShuffle writes the gems into their new cells, and only
    /// then are they animated. A null result means no match could be formed. In that case the grid
    /// is left unchanged, nothing animates, no encouragement is shown and numShuffles is not
    /// incremented.
    /// </summary>
    void ShuffleAndAnimateGems(ref GameObject[,] grid)
    {
        GameObject[] allGemsShuffled = ShuffleGemsPosition(ref grid);
        UpdateGridPostShuffle(ref grid, ref allGemsShuffled);
        if (allGemsShuffled != null)
        {
            AnimateShuffledGems(ref grid, ref allGemsShuffled);
            _UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.manual, "Shuffle");
            numShuffles++;
        }
    }

    /// <summary>
    /// Decides whether a cell may receive a gem during a shuffle. The cell must lie inside the grid
    /// and have a background tile of type Normal. It must also be empty, hold a Simple or Rock gem,
    /// or hold a Bolted gem when boltedGemOK is set. Bounds are checked against grid only, so
    /// gridBackground must be at least as large. Every other gem type makes the cell invalid, which
    /// keeps specials and bolted variants out of match lines and random targets.
    /// </summary>
    bool TileIsValidForAShuffle(ref GameObject[,] grid, int x, int y, bool boltedGemOK)
    {
        GameObject gem;
        GemScript gemScript;
        BackgroundTileScript tileScript;
        bool isValid = false;

        if (x < 0 || x > grid.GetUpperBound(0))
        { return false; }
        if (y < 0 || y > grid.GetUpperBound(1))
        { return false; }

        if (gridBackground[x, y] == null)
        { return false; }
        tileScript = gridBackground[x, y].GetComponent<BackgroundTileScript>();
        if (tileScript.type == BackgroundTileScript.TileType.Normal)
        {
            if (grid[x, y] == null)
            {
                isValid = true;
            }
            else
            {
                gem = grid[x, y];
                gemScript = gem.GetComponent<GemScript>();
                if (gemScript.type == GemScript.gemType.Simple || gemScript.type == GemScript.gemType.Rock)
                {
                    isValid = true;
                }
                else if (boltedGemOK && gemScript.type == GemScript.gemType.Bolted)
                {
                    isValid = true;
                }
                else
                {
                    isValid = false;
                }
            }
        }
        else
        {
            isValid = false;
        }

        return isValid;
    }

    /// <summary>
    /// Looks for minMatchCount cells in a straight line that include (x,y) and are all valid for a
    /// shuffle; returns them in increasing index order, or null. Attempts run in a fixed order:
    /// vertical centred on (x,y), vertical starting at (x,y) toward higher y, horizontal centred,
    /// then horizontal starting at (x,y) toward higher x. The centred attempts run only when
    /// includeThisBoltedGem is set, so a bolted gem can sit in the middle of its line. Example with
    /// minMatchCount 3 and a bolted gem at (4,2): if (4,1) and (4,3) pass, the result is
    /// (4,1),(4,2),(4,3).
    /// </summary>
    GridCoordinate[] FindSurroundingSpaceForAMatch(ref GameObject[,] grid, int x, int y, bool includeThisBoltedGem)
    {
        int maxX = grid.GetUpperBound(0);
        int maxY = grid.GetUpperBound(1);
        GridCoordinate[] matchPosition = new GridCoordinate[minMatchCount];
        bool foundSpot = false;
        // Splits the other minMatchCount - 1 cells around the centre cell. For minMatchCount 3:
        // otherCellCount=2, low=1, high=1. For 4: otherCellCount=3, low=1, high=2, so the extra cell goes on the high
        // side.
        int otherCellCount = minMatchCount - 1;
        int minMatchCountAdjustedLow = otherCellCount / 2;
        int minMatchCountAdjustedHigh = (otherCellCount / 2) + (otherCellCount % 2);

        // Only the starting cell is checked with the caller's bolted flag; the other cells always
        // disallow bolted gems. If the starting cell fails, every attempt is skipped and null is
        // returned.
        if(TileIsValidForAShuffle(ref grid, x, y, includeThisBoltedGem))
        {
            // Both ends of the line are bounds-checked up front so the loops below never leave the
            // grid. A failed check simply falls through to the next attempt.
            if (includeThisBoltedGem && y - minMatchCountAdjustedLow >= 0 && y + minMatchCountAdjustedHigh <= maxY)
            {
                // Walks the low side first and checks the high side only if every low cell passed,
                // so foundSpot ends true only when both sides passed.
                for(int j = y -1; j >= y - minMatchCountAdjustedLow; j--)
                {
                    foundSpot = TileIsValidForAShuffle(ref grid, x, j, false);
                    if(!foundSpot) { break; }
                }
                if(foundSpot)
                {
                    for (int j = y + 1; j <= y + minMatchCountAdjustedHigh; j++)
                    {
                        foundSpot = TileIsValidForAShuffle(ref grid, x, j, false);
                        if (!foundSpot) { break; }
                    }
                }
                if (foundSpot)
                {
                    for (int j = 0; j <= otherCellCount; j++)
                    {
                        matchPosition[j] = new GridCoordinate(x, y - minMatchCountAdjustedLow + j);
                    }
                    return matchPosition;                   
                }
            }
            // In the non-centred vertical run, (x,y) is the lowest cell, and the next
            // otherCellCount cells at higher y must all pass.
            if (y + otherCellCount <= maxY)
            {
                for (int j = y + 1; j <= y + otherCellCount; j++)
                {
                    foundSpot = TileIsValidForAShuffle(ref grid, x, j, false);
                    if (!foundSpot) { break; }
                }
                if (foundSpot)
                {
                    for (int j = 0; j <= otherCellCount; j++)
                    {
                        matchPosition[j] = new GridCoordinate(x, y + j);
                    }
                    return matchPosition;
                }
            }
            if (includeThisBoltedGem && x - minMatchCountAdjustedLow >= 0 && x + minMatchCountAdjustedHigh <= maxX)
            {
                for (int i = x - 1; i >= x - minMatchCountAdjustedLow; i--)
                {
                    foundSpot = TileIsValidForAShuffle(ref grid, i, y, false);
                    if (!foundSpot) { break; }
                }
                if (foundSpot)
                {
                    for (int i = x + 1; i <= x + minMatchCountAdjustedHigh; i++)
                    {
                        foundSpot = TileIsValidForAShuffle(ref grid, i, y, false);
                        if (!foundSpot) { break; }
                    }
                }
                if (foundSpot)
                {
                    for (int i = 0; i <= otherCellCount; i++)
                    {
                        matchPosition[i] = new GridCoordinate(x - minMatchCountAdjustedLow + i, y);
                    }
                    return matchPosition;
                }
            }
            // The last fallback is a horizontal run with (x,y) as its lowest x. If this also
            // fails, the method returns null.
            if (x + otherCellCount <= maxX)
            {
                for (int i = x + 1; i <= x + otherCellCount; i++)
                {
                    foundSpot = TileIsValidForAShuffle(ref grid, i, y, false);
                    if (!foundSpot) { break; }
                }
                if (foundSpot)
                {
                    for (int i = 0; i <= otherCellCount; i++)
                    {
                        matchPosition[i] = new GridCoordinate(x + i, y);
                    }
                    return matchPosition;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Chooses minMatchCount gems of one color and gives each a nextCoord that lines them up as a
    /// match, marking them hasBeenShuffled. It returns them in line order, or null if no color has
    /// enough gems or no line is found. Counting covers every object tagged Gem whose currentCoord
    /// is not negOneCoord; each gem maps to the first entry of _listOfGems with the same gemColor.
    /// Phase one tries to build the match around a Bolted gem that stays in place. Phase two tries
    /// every grid cell as the start of a line, for each color that has enough gems.
    /// </summary>
    GameObject[] MoveGemsToMakeAMatch(ref GameObject[,] grid)
    {
        GemScript gemScript, tempGemScript;
        int maxX = grid.GetUpperBound(0);
        int maxY = grid.GetUpperBound(1);
        int numCells = (maxX + 1) * (maxY + 1);
        GridCoordinate[] positionToMakeAMatch = null;
        bool[] colorCanMatch = new bool[_listOfGems.GetUpperBound(0) + 1];
        int[] numBoltedGemsByColor = new int[_listOfGems.GetUpperBound(0) + 1];
        GameObject[] allGemObjects;
        GameObject[] allBoltedGemsFound = new GameObject[numCells];
        // Slot k holds the gem for the k-th coordinate of the chosen line; a slot stays null when
        // no gem fills it.
        GameObject[] shuffleThese = new GameObject[minMatchCount];
        int numBoltedGemsFound = 0;
        // Only ever compared with -1, so it acts as a flag that at least one color can match; it
        // ends holding the last qualifying color index.
        int indxForSelectedColor = -1;
        int[] numGemsByColor = new int[_listOfGems.GetUpperBound(0) + 1];

        allGemObjects = GameObject.FindGameObjectsWithTag("Gem");
        // find out how many colors can make a match
        // find out how many bolted gems there are
        foreach (GameObject gemObject in allGemObjects)
        {
            gemScript = gemObject.GetComponent<GemScript>();
            if (gemScript.currentCoord.Equals(negOneCoord))
            { continue; } // I don't know why; but this happens; there are too many gems in the level; maybe I don't count insert it is ok

            if (gemScript.type == GemScript.gemType.Bolted)
            {
                allBoltedGemsFound[numBoltedGemsFound] = gemObject;
                numBoltedGemsFound++;
                // Bolted gems are also tallied per color, so phase one can find colors whose free
                // gems could surround one of them.
                for (int i = 0; i <= _listOfGems.GetUpperBound(0); i++)
                {
                    if (gemScript.gemColor == _listOfGems[i].GetComponent<GemScript>().gemColor)
                    {
                        numBoltedGemsByColor[i]++;
                        break;
                    }
                }
            }
            // Every gem, bolted or not, adds to its color's total, so a bolted gem is counted in
            // both arrays.
            for (int i = 0; i <= _listOfGems.GetUpperBound(0); i++)
            {
                if (gemScript.gemColor == _listOfGems[i].GetComponent<GemScript>().gemColor)
                {
                    numGemsByColor[i]++;
                    break;
                }
            }
        }

        for (int i = 0; i <= numGemsByColor.GetUpperBound(0); i++)
        {
            if (numGemsByColor[i] >= minMatchCount)
            {
                indxForSelectedColor = i;
                colorCanMatch[i] = true;
            }
            else
            {
                colorCanMatch[i] = false;
            }
        }

        // With no color reaching minMatchCount no match can be formed, and null tells the caller
        // to skip the shuffle.
        if (indxForSelectedColor == -1)
        {
            return null;
        }

        // find if there is a bolted gem that can be part of a match
        // does a color both not have bolted gems and is able to make a move?
        for (int j = 0; j <= colorCanMatch.GetUpperBound(0); j++)
        {
            // Phase one considers only colors that can match and own at least one bolted gem.
            if (colorCanMatch[j] && numBoltedGemsByColor[j] > 0)
            {
                // check if this color have enough gems that are not bolted to make a match
                // assumes gems are not be created/destroyed whilst executing this step
                if(numGemsByColor[j] - numBoltedGemsByColor[j] >= minMatchCount - 1)
                {
                    // Example with minMatchCount 3: a color with 5 gems, 2 of them bolted, has 3
                    // free gems. That is at least the 2 needed beside one bolted gem, so its
                    // bolted gems are tried in the order they were found.
                    for (int i = 0; i < allBoltedGemsFound.Length; i++)
                    {
                        if (allBoltedGemsFound[i] != null)
                        {
                            gemScript = allBoltedGemsFound[i].GetComponent<GemScript>();
                            if (gemScript.gemColor == _listOfGems[j].GetComponent<GemScript>().gemColor)
                            {
                                // The first bolted gem of this color that has a valid line around
                                // it decides the match.
                                positionToMakeAMatch = FindSurroundingSpaceForAMatch(ref grid, gemScript.currentCoord.x, gemScript.currentCoord.y, true);
                                if (positionToMakeAMatch != null)
                                {
                                    for (int k = 0; k <= positionToMakeAMatch.GetUpperBound(0); k++)
                                    {
                                        // The bolted gem fills its own slot without being given a
                                        // new nextCoord, so later steps use whatever nextCoord it
                                        // already carries.
                                        if (positionToMakeAMatch[k].x == gemScript.currentCoord.x && positionToMakeAMatch[k].y == gemScript.currentCoord.y)
                                        {
                                            gemScript.hasBeenShuffled = true;
                                            shuffleThese[k] = allBoltedGemsFound[i];
                                        }
                                        else
                                        {
                                            // Each other slot takes the first free, non-bolted gem
                                            // of this color, in FindGameObjectsWithTag order. Gems
                                            // already marked hasBeenShuffled are skipped, so no
                                            // gem gets two slots.
                                            foreach (GameObject obj in allGemObjects)
                                            {
                                                tempGemScript = obj.GetComponent<GemScript>();
                                                if(tempGemScript.type == GemScript.gemType.Bolted)
                                                { continue; }  
                                                    
                                                if(tempGemScript.currentCoord.Equals(negOneCoord))
                                                { continue; } 

                                                if (!tempGemScript.hasBeenShuffled && tempGemScript.gemColor == _listOfGems[j].GetComponent<GemScript>().gemColor)
                                                {
                                                    tempGemScript.nextCoord.x = positionToMakeAMatch[k].x;
                                                    tempGemScript.nextCoord.y = positionToMakeAMatch[k].y;
                                                    tempGemScript.hasBeenShuffled = true;
                                                    shuffleThese[k] = obj;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // Phase one returns on the first bolted gem that gets a line,
                                    // without trying further colors or phase two.
                                    return shuffleThese;
                                }
                            }
                        }
                    }
                }
            }
        }

        // check if one of the color gems can somehow make a match; disregard bolted gem rule
        for (int j = 0; j <= colorCanMatch.GetUpperBound(0); j++)
        {
            // Phase two ignores the bolted-gem layout. For each color that can match, every cell
            // is tried as the start of a vertical line and then a horizontal line, and each slot
            // takes the first free, non-bolted gem of that color.
            if (colorCanMatch[j] == false)
            { continue; }
      
            for (int x = 0; x <= maxX; x++)
            {
                for (int y = 0; y <= maxY; y++)
                {
                    // Passing false skips the centred layouts and rejects bolted gems on every
                    // cell of the line.
                    positionToMakeAMatch = FindSurroundingSpaceForAMatch(ref grid, x, y,false);
                    if (positionToMakeAMatch != null)
                    {
                        for (int i = 0; i <= positionToMakeAMatch.GetUpperBound(0); i++)
                        {
                            foreach (GameObject obj in allGemObjects)
                            {
                                gemScript = obj.GetComponent<GemScript>();
                                if (gemScript.type == GemScript.gemType.Bolted)
                                { continue; }

                                if (gemScript.currentCoord.Equals(negOneCoord))
                                { continue; }

                                if (!gemScript.hasBeenShuffled && gemScript.gemColor == _listOfGems[j].GetComponent<GemScript>().gemColor)
                                {
                                    gemScript.nextCoord.x = positionToMakeAMatch[i].x;
                                    gemScript.nextCoord.y = positionToMakeAMatch[i].y;
                                    gemScript.hasBeenShuffled = true;
                                    shuffleThese[i] = obj;
                                    break;
                                }
                            }
                        }
                        // A line counts only when every slot got a gem. A color whose free gems
                        // number fewer than minMatchCount, for example because some of them are
                        // bolted, always fails this check and is rolled back.
                        int numAvailableGems = 0;
                        for (int i = 0; i <= shuffleThese.GetUpperBound(0); i++)
                        {
                            if (shuffleThese[i] != null)
                            {
                                numAvailableGems++;
                            }
                        }
                        if (numAvailableGems >= minMatchCount)
                        {
                            return shuffleThese;
                        }
                        // A failed attempt gives its gems back, so no later attempt or shuffle
                        // counts or skips them.
                        for (int i = 0; i <= shuffleThese.GetUpperBound(0); i++)
                        {
                            if (shuffleThese[i] != null)
                            {
                                gemScript = shuffleThese[i].GetComponent<GemScript>();
                                gemScript.hasBeenShuffled = false;
                                // Resetting nextCoord to currentCoord leaves the gem where it
                                // stands unless a later attempt picks it.
                                gemScript.nextCoord.x = gemScript.currentCoord.x;
                                gemScript.nextCoord.y = gemScript.currentCoord.y;
                                shuffleThese[i] = null;
                            }
                        }
                    }
                }
            }
        }
        // Reached when no color finds a line anywhere; by then every flag set during phase two has
        // been cleared again.
        return null;
    }

    /// <summary>
    /// Computes new positions for a shuffle. The guaranteed match from MoveGemsToMakeAMatch is
    /// placed first, then every other movable gem gets a random free cell. It clears the grid cells
    /// the gems leave but does not fill their new cells; UpdateGridPostShuffle must run next to do
    /// that. The returned array has one slot per cell, with gems packed at the front and nulls
    /// after them. Returns null, with the grid unchanged, when no match can be formed.
    /// </summary>
    GameObject[] ShuffleGemsPosition(ref GameObject[,] grid)
    {
        GameObject gem, gemToShuffle;
        GemScript gemToShuffleScript;
        int i, j;
        bool foundSpot = false;
        int maxX = grid.GetUpperBound(0);
        int maxY = grid.GetUpperBound(1);
        int numCells = (maxX + 1) * (maxY + 1);
        // Records which cells are already promised as destinations. It is kept apart from grid
        // because grid still holds gems that have not been processed yet.
        bool[,] availableGridSpot = new bool[maxX + 1, maxY + 1];
        GameObject[] preAllocatedListOfGemsShuffled = new GameObject[numCells];
        int lastPlaceInAllGemArray = 0;

        /* steps: 
            * make entire grid availableGridSpot true
            * move gems so that at least one match exists
            * mark those spots as unavailable
            * for every other movable gem pick a random available spot
            * update grid spot is false for this gem
            * update next position for this gem
            * immovable gems keep their spot
            * return all the gems for animation
        */

        for (i = 0; i <= maxX; i++)
        {
            for (j = 0; j <= maxY; j++)
            {
                availableGridSpot[i, j] = true;
            }
        }

        GameObject[] allGemsToMakeAMatch = MoveGemsToMakeAMatch(ref grid);
        if (allGemsToMakeAMatch == null)
        {

            return null;
        }

        for (int k = 0; k <= allGemsToMakeAMatch.GetUpperBound(0); k++)
        {
            gem = allGemsToMakeAMatch[k];
            if (gem != null)
            {
                gemToShuffleScript = gem.GetComponent<GemScript>();
                // Reserving the match cells before the random pass keeps any other gem from
                // landing on them.
                availableGridSpot[gemToShuffleScript.nextCoord.x, gemToShuffleScript.nextCoord.y] = false;
                preAllocatedListOfGemsShuffled[lastPlaceInAllGemArray] = gem;
                lastPlaceInAllGemArray++;
                if (gemToShuffleScript.currentCoord.Equals(negOneCoord)) { Debug.LogError("ShuffleGemsPosition gem current coord is -1,-1. " + gemToShuffleScript); }
                // Clearing the old cell keeps the scan below from picking this gem up again and
                // lets another gem be sent into that cell.
                grid[gemToShuffleScript.currentCoord.x, gemToShuffleScript.currentCoord.y] = null;
            }
        }
        for (i = 0; i <= maxX; i++)
        {
            for (j = 0; j <= maxY; j++)
            {
                if (grid[i, j] == null)
                { continue; }

                gemToShuffle = grid[i, j];
                gemToShuffleScript = gemToShuffle.GetComponent<GemScript>();

                if (gemToShuffleScript.type == GemScript.gemType.Bolted || gemToShuffleScript.type == GemScript.gemType.BoltedRock ||
                     gemToShuffleScript.type == GemScript.gemType.AreaBomb || gemToShuffleScript.type == GemScript.gemType.ColorBomb ||
                     gemToShuffleScript.type == GemScript.gemType.BoltedAreaBomb)
                {
                    // These types keep their cell. Marking it unavailable stops another gem being
                    // sent there, and these gems never enter the returned array.
                    availableGridSpot[i, j] = false;
                    continue;
                }

                // assumes we do find spots
                while (!foundSpot)
                {
                    // Random.Range with int arguments excludes the upper bound, so maxX + 1 lets
                    // every column be drawn. Cells are drawn until one is both valid and
                    // unreserved; the loop has no other exit.
                    int x = UnityEngine.Random.Range(0, maxX + 1);
                    int y = UnityEngine.Random.Range(0, maxY + 1);

                    // A cell still holding an unprocessed Simple or Rock gem counts as valid,
                    // because that gem will itself be moved later; availableGridSpot alone keeps
                    // two gems from sharing a destination.
                    if (TileIsValidForAShuffle(ref grid, x, y, false) && availableGridSpot[x, y])
                    {
                        gemToShuffleScript.nextCoord.x = x;
                        gemToShuffleScript.nextCoord.y = y;
                        gemToShuffleScript.hasBeenShuffled = true;
                        foundSpot = true;
                        availableGridSpot[x, y] = false;
                        preAllocatedListOfGemsShuffled[lastPlaceInAllGemArray] = gemToShuffle;
                        lastPlaceInAllGemArray++;
                        // Clearing the source cell leaves it empty for whichever gem is sent
                        // there, so UpdateGridPostShuffle does not meet an occupied target.
                        grid[i, j] = null;
                    }
                }
                // Reset after each gem so the next movable gem starts a fresh search.
                foundSpot = false;
            }
        }

        return preAllocatedListOfGemsShuffled;
    }

    /// <summary>
    /// Commits the shuffle. For each returned gem, currentCoord moves into previousCoord, nextCoord
    /// becomes currentCoord, and the gem is written into that grid cell. It relies on
    /// ShuffleGemsPosition having emptied every source cell; an occupied target is logged and then
    /// overwritten. Clearing hasBeenShuffled here is what lets the next shuffle pick these gems
    /// again.
    /// </summary>
    void UpdateGridPostShuffle(ref GameObject[,] grid, ref GameObject[] allGemsShuffled)
    {
        if(allGemsShuffled == null)
        { return; }
        GemScript gemScript;
        int x, y;

        foreach (GameObject gem in allGemsShuffled)
        {
            if (gem == null)
            { continue; }
            gemScript = gem.GetComponent<GemScript>();

            // I was not sure if the previous coord is needed, but to be safe we update it
            gemScript.previousCoord.x = gemScript.currentCoord.x;
            gemScript.previousCoord.y = gemScript.currentCoord.y;

            gemScript.currentCoord.x = gemScript.nextCoord.x;
            gemScript.currentCoord.y = gemScript.nextCoord.y;
            x = gemScript.nextCoord.x;
            y = gemScript.nextCoord.y;
            if (grid[x, y] != null) { Debug.LogError("UpdateGridPostShuffle: about to move a gem to an occupied spot [" + x + "," + y + "]"); }

            gemScript.hasBeenShuffled = false;
            grid[x, y] = gem;
        }
    }
    #endregion

    #region Update After Movement
    /// <summary>
    /// Commits nextCoord, or previousCoord when rewind is set, into the grid for every gem after a
    /// move in the given direction. Rewind flips the direction so gems return the way they came.
    /// Each direction walks the grid starting from the side gems move toward. For down, lower y
    /// comes first: in a column with gems at y = 1 and y = 2 falling to 0 and 1, the y = 1 gem
    /// leaves its cell before the y = 2 gem is written into it. The opposite order would write onto
    /// a cell that is still occupied.
    /// </summary>
    void UpdateGridPostMovement(Direction direction, ref GameObject[,] grid, bool rewind = false)
    {
        if (rewind)
        {
            if (direction == Direction.down)
            {
                direction = Direction.up;
            }
            else if (direction == Direction.up)
            {
                direction = Direction.down;
            }
            else if (direction == Direction.left)
            {
                direction = Direction.right;
            }
            else if (direction == Direction.right)
            {
                direction = Direction.left;
            }
        }

        if (direction == Direction.down)
        {
            for (int i = 0; i <= grid.GetUpperBound(0); i++)
            {
                for (int j = 0; j <= grid.GetUpperBound(1); j++)
                {
                    UpdateGemPosition(ref grid, i, j, rewind);
                }
            }
        }
        else if (direction == Direction.up)
        {
            for (int i = 0; i <= grid.GetUpperBound(0); i++)
            {
                for (int j = grid.GetUpperBound(1); j >= 0; j--)
                {
                    UpdateGemPosition(ref grid, i, j, rewind);
                }
            }
        }
        else if (direction == Direction.left)
        {
            for (int j = 0; j <= grid.GetUpperBound(1); j++)
            {
                for (int i = 0; i <= grid.GetUpperBound(0); i++)
                {
                    UpdateGemPosition(ref grid, i, j, rewind);
                }
            }
        }
        else if (direction == Direction.right)
        {
            for (int j = 0; j <= grid.GetUpperBound(1); j++)
            {
                for (int i = grid.GetUpperBound(0); i >= 0; i--)
                {
                    UpdateGemPosition(ref grid, i, j, rewind);
                }
            }
        }
    }

    /// <summary>
    /// Moves one gem in the grid from (x,y) to its nextCoord, or back to previousCoord on rewind,
    /// keeping the GemScript coordinates in step. A forward move saves currentCoord into
    /// previousCoord first, so one rewind undoes exactly one move; a rewind leaves previousCoord as
    /// it was. A gem whose target is its own cell returns early and keeps its hasMovedThisTurn
    /// value. Otherwise the flag is set true on a forward move and false on a rewind.
    /// </summary>
    void UpdateGemPosition(ref GameObject[,] grid, int x, int y, bool rewind)
    {
        if (grid[x, y] == null || grid[x, y].name == "Empty(Clone)")
        { return; }

        GameObject gem = grid[x, y];

        if (gem == null) { Debug.LogError("UpdateGemPosition: gem is null"); }
        GemScript gemScript = gem.GetComponent<GemScript>();
        if (gemScript == null) { Debug.LogError("UpdateGemPosition: gem is null"); }
        int xloc, yloc;

        if (!rewind)
        {
            gemScript.previousCoord.x = gemScript.currentCoord.x;
            gemScript.previousCoord.y = gemScript.currentCoord.y;
            gemScript.currentCoord.x = gemScript.nextCoord.x;
            gemScript.currentCoord.y = gemScript.nextCoord.y;

            xloc = gemScript.nextCoord.x;
            yloc = gemScript.nextCoord.y;
        }
        else
        {
            gemScript.currentCoord.x = gemScript.previousCoord.x;
            gemScript.currentCoord.y = gemScript.previousCoord.y;

            xloc = gemScript.previousCoord.x;
            yloc = gemScript.previousCoord.y;
        }
        if (xloc == x && yloc == y)
        {
            return;
        }
        // An occupied target is logged but still overwritten, which is why the traversal order in
        // UpdateGridPostMovement matters.
        if (grid[xloc, yloc] != null) { Debug.LogWarning("UpdateGemPosition: about to move a gem to an occupied spot [" + xloc + "," + yloc + "]"); }

        grid[xloc, yloc] = gem;
        // The source is cleared after the write. The early return above rules out a target equal
        // to the source, so this never erases the gem just placed.
        grid[x, y] = null;

        if (rewind)
        {
            gemScript.hasMovedThisTurn = false;
        }
        else
        {
            gemScript.hasMovedThisTurn = true;
        }
    }

    /// <summary>
    /// Reports whether any gem on the grid has hasMovedThisTurn set, skipping nulls and
    /// Empty(Clone) placeholders. It scans every cell without stopping early and only reads the
    /// flags, leaving them for UpdateGemPosition to change.
    /// </summary>
    bool CheckGemMovedThisTurn(ref GameObject[,] grid)
    {
        GameObject gem;
        GemScript gemScript;
        bool hasMoved = false;

        for (int i = 0; i <= grid.GetUpperBound(0); i++)
        {
            for (int j = 0; j <= grid.GetUpperBound(1); j++)
            {
                gem = grid[i, j];
                if (gem != null && gem.name != "Empty(Clone)")
                {
                    gemScript = gem.GetComponent<GemScript>();

                    if (gemScript.hasMovedThisTurn)
                    { hasMoved = true; }
                }
            }
        }

        return hasMoved;
    }
    #endregion
}
