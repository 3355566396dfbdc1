/*
 * Checks the game opens on level select, then wins level 1 by tapping cell (0, 0) twice and
 * waiting.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void OpensOnLevelSelectAndWinsLevelOne()
    {
        Program game = Game.Start();
        Assert.Contains("ClusterHeader: LEAFY LESSONS", game.Run("show"));

        game.Run("level 1", "tap 0 0", "tap 0 0", "wait 5");

        string screen = game.Run("show");
        Assert.Contains("[WonLevelCanvas]", screen);
        Assert.Contains("What a happy squeeling!", screen);
    }
}
