/*
 * Plays small boards through the text commands and checks the printed row, panels, time scale,
 * PlayerPrefs and Spine animations. PlayBoard writes a one-row level over level 24 and opens it,
 * with the tap that closes its tip. Board returns the whole bottom-row line with its prefix, so
 * rows are matched from "y 0  ". In the printed row S is a Start, G a Goal, . a hole, o a Base, +
 * a hugged squeeling, and z or x a sleeping one.
 */
using System.Linq;
using Spine.Unity;
using UnityEngine;
using Xunit;

public class PlayTests
{
    /// <summary>
    /// threeStarTaps is the hug count for three stars written into the file, and row gives the hex
    /// types from x = 0 on.
    /// </summary>
    static Program PlayBoard(int threeStarTaps, params string[] row)
    {
        Program game = Game.Start();
        Game.WriteLevel(24, threeStarTaps, row); // a level of LEAFY LESSONS, open from the start
        game.Run("level 24", "tap 0 0");
        return game;
    }

    /// <summary>
    /// Unlike EditorTests.BottomRow, this keeps the "y 0" prefix and its two spaces.
    /// </summary>
    static string Board(Program game) { return game.Show().Split('\n').First(l => l.StartsWith("y 0")); }

    [Fact]
    public void WinSavesStarsAndCoinAndShowsTheWonPanelThenFireworks()
    {
        Program game = Game.Start();
        // A tip tap, then a hug; 0.3 s later hex 0 shows hugged (+) while hex 1 is still a Goal.
        game.Run("level 343", "tap 0 0", "tap 0 0", "wait 0.3");
        Assert.Equal("y 0  + G ", Board(game).Substring(0, 9)); // hugged, then the grumpy one cheers up
        // After three more seconds the win has settled: three stars for the level and in total,
        // and one coin for the perfect win.
        game.Wait(3);

        Assert.Equal(3, PlayerPrefs.GetInt("Level343Stars"));
        Assert.Equal(3, PlayerPrefs.GetInt("TotalStars"));
        Assert.Equal(1, PlayerPrefs.GetInt("TotalCoins"));
        string screen = game.Show();
        Assert.Contains("WonLevelText: PERFECT! / You earned a coin!", screen);
        Assert.Contains("StarDisplay: 3 stars", screen);
        Assert.Contains("VictoryStarCount: 1", screen);
        Assert.Contains(Loop.SceneObjects(), go => go.name.StartsWith("Firework") && go.name.EndsWith("(Clone)"));
    }

    [Fact]
    public void ShieldedGrumpLosesItsShieldBeforeItCheersUp()
    {
        // On S H S with one hug for three stars, the first hug only takes the shield: hex 1 turns
        // to G and a second hug is needed.
        Program game = PlayBoard(1, "Start", "Shielded", "Start");
        game.Run("tap 0 0", "wait 2");
        Assert.StartsWith("y 0  o G S", Board(game));
        game.Run("tap 2 0", "wait 4");
        // Two hugs against a three-star count of one gives "Great job!" rather than PERFECT.
        Assert.Contains("Great job!", game.Show());

        Hex hex = game.scene.gameplay.hexes[1, 0];
        hex.TransitionToType(HexType.Shielded); // a change with no animation of its own goes straight to the idle
        Assert.Equal(HexType.Shielded, hex.type);
        Assert.StartsWith("shieldedIdle", hex.GetComponent<SkeletonAnimation>().state.GetCurrent(0).Animation.Name);
    }

    [Fact]
    public void SleepyMakerPutsItsNeighboursToSleep()
    {
        // A Disabler two hexes from the hugged Start.
        Program game = PlayBoard(1, "Start", "Base", "Disabler");
        game.Run("tap 0 0", "wait 2.2");
        Assert.Matches("^y 0  [zx] [zx] ", Board(game)); // falling asleep or asleep
        game.Wait(3);
        // The level is still won with the neighbours asleep.
        Assert.Contains("[WonLevelCanvas]", game.Show());
    }

