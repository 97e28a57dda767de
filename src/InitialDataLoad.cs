/*
 * Loads every song's audio and chart metadata from the Data/Songs folder into the shared GameData
 * store, then switches to the home scene. Start launches init, which waits for GetBGM to finish
 * before changing scene, so both collections are filled before any later scene reads them. GetBGM
 * first fetches each mp3 through a file URL, updating the progress bar and label as clips arrive.
 * It then reads each .chart file line by line into a Chart and links that chart to its jacket
 * image and audio path by song ID.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.IO;
using System.Globalization;
using System.Linq;
using System;
using TMPro;

[System.Serializable]
public class News
{
    public string date { get; set; }
    public string title { get; set; }
    public string text { get; set; }
}

public class InitialDataLoad : MonoBehaviour
{
    public Image progressBar;
    public TMP_Text loadingtext;

    void Start()
    {
        StartCoroutine(init());
    }

    // Update is called once per frame
    void Update()
    {

    }

    private IEnumerator init()
    {
        // Yielding a nested IEnumerator runs GetBGM to completion inside this coroutine, so the
        // scene switch below happens only after all audio and charts are loaded.
        yield return GetBGM();

        //Initial Load処理が終了したら、HomeSceneへ切り替え
        UnityEngine.SceneManagement.SceneManager.LoadScene("HomeScene");
    }

    private IEnumerator GetBGM()
    {
        //Data/Songs内にある楽曲データを取得(mp3)
        string[] mp3 = Directory.GetFiles(Application.dataPath + "/Data/Songs/", "*.mp3");

        //プログレスバーの現在のゲージ量
        float progress = 0f;
        // Only successful loads are counted, and the bar is loadCount over the total mp3 count:
        // with 4 files each success adds 0.25 and a failed file adds nothing.
        int loadCount = 0;

        //すべてのmp3ファイルに対して
        foreach (var path in mp3)
        {
            //Data/Songsからmp3ファイル取得
            var request = "file:///" + path;
            // The clip is taken out inside the using block, before the request is disposed.
            using (var www = UnityWebRequestMultimedia.GetAudioClip(request, AudioType.MPEG))
            {
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log(www.error);
                    // continue skips the dictionary add below, so a file that fails to load gets
                    // no clip entry.
                    continue;
                }

                else
                {
                    //プログレスバーのゲージを更新
                    progress = (float)(++loadCount) / mp3.Length;

                    //進捗状況をログに送信
                    Debug.Log($"{(progress * 100).ToString() + "%_" + path}を読み込み");

                    // "F0" rounds to a whole percent, e.g. 1 of 3 loaded gives 33.333 and shows
                    // "Loading 33%".
                    loadingtext.text = "Loading " + (progress * 100).ToString("F0") + "%";

                    //プログレスバーに反映
                    progressBar.fillAmount = progress;
                }

                AudioClip audioClip = DownloadHandlerAudioClip.GetContent(www);
                // Clips are keyed by file name without extension, e.g. Songs/abc.mp3 becomes
                // "abc"; a chart's wav path below is built from its songID plus ".mp3", so an
                // audio file belongs to a chart when its name equals the chart's ID.
                GameData.audioClips.Add(Path.GetFileNameWithoutExtension(path), audioClip);

                //■■■■■■LOAD END■■■■■■
            }
        }

        string[] chart = Directory.GetFiles(Application.dataPath + "/Data/Songs/", "*.chart");

        // This order fixes the index in Chart.level: EASY 0, NORMAL 1, HARD 2.
        string[] difficulty = { "EASY", "NORMAL", "HARD" };

        for (int i = 0; i < chart.Length; i++)
        {
            Chart charttmp = new Chart();
            charttmp.chartFile = Path.GetFileName(chart[i]);
            using StreamReader sr = new StreamReader(chart[i]);

            while (!sr.EndOfStream)
            {
                var eachLine = sr.ReadLine();
                // Any line containing "//" anywhere is skipped, not only lines that start with it;
                // if skipping reaches the end of the file, the null check below stops parsing.
                while (eachLine != null && eachLine.Contains("//"))
                {
                    eachLine = sr.ReadLine();
                }
                if (eachLine == null) break;
                // Everything from #START to #END is read past without parsing, so lines inside
                // that block never reach the switch; the switch then sees "#END" and ignores it.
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

                // Only the text between the first and second colon is used as the value, e.g.
                // "TITLE:Song" gives "Song".
                string[] eachWord = eachLine.Split(':');
                switch (eachWord[0])
                {
                    case "ID":
                        charttmp.songID = eachWord[1];
                        break;

                    case "TITLE":
                        charttmp.songTitle = eachWord[1];
                        break;

                    case "COMPOSE":
                        charttmp.composer = eachWord[1];
                        break;

                    case "CHARTEDIT":
                        charttmp.chartEditor = eachWord[1];
                        break;

                    case "ILLUST":
                        charttmp.illustrator = eachWord[1];
                        break;

                    case "DIFFICULTY":
                        // The value is "NAME,level", e.g. "DIFFICULTY:HARD,12" sets level[2] to
                        // 12; a name not in the difficulty list sets nothing.
                        string[] leveltmp = eachWord[1].Split(',');
                        for (int k = 0; k < 3; k++)
                        {
                            if (leveltmp[0] == difficulty[k])
                            {
                                charttmp.level[k] = int.Parse(leveltmp[1]);
                            }

                        }
                        break;

                    case "BPM":
                        // Invariant culture makes "120.5" parse with a dot whatever the system
                        // locale is.
                        charttmp.bpm = float.Parse(eachWord[1], CultureInfo.InvariantCulture);
                        break;

                    case "OFFSET":
                        charttmp.offset = float.Parse(eachWord[1], CultureInfo.InvariantCulture);
                        break;

                    case "BEAT":
                        charttmp.beat = int.Parse(eachWord[1]);
                        break;

                    case "SONGVOL":
                        // Volume is stored as a fraction, so "SONGVOL:80" becomes 0.8.
                        charttmp.songVol = float.Parse(eachWord[1], CultureInfo.InvariantCulture) / 100f;
                        break;

                    case "DEMOSTART":
                        charttmp.demoStart = float.Parse(eachWord[1], CultureInfo.InvariantCulture);
                        break;

                    case "LOCKED":
                        charttmp.locked = bool.Parse(eachWord[1]);
                        break;
                    default:
                        break;
                }
            }
            // The jacket is looked up as <songID>.png beside the chart; if it is missing,
            // NoImage.png in the same folder is used instead.
            string jacket = Application.dataPath + "/Data/Songs/" + charttmp.songID + ".png";
            if (File.Exists(jacket))
            {
                charttmp.jacketPath = jacket;
            }

            else
            {
                charttmp.jacketPath = Application.dataPath + "/Data/Songs/NoImage.png";
            }

            charttmp.wav = Application.dataPath + "/Data/Songs/" + charttmp.songID + ".mp3";

            sr.Close();
            GameData.charts.Add(charttmp);
        }
    }
}
