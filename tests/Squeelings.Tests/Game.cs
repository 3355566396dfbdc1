using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game on the built scene, with its own save folder, as the host does.</summary>
public static class Game
{
    public static Program Start(string saveFolder = null)
    {
        Debug.console = TextWriter.Null;
        UnityEngine.Random.InitState(1); // runs repeat
        // Landscape. LevelSelectTests check positions as multiples of this width, and the portrait
        // test swaps it to 720x1280.
        Screen.width = 1280;
        Screen.height = 720;
        saveFolder = saveFolder ?? Directory.CreateTempSubdirectory("squeelings").FullName;
        return new Program(Scene.Build(saveFolder));
    }

    /// <summary>Writes a level file into the save folder (a board made for a test).</summary>
    public static void WriteLevel(int levelNum, int threeStarTaps, params string[] row)
    {
        // Five header lines (three-star taps, width, height 1, -1, -1), then one hex name per
        // column, since each column holds one hex.
        string[] lines = new[] { threeStarTaps.ToString(), row.Length.ToString(), "1", "-1", "-1" };
        File.WriteAllLines(Gameplay.levelFolder + "level" + levelNum + ".lvl", lines.Concat(row));
    }

    public static string Run(this Program program, params string[] commands)
    {
        string printed = "";
        foreach (string command in commands) printed += program.Run(command);
        return printed;
    }
}
