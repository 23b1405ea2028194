/*
 * Sets up and ends one level of a grid-based gem-matching puzzle. Start caches the UI and touch
 * components that InitializeGameVariablesCoroutine then relies on. That coroutine builds or reuses
 * the grid, picks random goals and move counts if asked to, and centres and sizes the main camera
 * on the grid. It also prepares the off-screen preview gem and computes the full score. Finally it
 * either opens the tutorial flow, which waits for an EasyTouch component, or hands over to the UI
 * manager. ShowWinLoseScreen routes tutorial levels to delayed level loads. For normal levels it
 * rates the result in stars, saves best stars and score, logs analytics, and animates in the win
 * or lose screen.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using DG.Tweening;
using DG.Tweening.Plugins;
using Opencoding.CommandHandlerSystem;

public partial class Main : MonoBehaviour {
    /* setup scripts etc. */
    public  GameObject _indicator;
    /// <summary>
    /// Gem objects on the board, indexed [x, y], with bounds _gridWidth by _gridHeight once
    /// initialization has run.
    /// </summary>
    public  GameObject[,] _arrayOfShapes;
    /// <summary>
    /// Gem prefabs, one per colour; its length sets the size of the per-colour goal and
    /// cleared-count arrays.
    /// </summary>
    public  GameObject[] _listOfGems;
    public  GameObject _emptyGameobject;
    public  GameObject explosionEffect;
    
    private bool diagonalMatching = false;
    private bool verticalHorizontalMatching = true;
    private int minMatchCount = 3;
    private int minChainForSpecialGem = 2;
    private int minNumGemsForLongMatch = 4;
    private bool areaBombsHaveImmediateEffect = true;
    private bool longMatchesHaveImmediateEffect = true;
    private bool areaBombsHaveLongReach = true;

    /// <summary>
    /// These three defaults are overwritten from UIManager settings each time
    /// InitializeGameVariablesCoroutine runs.
    /// </summary>
    private bool movementIsAllTheWay = false;
    private bool colorBombsHaveImmediateEffect = false;
    private bool matchesOnlyValidInDirectionOfGravity = true;
    private bool shuffleWhenFull = true;
    
    private GameObject[] _listOfComboGems;
    private int _maxGemUpgradeLevel;
    public  int _scoreIncrement;

    private int _maxFillHeight = 2;
    private int _minFillHeight = -1;
    private bool _randomFillHeight = true;

    public GameObject[] _listOfSpecialGems;
    
    /* grid variables */
    public int _gridWidth;
    public int _gridHeight;

    public bool includeBoltedGems = false;
    public bool includeRockGems = false;
    public bool randomWidthHeight = false;
    public bool randomNumMoves = true;
    public bool randomGoalNumGems = true;

    public bool randomGridConfig = true;
    public float randomGridFillPercentage = 0.25f;
    public Direction directionOfGravity = Direction.none;

    /* ui and countdown management */
    private UIManager _UIManager ;
    private GameObject winScreen;
    private GameObject loseScreen;
    private GameObject startScreen;
    private GameObject topUI;
    private GameObject nextArea;

    /// <summary>
    /// Per-colour goal counts, indexed like _listOfGems, and the cleared counts compared against
    /// them when goals left are reported.
    /// </summary>
    public  int goalNumMoves;
    public  int[] goalNumGems;
    public  int goalNumBoltedGems;
    public  int goalNumRockGems;

    public  int[] numClearedGems;
    public  int numClearedBoltedGems = 0;
    public  int numClearedRockGems = 0;

    /* sagatropolis sea colors */
    Color32 seaTile_blue = new Color32(83, 122, 248, 255);
    Color32 seaTile_red = new Color32(202, 48, 48, 255);
    Color32 seaTile_yellow = new Color32(244, 211, 53, 255);
    Color32 seaTile_purple = new Color32(166, 106, 209, 255);
    Color32 seaTile_green = new Color32(93, 173, 0, 255);
    Color32 seaTile_turquoise = new Color32(1, 167, 208, 255);

    /* stroke's online paint colors. */
    Color32 paint_blue = new Color32(98, 153, 225, 255);
    Color32 paint_orange = new Color32(244, 132, 72, 255);
    Color32 paint_yellow = new Color32(253, 211, 63, 255);
    Color32 paint_pink = new Color32(222, 114, 136, 255);
    Color32 paint_green = new Color32(133, 197, 65, 255);
    Color32 paint_red = new Color32(223, 86, 75, 255);
    Color32 paint_violet = new Color32(81, 75, 137, 255);
    Color32 paint_emerald = new Color32(85, 145, 94, 255);
    Color32 paint_purple = new Color32(156, 129, 170, 255);

    /* background stuff */
    public GameObject backgroundTile;
    public GameObject blockingBackgroundTile;
    public GameObject gapBackgroundTile;
    private GameObject[,] gridBackground;

    /* grid management internal variables */
    private int chainCount = 0;
    private int maxNumGemsInMatch = 0;
    private bool atLeastOneImmediateEffectThisStep = false;
    private bool neighboringGemMovedThisTurn = false;
    private bool neighboringGemPushedThisTurn = false;
    private bool atLeastOneGemDestroyedThisTurn = false;
    private bool allMoveableGemsAreStuckThisTurn = false;
    
    private GridCoordinate negOneCoord = new GridCoordinate(-1, -1);
    private ArrayList matches = new ArrayList();
    private ArrayList immediateEffectGems = new ArrayList();

    /// <summary>
    /// Reset to none at every level initialization, together with directionOfGravity.
    /// </summary>
    public Direction storedInputDirection = Direction.none;

    private GameObject nextGem;
    private Vector3 offScreen;
    private ArrayList bagOfNextGems;
    public float hintStartDelay = 1.0f;
    private float hintRepeatDelay = 1.25f;

    private int maxNumGemsInGrid;
    private GameObject droppedGem;
    
    /* gameplay scripts */
    public ScoreScript _scoreScript;
    public NumMovesScript _numMovesScript;
    private GoalStatusScript _goalStatusScript;
    private GoalScript _goalScript;
    public TouchManager _touchManager;
    public WinScript _winScript;

    /* internal status trackers */
    public bool initializationIsComplete = false;

    public GameState gameState;
    private ResolveState resolveState;
    private bool inTutorial = false;

    public GridCoordinate[] gapsInTheGrid;
    public GridCoordinate[] blockersInTheGrid;
    public GridCoordinate[] noSpawnsInTheGrid;
    public StartingOverride[] startingOverride;

    public string tutorialString;

    public Direction[] tutorialAllowedDirections;

    private bool usingPaintColor = false;

    private float hintTimer;

    private int totalNumGemsDestroyed = 0;
    private int numShuffles;
    private int numFiveMovesOneBombUsed;

    public GameObject renderCameraObject;
    public Camera renderCamera;
    public RenderTexture  backgroundRenderTexture;

    public static float FPS = 0;

    void Awake()
    {
        // Registers this instance's command handlers in Awake, so they exist before Start or any
        // level initialization runs.
        CommandHandlers.RegisterCommandHandlers(this);
    }   

    void Start () {
        // Arguments are recycleAllByDefault false, useSafeMode true, and logging of errors only.
        DOTween.Init(false,true,LogBehaviour.ErrorsOnly);
        // Looks up scene objects by name; InitializeGameVariablesCoroutine and ShowWinLoseScreen
        // dereference these cached references, so Start must have run first.
        _UIManager = GameObject.Find("UIManager").GetComponent<UIManager>(); //main canvas
        winScreen = _UIManager.winScreen;
        loseScreen = _UIManager.loseScreen;
        startScreen = _UIManager.startScreen;
        topUI = _UIManager.topUI;
        nextArea = _UIManager.nextArea;
        
        _numMovesScript = topUI.GetComponent<NumMovesScript>();
        _scoreScript = _UIManager.scorePanel.GetComponent<ScoreScript>();
        _winScript = winScreen.GetComponent<WinScript>();
        _goalStatusScript = topUI.GetComponent<GoalStatusScript>();
        _goalScript = startScreen.GetComponent<GoalScript>();

        _touchManager = GameObject.Find("Receiver").GetComponent<TouchManager>();
    }

    public IEnumerator InitializeGameVariablesCoroutine() {
        // Number of gem colours; used to size goalNumGems and numClearedGems when they must be
        // created.
        int size = _listOfGems.GetUpperBound(0) + 1;
        bool wasGridSetUpInEditor = false;
        ClearGrid(ref _arrayOfShapes);
        ClearGrid(ref gridBackground);
        
        // Continues the existing note: the grid-in-editor check below runs one frame after the
        // clears.
        yield return null;//necessary to ensure prefabs have been set up.

        wasGridSetUpInEditor = CheckForGridCreatedInEditor();

        // The grid is only generated here when none was laid out in the editor; an editor grid
        // keeps its own size and contents.
        if(!wasGridSetUpInEditor)
        {
            if(randomWidthHeight)
            {
                // Unity's integer Random.Range excludes the maximum, so each side is 4 to 9. The
                // loop rerolls until the area is at most 40, e.g. 9x5=45 is rejected and 8x5=40 is
                // kept.
                _gridWidth = UnityEngine.Random.Range(4,10);
                _gridHeight = UnityEngine.Random.Range(4,10);

                while(_gridWidth*_gridHeight > 40)
                {
                    _gridWidth = UnityEngine.Random.Range(4,10);
                    _gridHeight = UnityEngine.Random.Range(4,10);
                }
            }
        
            // Reallocates only when the stored size differs from the current dimensions; the null
            // check short-circuits before GetUpperBound is called.
            if(_arrayOfShapes == null || _arrayOfShapes.GetUpperBound(0) != _gridWidth-1 || _arrayOfShapes.GetUpperBound(1) != _gridHeight-1) {
                _arrayOfShapes = new GameObject[_gridWidth, _gridHeight];
            }

            if(gridBackground == null || gridBackground.GetUpperBound(0) != _gridWidth-1 || gridBackground.GetUpperBound(1) != _gridHeight-1) {
                gridBackground = new GameObject[_gridWidth, _gridHeight];
            }

            GenerateGridBackground();
            ConfigureGridWithGems(ref _arrayOfShapes);
        }

        // Each goal gets 0 to 9 gems. One entry chosen at random is then multiplied by 0 or 1, so
        // it is either kept or cleared to zero.
        if(randomGoalNumGems) {
            if(goalNumGems == null || goalNumGems.Length == 0) {
                goalNumGems = new int[size];
            }

            for(int i=0; i<=goalNumGems.GetUpperBound(0); i++) {
                goalNumGems[i] = UnityEngine.Random.Range(0, 10);
            }

            int r = UnityEngine.Random.Range(0, goalNumGems.GetUpperBound(0));
            goalNumGems[r] = goalNumGems[r]*UnityEngine.Random.Range(0, 2);
        }

        int totalNumGoalGems = 0;
        for(int i=0; i<=goalNumGems.GetUpperBound(0); i++) {
            totalNumGoalGems += goalNumGems[i];
        }

        // Move budget is three to four times the total goal count, max exclusive; for 10 goal gems
        // it is 30 to 39.
        if(randomNumMoves) {
            int minNumMoves = totalNumGoalGems*3;
            int maxNumMoves = totalNumGoalGems*4;
            goalNumMoves = UnityEngine.Random.Range(minNumMoves, maxNumMoves);
        }
    
        // Reallocated when missing or holding at most one entry; in every case the counts are then
        // zeroed for the new level.
        if(numClearedGems == null || numClearedGems.GetUpperBound(0) <= 0) {
            numClearedGems = new int[size];
        }

        for(int i=0; i<=numClearedGems.GetUpperBound(0); i++) {
            numClearedGems[i] = 0;
        }

        numClearedBoltedGems = 0;
        numClearedRockGems = 0;

        // The gap, blocker and no-spawn arrays must be non-null here. Example: a 6x6 grid with 2
        // gaps, 1 blocker and 3 no-spawns leaves 36-6=30 cells for gems.
        int numGaps = gapsInTheGrid.Length;
        int numBlockers = blockersInTheGrid.Length;
        int numNoSpawns = noSpawnsInTheGrid.Length;
        maxNumGemsInGrid = (_gridWidth*_gridHeight) - (numGaps + numBlockers + numNoSpawns);

        // Centres the camera on cells at integer positions 0 to width-1. The integer division
        // makes floor equal half only for even widths. Width 6 gives 3==3, so X=2.5; width 7 gives
        // 3 vs 3.5, so X=3. Either way X is (width-1)/2.
        float floor = Mathf.Floor((float)(_gridWidth/2));
        float halfSize = (float)_gridWidth/2f;
        float newCameraX;

        if(floor == halfSize) {
            newCameraX = halfSize-0.5f;
        } else {
            newCameraX = floor;
        }

        floor = Mathf.Floor((float)(_gridHeight/2));
        halfSize = (float)_gridHeight/2f;
        float newCameraY;

        if(floor == halfSize) {
            newCameraY = halfSize-0.5f;
        } else {
            newCameraY = floor;
        }

        Vector3 newCameraPosition = new Vector3(newCameraX, newCameraY, Camera.main.transform.position.z);
        Camera.main.transform.position = newCameraPosition;

        /* dynamically fit wider grids on smaller screens */
        if(Mathf.Max(_gridWidth, _gridHeight) < 5) {
            Camera.main.orthographicSize = 5f;
        } else {
            Camera.main.orthographicSize = Mathf.Max((float)_gridWidth, (float)_gridHeight);
        }

        // Picks a random prefab for the first next-gem preview and parks the instance far off
        // screen at (1000, 1000).
        int listIndex = UnityEngine.Random.Range(0, _listOfGems.GetUpperBound(0));
        offScreen = new Vector3(1000f, 1000f, 0f);
        /* create proper type of gem and store the script */
        nextGem = Instantiate(_listOfGems[listIndex], offScreen, transform.rotation) as GameObject;
        nextGem.GetComponent<Renderer>().sortingLayerName = "PuzzleGrid";
        // Child objects carry the colour-blind overlay. They are shown and put on the grid sorting
        // layer only when colour-blind mode is on, otherwise hidden.
        foreach(Transform  ch  in  nextGem.transform)
        {
            GameObject childObject = ch.gameObject;
            if(_UIManager.isColorBlindModeOn)
            {
                childObject.SetActive(true);
                childObject.GetComponent<Renderer>().sortingLayerName = "PuzzleGrid";
            }
            else
            {
                childObject.SetActive(false);
            }
            
        }
        SpriteRenderer gemRenderer = _listOfGems[listIndex].GetComponent<SpriteRenderer>();
        // Shows preview slot A at full scale and hides slot B by scaling it to zero.
        _UIManager.nextImageA.transform.localScale = new Vector3(1f, 1f, 1f);
        _UIManager.nextImageB.transform.localScale = new Vector3(0f, 0f, 0f);
        Image uiImage = _UIManager.nextImageA.GetComponent<Image>();
        GemScript nextGemScript = nextGem.GetComponent<GemScript>();
        // In colour-blind mode the preview sprite is loaded from Resources by a path built as type
        // plus "_" plus gemColor. Otherwise it reuses the prefab's own sprite.
        if(_UIManager.isColorBlindModeOn && !String.IsNullOrEmpty(nextGemScript.type.ToString()) && !String.IsNullOrEmpty(nextGemScript.gemColor))
        {
            uiImage.sprite = Instantiate(Resources.Load("SeaTilesAnimals/"+nextGemScript.type.ToString()+"_"+nextGemScript.gemColor, typeof(Sprite)) as Sprite);
        }
        else
        {
            uiImage.sprite = gemRenderer.sprite;
        }

        _touchManager.gesture = null;
        _numMovesScript.setNumMoves(goalNumMoves);

        _scoreScript.score = 0;

        // Splits the rock and bolted goals into the first three and the rest, so later gems earn
        // less in the full-score estimate below.
        int goalNumRockGemsOverThree = Mathf.Max(goalNumRockGems - 3, 0);
        int goalNumBoltedGemsOverThree = Mathf.Max(goalNumBoltedGems - 3, 0);

        int goalNumRockGemsUnderThree = Mathf.Min(goalNumRockGems, 3);
        int goalNumBoltedGemsUnderThree = Mathf.Min(goalNumBoltedGems, 3);

        // First three rocks weigh 18 each and later ones 9; bolted weigh 6 then 3. The sum is
        // scaled by _scoreIncrement times 2, and moves/2 (integer) times 15 is added. Example: 10
        // gems, 5 rocks, 0 bolted, increment 10 and 35 moves give (10+54+18)*10*2 + 17*15 =
        // 1640+255 = 1895.
        _scoreScript.fullScore = ((totalNumGoalGems + ((goalNumRockGemsUnderThree*18)+(goalNumRockGemsOverThree*9)) + ((goalNumBoltedGemsUnderThree*6) + (goalNumBoltedGemsOverThree*3)))*_scoreIncrement*(2))+(goalNumMoves/2*15);
         _scoreScript.InitializeScoreStatus();

        _goalStatusScript.goalNumGems = goalNumGems;
        _goalStatusScript.numClearedGems = numClearedGems;

        _goalScript.goalNumGems = goalNumGems;

        // These logged thresholds are the same fractions ShowWinLoseScreen uses to award one, two
        // and three stars.
        if(BackEndManager.ShowDebug)
        {
            Debug.Log("Full score for level: " + _scoreScript.fullScore);
            Debug.Log("One star: " + _scoreScript.fullScore*0.233f);
            Debug.Log("Two stars: " + _scoreScript.fullScore*0.5f);
            Debug.Log("Three stars: " + _scoreScript.fullScore*0.75f);
        }

        // Clears the match-resolution state from any previous level. The match lists are set to
        // null rather than emptied, and resolving restarts in the evaluating state.
        chainCount = 0;
        maxNumGemsInMatch = 0;
        atLeastOneImmediateEffectThisStep = false;
        atLeastOneGemDestroyedThisTurn = false;
        allMoveableGemsAreStuckThisTurn = false;
        matches = null;
        immediateEffectGems = null;
        resolveState = ResolveState.evaluating;

        hintTimer = hintStartDelay;

        directionOfGravity = Direction.none;
        storedInputDirection = Direction.none;

        // Copies the rule toggles from the UI manager's current settings, replacing the field
        // defaults.
        matchesOnlyValidInDirectionOfGravity = _UIManager.matchesRequireSquishing;
        movementIsAllTheWay = _UIManager.gemsMoveAllTheWay;
        shuffleWhenFull =_UIManager.gridShufflesWhenFull;

        numShuffles = 0;
        numFiveMovesOneBombUsed = 0;
        // Marks setup done before the extra frame below and before the tutorial or game hand-off.
        initializationIsComplete = true;

        _UIManager.setBackgroundImageDrawOrder(0, "PuzzleGridBackground");

        yield return null;

        // Levels up to lastTutorialLevel run as tutorials with the background grid enabled. Later
        // levels start the goal display and either start play directly when capturing screenshots
        // or report initialization finished to the UI manager.
        if(Application.loadedLevel <= _UIManager.lastTutorialLevel) {
            inTutorial = true;
            setBackgroundGridEnabled(true, true);
            ShowTutorial();
        } else {
            if (_UIManager.capturingScreenshots)
            {
                _goalStatusScript.InitializeGoalStatus();
                _UIManager.StartPlayingGame();
            }
            else
            {
                inTutorial = false;
                _goalStatusScript.InitializeGoalStatus();
                _UIManager.levelInitializationFinished();
            }
        }
    }

    public IEnumerator delayNextLevelForSeconds() {
        yield return new WaitForSeconds(0.5f);
        _UIManager.LoadNextLevel();
    }

    /// <summary>
    /// Loads the practice level at offset 7 from lastTutorialLevel after a short pause; the two
    /// coroutines below do the same with offsets 9 and 21.
    /// </summary>
    public IEnumerator delay4MatchPracticeLevelForSeconds() {
        yield return new WaitForSeconds(0.75f);
        _UIManager.LoadLevel(7+_UIManager.lastTutorialLevel);
    }
    
    public IEnumerator delayBombPracticeLevelForSeconds() {
        yield return new WaitForSeconds(0.75f);
        _UIManager.LoadLevel(9+_UIManager.lastTutorialLevel);
    }
    
    public IEnumerator delayRockPracticeLevelForSeconds() {
        yield return new WaitForSeconds(0.75f);
        _UIManager.LoadLevel(21+_UIManager.lastTutorialLevel);
    }
    
    /// <summary>
    /// Replaces the grid with the end-of-tutorial screen and clears the tutorial text and swipe
    /// hint.
    /// </summary>
    public IEnumerator delayEndOfIntroTutorialScreenForSeconds() {
        yield return new WaitForSeconds(0.5f);
        _UIManager.endTutorialScreen.SetActive(true);
        ShowGrid(false);
        _UIManager.tutorialText.text = string.Empty;
        _UIManager.tutorialSwipingHandImage.SetActive(false);
    }

    /// <summary>
    /// Both delayed screens wait 1.25 s, giving any encouragement panel time to show before the
    /// result screen animates in.
    /// </summary>
    public IEnumerator delayShowWinForSeconds() {
        yield return new WaitForSeconds(1.25f);
        _UIManager.animateInScreen(winScreen);
    }
    
    public IEnumerator delayShowLoseForSeconds() {
        yield return new WaitForSeconds(1.25f);
        _UIManager.animateInScreen(loseScreen);
    }

    public void ShowTutorial() {
        StartCoroutine(WaitForEasyTouchComponent());
    }

    /// <summary>
    /// Polls once per frame until an EasyTouch component exists on this object. The timeout
    /// coroutine only logs an error after 0.75 s and does not stop this wait.
    /// </summary>
    public IEnumerator WaitForEasyTouchComponent() {
        StartCoroutine(WaitForEasyTouchComponentTimeout());
        while(GetComponent<EasyTouch>() == null) {
            yield return null;
        }

        EasyTouch easyTouch = GetComponent<EasyTouch>();

        if(BackEndManager.ShowDebug && easyTouch != null) {
            Debug.Log("Main: show tutorial done waiting for easytouch");
        }

        if(easyTouch == null) {
            Debug.LogError("Main WaitForEasyTouchComponent: easyTouch is null");
        }

        InitializeForTutorial(easyTouch);
    }

    /// <summary>
    /// Hides every menu screen and the top UI, then shows the grid with the tutorial text and
    /// enables touch. Game state is set to noInput.
    /// </summary>
    public void InitializeForTutorial(EasyTouch easyTouch) {
        startScreen.SetActive(false);
        winScreen.SetActive(false);
        loseScreen.SetActive(false);
        topUI.SetActive(false);
        nextArea.SetActive(false);
        _UIManager.HideMapShowTutorial();

        // Loaded level 4 gets the top UI back without its menu button, and its goal status is
        // initialized.
        if(Application.loadedLevel == 4)
        {
            _UIManager.topUI.SetActive(true);
            _UIManager.topUIMenuButton.SetActive(false);
            _goalStatusScript.InitializeGoalStatus();
        }
        _UIManager.loadingScreenToGame.SetActive(false);

        _UIManager.tutorialText.text = tutorialString;
        _UIManager.tutorialTextBottom.text = String.Empty;

        ShowGrid(true);
        easyTouch.enabled = true;
        gameState = GameState.noInput;
    }

    public IEnumerator WaitForEasyTouchComponentTimeout() {
        yield return new WaitForSeconds(0.75f);
        if(GetComponent<EasyTouch>() == null) {
            Debug.LogError("Main: showtutorial timeout waited 0.75s but easytouch is null");
        }
    }

    /// <summary>
    /// Every path ends by setting gameState to winLoseScreen, including the tutorial branches that
    /// only start a delayed load.
    /// </summary>
    public void ShowWinLoseScreen(bool showWin, int numMovesLeft, bool isGridFull, int numGemsLeft, int numBoltedGemsLeft, int numRockGemsLeft, bool forced = false) {
        // Level number as shown to the player, counted from the last tutorial level; it is used
        // for analytics names and to match saved-data keys to map buttons.
        int lev = Application.loadedLevel-_UIManager.lastTutorialLevel;
        string highestLevelEventName;

        Dictionary<string, string> analyticsParams, gridData;
        Dictionary<string, object> userProperty;

        string starsDataKey = string.Empty;
        string scoreDataKey = string.Empty;
        bool screenShownAfterDelay = false;
        int bonusMultiplier = 1;
        GemScript gemScript;
        string gemData;
        string matchesData = string.Empty;

        bool isNewBestScore;
        GameObject listItem;
        GemScript matchScript;

        string matchColor = string.Empty;
        
        int gemsLeft;
        int starsEarned = 0;
        CounterLives loseCounter = _UIManager.counterObject.GetComponent<CounterLives>();
        
        // Each unused move adds 20 points; e.g. score 900 with 3 moves left gives a final score of
        // 960.
        bonusMultiplier = 20;
        int finalScore = _scoreScript.score+(numMovesLeft*bonusMultiplier);

        // Tutorial levels skip rating entirely. Levels before the last intro tutorial load the
        // next level, the last intro tutorial shows its end screen, and loaded levels 5, 6 and 7
        // load their practice levels.
        if(Application.loadedLevel < _UIManager.lastIntroTutorialLevel)
        {
            StartCoroutine(delayNextLevelForSeconds());
        }
        else if(Application.loadedLevel == _UIManager.lastIntroTutorialLevel) {
            StartCoroutine(delayEndOfIntroTutorialScreenForSeconds());

            AnalyticsManager.logEventWithParameters("tutorial_loadStep_endTutorialScreen", new Dictionary<string, string>() {
                {"endTutorialScreen", "show"}
            });
        }
        else if(Application.loadedLevel == 5) {
            StartCoroutine(delay4MatchPracticeLevelForSeconds());
        }
        else if(Application.loadedLevel == 6) {
            StartCoroutine(delayBombPracticeLevelForSeconds());
        }
        else if(Application.loadedLevel == 7) {
            StartCoroutine(delayRockPracticeLevelForSeconds());
        } else {
            // Stars depend on the fraction of fullScore reached: below 0.233 gives 0, then 1, 2
            // from 0.5, and 3 from 0.75. Example: 960/1895 is about 0.507, which gives 2 stars.
            float percentageOfScore = (float)finalScore/_scoreScript.fullScore;
            if(percentageOfScore >= 0.233 && percentageOfScore < 0.5)
            {
                starsEarned = 1;
            }
            else if(percentageOfScore >= 0.5 && percentageOfScore < 0.75)
            {
                starsEarned = 2;
            }
            else if(percentageOfScore >= 0.75)
            {
                starsEarned = 3;
            }
            else
            {
                starsEarned = 0;
            }
            
            // If the encouragement panel is already showing, the delayed screen is shown instead
            // of the immediate one below. screenShownAfterDelay stops it from being animated in
            // twice.
            if(_UIManager.encouragementPanel.activeInHierarchy) {
                screenShownAfterDelay = true;
                if(showWin) {
                    StartCoroutine(delayShowWinForSeconds());
                }
                else {
                    StartCoroutine(delayShowLoseForSeconds());
                }
            } else if(showWin) {
                screenShownAfterDelay = true;
                if(starsEarned == 1) {
                    _UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.low, string.Empty);
                }
                else if(starsEarned == 2) {
                    _UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.medium, string.Empty);
                }
                else {
                    _UIManager.encouragementPanel.GetComponent<EncouragementScript>().ShowEncouragement(EncouragementScript.EncouragementLevel.high, string.Empty);
                }
                
                StartCoroutine(delayShowWinForSeconds());
            }

            // Builds text of the form gemColor-remaining- for each colour with a positive goal;
            // e.g. a goal of 5 with 2 cleared adds the colour then "-3-". Remaining is never below
            // 0, and indexes beyond any of the three arrays are skipped.
            string goalsLeftData = string.Empty;

            for(int i=0; i<_listOfGems.Count(); i++) {
                if(i < goalNumGems.Count() && i < numClearedGems.Count()) {
                    GemScript gemRef = _listOfGems[i].GetComponent<GemScript>();

                    if(goalNumGems[i] > 0) {
                        gemsLeft = Mathf.Max(0, goalNumGems[i]-numClearedGems[i]);
                        goalsLeftData += gemRef.gemColor+"-"+gemsLeft.ToString()+"-";
                    }
                }
            }

            analyticsParams = new Dictionary<string, string>() {
                {"levelNum", UIManager.LevelNumToString(lev, "level")},
                {"level_Info", "num_Moves_Left:" + numMovesLeft.ToString() + ";is_Grid_Full:" + isGridFull.ToString() + ";num_Colors_In_Level" + _listOfGems.Count().ToString() + ";are_Bolted_Gems_Generated:" + includeBoltedGems.ToString() + ";are_Rock_Gems_Generated:" + includeRockGems.ToString()},
                {"num_Goals_Left", "num_Goal_Tiles_Left:" + numGemsLeft.ToString() + ";Goals_Left:" + goalsLeftData + ";num_Goal_BoltedTiles_Left:" + numBoltedGemsLeft.ToString() + ";num_Goal_RockTiles_Left:" + numRockGemsLeft.ToString()},
                {"score", finalScore.ToString()},
                {"stars", starsEarned.ToString()},
                {"num_Shuffles", numShuffles.ToString()},
                {"num_FiveMoves_OneBomb_Used", numFiveMovesOneBombUsed.ToString()}
            };

            // Grid contents, the next gem and any vertical or horizontal matches still on the
            // board are sent as a separate analytics event from the level summary.
            gridData = ListAllGemsInGridByType(ref _arrayOfShapes);
            if(nextGem != null) {
                gemScript = nextGem.GetComponent<GemScript>();
                gemData = gemScript.type+"_"+gemScript.gemColor;
                gridData.Add("nextGem", gemData);
            }
            
            matches = FindAllVerticalHorizontalMatches(ref _arrayOfShapes);
            if(matches != null && matches.Count > 0) {
                foreach(Match match in matches) {
                    if(match.listOfGems.Count > 0) {
                        listItem = (GameObject)match.listOfGems[0];
                        matchScript = listItem.GetComponent<GemScript>();
                        matchColor = matchScript.gemColor;
                    }
                    // Each match is written as type-direction-colour; the colour comes from the
                    // match's first gem.
                    matchesData += match.type+"-"+match.direction+"-"+matchColor+";";
                }
                gridData.Add("matchesInGrid", matchesData);
            }

            if(forced) {
                analyticsParams.Add("forced_by_Command_Line", forced.ToString());
            }

            if(showWin) {
                isNewBestScore = false;

                if(_UIManager.areSFXon) {
                    GetComponent<AudioSource>().PlayOneShot(_UIManager.winningSound);
                }

                _winScript.score = _scoreScript.score;
                _winScript.movesLeft = numMovesLeft;
                _winScript.fullScore = _scoreScript.fullScore;
                _winScript.movesLeftBonusMultiplier = bonusMultiplier;
                _winScript.InitializeWinScreen();

                _scoreScript.inGameState = false;
                _numMovesScript.inGameState = false;

                _UIManager.ShowMapHideTutorial();

                // The highest level won is stored only when it rises. A rise marks progress,
                // updates the user property and logs a first-win event named for this level.
                if(!MyPlayerPrefs.HasKey("HighestLevelWon") || MyPlayerPrefs.GetInt("HighestLevelWon") < Application.loadedLevel) {
                    MyPlayerPrefs.SetIntToBeSaved("HighestLevelWon", Application.loadedLevel);
                    _UIManager.progressWasMade = true;

                    userProperty = new Dictionary<string, object>() {
                        {"highestLevelWon", lev}
                    };
                    AnalyticsManager.logUserProperties(userProperty);

                    analyticsParams.Add("first_Time_Level_Is_Won", "true");

                    highestLevelEventName = UIManager.LevelNumToString(lev, "highestLevelWon_level");

                    AnalyticsManager.logEventWithParameters(highestLevelEventName, analyticsParams);
                } else if(_UIManager.levelsDebugLockedOrUnlocked) {
                    _UIManager.progressWasMade = true;
                }

                // Finds the map button whose label parses to this level number. Label text that
                // does not parse as an integer would throw in int.Parse.
                foreach(GameObject button in _UIManager.sagaMap.GetComponent<SagaMapScript>().levelButtons) {
                    UnityEngine.UI.Text labelText = button.GetComponentInChildren<Text>();

                    if(int.Parse(labelText.text) == lev) {
                        starsDataKey = "levelStars_"+labelText.text;
                        scoreDataKey = "levelScore_"+labelText.text;

                        starsDataKey.Replace("\n", string.Empty);
                        scoreDataKey.Replace("\n", string.Empty);

                        // Stars are kept at the stored best. If stored is 2 and this run earned 1,
                        // the button shows 2 and nothing is saved; a higher or first result is
                        // saved immediately.
                        if(MyPlayerPrefs.HasKey(starsDataKey) && starsEarned <= MyPlayerPrefs.GetInt(starsDataKey)) {
                            starsEarned = MyPlayerPrefs.GetInt(starsDataKey);
                        } else {
                            MyPlayerPrefs.SetIntToBeSaved(starsDataKey, starsEarned);
                            MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
                        }
                        button.GetComponent<LevelButtonScript>().showHideStars(true, starsEarned);

                        // The score is saved only when it beats the stored best.
                        // isNewBestScore then tells the leaderboard refresh that it is a new
                        // best.
                        if(!MyPlayerPrefs.HasKey(scoreDataKey) || finalScore > MyPlayerPrefs.GetInt(scoreDataKey)) {
                            MyPlayerPrefs.SetIntToBeSaved(scoreDataKey, finalScore);
                            MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
                            isNewBestScore = true;
                        }
                    }
                }

                _UIManager.HideMap();

                AnalyticsManager.logEventWithParameters("level_win", analyticsParams);
                AnalyticsManager.logEventWithParameters("level_win_grid_data", gridData);

                BackEndManager.RefreshLeaderBoardForWinScreen(scoreDataKey, finalScore, isNewBestScore);
                // The win screen is animated in here only when no delayed path was started above.
                if(!screenShownAfterDelay)
                {
                    _UIManager.animateInScreen(winScreen);
                }
            } 
            else {
                if(_UIManager.areSFXon) {
                    GetComponent<AudioSource>().PlayOneShot(_UIManager.losingSound);
                }

                // Marks the loss event when this level had already been won, using the same saved
                // key as the win path.
                if(MyPlayerPrefs.HasKey("HighestLevelWon") && MyPlayerPrefs.GetInt("HighestLevelWon") >= Application.loadedLevel) {
                    analyticsParams.Add("level_Had_Previously_Been_Won", "true");
                }

                AnalyticsManager.logEventWithParameters("level_lose", analyticsParams);
                AnalyticsManager.logEventWithParameters("level_lose_grid_data", gridData);

                // A loss always costs one life before the lose screen is shown.
                loseCounter.LoseOneLife();
                if(!screenShownAfterDelay) {
                    _UIManager.animateInScreen(loseScreen);
                }
            }
        }
        gameState = GameState.winLoseScreen;
    }
}
