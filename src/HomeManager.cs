/*
 * Drives the home screen: on start it resets the game-mode flags, makes sure the save folders
 * exist, and then takes one of three paths. It can sign in the last player automatically, fall
 * back to offline play, or go straight to the main menu when a token is already held. Buttons
 * route through OnClick by a string key, which switches panels, checks form input and starts the
 * coroutines that post forms to the game server for sign-in, sign-up with email verification and
 * password reset. A successful sign-in or verification stores the reply body as GameData.token and
 * runs Check_Songs_and_News, which downloads new songs and story archives, appends news to the
 * save data, and advances the last-check time only if nothing exits early. State is shared through
 * the static GameData and SaveDataManager, so a player's save must be loaded before its settings
 * or password are read or written.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using System.IO;
using System.Text.Json;
using System;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

public class HomeManager : MonoBehaviour
{
    /// <summary>
    /// Set in Main from Application.internetReachability, which only says a network is available,
    /// not that the server answers, so Login can still fail while this is true.
    /// </summary>
    private bool online;

    public GameObject sign_inPanel,
                      sign_upPanel,
                      verificationPanel,
                      forgot_passwordPanel,
                      forgot_password_verifyPanel,
                      reset_passwordPanel,
                      mainUI,
                      settingPanel,
                      songDownloadPanel;

    private Animator settingAnim;
    /// <summary>
    /// Tracks whether the settings panel is open; the settings case reads it to decide between
    /// filling the controls and saving them.
    /// </summary>
    private bool setting_On;

    public GameObject playerChartPanel;

    public TMP_InputField ifPlayer,
                          ifPassword,
                          ifPlayer_signup,
                          ifEmail,
                          ifPassword1,
                          ifPassword2,
                          ifProductkey,
                          ifNewPassword1,
                          ifNewPassword2,
                          ifForgot_Player,
                          ifForgot_Verification_code,
                          ifVerify;

    /// <summary>
    /// Only element 0 is read or written, mapped to settings.isKeyTypeDefault.
    /// </summary>
    public Toggle[] toggles = new Toggle[2];
    public TMP_InputField ifSpeed,
                          ifJudgeTiming;
    public Slider slBgmVol,
                  slSeVol;
    public Image imDownload;
    public TextMeshProUGUI DownloadProgress;

    public GameObject infoList,
                      infoPrefab;
    private Vector3[] infoHiddenPos = new Vector3[7],
                        infoShownPos = new Vector3[7];
    private Vector3[] popUpPos = new Vector3[4];

    public GameObject fade;
    /// <summary>
    /// Cached in Start; both fade coroutines write its color.
    /// </summary>
    private SpriteRenderer fade_SpRen;

    public GameObject mainUI_blackOut;
    private Animator mainUIAnim;
    private Graphic blackOutGraphic;

    public GameObject grid;
    public ToggleGroup toggleGroup;

    public Button bStory,
                  bPlayersChart;

    private int OnOff;

    /// <summary>
    /// Resets the GameData mode flags and start positions, so play started from here is normal play
    /// from measure 0 with a zero BGM offset.
    /// </summary>
    void Start()
    {
        //フラグ関係
        GameData.debugMode = false;
        GameData.editMode = false;
        GameData.testPlay = false;
        GameData.startMeasure = 0;
        GameData.bgmStartTime = 0;
        GameData.playerChartMode = false;
        GameData.restricted_ChartEditor = false;

        settingAnim = settingPanel.GetComponent<Animator>();
        mainUIAnim = mainUI.GetComponent<Animator>();

        setting_On = false;

        fade_SpRen = fade.GetComponent<SpriteRenderer>();

        blackOutGraphic = mainUI_blackOut.GetComponent<Graphic>();

        // Created here, before Main starts and loads player data through SaveDataManager.
        if (!Directory.Exists(Application.dataPath + "/Data/SaveData"))
        {
            Directory.CreateDirectory(Application.dataPath + "/Data/SaveData");
            Debug.Log("created directory: " + Application.dataPath + "/Data/SaveData");
        }

        if (!Directory.Exists(Application.dataPath + "/Data/SaveData/Players"))
        {
            Directory.CreateDirectory(Application.dataPath + "/Data/SaveData/Players");
            Debug.Log("created directory: " + Application.dataPath + "/Data/SaveData/Players");
        }

        // Main is a coroutine because automatic sign-in and the content check wait on web
        // requests.
        StartCoroutine(Main());
    }

    void Update()
    {
        
    }

    /// <summary>
    /// Button handler keyed by string; a key with no matching case falls through the switch and
    /// does nothing. Cases that talk to the server only start a coroutine and return at once, and
    /// the matching panel changes happen inside that coroutine when the reply arrives.
    /// </summary>
    public void OnClick (string button)
    {
        switch (button)
        {
            case "sign-in":
            {
                string player = ifPlayer.text,
                       pass = ifPassword.text;

                // Both fields must be non-empty; otherwise only a log line is written and nothing
                // is sent.
                if (player != "" && pass != "")
                {
                    StartCoroutine(Login(player, pass));
                }
                else
                {
                    Debug.Log("type playername or password");
                }
                break;
            }

            case "sign-up":
            {
                sign_inPanel.SetActive(false);
                sign_upPanel.SetActive(true);
                break;
            }

            case "offlineMode":
            {
                GameData.onlineMode = false;

                // Offline play still loads the last signed-in player's save so their settings
                // apply; with no last login, no save is loaded and GameData.player_name is left as
                // it was.
                SaveDataManager.LoadPlayers();
                string player_name = SaveDataManager.playerData.last_login;
                if (player_name != null && player_name != "")
                {
                    SaveDataManager.Load(player_name);
                    GameData.player_name = player_name;
                }

                sign_inPanel.SetActive(false);
                mainUI.SetActive(true);
                // Story and player charts need the server, so their buttons are disabled offline.
                bStory.interactable = false;
                bPlayersChart.interactable = false;

                Debug.Log ("OfflineModeでプレイします");
                break;
            }

            case "createAccount":
            {
                // All three checks run before the break, so every problem is logged at once; flag
                // records whether any of them failed.
                bool flag = false;
                if (ifPassword1.text != ifPassword2.text)
                {
                    Debug.Log("パスワードが一致しません");
                    flag = true;
                }
                if (ifPlayer_signup.text == "" || ifEmail.text == "" || ifPassword1.text == "" || ifPassword2.text == "")
                {
                    flag = true;
                    Debug.Log("すべて入力してください");
                }
                // Only ASCII letters, digits and underscore are allowed, with at least one
                // character: ab_12 passes, while ab-12 fails. The email is only checked for being
                // non-empty.
                if (!Regex.IsMatch(ifPlayer_signup.text, "^[A-Za-z_0-9]+$") || !Regex.IsMatch(ifPassword1.text, "^[A-Za-z_0-9]+$"))
                {
                    flag = true;
                    Debug.Log("使用できない文字が含まれています。");
                }
                if (flag)  { break; }

                // The product key is kept in a field because Verify sends it, not SignUp.
                productkey = ifProductkey.text;

                StartCoroutine(SignUp(ifPlayer_signup.text, ifEmail.text, ifPassword1.text));
                break;
            }

            case "verify":
            {
                if (ifVerify.text != "")
                {
                    // Name, password and email are read again from the sign-up fields here, so
                    // those fields must still hold what SignUp sent.
                    StartCoroutine(Verify(ifPlayer_signup.text, ifPassword1.text, ifEmail.text, ifVerify.text));
                }
                break;
            }

            case "sign-out":
            {
                // Only acts when a token is held; in offline play with no token the button does
                // nothing.
                if (GameData.token != "")
                {
                    // The stored password is blanked and saved before GameData.Clear runs, so Main
                    // will not sign in automatically on the next load, and the save is written
                    // under the player name as it was before clearing.
                    SaveDataManager.saveData.password = "";
                    SaveDataManager.Save(GameData.player_name);

                    GameData.Clear();

                    StartCoroutine("FadeToBlack");
                    // The reload waits 2 s so the 1.2 s fade to black finishes first. FadeToBlack
                    // is started by its name string, so renaming it breaks this call without a
                    // compile error.
                    Invoke("reloadHomeScene", 2f);
                }
                break;
            }

            case "song_select":
            {
                SceneManager.LoadScene("SongSelectionScene");
                break;
            }

            case "story_scene":
            {
                SceneManager.LoadScene("StoryScene");
                break;
            }

            case "network":
            {
                Application.OpenURL("https://game.example/");
                break;
            }

            case "settings":
            {
                // The same button opens and closes the panel: opening copies the saved settings
                // into the controls, and closing writes the controls back and saves.
                if (!setting_On)
                {
                    ifSpeed.text = SaveDataManager.saveData.settings.scrollSpeed.ToString();
                    ifJudgeTiming.text = SaveDataManager.saveData.settings.judgeCalibration.ToString();
                    slBgmVol.value = SaveDataManager.saveData.settings.bgmVol;
                    slSeVol.value = SaveDataManager.saveData.settings.seVol;
                    toggles[0].isOn = SaveDataManager.saveData.settings.isKeyTypeDefault;

                    settingAnim.SetBool("On-Off", true);
                    setting_On = true;

                    mainUIAnim.SetBool("On-Off", true);
                    // raycastTarget on the blackout overlay makes it catch clicks while settings
                    // are open, so the menu behind it cannot be pressed.
                    blackOutGraphic.raycastTarget = true;
                }
                else if (setting_On)
                {
                    // The right-hand sides read the old settings before the new object replaces
                    // them, so an entry that does not parse keeps its previous value. For example,
                    // typing abc into the speed box leaves scrollSpeed unchanged, while the
                    // volumes still take the slider values.
                    SaveDataManager.saveData.settings = new SaveDataManager.Settings
                    {
                        scrollSpeed = float.TryParse(ifSpeed.text, out float speed) ? speed : SaveDataManager.saveData.settings.scrollSpeed,
                        judgeCalibration = float.TryParse(ifJudgeTiming.text, out float timing) ? timing : SaveDataManager.saveData.settings.judgeCalibration,
                        bgmVol = slBgmVol.value,
                        seVol = slSeVol.value,
                        isKeyTypeDefault = toggles[0].isOn
                    };
                    SaveDataManager.Save(GameData.player_name);

                    settingAnim.SetBool("On-Off", false);
                    setting_On = false;

                    mainUIAnim.SetBool("On-Off", false);
                    blackOutGraphic.raycastTarget = false;
                }
                break;
            }
            
            case "forgot_password":
            {
                sign_inPanel.SetActive(false);
                forgot_passwordPanel.SetActive(true);
                break;
            }

            case "forgot_password_send_mail":
            {
                if (ifForgot_Player.text != "")
                {
                    StartCoroutine(Forgot_Password(ifForgot_Player.text));
                }
                break;
            }

            case "forgot_password_verify":
            {
                if (ifForgot_Verification_code.text != "")
                {
                    // The player name comes from the first forgot-password step's field, so that
                    // field must still hold the name the code was sent for.
                    StartCoroutine(Forgot_Password_Verify(ifForgot_Player.text, ifForgot_Verification_code.text));
                }
                break;
            }

            case "reset_password":
            {
                bool flag = false;

                // If either field is empty, nothing happens and nothing is logged.
                if (ifNewPassword1.text != "" && ifNewPassword2.text != "")
                {
                    if (ifNewPassword1.text != ifNewPassword2.text)
                    {
                        Debug.Log("パスワードが一致しません");
                        flag = true;
                    }
                    if (!Regex.IsMatch(ifNewPassword1.text, "^[A-Za-z_0-9]+$"))
                    {
                        flag = true;
                        Debug.Log("使用できない文字が含まれています。");
                    }
                    if (flag)  { break; }

                    // The token is either the one returned by Forgot_Password_Verify or the
                    // signed-in session's. The request is only started here; the panel transition
                    // and the main UI appear at once without waiting for the answer, and
                    // ResetPassword hides the panel itself on success.
                    StartCoroutine(ResetPassword(GameData.token, ifNewPassword1.text));
                    reset_passwordPanel.GetComponent<Animator>().SetInteger("transition", 3);
                    mainUI.SetActive(true);
                }
                break;
            }

            case "open_reset_passwordPanel":
            {
                // Resetting needs a server token, so the panel only opens in online mode.
                if (GameData.onlineMode)
                {
                    reset_passwordPanel.SetActive(true);
                }
                break;
            }

            case "reset_password_cancel":
            {
                reset_passwordPanel.SetActive(false);
                mainUI.SetActive(true);
                break;
            }

            case "information":
            {
                break;
            }

            case "PlayerChart":
            {
                playerChartPanel.SetActive(true);
                break;
            }

            case "Play_PlayerChart":
            {
                SceneManager.LoadScene("PlayerChartSelectScene");
                break;
            }

            case "EditChart":
            {
                SceneManager.LoadScene("ChartMakerScene_restricted");
                break;
            }

            case "Cancel_PlayerChart":
            {
                playerChartPanel.SetActive(false);
                break;
            }
        }
    }

    /// <summary>
    /// Chooses the launch path from static state. An empty GameData.player_name is treated as a
    /// fresh start and leads to automatic sign-in or offline play, while a held token skips sign-in
    /// and runs the content check. With a name but no token, as after offline play, neither branch
    /// runs and only the fade-in happens.
    /// </summary>
    private IEnumerator Main ()
    {
        //初起動
        if (GameData.player_name == "")
        {
            online = Application.internetReachability != NetworkReachability.NotReachable;

            SaveDataManager.LoadPlayers();
            string player_name = SaveDataManager.playerData.last_login;
            // Automatic sign-in runs only when a previous successful login stored a password;
            // Login then closes the sign-in panel and runs the content check. The fields are
            // filled first, so a failed attempt leaves them ready for a manual retry.
            if (online)
            {
                if (player_name == null || player_name == "")
                {
                    Debug.Log("最終ログインプレイヤーは存在しない");
                }
                else
                {
                    SaveDataManager.Load(player_name);
                    ifPlayer.text = player_name;
                    if (SaveDataManager.saveData.password != null && SaveDataManager.saveData.password != "")
                    {
                        ifPassword.text = SaveDataManager.saveData.password;
                        // Yielding the nested coroutine waits for it to finish, so the fade-in
                        // below starts only after sign-in and any downloads.
                        yield return Login(player_name, SaveDataManager.saveData.password);
                    }
                }
            }
            else
            {
                GameData.onlineMode = false;

                sign_inPanel.SetActive(false);
                mainUI.SetActive(true);
                bStory.interactable = false;
                bPlayersChart.interactable = false;

                if (player_name != null && player_name != "")
                {
                    SaveDataManager.Load(player_name);
                    GameData.player_name = player_name;
                }

                Debug.Log ("offline Modeでプレイします");
            }
        }
        //ログイン済み
        else if (GameData.token != "")
        {
            sign_inPanel.SetActive(false);
            mainUI.SetActive(true);

            // Returning with a valid session still checks for new songs, news and stories before
            // the fade-in.
            yield return Check_Songs_and_News();
        }

        // Started by name string rather than awaited, so it runs on its own; renaming FadeToWhite
        // breaks this call without a compile error.
        StartCoroutine("FadeToWhite");
    }

    /// <summary>
    /// Posts the credentials with a fixed edition tag. A reply body of exactly failed means
    /// rejection; any other body, including an empty one, is taken as the session token.
    /// </summary>
    private IEnumerator Login(string player_name, string password)
    {
        WWWForm data = new WWWForm();

        data.AddField("player_name", player_name);
        data.AddField("password", password);
        data.AddField("edition", "disk_win_1.0");

        Debug.Log ("ログイン中");

        using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/login/login.php", data))
        {
            yield return www.SendWebRequest();

            // Network or HTTP errors are only logged, and the sign-in panel stays open for another
            // try.
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
            }
            else
            {
                string r = www.downloadHandler.text;
                if (r == "failed")
                {
                    Debug.Log ("ログイン失敗");
                }
                else
                {
                    //通信成功かつログイン成功
                    GameData.onlineMode = true;

                    Debug.Log (player_name + "でログイン成功");
                    Debug.Log ("token取得");

                    // The player list is saved before the per-player save is loaded, so last_login
                    // points at this player even if a later step stops.
                    SaveDataManager.playerData.last_login = player_name;
                    SaveDataManager.SavePlayers();

                    SaveDataManager.Load(player_name);
                    // The password is stored in the player's save so Main can sign in
                    // automatically on the next launch.
                    SaveDataManager.saveData.password = password;
                    SaveDataManager.Save(player_name);

                    GameData.token = r;
                    GameData.player_name = player_name;

                    //サインイン画面を閉じる
                    sign_inPanel.GetComponent<Animator>().SetBool("On-Off", false);
                    // The panel is deactivated only after 0.5 s so its closing animation can play;
                    // deactivating it first would hide it at once.
                    yield return new WaitForSeconds(0.5f);

                    sign_inPanel.SetActive(false);

                    // The main UI is shown only after the content check finishes, which may
                    // display the download panel in the meantime.
                    yield return Check_Songs_and_News();

                    mainUI.SetActive(true);
                }

            }
        }
    }
    
    /// <summary>
    /// One element of the new-songs JSON array. chart, wav and image are URLs that are downloaded
    /// as they are, and id becomes the local file name stem. Property names must match the JSON
    /// keys exactly, because JsonSerializer matches names case-sensitively by default.
    /// </summary>
    class SongData
    {
        public string title { get; set; }
        public string id { get; set; }
        public string chart { get; set; }
        public string wav { get; set; }
        public string image { get; set; }
    }
    /// <summary>
    /// story_file is the URL of a zip, and id names both the temporary zip and the folder that
    /// marks the story as present; title and date are not read in this class.
    /// </summary>
    class StoryData
    {
        public string title { get; set; }
        public string id { get; set; }
        public string date { get; set; }
        public string story_file { get; set; }
    }

    /// <summary>
    /// Sends three POSTs in order (songs, news, story), each carrying the token and the last check
    /// time. Any transport error or failed download ends the whole coroutine, which skips the later
    /// checks and leaves last_check_date untouched, so the next call asks about the same period
    /// again.
    /// </summary>
    private IEnumerator Check_Songs_and_News()
    {
        //新曲をチェック
        //楽曲データをダウンロードして次回起動時に適応
        
        //初回起動時などでlast_check_dateがnull
        if (SaveDataManager.saveData.last_check_date == null)
        {
            // With no earlier check, the default DateTime, the earliest value it can hold, is sent
            // in the same format used at the end.
            SaveDataManager.saveData.last_check_date = new DateTime().ToString("yyyy/MM/dd HH:mm:ss");
        }

        var data = new WWWForm();
        data.AddField("token", GameData.token);
        data.AddField("last_check_date", SaveDataManager.saveData.last_check_date);

        Debug.Log("新曲を確認中");

        string response = "";
        using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/search-new-songs/search-new-songs.php", data))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                yield break;
            }
            else
            {
                response = www.downloadHandler.text;
            }
        }

        // The reply must be a JSON array of songs; a body that is not valid JSON makes Deserialize
        // throw, which stops the coroutine.
        SongData[] songs = JsonSerializer.Deserialize<SongData[]>(response);

        if (songs.Length != 0)
        {
            Debug.Log("新曲を検出");

            // A song counts as downloaded when a .chart named by its id already exists; the mp3
            // and png are not checked.
            string[] chartFiles = Directory.GetFiles(Application.dataPath + "/Data/Songs/", "*.chart");
            for (int i = 0; i < chartFiles.Length; i++) chartFiles[i] = Path.GetFileNameWithoutExtension(chartFiles[i]);

            // Progress is weighted per song as chart 1, mp3 100 and image 10, so each song adds
            // 111 units. With 2 new songs, complete is 222; once the second chart is done, count
            // is 112, and halfway through its mp3 the bar shows (112 + 50) / 222, about 73.0%.
            float complete = 111 * songs.Length;
            float nowProgress = 0f;
            float count = 0;

            foreach (SongData song in songs)
            {
                Debug.Log(song.title + "\nchart: " + song.chart + "\nwav: " + song.wav);

                // The id goes into file paths, so an id that resolves outside Data/Songs, such as
                // one containing ../, is skipped instead of written.
                if (!IsInsideFolder(Application.dataPath + "/Data/Songs/", Application.dataPath + "/Data/Songs/" + song.id + ".chart"))
                {
                    Debug.Log("不正な楽曲IDのためスキップ: " + song.id);
                    continue;
                }

                if (!chartFiles.Contains(song.id))
                {
                    bool failed = false;
                    using (UnityWebRequest www = UnityWebRequest.Get(song.chart))
                    {
                        // DownloadHandlerFile writes straight to disk, so a failed request can
                        // leave a partial file; the failure branch below removes it.
                        www.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/Data/Songs/" + song.id + ".chart");
                        // The request is not yielded on; the loop below polls isDone every frame
                        // so the bar can update in between.
                        www.SendWebRequest();

                        songDownloadPanel.SetActive(true);

                        while (!www.isDone)
                        {
                            nowProgress = count + www.downloadProgress;
                            Debug.Log((nowProgress/complete*100f).ToString("F2") + "%完了");
                            imDownload.fillAmount = nowProgress/complete;
                            DownloadProgress.text = Math.Round(nowProgress/complete*100f, 1, MidpointRounding.AwayFromZero).ToString() + "%";
                            yield return null;
                        }
                        // failed accumulates over all three files, so one bad file marks the whole
                        // song as failed.
                        failed |= www.result != UnityWebRequest.Result.Success;
                        count++;
                        nowProgress = count;
                    }

                    using (UnityWebRequest www = UnityWebRequest.Get(song.wav))
                    {
                        www.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/Data/Songs/" + song.id + ".mp3");
                        www.SendWebRequest();

                        while (!www.isDone)
                        {
                            // The mp3 fraction is scaled by 100 to match its weight in complete.
                            nowProgress = count + www.downloadProgress*100f;
                            Debug.Log((nowProgress/complete*100f).ToString("F2") + "%完了");
                            imDownload.fillAmount = nowProgress/complete;
                            DownloadProgress.text = Math.Round(nowProgress/complete*100f, 1, MidpointRounding.AwayFromZero).ToString() + "%";
                            yield return null;
                        }
                        failed |= www.result != UnityWebRequest.Result.Success;
                        count += 100;
                        nowProgress = count;
                    }

                    using (UnityWebRequest www = UnityWebRequest.Get(song.image))
                    {
                        www.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/Data/Songs/" + song.id + ".png");
                        www.SendWebRequest();

                        while (!www.isDone)
                        {
                            // The image fraction is scaled by 10 to match its weight in complete.
                            nowProgress = count + www.downloadProgress*10f;
                            Debug.Log((nowProgress/complete*100f).ToString("F2") + "%完了");
                            imDownload.fillAmount = nowProgress/complete;
                            DownloadProgress.text = Math.Round(nowProgress/complete*100f, 1, MidpointRounding.AwayFromZero).ToString() + "%";
                            yield return null;
                        }
                        failed |= www.result != UnityWebRequest.Result.Success;
                        count += 10;
                        nowProgress = count;

                        Debug.Log("新曲のダウンロードが完了");

                        // The panel is hidden after each song's image and shown again when the
                        // next song's chart starts.
                        songDownloadPanel.SetActive(false);
                    }

                    //どれかが失敗したら残りも消し、確認日時を進めずに次回ダウンロードし直す
                    if (failed)
                    {
                        Debug.Log(song.id + "のダウンロードに失敗");
                        // All three files are removed, including ones that did download, so the
                        // .chart check sees the song as missing next time; File.Delete does not
                        // throw when a file is absent.
                        foreach (string ext in new[] { ".chart", ".mp3", ".png" }) File.Delete(Application.dataPath + "/Data/Songs/" + song.id + ext);
                        yield break;
                    }

                    // Loading the new mp3 into memory is started but not awaited, so it can finish
                    // after this coroutine has moved on.
                    StartCoroutine(GetBGM(Application.dataPath + "/Data/Songs/" + song.id + ".mp3"));

                }
                else Debug.Log("既にダウンロード済み");
            }
        }    
        else Debug.Log("新曲はなかった");
        
        

        //ニュースをダウンロードして表示
        data = new WWWForm();
        // News is queried with the same last_check_date as songs, because the timestamp is only
        // advanced at the end.
        data.AddField("token", GameData.token);
        data.AddField("last_check_date", SaveDataManager.saveData.last_check_date);

        Debug.Log("新しいお知らせを確認中");

        using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/news/news.php", data))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                yield break;
            }
            else
            {
                response = www.downloadHandler.text;
            }
        }

        News[] news = JsonSerializer.Deserialize<News[]>(response);

        if (news.Length != 0)
        {
            Debug.Log("新しいお知らせを検出");

            foreach(News n in news)
            {
                Debug.Log(n.title + "(" + n.date + ")\n" + n.text);
                // Items are added to saveData.news in memory and reach disk only through the Save
                // at the end of this coroutine.
                SaveDataManager.saveData.news.Add(n);
            }
        }
        else Debug.Log("お知らせはなかった");

        
        //ストーリーをチェック
        data = new WWWForm();
        data.AddField("token", GameData.token);
        data.AddField("last_check_date", SaveDataManager.saveData.last_check_date);

        Debug.Log("新しいストーリーを確認中");

        using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/story/story.php", data))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                yield break;
            }
            else
            {
                response = www.downloadHandler.text;
            }
        }

        StoryData[] storys = JsonSerializer.Deserialize<StoryData[]>(response);

        if (storys.Length != 0)
        {
            Debug.Log("新しいストーリーを検出");

            foreach(StoryData s in storys)
            {
                Debug.Log(s.story_file);
                // Same containment check as for songs, applied to the zip path built from the id.
                if (!IsInsideFolder(Application.dataPath + "/Data/Story/chapter/", Application.dataPath + "/Data/Story/chapter/" + s.id + ".zip"))
                {
                    Debug.Log("不正なストーリーIDのためスキップ: " + s.id);
                    continue;
                }
                //あるかどうか確かめる
                if (!Directory.Exists(Application.dataPath + "/Data/Story/chapter/" + s.id + "/"))
                {
                    using (UnityWebRequest www = UnityWebRequest.Get(s.story_file))
                    {
                        //ダウンロードするzipのパス
                        string zipPath = Application.dataPath + "/Data/Story/chapter/" + s.id + ".zip";
                        //解凍先のパス
                        string extractPath = Application.dataPath + "/Data/Story/chapter/";

                        www.downloadHandler = new DownloadHandlerFile(zipPath);
                        www.SendWebRequest();

                        Debug.Log(s.id + "をダウンロード中");

                        while (!www.isDone)
                        {
                            yield return null;
                        }
                        //失敗したら確認日時を進めずに次回ダウンロードし直す
                        if (www.result != UnityWebRequest.Result.Success)
                        {
                            Debug.Log(www.error);
                            File.Delete(zipPath);
                            yield break;
                        }

                        //解凍
                        using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // Each entry is resolved to a full path that must stay under
                                // chapter/; an entry such as ../x.txt throws IOException, which
                                // ends the coroutine before the zip is deleted or the check time
                                // is saved.
                                string destination = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                                if (!IsInsideFolder(extractPath, destination))
                                {
                                    throw new IOException("Extracting Zip entry would have resulted in a file outside the specified destination directory.");
                                }
                                // An empty Name means the entry is a directory, whose FullName
                                // ends in a separator.
                                if (entry.Name == "")
                                {
                                    Directory.CreateDirectory(destination);
                                }
                                else
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                    // ExtractToFile without the overwrite argument throws if the
                                    // file already exists.
                                    entry.ExtractToFile(destination);
                                }
                            }
                        }

                        //ダウンロードしたzipの削除
                        File.Delete(zipPath);

                    }
                }
                else Debug.Log("既にストーリをダウンロード済み");
            }
        }
        else Debug.Log("新しいストーリーはなかった");
        
        // Reached only when no step exited early. The local time is stored in the same format as
        // the initial value and saved together with the collected news.
        SaveDataManager.saveData.last_check_date = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
        SaveDataManager.Save(GameData.player_name);
    }
    

    private string productkey = "";
    /// <summary>
    /// First sign-up step: posts name, password and email. An ok reply means a verification code
    /// was mailed, and the view switches to the verification panel; any other body is logged as the
    /// server's message and the sign-up panel stays open.
    /// </summary>
    private IEnumerator SignUp(string player_name, string email, string password)
    {
        WWWForm data = new WWWForm();

        data.AddField("player_name", player_name);
        data.AddField("password", password);
        data.AddField("email", email);

        Debug.Log("送信中");

        using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/sign-up/sign-up.php", data))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
            }
            else
            {
                string r = www.downloadHandler.text;
                if (r == "ok")
                {
                    Debug.Log (email + "に認証コードを送信しました。");

                    sign_upPanel.SetActive(false);
                    verificationPanel.SetActive(true);
                }
                else Debug.Log(r);
            }
        }
    }

    /// <summary>
    /// Second sign-up step: resends the sign-up data with the code and the optional product key. A
    /// body other than the three listed error strings is taken as the session token; the player
    /// then becomes the last login, the password is saved, and the content check runs before the
    /// main UI is shown.
    /// </summary>
    private IEnumerator Verify(string player_name, string password, string email, string verification_code)
    {
        WWWForm data = new WWWForm();

        data.AddField("player_name", player_name);
        data.AddField("password", password);
        data.AddField("email", email);
        data.AddField("verification_code", verification_code);
        // product_key is only added when one was typed, so an empty key sends no such field.
        if (productkey != "") data.AddField("product_key", productkey);

        Debug.Log("送信中");

        using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/sign-up/verify.php", data))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
                yield break;
            }
            else
            {
                string r = www.downloadHandler.text;

                if (r == "invalid request" || r == "verification failed" || r == "something went wrong")
                {
                    Debug.Log ("認証に失敗");
                    Debug.Log (r);
                    yield break;
                }
                else
                {
                    GameData.onlineMode = true;

                    verificationPanel.SetActive(false);

                    Debug.Log ("認証成功");
                    Debug.Log (player_name + "でログイン成功");
                    Debug.Log ("token取得");

                    SaveDataManager.playerData.last_login = player_name;
                    SaveDataManager.SavePlayers();

                    SaveDataManager.Load(player_name);
                    SaveDataManager.saveData.password = password;
                    SaveDataManager.Save(player_name);
                    
                    GameData.token = r;
                    GameData.player_name = player_name;
                }
                
            }
        }

        // Reached only on success, because both failure branches leave through yield break.
        yield return Check_Songs_and_News();
        verificationPanel.SetActive(false);
        mainUI.SetActive(true);
    }

    /// <summary>
    /// The three reset coroutines post to the same endpoint and differ only in the action field:
    /// forget_password mails a code, verify trades the code for a token, and reset_password sets
    /// the new password using that token.
    /// </summary>
    private IEnumerator Forgot_Password(string player_name)
    {
        WWWForm data = new WWWForm();

        data.AddField("action", "forget_password");
        data.AddField("player_name", player_name);

        Debug.Log("送信中");

        using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/sign-up/reset.php", data))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
            }
            else
            {
                string r = www.downloadHandler.text;
                if (r == "ok")
                {
                    Debug.Log (player_name + "に登録されたメールアドレスに認証コードを送信しました。");

                    //処理の分岐を分岐して閉じたくないため
                    forgot_passwordPanel.transform.Find("contents").gameObject.SetActive(false);
                    forgot_passwordPanel.GetComponent<Animator>().SetInteger("transition", 1);

                    forgot_passwordPanel.transform.Find("contents2").gameObject.SetActive(true);
                }
                else Debug.Log(r);
            }
        }
    }

    private IEnumerator Forgot_Password_Verify(string player_name, string verification_code)
    {
        WWWForm data = new WWWForm();

        data.AddField("action", "verify");
        data.AddField("player_name", player_name);
        data.AddField("verification_code", verification_code);

        Debug.Log("送信中");

        using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/sign-up/reset.php", data))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
            }
            else
            {
                string r = www.downloadHandler.text;
                if (r == "invalid request" || r == "verification failed" || r == "something went wrong")
                {
                    Debug.Log (r);
                }
                else
                {
                    // The returned token goes into GameData.token for ResetPassword to use;
                    // onlineMode is not changed here.
                    reset_passwordPanel.SetActive(true);
                    forgot_passwordPanel.SetActive(false);

                    Debug.Log ("認証成功");
                    Debug.Log ("token取得");
                    
                    GameData.token = r;
                    GameData.player_name = player_name;
                }
                
            }
        }
    }

    /// <summary>
    /// On ok, the sign-in fields and the stored save password are set to the new password, so the
    /// next sign-in, manual or automatic, uses it.
    /// </summary>
    private IEnumerator ResetPassword(string token, string newPassword)
    {
        WWWForm data = new WWWForm();

        data.AddField("action", "reset_password");
        data.AddField("token", token);
        data.AddField("password", newPassword);

        Debug.Log("送信中");

        using (UnityWebRequest www = UnityWebRequest.Post("https://game.example/sign-up/reset.php", data))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
            }
            else
            {
                string r = www.downloadHandler.text;
                if (r == "ok")
                {
                    //パスワードを再設定した場合、ログインしてるプレイヤーと再設定したプレイヤーは同じ
                    reset_passwordPanel.SetActive(false);

                    ifPlayer.text = GameData.player_name;
                    ifPassword.text = newPassword;

                    // The save is loaded for GameData.player_name before writing, so the new
                    // password goes into that player's save rather than whichever save was loaded
                    // before.
                    SaveDataManager.Load(GameData.player_name);
                    SaveDataManager.saveData.password = newPassword;
                    SaveDataManager.Save(GameData.player_name);

                    Debug.Log ("パスワードを変更しました");

                    ifNewPassword1.text = "";
                    ifNewPassword2.text = "";
                }
                else Debug.Log(r);
            }
        }
    }

    private IEnumerator SignOut()
    {
        GameData.Clear();
        SaveDataManager.saveData.password = "";
        SaveDataManager.Save(GameData.player_name);

        yield return new WaitForSeconds(1f);

        SceneManager.LoadScene("HomeScene");
    }

    /// <summary>
    /// Adds deltaTime / 1.2 to the overlay's alpha each frame and leaves on the first frame where
    /// alpha exceeds 1, about 1.2 s in; at 60 fps each frame adds about 0.014.
    /// </summary>
    private IEnumerator FadeToBlack ()
    {
        float time = 0;
        float endTime = 1.2f;
        float untransparency = 0;

        while (untransparency <= 1f)
        {
            time += Time.deltaTime;
            untransparency = time / endTime;

            fade_SpRen.color = new Color (0, 0, 0, untransparency);

            yield return null;
        }
    }

    /// <summary>
    /// Starts from opaque black and sets alpha to 1 - t / 1.2. untransparency starts at 1 only so
    /// the loop is entered, and it is replaced by t / 1.2 on the first frame.
    /// </summary>
    private IEnumerator FadeToWhite ()
    {
        float time = 0;
        float endTime = 1.2f;
        float untransparency = 1;

        while (untransparency <= 1f)
        {
            time += Time.deltaTime;
            untransparency = time / endTime;

            fade_SpRen.color = new Color (0, 0, 0, 1-untransparency);

            yield return null;
        }
    }

    private IEnumerator GetBGM (string mp3)
    {
        int loadCount = 0;

        string path = mp3;
        string uri = "file:///" + path;

        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip (uri, AudioType.MPEG))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.ConnectionError)
            {
                Debug.Log (www.error);
            }
            else
            {
            
                AudioClip clip;

                loadCount++;
                float progress = (float)loadCount / mp3.Length;

                clip = DownloadHandlerAudioClip.GetContent(www);
                GameData.audioClips.Add (Path.GetFileNameWithoutExtension(mp3), clip);

                Debug.Log ((progress*100).ToString() + "%_" + path + "を読み込み");
            }
        }
    }

    /// <summary>
    /// Called by name through Invoke from the sign-out case.
    /// </summary>
    private void reloadHomeScene()
    {
        SceneManager.LoadScene("HomeScene");
    }

    /// <summary>
    /// Resolves both paths, strips trailing separators from the folder and appends exactly one,
    /// then tests for an ordinal, case-insensitive prefix. The added separator keeps a sibling such
    /// as Data/SongsOld from matching Data/Songs. For example, Data/Songs/../x.chart resolves to
    /// Data/x.chart, so the result is false.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }
}
