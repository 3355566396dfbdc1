/*
 * Drives the game through text commands (click, tap, wait, show) to test the level editor and user
 * levels, checking the printed screen, the board's bottom row and the level files on disk. Each
 * test starts a fresh game in its own save folder and first opens the user levels' cluster. Board
 * rows print one character per hex with spaces between, so hex x sits at index 2x of BottomRow.
 * Saved levels get consecutive file numbers and can then be listed, played, deleted, mailed
 * through a loopback SMTP server, or round-tripped through files and byte arrays.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The level editor, user levels (play, delete, mail) and serialized levels.</summary>
public class EditorTests
{
    /// <summary>
    /// Saved user levels are looked up here, in a user subfolder of the game's level folder; the
    /// save, delete and mail tests read the .lvl files from it directly.
    /// </summary>
    static string UserFolder => Gameplay.levelFolder + "user" + Path.DirectorySeparatorChar;

    /// <summary>Starts the game and opens CREATIVE CLEARING, the user levels' cluster.</summary>
    static Program StartAtUserLevels()
    {
        Program game = Game.Start();
        // From the first cluster, the debug menu's previous-cluster button steps back to the user
        // levels; half a second of game time then runs before any of the caller's commands.
        game.Run("click DebugButton", "click DebugMenuCanvas/Panel/PreviousClusterButton", "click CloseButton", "wait 0.5");
        return game;
    }

    /// <summary>
    /// Runs count separate taps on hex (x, y), each stepping it once through the editor's cycle;
    /// seven taps from Base reach None.
    /// </summary>
    static void Taps(Program game, int x, int y, int count)
    {
        for (int i = 0; i < count; i++) game.Run("tap " + x + " " + y);
    }

    /// <summary>The board's bottom row as printed, e.g. "S G o".</summary>
    static string BottomRow(Program game)
    {
        // Picks the single printed line that begins "y 0" and drops that prefix, so with hexes one
        // character apart hex x is at index 2x: hex 5 is at index 10.
        return game.Run("show").Split('\n').Single(l => l.StartsWith("y 0")).Substring(3).Trim();
    }

    /// <summary>
    /// A fresh row of width hexes, all Base ("o"): width 3 gives "o o o".
    /// </summary>
    static string Blank(int width) => string.Join(" ", Enumerable.Repeat("o", width));

    [Fact]
    public void EditorPaintsPlaysWinsAndReturnsToTheSameBoard()
    {
        Program game = StartAtUserLevels();
        game.Run("click NewLevelButton");
        string screen = game.Run("show");
        Assert.Contains("[EditModeCanvas]", screen);
        // Every row of the new board must be blank: the count of rows holding a full-width Base
        // row equals the editor's height.
        Assert.Equal(game.scene.edit.editorBoardSizeY, screen.Split('\n').Count(l => l.StartsWith("y") && l.Contains(Blank(game.scene.edit.editorBoardSizeX))));

        // each tap steps a hex on: Base, Start, Goal, Shielded, Slow, Grouped, Disabler, None, Base
        string steps = "";
        for (int i = 0; i < 8; i++)
        {
            game.Run("tap 5 0");
            steps += BottomRow(game)[10];
        }
        // Eight taps from Base give S Start, G Goal, H Shielded, s Slow, F Grouped, Z Disabler, .
        // None and o Base again, so the cycle wraps after eight.
        Assert.Equal("SGHsFZ.o", steps);

        // One tap makes hex 0 a Start and two make hex 1 a Goal; hex 5, tapped eight times above,
        // is back to Base.
        game.Run("tap 0 0", "tap 1 0", "tap 1 0", "click PlayButton");
        Assert.DoesNotContain("[EditModeCanvas]", game.Run("show"));
        Assert.StartsWith("S G o", BottomRow(game));

        // Hugging the Start wins, and four seconds is enough for the won panel to appear.
        game.Run("tap 0 0", "wait 4");
        Assert.Contains("[WonLevelCanvas]", game.Run("show"));
        // The won panel's right button leads back to the editor, not to a next level, and the
        // board keeps what was painted: 2 painted hexes plus 8 blank ones fill the width of 10.
        game.Run("click WonLevelCanvas/Panel/RightButton");
        Assert.Contains("[EditModeCanvas]", game.Run("show"));
        Assert.Equal("S G " + Blank(8), BottomRow(game));
    }

    [Fact]
    public void LossOrTheToggleReturnsToTheEditor()
    {
        Program game = StartAtUserLevels();
        // Two taps make hex 0 a Goal, so the board has no Start; tapping the Base next to it in
        // play ends in the lost panel.
        game.Run("click NewLevelButton", "tap 0 0", "tap 0 0", "click PlayButton", "tap 1 0", "wait 4");
        Assert.Contains("[LostLevelCanvas]", game.Run("show"));

        // The lost panel's left button returns to this level's editor rather than to the level
        // list, with the board unchanged.
        game.Run("click LostLevelCanvas/Panel/LeftButton");
        string screen = game.Run("show");
        Assert.Contains("[EditModeCanvas]", screen);
        Assert.DoesNotContain("[LevelSelectCanvas]", screen);
        Assert.Equal("G " + Blank(9), BottomRow(game));

        game.Run("click PlayButton", "click MenuButton", "click EditLevelButton"); // the toggle, from the pause menu
        Assert.Contains("[EditModeCanvas]", game.Run("show"));
        Assert.Equal("G " + Blank(9), BottomRow(game));
    }

    [Fact]
    public void SeedUsesTheEditorsFlags()
    {
        Program game = StartAtUserLevels();
        Edit edit = game.scene.edit;
        // Set before NewLevelButton so the new board is 7 by 1 and seeding may use Shielded, Slow
        // and Disabler hexes.
        edit.editorBoardSizeX = 7;
        edit.editorBoardSizeY = 1;
        edit.onlyShielded = edit.enableSlow = edit.enableDisabler = true;
        game.Run("click NewLevelButton");
        foreach (int x in new[] { 1, 3, 5 }) Taps(game, x, 0, 7); // four lone squeelings

        game.Run("click SeedButton");

        string row = BottomRow(game);
        // Seeding leaves the three None holes and turns the four Base hexes into one Start and one
        // each of Shielded (H), Disabler (Z) and Slow (s); sorting the characters ("." < "H" < "S"
        // < "Z" < "s" in ordinal order) makes the check ignore which hex got which.
        Assert.Equal("...HSZs", string.Concat(row.Replace(" ", "").OrderBy(c => c)));
    }

    [Fact]
    public void SaveWritesNumberedUserLevels()
    {
        Program game = StartAtUserLevels();
        // The first save writes level1.lvl with only hex 0 a Start; tapping hex 1 on to Start and
        // saving again writes level2.lvl instead of overwriting.
        game.Run("click NewLevelButton", "tap 0 0", "click SaveButton", "tap 1 0", "click SaveButton");

        string[] first = File.ReadAllLines(UserFolder + "level1.lvl"), second = File.ReadAllLines(UserFolder + "level2.lvl");
        // The header lines are the hugs for three stars (3), width (10), height (7) and two -1
        // entries, laid out as Game.WriteLevel writes them; hexes (0,0) and (0,1) follow.
        Assert.Equal(new[] { "3", "10", "7", "-1", "-1", "Start", "Base" }, first.Take(7));
        Assert.Equal("Base", first[5 + 7]); // hex (1,0): the file runs down each column
        Assert.Equal("Start", second[5 + 7]);
    }

    [Fact]
    public void UserLevelsAreListedPlayedAndDeleted()
    {
        Program game = StartAtUserLevels();
        // Saves level 1 with hex 0 a Start, then taps hex 0 on to Goal and hex 1 to Start, saves
        // level 2 and quits to the list.
        game.Run("click NewLevelButton", "tap 0 0", "click SaveButton", "tap 0 0", "tap 1 0", "click SaveButton",
            "click PauseButton", "click EditMenuCanvas/Panel/QuitToMenuButton", "wait 0.5");
        string screen = game.Run("show");
        // The list numbers the newer level #1, so level 2 comes first and level 1 second.
        Assert.Contains("level 1 (#2 Level 1)", screen);
        Assert.Contains("level 2 (#1 Level 2)", screen);

        // The tap after opening a level closes its tip without hugging, as the unchanged rows
        // show.
        game.Run("level 1", "tap 0 0");
        Assert.Equal("S " + Blank(9), BottomRow(game));
        game.Run("click MenuButton", "click PauseMenuCanvas/Panel/QuitToMenuButton", "wait 0.5", "level 2", "tap 0 0");
        Assert.Equal("G S " + Blank(8), BottomRow(game));

        // In delete mode, toggle 1 picks level 1, and Confirm removes that file only.
        game.Run("click MenuButton", "click PauseMenuCanvas/Panel/QuitToMenuButton", "wait 0.5",
            "click DeleteButton", "toggle 1", "click ConfirmButton");
        Assert.False(File.Exists(UserFolder + "level1.lvl"));
        Assert.True(File.Exists(UserFolder + "level2.lvl"));
        screen = game.Run("show");
        // Level 1's list entry goes too, while level 2 keeps #1.
        Assert.DoesNotContain("Level 1)", screen);
        Assert.Contains("level 2 (#1 Level 2)", screen);
    }

    [Fact]
    public void MailSendsTheChosenLevelsAsAttachments()
    {
        // Each run gets a fresh temporary folder, so the single .eml check below sees only this
        // test's mail.
        string mailFolder = Directory.CreateTempSubdirectory("squeelings-mail").FullName;
        using Servers.MailServer server = new Servers.MailServer(mailFolder);
        Program.TrustMailServer(server);
        Program game = StartAtUserLevels();
        // The level list sends through the host and port set here, which point at the loopback
        // server.
        game.scene.levelSelect.smtpHost = server.Host;
        game.scene.levelSelect.smtpPort = server.Port;
        game.Run("click NewLevelButton", "tap 0 0", "click SaveButton", "tap 1 0", "click SaveButton",
            "click PauseButton", "click EditMenuCanvas/Panel/QuitToMenuButton", "wait 0.5");

        // Mail mode, toggle 2, Confirm: the loading screen stays up while the mail goes out.
        game.Run("click MailButton", "toggle 2", "click ConfirmButton");
        Assert.Contains("[LoadingCanvas]", game.Run("show"));
        // After 1.5 s of game time the send has finished, and both the loading screen and the
        // Confirm button are gone.
        game.Run("wait 1.5");

        string screen = game.Run("show");
        Assert.DoesNotContain("[LoadingCanvas]", screen);
        Assert.DoesNotContain("<ConfirmButton>", screen);
        // Exactly one message must arrive, with exactly one attachment, level2.lvl, whose decoded
        // bytes match the saved file byte for byte.
        string mail = Assert.Single(Directory.GetFiles(mailFolder, "*.eml"));
        MimeKit.MimePart attachment = Assert.IsType<MimeKit.MimePart>(Assert.Single(MimeKit.MimeMessage.Load(mail).Attachments));
        Assert.Equal("level2.lvl", attachment.FileName);
        using MemoryStream content = new MemoryStream();
        attachment.Content.DecodeTo(content);
        Assert.Equal(File.ReadAllBytes(UserFolder + "level2.lvl"), content.ToArray());

        // Creating and disposing a server leaves a loopback port with nothing listening on it, so
        // this send fails.
        Servers.MailServer down = new Servers.MailServer(mailFolder); // a mail server that has stopped
        down.Dispose();
        game.scene.levelSelect.smtpPort = down.Port;
        // A failed send must still take down the loading screen and leave the Confirm button
        // hidden.
        game.Run("click MailButton", "toggle 1", "click ConfirmButton", "wait 1.5");
        screen = game.Run("show");
        Assert.DoesNotContain("[LoadingCanvas]", screen);
        Assert.DoesNotContain("<ConfirmButton>", screen);
    }

    [Fact]
    public void SerializedLevelKeepsItsFieldsAndPlays()
    {
        Program game = StartAtUserLevels();
        LevelData level = new LevelData
        {
            threeStarCount = 2,
            introText = "Hello",
            hexTypes = new HexType[,] { { HexType.Start }, { HexType.None }, { HexType.Goal } },
            startObfuscated = new[] { 2, 0 },
        };
        level.saveToFile("tempTest.txt");

        // Each of the three loaders must give back the same fields: by file name, from the user
        // folder (so saveToFile's file is found there), and from the bytes in memory.
        foreach (LevelData copy in new[] { LevelData.loadFromFile("tempTest.txt"), LevelData.loadFileFromDir("tempTest.txt", UserFolder),
            LevelData.loadFromByteArray(level.serializeToByteArray()) })
        {
            Assert.Equal(2, copy.threeStarCount);
            Assert.Equal("Hello", copy.introText);
            Assert.Equal(level.hexTypes, copy.hexTypes);
            Assert.Equal(level.startObfuscated, copy.startObfuscated);
        }

        game.Run("click NewLevelButton", "click BroadcastButton");
        Assert.Contains("IntroText: Hello", game.Run("show"));
        Assert.Equal("S . G", BottomRow(game));
        Assert.True(game.scene.gameplay.hexes[2, 0].isObfuscated);

        level.introText = "From the web";
        // The same bytes through LoadFromWeb give the same board, now with the changed intro.
        game.scene.gameplay.LoadFromWeb(level.serializeToByteArray(), true);
        Assert.Contains("IntroText: From the web", game.Run("show"));
        Assert.Equal("S . G", BottomRow(game));
    }
}
