/*
 * Tests the player-chart list. OpenList signs in a fresh player and opens the list from home. Move
 * sends a key, scroll or click and waits until the preview music matches the chart under the
 * cursor. The tests follow a chart into the game and results and back, and change the server's
 * chart files on disk to force a failed download.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Player charts from the game-server stand-in.
public class PlayerChartTests : OnlineWorld
{
    PlayerChartSelectManager manager;

    string Selected => manager.charts[manager.selectedChart].songID;

    void OpenList()
    {
        string name = NewName("rin");
        Account(name, "pass1");
        SignIn(name, "pass1");
        Do("click bPlayersChart", "call HomeManager.OnClick Play_PlayerChart");
        Run(0.1);
        manager = Find<PlayerChartSelectManager>("PlayerChartSelectManager");
        // The list is ready once both server charts are listed and the list UI is no longer busy.
        Until(() => manager.charts.Count == 2 && !manager.uiManager.busy);
    }

    void Move(string command)
    {
        Do(command);
        Run(0.3);
        // The preview clip is named after the song ID, so this waits until the music for the new
        // selection is loaded and playing.
        Until(() => !manager.uiManager.busy && manager.bgm.clip?.name == Selected && manager.bgm.isPlaying);
    }

    [Fact]
    public void APlayerChartIsDownloadedPlayedAndRanked()
    {
        OpenList();
        Assert.Equal(manager.charts[manager.selectedChart].songTitle, Commands.FindActive("song_plate (6)/song_title").GetComponent<TMPro.TMP_Text>().text);
        Move("key down");
        string played = Selected;
        Do("key return");
        Until(() => Engine.SceneName == "GameScene3D");
        Run(0.1);
        // The chosen chart is saved under Data/Download, named by its song ID, before play starts.
        Assert.True(File.Exists(Path.Combine(Application.dataPath, "Data/Download", played + ".chart")));
        Assert.True(GameData.playerChartMode);
        Assert.Equal(manager.charts.Single(c => c.songID == played).songTitle, Text("Title"));

        // No keys are sent, so the run just plays out, and the result ranking must list this
        // player first.
        Until(() => Engine.SceneName == "ResultScene");
        Until(() => Text("yourRankUI") != "");
        Assert.Equal(GameData.player_name, Text("name (0)"));
        Do("click SongSelect");
        Run(0.1);
        manager = Find<PlayerChartSelectManager>("PlayerChartSelectManager");
        Until(() => manager.charts.Count == 2);
        // Back in the list, the cursor is still on the chart just played.
        Assert.Equal(played, Selected);
        Do("call PlayerChartSelectManager.BacktoHome");
        Run(0.1);
        Assert.Equal("HomeScene", Engine.SceneName);
    }

    [Fact]
    public void AFailedChartDownloadLeavesNothingAndAChartEndingInACommentPlays()
    {
        OpenList();
        // Deleting the server copy makes the download answer 404; the original text is written
        // back in finally.
        string chart = Path.Combine(System.AppContext.BaseDirectory, "content/players", Selected + ".chart");
        string text = File.ReadAllText(chart);
        File.Delete(chart);
        try
        {
            Do("key return");
            Until(() => Log.ToString().Contains("404"));
            Run(0.1);
            Assert.Equal("PlayerChartSelectScene", Engine.SceneName);
            Assert.False(File.Exists(Path.Combine(Application.dataPath, "Data/Download", Selected + ".chart")));
            Assert.DoesNotContain("Exception", Log.ToString());

            // A chart with a comment line appended at its end must still load and play.
            File.WriteAllText(chart, text + "// end\n");
            Do("key return");
            Until(() => Engine.SceneName == "GameScene3D");
        }
        finally
        {
            File.WriteAllText(chart, text);
        }
    }

    [Fact]
    public void TheWheelMovesThePreviewAndQuitReturnsToTheList()
    {
        OpenList();
        string first = Selected;
        Move("key down");
        Assert.NotEqual(first, Selected);
        Move("key up");
        Assert.Equal(first, Selected);
        Move("scroll -0.1");
        Assert.NotEqual(first, Selected);
        Move("click song_plate (6)/Button");
        Assert.Equal(first, Selected);

        for (int i = 0; i < 2; i++)
        {
            Do("key return");
            Until(() => Engine.SceneName == "GameScene3D");
            Run(0.5);
            Do("key escape");
            Run(0.1);
            Do("click pausePanel/Quit");
            Run(0.1);
            Assert.Equal("PlayerChartSelectScene", Engine.SceneName);
            manager = Find<PlayerChartSelectManager>("PlayerChartSelectManager");
            Until(() => manager.charts.Count == 2 && !manager.uiManager.busy);
        }
        // Two plays of the same chart log the download message only once, so the second play uses
        // the saved file.
        Assert.Single(Regex.Matches(Log.ToString(), "譜面をダウンロード中"));
    }
}
