/*
 * Builds each scene in code. Register maps a scene name to a builder method, and Engine.LoadScene
 * runs the matching builder. Each builder creates GameObjects under the exact names the scripts
 * look up. It attaches components, sets the scripts' public fields directly and sets private ones
 * through Wire. Objects created inactive, and all their children, count as absent to FindActive
 * and Show until a script activates them.
 */
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// One builder for each scene that the code loads: the objects, names, components and field wiring that
/// the scene file would hold and the scripts look up, in the order their Start must run.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Program loads this scene when no scene name is given on the command line.
    /// </summary>
    public const string First = "InitialScene";

    /// <summary>
    /// Must run before Engine.LoadScene; Program calls it first. The keys are the names that
    /// LoadScene receives.
    /// </summary>
    public static void Register()
    {
        Engine.RegisterScene(First, Initial);
        Engine.RegisterScene("HomeScene", Home);
        Engine.RegisterScene("SongSelectionScene", SongSelection);
        Engine.RegisterScene("GameScene3D", Game);
        Engine.RegisterScene("ResultScene", Result);
        Engine.RegisterScene("StoryScene", Story);
        Engine.RegisterScene("PlayerChartSelectScene", PlayerChartSelect);
    }

    /// <summary>
    /// A null parent makes a root object. An object created inactive also hides all its children,
    /// because activeInHierarchy is false for them.
    /// </summary>
    static GameObject Obj(string name, GameObject parent = null, bool active = true)
    {
        var o = new GameObject(name);
        o.transform.SetParent(parent?.transform);
        o.SetActive(active);
        return o;
    }

    /// <summary>
    /// Returns the component rather than the object, so callers append .gameObject where a field
    /// wants the GameObject.
    /// </summary>
    static T Add<T>(string name, GameObject parent = null, bool active = true) where T : Component, new() =>
        Obj(name, parent, active).AddComponent<T>();

    // [SerializeField] private fields, as the scene file sets them
    static void Wire(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

    /// <summary>
    /// The loader's progress bar and text are separate root objects, assigned to its fields.
    /// </summary>
    static void Initial()
    {
        var loader = Add<InitialDataLoad>("InitialDataLoad");
        loader.progressBar = Add<Image>("progressBar");
        loader.loadingtext = Add<TextMeshProUGUI>("loadingtext");
    }

    /// <summary>
    /// Every panel is a root object. Input fields, buttons and sliders are created as children of
    /// their panel, so FindActive finds them only while that panel is active.
    /// </summary>
    static void Home()
    {
        var home = Add<HomeManager>("HomeManager");
        // Adds an Animator to the panel and leaves it inactive unless asked otherwise.
        // sign_upPanel, verificationPanel and forgot_password_verifyPanel are made with Obj
        // instead, so they have no Animator.
        GameObject Panel(string name, bool active = false)
        {
            var p = Obj(name, null, active);
            p.AddComponent<Animator>();
            return p;
        }
        TMP_InputField Field(string name, GameObject parent) => Add<TMP_InputField>(name, parent);

        // Only sign_inPanel and settingPanel start active.
        home.sign_inPanel = Panel("sign_inPanel", true);
        home.ifPlayer = Field("ifPlayer", home.sign_inPanel);
        home.ifPassword = Field("ifPassword", home.sign_inPanel);

        home.sign_upPanel = Obj("sign_upPanel", null, false);
        home.ifPlayer_signup = Field("ifPlayer_signup", home.sign_upPanel);
        home.ifEmail = Field("ifEmail", home.sign_upPanel);
        home.ifPassword1 = Field("ifPassword1", home.sign_upPanel);
        home.ifPassword2 = Field("ifPassword2", home.sign_upPanel);
        home.ifProductkey = Field("ifProductkey", home.sign_upPanel);

        home.verificationPanel = Obj("verificationPanel", null, false);
        home.ifVerify = Field("ifVerify", home.verificationPanel);

        home.forgot_passwordPanel = Panel("forgot_passwordPanel");
        // The two input fields sit one level deeper, under contents and contents2. contents2
        // starts inactive, so ifForgot_Verification_code stays hidden until it is shown.
        home.ifForgot_Player = Field("ifForgot_Player", Obj("contents", home.forgot_passwordPanel));
        home.ifForgot_Verification_code = Field("ifForgot_Verification_code", Obj("contents2", home.forgot_passwordPanel, false));
        home.forgot_password_verifyPanel = Obj("forgot_password_verifyPanel", null, false);

        home.reset_passwordPanel = Panel("reset_passwordPanel");
        home.ifNewPassword1 = Field("ifNewPassword1", home.reset_passwordPanel);
        home.ifNewPassword2 = Field("ifNewPassword2", home.reset_passwordPanel);

        home.mainUI = Panel("mainUI");
        home.bStory = Add<Button>("bStory", home.mainUI);
        // The click handlers are bound here, each calling home.OnClick with its own string.
        home.bStory.onClick.AddListener(() => home.OnClick("story_scene"));
        home.bPlayersChart = Add<Button>("bPlayersChart", home.mainUI);
        home.bPlayersChart.onClick.AddListener(() => home.OnClick("PlayerChart"));
        home.playerChartPanel = Obj("playerChartPanel", home.mainUI, false);
        // A child of mainUI, so it is hidden whenever mainUI is.
        home.mainUI_blackOut = Add<Image>("mainUI_blackOut", home.mainUI).gameObject;

        home.settingPanel = Panel("settingPanel", true);
        home.ifSpeed = Field("ifSpeed", home.settingPanel);
        home.ifJudgeTiming = Field("ifJudgeTiming", home.settingPanel);
        home.slBgmVol = Add<Slider>("slBgmVol", home.settingPanel);
        home.slSeVol = Add<Slider>("slSeVol", home.settingPanel);
        // Writes into home.toggles in place, so HomeManager must already hold an array with at
        // least two slots.
        home.toggles[0] = Add<Toggle>("keyTypeDefault", home.settingPanel);
        home.toggles[1] = Add<Toggle>("keyTypeCustom", home.settingPanel);

        home.songDownloadPanel = Obj("songDownloadPanel", null, false);
        home.imDownload = Add<Image>("imDownload", home.songDownloadPanel);
        home.DownloadProgress = Add<TextMeshProUGUI>("DownloadProgress", home.songDownloadPanel);

        // The fade object carries only a SpriteRenderer; the field stores its GameObject.
        home.fade = Add<SpriteRenderer>("fade").gameObject;
    }

    /// <summary>
    /// The manager and the UI refer to each other, and both links are set before the scene starts.
    /// </summary>
    static void SongSelection()
    {
        var manager = Add<SongSelectionManager>("SongSelectionManager");
        var ui = Add<SS_UImanager>("SS_UImanager");
        manager.uiManager = ui;
        ui.manager = manager;
        manager.bgm = Add<AudioSource>("bgm");

        // Builds 13 plates, song_plate (0) to song_plate (12). Each gets level and result
        // children, plus an inactive lockedPanel.
        for (int i = 0; i < 13; i++)
        {
            var plate = SongPlate(i);
            Add<SpriteRenderer>("level_back", plate);
            Add<TextMeshProUGUI>("level", plate);
            Add<SpriteRenderer>("result_easy", plate);
            Add<SpriteRenderer>("result_normal", plate);
            Add<SpriteRenderer>("result_hard", plate);
            Obj("lockedPanel", plate, false);
        }
        // Each difficulty button is an Image object with a circle_backlight child.
        GameObject DifficultyButton(string name)
        {
            var b = Add<Image>(name).gameObject;
            Obj("circle_backlight", b);
            return b;
        }
        ui.easy_btn = DifficultyButton("easy_btn");
        ui.normal_btn = DifficultyButton("normal_btn");
        ui.hard_btn = DifficultyButton("hard_btn");
        ui.jacket_light_obj = Add<SpriteRenderer>("jacket_light_obj").gameObject;
        ui.Jacket_image = Add<Image>("Jacket_image");
        ui.dt_title = Add<TextMeshProUGUI>("dt_title");
        ui.dt_author = Add<TextMeshProUGUI>("dt_author");
        ui.dt_chartEdit = Add<TextMeshProUGUI>("dt_chartEdit");
        ui.dt_score = Add<TextMeshProUGUI>("dt_score");

        // The sliders and texts are children of an inactive SettingPanel, so FindActive cannot
        // reach them until the panel is activated.
        ui.SettingPanel = Obj("SettingPanel", null, false);
        ui.scrollSensitivity_sl = Add<Slider>("scrollSensitivity_sl", ui.SettingPanel);
        ui.BGMVol_sl = Add<Slider>("BGMVol_sl", ui.SettingPanel);
        ui.tScrollSpeed = Add<TextMeshProUGUI>("tScrollSpeed", ui.SettingPanel);
        ui.tOffset = Add<TextMeshProUGUI>("tOffset", ui.SettingPanel);
    }

    /// <summary>
    /// Gives the plate a Renderer and children named song_title, author and Button, which
    /// PlayerChart_SS_UIManager.Init finds by name. If any were missing, Init would fail with a
    /// null reference.
    /// </summary>
    static GameObject SongPlate(int i)
    {
        var plate = Obj("song_plate (" + i + ")");
        plate.AddComponent<Renderer>();
        Add<TextMeshProUGUI>("song_title", plate);
        Add<TextMeshProUGUI>("author", plate);
        Add<Button>("Button", plate);
        return plate;
    }

    /// <summary>
    /// The same mutual manager and UI wiring as SongSelection. The plates get only SongPlate's
    /// three children.
    /// </summary>
    static void PlayerChartSelect()
    {
        var manager = Add<PlayerChartSelectManager>("PlayerChartSelectManager");
        var ui = Add<PlayerChart_SS_UIManager>("PlayerChart_SS_UIManager");
        manager.uiManager = ui;
        ui.manager = manager;
        manager.bgm = Add<AudioSource>("bgm");
        for (int i = 0; i < 13; i++) SongPlate(i);
    }

    /// <summary>
    /// The note prefabs are inactive children of the director, each with a NoteController.
    /// </summary>
    static void Game()
    {
        var director = Add<GameDirector>("GameDirector");
        GameObject Prefab(string name)
        {
            var p = Obj(name, director.gameObject, false);
            p.AddComponent<NoteController>();
            return p;
        }
        director.floorNote1 = Prefab("floorNote1");
        director.skyNote1 = Prefab("skyNote1");
        director.floorNote2 = Prefab("floorNote2");
        director.skyNote2 = Prefab("skyNote2");
        director.upNote = Prefab("upNote");
        director.downNote = Prefab("downNote");
        director.longNote = Prefab("longNote");
        // longNote also gets a LongNoteController holding a new Material, plus a MeshFilter and a
        // MeshRenderer.
        director.longNote.AddComponent<LongNoteController>().originalMatl = new Material();
        director.longNote.AddComponent<MeshFilter>();
        director.longNote.AddComponent<MeshRenderer>();
        director.pausePanel = Obj("pausePanel", null, false);
        // Retry and Quit are children of the inactive pausePanel, bound directly to the director's
        // methods.
        Add<Button>("Retry", director.pausePanel).onClick.AddListener(director.Retry);
        Add<Button>("Quit", director.pausePanel).onClick.AddListener(director.Quit);

        Add<AudioSource>("Audio");

        var ui = Add<UImanager>("UImanager");
        // NoteJudgement and SeHandler share the UImanager's object. The UI, the judgement and the
        // director are linked both ways in the next lines.
        var judgement = ui.gameObject.AddComponent<NoteJudgement>();
        ui.gameObject.AddComponent<SeHandler>();
        ui.gameDirector = director;
        ui.noteJudgement = judgement;
        judgement.gameDirector = director;
        judgement.uiManager = ui;
        // lanes and Judges are created here with 8 slots. judgeTexts is written in place, so
        // UImanager must already hold an array of at least 8.
        ui.lanes = new GameObject[8];
        ui.Judges = new GameObject[8];
        for (int i = 0; i < 8; i++)
        {
            ui.lanes[i] = Add<MeshRenderer>("lane (" + i + ")").gameObject;
            ui.Judges[i] = Add<Renderer>("Judge (" + i + ")").gameObject;
            // Lane, judge and text i share the number i in their names, from 0 to 7.
            ui.judgeTexts[i] = Add<TextMeshProUGUI>("judgeText (" + i + ")");
        }
        ui.Score = Add<TextMeshProUGUI>("Score");
        ui.Combo = Add<TextMeshProUGUI>("Combo");
        ui.Title = Add<TextMeshProUGUI>("Title");
        ui.Composer = Add<TextMeshProUGUI>("Composer");
        ui.Illustrator = Add<TextMeshProUGUI>("Illustrator");
        ui.ChartEditor = Add<TextMeshProUGUI>("ChartEditor");
        ui.Jacket = Add<Image>("Jacket");
        ui.TopJudgeLineMatl = new Material();
        ui.BottomJudgeMatl = new Material();
        ui.mainCamera = Add<Camera>("Main Camera");
        // color1 is dark grey and color2 is white.
        ui.color1 = new Color(0.2f, 0.2f, 0.2f);
        ui.color2 = new Color(1f, 1f, 1f);
    }

    static void Result()
    {
        var result = Add<ResultManager>("ResultManager");
        // Ten rows of rank, name and score texts, named with their row number. None of them is
        // assigned to a field.
        for (int i = 0; i < 10; i++)
        {
            Add<TextMeshProUGUI>("rank (" + i + ")");
            Add<TextMeshProUGUI>("name (" + i + ")");
            Add<TextMeshProUGUI>("rank_score (" + i + ")");
        }
        result.ScoreUI = Add<TextMeshProUGUI>("ScoreUI");
        result.ResultUI = Add<TextMeshProUGUI>("ResultUI");
        result.TitleUI = Add<TextMeshProUGUI>("TitleUI");
        result.ComposerUI = Add<TextMeshProUGUI>("ComposerUI");
        result.IllustratorUI = Add<TextMeshProUGUI>("IllustratorUI");
        result.ChartEditorUI = Add<TextMeshProUGUI>("ChartEditorUI");
        result.JacketUI = Add<Image>("JacketUI");
        result.PerfectUI = Add<TextMeshProUGUI>("PerfectUI");
        result.GreatUI = Add<TextMeshProUGUI>("GreatUI");
        result.GoodUI = Add<TextMeshProUGUI>("GoodUI");
        result.BadUI = Add<TextMeshProUGUI>("BadUI");
        result.MissUI = Add<TextMeshProUGUI>("MissUI");
        result.Retry = Add<Button>("Retry");
        result.SongSelect = Add<Button>("SongSelect");
        result.yourRankUI = Add<TextMeshProUGUI>("yourRankUI");
        result.fast_latePanel = Obj("fast_latePanel");
        // lateUI is a child of fast_latePanel, so it is hidden whenever that panel is.
        result.lateUI = Add<Image>("lateUI", result.fast_latePanel);
        result.bestScoreUI = Add<TextMeshProUGUI>("bestScoreUI");
        result.scorePanel = Add<Image>("scorePanel").gameObject;
        result.difficultyUI = Add<TextMeshProUGUI>("difficultyUI");
        result.comboUI = Add<TextMeshProUGUI>("comboUI");
    }

    /// <summary>
    /// The VideoPlayer shares the controller's object.
    /// </summary>
    static void Story()
    {
        var story = Add<StoryController>("StoryController");
        story.gameObject.AddComponent<VideoPlayer>();
        story.text = Add<TextMeshProUGUI>("text");
        story.backGround = Add<Image>("backGround");
        // Wire sets fields by name. GetField returns null for a name that matches no field, and
        // the call then throws. Object and field names differ for characterNameA and movieAlpha.
        Wire(story, "textWindow", Add<CanvasGroup>("textWindow"));
        Wire(story, "characterNameA", Add<CanvasGroup>("characterNameWindow"));
        Wire(story, "characterName", Add<TextMeshProUGUI>("characterName"));
        Wire(story, "movieAlpha", Add<CanvasGroup>("movie"));
        var part = Add<TextMeshProUGUI>("tPart");
        // tPart starts with the text "1" before it is wired.
        part.text = "1";
        Wire(story, "tPart", part);
    }
}
