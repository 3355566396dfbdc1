/*
 * Lays out a horizontally paged level-select screen. Start fills the static AllClusters list with
 * a user-level cluster and six fixed clusters. updateList then places a pooled button for every
 * level of every cluster on one content panel, with clusters two window widths apart. ShowCluster
 * and the arrow methods slide that panel to a cluster, and UpdateScreenText refreshes the header,
 * coins and arrows for it. UpdateScrollSize sizes the panel from FigureFieldDimensions and
 * rebuilds the borders and background. On cluster 0, Mail or Delete mode collects ticked levels,
 * which ConfirmListSelections then e-mails over SMTP or deletes.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using System.IO; // For File and Path

/// <summary>
/// Start stores this instance in the static master, so other scripts reach it through
/// LevelSelect.master only after Start has run.
/// </summary>
public class LevelSelect : MonoBehaviour
{
    public class levelDims
    { // for use in determining width and height of cluster fields
        public int x, y;
    }

    public Canvas levelSelectCanvas, gameCanvas, unlockCanvas;
    public GameObject LockIcons, previousClusterButton, nextClusterButton;
    public RectTransform levelSelectContent;
    public GameObject buttonPrefab;
    public static LevelSelect master;
    public Text ClusterHeader, TotalStarCount, UnlockContent, UnlockStarCount, UnlockStarCost, VictoryStarCount;
    /// <summary>
    /// Index into AllClusters of the cluster on screen; it is written through currentCluster so the
    /// mail and delete buttons follow it.
    /// </summary>
    private int _currentCluster;
    public int clusterIndex;
    public GameObject borderSide;
    public GameObject borderURcorner; // This is the one we are going to count.
    public GameObject borderULcorner; // This is the one we are going to count.
    public GameObject topBorder, botBorder, parallaxBG;
    public GameObject newLevelButtonGroup;
    public RenderTexture borderTexture;
    public RawImage borderImage;
    public GameObject borderCanvas;
    public Camera borderCam;
    public GameObject levelIconTextureGroup;
    /// <summary>
    /// Read by EmailWithAttachment together with smtpPort, with SSL switched on before sending.
    /// </summary>
    public string smtpHost = "smtp.gmail.com";
    public int smtpPort = 587;

    [System.Serializable]
    public class cluster
    {
        public int index;
        public int costToUnlock;
        public int[] levelNumbers;
        public bool isUnlocked; // Set by values in PlayerPrefs
        public string name = "Default";
        /// <summary>
        /// hexToColor drops a 0x or # prefix and reads the first six hex digits as RGB, plus two
        /// more as alpha when exactly eight are given.
        /// </summary>
        public string iconColor = string.Empty; // ie: "0xFFFFFF";
        public string bgColor = string.Empty; // ie: "0xFFFFFF";
        public string headerBGColor = string.Empty; // ie: "0xFFFFFF";
        public string headerFrameColor = string.Empty; // ie: "0xFFFFFF";
        public string introText = string.Empty;
    }

    /// <summary>
    /// Static, so the list outlives this component. Start sets each index from Count just before
    /// Add, so a cluster's index equals its list position, and that is how the rest of the code
    /// looks clusters up.
    /// </summary>
    public static List<cluster> AllClusters = new List<cluster>();

    [HideInInspector]
    public int levelToPlay, clusterIndexToPlay; // is held so that we can load or prompt how to unlock AFTER the ad plays
    /// <summary>
    /// Level file numbers ticked in Mail or Delete mode. AddLevelNumToList does not check for
    /// repeats, while RemoveLevelNumFromList drops every copy. The list is emptied whenever
    /// curState is set to Normal.
    /// </summary>
    [HideInInspector]
    List<int> currentLevelSelections = new List<int>();

    public Image HeaderFrame, HeaderBG;

    /// <summary>
    /// Border pieces created by UpdateScrollSize; all of them are destroyed and recreated on each
    /// call.
    /// </summary>
    List<GameObject> allBorders = new List<GameObject>();
    /// <summary>
    /// Pool of level buttons shared by every cluster, indexed by a running count across clusters in
    /// updateList. Cluster 1's buttons follow cluster 0's, so a change in the user-level count
    /// shifts which slot each later button uses.
    /// </summary>
    public List<GameObject> allButtons = new List<GameObject>();
    const float heightScalerPerButton = 1f, widthScalerPerButton = 1f; // For Width and Height of Content Window sizing
    const int clusterSpace = 2; // number of clusters between our elements - space - between each cluster we put two extra that are invisible
    /// <summary>
    /// Multipliers on content height in HandleParallax: the vignette layer moves at twice the
    /// content height, the background at three quarters.
    /// </summary>
    const float vignetteParallaxOffset = 2f, bgParallaxOffset = 0.75f;

    /// <summary>
    /// Width of the scroll view, two levels up from the content, cached by updateList. ShowCluster
    /// and the arrow methods multiply it by the cluster index, so updateList has to run before
    /// them.
    /// </summary>
    float windowWidth;
    /// <summary>
    /// Aspect seen on the last check; CheckRotation compares it each frame to spot a rotation.
    /// </summary>
    bool isPortrait;

    DeviceOrientation lastOrientation;

    /// <summary>
    /// The backing field is assigned before anything else because ShowToggleButtons reads curState
    /// to choose the checkmark colour for the new mode.
    /// </summary>
    public LevelSelectState curState
    {
        get { return _curState; }
        set
        {
            _curState = value;
            switch (_curState)
            {
                // Leaving a selection mode hides every toggle and the confirm panel and empties
                // the selection, so the next Mail or Delete starts with nothing ticked.
                case LevelSelectState.Normal:
                    ShowToggleButtons(false);
                    deleteButton.transform.Find("buttonFrame").gameObject.GetComponent<RawImage>().color = Color.white;
                    deleteButton.transform.Find("RawImage").gameObject.GetComponent<RawImage>().color = Color.white;
                    mailButton.transform.Find("buttonFrame").gameObject.GetComponent<RawImage>().color = Color.white;
                    mailButton.transform.Find("RawImage").gameObject.GetComponent<RawImage>().color = Color.white;
                    confirmButton.transform.parent.gameObject.SetActive(false);
                    currentLevelSelections.Clear();
                    break;
                // Green marks Mail on its button and, through ShowToggleButtons, on every
                // checkmark; the shared confirm button is relabelled for the action.
                case LevelSelectState.Mail:
                    ShowToggleButtons(true);
                    deleteButton.transform.Find("buttonFrame").gameObject.GetComponent<RawImage>().color = Color.white;
                    deleteButton.transform.Find("RawImage").gameObject.GetComponent<RawImage>().color = Color.white;
                    mailButton.transform.Find("buttonFrame").gameObject.GetComponent<RawImage>().color = Color.green;
                    mailButton.transform.Find("RawImage").gameObject.GetComponent<RawImage>().color = Color.green;
                    confirmButton.transform.parent.gameObject.SetActive(true);
                    confirmButton.transform.Find("Text").GetComponent<Text>().text = "E-MAIL";
                    break;
                // Switching here from Mail keeps the current selections, because only the Normal
                // case clears them.
                case LevelSelectState.Delete:
                    ShowToggleButtons(true);
                    deleteButton.transform.Find("buttonFrame").gameObject.GetComponent<RawImage>().color = Color.red;
                    deleteButton.transform.Find("RawImage").gameObject.GetComponent<RawImage>().color = Color.red;
                    mailButton.transform.Find("buttonFrame").gameObject.GetComponent<RawImage>().color = Color.white;
                    mailButton.transform.Find("RawImage").gameObject.GetComponent<RawImage>().color = Color.white;
                    confirmButton.transform.parent.gameObject.SetActive(true);
                    confirmButton.transform.Find("Text").GetComponent<Text>().text = "DELETE";
                    break;
                // Any other value is logged and the method returns; _curState already holds that
                // value, but the buttons keep their previous look.
                default:
                    Debug.Log("Attempted to set curMode to illegal mode: [" + _curState + "]");
                    return;
            }
        }
    }
    public Button mailButton;
    public Button deleteButton;
    public Button confirmButton;
    LevelSelectState _curState;

    /// <summary>
    /// Mail and delete are offered only on cluster 0, the user levels. Moving to any other cluster
    /// also forces Normal, which clears a selection in progress.
    /// </summary>
    public int currentCluster
    {
        get { return _currentCluster; }
        set
        {
            _currentCluster = value;
            if (value == 0)
            {
                mailButton.gameObject.SetActive(true);
                deleteButton.gameObject.SetActive(true);
            }
            else
            {
                mailButton.gameObject.SetActive(false);
                deleteButton.gameObject.SetActive(false);
                curState = LevelSelectState.Normal;
            }
        }
    }

    /// <summary>
    /// Order matters here. The clusters must exist and currentCluster must point at one before
    /// updateList reads AllClusters[currentCluster]. updateList also sets windowWidth, which
    /// ShowCluster needs to place the panel.
    /// </summary>
    void Start()
    {
        master = this;
        isPortrait = Screen.height > Screen.width;
        // Cluster 0 takes its level numbers from the user levels Gameplay finds, and updateList
        // refills them on every rebuild.
        cluster userLevels = new cluster();
        userLevels.levelNumbers = Gameplay.master.FigureUserLevels(false);
        userLevels.index = AllClusters.Count;
        userLevels.name = "CREATIVE CLEARING";
        userLevels.isUnlocked = true; // Always unlocked
        userLevels.costToUnlock = 5; // costs to unlock
        userLevels.iconColor = "72ED23";
        userLevels.bgColor = "6EF19A";
        userLevels.headerBGColor = "D19233";
        userLevels.headerFrameColor = "FFF8DE";
        AllClusters.Add(userLevels);

        cluster tutorialLevels = new cluster();
        // These are level file numbers; the buttons show only each number's position in this array
        // plus one.
        tutorialLevels.levelNumbers = new int[] { 1, 3, 338, 339, 340, 336, 341, 24, 337, 23, 342, 343 };
        tutorialLevels.index = AllClusters.Count;
        tutorialLevels.name = "LEAFY LESSONS";
        tutorialLevels.isUnlocked = true; // Always unlocked
        tutorialLevels.costToUnlock = 0; // costs to unlock
        tutorialLevels.iconColor = "72ED23";
        tutorialLevels.bgColor = "6EF19A";
        tutorialLevels.headerBGColor = "D19233";
        tutorialLevels.headerFrameColor = "FFF8DE";
        AllClusters.Add(tutorialLevels);

        cluster easyLevels = new cluster();
        easyLevels.levelNumbers = new int[] { 126, 127, 344, 309, 120, 122, 105, 345, 313, 138, 29, 346, 267, 28, 317, 123, 116, 117, 103, 314, 46, 47, 133, 68, 144, 121, 85, 124, 125, 263 };
        easyLevels.index = AllClusters.Count;
        easyLevels.name = "TRANQUIL GROVE";
        // The isUnlocked values set in Start do not last: CheckUnlocks, called from updateList,
        // replaces every one with the PlayerPrefs flag.
        easyLevels.isUnlocked = true; // Always unlocked
        easyLevels.costToUnlock = 5; // costs to unlock
        easyLevels.iconColor = "72ED23";
        easyLevels.bgColor = "6EF19A";
        easyLevels.headerBGColor = "D19233";
        easyLevels.headerFrameColor = "FFF8DE";
        easyLevels.introText = "Now that you've earned enough coins, you can unlock new levels and save the squeelings!";
        AllClusters.Add(easyLevels);

        cluster grumpyLevels = new cluster();
        grumpyLevels.levelNumbers = new int[] { 11, 12, 151, 67, 52, 153, 158, 152, 41, 83, 64, 174, 65, 162, 50, 100, 147, 155, 156, 159, 27, 331, 101, 148, 177, 163, 164, 165, 166, 161 };
        grumpyLevels.index = AllClusters.Count;
        grumpyLevels.name = "MOUNTAIN THICKET";
        // UnlockPrompt and UnlockCluster compare this cost with Gameplay.master.totalCoins.
        grumpyLevels.costToUnlock = 30; // costs to unlock
        grumpyLevels.iconColor = "FF663A";
        grumpyLevels.bgColor = "FFE2B0";
        grumpyLevels.headerBGColor = "F1C247";
        grumpyLevels.headerFrameColor = "FFF8DE";
        grumpyLevels.introText = "Some squeelings are more grumpy than others...";
        AllClusters.Add(grumpyLevels);
        
        cluster napListLevels = new cluster();
        napListLevels.levelNumbers = new int[] { 20, 332, 179, 198, 82, 178, 108, 110, 104, 95, 188, 191, 107, 32, 203, 206, 111, 215, 187, 202, 180, 217, 207, 184, 54, 181, 196, 218, 212, 204 };
        napListLevels.index = AllClusters.Count;
        napListLevels.name = "DREAMWOOD";
        napListLevels.costToUnlock = 30; // costs to unlock
        napListLevels.iconColor = "34D6ED";
        napListLevels.bgColor = "C4BFFF";
        napListLevels.headerBGColor = "A847F1";
        napListLevels.headerFrameColor = "FFF8DE";
        napListLevels.introText = "Sometimes naptime isn't optional.";
        AllClusters.Add(napListLevels);
        
        cluster gangLevels = new cluster();
        gangLevels.levelNumbers = new int[] { 333, 334, 283, 56, 300, 69, 220, 70, 279, 285, 31, 251, 106, 239, 51, 237, 102, 286, 280, 236, 221, 231, 248, 232, 230, 49, 227, 234, 233, 226 };
        gangLevels.index = AllClusters.Count;
        gangLevels.name = "ETERNAL AUTUMN"; // this is the name beside the lock
        gangLevels.costToUnlock = 30; // costs to unlock
        gangLevels.iconColor = "EDBD23";
        gangLevels.bgColor = "C4F16E";
        gangLevels.headerBGColor = "D16433";
        gangLevels.headerFrameColor = "FFF8DE";
        gangLevels.introText = "Here we find a group of Squeelings joined at the fur.";
        AllClusters.Add(gangLevels);

        cluster drippyLevels = new cluster();
        drippyLevels.levelNumbers = new int[] { 18, 335, 57, 61, 303, 26, 78, 299, 308, 301, 294, 293, 250, 94, 302, 42, 259, 244, 30, 326, 40, 53, 58, 93, 325, 90, 295, 272, 76, 96 };
        drippyLevels.index = AllClusters.Count;
        drippyLevels.name = "FROZEN FOREST";
        drippyLevels.costToUnlock = 30; // costs to unlock
        drippyLevels.iconColor = "EAED34";
        drippyLevels.bgColor = "6ECBF1";
        drippyLevels.headerBGColor = "3396D1";
        drippyLevels.headerFrameColor = "FFF8DE";
        drippyLevels.introText = "Squeelings in this neck of the woods aren't always the quickest of the bunch.";
        AllClusters.Add(drippyLevels);

        currentCluster = 1; // start at the tutorial levels
        // Building the buttons before ShowCluster gives windowWidth a value before the panel is
        // positioned; no intro is shown on start.
        updateList();
        ShowCluster(currentCluster, false);
    }

    /// <summary>
    /// Rebuilds every isUnlocked flag from PlayerPrefs. A missing key reads as 0, so any cluster
    /// other than 0 and 1 stays locked until UnlockCluster has saved its flag.
    /// </summary>
    public void CheckUnlocks()
    {
        // The first two clusters are always unlocked
        PlayerPrefs.SetInt("Cluster0Unlocked", 1);
        // Writing these keys first means clusters 0 and 1 read as unlocked in the loop below, even
        // on a fresh install.
        PlayerPrefs.SetInt("Cluster1Unlocked", 1);
        PlayerPrefs.Save();

        AllClusters.ForEach((cluster thisCluster) =>
        {
            if (PlayerPrefs.GetInt("Cluster" + thisCluster.index + "Unlocked") == 1)
            {
                thisCluster.isUnlocked = true;
            }
            else
                thisCluster.isUnlocked = false;
        });
    }

    /// <summary>
    /// For example "#FF8000" becomes r 255, g 128, b 0 with alpha 255. "0xFF800080" also sets alpha
    /// to 128. A string shorter than six digits makes Substring throw.
    /// </summary>
    public static Color hexToColor(string hex)
    {
        hex = hex.Replace("0x", String.Empty);
        hex = hex.Replace("#", String.Empty);
        byte a = 255;
        byte r = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
        byte g = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
        byte b = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
        if (hex.Length == 8)
        { // if we supply alpha, then use it, else A of 255
            a = byte.Parse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
        }
        return new Color32(r, g, b, a);
    }

    /// <summary>
    /// Rebuilds the whole panel. It reloads unlock flags and user levels, then positions a button
    /// for every level of every cluster, reusing pooled buttons where it can. It finishes with
    /// UpdateScreenText for the current cluster.
    /// </summary>
    public void updateList()
    {

        const float heightScaler = 1f;
        const float widthScaler = 1f;

        CheckUnlocks();

        Gameplay.master.FigureFilenum(); // user-cluster uses OnStart to figure levels
        // Refreshing cluster 0 here picks up user levels created or deleted since the last
        // rebuild.
        AllClusters[0].levelNumbers = Gameplay.master.FigureUserLevels(false);
        int curLevelNum = 0, curClusterEntryLength = AllClusters[currentCluster].levelNumbers.Length;
        // Height of one row is the button plus its name label, scaled. Row r is placed at
        // yPosition minus fieldHeight times (r + 1), so row 0 already sits one full row below the
        // top offset.
        float fieldHeight = (buttonPrefab.GetComponent<RectTransform>().rect.height + buttonPrefab.transform.Find("LevelNameText").GetComponent<RectTransform>().rect.height) * buttonPrefab.GetComponent<RectTransform>().localScale.y * heightScaler;
        float buttonWidth = buttonPrefab.GetComponent<RectTransform>().rect.width * buttonPrefab.GetComponent<RectTransform>().lossyScale.x * widthScaler;


        for (int clusterIndex = 0; clusterIndex < AllClusters.Count; clusterIndex++)
        {
            // Only fieldDims[0], the first-row button count, is used for centring. The row count
            // in fieldDims[1] sizes the scroll area once per cluster, and UpdateScreenText redoes
            // that for the current cluster at the end.
            int[] fieldDims = FigureFieldDimensions(clusterIndex, 0);
            UpdateScrollSize(fieldDims[1]);

            windowWidth = levelSelectContent.gameObject.transform.parent.parent.GetComponent<RectTransform>().rect.width;

            // Centres the first row. For example, with a 1000 wide window, 200 wide buttons and 4
            // in the row: (1000 - 800) / 2 + 25 = 125.
            float topRowLeftButtonPos = (windowWidth - (fieldDims[0] * buttonWidth)) / 2 + buttonWidth / 8; // where first button starts
            // Rows start 3% of the screen height below the top of the content.
            float yPosition = Screen.height * -0.03f;
            float curPosition = 0;
            int curRow = 0;
            int curButton = 0;

            if (clusterIndex == 0)
            { // This cluster is for user-built levels...
                // position our quick-swipe Landing button - no need to create a new one, it's set locally
                newLevelButtonGroup.transform.localPosition = new Vector3(windowWidth / 2, yPosition - fieldHeight * (curRow + 1));
                newLevelButtonGroup.GetComponentInChildren<Button>().GetComponentInChildren<Text>().raycastTarget = false;
                curRow = 1; // start the other levels on the next line
            } // end of clusterIndex == 0 if clause.

            // Gather the level icon sprites
            List<Sprite> iconTextures = new List<Sprite>();
            // Icon sprites are read from the SpriteRenderers of this group's children, in child
            // order, for each cluster on each rebuild.
            int iconCount = levelIconTextureGroup.transform.childCount;
            for (int i = 0; i < iconCount; i++)
            {
                // Hack us the icon's spriteRenderer sprite...
                Sprite curTexture = levelIconTextureGroup.transform.GetChild(i).GetComponent<SpriteRenderer>().sprite;
                iconTextures.Add(curTexture);
            }

            for (int levelIndex = 0; levelIndex < AllClusters[clusterIndex].levelNumbers.Length; levelIndex++)
            {
                int levelNum = AllClusters[clusterIndex].levelNumbers[levelIndex];
                // Instantiate Button
                GameObject levelButton;
                // An existing slot is reused. Otherwise a new button is instantiated and appended,
                // so the pool only grows.
                if (allButtons.Count > curLevelNum && allButtons[curLevelNum] != null)
                { // this button exists and we should be able to just use it
                    levelButton = allButtons[curLevelNum];
                }
                else
                { // this button does NOT yet exist, so it is made
                    levelButton = Instantiate(buttonPrefab);
                    allButtons.Add(levelButton);
                }
                // Counts across all clusters, giving each button a stable pool slot in the order
                // clusters and levels are visited.
                curLevelNum++;

                // Icons cycle by position: with 5 sprites, positions 0, 5 and 10 share the first
                // sprite.
                levelButton.GetComponent<Image>().overrideSprite = iconTextures[(levelIndex % iconTextures.Count)];
                levelButton.GetComponent<Image>().SetNativeSize();
                // Color Handling for main level button
                ColorBlock cb = levelButton.GetComponent<Button>().colors;
                int stars = PlayerPrefs.GetInt("Level" + levelNum + "Stars");
                Color starLess = hexToColor(AllClusters[clusterIndex].iconColor);
                // The pressed shade is the icon colour scaled to 70%; a channel of 1.0 becomes 0.7
                // while alpha stays 1.
                float starLessMult = 0.7f;
                Color starMore = new Color(starLess.r * starLessMult, starLess.g * starLessMult, starLess.b * starLessMult, 1);
                cb.normalColor = starLess;
                cb.highlightedColor = starLess;
                cb.pressedColor = starMore;
                levelButton.GetComponent<Button>().colors = cb;

                // Levels with no stars swap the two shades: the darker one is shown at rest and
                // the icon colour on press, so unplayed levels look dimmer.
                if (stars <= 0)
                {
                    cb.normalColor = starMore;
                    cb.highlightedColor = starMore;
                    cb.pressedColor = starLess;
                    levelButton.GetComponent<Button>().colors = cb;
                }

                // Position it and set the Button script
                levelButton.GetComponent<LevelSelectButton>().LevelNum = levelNum;
                // ClusterIndex receives the level's position inside its cluster, not the cluster's
                // index.
                levelButton.GetComponent<LevelSelectButton>().ClusterIndex = levelIndex;
                levelButton.GetComponent<LevelSelectButton>().starUI.SetNumStars(stars, Gameplay.master.oneStarMode);
                // Cluster 0 also shows the real file number in the name text below, since user
                // levels have no other name.
                levelButton.transform.Find("LevelNumText").GetComponent<Text>().text = (levelIndex + 1).ToString(); // That's so the player need not know the actual level file number
                if (clusterIndex == 0)
                { // User-made levels, hide LevelText and StarDisplay
                    levelButton.transform.Find("LevelNameText").GetComponent<Text>().text = "Level " + AllClusters[clusterIndex].levelNumbers[levelIndex];
                    levelButton.transform.Find("StarDisplay").gameObject.SetActive(false);
                }
                else
                {
                    levelButton.transform.Find("LevelNameText").GetComponent<Text>().text = string.Empty;
                    levelButton.transform.Find("StarDisplay").gameObject.SetActive(true);
                    // A level is open when its cluster is unlocked, or when it is position 0 or 1
                    // in a cluster with index below 7. Cluster 0 never reaches this branch and
                    // shows no lock.
                    if (AllClusters[clusterIndex].isUnlocked || ((levelIndex == 0 || levelIndex == 1) && clusterIndex < 7))
                        // The first two levels of each cluster are always open.
                        levelButton.transform.Find("LockIcon").gameObject.SetActive(false);
                    else
                        levelButton.transform.Find("LockIcon").gameObject.SetActive(true);
                }
                // The first Text found in the button stops catching pointer raycasts.
                levelButton.GetComponentInChildren<Text>().raycastTarget = false;

                // Passing false keeps the local values rather than the world position, so the
                // localPosition set below is measured inside the content panel.
                levelButton.transform.SetParent(levelSelectContent.transform, false);
                // Top Row Shenanaguns - detect for sizes and move down...
                curPosition = curButton * buttonWidth;
                // Wraps when the next button plus 20% of a width would reach the window edge. With
                // a 1000 window and 200 buttons, positions 0, 200, 400 and 600 fit. The fifth
                // button, at 800, fails (800 + 240 >= 1000), so it starts the next row at 0 and
                // the one after it lands at 200.
                if (curPosition + (buttonWidth * 1.2f) >= windowWidth)
                {
                    curRow++;
                    curButton = 1;
                    curPosition = 0;
                }
                else
                {
                    curButton++;
                }

                // Each cluster is shifted by windowWidth × clusterIndex × 2 and then nudged right
                // by 2/5 of a button. For example, cluster 3 in a 1000 window starts 6000 to the
                // right, which matches ShowCluster moving the content to -6000.
                levelButton.transform.localPosition = new Vector3(topRowLeftButtonPos + curPosition + (windowWidth * clusterIndex * clusterSpace) + (buttonWidth * 2 / 5), yPosition - fieldHeight * (curRow + 1));
            }
        }
        // Per-cluster UpdateScrollSize calls in the loop left the sizes for the last cluster; this
        // resets them for the cluster on screen.
        UpdateScreenText();
    }

    /// <summary>
    /// Jumps straight to a cluster without animation. The intro dialog appears only when asked for,
    /// when the cluster has intro text and when the PlayerPrefs key shows it has not been seen.
    /// </summary>
    public void ShowCluster(int clusterToShow, bool showIntro)
    {
        currentCluster = clusterToShow;
        float endPos = -(currentCluster * windowWidth * clusterSpace);
        // A zero duration places the content at once: top of the scroll, and the cluster's strip
        // at the left edge.
        LeanTween.moveLocalY(levelSelectContent.gameObject, 0, 0);
        LeanTween.moveLocalX(levelSelectContent.gameObject, endPos, 0);

        if (PlayerPrefs.HasKey("SeenClusterIntro" + clusterToShow) == false && AllClusters[currentCluster].introText != string.Empty && showIntro)
        {
            Gameplay.master.DisplayIntroDialog(AllClusters[currentCluster].introText);
            // Deactivating then reactivating the popup canvas runs OnDisable and OnEnable on its
            // components again after the dialog text is set.
            Gameplay.master.PopupCanvas.gameObject.SetActive(false);
            Gameplay.master.PopupCanvas.gameObject.SetActive(true);
            // The key is saved right away, so the intro shows once per cluster across sessions.
            PlayerPrefs.SetInt("SeenClusterIntro" + clusterToShow, 1);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Pressing the active mode's button again returns to Normal; pressing it from Delete switches
    /// straight to Mail.
    /// </summary>
    public void ToggleMailState()
    {
        if (curState != LevelSelectState.Mail)
            curState = LevelSelectState.Mail;
        else
            curState = LevelSelectState.Normal;
    }

    /// <summary>
    /// Mirrors ToggleMailState; moving between Mail and Delete keeps ticked levels, because only
    /// Normal clears them.
    /// </summary>
    public void ToggleDeleteState()
    {
        if (curState != LevelSelectState.Delete)
            curState = LevelSelectState.Delete;
        else
            curState = LevelSelectState.Normal;
    }

    /// <summary>
    /// Walks every pooled button, including ones in clusters not on screen, and shows or hides its
    /// Toggle child.
    /// </summary>
    public void ShowToggleButtons(bool isVisible)
    {
        allButtons.ForEach((GameObject levelButton) =>
        {
            levelButton.transform.Find("Toggle").gameObject.SetActive(isVisible);
            // In Normal no colour is set, so hidden checkmarks keep the last mode's colour.
            if (curState == LevelSelectState.Mail)
            {
                levelButton.transform.Find("Toggle").transform.Find("Background").transform.Find("Checkmark").GetComponent<Image>().color = Color.green;
            }
            if(curState == LevelSelectState.Delete)
            {
                levelButton.transform.Find("Toggle").transform.Find("Background").transform.Find("Checkmark").GetComponent<Image>().color = Color.red;
            }
        });
    }

    public void AddLevelNumToList(int listLevelNum)
    {
        currentLevelSelections.Add(listLevelNum);
    }
    public void RemoveLevelNumFromList(int listLevelNum)
    {
        // Removes every matching entry, which undoes any repeated adds for the same level.
        currentLevelSelections.RemoveAll((int item) => { return item == listLevelNum; });
    }

    /// <summary>
    /// Acts on the mode in effect. In Normal nothing happens, and the selection is not cleared
    /// here.
    /// </summary>
    public void ConfirmListSelections()
    {
        if (curState == LevelSelectState.Mail)
        {
            // Loading mode covers the wait while the coroutine runs. The coroutine is started by
            // its name string, so renaming EmailWithAttachment would stop it starting.
            Gameplay.master.curMode = Gameplay.gameMode.loading;
            StartCoroutine("EmailWithAttachment");
        }
        if (curState == LevelSelectState.Delete)
        {
            DeleteLevels();
        }
    }

    /// <summary>
    /// Deletes each selected user level file, rebuilds the panel so cluster 0 drops them, and only
    /// then returns to Normal, which empties the selection.
    /// </summary>
    public void DeleteLevels()
    {
        currentLevelSelections.ForEach((int selectedLevel) =>
        {
            // The path is levelFolder, then "user", then the separator, then level<number>.lvl.
            // File.Delete does not throw when the file is already gone.
            File.Delete(Gameplay.levelFolder + "user" + Path.DirectorySeparatorChar + "level" + selectedLevel + ".lvl");
        });
        updateList();
        curState = LevelSelectState.Normal;
    }

    /// <summary>
    /// Runs on the main thread as a coroutine. It builds one message with every selected level file
    /// that exists, sends it, and then restores the previous game mode and Normal state.
    /// </summary>
    IEnumerator EmailWithAttachment()
    {
        // A full second passes in loading mode before any mail work starts.
        yield return new WaitForSeconds(1f);

        System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage();
        mail.From = new System.Net.Mail.MailAddress("level-submissions@studio.example");
        mail.To.Add("level-submissions@studio.example");
        mail.Bcc.Add("developer@studio.example");
        // The subject carries the device advertising ID so submissions can be told apart.
        mail.Subject = "Squeelings Levels from [" + Main.deviceAdvertID + "]";
        mail.Body = "Attached";
        currentLevelSelections.ForEach((int selectedLevel) =>
        {
            // Expect all files from user-dir always
            string attachmentLocation = Gameplay.levelFolder + "user" + Path.DirectorySeparatorChar + "level" + selectedLevel + ".lvl";

            // Missing files are logged and skipped, so the message can go out with fewer
            // attachments than selections, or with none.
            if (File.Exists(attachmentLocation))
            {
                // Attached as generic binary with the file's own creation, write and access times
                // copied into the content disposition.
                System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(attachmentLocation, System.Net.Mime.MediaTypeNames.Application.Octet);
                System.Net.Mime.ContentDisposition disposition = attachment.ContentDisposition;
                disposition.CreationDate = File.GetCreationTime(attachmentLocation);
                disposition.ModificationDate = File.GetLastWriteTime(attachmentLocation);
                disposition.ReadDate = File.GetLastAccessTime(attachmentLocation);
                mail.Attachments.Add(attachment);
            }
            else
            {
                Debug.Log("FILE NOT FOUND: " + attachmentLocation);
            }
        });

        // SmtpClient.Send is synchronous, so the frame stalls until the server answers or the send
        // fails.
        System.Net.Mail.SmtpClient smtpServer = new System.Net.Mail.SmtpClient(smtpHost);
        smtpServer.Port = smtpPort;
        smtpServer.EnableSsl = true;
        try
        {
            smtpServer.Send(mail);
        }
        catch (System.Exception e)
        {
            Debug.LogException(e); // a failed send still ends the loading below
        }
        finally
        {
            mail.Dispose(); // closes the attached level files
        }
        // Waits one frame before leaving loading mode.
        yield return null;

        // Done emailing, let's pop back to level-edit.
        Gameplay.master.curMode = Gameplay.master.prevMode;
        // Normal also empties the selection list, whether or not the send succeeded.
        curState = LevelSelectState.Normal;
    }

    /// <summary>
    /// Slides one cluster forward in two steps. In the first 0.1 s the panel moves one window
    /// width, into the empty gap between clusters, and UpdateScreenText runs. After that it eases
    /// to the new cluster's position. For example, from cluster 1 in a 1000 window: -2000 to -3000,
    /// then to -4000.
    /// </summary>
    public void NextCluster()
    {
        // At the last cluster nothing happens; currentCluster's setter then hides or shows mail
        // and delete for the new index.
        if (currentCluster < (AllClusters.Count - 1))
        {
            AkSoundEngine.SetSwitch("UI", "Next_Page", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
            AkSoundEngine.PostEvent("UI", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
            currentCluster++;
            float endPos = -(currentCluster * windowWidth * clusterSpace);
            LeanTween.moveLocalX(levelSelectContent.gameObject, (levelSelectContent.gameObject.transform.localPosition.x - windowWidth), 0.1f).setOnComplete(UpdateScreenText);
            // These two tweens wait out the first 0.1 s slide, then reset vertical scroll and ease
            // to the exact cluster position, so drift from the relative first step is corrected.
            LeanTween.moveLocalY(levelSelectContent.gameObject, 0, 0).setDelay(0.1f);
            LeanTween.moveLocalX(levelSelectContent.gameObject, endPos, 0.1f).setEase(LeanTweenType.easeOutCirc).setDelay(0.1f);
        }
    }

    /// <summary>
    /// Mirrors NextCluster in the other direction. The method allows reaching cluster 0, but
    /// UpdateScreenText disables the previous arrow on clusters 0 and 1.
    /// </summary>
    public void PreviousCluster()
    {
        if (currentCluster > 0)
        {
            AkSoundEngine.SetSwitch("UI", "Previous_Page", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
            AkSoundEngine.PostEvent("UI", UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
            currentCluster--;
            float endPos = -(currentCluster * windowWidth * clusterSpace);
            LeanTween.moveLocalX(levelSelectContent.gameObject, (levelSelectContent.gameObject.transform.localPosition.x + windowWidth), 0.1f).setOnComplete(UpdateScreenText);
            LeanTween.moveLocalY(levelSelectContent.gameObject, 0, 0).setDelay(0.1f);
            LeanTween.moveLocalX(levelSelectContent.gameObject, endPos, 0.1f).setEase(LeanTweenType.easeOutCirc).setDelay(0.1f);
        }
    }
    /// <summary>
    /// Fills the unlock dialog for the cluster on screen and remembers which level was tapped. The
    /// clusterIndex argument is only stored; the cost shown comes from currentCluster.
    /// </summary>
    public void UnlockPrompt(int levelNum, int clusterIndex)
    {
        UnlockStarCount.text = "This level is locked.\n\nYou have " + Gameplay.master.totalCoins + " coins.\nFor " + AllClusters[currentCluster].costToUnlock + " coins, you can unlock ALL the levels in this cluster.\n\n";
        // Equal coins count as enough: 30 coins for a cost of 30 shows the unlock offer.
        if (AllClusters[currentCluster].costToUnlock <= Gameplay.master.totalCoins)
        {
            UnlockStarCost.text = "UNLOCK - " + AllClusters[currentCluster].costToUnlock + " COINS";
        }
        else
        {
            UnlockStarCost.text = "NOT ENOUGH COINS";
        }
        unlockCanvas.gameObject.SetActive(true);
        // Kept for the ad flow, so the level can be loaded or the prompt shown again after the ad.
        levelToPlay = levelNum;
        clusterIndexToPlay = clusterIndex;
    }

    /// <summary>
    /// Closes the prompt only; levelToPlay and clusterIndexToPlay stay set.
    /// </summary>
    public void WatchAd()
    {
        RemoveUnlockPrompt();
    }

    /// <summary>
    /// With enough coins, the cost is deducted and saved and the cluster flag stored. For example,
    /// 40 coins and a cost of 30 leave 10. The list is rebuilt and the prompt closed either way.
    /// </summary>
    public void UnlockCluster()
    { // Spend coins to unlock the current cluster
        if (Gameplay.master.totalCoins >= AllClusters[currentCluster].costToUnlock)
        {
            Gameplay.master.totalCoins -= AllClusters[currentCluster].costToUnlock;
            AllClusters[currentCluster].isUnlocked = true;
            // Both values are saved before updateList, because its CheckUnlocks reloads every
            // isUnlocked from PlayerPrefs and would otherwise lock the cluster again.
            PlayerPrefs.SetInt("TotalCoins", Gameplay.master.totalCoins);
            PlayerPrefs.SetInt("Cluster" + currentCluster + "Unlocked", 1);
            PlayerPrefs.Save();
        }
        updateList();
        RemoveUnlockPrompt();
    }

    public void RemoveUnlockPrompt()
    {
        unlockCanvas.gameObject.SetActive(false);
    }

    /// <summary>
    /// Refreshes everything tied to the current cluster: header name and colours, cluster lock
    /// icon, coin count, scroll size and background, unlock dialog text and arrow state.
    /// NextCluster and PreviousCluster call it once their first slide ends.
    /// </summary>
    public void UpdateScreenText()
    {
        ClusterHeader.text = AllClusters[currentCluster].name;
        HeaderBG.color = hexToColor(AllClusters[currentCluster].headerBGColor);
        HeaderFrame.color = hexToColor(AllClusters[currentCluster].headerFrameColor);
        if (AllClusters[currentCluster].isUnlocked)
        {
            LockIcons.gameObject.SetActive(false);
        }
        else
        {
            LockIcons.gameObject.SetActive(true);
        }
        TotalStarCount.text = "Your coins: " + Gameplay.master.totalCoins;
        UpdateScrollSize(FigureFieldDimensions(currentCluster, 0)[1]);
        // This longer text, which mentions ads, replaces whatever UnlockPrompt last wrote.
        UnlockStarCount.text = "This level is locked.\n\nYou have " + Gameplay.master.totalCoins + " coins.\nFor " + AllClusters[currentCluster].costToUnlock + " coins, you can unlock ALL the levels in this cluster.\n\n\nOr, enable advertisements on\nthis level and play for free.\n";
        UnlockStarCost.text = "UNLOCK - " + AllClusters[currentCluster].costToUnlock + " COINS";

        if (currentCluster > 1)
        { // We have at least one unlocked prior cluster (others might be locked - those can be accessed by next, not previous arrows)
            previousClusterButton.GetComponent<Button>().interactable = true;
        }
        else
            previousClusterButton.GetComponent<Button>().interactable = false;

        if (currentCluster < AllClusters.Count - 1)
        { // We have at least one next cluster
            nextClusterButton.GetComponent<Button>().interactable = true;
        }
        else
            nextClusterButton.GetComponent<Button>().interactable = false;
    }

    /// <summary>
    /// Walks the cluster's levels with the same wrap rule as updateList. It returns [0] as the
    /// button count of the row holding clusterLevelNum and [1] as the row count. For example, 30
    /// levels at 4 per row wrap at positions 3, 7 … 27, giving 7 wraps and 8 rows. An empty cluster
    /// returns 0 and 1.
    /// </summary>
    public int[] FigureFieldDimensions(int clusterNum, int clusterLevelNum)
    { // return x = width, y = height to be used in CalculateContentSize...
        int[] fieldDims = new int[2];
        bool saveThisPosition = false;
        int curFieldWidth = 1, curFieldHeight = 1;
        float curPosition = 0;

        float buttonWidth = (buttonPrefab.GetComponent<RectTransform>().rect.width) * buttonPrefab.GetComponent<RectTransform>().localScale.x * widthScalerPerButton;

        for (int levelIndex = 0; levelIndex < AllClusters[clusterNum].levelNumbers.Length; levelIndex++) 
        {
            // Read again on every pass from the scroll view's rect; this local hides the cached
            // field.
            float windowWidth = levelSelectContent.gameObject.transform.parent.parent.GetComponent<RectTransform>().rect.width;
            curPosition = curFieldWidth * buttonWidth;
            // Determine field height
            // level's button position is curFieldWidth * buttonWidth
            if (levelIndex == clusterLevelNum)
            {
                // From the target level on, the width is recorded until its row wraps, so [0] ends
                // as that row's last width. In a 4-button row that is 4, or fewer when the levels
                // run out first.
                saveThisPosition = true;
            }
            if (saveThisPosition)
            {
                fieldDims[0] = curFieldWidth;
            }

            // The wrapping level itself is counted in the current row; the next level starts a new
            // row at width 1.
            if (curPosition + (buttonWidth * 1.2f) >= windowWidth)
            {
                if (saveThisPosition)
                {
                    saveThisPosition = false;
                }
                curFieldHeight++;
                curFieldWidth = 1;
            }
            else
            {
                curFieldWidth++;
            }
        }
        fieldDims[1] = curFieldHeight;
        return fieldDims;
    }

    /// <summary>
    /// Shifts the vignette and background by how far the input is below 1, scaled by content
    /// height. With content 1600 high and input y 0.25, the vignette moves to 0.75 × 1600 × 2 =
    /// 2400. At input y 1 the background returns to the base position UpdateScrollSize sets.
    /// </summary>
    public void HandleParallax(Vector2 inputLoc)
    {
        borderCanvas.transform.localPosition = new Vector2(0, (1 - inputLoc.y) * levelSelectContent.sizeDelta.y * vignetteParallaxOffset);
        parallaxBG.transform.localPosition = new Vector2(0, (1 - inputLoc.y) * levelSelectContent.sizeDelta.y * bgParallaxOffset - ((parallaxBG.GetComponent<RectTransform>().sizeDelta.y * bgParallaxOffset) / 2));
    }

    /// <summary>
    /// Sizes the scroll content to numElements rows and sizes and colours the background. It then
    /// destroys and rebuilds every border piece and the border render texture to fit. For example,
    /// 8 rows of a 150 high button plus a 50 high label at scale 1 give 1600.
    /// </summary>
    public void UpdateScrollSize(int numElements)
    {
        float contentDimY = numElements * heightScalerPerButton * (buttonPrefab.GetComponent<RectTransform>().rect.height + buttonPrefab.transform.Find("LevelNameText").GetComponent<RectTransform>().rect.height) * buttonPrefab.GetComponent<RectTransform>().localScale.y;
        levelSelectContent.sizeDelta = new Vector2(0, contentDimY);

        // The doubled height is used only below, to place the bottom edge of the borders.
        contentDimY *= 2;
        float fullHeightContent = levelSelectContent.sizeDelta.y;
        // The background is at least two screens tall even for a short cluster.
        if (fullHeightContent < Screen.height)
        {
            fullHeightContent = Screen.height;
        }

        parallaxBG.GetComponent<RectTransform>().sizeDelta = new Vector2(0, fullHeightContent * 2);
        // Starts the background lifted by half its height times 0.75, the same offset
        // HandleParallax gives at input y 1.
        parallaxBG.transform.localPosition = new Vector2(0, -((parallaxBG.GetComponent<RectTransform>().sizeDelta.y * bgParallaxOffset) / 2));
        // Colours the background from the current cluster, whichever cluster numElements was
        // computed for.
        parallaxBG.GetComponent<Image>().color = hexToColor(AllClusters[currentCluster].bgColor);

        // Uses xMax of the scroll view's rect rather than its width; border x positions below run
        // from 0 to twice this value.
        float windowWidth = levelSelectContent.gameObject.transform.parent.parent.GetComponent<RectTransform>().rect.xMax;
        float maxY; // for our borders...
        // Half of the content parent's xMax and half of its negated yMin; each border position is
        // offset by these.
        float borderX = levelSelectContent.gameObject.transform.parent.GetComponent<RectTransform>().rect.xMax / 2;
        float borderY = -levelSelectContent.gameObject.transform.parent.GetComponent<RectTransform>().rect.yMin / 2;
        /// scale our borders
        maxY = levelSelectContent.gameObject.transform.parent.GetComponent<RectTransform>().rect.yMin - contentDimY;
        // Borders span from 0 down to maxY, the parent's yMin minus the doubled content height.
        float minY = 0;

        if (allBorders.Count > 0)
        {
            allBorders.ForEach((GameObject borderPiece) =>
            {
                Destroy(borderPiece);
            });
            allBorders.Clear();
        }

        if (borderCam.targetTexture != null) // IMPORTANT! Create a new one each time so that we can have a resolution "snapshot"
        {
            Destroy(borderCam.targetTexture);
            borderCam.targetTexture.Release();
        }
        // A fresh texture at the current screen size gives the border camera the new resolution
        // after a rotation.
        RenderTexture borderTexture = new RenderTexture(Screen.width, Screen.height, 16);
        borderTexture.Create();
        borderCam.targetTexture = borderTexture;
        borderImage.texture = borderTexture;

        //// BORDER CODE ////
       
        for (int i = 0; i < 4; i++)
        { // Corners
            // Corners: odd i uses the upper-left piece on the left side (sign -1) and even i the
            // upper-right on the right. i of 2 or 3 flips the piece vertically and moves it to the
            // bottom edge, maxY.
            int invertClusterBGPosition = 1; // neg when i%2 == 1
            GameObject thisCornerPiece;
            if (i % 2 == 1)
            {
                invertClusterBGPosition = -1;
                thisCornerPiece = borderULcorner;
            }
            else
                thisCornerPiece = borderURcorner;
            GameObject newPiece = Instantiate(thisCornerPiece);
            newPiece.transform.SetParent(borderCanvas.gameObject.transform);
            newPiece.transform.localScale = new Vector3(0.25f, 0.25f);
            float curY = minY;
            if (i > 1)
            {
                newPiece.transform.localScale = new Vector3(newPiece.transform.localScale.x, newPiece.transform.localScale.y * -1);
                curY = maxY;
            }
            // Right pieces sit at 2 × xMax minus half their scaled width and left pieces at half
            // their scaled width, so each corner lies inside the span.
            float curX = windowWidth + windowWidth * invertClusterBGPosition + (newPiece.GetComponent<RectTransform>().rect.width / 2) * newPiece.transform.localScale.x * -invertClusterBGPosition;
            // Now offset this... AS WE ALREADY DID COUNTING, the base corner (corner 0) is shifted BACK, not up
            curY += -(newPiece.GetComponent<RectTransform>().rect.height / 2) * newPiece.transform.localScale.y;
            // The vertical half-height shift follows the sign of the scale, so top corners move
            // down and flipped bottom corners move up.
            newPiece.transform.localPosition = new Vector3(curX - borderX, curY + borderY);
            allBorders.Add(newPiece);
        }

        // now fill in the sides...
        float curYPos = maxY;
        bool firstSidePass = true;
        // Fills both vertical sides from maxY up to 0 in pairs. The first pass starts half a piece
        // lower. Each pair then climbs 0.9 of a scaled piece height, so pieces overlap by 10%. For
        // example, a 400 high piece at 0.25 scale moves 90 per pair.
        while (curYPos < minY)
        {
            // top / bottom of side for each side...

            for (int i = 0; i < 2; i++)
            {
                int invertClusterBGPosition = 1; // neg when i%2 == 1
                GameObject newPiece = Instantiate(borderSide);
                newPiece.transform.SetParent(borderCanvas.gameObject.transform);
                newPiece.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);
                if (firstSidePass)
                { // offset everything by half the piece size...
                    firstSidePass = false;
                    curYPos = curYPos - ((newPiece.GetComponent<RectTransform>().rect.height * newPiece.transform.localScale.y) / 2);
                }

                if (i == 0)
                {
                    // Only the first piece of each pair advances the height, so both pieces of a
                    // pair share the same y; that first piece is also mirrored on both axes.
                    curYPos = curYPos + (newPiece.GetComponent<RectTransform>().rect.height * newPiece.transform.localScale.y) * 0.9f;
                    newPiece.transform.localScale = new Vector3(newPiece.transform.localScale.x * -1, newPiece.transform.localScale.y * -1);
                }
                else
                    invertClusterBGPosition = -1;
                // Side pieces use the same left/right formula as the corners without the sign on
                // the width term, so the mirrored right piece's negative scale pulls it inward.
                float curX = windowWidth + windowWidth * invertClusterBGPosition + (newPiece.GetComponent<RectTransform>().rect.width / 2) * newPiece.transform.localScale.x;
                newPiece.transform.localPosition = new Vector3(curX - borderX, curYPos + borderY);
                allBorders.Add(newPiece);
            }
        }
        
        // Fills the top and bottom edges from -xMax to 2 × xMax with pieces rotated 90°. Steps are
        // one full scaled piece height, with no overlap, and both pieces of a pair share an x.
        float curXPos = -windowWidth;
        firstSidePass = true;
        while (curXPos < windowWidth * 2)
        {
            for (int i = 0; i < 2; i++)
            {
                float basePosition = minY;
                GameObject newPiece = Instantiate(borderSide);
                newPiece.transform.SetParent(borderCanvas.gameObject.transform);
                newPiece.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);
                if (firstSidePass)
                { // offset everything by half the piece size...
                    firstSidePass = false;
                    curXPos = curXPos - ((newPiece.GetComponent<RectTransform>().rect.height * newPiece.transform.localScale.y) / 2);
                }
                if (i == 0)
                {
                    curXPos = curXPos + (newPiece.GetComponent<RectTransform>().rect.height * newPiece.transform.localScale.y);
                    newPiece.transform.localScale = new Vector3(newPiece.transform.localScale.x * -1, newPiece.transform.localScale.y * -1);
                }
                else
                    basePosition = maxY;

                // Pulls each edge piece half its scaled width inside the span: the flipped top
                // piece ends below 0 and the bottom piece above maxY.
                basePosition += (newPiece.GetComponent<RectTransform>().rect.width / 2) * newPiece.transform.localScale.y;

                newPiece.transform.Rotate(new Vector3(0, 0, 90));
                // pass inside this border...
                newPiece.transform.localPosition = new Vector3(curXPos - borderX, basePosition + borderY);
                allBorders.Add(newPiece);
            }
        }
        
        // Screen-sized panels sit just above 0 and just below maxY, hiding everything beyond the
        // bordered span.
        topBorder.GetComponent<RectTransform>().sizeDelta = new Vector2(Screen.width, Screen.height);
        botBorder.GetComponent<RectTransform>().sizeDelta = new Vector2(Screen.width, Screen.height);

        topBorder.transform.localPosition = new Vector3(windowWidth - borderX, minY + (topBorder.GetComponent<RectTransform>().rect.height / 2) + borderY);
        botBorder.transform.localPosition = new Vector3(windowWidth - borderX, maxY - (botBorder.GetComponent<RectTransform>().rect.height / 2) + borderY);
    }


    // Update is called once per frame
    void Update()
    {
        // Keyboard shortcuts rerun the rebuild, the cluster jump and the resize by hand.
        if (Input.GetKeyDown(KeyCode.B))
        {
            updateList();
        }
        if (Input.GetKeyDown(KeyCode.N))
        {
            ShowCluster(currentCluster, false);
        }
        if (Input.GetKeyDown(KeyCode.M))
        {
            UpdateScrollSize(FigureFieldDimensions(currentCluster, 0)[1]);
        }

        // Checked every frame, so a rotation is handled on the frame the aspect changes.
        CheckRotation();
    }

    /// <summary>
    /// Compares the screen's aspect, not the device orientation. On a change it resizes at once,
    /// then the coroutine rebuilds the panel.
    /// </summary>
    public void CheckRotation()
    {
        bool nowPortrait = Screen.height > Screen.width;
        if (isPortrait != nowPortrait)
        {
            isPortrait = Screen.height > Screen.width;
            UpdateScrollSize(FigureFieldDimensions(currentCluster, 0)[1]);
            StartCoroutine(RotationDelayFix());
        }
    }

    /// <summary>
    /// WaitForSeconds(0) still yields, so the rebuild and the jump back to the cluster run on a
    /// later frame. A further frame passes before the scroll size and borders are computed again.
    /// </summary>
    public IEnumerator RotationDelayFix()
    {
        yield return new WaitForSeconds(0);
        updateList();
        ShowCluster(currentCluster, false);
        yield return 0;
        UpdateScrollSize(FigureFieldDimensions(currentCluster, 0)[1]);
    }
}
