/*
 * Calls SaveDataManager directly, with no scenes loaded. It covers a new player's scores written
 * and read back from disk when online, nothing written offline, player charts kept one per audio
 * path, and song locks set and cleared.
 */
using System.IO;
using System.Text.Json;
using UnityEngine;
using Xunit;

// The save data, through the calls the scripts make.
public class SaveDataTests : World
{
    string SaveFile(string player) => Path.Combine(Application.persistentDataPath, "Data/SaveData/Players", player + "_data.json");

    [Fact]
    public void NewPlayerScoresSaveAndLoadBackWhenOnline()
    {
        GameData.onlineMode = true;
        SaveDataManager.LoadPlayers();
        SaveDataManager.Load("alice");
        // A player with no entry for the song reads -1 and an empty result.
        Assert.Equal(-1, SaveDataManager.GetScore("0", "NORMAL"));
        Assert.Equal("", SaveDataManager.GetResult("0", "NORMAL"));

        SaveDataManager.UpdateScore("0", "NORMAL", 912345, "CLEAR");
        // Once NORMAL has a score the song has an entry, so its other difficulties read 0 instead
        // of -1.
        Assert.Equal(0, SaveDataManager.GetScore("0", "HARD"));
        SaveDataManager.UpdateScore("0", "HARD", 5000, "FAILED");
        SaveDataManager.Save("alice");

        // A fresh in-memory object makes the checks below come from the saved file.
        SaveDataManager.saveData = new SaveDataManager.SaveData();
        SaveDataManager.Load("alice");
        Assert.Equal(912345, SaveDataManager.GetScore("0", "NORMAL"));
        Assert.Equal("CLEAR", SaveDataManager.GetResult("0", "NORMAL"));
        Assert.Equal(5000, SaveDataManager.GetScore("0", "HARD"));
        Assert.Equal(1f, SaveDataManager.saveData.settings.scrollSpeed);

        var players = JsonSerializer.Deserialize<SaveDataManager.PlayerData>(
            File.ReadAllText(Path.Combine(Application.persistentDataPath, "Data/SaveData/players.json")));
        Assert.Equal(new[] { "alice" }, players.players);
    }

    [Fact]
    public void NothingIsWrittenOffline()
    {
        // Without onlineMode set, Save is expected to write neither file, while the score still
        // changes in memory.
        SaveDataManager.LoadPlayers();
        SaveDataManager.Load("bob");
        SaveDataManager.UpdateScore("0", "EASY", 100, "FAILED");
        SaveDataManager.Save("bob");
        Assert.False(File.Exists(SaveFile("bob")));
        Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "Data/SaveData/players.json")));
        Assert.Equal(100, SaveDataManager.GetScore("0", "EASY"));
    }

    [Fact]
    public void PlayerChartsAreReplacedByWavPathAndSongsUnlock()
    {
        SaveDataManager.Load("carol");
        // The second call has the same audio path, so it replaces the first entry in place instead
        // of adding one. That leaves two entries, the first now titled new with b.chart.
        SaveDataManager.UpdatePlayerChart("old", "a.mp3", "a.chart");
        SaveDataManager.UpdatePlayerChart("new", "a.mp3", "b.chart");
        SaveDataManager.UpdatePlayerChart("other", "c.mp3", "c.chart");
        Assert.Equal(2, SaveDataManager.saveData.playerCharts.Count);
        Assert.Equal("new", SaveDataManager.saveData.playerCharts[0].title);
        Assert.Equal("b.chart", SaveDataManager.saveData.playerCharts[0].chartPath);

        // A song with no entry reads as unlocked. An UpdateScore with -1 and an empty result
        // creates the entry whose isLocked the test then sets.
        Assert.False(SaveDataManager.IsSongLocked("1"));
        SaveDataManager.UpdateScore("1", "EASY", -1, "");
        SaveDataManager.saveData.score_data["1"].isLocked = true;
        Assert.True(SaveDataManager.IsSongLocked("1"));
        SaveDataManager.UnlockSong("1");
        Assert.False(SaveDataManager.IsSongLocked("1"));
    }
}
