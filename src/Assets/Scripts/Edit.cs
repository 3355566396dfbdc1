/*
 * Edits a board in editor mode: while Gameplay is in that mode, each left click on a hex moves its
 * type one step along paintOrder. SaveLevel writes the board, in the line format GenerateSaveData
 * builds, to the next free user level file. Awake stores the instance in master, and the other
 * methods act on Gameplay.master's hexes, so a board must exist first.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Edit : MonoBehaviour
{
    public static Edit master;

    /// <summary>
    /// The size GenerateSaveData writes and loops over; editCurrentBoard copies it from the current
    /// board, and it must not exceed the hexes array.
    /// </summary>
    public int editorBoardSizeX = 10;
    public int editorBoardSizeY = 7;
    public int maxAmmoCount = 3; // three-star taps of the board being edited

    // flags for LevelGen.EditModeSeed
    public bool enableShielded;
    public bool onlyShielded;
    public bool enableSlow;
    public bool enableDisabler;

    // what a click on a hex in editor mode turns it into next
    static readonly HexType[] paintOrder = { HexType.None, HexType.Base, HexType.Start, HexType.Goal, HexType.Shielded, HexType.Slow, HexType.Grouped, HexType.Disabler };

    void Awake()
    {
        master = this;
    }

    void Update()
    {
        if (Gameplay.master.curMode != Gameplay.gameMode.editor || !Input.GetMouseButtonDown(0))
        {
            return;
        }

        RaycastHit hit;
        if (Physics.Raycast(Gameplay.master.mainCam.ScreenPointToRay(Input.mousePosition), out hit))
        {
            Hex hex = hit.collider.gameObject.GetComponent<Hex>();
            if (hex != null)
            {
                // IndexOf gives -1 for a type outside paintOrder, so Wall goes to None; the last
                // entry, Disabler, wraps as (7 + 1) % 8 = 0 to None.
                int next = (System.Array.IndexOf(paintOrder, hex.type) + 1) % paintOrder.Length;
                hex.JumpToType(paintOrder[next]);
            }
        }
    }

    public void newBoard()
    {
        Gameplay.master.SpawnBlankBoard(editorBoardSizeX, editorBoardSizeY);
        Gameplay.master.SetupNeighbors(editorBoardSizeX, editorBoardSizeY);
    }

    public void editCurrentBoard()
    {
        editorBoardSizeX = Gameplay.master.hexes.GetLength(0);
        editorBoardSizeY = Gameplay.master.hexes.GetLength(1);
        maxAmmoCount = Gameplay.master.threeStarTaps;
    }

    public void SeedBoard()
    {
        Gameplay.master.levelGen.EditModeSeed(Gameplay.master.hexes, enableShielded, onlyShielded, enableSlow, enableDisabler);
    }

    // the board in the lines BuildLevel reads: three-star taps, size, obfuscated hex, then each hex's type
    public string[] GenerateSaveData()
    {
        Hex[,] hexes = Gameplay.master.hexes;
        List<string> lines = new List<string> { maxAmmoCount.ToString(), editorBoardSizeX.ToString(), editorBoardSizeY.ToString() };
        string obfuscatedX = "-1", obfuscatedY = "-1";
        List<string> types = new List<string>();
        for (int x = 0; x < editorBoardSizeX; x++)
        {
            for (int y = 0; y < editorBoardSizeY; y++)
            {
                // Types go x-major: all of column 0, then column 1; a 10 by 7 board gives 3 + 2 +
                // 70 = 75 lines.
                types.Add(hexes[x, y].type.ToString());
                if (hexes[x, y].isObfuscated)
                {
                    obfuscatedX = x.ToString();
                    obfuscatedY = y.ToString();
                }
            }
        }
        lines.Add(obfuscatedX);
        lines.Add(obfuscatedY);
        lines.AddRange(types);
        return lines.ToArray();
    }

    public void SaveLevel()
    {
        string userFolder = Gameplay.levelFolder + "user" + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(userFolder);
        // Takes one more than the highest user level found, at least 1: existing 1, 2 and 5 give
        // level6.lvl.
        int levelNum = 1;
        foreach (int userLevel in Gameplay.master.FigureUserLevels(true))
        {
            levelNum = System.Math.Max(levelNum, userLevel + 1);
        }
        File.WriteAllLines(userFolder + "level" + levelNum + ".lvl", GenerateSaveData());
        Debug.Log("saved level" + levelNum + ".lvl");
    }
}
