/*
 * Drives a started game through text commands and inspects its scene objects to test random
 * levels. Reroll seeds Unity's generator before clicking RerollButton, so each test starts on the
 * same level. Hug taps ready blue squeelings until the level ends. Board snapshots the board part
 * of "show" so boards can be compared across hugs, reloads and undo. The tests cover seed-based
 * generation, replay, rating upload to a local level server, texture cutting, centre discs, undo
 * bookkeeping and the loss on the following level.
 */
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class RandomLevelTests
{
    // Random.InitState(8) before RANDOM LEVEL: won in 3 hugs; after it, NEXT gives a level lost in 3.
    const int WinningState = 8;

    /// <summary>
    /// The state is set between Start and the click, so the level the click builds draws from
    /// WinningState.
    /// </summary>
    static Program Reroll()
    {
        Program game = Game.Start();
        Random.InitState(WinningState);
        game.Run("click RerollButton");
        return game;
    }

    /// <summary>
    /// Either canvas being active counts as the level being over; Hug stops on it.
    /// </summary>
    static bool Ended(Gameplay g) => g.WonLevelCanvas.gameObject.activeSelf || g.LostLevelCanvas.gameObject.activeSelf;

    /// <summary>Hugs blue squeelings one at a time, 3 s apart, until the level ends (or maxTaps hugs); returns the hugs given.</summary>
    static int Hug(Program game, int maxTaps = 30)
    {
        Gameplay g = game.scene.gameplay;
        int taps = 0;
        // The i bound caps the loop at 60 passes, counting waits as well as hugs, so a level that
        // never ends cannot loop forever.
        for (int i = 0; i < 60 && taps < maxTaps && !Ended(g); i++)
        {
            // Cast enumerates the 2D array with y varying fastest, so this picks the first such
            // Start hex in that order.
            Hex blue = g.hexes.Cast<Hex>().FirstOrDefault(h => h.type == HexType.Start && !h.inTransition);
            // With no blue hex ready, waits a second without counting a hug, still spending one of
            // the 60 passes.
            if (blue == null) { game.Run("wait 1"); continue; }
            game.Run($"tap {blue.x} {blue.y}", "wait 3");
            taps++;
        }
        return taps;
    }

    static string Board(Program game)
    {
        string screen = game.Run("show");
        // Keeps only the text from the "[board]" marker on, so comparisons ignore the other screen
        // sections.
        return screen.Substring(screen.IndexOf("[board]"));
    }

    [Fact]
    public void RandomLevelIsBuiltFromItsSeedReplaysAndCanBeWon()
    {
        Program game = Reroll();
        Gameplay g = game.scene.gameplay;
        // Re-seeding with currentLevel and regenerating at the board's size checks the level came
        // from that seed: each Wall cell must be a None hex and each other cell a non-None hex.
        Random.InitState(g.currentLevel);
        SkeletonSpace[,] skeleton = g.levelGen.GeneratePuzzleSkeletonMatrix(g.hexes.GetLength(0), g.hexes.GetLength(1), 0, 0);
        for (int x = 0; x < skeleton.GetLength(0); x++)
            for (int y = 0; y < skeleton.GetLength(1); y++)
                Assert.Equal(skeleton[x, y] == SkeletonSpace.Wall, g.hexes[x, y].type == HexType.None);
        Assert.Contains(g.hexes.Cast<Hex>(), h => h.type == HexType.Start);
        Assert.Contains(g.hexes.Cast<Hex>(), h => h.type == HexType.Goal);

        // One hug must change the board, and ReloadButton must bring back the snapshot.
        string board = Board(game);
        Hug(game, 1);
        Assert.NotEqual(board, Board(game));
        game.Run("click ReloadButton");
        Assert.Equal(board, Board(game));

        Hug(game);
        Assert.True(g.WonLevelCanvas.gameObject.activeSelf);
        Assert.True(g.WonLevelCanvas.transform.Find("Panel/RatingButtons").gameObject.activeSelf);
    }

    [Fact]
    public void RatingAWonLevelTwoUploadsItsRating()
    {
        // A fresh temp directory means exactly one file is expected under randrate.
        string dir = Directory.CreateTempSubdirectory("levelserver").FullName;
        using Servers.LevelServer server = new Servers.LevelServer(dir);
        Program game = Reroll();
        Gameplay g = game.scene.gameplay;
        g.levelServerUrl = server.Url;
        int seed = g.currentLevel;
        int taps = Hug(game);
        StringWriter console = new StringWriter();
        // Capture starts after hugging, so only output from rating and navigating is searched.
        Debug.console = console;

        game.Run("click Rating2");
        Transform panel = g.WonLevelCanvas.transform.Find("Panel");
        // Rating2 lights the images of Rating0 to Rating2 and leaves Rating3 and Rating4 off.
        for (int i = 0; i < 5; i++) Assert.Equal(i <= 2, panel.Find("RatingButtons/Rating" + i + "/Image").gameObject.activeSelf);
        Assert.True(panel.Find("LeftButton").gameObject.activeSelf && panel.Find("RightButton").gameObject.activeSelf);

        game.Run("click WonLevelCanvas/Panel/RightButton");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Advances the game clock in 0.1 s steps with short real sleeps until the upload message
        // appears or 20 real seconds pass.
        while (!console.ToString().Contains("successfully uploaded") && clock.Elapsed.TotalSeconds < 20)
        {
            game.Wait(0.1f);
            Thread.Sleep(5);
        }
        Assert.Contains("seed: [" + seed + "]", console.ToString());
        RandRating stored = RandRating.loadFromByteArray(File.ReadAllBytes(Directory.GetFiles(Path.Combine(dir, "randrate")).Single()));
        Assert.Equal(seed, stored.seedNum);
        Assert.Equal(2, stored.rating);
        // The stored start order must hold one entry per hug given.
        Assert.Equal(taps, stored.startOrder.Count);
        Assert.NotEmpty(stored.goalOrder);
    }

    [Fact]
    public void CutOutTextureWallsOffWhatIsNotWhiteAndPopulateCenterOpensADisc()
    {
        LevelGen levelGen = Game.Start().scene.gameplay.levelGen;
        SkeletonSpace[,] skeleton = new SkeletonSpace[9, 7];
        Texture2D texture = new Texture2D(4, 4);
        // With every cell Potential, the texture as created leaves all cells unchanged, while an
        // all-black texture walls off every cell.
        for (int x = 0; x < 9; x++) for (int y = 0; y < 7; y++) skeleton[x, y] = SkeletonSpace.Potential;
        levelGen.CutOutTexture(skeleton, 9, 7, texture);
        Assert.All(skeleton.Cast<SkeletonSpace>(), s => Assert.Equal(SkeletonSpace.Potential, s));
        for (int x = 0; x < 4; x++) for (int y = 0; y < 4; y++) texture.SetPixel(x, y, new Color(0, 0, 0));
        levelGen.CutOutTexture(skeleton, 9, 7, texture);
        Assert.All(skeleton.Cast<SkeletonSpace>(), s => Assert.Equal(SkeletonSpace.Wall, s));

        // Radius 2 around centre (4, 3): (6, 3) has squared distance 4 and opens, (6, 4) has 5 and
        // stays Wall.
        levelGen.PopulateCenter(skeleton, 9, 7, 2f);
        for (int x = 0; x < 9; x++)
            for (int y = 0; y < 7; y++)
                Assert.Equal((x - 4) * (x - 4) + (y - 3) * (y - 3) <= 4 ? SkeletonSpace.Potential : SkeletonSpace.Wall, skeleton[x, y]);
    }

    [Fact]
    public void UndoInRandomModeGoesBackOneHugAndDropsItsOrder()
    {
        Program game = Reroll();
        Gameplay g = game.scene.gameplay;
        Hug(game, 1);
        string board = Board(game);
        // Counts after the first hug; undoing the second must restore both counts and the board.
        int starts = g.randRating.startOrder.Count, goals = g.randRating.goalOrder.Count;
        Hug(game, 1);

        game.Run("click UndoButton");
        Assert.Equal(board, Board(game));
        Assert.Equal(starts, g.randRating.startOrder.Count);
        Assert.Equal(goals, g.randRating.goalOrder.Count);
    }

    [Fact]
    public void LosingTheNextRandomLevelPlaysTheLossMusic()
    {
        Program game = Reroll();
        Gameplay g = game.scene.gameplay;
        Hug(game);
        // Rating is given so RightButton moves to the next level, which from the seeded state ends
        // lost.
        game.Run("click Rating1", "click WonLevelCanvas/Panel/RightButton"); // the next random level
        Hug(game);
        Assert.True(g.LostLevelCanvas.gameObject.activeSelf);
        Assert.Equal("No more huggable squeelings!", g.LostLevelText.text);
        Assert.Equal("Fail", AkSoundEngine.states["In_Game"]);
    }
}
