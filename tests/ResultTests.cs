/*
 * Shows three results in a row for one chart and difficulty, with a player loaded online and no
 * server URL, and checks the shown label, the best score and what the save keeps.
 */
using System.Linq;
using Xunit;

// Results: the best score and result kept when online, the ranking empty without a server.
public class ResultTests : SceneWorld
{
    void ShowResult(int score, int great, int miss)
    {
        GameData.chart = new Chart { songID = "0", songTitle = "トロピカル無職" };
        GameData.chart.level[1] = 8;
        GameData.difficulty = "NORMAL";
        (GameData.score, GameData.greatCount, GameData.missCount, GameData.lateCount) = (score, great, miss, great);
        // Perfect, great and miss add up to 33, so (700000, 3, 2) gives 28 perfects; late is set
        // equal to great, so the late gauge is expected to be full.
        GameData.perfectCount = 33 - great - miss;
        Open("ResultScene");
        Run(0.2);
    }

    [Fact]
    public void AHigherScoreIsKeptAndFullComboReplacesAClear()
    {
        GameData.onlineMode = true;
        GameData.player_name = "alice";
        SaveDataManager.LoadPlayers();

        ShowResult(700000, 3, 2);
        Assert.Equal("CLEAR", Text("ResultUI"));
        Assert.Equal("BEST: 0", Text("bestScoreUI"));
        Assert.Equal(700000, SaveDataManager.GetScore("0", "NORMAL"));
        Assert.Equal(1f, Find<UnityEngine.UI.Image>("lateUI").fillAmount);
        Assert.Equal("", Text("yourRankUI"));
        // The ranking request has no host to reach, so the rank stays empty and the test waits for
        // the failure in the log.
        Until(() => Log.ToString().Contains("Cannot resolve destination host"));

        ShowResult(650000, 4, 0);
        Assert.Equal("FULL COMBO", Text("ResultUI"));
        Assert.Equal("BEST: 700000", Text("bestScoreUI"));
        // Reloading from disk shows that the lower score did not replace 700000, while its full
        // combo did replace the stored clear.
        SaveDataManager.Load("alice");
        Assert.Equal(700000, SaveDataManager.GetScore("0", "NORMAL"));
        Assert.Equal("FULL_COMBO", SaveDataManager.GetResult("0", "NORMAL"));

        // Nine misses give FAILED here, and the stored full combo is expected to stay.
        ShowResult(600000, 0, 9);
        Assert.Equal("FAILED", Text("ResultUI"));
        Assert.Equal("FULL_COMBO", SaveDataManager.GetResult("0", "NORMAL"));
    }
}
