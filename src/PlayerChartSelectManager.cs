/*
 * Runs the selection screen for player-made charts. Start sets the online player-chart mode in
 * GameData, fills in a default name and token when they are empty, loads that player's save and
 * posts the token to a server. When the JSON list arrives, POST restores the last played selection
 * and starts the UI; until then charts is empty and Update ignores input. Update turns the mouse
 * wheel and arrow keys into a cyclic selectedChart change plus a UI scroll coroutine, and Return
 * or Z calls Play. Play's coroutine downloads the chart file if it is not cached, reads its timing
 * data, saves and loads the game scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Globalization;
using UnityEngine.SceneManagement;

public class PlayerChartSelectManager : MonoBehaviour
{
    public List<Chart> charts = new List<Chart>();

    /// <summary>
    /// Starts at -1 so the first frame always logs the starting selection.
    /// </summary>
    private int preSelectedChart = -1;
    public int selectedChart;
    public AudioSource bgm;

    public PlayerChart_SS_UIManager uiManager;

    public float scrollSensitivity;
    /// <summary>
    /// Wheel movement summed across frames; it is reset whenever a scroll is triggered.
    /// </summary>
    private float scroll_amount = 0.0f;

    private bool scroll_down = false;
    private bool scroll_up = false;

    /// <summary>
    /// Counts up each frame; every 0.5 s it resets and clears scrolling, on a fixed cycle that is
    /// not tied to when the last scroll happened.
    /// </summary>
    private float lastScrollTime = 0f;
    public bool scrolling = false;

    private Coroutine scroll;

    // Start is called before the first frame update
    void Start()
    {
        GameData.playerChartMode = true;
        GameData.onlineMode = true;
        GameData.difficulty = "NORMAL";

        if (GameData.player_name == "")
        {
            GameData.player_name = "developer";
        }
        if(GameData.token == "")
        {
            GameData.token = "YOUR_API_TOKEN";
        }

        SaveDataManager.Load(GameData.player_name);

        Dictionary<string, string> dic = new Dictionary<string, string>();
        dic.Add("token", GameData.token);

        StartCoroutine(POST(dic));
    }

    // Update is called once per frame
    void Update()
    {
        if (charts.Count > 0)
        {
            float delta = Input.GetAxis("Mouse ScrollWheel");//マウスホイールの移動量を取得
            scroll_amount += delta;
            // While scrolling, wheel movement must add up past scrollSensitivity, e.g. 0.3 with
            // 0.1 per frame triggers on the fourth frame at 0.4; when not scrolling, any movement
            // triggers at once.
            if (scrolling)
            {
                if (scroll_amount > scrollSensitivity)
                {
                    scroll_up = true;
                    scrolling = true;
                    scroll_amount = 0.0f;
                }
                else if (scroll_amount < -scrollSensitivity)
                {
                    scroll_down = true;
                    scrolling = true;
                    scroll_amount = 0.0f;
                }
            }

            else
            {
                if (delta > 0)
                {
                    scroll_up = true;
                    scrolling = true;
                    scroll_amount = 0.0f;
                }
                else if (delta < 0)
                {
                    scroll_down = true;
                    scrolling = true;
                    scroll_amount = 0.0f;
                }
            }

            bool scrolledDown = false;

            if (Input.GetKeyDown(KeyCode.DownArrow) || scroll_down)
            {
                // If the UI is busy, scroll_down stays set and the move runs on a later frame once
                // the UI is free.
                if (!uiManager.busy)
                {
                    scroll_down = false;
                    // e.g. with 5 charts, index 4 wraps to 0.
                    selectedChart = (selectedChart + 1) % charts.Count;

                    // Stopping the previous scroll coroutine leaves only one driving the UI.
                    if (scroll != null)
                    {
                        StopCoroutine(scroll);
                    }
                    scroll = StartCoroutine(uiManager.ScrolltoNext(true));
                    bgm.Stop();
                    scrolledDown = true;
                }

            }

            // scrolledDown keeps down and up from both firing in the same frame.
            if (!scrolledDown && (Input.GetKeyDown(KeyCode.UpArrow) || scroll_up))
            {
                if (!uiManager.busy)
                {
                    scroll_up = false;
                    // C# % keeps the sign, so 0 − 1 gives −1, and adding Count then gives 4 for 5
                    // charts.
                    selectedChart = (selectedChart - 1) % charts.Count;
                    if (selectedChart < 0)
                    {
                        selectedChart += charts.Count;
                    }

                    if (scroll != null)
                    {
                        StopCoroutine(scroll);
                    }
                    scroll = StartCoroutine(uiManager.ScrolltoNext(false));
                    bgm.Stop();
                }
            }

            if (preSelectedChart != selectedChart)
            {
                preSelectedChart = selectedChart;
                Debug.Log(charts[selectedChart].songTitle);
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Z))
            {
                Play();
            }

            if (lastScrollTime >= 0.5f)
            {
                lastScrollTime = 0;
                scrolling = false;
            }

            else
            {
                lastScrollTime += Time.deltaTime;
            }
        }


    }

    /// <summary>
    /// This only starts the UI's jump; this method does not change selectedChart itself.
    /// </summary>
    public void Jump(int num)
    {
        if (!uiManager.busy)
        {
            if (scroll != null)
            {
                StopCoroutine(scroll);
            }

            scroll = StartCoroutine(uiManager.Jump(num));
        }
    }

    private IEnumerator POST(Dictionary<string, string> dic)
    {
        WWWForm form = new WWWForm();
        foreach (var pair in dic)
        {
            form.AddField(pair.Key, pair.Value);
        }

        Debug.Log("プレイヤー譜面を取得中");

        // リクエスト
        using (UnityWebRequest www = UnityWebRequest.Post("https://songs.example/upload/players-song.php", form))
        {
            // 結果が返ってくるまで待機
            yield return www.SendWebRequest();
            // エラーチェック           
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
            }

            else
            {
                string resultStr = www.downloadHandler.text;

                // These two replies mean failure even when the HTTP request succeeded; any other
                // text is parsed as a JSON list of Chart.
                if (resultStr == "invalid request" || resultStr == "something went wrong")
                {
                    Debug.Log("プレイヤー譜面の取得に失敗しました:" + resultStr);
                }

                else
                {
                    charts = JsonSerializer.Deserialize<List<Chart>>(resultStr);
                    Debug.Log("プレイヤー譜面一覧を取得しました。\n" + resultStr);

                    foreach (var i in charts)
                    {
                        Debug.Log(i.songTitle);
                    }

                    // The first chart whose songID matches the saved one becomes selected; with no
                    // match, selectedChart keeps its current value.
                    for (int i = 0; i < charts.Count; i++)
                    {
                        if (SaveDataManager.saveData.lastPlayedPlayersSongID == charts[i].songID)
                        {
                            Debug.Log($"前にプレイ:{charts[i].songID},{i}番目");
                            selectedChart = i;
                            break;
                        }
                    }

                    scrollSensitivity = SaveDataManager.saveData.settings.scrollSensitivity;
                    // The UI starts only after the list and sensitivity are set, matching Update's
                    // check on charts.Count.
                    StartCoroutine(uiManager.Init());
                }
            }
        }
    }

    public void Play()
    {
        StartCoroutine(StartPlaying());
    }

    public void BacktoHome()
    {
        SceneManager.LoadScene("HomeScene");
    }

    /// <summary>
    /// Returns the cache path Data/Download/&lt;songID&gt;.chart, or null when songID resolves
    /// outside that folder; e.g. "abc" gives .../Download/abc.chart, while "../abc" resolves to
    /// .../Data/abc.chart and is rejected.
    /// </summary>
    private static string GetDownloadChartPath(string songID)
    {
        string baseDir = Path.GetFullPath(Application.dataPath + "/Data/Download/");
        string fullPath = Path.GetFullPath(Path.Combine(baseDir, songID + ".chart"));
        if (!fullPath.StartsWith(baseDir, System.StringComparison.Ordinal))
        {
            return null;
        }
        return fullPath;
    }

    private IEnumerator StartPlaying()
    {
        string chartPath = GetDownloadChartPath(charts[selectedChart].songID);
        if (chartPath == null)
        {
            Debug.Log("譜面のIDが不正です:" + charts[selectedChart].songID);
            yield break;
        }

        // A cached file is reused without asking the server again.
        if (!File.Exists(chartPath))
        {
            Debug.Log("譜面をダウンロード中");
            using (UnityWebRequest www = UnityWebRequest.Get(charts[selectedChart].chartURL))
            {
                // DownloadHandlerFile writes straight to chartPath, so a failed request can leave
                // a partial file behind.
                www.downloadHandler = new DownloadHandlerFile(chartPath);
                www.SendWebRequest();

                while (!www.isDone)
                    yield return null;

                //失敗したら残さず、次の選択でもう一度ダウンロードする
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log(www.error);
                    if (File.Exists(chartPath)) File.Delete(chartPath);
                    yield break;
                }
            }
        }

        //chartのダウンロードが完了したら、譜面情報を読み込む
        using StreamReader sr = new StreamReader(chartPath);

        while (!sr.EndOfStream)
        {
            var eachLine = sr.ReadLine();
            while (eachLine != null && eachLine.Contains("//"))
            {
                eachLine = sr.ReadLine();
            }
            if (eachLine == null) break;
            if (eachLine == "#START")
            {
                while (!sr.EndOfStream)
                {
                    eachLine = sr.ReadLine();
                    if (eachLine == "#END")
                    {
                        break;
                    }
                }
            }

            // Only COMPOSE, BPM, OFFSET, BEAT and SONGVOL overwrite the values from the server; as
            // in the song loader, lines containing "//" and #START to #END blocks are skipped.
            string[] eachWord = eachLine.Split(':');
            switch (eachWord[0])
            {
                case "COMPOSE":
                    charts[selectedChart].composer = eachWord[1];
                    break;
                case "BPM":
                    charts[selectedChart].bpm = float.Parse(eachWord[1], CultureInfo.InvariantCulture);
                    break;
                case "OFFSET":
                    charts[selectedChart].offset = float.Parse(eachWord[1], CultureInfo.InvariantCulture);
                    break;
                case "BEAT":
                    charts[selectedChart].beat = int.Parse(eachWord[1]);
                    break;
                case "SONGVOL":
                    charts[selectedChart].songVol = float.Parse(eachWord[1], CultureInfo.InvariantCulture) / 100f;
                    break;
                default:
                    break;
            }
        }
        // Index 1 is the NORMAL slot in the loader's EASY, NORMAL, HARD order, matching the
        // difficulty set in Start.
        charts[selectedChart].level[1] = 0;
        GameData.chart = charts[selectedChart];
        // Saved before the scene change so the next visit reselects this chart.
        SaveDataManager.saveData.lastPlayedPlayersSongID = charts[selectedChart].songID;
        SaveDataManager.Save(GameData.player_name);
        SceneManager.LoadScene("GameScene3D");
    }

    public IEnumerator PlayBGM(string URL)
    {
        bgm.Stop();
        using (var www = UnityWebRequestMultimedia.GetAudioClip(URL, AudioType.MPEG))
        {
            yield return www.SendWebRequest();

            // On failure bgm stays stopped, because Stop already ran above.
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.Log(www.error);
                yield break;
            }

            else
            {
                bgm.clip = DownloadHandlerAudioClip.GetContent(www);
            }
            //■■■■■■LOAD END■■■■■■
        }
        bgm.Play();
    }


}
