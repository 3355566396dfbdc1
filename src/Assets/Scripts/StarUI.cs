/*
 * Shows a star rating on the starIcons and, when tapCountTexts has entries, the tap limits for
 * three, two and one stars; count keeps the last number given.
 */
using UnityEngine;
using UnityEngine.UI;

public class StarUI : MonoBehaviour
{
    public int count = 3;
    public GameObject[] starIcons; // left to right
    public Text[] tapCountTexts; // the tap limits for three, two and one stars

    public void SetNumStars(int numStars, bool oneStarMode)
    {
        count = numStars;
        for (int i = 0; i < starIcons.Length; i++)
        {
            if (oneStarMode)
            {
                // In one-star mode only the first icon shows, white when any star is earned and
                // grey at zero.
                starIcons[i].SetActive(i == 0);
                starIcons[i].GetComponent<Image>().color = numStars > 0 ? Color.white : new Color(0.3f, 0.3f, 0.3f);
            }
            else
            {
                starIcons[i].SetActive(i < numStars);
            }
        }
    }

    public void SetStarCount(int threeStarTaps, int twoStarTaps, int oneStarTaps)
    {
        int[] taps = { threeStarTaps, twoStarTaps, oneStarTaps };
        for (int i = 0; i < tapCountTexts.Length && i < taps.Length; i++)
        {
            tapCountTexts[i].text = taps[i].ToString();
        }
    }

    public void TransitionStars(int numStars)
    {
        count = numStars;
        // Only hides icons from numStars on and never shows any: numStars 1 hides icons 1 and 2.
        for (int i = numStars; i < starIcons.Length; i++)
        {
            starIcons[i].SetActive(false);
        }
    }
}
