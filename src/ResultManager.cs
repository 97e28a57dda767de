/*
 * Builds the result screen from the static GameData left by the play scene. Start finds the ten
 * ranking rows by object name and fills test values when no chart is set. It then loads the
 * player's save through SaveDataManager and grades the play. In online mode it also starts the
 * POST coroutine and compares the score with the saved best, before filling the labels and hooking
 * the two buttons. POST writes into the row arrays Start filled, so those rows stay blank until
 * the server answers. ReadTexture and the button handlers are standalone helpers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class ResultManager : MonoBehaviour
{
    public string songID;     // 楽曲ID
    public string title;      // 楽曲名
    public string composer;   // 作曲者
    public string chartEditor;// 譜面制作者
    public string illustrator;// 背景画像作者
    public string difficulty; // 難易度
    public int level;         // 難易度レベル
    public string pngPath;    // 背景画像のパス
    public int score;         // スコア
    public int combo;         // コンボ数

    /// <summary>
    /// Holds one of ALL_PERFECT, FULL_COMBO, CLEAR or FAILED once Start has graded the play, and is
    /// the grade saved with a new best.
    /// </summary>
    public string result;
    private int perfectCount;  // perfect数
    private int greatCount;  // great数
    private int goodCount;  // good数
    private int missCount;    // miss数
    private int badCount;  // bad数
    private int fastCount;
    private int lateCount;

    /* UI用 */
    // リザルト画面UI
    public TextMeshProUGUI ScoreUI;
    public TextMeshProUGUI ResultUI;
    /// <summary>
    /// Ten ranking rows, filled in Start from scene objects named "rank (0)" to "rank (9)" and
    /// their name and score partners. POST writes at most ten entries because of this size.
    /// </summary>
    private TMP_Text[] rankUI = new TMP_Text[10];
    private TMP_Text[] rank_nameUI = new TMP_Text[10];
    private TMP_Text[] rank_scoreUI = new TMP_Text[10];
    public TextMeshProUGUI TitleUI;
    public TextMeshProUGUI ComposerUI;
    public TextMeshProUGUI IllustratorUI;
    public TextMeshProUGUI ChartEditorUI;
    public Image JacketUI;
    public TextMeshProUGUI PerfectUI;
    public TextMeshProUGUI GreatUI;
    public TextMeshProUGUI GoodUI;
    public TextMeshProUGUI BadUI;
    public TextMeshProUGUI MissUI;
    public Button Retry;
    public Button SongSelect;

    public TMP_Text yourRankUI;

    public GameObject fast_latePanel;
    public Image lateUI;

    public TMP_Text bestScoreUI;
    public GameObject scorePanel;

    public TMP_Text difficultyUI;

    public TMP_Text comboUI;

    /// <summary>
    /// Shape of the ranking JSON the server returns: the total ranked count, this player's own
    /// record and the ranking list. Property names must match the JSON keys exactly, since
    /// System.Text.Json matches them case-sensitively by default.
    /// </summary>
    class Data
    {
        public int total { get; set; }
        public PlayerRecord my_record { get; set; }
        public PlayerRecord[] ranking_data { get; set; }
    }

    // Start is called before the first frame update
    void Start()
    {
        // Rows are blanked first, so if the request fails or returns fewer than ten entries, the
        // unused rows show nothing.
        for(int i = 0; i < 10; i++)
        {
            rankUI[i] = GameObject.Find("rank (" + i + ")").GetComponent<TMP_Text>();
            rank_nameUI[i] = GameObject.Find("name (" + i + ")").GetComponent<TMP_Text>();
            rank_scoreUI[i] = GameObject.Find("rank_score (" + i + ")").GetComponent<TMP_Text>();

            rankUI[i].text = "";
            rank_nameUI[i].text = "";
            rank_scoreUI[i].text = "";
        }

        // An empty song ID means no chart was handed over, so a NORMAL test chart with score 11 is
        // filled in. Online mode is turned on, so the upload and save steps below run for it too.
        if (GameData.chart.songID == "")
        {
            GameData.chart = new Chart
            {
                songID = "0",
                songTitle = "トロピカル無職",
                composer = "甘茶の音楽工房",
                chartEditor = "テスト譜面者",
                illustrator = "テスト絵師",
                chartFile = "0.chart"
            };
            // Index 1 is NORMAL in the diffs list below, so this is the level the difficulty label
            // shows.
            GameData.chart.level[1] = 8;
            GameData.difficulty = "NORMAL";
            GameData.score = 11;

            GameData.onlineMode = true;
        }
        if(GameData.token == "")
        {
            GameData.token = "YOUR_API_TOKEN";
        }
        if(GameData.player_name == "")
        {
            GameData.player_name = "developer";
        }

        // Must run before GetScore, GetResult and UpdateScore below, which all read or change
        // SaveDataManager.saveData.
        SaveDataManager.Load(GameData.player_name);

        Debug.Log("曲: " + GameData.chart.songTitle);
        Debug.Log("難易度: " + GameData.difficulty);
        Debug.Log($"スコア: {GameData.score}");
        Debug.Log($"最大コンボ数: {GameData.combo}");
        Debug.Log($"perfect:{GameData.perfectCount}, great:{GameData.greatCount}, good:{GameData.goodCount}, bad:{GameData.badCount}, miss:{GameData.missCount}");
        // スコアによりリザルトを判定
        if (GameData.score > 600000)
        {
            // 全てperfectの場合、ALL_PERFECT
            if (GameData.greatCount == 0 && GameData.goodCount == 0 && GameData.badCount == 0 && GameData.missCount == 0)
            {
                result = "ALL_PERFECT";
            }
            // badとmissが0の場合、FULL_COMBO
            else if (GameData.badCount == 0 && GameData.missCount == 0)
            {
                // Greats and goods are allowed here; only bads and misses rule out this grade.
                result = "FULL_COMBO";
            }
            // それ以外はCLEAR
            else
            {
                result = "CLEAR";
            }
        }
        else
        {
            // Any score of 600000 or less lands here, e.g. exactly 600000, whatever the judgement
            // counts are.
            result = "FAILED";
        }

        if (GameData.onlineMode)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
                data.Add("token", GameData.token);                         // トークン
                data.Add("song_id", GameData.chart.songID); // 楽曲ID
                data.Add("difficulty", GameData.difficulty);               // 難易度
                data.Add("score", GameData.score.ToString());              // スコア
                data.Add("player_chart_mode", GameData.playerChartMode.ToString());              // プレイヤー譜面モード
            // StartCoroutine runs POST only up to its first yield, so Start carries on and fills
            // the other labels before the server answers.
            StartCoroutine(POST(data));

            // -1 means the song has no save entry. A song whose entry exists but whose difficulty
            // was never played returns the default 0, and both cases show BEST: 0.
            int hold_score = SaveDataManager.GetScore(GameData.chart.songID, GameData.difficulty);
            if(hold_score == -1)
            {
                bestScoreUI.text = "BEST: 0";
            }
            else
            {
                bestScoreUI.text = $"BEST: {hold_score}";
            }

            // A first play compares against -1, so any score of 0 or more counts as a new best. In
            // that case the panel is recolored and the score and grade are written to the player's
            // file.
            if (GameData.score > hold_score)
            {
                scorePanel.GetComponent<Image>().color = new Color32(255, 215, 31, 255);

                SaveDataManager.UpdateScore(GameData.chart.songID, GameData.difficulty, GameData.score, result);
                SaveDataManager.Save(GameData.player_name);
            }
            else if (SaveDataManager.GetResult(GameData.chart.songID, GameData.difficulty) == "CLEAR" && result == "FULL_COMBO")
            {
                // When the score is not higher, the only change recorded is a CLEAR grade rising
                // to FULL_COMBO, keeping the old best score.
                SaveDataManager.UpdateScore(GameData.chart.songID, GameData.difficulty, hold_score, result);
                SaveDataManager.Save(GameData.player_name);
            }
        }

        // Maps a difficulty name to its index in chart.level: EASY 0, NORMAL 1, HARD 2. Any other
        // name gives -1, so GameData.difficulty must be one of these three.
        List<string> diffs = new List<string>() { "EASY", "NORMAL", "HARD" };

        TitleUI.text = GameData.chart.songTitle;
        ComposerUI.text = GameData.chart.composer;
        IllustratorUI.text = GameData.chart.illustrator;
        ChartEditorUI.text = GameData.chart.chartEditor;
        ScoreUI.text = GameData.score.ToString();
        if(result == "ALL_PERFECT")
        {
            ResultUI.color = new Color32(255, 79, 8, 255);
        }
        else if(result == "FULL_COMBO")
        {
            ResultUI.color = new Color32(123, 255, 115, 255);
        }
        else if(result == "CLEAR")
        {
            ResultUI.color = new Color32(114, 255, 242, 255);
        }
        else if(result == "FAILED")
        {
            ResultUI.color = new Color32(133, 133, 133, 255);
        }
        // Underscores become spaces for display, e.g. ALL_PERFECT shows as ALL PERFECT.
        ResultUI.text = result.Replace("_", " ");
        JacketUI.sprite = ReadTexture(GameData.chart.jacketPath);
        PerfectUI.text = GameData.perfectCount.ToString();
        GreatUI.text = GameData.greatCount.ToString();
        GoodUI.text = GameData.goodCount.ToString();
        BadUI.text = GameData.badCount.ToString();
        MissUI.text = GameData.missCount.ToString();
        // Hiding the panel when both counts are 0 avoids the 0/0 division below.
        if(GameData.fastCount == 0 && GameData.lateCount == 0)
        {
            fast_latePanel.SetActive(false);
        }
        else
        {
            // Late share of all off-timing hits, e.g. 3 fast and 1 late fill 1 / 4 = 0.25 of the
            // bar.
            lateUI.fillAmount = (float)GameData.lateCount / (GameData.fastCount + GameData.lateCount);
        }
        difficultyUI.text = GameData.difficulty + " " + GameData.chart.level[diffs.IndexOf(GameData.difficulty)].ToString();
        // Difficulty colors reuse the grade colors: EASY as CLEAR, NORMAL as FULL_COMBO, HARD as
        // ALL_PERFECT.
        if(GameData.difficulty == "EASY")
        {
            difficultyUI.color = new Color32(114, 255, 242, 255);
        }
        else if(GameData.difficulty == "NORMAL")
        {
            difficultyUI.color = new Color32(123, 255, 115, 255);
        }
        else if(GameData.difficulty == "HARD")
        {
            difficultyUI.color = new Color32(255, 79, 8, 255);
        }
        comboUI.text = "COMBO: " + GameData.combo.ToString();

        Retry.onClick.AddListener(RetryThisSong);
        SongSelect.onClick.AddListener(ToSongSelect);
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// Sends the fields built in Start as a form, then reads the reply. Connection and HTTP errors
    /// and the two known plain-text error replies are only logged. Any other body is parsed as Data
    /// to fill the ranking rows and the player's rank.
    /// </summary>
    IEnumerator POST(Dictionary<string, string> dic)
    {
        // フォーム作成
        WWWForm form = new WWWForm();

        // 値を追加
        foreach(KeyValuePair<string, string> item in dic)
        {
            form.AddField(item.Key, item.Value);
        }

        Debug.Log("スコアデータを送信中");
        // リクエストの生成
        using (UnityWebRequest www = UnityWebRequest.Post("https://scores.example/record/record.php", form))
        {
            // リクエスト送信 & 結果待ち
            yield return www.SendWebRequest();
            // エラー処理
            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error);
            }
            else
            {
                string text = www.downloadHandler.text;

                // These two failures arrive as plain text, so they are caught before the body is
                // parsed as JSON.
                if (text == "invalid request" || text == "something went wrong")
                {
                    Debug.Log($"ランキングデータの取得に失敗しました:{text}");
                }
                else
                {

                    Data data = JsonSerializer.Deserialize<Data>(text);
                    Debug.Log($"ランキングデータを取得しました。\n{text}");
                    foreach (PlayerRecord r in data.ranking_data)
                    {
                        Debug.Log($"{r.rank}位: {r.player_name}, {r.score}pt");
                    }

                    for (int i = 0; i < data.ranking_data.Length && i < 10; i++)
                    {
                        rankUI[i].text = $"{data.ranking_data[i].rank}.";
                        rank_nameUI[i].text = data.ranking_data[i].player_name;
                        rank_scoreUI[i].text = $"{data.ranking_data[i].score}";
                    }

                    // Shows the player's position out of the total, e.g. rank 12 of 340 reads Your
                    // rank: 12/340.
                    yourRankUI.text = $"Your rank: {data.my_record.rank}/{data.total}";
                }
            }
        }
    }

    /// <summary>
    /// Reads a jacket image into a Sprite, falling back to NoImage.png under the game's data folder
    /// when the path does not exist.
    /// </summary>
    Sprite ReadTexture(string path)
    {
        if (!File.Exists(path))
        {
            path = Application.dataPath + "/Data/Songs/NoImage.png";
        }
        // 画像を取得
        FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
        BinaryReader br = new BinaryReader(fs);
        byte[] bin = br.ReadBytes((int)br.BaseStream.Length);
        br.Close();
        // LoadImageが画像(PNGでもJPEGでも)の大きさに合わせる
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(bin);
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
    }

    public void RetryThisSong()
    {
        SceneManager.LoadScene("GameScene3D");
    }

    public void ToSongSelect()
    {
        if (GameData.playerChartMode)
        {
            SceneManager.LoadScene("PlayerChartSelectScene");
        }
        else
        {
            SceneManager.LoadScene("SongSelectionScene");
        }
    }
}

/// <summary>
/// One ranking row from the server; the property names match the JSON keys rank, player_name and
/// score.
/// </summary>
public class PlayerRecord
{
    public int rank { get; set; } = 0;
    public string player_name { get; set; }
    public int score { get; set; } = 0;
}
