/*
 * Drives song select through Player commands from an offline start. It covers moving the wheel,
 * the detail panel and preview, starting a chart, refusing locked songs and missing difficulties,
 * and the settings panel. The assets hold two charts, so each wheel step moves selectedChart to
 * the other one.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Song select.
public class SongSelectTests : SceneWorld
{
    SongSelectionManager manager;

    string Selected => GameData.charts[manager.selectedChart].songID;


    /// <summary>
    /// Presses down, waiting each time for the wheel to settle, until the given song is selected.
    /// </summary>
    void SelectSong(string id)
    {
        while (Selected != id)
        {
            Do("key down");
            Run(0.5);
        }
    }

    [Fact]
    public void TheWheelMovesAndNormalStartsTheSong()
    {
        // Applied before the scene opens, so the chart is parsed under a decimal comma and with a
        // trailing comment; the -0.64 offset checked at the end shows it still reads right.
        CommaLocaleAndATrailingComment();
        manager = OpenSongSelect();
        int first = manager.selectedChart;
        // A click on plate 7, a down key and a scroll of -0.1 each move one step: to first+1, back
        // to first, then to first+1 again.
        Do("click song_plate (7)/Button");
        Run(0.5);
        Assert.Equal((first + 1) % 2, manager.selectedChart);
        Do("key down");
        Run(0.5);
        Assert.Equal(first, manager.selectedChart);
        Engine.Scroll(-0.1f);
        Run(0.5);
        Assert.Equal((first + 1) % 2, manager.selectedChart);

        SelectSong("0");
        Assert.Equal("トロピカル無職", Text("dt_title"));
        Assert.Equal("score: 0", Text("dt_score"));
        var bgm = Find<AudioSource>("bgm");
        Assert.True(bgm.isPlaying);
        Assert.Same(GameData.audioClips["0"], bgm.clip);

        Do("call SS_UImanager.UpdateDificulty NORMAL");
        // With NORMAL chosen, each of the 13 plates is expected to show 8 on song 0's plate and 0
        // on the rest.
        for (int i = 0; i < 13; i++)
        {
            var plate = GameObject.Find("song_plate (" + i + ")").transform;
            string title = plate.Find("song_title").GetComponent<TMPro.TMP_Text>().text;
            Assert.Equal(title == "トロピカル無職" ? "8" : "0", plate.Find("level").GetComponent<TMPro.TMP_Text>().text);
        }
        Do("key return");
        Run(0.1);
        Assert.Equal("GameScene3D", Engine.SceneName);
        Assert.Equal("0", GameData.chart.songID);
        Assert.Equal("NORMAL", GameData.difficulty);
        // The offset read from 0.chart under the comma locale is expected to be -0.64.
        Assert.Equal(-0.64f, GameData.chart.offset);
    }

    [Fact]
    public void AJpegJacketShowsAndTheLastJacketIsReleased()
    {
        // A JPEG saved under a .png name, 8 pixels wide, is expected to load as the jacket.
        File.Copy(Path.Combine(Repo, "tests/jacket.jpg"), Path.Combine(Application.dataPath, "Data/Songs/0.png"));
        manager = OpenSongSelect();
        SelectSong("0");
        var jacket = Find<UnityEngine.UI.Image>("Jacket_image").sprite;
        Assert.Equal(8, jacket.texture.width);
        Do("key down");
        Run(0.5);
        // Moving away destroys the old jacket sprite, and Unity's overloaded == then reports it as
        // null.
        Assert.True(jacket == null);
        SelectSong("0");
        Do("call SS_UImanager.UpdateDificulty NORMAL", "key return");
        Run(0.1);
        Assert.Equal(8, Find<UnityEngine.UI.Image>("Jacket").sprite.texture.width);
    }

    [Fact]
    public void LockedSongsAndMissingDifficultiesDoNotStart()
    {
        manager = OpenSongSelect();
        // Song 1 is locked on a new save, so it shows no title, plays no preview, and starting it
        // only logs.
        SelectSong("1");
        Assert.Equal("???", Text("dt_title"));
        Assert.False(Find<AudioSource>("bgm").isPlaying);
        Do("call SS_UImanager.UpdateDificulty HARD", "key return");
        Run(0.1);
        Assert.Contains("ロックされた譜面", Log.ToString());

        SelectSong("0");
        Do("call SS_UImanager.UpdateDificulty EASY", "key return");
        Run(0.1);
        Assert.Contains("There is no EASY chart of this song.", Log.ToString());
        Assert.Equal("SongSelectionScene", Engine.SceneName);
    }

    [Fact]
    public void SettingsPanelKeepsItsChangesAndBackGoesHome()
    {
        manager = OpenSongSelect();
        // One calibration step up and one scroll speed step down show 0.01 and 0.90. A sensitivity
        // slider at 0.75 is expected as 0.25 in both the settings and the manager.
        Do("call SS_UImanager.OpenSettingPanel true", "call SS_UImanager.IncreaseJudgeCallib true", "call SS_UImanager.IncreaseScrollSpeed false", "set BGMVol_sl 0.5", "set scrollSensitivity_sl 0.75");
        Assert.Equal("0.01", Text("tOffset"));
        Assert.Equal("0.90", Text("tScrollSpeed"));
        Do("call SS_UImanager.OpenSettingPanel false");
        Assert.False(Active("SettingPanel"));
        var settings = SaveDataManager.saveData.settings;
        Assert.Equal(0.5f, settings.bgmVol);
        Assert.Equal(0.25f, settings.scrollSensitivity);
        Assert.Equal(0.25f, manager.scrollSensitivity);
        // Compared to four decimal places, since the calibration is a float.
        Assert.Equal(0.01f, settings.judgeCalibration, 4);

        Do("call SongSelectionManager.BackToHome");
        Run(0.1);
        Assert.Equal("HomeScene", Engine.SceneName);
    }
}
