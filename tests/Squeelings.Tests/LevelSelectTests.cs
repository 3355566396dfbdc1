/*
 * Tests the level list through printed screens and PlayerPrefs: installed level files, moving
 * between clusters, locks and unlocking with coins, going on after a win, the debug menu, portrait
 * layout and scrolling. Each test starts a fresh game, and cluster moves click an arrow and then
 * wait 0.3 s. In a cluster the first two entries are open and the third shows "locked" until the
 * cluster is unlocked. Unlocking costs coins, won from perfect levels or added through the debug
 * menu.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LevelSelectTests
{
    /// <summary>
    /// Level entries are the printed lines that begin with two spaces and "level ", in the list's
    /// order.
    /// </summary>
    static string[] Levels(string screen) { return screen.Split('\n').Where(l => l.StartsWith("  level ")).ToArray(); }

    static void ShowCluster(Program game, int clusters)
    {
        // Moves forward clusters times from wherever the list is: from LEAFY LESSONS, 2 reaches
        // MOUNTAIN THICKET and 5 reaches FROZEN FOREST.
        for (int i = 0; i < clusters; i++) game.Run("click NextClusterButton", "wait 0.3");
    }

    [Fact]
    public void StartInstallsLevelsAndShowsLeafyLessons()
    {
        Program game = Game.Start();
        // All 346 level files are in the level folder as soon as Start returns.
        Assert.All(Enumerable.Range(1, 346), n => Assert.True(File.Exists(Gameplay.levelFolder + "level" + n + ".lvl")));
        Assert.Equal(250, Loop.SceneObjects().Count(go => go.name == "Hex(Clone)"));
        string screen = game.Show();
        Assert.Contains("ClusterHeader: LEAFY LESSONS", screen);
        Assert.Contains("TotalStarCount: Your coins: 0", screen);
        Assert.Equal(12, Levels(screen).Length);
        // Entries are not in level-number order: the second entry of LEAFY LESSONS is level 3.
        Assert.Equal("  level 3 (#2) stars 0", Levels(screen)[1]);
        game.Run("level 3");
        // Opening a level shows one of the lines of LevelTips.txt as its intro text.
        Assert.Contains(game.scene.gameplay.IntroText.text, File.ReadAllLines("Resources/LevelTips.txt")); // a tip opens the level
    }

    [Fact]
    public void ClusterArrowsMoveTheListAndUpdateTheHeader()
    {
        Program game = Game.Start();
        LevelSelect l = game.scene.levelSelect;
        ShowCluster(game, 2);
        string screen = game.Show();
        Assert.Contains("ClusterHeader: MOUNTAIN THICKET", screen);
        Assert.Equal("  level 11 (#1) stars 0", Levels(screen)[0]);
        // The third entry is the first locked one, matching LevelSelectButton's rule that a
        // cluster's first two levels stay open.
        Assert.EndsWith("locked", Levels(screen)[2]);
        Assert.True(l.LockIcons.activeSelf);
        Assert.Equal(LevelSelect.hexToColor("F1C247"), l.HeaderBG.color);
        // Two steps at width 1280 put the content at -3 × 2 × 1280 = -7680.
        Assert.Equal(-3 * 2 * 1280f, l.levelSelectContent.localPosition.x);
        Assert.Contains("<PreviousClusterButton> <\n", screen.Replace("\r", ""));

        // Three more steps, five in all, reach FROZEN FOREST, whose next arrow is disabled; five
        // steps back, the first cluster's previous arrow is disabled.
        ShowCluster(game, 3);
        Assert.Contains("ClusterHeader: FROZEN FOREST", game.Show());
        Assert.False(l.nextClusterButton.GetComponent<Button>().interactable);
        for (int i = 0; i < 5; i++) game.Run("click PreviousClusterButton", "wait 0.3");
        Assert.Contains("ClusterHeader: LEAFY LESSONS", game.Show());
        Assert.False(l.previousClusterButton.GetComponent<Button>().interactable);
    }

    [Fact]
    public void AfterAClustersLastLevelTheNextClusterShowsItsIntroOnce()
    {
        Program game = Game.Start();
        for (int time = 0; time < 2; time++)
        {
            // Level 343 is won with its tip tap and one hug; the won panel's right button then
            // goes to the level list at the next cluster, TRANQUIL GROVE.
            game.Run("level 343", "tap 0 0", "tap 0 0", "wait 3", "click WonLevelCanvas/Panel/RightButton", "wait 0.5");
            string screen = game.Show();
            Assert.Contains("ClusterHeader: TRANQUIL GROVE", screen);
            // The cluster intro appears on the first pass only; the SeenClusterIntro2 flag stored
            // in PlayerPrefs keeps it away on the second.
            Assert.Equal(time == 0, screen.Contains("IntroText: Now that you've earned enough coins"));
            // The tap closes the intro if it is shown, and the step back returns to level 343's
            // cluster before the second pass.
            game.Run("tap 0 0", "click PreviousClusterButton", "wait 0.3");
        }
        Assert.Equal(1, PlayerPrefs.GetInt("SeenClusterIntro2"));
    }

    [Fact]
    public void NextLevelGoesOnInTheClusterButNotPastItsLock()
    {
        Program game = Game.Start();
        game.Run("level 1", "tap 0 0", "tap 0 0", "wait 3", "click WonLevelCanvas/Panel/RightButton");
        // Right after level 1 comes level 3, the next entry of the same cluster.
        Assert.Equal(3, game.scene.gameplay.currentLevel);

        game.Run("tap 0 0", "click MenuButton", "click QuitToMenuButton");
        ShowCluster(game, 2);
        game.Run("level 12", "tap 0 0", "tap 0 0", "wait 3", "click WonLevelCanvas/Panel/RightButton");
        // From level 12, the next entry, level 151, is locked, so the right button returns to the
        // level list instead of opening it.
        Assert.Contains("[LevelSelectCanvas]", game.Show()); // level 151 is locked
    }

    [Fact]
    public void AfterTheLastLevelOfTheGameARandomLevelStarts()
    {
        Program game = Game.Start();
        // The debug menu adds coins (100 a press, as the debug menu test shows) to pay for the
        // unlock.
        game.Run("click DebugButton", "click AddCoinsButton", "click CloseButton");
        ShowCluster(game, 5);
        // The first "level 96" opens the unlock prompt; after unlocking, the second one plays the
        // level.
        game.Run("level 96", "click UnlockButton", "level 96", "tap 0 0", "tap 0 0", "wait 3", "click WonLevelCanvas/Panel/RightButton");
        Assert.Contains("Taps0: 10", game.Show()); // a random level gives ten hugs for three stars
        // The random board is at least eight hexes wide.
        Assert.True(game.scene.gameplay.hexes.GetLength(0) >= 8);
    }

    [Fact]
    public void UnlockingAClusterSpendsCoins()
    {
        Program game = Game.Start();
        ShowCluster(game, 2);
        // Level 52 lies past the open entries of MOUNTAIN THICKET, so choosing it opens the unlock
        // prompt.
        game.Run("level 52");
        string screen = game.Show();
        Assert.Contains("You have 0 coins. / For 30 coins, you can unlock ALL the levels in this cluster.", screen);
        Assert.Contains("<UnlockButton> NOT ENOUGH COINS", screen);
        // Without enough coins the unlock button only closes the prompt and the cluster's flag
        // stays 0; the watch-ad button closes it as well.
        game.Run("click UnlockButton");
        Assert.DoesNotContain("[UnlockCanvas]", game.Show());
        Assert.Equal(0, PlayerPrefs.GetInt("Cluster3Unlocked"));
        game.Run("level 52", "click WatchAdButton");
        Assert.DoesNotContain("[UnlockCanvas]", game.Show());

        game.Run("click DebugButton", "click AddCoinsButton", "click CloseButton", "wait 0.3", "level 52");
        Assert.Contains("<UnlockButton> UNLOCK - 30 COINS", game.Show());
        game.Run("click UnlockButton");
        screen = game.Show();
        // 100 coins minus the 30 the unlock costs leaves 70, both in the text and in PlayerPrefs,
        // and no entry is locked any more.
        Assert.Contains("Your coins: 70", screen);
        Assert.DoesNotContain(Levels(screen), line => line.EndsWith("locked"));
        Assert.Equal(70, PlayerPrefs.GetInt("TotalCoins"));
        Assert.Equal(1, PlayerPrefs.GetInt("Cluster3Unlocked"));
        game.Run("level 52", "click CloseButton");
        // Once the cluster is unlocked, level 52 opens to play instead of the prompt.
        Assert.Equal(52, game.scene.gameplay.currentLevel);
    }

    [Fact]
    public void DebugMenuShowsStarsMovesCoinsAndResetsTheSave()
    {
        Program game = Game.Start();
        game.Run("level 343", "tap 0 0", "tap 0 0", "wait 3", "click WonLevelCanvas/Panel/LeftButton", "click DebugButton");
        Assert.Contains("DebugCoinsText: 1", game.Show()); // coins, not stars
        game.Run("click AddCoinsButton");
        Assert.Equal(101, PlayerPrefs.GetInt("TotalCoins"));
        // Two presses of the remove button take the coins from 101 back to 1.
        game.Run("click RemoveCoinsButton", "click RemoveCoinsButton");
        Assert.Equal(1, PlayerPrefs.GetInt("TotalCoins"));
        game.Run("click ResetSaveButton");
        // Reset clears the level's stars and leaves VersionNumber at 29.
        Assert.False(PlayerPrefs.HasKey("Level343Stars"));
        Assert.Equal(29, PlayerPrefs.GetInt("VersionNumber"));
    }

    [Fact]
    public void PortraitScreenTurnsTheCameraHexesAndLevelSelect()
    {
        Program game = Game.Start();
        LevelSelect l = game.scene.levelSelect;
        // Index 11 is the twelfth button, the last entry of the first cluster; its height is
        // compared again after the turn.
        float lastButtonY = l.allButtons[11].transform.localPosition.y;
        Game.WriteLevel(24, 1, "Start", "Grouped", "Grouped");
        game.Run("level 24", "tap 0 0");
        Hex[,] hexes = game.scene.gameplay.hexes;
        // In landscape, hex (2,0) lies to the right of hex (1,0).
        Assert.Equal("R", game.scene.gameplay.FigureNeighborDir(hexes[1, 0], hexes[2, 0]));

        // A 720x1280 screen is portrait: the camera and the hexes turn 90 degrees about z, so the
        // same neighbour now reads as down.
        game.Run("screen 720 1280", "wait 0.5");
        Assert.Equal(90f, game.scene.gameplay.mainCam.transform.eulerAngles.z, 1);
        Assert.Equal(90f, hexes[1, 0].transform.eulerAngles.z, 1);
        Assert.Equal("D", game.scene.gameplay.FigureNeighborDir(hexes[1, 0], hexes[2, 0]));
        game.Run("key J", "wait 0.5");
        Assert.Equal(90f, game.scene.gameplay.mainCam.transform.eulerAngles.z, 1);
        Assert.True(l.allButtons[11].transform.localPosition.y < lastButtonY); // fewer buttons a row
    }

    [Fact]
    public void ScrollingMovesTheBorderAndBackground()
    {
        Program game = Game.Start();
        LevelSelect l = game.scene.levelSelect;
        float contentHeight = l.levelSelectContent.sizeDelta.y;
        // At scroll 0 the border sits two content heights up; at scroll 1 it is at 0 and the
        // background has dropped three quarters of a content height (height 1000: border 2000 to
        // 0, background down 750).
        game.Run("scroll 0");
        Assert.Equal(contentHeight * 2f, l.borderCanvas.transform.localPosition.y, 2);
        float background = l.parallaxBG.transform.localPosition.y;
        game.Run("scroll 1");
        Assert.Equal(0f, l.borderCanvas.transform.localPosition.y, 2);
        Assert.Equal(background - contentHeight * 0.75f, l.parallaxBG.transform.localPosition.y, 2);
    }
}
