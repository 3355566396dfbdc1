/*
 * Runs a hex-grid puzzle game: it builds boards from level files, serialized level data, editor
 * snapshots or seeded random layouts, takes taps on Start cells and advances a spread on timed
 * ticks. Update drives play mode: touches or the mouse reach HandleTouch, each retract tick runs
 * DoHexRetractActions then CheckVictoryAndFailureConditions, and every third retract tick by
 * default runs DoHexSpreadActions. Board cells come from a fixed pool built in Start and sit in
 * the hexes array indexed [x, y], which the layout, neighbor, undo and rule passes all share. The
 * curMode setter switches canvases, time scale and background. Star thresholds, undo snapshots and
 * PlayerPrefs totals carry progress across levels and clusters.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

public class Gameplay : MonoBehaviour {
	public bool editorMode;
	public Camera mainCam;
	/// <summary>
	/// Level lines produced by the editor when a board is test-played. A zero-length array means no
	/// editor test is active, and NextLevel, HandleReloadButton, ResetCurrentLevel and
	/// InvokeLevelSelect all branch on that length.
	/// </summary>
	public string[] tempData;
	/// <summary>
	/// Assigned in Awake, so it stays null until the first instance has awakened.
	/// </summary>
	public static Gameplay master;
	public LevelGen levelGen;
	/// <summary>
	/// Base address for UploadRandRating, which appends upload.php for the post and randrate/ plus
	/// the file name for the read-back.
	/// </summary>
	public string levelServerUrl = "https://levels.example/";
	
	public Text DebugLevelNumText;
	public Text IntroText;
	public Text WonLevelText;
	public Text LostLevelText;
	public Text SeedsText;
	public Text DebugCoinsText;
	public Text CoinsTotalText;
	
	public StarUI starCount;
	
	public Canvas GameCanvas;
	public Canvas LevelSelectCanvas;
	public Canvas EditModeCanvas;
	public Canvas WonLevelCanvas;
	public Canvas LostLevelCanvas;
	public Canvas DebugMenuCanvas;
	public Canvas PauseMenuCanvas;
	public Canvas EditMenuCanvas;
	public Canvas PopupCanvas;
	public Canvas LoadingCanvas;
	public GameObject FireworkGroup;
	
	public Image BackgroundImage;
	
	public Button RerollButton;
	public Button RetryButton;
	public Button NewRandomLevelButton;
	public GameObject BackButton;
	
	/// <summary>
	/// Instantiated MAX_POOL_SIZE times in Start, so it must carry a Hex component for the pool's
	/// GetComponent&lt;Hex&gt;() call.
	/// </summary>
	public GameObject HexPrefab;
	
	public GameObject reloadButton;
	public GameObject menuButton;
	/// <summary>
	/// Anchored X positions recorded in Start; the win and lose screens slide both buttons off to
	/// the sides, and each board build tweens them back to these values.
	/// </summary>
	private float menuButtonStartX;
	private float reloadButtonStartX;
	
	/// <summary>
	/// Current board, indexed [x, y] with x as column and y as row; odd rows are placed half a cell
	/// left of even rows. Replaced on every spawn, and ClearBoard only returns its hexes to the
	/// pool without clearing the array.
	/// </summary>
	public Hex[,] hexes;
	private Hex currentlyObfuscated;
	
	/// <summary>
	/// Set in Awake to the persistent data path plus "levels" and a trailing separator, so loaders
	/// can append "level" + number + ".lvl" directly.
	/// </summary>
	public static string levelFolder = string.Empty;
	/// <summary>
	/// Read position in flatHexList during the victory sequence; CreateRandomHexList resets it to
	/// 0.
	/// </summary>
	private int flatHexIndex;
	private List<Hex> flatHexList = new List<Hex>();
	
	/// <summary>
	/// Caps the cells a board can use: each cell takes one pooled hex, and SpawnHex returns null
	/// once all 250 are out, so a 16 by 16 board (256 cells) would not fit.
	/// </summary>
	private const int MAX_POOL_SIZE = 250;
	private List<Hex> hexPool = new List<Hex>();

    // ui / save states

	public List<string[]> undoBuffer = new List<string[]>();
	/// <summary>
	/// Kept parallel to undoBuffer: AddUndoStep appends a zero here and to goalCountSinceUndo,
	/// HandleTouch and DoHexSpreadActions bump the last entries, and HandleUndoButton uses them to
	/// trim randRating's order lists.
	/// </summary>
	public List<int> startCountSinceUndo = new List<int>();		// array of totalTaps counts for each undo step
	public List<int> goalCountSinceUndo = new List<int>();
	/// <summary>
	/// Cleared by every accepted tap and set by AddUndoStep, so CheckVictoryAndFailureConditions
	/// adds at most one snapshot per settled move.
	/// </summary>
	public bool addedUndoStep;
	/// <summary>
	/// Passed to both star displays when they are set up; nothing here changes it.
	/// </summary>
	public bool oneStarMode;

    // tutorial state variables

	private int hopsSinceLastTouch;
	/// <summary>
	/// Counts retract passes that changed a hex since the last goal was reached; zeroed on goal
	/// hits and in ClearBoard, and TutorialCheck shows its second message at 6.
	/// </summary>
	private int retractionsSinceGoal;
	/// <summary>
	/// Frame number of the last pairing run; starting at 0 means FigureFamilyIdlePartners skips the
	/// first 15 frames of the session.
	/// </summary>
	private int lastFamilyPairing;
	
	/// <summary>
	/// For file levels this is the level number used in file names and PlayerPrefs keys; in random
	/// mode it is the seed, so reloading with the same value rebuilds the same layout.
	/// </summary>
	public int currentLevel = 0;
	/// <summary>
	/// Zeroed when a level is loaded with its intro text and incremented on every other load;
	/// reported with finish events.
	/// </summary>
	private int totalRestartCount = 0;
	public int totalStars = 0;
	public int totalCoins = 0;
	/// <summary>
	/// Position within the current cluster's levelNumbers array; set to -1 when play falls through
	/// to random levels.
	/// </summary>
	public int currentClusterIndex;
	public int totalClusters;
	public string introString;

	/// <summary>
	/// Set two seconds after the first tap on the first tutorial level;
	/// CheckVictoryAndFailureConditions treats it as an immediate win and clears it.
	/// </summary>
	private bool tutorialHack_GDC = false;
	/// <summary>
	/// Keeps fireworks running in Update from the first tutorial tap until the forced win clears
	/// it.
	/// </summary>
	private bool tutorialHack_GDCFireworks = false;
	public StarUI WonLevelStarDisplay;
	
    // game modes
	public enum gameMode { editor, play, menu, intro, pause, loading }
	/// <summary>
	/// Backing field for curMode; read directly only by the property.
	/// </summary>
	private gameMode _curMode;
	/// <summary>
	/// Mode held before the most recent assignment to curMode; Update uses it to decide where intro
	/// mode returns.
	/// </summary>
	public gameMode prevMode;

    /// <summary>
    /// Every assignment, even to the mode already set, records prevMode and reruns the matching
    /// Started handler. Example: DisplayIntroDialog during play leaves prevMode as play, so the
    /// click that closes the dialog in Update sets play again.
    /// </summary>
    public gameMode curMode {
        get {
            return _curMode;
        }
        set {
            prevMode = curMode;
            _curMode = value;
            
            switch (_curMode) {
            case gameMode.editor:
                StartedEditMode();
                break;
            case gameMode.intro:
                StartedIntroMode();
                break;
            case gameMode.menu:
                StartedMenuMode();
                break;
            case gameMode.pause:
                StartedPauseMode();
                break;
            case gameMode.play:
                StartedPlayMode();
                break;
            case gameMode.loading:
                StartedLoadingMode();
                break;
            default:
                Debug.Log("Attempted to set curMode to illegal mode: [" + _curMode + "]");
                break;
            }
        }
    }
	
	
	/// <summary>
	/// Loading is the only mode that shows LoadingCanvas; every other handler hides it.
	/// </summary>
	private void StartedLoadingMode() {
		LoadingCanvas.gameObject.SetActive( true );
		Time.timeScale = curTimeScale;
	}
	
	private void StartedEditMode() {
		LoadingCanvas.gameObject.SetActive( false );
		DebugMenuCanvas.gameObject.SetActive( false );
		
		// Restores the speed-up or slow-motion value kept in curTimeScale, undoing the zero set by
		// pause mode or a tutorial message.
		Time.timeScale = curTimeScale;
		BackgroundImage.color = new Color32(220, 163, 167, 255);
	}
    
	/// <summary>
	/// Entering play resets Time.timeScale from curTimeScale, which is how a pause or a tutorial
	/// freeze ends. The background takes a fixed color for random levels and the current cluster's
	/// bgColor otherwise, so LevelSelect.master must already exist.
	/// </summary>
	private void StartedPlayMode () {
		LoadingCanvas.gameObject.SetActive( false );
		DebugMenuCanvas.gameObject.SetActive( false );
		
		Time.timeScale = curTimeScale;
		
		if (randomLevelMode) {
            BackgroundImage.color = new Color32(0, 153, 193, 255);
        }
        else {
            BackgroundImage.color = LevelSelect.hexToColor( LevelSelect.AllClusters[LevelSelect.master.currentCluster].bgColor );
        }
	}
	
	/// <summary>
	/// Menu and intro modes leave Time.timeScale unchanged; TutorialCheck relies on this to keep
	/// the game frozen behind its dialog.
	/// </summary>
	private void StartedMenuMode () {
		LoadingCanvas.gameObject.SetActive( false );
	}
	
	private void StartedIntroMode () {
		LoadingCanvas.gameObject.SetActive( false );
	}
	
	private void StartedPauseMode () {
		LoadingCanvas.gameObject.SetActive( false );
		
		// A zero time scale freezes scaled timers and tweens; HandleUnPause restores the scale by
		// switching back to play or editor mode.
		Time.timeScale = 0;
	}
	
	/// <summary>
	/// Runs after every Awake, so levelFolder and master are already set; it records button
	/// positions, camera sizes, fills the hex pool and loads the tip list that GetLevelTip needs.
	/// </summary>
	void Start () {
		reloadButtonStartX = reloadButton.GetComponent<RectTransform>().anchoredPosition.x;
		menuButtonStartX = menuButton.GetComponent<RectTransform>().anchoredPosition.x;
		
		isPortrait = Screen.height > Screen.width;
		
		origOrthoSize = mainCam.orthographicSize;
		// Yields the larger screen ratio times the original size whatever the current orientation.
		// Example: a 1920 by 1080 landscape screen with size 5 first gives 1080*5/1920 = 2.81,
		// which is below 5, so it becomes 1920*5/1080 = 8.89.
		portraitOrthoSize = (Screen.height * origOrthoSize) / Screen.width;
		
		if ( portraitOrthoSize < origOrthoSize ) {
			portraitOrthoSize = (Screen.width * origOrthoSize) / Screen.height;
		}
		
		// build hexpool
		for (int i = 0; i < MAX_POOL_SIZE; i++) {
			// Every pooled hex starts inactive; SpawnHex activates them one at a time as boards
			// are built.
			GameObject newGO = Instantiate(HexPrefab);
			hexPool.Add( newGO.GetComponent<Hex>() );
			newGO.SetActive(false);
		}
		
		// build tiplist
		TextAsset bindata = (TextAsset)Resources.Load("LevelTips");
		// Each line of the LevelTips text asset becomes one tip; the list is shuffled once, so tip
		// order differs between sessions.
		string[] tipLines = bindata.text.Split('\n');
		captionList = new List<string> ( tipLines );
		
		Shuffle(captionList);
	}
	
	
	/// <summary>
	/// Runs before any Start, so master and levelFolder are ready before anything loads a level.
	/// </summary>
	void Awake() {
		master = this;
		
		levelFolder = Application.persistentDataPath + Path.DirectorySeparatorChar + "levels" + Path.DirectorySeparatorChar;
		
		totalStars = PlayerPrefs.GetInt("TotalStars");
		totalCoins = PlayerPrefs.GetInt("TotalCoins");
		
		int versionNumber = 29;
		
		// PlayerPrefs.GetInt returns 0 for a missing key, so the first launch always installs the
		// bundled levels; raising versionNumber makes the next launch copy them again over the
		// existing files.
		if ( PlayerPrefs.GetInt("VersionNumber") < versionNumber ) {
			PlayerPrefs.SetInt("VersionNumber", versionNumber); PlayerPrefs.Save();
			InstallLevelFiles();
		}
	}
	
	// break off getting a GameObject
    public GameObject SpawnHex() {
    
		// see if any hexes in the pool are currently unused
		for (int i = 0; i < MAX_POOL_SIZE; i++) {
			// Linear scan for the first hex whose aliveInPool is false; it is marked used and
			// activated before being returned. With all MAX_POOL_SIZE hexes in use the method logs
			// and returns null.
			if ( hexPool[i].aliveInPool == false ) {
				hexPool[i].aliveInPool = true;
				hexPool[i].gameObject.SetActive( true );
				return hexPool[i].gameObject;
			}
		}
		
		Debug.Log("ERROR: Hex pool ran out of hexes!");
		return null;
    }
    
    // break off putting a hex back into the pool
    public void DestroyHex( Hex hex ) {
    
		// Reset runs before deactivation; SpawnHex hands this hex out again only once its
		// aliveInPool flag reads false.
		hex.Reset();
		hex.gameObject.SetActive( false );
    }
	
	/// <summary>
	/// Moves on after a win. An editor test goes back to the editor, a cluster's last level opens
	/// the next cluster in level select, and finishing the last cluster or being in random mode
	/// rolls a new random board.
	/// </summary>
	public void NextLevel() {
		DestroyAllFireworks();
		
		PlayLevelMusic();
		
		// Forcing play first makes ToggleEditMode's HandleUnPause and mode check take the play
		// branch, which rebuilds tempData in the editor.
		if ( tempData.Length > 0 ) {
			curMode = gameMode.play;
			
			ToggleEditMode();
		}
		else {
			bool hasFinishedGame = false;
			if ( !randomLevelMode ) {
				// True when the level just played was the last in the current cluster's
				// levelNumbers.
				if ( currentClusterIndex + 1 >= LevelSelect.AllClusters[LevelSelect.master.currentCluster].levelNumbers.Length ) {
					if ( LevelSelect.master.currentCluster + 1 >= LevelSelect.AllClusters.Count ) {
						hasFinishedGame = true;
					}
					else {
						// The cluster advances and level select shows it; no level is loaded here.
						currentClusterIndex++;
						LevelSelect.master.currentCluster++;
						
						InvokeLevelSelect();
						LevelSelect.master.ShowCluster( LevelSelect.master.currentCluster, true );
					}
					
					
				}
				else {
					randomLevelMode = false;
					
					// Looked up before the unlock check so the next level ID comes from the
					// current cluster's list.
					int nextLevelID = LevelSelect.AllClusters[LevelSelect.master.currentCluster].levelNumbers[ currentClusterIndex + 1 ];
					// The first level of a cluster can move on even in a locked cluster; otherwise
					// a locked cluster sends the player to level select.
					if ( LevelSelect.AllClusters[LevelSelect.master.currentCluster].isUnlocked == true || currentClusterIndex == 0) {
						currentClusterIndex++;
						// Intro text is shown for every level of cluster 1 outside the editor and
						// for odd cluster indices elsewhere; currentClusterIndex has already been
						// incremented here.
						LoadAndSpawnPuzzle( nextLevelID, ((LevelSelect.master.currentCluster == 1 && curMode != gameMode.editor) || (currentClusterIndex % 2 == 1)) );
					}
					else {
						InvokeLevelSelect ();
					}
				}
			}
			
			// Covers both finishing the last cluster and staying in random mode after a random
			// win.
			if ( hasFinishedGame || randomLevelMode ) {
				// Ratings of 2 or more (three or more icons lit by HandleSubmitLevelRating) are
				// uploaded before the next random board replaces randRating.
				if ( randomLevelMode && randRating.rating >= 2 ) {
					StartCoroutine("UploadRandRating");
				}
				
				currentClusterIndex = -1;
				randomLevelMode = true;
				
				RerollRandomLevel();
			}
		}
	}
	
	/// <summary>
	/// Shows level select and starts menu music and ambience; no board is built.
	/// </summary>
	public void NewGame() {
		Debug.Log("Creating New Game");
		
		curMode = gameMode.menu;
		
		GameCanvas.enabled = false;
		LevelSelectCanvas.enabled = true;
		
		EditModeCanvas.gameObject.SetActive( false );
		
		WonLevelCanvas.gameObject.SetActive( false );
		LostLevelCanvas.gameObject.SetActive( false );
		
		AkSoundEngine.SetState("In_Game", "Main_Menu");
		AkSoundEngine.PostEvent("Level_Ambience", gameObject);
		AkSoundEngine.PostEvent("Music", gameObject);
	}
	
	/// <summary>
	/// Enters the editor on a fresh board from Edit.master; editorMode is set first so later builds
	/// do not force play mode.
	/// </summary>
	public void CreateNewLevel() {
		editorMode = true;
		curMode = gameMode.editor;
		
		GameCanvas.enabled = true;
		LevelSelectCanvas.enabled = false;
		
		EditModeCanvas.gameObject.SetActive( true );
		
		WonLevelCanvas.gameObject.SetActive( false );
		LostLevelCanvas.gameObject.SetActive( false );
		
		Edit.master.newBoard();
	}
	
	/// <summary>
	/// Starts a random board with a new seed and size. beenInitialized is set so Update starts
	/// processing input and ticks.
	/// </summary>
	public void RerollRandomLevel() {
		beenInitialized = true;
		
		randomLevelMode = true;
		
		editorMode = false;
		curMode = gameMode.play;
		
		GameCanvas.enabled = true;
		LevelSelectCanvas.enabled = false;
		
		EditModeCanvas.gameObject.SetActive( false );
		
		WonLevelCanvas.gameObject.SetActive( false );
		LostLevelCanvas.gameObject.SetActive( false );
		
		ClearBoard();
		// The seed is kept in currentLevel, so reloads and ToggleEditMode rebuild the same layout
		// from it.
		currentLevel = Random.Range(0, 123934);
		
		// Random.Range with int arguments excludes the upper bound, so widths run from 8 to 13 and
		// heights from 6 to 9.
		randLevelWidth = Random.Range(8, 14);
		randLevelHeight = Random.Range(6, 10);
		SpawnRandomPuzzle( randLevelWidth, randLevelHeight, currentLevel, false );
	}
	
	public void NewRandomLevel() {
		RerollRandomLevel();
	}
	
	public void ShowDebugMenu() {
		
		LevelSelectCanvas.enabled = false;
		
		// Shows the stored coin total rather than the in-memory field.
		DebugCoinsText.text = PlayerPrefs.GetInt("TotalCoins").ToString();
		DebugMenuCanvas.gameObject.SetActive( true );
	}
	
	/// <summary>
	/// Wipes all PlayerPrefs but writes back the version number, so the next Awake does not
	/// reinstall level files, and marks cluster 0 as unlocked.
	/// </summary>
	public void ResetSave() {
		int versionNumber = PlayerPrefs.GetInt("VersionNumber");
		
		PlayerPrefs.DeleteAll();
		PlayerPrefs.SetInt("Cluster0Unlocked", 1);
		
		PlayerPrefs.SetInt("VersionNumber", versionNumber);
		PlayerPrefs.Save();
		
		totalStars = 0;
		totalCoins = 0;
		
		UpdateDebugCoinCount();
	}
	
	/// <summary>
	/// Returns every board hex to the pool and resets game speed and the retract counter. The speed
	/// reset runs even when no board exists yet.
	/// </summary>
	public void ClearBoard() {
		
		curTimeScale = 1f;
		AkSoundEngine.SetState("Speed", "Normal");
		
		retractionsSinceGoal = 0;
		
		if ( hexes == null ) { return; }
		
		foreach( Hex hex in hexes ) {
			if ( hex != null ) {
			    DestroyHex( hex );
			}
		}
	}
	
	/// <summary>
	/// A one-element data array makes SpawnBoard fill every cell with Base instead of reading
	/// types.
	/// </summary>
	public void SpawnBlankBoard( int x, int y ) {
		
		ClearBoard();
		SpawnBoard( x, y, new string[]{ "" } );
		
		beenInitialized = true;
	}
	
	/// <summary>
	/// Builds a random board from a seed: it resets undo state, seeds Unity's Random, asks levelGen
	/// for a skeleton, turns it into the same x-major string list SpawnBoard reads, links neighbors
	/// and records the first undo snapshot.
	/// </summary>
	public void SpawnRandomPuzzle( int x, int y, int randomSeed, bool showIntroDialog ) {
		ClearBoard();
		undoBuffer.Clear();
        startCountSinceUndo.Clear();
        goalCountSinceUndo.Clear();
		// The back button stays disabled until AddUndoStep has a second snapshot to return to.
		BackButton.GetComponent<Button>().interactable = false;
		
		LeanTween.moveX( reloadButton.GetComponent<RectTransform>(), reloadButtonStartX, 0.4f ).setEase( LeanTweenType.easeOutCirc );
		LeanTween.moveX( menuButton.GetComponent<RectTransform>(), menuButtonStartX, 0.4f ).setEase( LeanTweenType.easeOutCirc );
		
		// Random boards use fixed thresholds; with 10 the star limits become 10, 12 and 14 taps.
		SetStarCounts( 10 );
		
		SeedsText.text = totalTaps + " HUGS GIVEN";
		
		// Seeding before GeneratePuzzleSkeletonMatrix and SeedSecurity lets the same seed rebuild
		// the same board.
		Random.InitState(randomSeed);
		
		SkeletonSpace[,] generatedMatrix = levelGen.GeneratePuzzleSkeletonMatrix( x, y, 0, 0 );
		
		string[] randomLevelArray = new string[ generatedMatrix.GetLength(0) * generatedMatrix.GetLength(1) ];
		
		int arrayIndex = 0;
		for (int x1 = 0; x1 < generatedMatrix.GetLength(0); x1++) {
			for (int y1 = 0; y1 < generatedMatrix.GetLength(1); y1++) {
				
				// Cells are written column by column (x outer, y inner), the same order SpawnBoard
				// reads; Wall cells become None, all others Base.
				randomLevelArray[arrayIndex] = ((generatedMatrix[x1, y1].ToString() == "Wall") ? "None" : "Base");
				
				arrayIndex++;
			}
		}
		
		SpawnBoard( x, y, randomLevelArray );
		
		PlayLevelMusic();
		
		SetupNeighbors( x, y );
		// Runs after SetupNeighbors and on the same seeded random sequence, so it sees a linked
		// board.
		levelGen.SeedSecurity( hexes );
		
		if ( showIntroDialog ) {
			DisplayIntroDialog( GetLevelTip() );
		}
		
		won = false;
        lost = false;
		inVictorySequence = false;
		finishedVictorySequence = false;
		WonLevelCanvas.gameObject.SetActive( false );
		LostLevelCanvas.gameObject.SetActive( false );
		
		// The first snapshot is the untouched board; HandleUndoButton never removes the last
		// remaining entry.
		AddUndoStep();
		// A fresh rating record per board; HandleTouch and DoHexSpreadActions append to its order
		// lists only in random mode.
		randRating = new RandRating();
		randRating.seedNum = randomSeed;
		randRating.boardWidth = x;
		randRating.boardHeight = y;
		randRating.startOrder = new List<RandRating.hexOrder>();
		randRating.goalOrder = new List<RandRating.hexOrder>();
	}
	
	/// <summary>
	/// Default instance; BuildFromSerialized works on the LevelData passed to it.
	/// </summary>
	public LevelData levelData = new LevelData();
	public RandRating randRating = new RandRating();
	
	/// <summary>
	/// Loads the serialized test level through LoadFromSerialized with intro text shown.
	/// </summary>
	public void ToggleBroadcast() {
		LoadFromSerialized( 1, true );
	}
	
	private void BroadcastBegan( bool didStart, string errorMsg ) {
		if ( didStart ) { Debug.Log("began broadcasting"); }
		else { Debug.Log("Error in broadast: " + errorMsg); }
	}
	
	/// <summary>
	/// Returns to the editor or to play according to editorMode; the mode assignment also resets
	/// Time.timeScale from the pause's zero.
	/// </summary>
	public void HandleUnPause() {
		if ( editorMode ) { 
			EditMenuCanvas.gameObject.SetActive( false );
			
			curMode = gameMode.editor;
		}
		else {
			
			NewRandomLevelButton.gameObject.SetActive(false);
			PauseMenuCanvas.gameObject.SetActive( false );
			curMode = gameMode.play;
		}
		
		AkSoundEngine.SetState("Pause", "Playing");
	}
	
	public void HandlePauseButton() {
		// After a win or loss the result panel is up, so pausing is ignored.
		if ( won || lost ) { return; }
		
		if ( curMode == gameMode.play ) {
			
			if ( randomLevelMode ) {
				NewRandomLevelButton.gameObject.SetActive(true);
			}
			
			PauseMenuCanvas.gameObject.SetActive( true );
		}
		else if ( curMode == gameMode.editor ) {
			EditMenuCanvas.gameObject.SetActive( true );
		}
		
		// Pause is entered from any mode, but only play and editor get a menu canvas.
		curMode = gameMode.pause;
		AkSoundEngine.SetState("Pause", "Paused");
	}
	
	/// <summary>
	/// Rebuilds the current board without intro text, from the random seed, the editor data or the
	/// level file in that order of preference; ignored during results and the victory sequence.
	/// </summary>
	public void HandleReloadButton() {
		if ( won || lost || inVictorySequence ) { return; }
		
		if ( randomLevelMode ) {
			Debug.Log("random level reload");
			SpawnRandomPuzzle( randLevelWidth, randLevelHeight, currentLevel, false );
		}
		else if ( tempData.Length > 0 ) {
			Debug.Log("tempData reload");
			BuildLevel( tempData, false );
		}
		else {
			Debug.Log("regular level reload");
			LoadAndSpawnPuzzle( currentLevel, false );
		}
	}
	
	/// <summary>
	/// Steps back one snapshot. The first snapshot is never removed, and every branch requires at
	/// least two entries.
	/// </summary>
	public void HandleUndoButton() {
		if ( won || lost || inVictorySequence ) { return; }
		
		if ( undoBuffer.Count > 1 ) {
            // The tap count is restored as one less than now, which assumes each undo step covers
            // one tap.
            int startCachedTaps = totalTaps - 1;
            
			undoBuffer.RemoveAt( undoBuffer.Count - 1 );
			
            if ( randomLevelMode ) {
                // Random-mode trace with buffer [S0, S1, S2] and counts [c0, c1, c2]: c2 entries
                // (taps since S2) are removed and dropped, then c1 entries (taps between S1 and
                // S2), and c1 becomes 0, so randRating matches board S1 rebuilt below.
                randRating.startOrder.RemoveRange( randRating.startOrder.Count - startCountSinceUndo.Last(), startCountSinceUndo.Last() );
                startCountSinceUndo.RemoveAt( startCountSinceUndo.Count - 1 );
                randRating.startOrder.RemoveRange( randRating.startOrder.Count - startCountSinceUndo.Last(), startCountSinceUndo.Last() );
                startCountSinceUndo[startCountSinceUndo.Count - 1] = 0;
                randRating.goalOrder.RemoveRange( randRating.goalOrder.Count - goalCountSinceUndo.Last(), goalCountSinceUndo.Last() );
                goalCountSinceUndo.RemoveAt( goalCountSinceUndo.Count - 1 );
                randRating.goalOrder.RemoveRange( randRating.goalOrder.Count - goalCountSinceUndo.Last(), goalCountSinceUndo.Last() );
                goalCountSinceUndo[goalCountSinceUndo.Count - 1] = 0;
            }
            
			// Snapshots come from Edit.master.GenerateSaveData and must be in the line layout
			// BuildLevel parses.
			BuildLevel ( undoBuffer[undoBuffer.Count - 1], false );
			
			totalTaps = startCachedTaps;
			FigureStarsAndTaps();
			UpdateStarCountNumbers();
		}
		
		// Disables back once only the initial snapshot remains.
		if ( undoBuffer.Count <= 1 ) {
			BackButton.GetComponent<Button>().interactable = false;
		}
	}
	
	/// <summary>
	/// Builds a level from downloaded bytes through LevelData.loadFromByteArray. currentLevel is
	/// 99999 while the board is built and becomes 0 after the first snapshot.
	/// </summary>
	public void LoadFromWeb( byte[] dataFile, bool showIntroText ) {
		
		// Resets tutorial messages and undo state the same way LoadFromSerialized does.
		tutMsgCount = 0;
		
        undoBuffer.Clear();
		BackButton.GetComponent<Button>().interactable = false;
		
		tempData = new string[0];
		currentLevel = 99999;
		beenInitialized = true;
		
		GameCanvas.enabled = true;
		LevelSelectCanvas.enabled = false;
		
		WonLevelCanvas.gameObject.SetActive( false );
		LostLevelCanvas.gameObject.SetActive( false );
		
		BuildFromSerialized( LevelData.loadFromByteArray(dataFile), showIntroText );
		
		AddUndoStep();
		
		currentLevel = 0;
	}
	
	/// <summary>
	/// num only sets currentLevel; the board always comes from tempTest.txt through
	/// LevelData.loadFromFile.
	/// </summary>
	public void LoadFromSerialized( int num, bool showIntroText ) {
		
		tutMsgCount = 0;
		
		undoBuffer.Clear();
		BackButton.GetComponent<Button>().interactable = false;
		
		tempData = new string[0];
		currentLevel = num;
		beenInitialized = true;
		
		GameCanvas.enabled = true;
		LevelSelectCanvas.enabled = false;
		
		WonLevelCanvas.gameObject.SetActive( false );
		LostLevelCanvas.gameObject.SetActive( false );
		
		BuildFromSerialized( LevelData.loadFromFile("tempTest.txt"), showIntroText );
		
		AddUndoStep();
	}
	
	/// <summary>
	/// Loads level file "level" + num + ".lvl", from the user subfolder when cluster 0 is selected,
	/// and builds it; a missing file logs and returns before the board changes.
	/// </summary>
	public void LoadAndSpawnPuzzle( int num, bool showIntroText ) {
		
		Debug.Log("Cluster: [" + LevelSelect.master.currentCluster + "] index: [" + currentClusterIndex + "]");
		
		Dictionary<string, string> flurryParams = new Dictionary<string,string>();
		flurryParams.Add("Cluster", LevelSelect.master.currentCluster.ToString() );
		flurryParams.Add("Level", currentClusterIndex.ToString() );
		// Indexes levelNumbers with currentClusterIndex before anything else, so that index must
		// be valid for the current cluster even when num comes from elsewhere.
		flurryParams.Add("LevelID", LevelSelect.AllClusters[LevelSelect.master.currentCluster].levelNumbers[currentClusterIndex].ToString() );
		
		// Both timed events start here; the win path ends the beat timer and the loss paths end
		// the lost timer.
		Prime31.FlurryAnalytics.logEvent("Beat_Level_Timer", flurryParams, true);
		Prime31.FlurryAnalytics.logEvent("Lost_Level_Timer", flurryParams, true);
		
		string folderPath = levelFolder;
		if (LevelSelect.master.currentCluster == 0) {
			folderPath += "user" + Path.DirectorySeparatorChar;
		}
		
		// The restart counter starts at 0 on an intro load; each reload, undo-free retry or editor
		// rebuild adds one.
		if ( showIntroText == true ) {
			totalRestartCount = 0;
		}
		else {
			totalRestartCount ++;
		}
		
		string[] levelDataString;
		// Example: num 12 in cluster 0 reads levelFolder + "user" + separator + "level12.lvl".
		if ( File.Exists(folderPath + "level" + num + ".lvl") ) {
			levelDataString = File.ReadAllLines(folderPath + "level" + num + ".lvl");
		}
		else {
			Debug.Log ("attempted to load bad file: [level" + num + ".lvl]");
			return;
		}
		
		LeanTween.moveX( reloadButton.GetComponent<RectTransform>(), reloadButtonStartX, 0.4f ).setEase( LeanTweenType.easeOutCirc );
		LeanTween.moveX( menuButton.GetComponent<RectTransform>(), menuButtonStartX, 0.4f ).setEase( LeanTweenType.easeOutCirc );
		
		PlayLevelMusic();
		
		tutMsgCount = 0;
		
		undoBuffer.Clear();
		BackButton.GetComponent<Button>().interactable = false;
		
		tempData = new string[0];
		currentLevel = num;
		
		// When the loaded ID differs from the cluster's entry at the current index, the index
		// comes from LevelSelect.master.clusterIndexToPlay instead.
		if ( currentLevel != LevelSelect.AllClusters[LevelSelect.master.currentCluster].levelNumbers[currentClusterIndex] ) {
			currentClusterIndex = LevelSelect.master.clusterIndexToPlay;
		}
		
		beenInitialized = true;
		
		GameCanvas.enabled = true;
		LevelSelectCanvas.enabled = false;
		
		WonLevelCanvas.gameObject.SetActive( false );
		LostLevelCanvas.gameObject.SetActive( false );
		
		BuildLevel( levelDataString, showIntroText );
		
		AddUndoStep();
	}
	
	/// <summary>
	/// Restarts the board with the same priority as HandleReloadButton, but shows intro text for
	/// editor data and for cluster 1 file levels outside the editor.
	/// </summary>
	public void ResetCurrentLevel() {
		if ( randomLevelMode ) {
			SpawnRandomPuzzle( randLevelWidth, randLevelHeight, currentLevel,  false );
		}
		else if ( tempData.Length > 0 ) {
			BuildLevel( tempData, true );
		}
		else {
			LoadAndSpawnPuzzle( currentLevel, (LevelSelect.master.currentCluster == 1 && curMode != gameMode.editor) );
		}
	}
	
	/// <summary>
	/// Tap limit for three stars; FigureTapCounts derives the two- and one-star limits from it.
	/// </summary>
	public int threeStarTaps = 3;
	
	/// <summary>
	/// Two stars allow 20% more taps and one star 40% more, rounded up. Example: 3 gives 3,
	/// ceil(3.6)=4 and ceil(4.2)=5; 1 gives 1, 2 and 2, and the equality bump makes the one-star
	/// limit 3.
	/// </summary>
	public void FigureTapCounts( int lowestTapNumber ) {
		threeStarTaps = lowestTapNumber;
		twoStarTaps = Mathf.CeilToInt(lowestTapNumber * 1.2f);
		oneStarTaps = Mathf.CeilToInt(lowestTapNumber * 1.4f);
		
		if ( oneStarTaps == twoStarTaps ) { oneStarTaps += 1; }
	}
	
	/// <summary>
	/// Resets the tap counter and star display for a new board; called before cells are spawned.
	/// </summary>
	private void SetStarCounts( int lowestTapNumber ) {
		FigureTapCounts(lowestTapNumber);
		
		ammoLeft = threeStarTaps;
		totalTaps = 0;
		SeedsText.text = totalTaps + " HUGS GIVEN";
		
		starCount.SetNumStars(3, oneStarMode);
		starCount.SetStarCount( threeStarTaps, twoStarTaps, oneStarTaps );
		
		UpdateStarCountNumbers();
	}
	
	public void UpdateStarCountNumbers () {
		starCount.SetStarCount( threeStarTaps, twoStarTaps, oneStarTaps );
	}
	
	public void BuildFromSerialized( LevelData levelData, bool showIntroText ) {
	    ClearBoard();
	    
	    SetStarCounts( levelData.threeStarCount );
		
		int sizeX = levelData.hexTypes.GetLength(0);
		int sizeY = levelData.hexTypes.GetLength(1);
		
		introString = levelData.introText;
		
		SpawnBoardFromSerialized(levelData.hexTypes);
		
		SetupNeighbors( sizeX, sizeY );
		
		won = false;
		lost = false;
		inVictorySequence = false;
		finishedVictorySequence = false;
		WonLevelCanvas.gameObject.SetActive( false );
		LostLevelCanvas.gameObject.SetActive( false );
		
		// In the editor the mode stays editor; otherwise it becomes play before any intro dialog,
		// so the dialog returns to play.
		if ( !editorMode) { curMode = gameMode.play; }
		
		if ( showIntroText == true ) {
			if ( introString == string.Empty ) {
				introString = GetLevelTip();
			}
			
			DisplayIntroDialog( introString );
		}
		
		if ( levelData.startObfuscated.Length > 0 ) {
			int obsX = levelData.startObfuscated[0];
			int obsY = levelData.startObfuscated[1];
			
			hexes[obsX, obsY].ToggleObfuscate();
			currentlyObfuscated = hexes[obsX, obsY];
		}
		
	}
	
	/// <summary>
	/// Cluster 1 and clusters not listed keep the bare "Victory" or "Fail" state; cluster 3, for
	/// example, turns "Victory" into "Level_2_Victory".
	/// </summary>
	void PlayEndMusic(string victoryOrFail) {
		switch ( LevelSelect.master.currentCluster ) {
		case 1:
			break;
		case 3:
			victoryOrFail = "Level_2_" + victoryOrFail;
			break;
		case 4:
			victoryOrFail = "Level_4_" + victoryOrFail;
			break;
		case 5:
			victoryOrFail = "Level_5_" + victoryOrFail;
			break;
		case 6:
			victoryOrFail = "Level_3_" + victoryOrFail;
			break;
		}
		
		AkSoundEngine.SetState("In_Game", victoryOrFail);
	}
	
	/// <summary>
	/// Maps the current cluster to a music state name, defaulting to "Level" for clusters not
	/// listed.
	/// </summary>
	void PlayLevelMusic() {
		string levelMusic = "Level";
		switch ( LevelSelect.master.currentCluster ) {
		case 1:
			levelMusic = "Level";
			break;
		case 3:
			levelMusic = "Level_2";
			break;
		case 4:
			levelMusic = "Level_4";
			break;
		case 5:
			levelMusic = "Level_5";
			break;
		case 6:
			levelMusic = "Level_3";
			break;
		}
		
		AkSoundEngine.SetState("In_Game", levelMusic);
	}
	
	/// <summary>
	/// Shows the dialog's parent and grandparent and enters intro mode; Update hides only the
	/// parent when the player clicks.
	/// </summary>
	public void DisplayIntroDialog( string introTextString ) {
		IntroText.text = introTextString;
		IntroText.gameObject.transform.parent.gameObject.SetActive( true );
		IntroText.gameObject.transform.parent.parent.gameObject.SetActive( true );
		
		curMode = gameMode.intro;
	}
	
	/// <summary>
	/// Places one pooled hex per cell from a HexType array, using the same sizing and offsets as
	/// SpawnBoard, then rotates everything for the current orientation.
	/// </summary>
	public void SpawnBoardFromSerialized( HexType[,] hexTypes ) {
	
		int sizeX = hexTypes.GetLength(0);
		int sizeY = hexTypes.GetLength(1);
		levelHadGoal = false;
		
		float hexImgWidthConstT = 0.58f;
		float hexImgHeightConstT = 0.65f;
		
		isPortrait = Screen.height > Screen.width;
		
		float screenWidth = 0f;
		// Height budget uses the landscape camera size and width budget the portrait size, so a
		// board fits either way once the camera turns.
		float screenHeight = origOrthoSize * 2.0f * hexImgHeightConstT;
		
		screenWidth = ( portraitOrthoSize * 2.0f * hexImgWidthConstT );
		
		// Cell size is the tighter of the two budgets. Example with sizes 5 and 8.89 on a 10 by 7
		// board: height 6.5/7 = 0.929 and width 10.31/10 = 1.031, so 0.929, giving scale 0.266 and
		// spacing 1.207.
		float hexSizeChosen = Mathf.Min( screenWidth / sizeX, screenHeight / sizeY );
		
		float hexScale = hexSizeChosen * 0.286f;
		hexSizeChosen *= 1.3f;
		
		float yOffset = hexSizeChosen / 2.0f;
		Debug.Log("hexSize: " + hexSizeChosen);
		
		hexes = new Hex[sizeX, sizeY];
		
		int zDepth = 500;
		for (int x = 0; x < sizeX; x++) { 
			for (int y = 0; y < sizeY; y++) {
				GameObject newHex = SpawnHex();
				
				Hex newHexScript = newHex.GetComponent<Hex>();
				
				float extraZOffset = 0f;
				// These types sit 10 units nearer the camera than their row neighbors.
				if ( hexTypes[x, y] == HexType.Start || hexTypes[x, y] == HexType.Goal || hexTypes[x, y] == HexType.Shielded ) {
					extraZOffset = -10f;
				}
				
				// Any Goal, Shielded or Disabler cell marks the level as having a goal, which
				// CheckVictoryAndFailureConditions needs before it can report everything cheered.
				if ( hexTypes[x, y] == HexType.Goal || hexTypes[x, y] == HexType.Shielded || hexTypes[x, y] == HexType.Disabler ) {
					levelHadGoal = true;
				}
				
				newHexScript.transform.localScale = new Vector3( hexScale, hexScale, hexScale );
				newHexScript.gameObject.transform.eulerAngles = new Vector3(0,0,0);
				
				// Rows are 40 depth units apart and columns 2, so later rows and columns sit
				// further from the camera.
				zDepth = (y * 40) + (x * 2);
				// Odd rows start at x while even rows start at x + 0.5, which is the offset
				// SetupNeighbors and FigureNeighborDir assume.
				if (y % 2 == 1) {
					newHex.transform.position = new Vector3( (hexSizeChosen * x) - (sizeX * hexSizeChosen) / 2.0f, (hexSizeChosen * y) - (sizeY * hexSizeChosen) / 2.0f + yOffset, zDepth + extraZOffset );
				}
				else {
					newHex.transform.position = new Vector3( (hexSizeChosen * (x + 0.5f)) - (sizeX * hexSizeChosen) / 2.0f, (hexSizeChosen * y) - (sizeY * hexSizeChosen) / 2.0f + yOffset, zDepth + extraZOffset );
				}
				
				hexes[x,y] = newHexScript;
				
				newHexScript.x = x; newHexScript.y = y;
				newHexScript.JumpToType( hexTypes[x, y] );
			}
		}
		
		RotateElements( false );
	}
	
	public void BuildLevel ( string[] levelDataStr, bool showIntroText ) {
		
		LeanTween.moveX( reloadButton.GetComponent<RectTransform>(), reloadButtonStartX, 0.4f ).setEase( LeanTweenType.easeOutCirc );
		LeanTween.moveX( menuButton.GetComponent<RectTransform>(), menuButtonStartX, 0.4f ).setEase( LeanTweenType.easeOutCirc );
		
		ClearBoard();
		
		SetStarCounts( System.Convert.ToInt32(levelDataStr[0]) );
		
		int sizeX = System.Convert.ToInt32(levelDataStr[1]);
		int sizeY = System.Convert.ToInt32(levelDataStr[2]);
		int dataOffset;
		
		if ( levelDataStr[5] == "Dirt" || levelDataStr[5] == "Spark" || levelDataStr[5] == "Start" || levelDataStr[5] == "Grass" || levelDataStr[5] == "Base" || levelDataStr[5] == "Goal" || levelDataStr[5] == "Grouped" || levelDataStr[5] == "Slow" || levelDataStr[5] == "Shielded" || levelDataStr[5] == "None" ) {
			dataOffset = 5;
			introString = "";
		}
		else {
			dataOffset = 6;
			introString = levelDataStr[5];
		}
		
		string[] dataString = new string[ levelDataStr.Length - dataOffset ];
		for (int i = 0; i < dataString.Length; i++) {
			dataString[i] = levelDataStr[i + dataOffset];
		}
		
		SpawnBoard( sizeX, sizeY, dataString );
		
		SetupNeighbors( sizeX, sizeY );
		
		won = false;
		lost = false;
		inVictorySequence = false;
		finishedVictorySequence = false;
		WonLevelCanvas.gameObject.SetActive( false );
		LostLevelCanvas.gameObject.SetActive( false );
		
		Debug.Log("Built Level " + currentLevel);
		
		// Leaves the editor's mode alone; otherwise play is set before the intro dialog so the
		// dialog returns to play.
		if ( !editorMode) { curMode = gameMode.play; }
		
		if ( showIntroText == true ) {
			if ( introString == "" ) {
				introString = GetLevelTip();
			}
			
			DisplayIntroDialog( introString );
		}
		
		// The start-hidden hex is applied only when intro text is shown, so reloads, undo steps
		// and editor rebuilds leave every cell visible.
		int obsX = System.Convert.ToInt32(levelDataStr[3]);
		int obsY = System.Convert.ToInt32(levelDataStr[4]);
		if ( obsX >= 0 && showIntroText ) {
			hexes[obsX, obsY].ToggleObfuscate();
			currentlyObfuscated = hexes[obsX, obsY];
		}
	}
	
	private void SpawnQuad( float x, float y, float width, float height ) {
		GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
		plane.transform.position = new Vector3(x, y, -1f);
		plane.transform.localScale = new Vector3(width, height, 1f);
	}
	
	/// <summary>
	/// Places pooled hexes for a string cell list read column by column (x outer, y inner); a list
	/// of one or no entries makes every cell Base. Positions and depth follow the same rules as
	/// SpawnBoardFromSerialized.
	/// </summary>
	public void SpawnBoard( int sizeX, int sizeY, string[] levelDataStr ) {
		
		levelHadGoal = false;
		float hexImgWidthConstT = 0.58f;
		float hexImgHeightConstT = 0.65f;
		
		isPortrait = Screen.height > Screen.width;
		
		float screenWidth = 0f;
		float screenHeight = origOrthoSize * 2.0f * hexImgHeightConstT;
		
		screenWidth = ( portraitOrthoSize * 2.0f * hexImgWidthConstT );
		
		float hexSizeChosen = Mathf.Min( screenWidth / sizeX, screenHeight / sizeY );
		
		float hexScale = hexSizeChosen * 0.286f;
		hexSizeChosen *= 1.3f;
		
		float yOffset = hexSizeChosen / 2.0f;
		Debug.Log("hexSize: " + hexSizeChosen);
		
		hexes = new Hex[sizeX, sizeY];
		
		int currentHex = 0;
		int zDepth = 500;
		for (int x = 0; x < sizeX; x++) { 
			for (int y = 0; y < sizeY; y++) {
				GameObject newHex = SpawnHex();
				
				Hex newHexScript = newHex.GetComponent<Hex>();
				
				float extraZOffset = 0f;
				if ( levelDataStr.Length > 1 ) {
				// Each type accepts its string name, and Start, Goal and Base also accept "Dirt",
				// "Spark" and "Grass"; unknown strings become None.
				if ( levelDataStr[currentHex] == "Dirt" || levelDataStr[currentHex] == "Start" ) {
					extraZOffset = -10f;
					newHexScript.JumpToType(HexType.Start);
				}
				else if ( levelDataStr[currentHex] == "Spark" || levelDataStr[currentHex] == "Goal" ) {
					extraZOffset = -10f;
					newHexScript.JumpToType(HexType.Goal);
					levelHadGoal = true;
				}
				else if ( levelDataStr[currentHex] == "Grass" || levelDataStr[currentHex] == "Base" ) {
					newHexScript.JumpToType(HexType.Base);
				}
				else if ( levelDataStr[currentHex] == "Slow" ) {
					newHexScript.JumpToType(HexType.Slow);
				}
				else if ( levelDataStr[currentHex] == "Grouped" ) {
					newHexScript.JumpToType(HexType.Grouped);
				}
				else if ( levelDataStr[currentHex] == "Shielded" ) {
					newHexScript.JumpToType(HexType.Shielded);
					extraZOffset = -10f;
					levelHadGoal = true;
				}
				else if ( levelDataStr[currentHex] == "Disabler" ) {
					extraZOffset = -10f;
					newHexScript.JumpToType(HexType.Disabler);
					levelHadGoal = true;
				}
				else {
					newHexScript.JumpToType(HexType.None);
				}
				
				// The index advances only when the list has types, so a blank list is never read
				// past entry 0.
				currentHex++;
				}
				else {
					newHexScript.JumpToType(HexType.Base);
				}
				
				newHexScript.transform.localScale = new Vector3( hexScale, hexScale, hexScale );
				newHexScript.gameObject.transform.eulerAngles = new Vector3(0,0,0);
				
				zDepth = (y * 40) + (x * 2);
				if (y % 2 == 1) {
					newHex.transform.position = new Vector3( (hexSizeChosen * x) - (sizeX * hexSizeChosen) / 2.0f, (hexSizeChosen * y) - (sizeY * hexSizeChosen) / 2.0f + yOffset, zDepth + extraZOffset );
				}
				else {
					newHex.transform.position = new Vector3( (hexSizeChosen * (x + 0.5f)) - (sizeX * hexSizeChosen) / 2.0f, (hexSizeChosen * y) - (sizeY * hexSizeChosen) / 2.0f + yOffset, zDepth + extraZOffset );
				}
				
				hexes[x,y] = newHexScript;
				
				newHexScript.x = x; newHexScript.y = y;
				// lastType is reset before PlayProperIdle so the idle state is picked from the new
				// type, not the pooled hex's old one.
				newHexScript.lastType = HexType.None;
				newHexScript.PlayProperIdle( true );
			}
		}
		
		RotateElements( false );
	}
	
	/// <summary>
	/// Switches between editing and test play of the same board. HandleUnPause runs first and sets
	/// curMode from editorMode, which decides the branch below.
	/// </summary>
	public void ToggleEditMode() {
		
		HandleUnPause();
		
		PlayLevelMusic();
		
		LeanTween.moveX( reloadButton.GetComponent<RectTransform>(), reloadButtonStartX, 0.4f ).setEase( LeanTweenType.easeOutCirc );
		LeanTween.moveX( menuButton.GetComponent<RectTransform>(), menuButtonStartX, 0.4f ).setEase( LeanTweenType.easeOutCirc );
		
		if ( curMode == gameMode.editor ) {
			EditModeCanvas.gameObject.SetActive( false );
			WonLevelCanvas.gameObject.SetActive( false );
			LostLevelCanvas.gameObject.SetActive( false );
	
			editorMode = false;
			curMode = gameMode.play;
			
			// Leaving the editor captures the board as tempData, which later reloads, NextLevel
			// and InvokeLevelSelect use to return here.
			tempData = Edit.master.GenerateSaveData();
			
			BuildLevel( tempData, false );
		}
		else if ( curMode == gameMode.play ) {
			editorMode = true;
			curMode = gameMode.editor;
			
			EditModeCanvas.gameObject.SetActive( true );
			WonLevelCanvas.gameObject.SetActive( false );
			LostLevelCanvas.gameObject.SetActive( false );
	
			// Entering the editor rebuilds the board without intro text from editor data, the
			// random seed or the level file, then hands it to Edit.master.
			if ( tempData.Length > 0 ) {
				BuildLevel( tempData, false );
			}
			else if ( randomLevelMode ) {
				SpawnRandomPuzzle( randLevelWidth, randLevelHeight, currentLevel, false );
			}
			else {
				LoadAndSpawnPuzzle( currentLevel, false );
			}
			
			Edit.master.editCurrentBoard();
		}
		
	}
	
	/// <summary>
	/// Instantiates a copy of a template firework at x 0 and z 0, keeping the template's y, and
	/// adds CFX_AutoDestructShuriken when its particle system loops.
	/// </summary>
	GameObject spawnParticle(GameObject particleToSpawn)
	{
		
		GameObject go = Object.Instantiate(particleToSpawn);
		go.transform.position = new Vector3(0, go.transform.position.y, 0);
		go.SetActive(true);
		
		//Destroy particle if it has a Shuriken particle system
		var sps = go.GetComponent<ParticleSystem>();
		if (sps != null) {
			if (sps.main.loop) {
				go.gameObject.AddComponent<CFX_AutoDestructShuriken>();
			}
		}
		
		return go;
	}
	
	/// <summary>
	/// Returns to level select, except after a finished editor test, which goes back to the editor
	/// instead.
	/// </summary>
	public void InvokeLevelSelect() {
		
		HandleUnPause();
		
		DestroyAllFireworks();
        
		if ( tempData.Length > 0 && (won || lost) ) {
			curMode = gameMode.play;
			ToggleEditMode ();
		}
		else {
			Debug.Log("Loading Level Select");
            
			curMode = gameMode.menu;
			AkSoundEngine.SetState("In_Game", "Main_Menu");
			// Leaving random mode here means a later NextLevel follows clusters again.
			randomLevelMode = false;
			
			ClearBoard();
			
			GameCanvas.enabled = false;
			EditModeCanvas.gameObject.SetActive( false );
			editorMode = false;
			
            // The coroutine runs on this component, so it stops if this object is disabled.
            StartCoroutine( LevelSelect.master.RotationDelayFix() );
			LevelSelect.master.curState = LevelSelectState.Normal;
			LevelSelectCanvas.enabled = true;
			
			
			DebugMenuCanvas.gameObject.SetActive( false );
			
			WonLevelCanvas.gameObject.SetActive( false );
			LostLevelCanvas.gameObject.SetActive( false );
		}
        
        won = false;
	}
	
	/// <summary>
	/// Returns a direction label from origin to neighbor, numbered 1 to 6 in the order
	/// SetupNeighbors checks them, then named for the camera's orientation; non-adjacent pairs give
	/// null.
	/// </summary>
	public string FigureNeighborDir( Hex origin, Hex neighbor ) {
		
		int retValNum = 0;
		
		// Odd rows reach up and down to columns x - 1 and x, even rows to x and x + 1, matching
		// the half-cell offsets used when placing cells.
		if ( origin.y % 2 == 1 ) {
			if (origin.x - 1 == neighbor.x && origin.y - 1 == neighbor.y) { retValNum = 1; }
			if (origin.x == neighbor.x && origin.y - 1 == neighbor.y) { retValNum = 2; }
			if (origin.x - 1 == neighbor.x && origin.y == neighbor.y) { retValNum = 3; }
			if (origin.x + 1 == neighbor.x && origin.y == neighbor.y) { retValNum = 4; }
			if (origin.x - 1 == neighbor.x && origin.y + 1 == neighbor.y) { retValNum = 5; }
			if (origin.x == neighbor.x && origin.y + 1 == neighbor.y) { retValNum = 6; }
		}
		else {
			if (origin.x == neighbor.x && origin.y - 1 == neighbor.y) { retValNum = 1; }
			if (origin.x + 1 == neighbor.x && origin.y - 1 == neighbor.y) { retValNum = 2; }
			if (origin.x - 1 == neighbor.x && origin.y == neighbor.y) { retValNum = 3; }
			if (origin.x + 1 == neighbor.x && origin.y == neighbor.y) { retValNum = 4; }
			if (origin.x == neighbor.x && origin.y + 1 == neighbor.y) { retValNum = 5; }
			if (origin.x + 1 == neighbor.x && origin.y + 1 == neighbor.y) { retValNum = 6; }
		}
		
		// In portrait the camera is turned 90 degrees, so the same grid directions get different
		// screen names, such as same-row left becoming "U".
		if (!isPortrait) {
			switch ( retValNum ) {
			case 1:	return("LL");
			case 2:	return("LR");
			case 3:	return("L");
			case 4:	return("R");
			case 5:	return("UL");
			case 6:	return("UR");
			}
		}
		else {
			switch ( retValNum ) {
			case 1:	return("UL");
			case 2:	return("LL");
			case 3:	return("U");
			case 4:	return("D");
			case 5:	return("UR");
			case 6:	return("LR");
			}
		}
		
		return null;
	}
	
	
	/// <summary>
	/// Appends up to six neighbors to each non-null hex, checking bounds and nulls. It is called
	/// once per build after cells are placed.
	/// </summary>
	public void SetupNeighbors( int x, int y ) {
		
		for (int x1 = 0; x1 < x; x1++) { 
			for (int y1 = 0; y1 < y; y1++) {
				
				if ( hexes[x1, y1] != null ) {
					
					// Example for odd row y1 = 1, x1 = 2: the neighbors are (1,0), (2,0), (1,1),
					// (3,1), (1,2) and (2,2).
					if (y1 % 2 == 1) {
						
						if (x1 - 1 >= 0 && y1 - 1 >= 0 && hexes[x1 - 1, y1 - 1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1 - 1, y1 - 1] );
						}
						if (x1 >= 0 && y1 - 1 >= 0 && hexes[x1, y1 - 1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1, y1 - 1] );
						}
						if (x1 - 1 >= 0 && hexes[x1 - 1, y1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1 - 1, y1] );
						}
						if (x1 + 1 < x && hexes[x1 + 1, y1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1 + 1, y1] );
						}
						if (x1 - 1 >= 0 && y1 + 1 < y && hexes[x1 - 1, y1 + 1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1 - 1, y1 + 1] );
						}
						if (x1 >= 0 && y1 + 1 < y && hexes[x1, y1 + 1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1, y1 + 1] );
						}
						
					}
					else {
						
						if (x1 >= 0 && y1 - 1 >= 0 && hexes[x1, y1 - 1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1, y1 - 1] );
						}
						if (x1 + 1 < x && y1 - 1 >= 0 && hexes[x1 + 1, y1 - 1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1 + 1, y1 - 1] );
						}
						if (x1 - 1 >= 0 && hexes[x1 - 1, y1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1 - 1, y1] );
						}
						if (x1 + 1 < x && hexes[x1 + 1, y1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1 + 1, y1] );
						}
						if (x1 >= 0 && y1 + 1 < y && hexes[x1, y1 + 1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1, y1 + 1] );
						}
						if (x1 + 1 < x && y1 + 1 < y && hexes[x1 + 1, y1 + 1] != null) {
							hexes[x1, y1].neighbors.Add( hexes[x1 + 1, y1 + 1] );
						}
						
					}
				}
			} // end for y
		} // end for x
	}
	
	/// <summary>
	/// Records a board snapshot through Edit.master. Editor size and ammo fields are set first
	/// because GenerateSaveData builds from them, and hexes must exist.
	/// </summary>
	public void AddUndoStep() {
        addedUndoStep = true;
		Edit.master.maxAmmoCount = threeStarTaps;
		
		Edit.master.editorBoardSizeX = hexes.GetLength(0);
		Edit.master.editorBoardSizeY = hexes.GetLength(1);
        
        undoBuffer.Add( Edit.master.GenerateSaveData() );
		// New zero entries start counting taps and goal hits made after this snapshot.
		goalCountSinceUndo.Add( 0 );
		startCountSinceUndo.Add( 0 );
		
		if ( undoBuffer.Count > 1 ) {
			BackButton.GetComponent<Button>().interactable = true;
		}
	}
	
	/// <summary>
	/// Builds the victory order: every non-None hex, shuffled, then sorted so Start hexes come
	/// first.
	/// </summary>
	private void CreateRandomHexList() {
		flatHexList.Clear();
		flatHexIndex = 0;
		for (int x = 0; x < hexes.GetLength(0); x++) {
        	// Columns run left to right and rows top down; the shuffle below makes this order
        	// irrelevant.
        	for (int y = hexes.GetLength(1) - 1; y >= 0; y--) {
        	    if ( hexes[x,y].type != HexType.None ) {
                    flatHexList.Add( hexes[x, y] );
                }
            }
		}
		
		// Fisher–Yates swap of each position with a random one at or after it.
		for (int i = 0; i < flatHexList.Count; i++) {
            Hex temp = flatHexList[i];
            int randomIndex = Random.Range(i, flatHexList.Count);
            flatHexList[i] = flatHexList[randomIndex];
            flatHexList[randomIndex] = temp;
		}
		
		// List.Sort is not stable, so only the Start-first rule is guaranteed; pairs of other
		// types compare equal and can end in any order.
		flatHexList.Sort( delegate(Hex x, Hex y) {
			if (x.type == y.type) return 0;
			if (x.type == HexType.Start) return -1;
			if (y.type == HexType.Start) return 1;
			return 0;
		});
	}
	
	/// <summary>
	/// One victory tick: converts the next listed hex to Spread, or ends the sequence once the list
	/// is used up.
	/// </summary>
	private void ConvertRandomBaseToSpread() {
		if ( flatHexIndex < flatHexList.Count ) {
            flatHexList[flatHexIndex].TransitionToType( HexType.Spread );
            flatHexIndex++;
		}
		else {
			finishedVictorySequence = true;
			inVictorySequence = false;
		}
	}
	
	/// <summary>
	/// Converts all remaining hexes at once when the player clicks during the sequence; ignored
	/// while an intro dialog is open.
	/// </summary>
	private void QuickFinishVictorySequence() {
		if ( curMode == gameMode.intro ) { return; }
		
		while ( flatHexIndex < flatHexList.Count ) {
			flatHexList[flatHexIndex].TransitionToType( HexType.Spread );
			flatHexIndex++;
		}
		
		AkSoundEngine.PostEvent("Family_Happiness", gameObject);
		
		finishedVictorySequence = true;
		inVictorySequence = false;
	}
	
	public void DebugAddCoins() {
		// Adds 100 coins and saves the total straight away.
		totalCoins += 100;
		UpdateDebugCoinCount();
	}
	
	public void DebugRemoveCoins() {
		int totalCoinsToPay = 100;
		
		// Removes 100 only when the total stays at zero or above; otherwise nothing changes.
		if ( totalCoins - totalCoinsToPay >= 0 ) {
			totalCoins -= totalCoinsToPay;
			
			UpdateDebugCoinCount();
		}
	}
	
	/// <summary>
	/// Saves the coin total and shows the stored value on the debug text.
	/// </summary>
	private void UpdateDebugCoinCount() {
		
		PlayerPrefs.SetInt("TotalCoins", totalCoins);
		PlayerPrefs.Save();
		
		DebugCoinsText.text = PlayerPrefs.GetInt("TotalCoins").ToString();
	}
	
	/// <summary>
	/// Tutorial for level 3 in cluster 1. The first message shows after six spread passes since the
	/// last tap and slows play to 0.3, the second after six retract passes since a goal and
	/// restores speed; tutMsgCount keeps each to one showing.
	/// </summary>
	private void TutorialCheck() {
		
		bool doShowMsg = false;
		
		// LvL 4
		
		if (currentLevel == 3 && LevelSelect.master.currentCluster == 1) {
			if ( hopsSinceLastTouch == 6 && tutMsgCount < 1 ) {
				introString = "The red squeeling is grumpy. But the happy ones can cheer it up!";
				
				curTimeScale = 0.3f;
				AkSoundEngine.SetState("Speed", "Slowmo");
				tutMsgCount++;
				
	            doShowMsg = true;
			}
			
			if ( retractionsSinceGoal == 6 && tutMsgCount < 2 ) {
				introString = "You cheered up the grumpy one, but it scared the happiness out of the others! Fear is also contagious.";
				
				curTimeScale = 1f;
				AkSoundEngine.SetState("Speed", "Normal");
				tutMsgCount++;
				
				doShowMsg = true;
			}
		}
		
		// The freeze holds because intro mode does not touch Time.timeScale; closing the dialog
		// sets play, which restores curTimeScale.
		if (doShowMsg) {
			Time.timeScale = 0;
			AkSoundEngine.SetState("Pause", "Paused");
			DisplayIntroDialog( introString );
		}
	}

	/// <summary>
	/// Picks a random child of FireworkGroup as the template, spawns a copy at a random screen
	/// point and keeps it in fireworks for later clean-up.
	/// </summary>
	public void DoFirework() {
		List<GameObject> fireworkParticles = new List<GameObject>();
		
		int childrenCount = FireworkGroup.transform.childCount;
		for (int i=0; i<childrenCount; i++) {
			GameObject childGO = FireworkGroup.transform.GetChild(i).gameObject;
			fireworkParticles.Add( childGO );
		}
		
		GameObject firework = spawnParticle( fireworkParticles[ Random.Range(0, fireworkParticles.Count) ] );
		// Random screen pixels map to world space at depth 0; the copy's y from spawnParticle is
		// then added as an offset.
		Vector3 randomScreenPos = Camera.main.ScreenToWorldPoint(new Vector3(Random.Range(0, Screen.width), Random.Range(0, Screen.height), 0));
		firework.transform.position = randomScreenPos + firework.transform.position;
		fireworks.Add( firework );
		
		AkSoundEngine.PostEvent("Firecracker", firework);
	}
	
	/// <summary>
	/// Skips entries already destroyed and then empties the list.
	/// </summary>
	public void DestroyAllFireworks() {
		fireworks.ForEach( delegate(GameObject firework) { 
			if ( firework != null) Destroy( firework );
		});
		fireworks.Clear();
	}
	
	/// <summary>
	/// Recursively turns a connected block of Grouped hexes into Spread. Recursion depends on the
	/// inTransition and tickSetFrame checks excluding hexes already converted.
	/// </summary>
	private void SpreadToAllGroupedNeighbors( Hex originHex ) {
		originHex.TransitionToType(HexType.Spread);
		
		foreach(Hex neighbor in originHex.neighbors) {
			if ( neighbor.inTransition == false && neighbor.type == HexType.Grouped && neighbor.tickSetFrame != Time.frameCount ) {
				SpreadToAllGroupedNeighbors( neighbor );
			}
		}
	}
	
	/// <summary>
	/// On the first tutorial level, plays the victory cue and after two seconds of scaled time sets
	/// tutorialHack_GDC, which makes the next rule check count as a win.
	/// </summary>
	IEnumerator FirstLevelTutorialDelay () {
		
		PlayEndMusic("Victory");
		yield return new WaitForSeconds(2);
		
		tutorialHack_GDC = true;
	}
	
	
	/// <summary>
	/// Posts the random level's rating record, waits five seconds, reads the same file back and
	/// prints it.
	/// </summary>
	IEnumerator UploadRandRating () {
		byte[] levelFile = randRating.serializeToByteArray();
		
		// The name takes two upper-case characters from a random file name; example: level seed
		// 5821 rated 3 gives "5821_3_" plus those two characters.
		string filename = System.IO.Path.GetRandomFileName();
		filename = filename.Substring(0, 2);
		filename = filename.ToUpper();
		filename = (currentLevel + "_" + randRating.rating + "_" + filename);
		
		var postForm = new WWWForm();
		postForm.AddField("folder", "randrate");
		postForm.AddField("file", "file");
		// The "file" field is added twice, first as text and then as the binary upload with the
		// built name.
		postForm.AddBinaryData( "file", levelFile, filename, "text/plain" );
		
		WWW w = new WWW(levelServerUrl + "upload.php", postForm);
		
		print ("www created");
		
		yield return w;  
		if (w.error != null) {
			print ("error");
			print (w.error); 
		}
		else if (w.uploadProgress == 1f || w.isDone) {
			// The read-back starts only after a successful post.
			yield return new WaitForSeconds(5);
			
			WWW w1 = new WWW(levelServerUrl + "randrate/" + filename);
			yield return w1;
			
			if (w1.error != null) {
				print ("error 2");
				print (w1.error); 
			}
			else if (w1.text != null && w1.text != string.Empty) {
				RandRating tempRating = RandRating.loadFromByteArray( w1.bytes );
				
				print ("successfully uploaded " + filename);
				string tempString = "seed: [" + tempRating.seedNum + "]\n";
				tempString += "dimensions: [" + tempRating.boardWidth + "," + tempRating.boardHeight + "]\n";
				tempString += "rating: [" + tempRating.rating + "]\n";
				
				tempString += "startOrder:\n";
				tempRating.startOrder.ForEach( delegate(RandRating.hexOrder hexOrder) { 
					tempString += "[" + hexOrder.x + "," + hexOrder.y + "] grouped: [" + hexOrder.grouped.ToString() + "] frame: [" + hexOrder.frameCount + "]\n";
				});
				
				tempString += "goalOrder:\n";
				tempRating.goalOrder.ForEach( delegate(RandRating.hexOrder hexOrder) { 
					tempString += "[" + hexOrder.x + "," + hexOrder.y + "] grouped: [" + hexOrder.grouped.ToString() + "] frame: [" + hexOrder.frameCount + "]\n";
				});
				print (tempString);
				
			}
			else {
				print ("Level File " + filename + " is Empty"); 
			}
		}
	}
	
	
	/// <summary>
	/// One retract tick. Disable hexes turn neighboring Spread into Disable, then Retract hexes and
	/// once-shielded Goals turn neighboring Spread into Retract; hexes changed earlier this frame
	/// are skipped.
	/// </summary>
	private void DoHexRetractActions() {
		bool hasTouchedSomething = false;
		
		foreach(Hex hex in hexes) {
			if (hex != null && !hex.changedThisFrame) {
                if (hex.type == HexType.Disable) {
    				foreach(Hex neighbor in hex.neighbors) {
    					if ( neighbor.type == HexType.Spread ) {
                            neighbor.TransitionToType( HexType.Disable );
							hasTouchedSomething = true;
                        }
    				}
    				
                    // Disable hexes stay Disable; only the flag is set.
                    hex.hasRetracted = true;
                }
			}
		}
		
		foreach(Hex hex in hexes) {
			if (hex != null && !hex.changedThisFrame) {
                if ((hex.type == HexType.Retract || (hex.type == HexType.Goal && hex.wasShielded))) {
					// Clearing wasShielded means an unshielded goal pushes retraction out on one
					// tick only.
					if ( hex.type == HexType.Goal ) {
						hex.wasShielded = false;
					}
					
    				foreach(Hex neighbor in hex.neighbors) {
    					if ( neighbor.type == HexType.Spread ) {
                            neighbor.TransitionToType( HexType.Retract );
							hasTouchedSomething = true;
                        }
    				}
    				
                    hex.hasRetracted = true;
                    // Retract hexes are set back to Base directly rather than through
                    // TransitionToType.
                    if ( hex.type == HexType.Retract )
                        hex.type = HexType.Base;
                    
                    
                }
			}
		}
		
		if ( hasTouchedSomething ) {
			retractionsSinceGoal++;
			TutorialCheck();
		}
	}
	
	/// <summary>
	/// One spread tick in two passes: goal-type hexes touching an armed Spread hex react first,
	/// then armed Spread hexes spread to plain neighbors and Grouped blocks.
	/// </summary>
	private void DoHexSpreadActions() {
		bool hasTouchedSomething = false;
		
		foreach(Hex hex in hexes) {
			// Checked per hex, so once a victory sequence starts neither pass changes anything.
			if ( inVictorySequence == false ) {
				if (hex != null) {
					
					if ( hex.recentlyUnshielded ) {
						hex.recentlyUnshielded = false;
					}
					
					bool hasSpreadNeighbor = false;
					foreach(Hex neighbor in hex.neighbors) {
						// Only Spread neighbors with singleCycleSpread set and unchanged this
						// frame count, so a hex that turned Spread this frame cannot trigger goals
						// yet.
						if ( neighbor != null && neighbor.type == HexType.Spread && neighbor.changedThisFrame == false && neighbor.singleCycleSpread ) {
							hasSpreadNeighbor = true;
							break;
						}
					}
					
					if (hasSpreadNeighbor) {
						// Goal starts retracting, Shielded loses its shield and becomes Goal
						// marked wasShielded, and Disabler becomes Disable.
						if ( hex.type == HexType.Goal || hex.type == HexType.Shielded || hex.type == HexType.Disabler ) {
							switch ( hex.type ) {
							case HexType.Goal:
								hex.TransitionToType( HexType.Retract );
								break;
							case HexType.Shielded:
								hex.wasShielded = true;
								hex.TransitionToType( HexType.Goal );
								break;
							case HexType.Disabler:
								hex.TransitionToType( HexType.Disable );
								break;
							}
							
							// The goal hit counts toward the current undo step so HandleUndoButton
							// can trim randRating.goalOrder.
							if ( goalCountSinceUndo.Count >= 1 ) { goalCountSinceUndo[goalCountSinceUndo.Count - 1] += 1; }
							if ( randomLevelMode ) { randRating.goalOrder.Add( new RandRating.hexOrder { x = hex.x, y = hex.y, grouped = currentlySpreading, frameCount = Time.frameCount } ); }
							
							
							hasTouchedSomething = true;
							
							// A goal hit ends any speed-up from holding a touch.
							Time.timeScale = curTimeScale;
							AkSoundEngine.SetState("Speed", "Normal");
							retractionsSinceGoal = 0;
							
							currentlyRetracting = true;
						}
					}
				}
			}
		}
		
		// Spread hexes propagate once: hasSpread is set after their neighbors convert, so a Spread
		// hex never converts its neighbors twice.
		foreach(Hex hex in hexes) {
			if ( inVictorySequence == false ) {
				if (hex != null && hex.type == HexType.Spread && !hex.hasSpread && hex.changedThisFrame == false && hex.singleCycleSpread ) {
					foreach(Hex neighbor in hex.neighbors) {
						if (neighbor.changedThisFrame == false && (neighbor.type == HexType.Base || neighbor.type == HexType.Start || neighbor.type == HexType.Slow) ) {
                            neighbor.TransitionToType( HexType.Spread );
							hasTouchedSomething = true;
                        }
                        
                        // A whole connected Grouped block converts in the same tick once any of
                        // its hexes touches an active Spread hex.
                        if ( !neighbor.inTransition && neighbor.type == HexType.Grouped && neighbor.tickSetFrame != Time.frameCount ) {
							SpreadToAllGroupedNeighbors( neighbor );
							hasTouchedSomething = true;
						}
					}
                    hex.hasSpread = true;
				}
				else if (hex != null && hex.type == HexType.Spread && !hex.singleCycleSpread && !hex.changedThisFrame) {
					hex.singleCycleSpread = true;
				}
			}
		}
		
		if ( hasTouchedSomething ) {
			hopsSinceLastTouch++;
			TutorialCheck();
		}
	}
	
	/// <summary>
	/// Runs at the end of each initialized Update so changedThisFrame marks only changes made
	/// during the current frame.
	/// </summary>
	private void ResetAllChangedThisFrameFlags() {
		foreach(Hex hex in hexes) {
            hex.changedThisFrame = false;
		}
	}
	
	/// <summary>
	/// Checks the board after each retract tick and decides win, loss or continue. Nothing runs
	/// once won or lost is set; decisions happen only when the board is settled, nothing remains
	/// that can keep play going, or the tutorial flag is set.
	/// </summary>
	private void CheckVictoryAndFailureConditions() {
		
		if ( !won && !lost ) {
			bool isNothingMoving = true;
			bool isAllCheered = true;
			bool isNoStartLeft = true;
			bool needsToFail = true;
			
			bool isAnySpreadLeft = false;
			bool isAnyRetractOrDisablers = false;
			
			foreach(Hex hex in hexes) {
				if (hex != null) {
					// A hex about to become Spread counts as movement, so a tap that has not yet
					// taken effect does not end the level.
					if ( (hex.type == HexType.Retract || hex.type == HexType.Spread || hex.nextType == HexType.Spread || hex.type == HexType.Disable ) ) {
						isNothingMoving = false;
					}                
				}
                if (hex != null) {
					// Any goal-type hex not yet cheered blocks the win; so does a level with no
					// goal, where every non-null hex clears the flag.
					if (hex.type == HexType.Retract || hex.type == HexType.Goal || hex.type == HexType.Disable || hex.type == HexType.Shielded || hex.type == HexType.Unshielded || levelHadGoal == false) {
						isAllCheered = false;
					}                
				}
                
				if (hex != null && hex.type == HexType.Start) {
					isNoStartLeft = false;
				}
				
				if (hex != null) {
					if ( hex.type == HexType.Retract || hex.type == HexType.Disable ) {
						isAnyRetractOrDisablers = true;
					}
				}
				
				if (hex != null) {
					// Retract, Disable, Start and (before the victory sequence finishes) Spread
					// mean play can continue; with none present the level can only end.
					if ( ( hex.type == HexType.Retract || ( hex.type == HexType.Spread && !finishedVictorySequence ) || hex.type == HexType.Disable || hex.type == HexType.Start ) ) {
						needsToFail = false;
					}
				}
				
				if (hex != null && hex.type == HexType.Spread) {
					isAnySpreadLeft = true;
				}
			}
			
			// Stops the retracting sound once no Retract or Disable hex remains.
			if (currentlyRetracting && !isAnyRetractOrDisablers) {
				currentlyRetracting = false;
				AkSoundEngine.ExecuteActionOnEvent("Happiness_Retracting", AkActionOnEventType.AkActionOnEventType_Stop);
			}
            
			if (isNothingMoving || (needsToFail && !isAnyRetractOrDisablers) || tutorialHack_GDC ) {
				// last step didn't cause your death - add undo to you can go back a step and fix it
				if ( !addedUndoStep ) {
					AddUndoStep();
				}
			
				// && binds tighter than ||, so this reads (currentLevel < 5 && needsToFail &&
				// isAnySpreadLeft) || tutorialHack_GDC; for those levels a stalled board with
				// Spread left counts as a win.
				if ( currentLevel < 5 && needsToFail && isAnySpreadLeft || tutorialHack_GDC ) {
					
					if (!tutorialHack_GDC) {
						PlayEndMusic("Victory");
					}
					else {
						tutorialHack_GDCFireworks = false;
						tutorialHack_GDC = false;
					}
					
					isAllCheered = true;
					inVictorySequence = true;
				}
				
				// Starts the victory sequence instead of winning at once; isAllCheered is cleared
				// so the win branch below does not run on this pass.
				if ( isAllCheered && !inVictorySequence) {
					isAllCheered = false;
					inVictorySequence = true;
					
					victoryTickTimer = 0;
					TutorialCheck();
					// The sequence lasts about 1.5 seconds of tick time; example: a 10 by 7 board
					// gives 1.5/70 = 0.0214 s per converted hex.
					victoryTickLength = 1.5f / hexes.Length;
					CreateRandomHexList();
					
					PlayEndMusic("Victory");
				}
				
				// A coin needs the tap count within the three-star limit and no earlier three-star
				// result saved for this level.
				bool isThreeStars = totalTaps <= threeStarTaps && !(PlayerPrefs.GetInt("Level" + currentLevel + "Stars") == 3);
				if ( (isAllCheered && inVictorySequence) || won) {
					// GIVE PLAYER A STAR
					won = true;
					inVictorySequence = false;
					
					curMode = gameMode.menu;
					
					// Only the improvement is added. Example: a level saved with 1 star now won
					// with 3 adds 2 to totalStars; random levels never touch saved totals.
					if ( randomLevelMode == false && PlayerPrefs.GetInt("Level" + currentLevel + "Stars") < starCount.count ) {
						totalStars += starCount.count - PlayerPrefs.GetInt("Level" + currentLevel + "Stars");
						
						if (isThreeStars) {
							totalCoins++;
						}
						
						PlayerPrefs.SetInt("TotalStars", totalStars);
						PlayerPrefs.SetInt("TotalCoins", totalCoins);
						PlayerPrefs.SetInt("Level" + currentLevel + "Stars", starCount.count);
						
						PlayerPrefs.Save();
					}
					
					Prime31.FlurryAnalytics.endTimedEvent("Beat_Level_Timer");
					
					string winningString = "";
					bool isTutorial = true;
					
					// Tutorial levels get fixed messages and hide the star and coin displays; all
					// others get a message from the tap count.
					if (currentLevel == 1) {
						winningString = "What a happy squeeling!";
					}
					else if (currentLevel == 3) {
						winningString = "Once you’ve cheered up all the grumpy squeelings, you win!";
					}
					else if (currentLevel == 338) {
						winningString = "One hug can go a long way!";
					}
					else if (currentLevel == 339) {
						winningString = "The more squeelings you can cheer with a hug, the better!";
					}
					else if (currentLevel == 336 && totalTaps <= threeStarTaps) {
						winningString = "Nice! Coins are used to unlock more levels.";
					}
					else {
						isTutorial = false;
						
						if ( isThreeStars ) {
							winningString = "PERFECT!\nYou earned a coin!\n";
						}
						else if ( totalTaps <= threeStarTaps ) {
							winningString = "PERFECT!\n\n(You already earned a coin on this level)";
						}
						else {
							string wonHugCountText = "Great job!";
							if (totalTaps > threeStarTaps + 1) {
								wonHugCountText = "Good job!";
							}
							
							winningString = wonHugCountText + "\nTo earn a coin, beat this level in " + threeStarTaps + " hugs!\n";
							
							if (threeStarTaps == 1) {
								winningString = wonHugCountText + "\nTo earn a coin, beat this level in " + threeStarTaps + " hug!\n";
							}
							
						}
					}
					
					
					WonLevelText.text = winningString;
					WonLevelCanvas.gameObject.SetActive( true );
					// The panel starts half a screen below and slides up while the reload and menu
					// buttons slide off to either side.
					WonLevelCanvas.transform.Find("Panel").gameObject.GetComponent<RectTransform>().localPosition = new Vector3(0, -Screen.height / 2, 0);
					LeanTween.moveY( WonLevelCanvas.transform.Find("Panel").gameObject, Screen.height / 2, 0.4f ).setEase( LeanTweenType.easeOutCirc );
					
					LeanTween.moveX( reloadButton.GetComponent<RectTransform>(), -Screen.width / 2, 0.4f ).setEase( LeanTweenType.easeOutCirc );
					LeanTween.moveX( menuButton.GetComponent<RectTransform>(), Screen.width / 2, 0.4f ).setEase( LeanTweenType.easeOutCirc );
					
					Dictionary<string, string> flurryParams = new Dictionary<string,string>();
					flurryParams.Add("Won", "True");
					flurryParams.Add("Cluster", LevelSelect.master.currentCluster.ToString() );
					flurryParams.Add("Level", currentClusterIndex.ToString() );
					flurryParams.Add("LevelID", currentLevel.ToString() );
					flurryParams.Add("Failure", string.Empty );
					flurryParams.Add("TotalTaps", totalTaps.ToString() );
					flurryParams.Add("TotalRestarts", totalRestartCount.ToString() );
					flurryParams.Add("StarsLeft", starCount.count.ToString() );
					Prime31.FlurryAnalytics.logEvent("Finished_Level", flurryParams, false);
					
					// Random wins show the rating buttons with all five icons off and hide both
					// navigation buttons until HandleSubmitLevelRating runs.
					if ( randomLevelMode ) {
						WonLevelCanvas.transform.Find("Panel").transform.Find("RatingButtons").gameObject.SetActive(true);
						WonLevelCanvas.transform.Find("Panel").transform.Find("LeftButton").gameObject.SetActive(false);
						WonLevelCanvas.transform.Find("Panel").transform.Find("RightButton").gameObject.SetActive(false);
						
						GameObject[] starIcons = GetStarIcons();
						for (int i = 0; i < starIcons.Length; i++) {
							starIcons[i].SetActive(false);
						}
						
					}
					else {
						WonLevelCanvas.transform.Find("Panel").transform.Find("RatingButtons").gameObject.SetActive(false);
						WonLevelCanvas.transform.Find("Panel").transform.Find("LeftButton").gameObject.SetActive(true);
						WonLevelCanvas.transform.Find("Panel").transform.Find("RightButton").gameObject.SetActive(true);
					}
					
					WonLevelCanvas.transform.Find("Panel").transform.Find("CoinDisplay").gameObject.SetActive( isThreeStars && !isTutorial );
					WonLevelStarDisplay.gameObject.SetActive( !isTutorial );
					WonLevelStarDisplay.SetNumStars(starCount.count, oneStarMode);
					
					LevelSelect.master.VictoryStarCount.gameObject.SetActive(!isTutorial);
					LevelSelect.master.VictoryStarCount.text = ("" + totalCoins);
					
					// Below three stars the retry button appears, and in cluster 1 the next button
					// is hidden except on levels 342 and 337.
					if ( starCount.count < 3 ) {
						RetryButton.gameObject.SetActive(true);
						
						// also make "next" button invisible in some cases
						if ( LevelSelect.master.currentCluster == 1 && currentLevel != 342 && currentLevel != 337 ) {
							WonLevelCanvas.transform.Find("Panel").transform.Find("RightButton").gameObject.SetActive(false);
						}
						else {
							WonLevelCanvas.transform.Find("Panel").transform.Find("RightButton").gameObject.SetActive(true);
						}
						
					}
					else {
						RetryButton.gameObject.SetActive(false);
						WonLevelCanvas.transform.Find("Panel").transform.Find("RightButton").gameObject.SetActive(true);
					}
					
				}
				else if (starCount.count == 0 && !isAllCheered) {
					lost = true;
					
					LostLevelCanvas.transform.Find("Panel").transform.Find("RightButton").gameObject.SetActive( LevelSelect.master.currentCluster != 1 || (currentLevel == 342 || currentLevel == 337) );
					LostLevelText.text = "You've run out of hugs!";
					
					if ( (currentLevel == 342 || currentLevel == 337) ) {
						LostLevelText.text = "If a puzzle is too hard, you can skip ahead any time!\n";
					}
					
					LostLevelCanvas.gameObject.SetActive( true );
					LostLevelCanvas.transform.Find("Panel").gameObject.GetComponent<RectTransform>().localPosition = new Vector3(0, Screen.height * 1.5f, 0);
					LeanTween.moveY( LostLevelCanvas.transform.Find("Panel").gameObject, Screen.height / 2, 0.4f ).setEase( LeanTweenType.easeOutCirc );
					
					LeanTween.moveX( reloadButton.GetComponent<RectTransform>(), -Screen.width / 2, 0.4f ).setEase( LeanTweenType.easeOutCirc );
					LeanTween.moveX( menuButton.GetComponent<RectTransform>(), Screen.width / 2, 0.4f ).setEase( LeanTweenType.easeOutCirc );
					
					Prime31.FlurryAnalytics.endTimedEvent("Lost_Level_Timer");
					
					Dictionary<string, string> flurryParams2 = new Dictionary<string,string>();
					flurryParams2.Add("Won", "False");
					flurryParams2.Add("Cluster", LevelSelect.master.currentCluster.ToString() );
					flurryParams2.Add("Level", currentClusterIndex.ToString() );
					flurryParams2.Add("LevelID", currentLevel.ToString() );
					flurryParams2.Add("Failure", "NoTapsLeft" );
					flurryParams2.Add("TotalTaps", totalTaps.ToString() );
					flurryParams2.Add("TotalRestarts", totalRestartCount.ToString() );
					flurryParams2.Add("StarsLeft", starCount.count.ToString() );
					Prime31.FlurryAnalytics.logEvent("Finished_Level", flurryParams2, false);
					
					PlayEndMusic("Fail");
				}
				else if (isNoStartLeft && !inVictorySequence) {
					lost = true;
					LostLevelText.text = "No more huggable squeelings!";

					if ( currentLevel == 338 ) {
						LostLevelText.text = "You have to cheer up ALL the grumps. Try again!\n";
					}
					
					
					LostLevelCanvas.transform.Find("Panel").transform.Find("RightButton").gameObject.SetActive( LevelSelect.master.currentCluster != 1 || (currentLevel == 342 || currentLevel == 337) );
					
					if ( (currentLevel == 342 || currentLevel == 337) ) {
						LostLevelText.text = "If a puzzle is too hard, you can skip ahead any time!\n";
					}
					
					LostLevelCanvas.gameObject.SetActive( true );
					LostLevelCanvas.transform.Find("Panel").gameObject.GetComponent<RectTransform>().localPosition = new Vector3(0, Screen.height * 1.5f, 0);
					LeanTween.moveY( LostLevelCanvas.transform.Find("Panel").gameObject, Screen.height / 2, 0.4f ).setEase( LeanTweenType.easeOutCirc );
					
					LeanTween.moveX( reloadButton.GetComponent<RectTransform>(), -Screen.width / 2, 0.4f ).setEase( LeanTweenType.easeOutCirc );
					LeanTween.moveX( menuButton.GetComponent<RectTransform>(), Screen.width / 2, 0.4f ).setEase( LeanTweenType.easeOutCirc );
					
					Prime31.FlurryAnalytics.endTimedEvent("Lost_Level_Timer");
					
					Dictionary<string, string> flurryParams2 = new Dictionary<string,string>();
					flurryParams2.Add("Won", "False");
					flurryParams2.Add("Failure", "NoStartPointsLeft" );
					flurryParams2.Add("Cluster", LevelSelect.master.currentCluster.ToString() );
					flurryParams2.Add("Level", currentClusterIndex.ToString() );
					flurryParams2.Add("LevelID", currentLevel.ToString() );
					flurryParams2.Add("TotalTaps", totalTaps.ToString() );
					flurryParams2.Add("TotalRestarts", totalRestartCount.ToString() );
					flurryParams2.Add("StarsLeft", starCount.count.ToString() );
					Prime31.FlurryAnalytics.logEvent("Finished_Level", flurryParams2, false);
					
					PlayEndMusic("Fail");
				}
				else if (needsToFail && !inVictorySequence) {
					lost = true;
					LostLevelText.text = "There's nothing to do!";
					
					LostLevelCanvas.gameObject.SetActive( true );
					
					Dictionary<string, string> flurryParams2 = new Dictionary<string,string>();
					flurryParams2.Add("Won", "False");
					flurryParams2.Add("Failure", "BadLevel" );
					flurryParams2.Add("Cluster", LevelSelect.master.currentCluster.ToString() );
					flurryParams2.Add("Level", currentClusterIndex.ToString() );
					flurryParams2.Add("LevelID", currentLevel.ToString() );
					flurryParams2.Add("TotalTaps", totalTaps.ToString() );
					flurryParams2.Add("TotalRestarts", totalRestartCount.ToString() );
					flurryParams2.Add("StarsLeft", starCount.count.ToString() );
					Prime31.FlurryAnalytics.logEvent("Finished_Level", flurryParams2, false);
					Prime31.FlurryAnalytics.endTimedEvent("Lost_Level_Timer");
					
					PlayEndMusic("Fail");
				}
				
				// Once a tap's spread has finished without a win, star thresholds are rechecked
				// with currentlySpreading false so the exact-count rules apply.
				if (currentlySpreading) {
					if (!isAllCheered || isNoStartLeft) {
						currentlySpreading = false;
						FigureStarsAndTaps();
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Pairs adjacent Grouped hexes at random for idle animation, running at most once every 15
	/// frames.
	/// </summary>
	public void FigureFamilyIdlePartners() {
		// limit us to only running this once per few frames
		if ( (Time.frameCount - lastFamilyPairing) < 15 ) {
			return;
		}
		lastFamilyPairing = Time.frameCount;
		
		List<Hex> candidates = new List<Hex>();
		if ( hexes != null ) {
			for (int x = 0; x < hexes.GetLength(0); x++) {
				for (int y = hexes.GetLength(1) - 1; y >= 0; y--) {
					if ( hexes[x,y] != null && hexes[x,y].type == HexType.Grouped ) {
						// Partners are cleared only on Grouped hexes; a hex that changed type
						// keeps its old value.
						hexes[x,y].familyIdlePartner = null;
						candidates.Add( hexes[x,y] );
					}
				}
			}
		}
		
		Shuffle(candidates);
		candidates.ForEach( delegate (Hex hex) {
			if ( hex.familyIdlePartner == null ) {
				// Shuffling reorders the neighbor list itself, so the order of any hex's neighbors
				// changes over time.
				Shuffle( hex.neighbors );
				hex.neighbors.ForEach( delegate (Hex neighborHex) {
					// Each hex takes the first unpaired Grouped neighbor in shuffled order, so
					// pairs never overlap and some hexes may stay unpaired.
					if ( neighborHex.type == HexType.Grouped && neighborHex.familyIdlePartner == null && hex.familyIdlePartner == null ) {
						hex.familyIdlePartner = neighborHex;
						neighborHex.familyIdlePartner = hex;
					}
				});
			}
		});
	}
	
	/// <summary>
	/// Returns the five rating icons in order Rating0 to Rating4; HandleSubmitLevelRating indexes
	/// them by rating.
	/// </summary>
	private GameObject[] GetStarIcons() {
		return new GameObject[] {
			WonLevelCanvas.transform.Find("Panel").transform.Find("RatingButtons").transform.Find("Rating0").transform.Find("Image").gameObject,
				WonLevelCanvas.transform.Find("Panel").transform.Find("RatingButtons").transform.Find("Rating1").transform.Find("Image").gameObject,
				WonLevelCanvas.transform.Find("Panel").transform.Find("RatingButtons").transform.Find("Rating2").transform.Find("Image").gameObject,
				WonLevelCanvas.transform.Find("Panel").transform.Find("RatingButtons").transform.Find("Rating3").transform.Find("Image").gameObject,
				WonLevelCanvas.transform.Find("Panel").transform.Find("RatingButtons").transform.Find("Rating4").transform.Find("Image").gameObject
		};
	}
	
	/// <summary>
	/// Shows navigation again and lights icons 0 through rating, so rating 2 lights three icons;
	/// the value goes into randRating for NextLevel's upload check.
	/// </summary>
	public void HandleSubmitLevelRating (int rating) {
		Debug.Log("Level Rated: " + rating);
		
		GameObject[] starIcons = GetStarIcons();
		
		WonLevelCanvas.transform.Find("Panel").transform.Find("LeftButton").gameObject.SetActive(true);
		WonLevelCanvas.transform.Find("Panel").transform.Find("RightButton").gameObject.SetActive(true);
		
		for (int i = 0; i < starIcons.Length; i++) {
			starIcons[i].SetActive(false);
		}
		
		for (int i = 0; i <= rating; i++) {
			starIcons[i].SetActive(true);
		}
		
		randRating.rating = rating;
	}
	
	/// <summary>
	/// Handles one touch phase in play mode. A tap on a visible Start hex not in transition starts
	/// a spread and counts a tap; holding on anything else speeds play up, and release restores
	/// curTimeScale.
	/// </summary>
	private void HandleTouch(int touchFingerId, Vector3 touchPosition, TouchPhase touchPhase) {
		Ray ray = mainCam.ScreenPointToRay( touchPosition );
		
		switch ( touchPhase ) {
		case TouchPhase.Ended:
			touchingNothing = false;
			Time.timeScale = curTimeScale;
			AkSoundEngine.SetState("Speed", "Normal");
			break;
		case TouchPhase.Canceled:
			touchingNothing = false;
			Time.timeScale = curTimeScale;
			AkSoundEngine.SetState("Speed", "Normal");
			break;
		case TouchPhase.Moved:
			break;
		case TouchPhase.Began:
			RaycastHit hit;
			if ( Physics.Raycast(ray, out hit) ) {
				Hex hitHex = hit.collider.gameObject.GetComponent<Hex>();			
				
				if ( hitHex != null ) {
					if ( hitHex.type == HexType.Start && !hitHex.inTransition && hitHex.isObfuscated == false ) {
						
						if ( randomLevelMode ) {
							RandRating.hexOrder hexOrder;
							hexOrder.x = hitHex.x;
							hexOrder.y = hitHex.y;
							hexOrder.grouped = currentlySpreading;
							hexOrder.frameCount = Time.frameCount;
							randRating.startOrder.Add(hexOrder);
						}
						
						// A tap on an idle board restarts both tick timers, so the first spread
						// step comes three retract ticks later, about 0.48 s at normal speed.
						if ( !currentlySpreading ) {
		                    growTickTimer = growTickLength;
							retractTickTimer = retractTickLength;
						}
						
						hitHex.TransitionToType( HexType.Spread );
						
						// The first tutorial level (level 1, index 0 of cluster 1) schedules the
						// forced win and starts fireworks at once.
						if ( currentLevel == 1 && currentClusterIndex == 0 && LevelSelect.master.currentCluster == 1 ) {
							StartCoroutine("FirstLevelTutorialDelay");
							tutorialHack_GDCFireworks = true;
						}
						
						ammoLeft--;
						totalTaps++;
						hopsSinceLastTouch = 0;
						currentlySpreading = true;
						addedUndoStep = false;
						// The tap counts toward the current undo step so HandleUndoButton can trim
						// randRating.startOrder.
						if ( startCountSinceUndo.Count >= 1 ) { startCountSinceUndo[startCountSinceUndo.Count - 1] += 1; }
						
						FigureStarsAndTaps();
						
						UpdateStarCountNumbers();
						
						// The first accepted tap reveals the hex hidden at build time.
						if ( currentlyObfuscated != null ) {
							currentlyObfuscated.ToggleObfuscate();
							currentlyObfuscated = null;
						}
					}
					else {
						touchingNothing = true;
					}
				}
				else {
					touchingNothing = true;
				}
			}
			else {
				touchingNothing = true;
			}
			break;
		case TouchPhase.Stationary:
			// Each frame of holding on empty space multiplies the scale by 1.05 while a spread
			// runs without retraction, up to maxTimeScale; about nine frames pass 1.5 and the
			// sound switches to the fast state.
			if (touchingNothing) {
				if (currentlySpreading && !currentlyRetracting && Time.timeScale < maxTimeScale) {
					Time.timeScale *= 1.05f;
					
					if (Time.timeScale > 1.5f) {
						AkSoundEngine.SetState("Speed", "Fast");
					}
				}
			}
			break;
		}
		
	}
	
	/// <summary>
	/// Upper bound for touch speed-up; curTimeScale is the resting scale restored on release and
	/// mode changes.
	/// </summary>
	private float maxTimeScale = 5f;
	private float curTimeScale = 1f;
	
	private List<GameObject> fireworks = new List<GameObject>();
	
	/// <summary>
	/// Spread ticks are counted in retract ticks: growTickTimer drops by one per retract tick and a
	/// spread step runs when it reaches zero.
	/// </summary>
	private int growTickTimer = 3;
	private int growTickLength = 3;
	
	/// <summary>
	/// Seconds between retract ticks; with growTickLength 3 a spread step comes every 0.48 s at
	/// normal speed.
	/// </summary>
	private float retractTickTimer = 0.16f;
	private float retractTickLength = 0.16f;
	
	/// <summary>
	/// Reset to 1.5 divided by the cell count each time a victory sequence starts.
	/// </summary>
	private float victoryTickTimer = 0.08f;
	private float victoryTickLength = 0.08f;
	
	/// <summary>
	/// Counts down in scaled time and is refilled with a random value below 0.5 s after each
	/// firework.
	/// </summary>
	private float fireworkTickTimer = 0.8f;
	
	/// <summary>
	/// Size of the current random board; RerollRandomLevel sets both and reloads reuse them with
	/// the seed in currentLevel.
	/// </summary>
	public int randLevelWidth = 10;
	public int randLevelHeight = 7;
	
	public void ToggleRotate() {
		RotateElements( true );
		
		Debug.Log("isPortrait [" + isPortrait + "]");
	}
	
	/// <summary>
	/// Turns the camera and every hex to match the screen, 90 degrees in portrait, switches the
	/// camera size and resets hex depths so overlapping cells stack correctly.
	/// </summary>
	public void RotateElements( bool animateRotation ) {
		
		isPortrait = Screen.height > Screen.width;
		
		Debug.Log("isPortait[ " + isPortrait + " ]");
		
		float rotAmount = 0f;
		if ( isPortrait) {
			rotAmount = 90f;
			mainCam.orthographicSize = portraitOrthoSize;
		}
		else {
			mainCam.orthographicSize = origOrthoSize;
		}
			
		Debug.Log("" + Screen.width + " x " + Screen.height + "   size: " + mainCam.orthographicSize);
		
		if (animateRotation) {
			LeanTween.rotate(mainCam.gameObject, new Vector3(0,0,rotAmount), 0.2f);
		}
		else {
			mainCam.gameObject.transform.eulerAngles = new Vector3(0,0,rotAmount);
		}
		
		// In portrait this running value gives each column one depth: column 0 uses 500 and then
		// 460, column 1 then drops it to 421 and column 2 to 383.
		int zDepth = 500;
		
		if (hexes != null) {
			
			for (int x = 0; x < hexes.GetLength(0); x++) { 
				// change stacking order for potential icon z coincidence
				for (int y = hexes.GetLength(1) - 1; y >= 0; y--) {
					
					if ( hexes[x,y] == null ) { return; }
					
					if (animateRotation) {
						LeanTween.rotate(hexes[x,y].gameObject, new Vector3(0,0,rotAmount), 0.2f);
					}
					else {
						hexes[x,y].gameObject.transform.Rotate( new Vector3(0,0,rotAmount) );
					}
					
					// Landscape depth is y * 40 + x, so rows stay far apart and columns differ by
					// one unit.
					if (!isPortrait) {
						zDepth = (y * 40) + x;
					}
					
					float extraZOffset = 0f;
					if ( hexes[x,y].type == HexType.Start || hexes[x, y].type == HexType.Goal || hexes[x, y].type == HexType.Shielded || hexes[x, y].type == HexType.Disabler ) {
						extraZOffset -= 20f;
					}
					
					// In portrait even rows sit 20 units nearer the camera, so offset rows overlap
					// consistently once turned.
					if ( isPortrait && y % 2 != 1 ) {
						extraZOffset -= 20f;
					}
					
					hexes[x,y].gameObject.transform.position = new Vector3( hexes[x,y].gameObject.transform.position.x, hexes[x,y].gameObject.transform.position.y, zDepth + extraZOffset );
				}
				if ( isPortrait ) {
					zDepth -= 40 - x;
				}
				
			}
		}
	}
	
	/// <summary>
	/// Lowers the star count as taps pass each threshold. While spreading it reacts to a tap over a
	/// limit; once settled it reacts to reaching a limit exactly, since one more tap would exceed
	/// it. It does nothing during a victory sequence, and after a win only updates the tap text.
	/// </summary>
	private void FigureStarsAndTaps() {
		
		if ( inVictorySequence ) { return; }
		
		SeedsText.text = totalTaps + " HUGS GIVEN";
		
		if ( won ) { return; }
		
		// With limits 3, 4 and 5: the fourth tap calls TransitionStars(2), the fifth
		// TransitionStars(1) and the sixth TransitionStars(0); settling after exactly 3 taps
		// without a win also drops to two stars.
		if (starCount.count > 2 && ((currentlySpreading && totalTaps > threeStarTaps && totalTaps <= twoStarTaps) || (!currentlySpreading && totalTaps == threeStarTaps))) {
			Debug.Log("Only 2 stars left");
			
			starCount.TransitionStars(2);
		}
		else if (starCount.count > 1 && ((currentlySpreading && totalTaps > twoStarTaps && totalTaps <= oneStarTaps) || (!currentlySpreading && totalTaps == twoStarTaps))) {
			Debug.Log("Only 1 star left");
			
			starCount.TransitionStars(1);
		}
		else if (starCount.count > 0 && ((currentlySpreading && totalTaps > oneStarTaps) || (!currentlySpreading && totalTaps == oneStarTaps))) {
			Debug.Log("NO STARS LEFT - GAME OVER!");
			
			starCount.TransitionStars(0);
		}
	}
	
	/// <summary>
	/// Number of consecutive level files found by FigureFilenum.
	/// </summary>
	public static int maxLevels = 0;
	public int twoStarTaps;
	public int oneStarTaps;
	/// <summary>
	/// Taps on the current board; undo restores it as one less and SetStarCounts zeroes it.
	/// </summary>
	private int totalTaps = 0;
	private int tutMsgCount = 0;
	
	
	private int ammoLeft = 3;
	
	/// <summary>
	/// Update ignores input and ticks until a board has been built by one of the loaders.
	/// </summary>
	private bool beenInitialized = false;
	
	private bool won = false;
	private bool lost = false;
	
	public bool inVictorySequence = false;
	private bool finishedVictorySequence = false;
	private bool touchingNothing = false;
	public bool levelHadGoal = false;
	
	private bool currentlySpreading = false;
	private bool currentlyRetracting = false;
	
	private bool randomLevelMode = false;
	public bool isPortrait;
	private float origOrthoSize;
	private float portraitOrthoSize;
	
	/// <summary>
	/// Installs bundled levels if level1.lvl is missing, then finds the first missing level number
	/// among the first 200. Example: level1 to level45 present gives maxLevels 45 and returns 46; 0
	/// if all 200 exist.
	/// </summary>
	public int FigureFilenum() {
		
		if ( !System.IO.File.Exists(levelFolder + "level1.lvl") ) {
			InstallLevelFiles();
		}
		
		int tempCounter = 1;
		for (int i = 0; i < 200; i++) {
			string tempFilename = levelFolder + "level" + tempCounter + ".lvl";
			
			if (!(System.IO.File.Exists(tempFilename))) {
				maxLevels = tempCounter - 1;
				Debug.Log("maxLevels [" + maxLevels + "]");
				return tempCounter;
			}
			
			tempCounter++;
		}
		return 0;
	}

	/// <summary>
	/// Lists the numbers of files in the user folder, newest first by creation time, or ascending
	/// when isSorted is true; names without a number before "lvl" are skipped.
	/// </summary>
	public int[] FigureUserLevels( bool isSorted ) {
		List<int> userLevels = new List<int>();
		
		if ( System.IO.Directory.Exists(levelFolder + "user" + Path.DirectorySeparatorChar) ) {
			DirectoryInfo dir = new DirectoryInfo(levelFolder + "user" + Path.DirectorySeparatorChar);
			FileInfo[] info = dir.GetFiles().OrderByDescending(p => p.CreationTime).ToArray();
			
			for (int i = 0; i < info.Length; i++) {
			    Debug.Log(info[i]);
			    
			    // The dot in the lookahead is not escaped, so it matches any character;
			    // "level12.lvl" gives 12.
			    string number = Regex.Match(info[i].Name, @"\d+(?=.lvl)").Value;
				if (number != string.Empty) {
					userLevels.Add( int.Parse(number) );
				}
			}
		}
		
		if ( isSorted ) {
			userLevels.Sort();
		}
		
		return userLevels.ToArray();
	}

	/// <summary>
	/// Copies bundled text assets levels/level1, levels/level2 and so on into the level folder
	/// until one is missing, overwriting files of the same name; a gap in the numbering stops the
	/// copy.
	/// </summary>
	public void InstallLevelFiles() {
		DirectoryInfo di = new DirectoryInfo( Application.persistentDataPath + Path.DirectorySeparatorChar + "levels" );
		if ( !di.Exists ) { di.Create(); }
		
		int tempCounter = 1;
		TextAsset bindata = (TextAsset) Resources.Load("levels/level" + 1);
		while ( bindata != null ) {
			// Uses levelFolder, which Awake sets, so this must not run before Awake.
			System.IO.File.WriteAllText( levelFolder + "level" + tempCounter + ".lvl", bindata.ToString() );
			
			tempCounter++;
			bindata = (TextAsset) Resources.Load("levels/level" + tempCounter);
		}
	}
	
	private List<string> captionList;
	private int captionIndex;
	
	/// <summary>
	/// Cycles through the shuffled tips, incrementing before reading, so the first tip returned is
	/// at index 1 and index 0 comes after a full cycle; needs Start to have built the list.
	/// </summary>
	public string GetLevelTip() {
		captionIndex++;
		if (captionIndex >= captionList.Count) {
			captionIndex = 0;
		}
		
		return captionList[captionIndex];
	}
	
	/// <summary>
	/// Fisher–Yates shuffle in place; Random.Range(0, n + 1) includes n because the int overload
	/// excludes its upper bound.
	/// </summary>
	public static void Shuffle<T>(IList<T> list) {
		
		int n = list.Count;
		while (n > 1) {
			n--;
			int k = Random.Range(0, n + 1);
			T value = list[k];
			list[k] = list[n];
			list[n] = value;
		}
	}
	
	private DeviceOrientation lastOrientation;
	
	/// <summary>
	/// Per-frame driver: orientation changes, the debug rotate key, victory skipping, input and
	/// ticks in play mode, closing intro dialogs, fireworks and the per-frame flag reset, in that
	/// order.
	/// </summary>
	void Update() {
		
		bool new_isPortrait = Screen.height > Screen.width;
		// Orientation is checked before the initialization gate so the camera turns even with no
		// board built.
		if ( isPortrait != new_isPortrait ) {
			
			isPortrait = Screen.height > Screen.width;
			lastOrientation = Input.deviceOrientation;
			
			RotateElements( true );
		}
		
		if ( Input.GetKeyDown(KeyCode.J) ) {
			ToggleRotate();
		}
		
		if ( !beenInitialized ) {
			return;
		}
		
		if (inVictorySequence && Input.GetMouseButtonDown(0)) {
			QuickFinishVictorySequence();
		}
		
		if (curMode == gameMode.play) {
			
			FigureFamilyIdlePartners();
			foreach(Touch touch in Input.touches) {
				HandleTouch(touch.fingerId, touch.position, touch.phase);
			}
			
			// Mouse emulation runs only without touches, as finger 10; while the button is held
			// both Moved and Stationary are sent each frame, and Moved does nothing.
			if ( Input.touchCount == 0 ) {
				
				if(Input.GetMouseButtonDown(0)) { 
					HandleTouch(10, Input.mousePosition, TouchPhase.Began); 
				} 
				if(Input.GetMouseButton(0)) { 
					HandleTouch(10, Input.mousePosition, TouchPhase.Moved); 
				} 
				if(Input.GetMouseButton(0)) { 
					HandleTouch(10, Input.mousePosition, TouchPhase.Stationary); 
				} 
				if(Input.GetMouseButtonUp(0)) { 
					HandleTouch(10, Input.mousePosition, TouchPhase.Ended); 
				} 
				
			}
			
			
			// tick tock logic 
			float localDeltaTime = Time.deltaTime;
			// Time.deltaTime is already scaled, and above 1 it is multiplied by the scale again;
			// example: scale 2 and a 0.016 s frame give 0.064 s.
			if ( Time.timeScale > 1 ) {
				localDeltaTime *= Time.timeScale;
			}
			
			victoryTickTimer -= localDeltaTime;
			// A loop rather than an if, so several hexes convert in one frame when the tick is
			// shorter than the frame.
			while (inVictorySequence && victoryTickTimer <= 0) {
				victoryTickTimer += victoryTickLength;
				
				ConvertRandomBaseToSpread();
			}
			
			// The retract tick runs first and counts down the spread timer, then the rule check;
			// the spread step runs after, in the same frame, when its counter is done.
			retractTickTimer -= localDeltaTime;
			if (retractTickTimer <= 0) {
                growTickTimer--;
                
				retractTickTimer = retractTickLength;
				DoHexRetractActions();
				CheckVictoryAndFailureConditions();
			}
			
			if (growTickTimer <= 0) {
				growTickTimer = growTickLength;
				DoHexSpreadActions();
			}
			
		}
		
		
		// Holding the mouse button closes the dialog and returns to play or menu per prevMode;
		// from any other previous mode the game stays in intro mode.
		if (curMode == gameMode.intro) {
			if (Input.GetMouseButton(0)) {
				IntroText.gameObject.transform.parent.gameObject.SetActive(false);
				if (prevMode == gameMode.play) {
					curMode = gameMode.play;
					AkSoundEngine.SetState("Pause", "Playing");
				}
				else if (prevMode == gameMode.menu) {
					curMode = gameMode.menu;
				}
			}
		}
		
		
		// Fireworks run on the win screen, during the victory sequence and during the first
		// tutorial's forced win.
		if ( (curMode == gameMode.menu && won) || 
            (curMode == gameMode.play && inVictorySequence) || 
			(tutorialHack_GDCFireworks) ) {
			fireworkTickTimer -= Time.deltaTime;
			if (fireworkTickTimer <= 0) {
				fireworkTickTimer = Random.value * 0.5f;
				DoFirework();
			}
		}
		
		// Runs only after initialization, since the early return above skips it, and hexes must
		// exist by then.
		ResetAllChangedThisFrameFlags();
	}
}
