/*
 * Runs the song selection screen. On Start it scans Data/Songs for .chart files, parses each
 * header into a Chart in GameData.charts, seeds save entries for new songs, swaps in the locked
 * jacket, starts loading the mp3s into GameData.audioClips, and restores the last song and
 * difficulty before starting the UI. Each frame, Update turns arrow keys and the mouse wheel into
 * wrap-around moves, each animated by one uiManager coroutine at a time. Play checks lock and
 * level, saves the choice and loads the game scene; PlayBGM previews the selected song.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System.Text.Json;
using System;
using System.Linq;

public class SongSelectionManager : MonoBehaviour
{
    public SS_UImanager uiManager;
    public int selectedChart, selectedDifficulty;
    public AudioSource bgm;
    public float scrollSensitivity;
    /// <summary>
    /// The order matters: index 0, 1, 2 is matched against DIFFICULTY lines and indexes Chart.level
    /// and the saved lastPlayedDifficulty.
    /// </summary>
    string[] difficulties = new string[] { "EASY", "NORMAL", "HARD"};
    float scroll_amount;
    /// <summary>
    /// One-shot flags set by the wheel and cleared in Update when the step is taken.
    /// </summary>
    bool scroll_down,scroll_up;
    /// <summary>
    /// A free-running half-second timer, not the time since the last scroll.
    /// </summary>
    float lastScrollTime;
    public bool scrolling;
    public Coroutine scroll;

    void Start()
    {
        SaveDataManager.Load(GameData.player_name);
        //楽曲のロード
        GameData.charts.Clear();
        // The order GetFiles returns becomes the list order, and so the order of the wheel.
        string[] chartPaths = Directory.GetFiles(Application.dataPath + "/Data/Songs/", "*.chart");//songsフォルダから譜面データ(.chart)を取得
        for (int i = 0; i < chartPaths.Length; i++)
        {
            Chart chart = new Chart();
            chart.chartFile = Path.GetFileName(chartPaths[i]);

            using StreamReader reader = new StreamReader(chartPaths[i]);

            //譜面データから曲の情報を抽出する
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                // Any line containing "//" anywhere is skipped, not just leading comments; a
                // comment as the last line ends the file.
                while (line != null && line.Contains("//"))
                {
                    line = reader.ReadLine();
                }
                if (line == null) break;
                // The note block between #START and #END is skipped; afterwards line holds "#END"
                // (which matches no case), or the file's last line if #END is missing.
                if (line == "#START")
                {
                    while (!reader.EndOfStream)
                    {
                        line = reader.ReadLine();
                        if (line == "#END") break;
                    }
                }
                // The value is only the text between the first and second colon, so "TITLE:A:B"
                // yields "A".
                var words = line.Split(':');
                var header = words[0];
                switch (header)
                {
                    //第1部　ヘッダー情報
                    case "ID":
                        chart.songID= words[1];
                        break;
                    case "TITLE":
                        chart.songTitle= words[1];
                        break;
                    case "COMPOSE":
                        chart.composer= words[1];
                        break;
                    case "CHARTEDIT":
                        chart.chartEditor= words[1];
                        break;
                    case "ILLUST":
                        chart.illustrator= words[1];
                        break;
                    case "DIFFICULTY":
                        // Expects a value like "NORMAL,7", which sets level[1] = 7; each
                        // difficulty comes on its own DIFFICULTY line, and unknown names are
                        // ignored.
                        var lvs = words[1].Split(',');
                        for (int j = 0; j < 3; j++)
                        {
                            if (lvs[0] == difficulties[j])
                            { 
                                chart.level[j] = int.Parse(lvs[1]);
                            }
                        }
                        break;
                    case "BPM":
                        // InvariantCulture makes "128.5" parse with a dot whatever the system
                        // locale.
                        chart.bpm = float.Parse(words[1], CultureInfo.InvariantCulture);
                        break;
                    case "OFFSET":
                        chart.offset = float.Parse(words[1], CultureInfo.InvariantCulture);
                        break;
                    case "BEAT":
                        chart.beat = int.Parse(words[1]);
                        break;
                    //第2部　音声
                    case "SONGVOL":
                        // SONGVOL is a percentage: "SONGVOL:80" gives 0.8.
                        chart.songVol = float.Parse(words[1], CultureInfo.InvariantCulture) / 100.0f;
                        break;
                    case "LOCKED":
                        // bool.Parse accepts "true" or "false" in any case and throws on anything
                        // else, such as "1".
                        chart.locked = bool.Parse(words[1]);
                        break;
                    case "DEMOSTART":
                        chart.demoStart = float.Parse(words[1], CultureInfo.InvariantCulture);
                        break;
                }
            }

            // The jacket and audio are found by songID, not by the chart's file name: ID "abc"
            // gives abc.png and abc.mp3.
            string jacketPath = Application.dataPath + "/Data/Songs/" + chart.songID + ".png";//曲のジャケット

            if (File.Exists(jacketPath)) chart.jacketPath = jacketPath;
            else chart.jacketPath = Application.dataPath + "/Data/Songs/NoImage.png";//ジャケットがなければNoImageを表示
            
            chart.wav= Application.dataPath + "/Data/Songs/" + chart.songID + ".mp3";//曲

            reader.Close();

            GameData.charts.Add(chart);
        }

        //ロード
        SaveDataManager.Load(GameData.player_name);
        //未登録データの初期化
        foreach (var chart in GameData.charts)
        {
            if (SaveDataManager.saveData.score_data == null) Debug.Log("NULL!!!");
            // Only songs without a save entry are seeded, with a -1 EASY score; the chart's LOCKED
            // flag sets isLocked just this once, so the saved lock state wins from then on.
            if (!SaveDataManager.saveData.score_data.ContainsKey(chart.songID))
            {
                SaveDataManager.UpdateScore(chart.songID, "EASY", -1, "");

                if (chart.locked)
                {
                    SaveDataManager.saveData.score_data[chart.songID].isLocked = true;
                }
                else
                {
                    SaveDataManager.saveData.score_data[chart.songID].isLocked = false;
                }
            }
        }

        SaveDataManager.Save(GameData.player_name);

        foreach (var chart in GameData.charts)
        {
            if (SaveDataManager.IsSongLocked(chart.songID))
            {
                // This overwrites the Chart's jacketPath, so the song's own image is not shown
                // while it stays locked.
                chart.jacketPath = Application.dataPath + "/Data/Songs/locked.png";//曲がロックされていた場合
            }
        }

        //bgmのロード
        if (GameData.audioClips.Count == 0)
        {
            // GameData.audioClips outlives this scene, so clips are loaded only on the first
            // visit; the coroutine keeps loading while the UI starts.
            StartCoroutine(GetBGM());
        }

        //前回遊んでいた曲があるか
        for (int i = 0; i < GameData.charts.Count; i++)
        {
            // If no song matches, selectedChart keeps its current value.
            if (SaveDataManager.saveData.lastPlayedSongID == GameData.charts[i].songID)
            {
                Debug.Log($"前にプレイ:{GameData.charts[i].songID},{i}番目");
                selectedChart = i;
                break;
            }
        }
        //難易度をセット
        selectedDifficulty = SaveDataManager.saveData.lastPlayedDifficulty;
        scrollSensitivity = SaveDataManager.saveData.settings.scrollSensitivity;

        StartCoroutine(uiManager.Init());
    }

    private void Update()
    {
        if (GameData.charts.Count > 0)
        {
            float delta = Input.GetAxis("Mouse ScrollWheel");//マウスホイールの動きを感知
            scroll_amount += delta;
            // During a burst, wheel motion must build past scrollSensitivity for each step: with
            // sensitivity 0.3 and deltas of 0.25, a step fires on the second frame. Outside a
            // burst, the first nonzero delta steps at once.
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

                //下に移動
                if ((Input.GetKeyDown(KeyCode.DownArrow) || scroll_down) && !uiManager.busy)
            {
                scroll_down = false;
                Debug.Log(Input.mouseScrollDelta);
                // Wraps from the last song to the first.
                selectedChart = (selectedChart + 1) % GameData.charts.Count;
                // The running animation is stopped first, so only one scroll coroutine is active.
                if (scroll != null) StopCoroutine(scroll);
                scroll = StartCoroutine(uiManager.ScrolltoNext(true));
                bgm.Stop();
            }
            //上に移動
            else if ((Input.GetKeyDown(KeyCode.UpArrow) || scroll_up) && !uiManager.busy)
            {
                scroll_up = false;
                Debug.Log(Input.mouseScrollDelta);
                // C# % keeps the sign: with 5 charts, 0 - 1 gives -1, which the next line turns
                // into 4.
                selectedChart = (selectedChart - 1) % GameData.charts.Count;
                if (selectedChart < 0) selectedChart += GameData.charts.Count;
                if (scroll != null) StopCoroutine(scroll);
                scroll = StartCoroutine(uiManager.ScrolltoNext(false));
                bgm.Stop();
            }

            //プレイ開始
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Z))
            {
                Play();
            }

            // Every half second scrolling is cleared, so a burst of wheel steps lasts at most
            // about 0.5 s before the next delta steps immediately again.
            if (lastScrollTime < 0.5f)
            {
                lastScrollTime += Time.deltaTime;
            }
            else
            {
                lastScrollTime = 0;
                scrolling = false;
            }
        }
    }

    public void Play()
    {
        if (SaveDataManager.IsSongLocked(GameData.charts[selectedChart].songID))
        {
            Debug.Log("ロックされた譜面");
            return;
        }
        // A level of 0 means the chart file had no DIFFICULTY line for this difficulty.
        if (GameData.charts[selectedChart].level[selectedDifficulty] == 0)
        {
            Debug.Log("There is no " + difficulties[selectedDifficulty] + " chart of this song.");
            return;
        }

        // The choice is saved before the scene changes, so coming back to this screen selects the
        // same song through lastPlayedSongID.
        GameData.chart = GameData.charts[selectedChart];
        GameData.difficulty = difficulties[selectedDifficulty];
        SaveDataManager.saveData.lastPlayedDifficulty = selectedDifficulty;
        SaveDataManager.saveData.lastPlayedSongID = GameData.charts[selectedChart].songID;
        SaveDataManager.Save(GameData.player_name);

        SceneManager.LoadScene("GameScene3D");
    }

    public void BackToHome()
    {
        SceneManager.LoadScene("HomeScene");
    }

    /// <summary>
    /// Unlike wheel steps, a jump requested while busy is dropped, not queued, and this method
    /// leaves selectedChart unchanged.
    /// </summary>
    public void _Jump(int num)
    {
        if (uiManager.busy) return;
        if (scroll != null) StopCoroutine(scroll);
        scroll = StartCoroutine(uiManager.Jump(num));
    }

    IEnumerator GetBGM()
    {
        foreach (var chart in GameData.charts)
        {
            Debug.Log("曲を取得中...");
            string path = chart.wav;
            string url = "file:///" + path;
            // Songs load one at a time, each waiting for the one before, and each request is
            // disposed after its clip is taken.
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                yield return www.SendWebRequest();

                // Only a ConnectionError is logged and skipped; any other result goes on to
                // GetContent.
                if (www.result == UnityWebRequest.Result.ConnectionError)
                {
                    Debug.Log(www.error);
                }
                else
                {
                    Debug.Log(path);
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    // Dictionary.Add throws if two charts share a songID.
                    GameData.audioClips.Add(chart.songID,clip);
                }
            }
        }
    }

    public void PlayBGM()
    {
        bgm.Stop();
        // A locked song stays silent after the Stop above.
        if (!SaveDataManager.IsSongLocked(GameData.charts[selectedChart].songID))
        {
            bgm.clip = GameData.audioClips[GameData.charts[selectedChart].songID];
            // The preview starts at demoStart seconds, and its volume is songVol times the bgmVol
            // setting: 0.8 × 0.5 gives 0.4.
            bgm.time = GameData.charts[selectedChart].demoStart;
            bgm.volume = GameData.charts[selectedChart].songVol * SaveDataManager.saveData.settings.bgmVol;
            bgm.Play();
        }
    }
}
