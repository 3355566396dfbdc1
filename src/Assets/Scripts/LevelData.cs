/*
 * Holds one level's settings and moves them to and from disk, byte arrays or text, always through
 * SerializationUtil. saveToFile and loadFromFile both work in the "user" subfolder of
 * Gameplay.levelFolder, while loadFileFromDir reads from any directory the caller gives.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;


[System.Serializable]
public class LevelData
{

    public int threeStarCount;
    public string introText;
    public string levelName;

    public HexType[,] hexTypes;
    public int[] startObfuscated;

    public void saveToFile(string fileName)
    {
        Debug.Log("saved: " + fileName);
        // Makes sure the user folder exists before SerializationUtil writes the file into it.
        System.IO.DirectoryInfo info = new System.IO.DirectoryInfo(Gameplay.levelFolder + "user" + System.IO.Path.DirectorySeparatorChar);
        if (!info.Exists)
        {
            info.Create();
        }
        SerializationUtil.serializeObjectToFile(this, fileName, Gameplay.levelFolder + "user" + System.IO.Path.DirectorySeparatorChar);

    }

    //Note: dirName should contain at the end "System.IO.Path.DirectorySeparatorChar" since I can't rely on myself to always remember to just append it on
    public static LevelData loadFromFile(string fileName)
    {
        return SerializationUtil.deserializeObjectFromFile<LevelData>(fileName, Gameplay.levelFolder+"user"+ System.IO.Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Here dirName is passed on unchanged, so it must already end with the separator.
    /// </summary>
    public static LevelData loadFileFromDir(string fileName, string dirName)
    {
        return SerializationUtil.deserializeObjectFromFile<LevelData>(fileName, dirName);
    }

    public string serializeToString()
    {
        // Turns the same bytes that serializeToByteArray returns into text, using the platform's
        // default encoding.
        return System.Text.Encoding.Default.GetString(SerializationUtil.toByteArray(this));
    }

    public byte[] serializeToByteArray()
    {
        return SerializationUtil.toByteArray(this);
    }

    public static LevelData loadFromByteArray(byte[] data)
    {
        return(SerializationUtil.createFromByteArray<LevelData>(data));
    }

}
