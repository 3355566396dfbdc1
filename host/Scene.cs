// The host's part of Unity's: builds what the game's scene held in the editor (camera, event system,
// the game's objects, every canvas, text, button and panel the scripts name or Find, the prefabs)
// and wires each button to its handler. Missing art is a blank placeholder.
using System;
using System.Linq;
using System.Reflection;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Scene
{
    /// <summary>
    /// The game scripts and scroll rects Program needs after building: it drives the scripts and
    /// resizes the two rects.
    /// </summary>
    public Gameplay gameplay;
    public LevelSelect levelSelect;
    public Edit edit;
    public RectTransform scrollView, viewport;

    /// <summary>Builds the scene on a fresh engine, saving under persistentPath, and wakes it as a loaded scene.</summary>
    public static Scene Build(string persistentPath)
    {
        // The engine is reset before anything is made, and persistentDataPath set before any game
        // object exists, so code run during the scene sees the chosen folder.
        Loop.Reset();
        Application.persistentDataPath = persistentPath;
        LevelSelect.AllClusters.Clear(); // statics start anew with the player
        Loop.BeginScene();
        Scene scene = new Scene();
        scene.Make();
        Loop.EndScene();
        return scene;
    }

    static GameObject Ui(string name, Transform parent, params Type[] components)
    {
        // RectTransform is always the first component, so callers can cast transform to
        // RectTransform; SetParent with false keeps the local position, rotation and scale.
        GameObject go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        if (parent != null) go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(100, 100);
        return go;
    }

    static Text Label(string name, Transform parent, string text = "")
    {
        Text label = Ui(name, parent, typeof(Text)).GetComponent<Text>();
        label.text = text;
        return label;
    }

    static Button Press(string name, Transform parent, UnityAction onClick, string label = null)
    {
        Button button = Ui(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();
        if (onClick != null) button.onClick.AddListener(onClick);
        // The label is a child named Text, so Show prints it as the button's label rather than as
        // a separate text line.
        if (label != null) Label("Text", button.transform, label);
        return button;
    }

    static Canvas Canvas(string name, bool active = true)
    {
        // A canvas is a root object sized to the screen at build time; ResizeCanvases never
        // changes it afterwards.
        GameObject go = Ui(name, null, typeof(Canvas));
        ((RectTransform)go.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        // Passing false hides the canvas by deactivating its object, while its Canvas component
        // stays enabled.
        go.SetActive(active);
        return go.GetComponent<Canvas>();
    }

    static StarUI Stars(string name, Transform parent, bool withTapTexts)
    {
        StarUI stars = Ui(name, parent, typeof(StarUI)).GetComponent<StarUI>();
        // There are always three icons, Star0 to Star2, left to right.
        stars.starIcons = Enumerable.Range(0, 3).Select(i => Ui("Star" + i, stars.transform, typeof(Image))).ToArray();
        // Without tap texts the array is empty, so SetStarCount writes nothing to this display.
        stars.tapCountTexts = withTapTexts ? Enumerable.Range(0, 3).Select(i => Label("Taps" + i, stars.transform)).ToArray() : new Text[0];
        return stars;
    }

    static GameObject Asset(GameObject go)
    {
        // Hands the object to Loop.MakeAsset and returns it, so a prefab is made and assigned in
        // one expression.
        Loop.MakeAsset(go);
        return go;
    }

    void Make()
    {
        GameObject cameraObject = new GameObject("Main Camera", typeof(Camera));
        // The MainCamera tag lets Camera.main find this camera.
        cameraObject.tag = "MainCamera";
        cameraObject.transform.position = new Vector3(0, 0, -1000); // in front of every hex on the board
        Camera mainCam = cameraObject.GetComponent<Camera>();
        // EventSystem.current is set directly because Program's Click selects buttons through it.
        EventSystem.current = new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();

        gameplay = new GameObject("Gameplay").AddComponent<Gameplay>();
        levelSelect = new GameObject("LevelSelect").AddComponent<LevelSelect>();
        LevelGen levelGen = new GameObject("LevelGen").AddComponent<LevelGen>();
        edit = new GameObject("Edit").AddComponent<Edit>();
        new GameObject("Main").AddComponent<Main>();
        // g and l are short aliases for the many assignments below.
        Gameplay g = gameplay;
        LevelSelect l = levelSelect;
        g.mainCam = mainCam;
        g.levelGen = levelGen;

        // the game screen
        g.GameCanvas = Canvas("GameCanvas");
        Transform game = g.GameCanvas.transform;
        g.BackgroundImage = Ui("Background", game, typeof(Image)).GetComponent<Image>();
        g.reloadButton = Press("ReloadButton", game, g.HandleReloadButton).gameObject;
        g.menuButton = Press("MenuButton", game, g.HandlePauseButton).gameObject;
        // The undo handler's object is stored in BackButton but named UndoButton, the name click
        // commands use.
        g.BackButton = Press("UndoButton", game, g.HandleUndoButton).gameObject;
        g.SeedsText = Label("SeedsText", game);
        g.DebugLevelNumText = Label("DebugLevelNumText", game);
        g.CoinsTotalText = Label("CoinsTotalText", game);
        g.starCount = Stars("StarCount", game, true);

        g.PauseMenuCanvas = Canvas("PauseMenuCanvas", false);
        Transform pause = Ui("Panel", g.PauseMenuCanvas.transform).transform;
        Press("ResumeButton", pause, g.HandleUnPause, "RESUME");
        Press("RestartButton", pause, g.ResetCurrentLevel, "RETRY");
        Press("QuitToMenuButton", pause, g.InvokeLevelSelect, "LEVEL SELECT");
        Press("EditLevelButton", pause, g.ToggleEditMode, "EDIT LEVEL");
        g.NewRandomLevelButton = Press("NewRandomLevelButton", pause, g.NewRandomLevel, "NEW RANDOM LEVEL");
        // Starts hidden inside the pause panel.
        g.NewRandomLevelButton.gameObject.SetActive(false);

        g.WonLevelCanvas = Canvas("WonLevelCanvas", false);
        Transform won = Ui("Panel", g.WonLevelCanvas.transform).transform;
        g.WonLevelText = Label("WonLevelText", won);
        g.WonLevelStarDisplay = Stars("StarDisplay", won, false);
        // VictoryStarCount is LevelSelect's field, although its text sits on the won panel.
        l.VictoryStarCount = Label("VictoryStarCount", Ui("CoinDisplay", won, typeof(Image)).transform);
        Transform ratings = Ui("RatingButtons", won).transform;
        for (int i = 0; i < 5; i++)
        {
            // Each lambda captures its own copy, so Rating3 submits 3; capturing i itself would
            // give every button the 5 left after the loop.
            int rating = i;
            Ui("Image", Press("Rating" + i, ratings, () => g.HandleSubmitLevelRating(rating)).transform, typeof(Image));
        }
        Press("LeftButton", won, g.InvokeLevelSelect, "MENU");
        Press("RightButton", won, g.NextLevel, "NEXT");
        g.RetryButton = Press("RetryButton", won, g.ResetCurrentLevel, "RETRY");

        g.LostLevelCanvas = Canvas("LostLevelCanvas", false);
        Transform lost = Ui("Panel", g.LostLevelCanvas.transform).transform;
        g.LostLevelText = Label("LostLevelText", lost);
        Press("LeftButton", lost, g.InvokeLevelSelect, "MENU");
        // Here RightButton calls NextLevel under the label SKIP, where the won panel's says NEXT.
        Press("RightButton", lost, g.NextLevel, "SKIP");
        Press("RetryButton", lost, g.ResetCurrentLevel, "RETRY");

        g.PopupCanvas = Canvas("PopupCanvas");
        GameObject popupPanel = Ui("Panel", g.PopupCanvas.transform);
        g.IntroText = Label("IntroText", popupPanel.transform);
        // The popup canvas stays on but its panel is hidden, so Show prints only its header until
        // the panel is activated.
        popupPanel.SetActive(false);

        g.LoadingCanvas = Canvas("LoadingCanvas", false);
        Label("LoadingText", g.LoadingCanvas.transform, "LOADING...");

        g.EditModeCanvas = Canvas("EditModeCanvas", false);
        Transform editor = g.EditModeCanvas.transform;
        Press("PlayButton", editor, g.ToggleEditMode, "PLAY / EDIT");
        Press("SeedButton", editor, edit.SeedBoard, "SEED");
        Press("SaveButton", editor, edit.SaveLevel, "SAVE");
        Press("BroadcastButton", editor, g.ToggleBroadcast, "PLAY TEST LEVEL");
        Press("PauseButton", editor, g.HandlePauseButton, "MENU");

        g.EditMenuCanvas = Canvas("EditMenuCanvas", false);
        Transform editMenu = Ui("Panel", g.EditMenuCanvas.transform).transform;
        Press("ResumeButton", editMenu, g.HandleUnPause, "RESUME");
        Press("QuitToMenuButton", editMenu, g.InvokeLevelSelect, "LEVEL SELECT");

        g.DebugMenuCanvas = Canvas("DebugMenuCanvas", false);
        Transform debug = Ui("Panel", g.DebugMenuCanvas.transform).transform;
        g.DebugCoinsText = Label("DebugCoinsText", debug);
        Press("AddCoinsButton", debug, g.DebugAddCoins, "+100 COINS");
        Press("RemoveCoinsButton", debug, g.DebugRemoveCoins, "-100 COINS");
        Press("ResetSaveButton", debug, g.ResetSave, "RESET SAVE");
        // BACK returns to level select through the same handler as the menu buttons.
        Press("CloseButton", debug, g.InvokeLevelSelect, "BACK");
        // the level-select arrow stops at LEAFY LESSONS; the developers reach CREATIVE CLEARING from here
        Press("PreviousClusterButton", debug, l.PreviousCluster, "PREVIOUS CLUSTER");

        // level select
        g.LevelSelectCanvas = l.levelSelectCanvas = Canvas("LevelSelectCanvas");
        l.gameCanvas = g.GameCanvas;
        Transform select = g.LevelSelectCanvas.transform;
        l.parallaxBG = Ui("ParallaxBG", select, typeof(Image));
        l.borderCanvas = Ui("BorderCanvas", select);
        l.topBorder = Ui("TopBorder", l.borderCanvas.transform, typeof(Image));
        l.botBorder = Ui("BotBorder", l.borderCanvas.transform, typeof(Image));
        l.borderImage = Ui("BorderImage", select, typeof(RawImage)).GetComponent<RawImage>();
        // The border camera is a plain object, outside every canvas.
        l.borderCam = new GameObject("BorderCamera", typeof(Camera)).GetComponent<Camera>();
        l.HeaderBG = Ui("HeaderBG", select, typeof(Image)).GetComponent<Image>();
        l.HeaderFrame = Ui("HeaderFrame", select, typeof(Image)).GetComponent<Image>();
        l.ClusterHeader = Label("ClusterHeader", select);
        l.TotalStarCount = Label("TotalStarCount", select);
        l.LockIcons = Ui("LockIcons", select, typeof(Image));
        l.previousClusterButton = Press("PreviousClusterButton", select, l.PreviousCluster, "<").gameObject;
        l.nextClusterButton = Press("NextClusterButton", select, l.NextCluster, ">").gameObject;
        g.RerollButton = Press("RerollButton", select, g.RerollRandomLevel, "RANDOM LEVEL");
        Press("DebugButton", select, g.ShowDebugMenu, "DEBUG");
        l.mailButton = Press("MailButton", select, l.ToggleMailState);
        l.deleteButton = Press("DeleteButton", select, l.ToggleDeleteState);
        // Mail and delete buttons carry no label, only two RawImage children, so Show prints them
        // by name alone.
        foreach (Button button in new[] { l.mailButton, l.deleteButton })
        {
            Ui("buttonFrame", button.transform, typeof(RawImage));
            Ui("RawImage", button.transform, typeof(RawImage));
        }
        // The confirm button's label is empty, so Show lists it by name only.
        l.confirmButton = Press("ConfirmButton", Ui("ConfirmGroup", select).transform, l.ConfirmListSelections, "");
        scrollView = (RectTransform)Ui("ScrollView", select).transform;
        viewport = (RectTransform)Ui("Viewport", scrollView).transform;
        // ScrollView holds Viewport holds Content; Content is where Show switches to ShowLevels,
        // and only buttons placed directly under it count as level buttons.
        l.levelSelectContent = (RectTransform)Ui("Content", viewport).transform;
        l.newLevelButtonGroup = Ui("NewLevelGroup", l.levelSelectContent);
        Press("NewLevelButton", l.newLevelButtonGroup.transform, g.CreateNewLevel, "NEW LEVEL");
        // Three icons with blank sprites, kept off any canvas.
        l.levelIconTextureGroup = new GameObject("LevelIcons");
        for (int i = 0; i < 3; i++)
        {
            GameObject icon = new GameObject("Icon" + i, typeof(SpriteRenderer));
            icon.transform.SetParent(l.levelIconTextureGroup.transform);
            icon.GetComponent<SpriteRenderer>().sprite = new Sprite { name = "blank" };
        }
        // Called only once the scroll view and viewport exist, since it sets both.
        ResizeCanvases();

        l.unlockCanvas = Canvas("UnlockCanvas", false);
        Transform unlock = Ui("Panel", l.unlockCanvas.transform).transform;
        l.UnlockContent = Label("UnlockContent", unlock);
        l.UnlockStarCount = Label("UnlockStarCount", unlock);
        // The unlock button's only text is UnlockStarCost.
        l.UnlockStarCost = Label("UnlockStarCost", Press("UnlockButton", unlock, l.UnlockCluster).transform);
        Press("WatchAdButton", unlock, l.WatchAd, "WATCH AD");
        Press("CloseButton", unlock, l.RemoveUnlockPrompt, "X");

        // fireworks to copy (a looping particle system each)
        g.FireworkGroup = new GameObject("FireworkGroup");
        for (int i = 0; i < 3; i++)
        {
            GameObject firework = new GameObject("Firework" + i, typeof(ParticleSystem));
            // Each firework is a looping particle system with a one-second duration; the group
            // itself starts inactive.
            firework.GetComponent<ParticleSystem>().main = new ParticleSystem.MainModule { loop = true, duration = 1f };
            firework.transform.SetParent(g.FireworkGroup.transform);
        }
        g.FireworkGroup.SetActive(false);

        // prefabs
        g.HexPrefab = Asset(new GameObject("Hex"));
        new GameObject("Squeeling").transform.SetParent(g.HexPrefab.transform); // child 0: what is shown
        Hex hex = g.HexPrefab.AddComponent<Hex>();
        // Every public Hex field marked SpineAnimation is set to its own name, so each animation
        // name equals the field that holds it.
        foreach (FieldInfo field in typeof(Hex).GetFields().Where(f => f.IsDefined(typeof(SpineAnimation))))
        {
            field.SetValue(hex, field.Name); // animation names
        }
        hex.obfuscatePrefab = Asset(new GameObject("ObfuscateParticle", typeof(ParticleSystem)));
        g.HexPrefab.AddComponent<SkeletonAnimation>();
        g.HexPrefab.AddComponent<SphereCollider>().radius = 2.2f; // the hex's width, at the scale the board gives it

        // The level button prefab has no parent, and its onClick calls the prefab's own
        // LevelSelectButton.OnClick.
        l.buttonPrefab = Asset(Ui("LevelButton", null, typeof(Image), typeof(Button), typeof(LevelSelectButton)));
        Transform levelButton = l.buttonPrefab.transform;
        LevelSelectButton buttonScript = l.buttonPrefab.GetComponent<LevelSelectButton>();
        l.buttonPrefab.GetComponent<Button>().onClick.AddListener(buttonScript.OnClick);
        ((RectTransform)Label("LevelNameText", levelButton).transform).sizeDelta = new Vector2(100, 30);
        Label("LevelNumText", levelButton);
        buttonScript.starUI = Stars("StarDisplay", levelButton, false);
        Ui("LockIcon", levelButton, typeof(Image));
        GameObject toggle = Ui("Toggle", levelButton, typeof(Toggle));
        toggle.GetComponent<Toggle>().onValueChanged.AddListener(buttonScript.OnToggle);
        Ui("Checkmark", Ui("Background", toggle.transform, typeof(Image)).transform, typeof(Image));
        // The toggle starts inactive, so the toggle command refuses and Show prints no box until
        // code activates it.
        toggle.SetActive(false);

        l.borderSide = Asset(Ui("BorderSide", null, typeof(Image)));
        l.borderURcorner = Asset(Ui("BorderURCorner", null, typeof(Image)));
        l.borderULcorner = Asset(Ui("BorderULCorner", null, typeof(Image)));
        ((RectTransform)l.borderSide.transform).sizeDelta = new Vector2(64, 256);
    }

    /// <summary>Stretches the canvases over the screen, as a canvas scaler does when the screen turns.</summary>
    public void ResizeCanvases()
    {
        // Only the scroll view and viewport follow the screen: a 1080 by 1920 screen makes both
        // 1080 by 1920, and Program's cluster width 2160.
        foreach (RectTransform rect in new[] { scrollView, viewport })
        {
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        }
    }
}
