// The host program, doing Unity's part: builds the scene, starts the server stand-ins on loopback,
// runs frames of 1/60 s, turns typed commands into clicks and taps, and prints the screen as text.
// The Unity console (Debug.Log) goes to standard error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Program
{
    public readonly Scene scene;

    public Program(Scene scene)
    {
        this.scene = scene;
        Loop.Frame(); // the first frame: Start, and the game opens on level select
    }

    public static void Main(string[] args)
    {
        // The save folder is the first argument when one is given, otherwise a Squeelings folder
        // under local application data; both servers and the scene keep their files beneath it.
        string savePath = args.Length > 0 ? args[0] : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Squeelings");
        using Servers.LevelServer levelServer = new Servers.LevelServer(System.IO.Path.Combine(savePath, "levelserver"));
        using Servers.MailServer mailServer = new Servers.MailServer(System.IO.Path.Combine(savePath, "mailserver"));
        // ServicePointManager's callback is process-wide and is installed before the scene is
        // built, so it is in place for any mail connection the game later opens.
        TrustMailServer(mailServer);
        Program program = new Program(Scene.Build(savePath));
        // These addresses are set after the constructor has run the first frame, so they are in
        // place for every command but not for that frame's Start calls.
        program.scene.gameplay.levelServerUrl = levelServer.Url;
        program.scene.levelSelect.smtpHost = mailServer.Host;
        program.scene.levelSelect.smtpPort = mailServer.Port;
        string line;
        // Input ends at end of stream or on a line that is just quit; the using declarations then
        // dispose both servers as Main returns.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Console.Write(program.Run(line));
        }
    }

    /// <summary>Trusts exactly the mail stand-in's self-signed certificate.</summary>
    public static void TrustMailServer(Servers.MailServer mailServer)
    {
        System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            certificate != null && certificate.GetCertHashString() == mailServer.Certificate.GetCertHashString();
    }

    /// <summary>Runs one command; returns what it prints.</summary>
    public string Run(string line)
    {
        // Extra spaces are dropped, so "tap  3   4" reads as three words; a missing argument such
        // as "tap 3" throws IndexOutOfRangeException when words[2] is read.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        try
        {
            switch (words[0])
            {
                case "show": return Show();
                case "click": return Click(FindButton(words[1]));
                case "level": return Click(LevelButton(int.Parse(words[1])).GetComponent<Button>());
                case "toggle":
                    // The box is found by name under the level button; Scene builds it inactive,
                    // so this refuses until the game's code has activated it.
                    Toggle toggle = LevelButton(int.Parse(words[1])).transform.Find("Toggle").GetComponent<Toggle>();
                    if (!toggle.gameObject.activeInHierarchy) return "the toggles are not shown\n";
                    toggle.isOn = !toggle.isOn;
                    Loop.Frame();
                    return "";
                case "tap": return Tap(int.Parse(words[1]), int.Parse(words[2]));
                case "key":
                    // Parsing ignores case, so "key escape" names KeyCode.Escape; the key sits in
                    // keysDown for the Update calls of the frame that follows.
                    Input.keysDown.Add(Enum.Parse<KeyCode>(words[1], true));
                    Loop.Frame();
                    return "";
                case "wait":
                    // The invariant culture means a decimal point is always a dot, whatever the
                    // system locale.
                    Wait(float.Parse(words[1], CultureInfo.InvariantCulture));
                    return "";
                case "screen":
                    Screen.width = int.Parse(words[1]);
                    Screen.height = int.Parse(words[2]);
                    // Orientation follows the new size: 1080 by 1920 gives Portrait, and a square
                    // screen counts as LandscapeLeft.
                    Input.deviceOrientation = Screen.height > Screen.width ? DeviceOrientation.Portrait : DeviceOrientation.LandscapeLeft;
                    // This changes the scroll view width, and with it the cluster width
                    // ShownClusterButtons divides by.
                    scene.ResizeCanvases();
                    Loop.Frame();
                    return "";
                case "scroll":
                    scene.levelSelect.HandleParallax(new Vector2(0, float.Parse(words[1], CultureInfo.InvariantCulture)));
                    Loop.Frame();
                    return "";
                default:
                    return "commands: show, click PATH, level N, toggle N, tap X Y, key K, wait SECONDS, screen W H, scroll Y, quit\n";
            }
        }
        catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            // Errors of the four caught kinds (an argument missing, a number or key that will not
            // parse, a button or level not found) print as one line and the loop goes on; any
            // other exception leaves Run.
            return e.Message + "\n";
        }
    }

    /// <summary>
    /// Rounds the time to whole frames: with frames of 1/60 s, wait 0.5 runs 30 frames and wait
    /// 0.001 runs none.
    /// </summary>
    public void Wait(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / Loop.FrameTime); i++) Loop.Frame();
    }

    /// <summary>
    /// Selects the button in the current event system, calls its onClick listeners, then runs one
    /// frame so Update code reacts; a button that is not interactable is only reported.
    /// </summary>
    string Click(Button button)
    {
        if (!button.interactable) return button.name + " is not interactable\n";
        EventSystem.current.SetSelectedGameObject(button.gameObject);
        button.onClick.Invoke();
        Loop.Frame();
        return "";
    }

    /// <summary>A shown button, by its path from a canvas (e.g. WonLevelCanvas/Panel/RightButton) or by a name no other shown button has.</summary>
    Button FindButton(string path)
    {
        // Only buttons whose object is active in the hierarchy and whose root canvas, if any, is
        // enabled are candidates.
        List<Button> shown = Loop.SceneObjects().Where(go => go.GetComponent<Button>() != null && Shown(go)).Select(go => go.GetComponent<Button>()).ToList();
        // A bare name matches only a whole path segment: "RightButton" matches
        // WonLevelCanvas/Panel/RightButton, but "Button" does not, because the suffix must follow
        // a slash.
        List<Button> found = shown.Where(b => PathOf(b.gameObject) == path || PathOf(b.gameObject).EndsWith("/" + path)).ToList();
        if (found.Count == 1) return found[0];
        // Won and lost panels both hold LeftButton, RightButton and RetryButton, so a bare name
        // resolves only while one of them is shown; otherwise the full paths found are listed.
        throw new InvalidOperationException(found.Count == 0 ? "no shown button " + path : "more than one button " + path + ": " + string.Join(", ", found.Select(b => PathOf(b.gameObject))));
    }

    static string PathOf(GameObject go)
    {
        // Joins names from the root down, e.g. WonLevelCanvas/Panel/RightButton.
        return go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;
    }

    static bool Shown(GameObject go)
    {
        // Climbs to the top of the hierarchy; only a Canvas on that root is consulted.
        Transform root = go.transform;
        while (root.parent != null) root = root.parent;
        Canvas canvas = root.GetComponent<Canvas>();
        // activeInHierarchy covers a canvas hidden by deactivating its object, the enabled test a
        // canvas whose component is switched off while its object stays active.
        return go.activeInHierarchy && (canvas == null || canvas.enabled);
    }

    /// <summary>The level buttons of the cluster shown (each cluster's buttons stand two screen widths apart).</summary>
    IEnumerable<GameObject> ShownClusterButtons()
    {
        LevelSelect l = scene.levelSelect;
        // A scroll view 1080 wide gives clusters 2160 apart: a button at x 3000 has floor(3000 /
        // 2160) = 1 and belongs to cluster 1, one at x -10 to cluster -1.
        float clusterWidth = 2 * scene.scrollView.rect.width;
        // Only buttons placed directly under the scroll content count, not ones moved elsewhere.
        return l.allButtons.Where(b => b.transform.parent == l.levelSelectContent && (int)Math.Floor(b.transform.localPosition.x / clusterWidth) == l.currentCluster);
    }

    GameObject LevelButton(int levelNum)
    {
        GameObject button = ShownClusterButtons().FirstOrDefault(b => b.GetComponent<LevelSelectButton>().LevelNum == levelNum);
        // Also refuses a button of the current cluster that is inactive or whose canvas is off.
        if (button == null || !Shown(button)) throw new InvalidOperationException("no level " + levelNum + " shown");
        return button;
    }

    string Tap(int x, int y)
    {
        Hex[,] hexes = scene.gameplay.hexes;
        // With no board, or coordinates outside it, the tap is reported instead of throwing.
        if (hexes == null || x < 0 || y < 0 || x >= hexes.GetLength(0) || y >= hexes.GetLength(1)) return "no hex " + x + "," + y + "\n";
        // Aims at the hex centre projected through the main camera, so a ray cast back from that
        // screen point meets the hex's collider.
        Input.mousePosition = scene.gameplay.mainCam.WorldToScreenPoint(hexes[x, y].transform.position);
        // Press and release fall in separate frames, so code that looks for the button going down
        // and code that looks for it coming up each get an Update.
        Input.mouseDown = Input.mouseHeld = true;
        Loop.Frame();
        Input.mouseUp = true;
        Loop.Frame();
        return "";
    }

    /// <summary>
    /// Show looks every hex up with the indexer, so each HexType a board can hold needs an entry
    /// here.
    /// </summary>
    static readonly Dictionary<HexType, char> letters = new Dictionary<HexType, char>
    {
        { HexType.None, '.' }, { HexType.Base, 'o' }, { HexType.Start, 'S' }, { HexType.Goal, 'G' }, { HexType.Spread, '+' },
        { HexType.Retract, 'r' }, { HexType.Slow, 's' }, { HexType.Grouped, 'F' }, { HexType.Shielded, 'H' }, { HexType.Unshielded, 'U' },
        { HexType.Disabler, 'Z' }, { HexType.Disable, 'z' }, { HexType.Disabled, 'x' }, { HexType.Wall, '#' },
    };

    /// <summary>The screen as text: each shown canvas with its texts and buttons, then the board.</summary>
    public string Show()
    {
        StringBuilder screen = new StringBuilder();
        // Only root objects carrying a shown Canvas are printed, in the order SceneObjects yields
        // them.
        foreach (GameObject root in Loop.SceneObjects().Where(go => go.transform.parent == null && go.GetComponent<Canvas>() != null && Shown(go)))
        {
            screen.AppendLine("[" + root.name + "]");
            foreach (Transform child in root.transform) ShowObject(child.gameObject, screen);
        }
        Hex[,] hexes = scene.gameplay.hexes;
        // The board prints only while GameCanvas is enabled and a board exists.
        if (scene.gameplay.GameCanvas.enabled && hexes != null)
        {
            screen.AppendLine("[board] x 0.." + (hexes.GetLength(0) - 1) + " across, y from the top row down");
            // Rows run from the highest y down, so the first printed row is the top of the board.
            for (int y = hexes.GetLength(1) - 1; y >= 0; y--)
            {
                // Even rows get one more space than odd rows, offsetting alternate rows: y 3
                // prints "y 3 " and y 2 "y 2  "; PadLeft keeps numbers up to 99 aligned.
                screen.Append("y" + y.ToString().PadLeft(2) + (y % 2 == 0 ? "  " : " "));
                for (int x = 0; x < hexes.GetLength(0); x++) screen.Append(letters[hexes[x, y].type]).Append(' ');
                screen.AppendLine();
            }
        }
        return screen.ToString();
    }

    void ShowObject(GameObject go, StringBuilder screen)
    {
        // activeSelf is enough because a parent is checked before its children are visited.
        if (!go.activeSelf) return;
        // The scroll content holds the level buttons, printed one line each by ShowLevels instead
        // of walked.
        if (go.transform == scene.levelSelect.levelSelectContent)
        {
            ShowLevels(screen);
            return;
        }
        Text text = go.GetComponent<Text>();
        // A text whose parent is a button is skipped here, because it appears as that button's
        // label.
        if (text != null && text.text != "" && go.transform.parent.GetComponent<Button>() == null) screen.AppendLine("  " + go.name + ": " + text.text.Replace("\n", " / "));
        Button button = go.GetComponent<Button>();
        if (button != null)
        {
            Text label = go.GetComponentInChildren<Text>();
            // Newlines become " / " so each object stays on one line, and "(off)" marks a button
            // that is not interactable.
            screen.AppendLine("  <" + go.name + ">" + (label != null && label.text != "" ? " " + label.text.Replace("\n", " / ") : "") + (button.interactable ? "" : " (off)"));
        }
        StarUI stars = go.GetComponent<StarUI>();
        if (stars != null) screen.AppendLine("  " + go.name + ": " + stars.starIcons.Count(s => s.activeSelf) + " stars");
        foreach (Transform child in go.transform)
        {
            // Under a StarUI only text children are walked, so tap counts are listed while the
            // star images appear only as the count above.
            if (stars == null || child.GetComponent<Text>() != null) ShowObject(child.gameObject, screen);
        }
    }

    void ShowLevels(StringBuilder screen)
    {
        // The NEW LEVEL entry is written for cluster 0 without reading the NewLevelGroup object.
        if (scene.levelSelect.currentCluster == 0) screen.AppendLine("  <NewLevelButton> NEW LEVEL");
        foreach (GameObject button in ShownClusterButtons())
        {
            Transform t = button.transform;
            string name = t.Find("LevelNameText").GetComponent<Text>().text;
            string line = "  level " + button.GetComponent<LevelSelectButton>().LevelNum + " (#" + t.Find("LevelNumText").GetComponent<Text>().text + (name != "" ? " " + name : "") + ")";
            if (t.Find("StarDisplay").gameObject.activeSelf) line += " stars " + button.GetComponent<LevelSelectButton>().starUI.starIcons.Count(s => s.activeSelf);
            // "locked" is printed only when the lock icon and the star display are both active.
            if (t.Find("LockIcon").gameObject.activeSelf && t.Find("StarDisplay").gameObject.activeSelf) line += " locked";
            if (t.Find("Toggle").gameObject.activeSelf) line += t.Find("Toggle").GetComponent<Toggle>().isOn ? " [x]" : " [ ]";
            screen.AppendLine(line);
        }
    }
}
