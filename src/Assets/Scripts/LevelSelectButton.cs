using UnityEngine;

public class LevelSelectButton : MonoBehaviour
{
    public int LevelNum;
    public int ClusterIndex; // the level's place in its cluster
    public StarUI starUI;

    public void OnClick()
    {
        int cluster = LevelSelect.master.currentCluster;
        if (LevelSelect.AllClusters[cluster].isUnlocked || ((ClusterIndex == 0 || ClusterIndex == 1) && cluster < 7))
        { // The first two levels of each cluster are always open (as updateList shows the lock icon)
            Gameplay.master.currentClusterIndex = ClusterIndex;
            LevelSelect.master.levelToPlay = LevelNum;
            LevelSelect.master.clusterIndexToPlay = ClusterIndex;
            Gameplay.master.LoadAndSpawnPuzzle(LevelNum, true);
        }
        else
        {
            LevelSelect.master.UnlockPrompt(LevelNum, ClusterIndex);
        }
    }

    public void OnToggle(bool isOn)
    {
        if (isOn)
            LevelSelect.master.AddLevelNumToList(LevelNum);
        else
            LevelSelect.master.RemoveLevelNumFromList(LevelNum);
    }
}
