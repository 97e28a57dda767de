/*
 * Keeps the active player's save and the list of known players in two static objects, and moves
 * them to and from JSON files under Application.persistentDataPath. Load reads or creates
 * Players/{name}_data.json, then calls LoadPlayers and adds the name to players.json if it is new.
 * The score, player chart and lock helpers change only the in-memory save, so callers must call
 * Save afterwards to keep the change. Save and SavePlayers write only while GameData.onlineMode is
 * true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using UnityEngine;

public static class SaveDataManager
{
    /// <summary>
    /// LoadPlayers replaces this object and Load replaces saveData, so a reference taken before a
    /// load keeps pointing at the old object.
    /// </summary>
    public static PlayerData playerData = new PlayerData();
    public static SaveData saveData = new SaveData();

    public class PlayerData
    {
        public string last_login { get; set; }
        public List<string> players { get; set; }
    }

    // セーブファイルの構造
    public class SaveData
    {
        public string player_name { get; set; }
        public string password { get; set; }
        public string last_check_date { get; set; }
        /// <summary>
        /// Keyed by song ID. Load turns a null value read from JSON into an empty dictionary,
        /// because the score helpers call ContainsKey on it.
        /// </summary>
        public Dictionary<string, ScoreData> score_data { get; set; } = new Dictionary<string, ScoreData>();
        public List<string> storyRead { get; set; } = new List<string>();
        public List<string> storyUnlocked { get; set; } = new List<string> { "11" };    // 第1章1話は最初から解放

        public Settings settings { get; set; } = new Settings();

        public List<PlayerChart> playerCharts { get; set; } = new List<PlayerChart>();                             // プレイヤー譜面

        public List<News> news { get; set; } = new List<News>();

        public int lastPlayedDifficulty { get; set; }

        public string lastPlayedSongID { get; set; } = "";
        public string lastPlayedPlayersSongID { get; set; } = "";
    }

    public class ScoreData
    {
        public bool isLocked { get; set; }
        /// <summary>
        /// A new entry starts with 0 and an empty result for all three difficulties, so lookups by
        /// these names do not throw even for unplayed difficulties.
        /// </summary>
        public Dictionary<string, int> score { get; set; } = new Dictionary<string, int> { { "EASY", 0 }, { "NORMAL", 0 }, { "HARD", 0 } };       // defaultだとすべて0
        public Dictionary<string, string> result { get; set; } = new Dictionary<string, string> { { "EASY", "" }, { "NORMAL", "" }, { "HARD", "" } };  // defaultだとすべて空文字
    }

    public class Settings
    {
        /// <summary>
        /// Calibration and sensitivity default to 0, while speed and both volumes default to 1.
        /// </summary>
        public float judgeCalibration { get; set; }
        public float scrollSensitivity { get; set; }
        public float scrollSpeed { get; set; } = 1f;

        public float bgmVol { get; set; } = 1f;
        public float seVol { get; set; } = 1f;

        public bool isKeyTypeDefault { get; set; } = true;
    }

    public class PlayerChart
    {
        public string wavPath { get; set; } = "";
        public string chartPath { get; set; } = "";
        public string title { get; set; } = "";
    }

    // 各プレイヤーフォルダのセーブファイルをロード
    public static void LoadPlayers()
    {
        Debug.Log(Application.persistentDataPath);
        // Creating the Players folder here gives Save a folder to write per-player files into.
        if(!Directory.Exists(Application.persistentDataPath + "/Data/SaveData/Players"))
        {
            Directory.CreateDirectory(Application.persistentDataPath + "/Data/SaveData/Players");
        }

        string path = Application.persistentDataPath + "/Data/SaveData/players.json";
        if (File.Exists(path))
        {
            StreamReader sr = new StreamReader(path);
            string string_data = sr.ReadToEnd();
            sr.Close();
            PlayerData data = new PlayerData();
            try
            {
                data = JsonSerializer.Deserialize<PlayerData>(string_data);
            }
            catch
            {
                // On unreadable JSON, the fresh PlayerData is written over the file so the next
                // start reads a valid one.
                playerData = data;
                SavePlayers();
            }
            playerData = data;
        }
        else
        {
            playerData = new PlayerData();
            SavePlayers();
        }
    }

    // セーブ
    public static void SavePlayers()
    {
        // Offline, nothing is written and the players list lives only in memory.
        if(playerData != null && GameData.onlineMode)
        {
            string path = Application.persistentDataPath + "/Data/SaveData/players.json";
            string json_text = JsonSerializer.Serialize(playerData);
            StreamWriter sw = new StreamWriter(path);
            sw.Write(json_text);
            sw.Close();
        }
        else
        {
            Debug.Log("プレイヤーデータは保存されませんでした。");
        }
    }

    // 指定したプレイヤー名のセーブファイルをロード
    public static void Load(string player_name)
    {
        string path = Application.persistentDataPath+$"/Data/SaveData/Players/{player_name}_data.json";
        if(File.Exists(path))
        {
            StreamReader sr = new StreamReader(path);
            string string_data = sr.ReadToEnd();
            sr.Close();
            SaveData data = new SaveData();
            try
            {
                data = JsonSerializer.Deserialize<SaveData>(string_data);
            }catch
            {
				// An unreadable save is replaced on disk by a default SaveData, whose player name
				// is unset.
				saveData = data;
                Save(player_name);
            }
            if(data.score_data == null)
            {
                data.score_data = new Dictionary<string, ScoreData>();
            }
			saveData = data;
        }
        else  // もしファイルがなかった場合は新規作成
        {
            saveData = new SaveData
            {
                player_name = player_name
            };
            Save(player_name);
        }

        // Runs after the player's save is in place: it reloads players.json and registers this
        // name once, rewriting the file only when the name is new.
        LoadPlayers();
        if(playerData.players == null)
        {
            playerData.players = new List<string>();
        }
        if (!playerData.players.Contains(player_name))
        {
            playerData.players.Add(player_name);
            SavePlayers();
        }
    }

    // セーブ
    public static void Save(string player_name)
    {
        if (saveData != null && GameData.onlineMode)
        {
            // StreamWriter truncates the file, so the whole file is replaced by the serialized
            // saveData each time.
            string path = Application.persistentDataPath + $"/Data/SaveData/Players/{player_name}_data.json";
            string json_text = JsonSerializer.Serialize(saveData);
            StreamWriter sw = new StreamWriter(path);
            sw.Write(json_text);
            sw.Close();
        }
        else
        {
            Debug.Log("セーブデータは保存されませんでした");
        }
    }

    // スコアを取得
    public static int GetScore(string song_id, string difficulty)
    {
        if (saveData.score_data.ContainsKey(song_id))
        {
            // The difficulty must be a key of the score dictionary (EASY, NORMAL or HARD by
            // default); otherwise the indexer throws KeyNotFoundException.
            return saveData.score_data[song_id].score[difficulty];
        }
        // スコアデータがない場合は-1を返す
        return -1;
    }

    // リザルトを取得
    public static string GetResult(string song_id, string difficulty)
    {
        if (saveData.score_data.ContainsKey(song_id))
        {
            return saveData.score_data[song_id].result[difficulty];
        }

        // A missing song gives "", the same value a never-played difficulty holds.
        return "";
    }

    // 楽曲のスコアを更新；なかった場合は追加
    public static void UpdateScore(string song_id, string difficulty, int score, string result)
    {
        // Overwrites without comparing, so the caller decides whether the score is a new best;
        // nothing is written to disk here.
        if (saveData.score_data.ContainsKey(song_id))
        {
             // 更新
             saveData.score_data[song_id].score[difficulty] = score;
             saveData.score_data[song_id].result[difficulty] = result;
        }
        else      // 追加
        {
             // A new entry keeps 0 and "" for the other difficulties and starts unlocked, since
             // isLocked defaults to false.
             ScoreData data = new ScoreData();
             data.score[difficulty] = score;
             data.result[difficulty] = result;
             saveData.score_data.Add(song_id, data);
        }
    }

    // player_chartを更新
    public static void UpdatePlayerChart(string title, string wavPath, string chartPath)
    {
        // wavPath acts as the key. The first chart with the same audio path gets the new title and
        // chart path; otherwise a new entry is appended.
        foreach(var pc in saveData.playerCharts)
        {
            if(pc.wavPath == wavPath)
            {
                pc.title = title;
                pc.chartPath = chartPath;
                return;
            }
        }

        saveData.playerCharts.Add(new PlayerChart
        {
            title = title,
            wavPath = wavPath,
            chartPath = chartPath
        });
    }

    public static bool IsSongLocked(string id)
    {
        // Songs with no score entry count as unlocked.
        return saveData.score_data.ContainsKey(id) && saveData.score_data[id].isLocked;
    }

    public static void UnlockSong(string id)
    {
        // Only an existing entry can be unlocked; a missing ID is logged and no entry is created.
        if (saveData.score_data.ContainsKey(id))
        {
            saveData.score_data[id].isLocked = false;
        }
        else
        {
            Debug.Log($"{id}は見つからなかったのでアンロックできませんでした");
        }
    }
}