    [Fact]
    public void LossesSayWhy()
    {
        // The Goal past the hole is never reached, and the loss text says no huggable squeelings
        // are left.
        Program game = PlayBoard(1, "Start", "Goal", "None", "Goal");
        game.Run("tap 0 0", "wait 4");
        Assert.Contains("LostLevelText: No more huggable squeelings!", game.Show());

        // Four Start-Goal pairs split by holes: after three hugs one pair is left, and the loss
        // names the hug limit and gives 0 stars.
        game = PlayBoard(1, "Start", "Goal", "None", "Start", "Goal", "None", "Start", "Goal", "None", "Start", "Goal");
        game.Run("tap 0 0", "wait 2", "tap 3 0", "wait 2", "tap 6 0", "wait 3");
        string screen = game.Show();
        Assert.Contains("LostLevelText: You've run out of hugs!", screen);
        Assert.Contains("StarCount: 0 stars", screen);
    }

    [Fact]
    public void TutorialLevelsPauseForTheirMessagesAndLevelOneWinsByItself()
    {
        Program game = Game.Start();
        // After the first hug, level 3's message pauses the game at timeScale 0.
        game.Run("level 3", "tap 0 0", "tap 0 0", "wait 3");
        Assert.Contains("IntroText: The red squeeling is grumpy.", game.Show());
        Assert.Equal(0f, Time.timeScale);
        // The tap resumes at 0.3, in slow motion, until the next message.
        game.Run("tap 0 0");
        Assert.Equal(0.3f, Time.timeScale); // slow motion until the grump is reached
        game.Wait(6);
        Assert.Contains("IntroText: You cheered up the grumpy one, but it scared the happiness out of the others!", game.Show());

        game = Game.Start();
        // Level 1 after one hug shows no win panel at 1.5 s but the win text by 2.5 s, with no
        // further tap.
        game.Run("level 1", "tap 0 0", "tap 0 0", "wait 1.5");
        Assert.DoesNotContain("[WonLevelCanvas]", game.Show());
        game.Wait(1);
        Assert.Contains("What a happy squeeling!", game.Show());
    }

    [Fact]
    public void PauseStopsTimeUntilResumed()
    {
        Program game = PlayBoard(1, "Start", "Goal");
        // MenuButton pauses the game (timeScale 0) and shows Resume; Resume hides the pause menu
        // and restores timeScale 1 and play mode.
        game.Run("click MenuButton");
        Assert.Contains("<ResumeButton>", game.Show());
        Assert.Equal(0f, Time.timeScale);
        game.Run("click ResumeButton");
        Assert.DoesNotContain("[PauseMenuCanvas]", game.Show());
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(Gameplay.gameMode.play, game.scene.gameplay.curMode);
    }

    [Fact]
    public void UndoReloadAndRetryRebuildTheBoard()
    {
        Program game = PlayBoard(1, "Start", "Goal", "None", "Start", "Goal", "None", "Start", "Goal");
        // Hugs the first two pairs.
        game.Run("tap 0 0", "wait 2", "tap 3 0", "wait 2");
        Assert.Contains("2 HUGS GIVEN", game.Show());

        game.Run("click UndoButton");
        string screen = game.Show();
        // Undo restores the second pair, brings the hug count back to 1 and the stars back to 2,
        // while the first pair stays hugged (o o).
        Assert.StartsWith("y 0  o o . S G . S G", Board(game));
        Assert.Contains("SeedsText: 1 HUGS GIVEN", screen);
        Assert.Contains("StarCount: 2 stars", screen); // as they were before the last hug

        // Reload gives back the whole board; Restart from the pause menu does the same and also
        // resets the hug count to 0.
        game.Run("click ReloadButton");
        Assert.StartsWith("y 0  S G . S G . S G", Board(game));
        game.Run("tap 0 0", "wait 2", "click MenuButton", "click RestartButton", "tap 0 0");
        Assert.StartsWith("y 0  S G . S G . S G", Board(game));
        Assert.Contains("SeedsText: 0 HUGS GIVEN", game.Show());
    }

    [Fact]
    public void FamiliesPairTheirIdles()
    {
        Program game = PlayBoard(1, "Start", "Grouped", "Grouped");
        // After one second of idling, the two Grouped hexes point at each other as partners.
        game.Wait(1);
        Hex[,] hexes = game.scene.gameplay.hexes;
        Assert.Same(hexes[2, 0], hexes[1, 0].familyIdlePartner);
        Assert.Same(hexes[1, 0], hexes[2, 0].familyIdlePartner);
        // Hex 1's idle name ends in R, the same letter FigureNeighborDir gives for this pair in
        // landscape.
        Assert.Equal("groupedIdleR", hexes[1, 0].GetComponent<SkeletonAnimation>().state.GetCurrent(0).Animation.Name);
    }
}
