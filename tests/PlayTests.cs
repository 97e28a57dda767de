/*
 * Plays song 0 through the scene helpers and checks judgements, score, combo and the result
 * screen. StartSong picks the chart in song select and starts it. At runs frames up to a note time
 * measured from the director's initialNoteTime and applies key commands there, so each check sits
 * on the note clock rather than on elapsed test time. Retry and StartRowsChart reload the game
 * scene, after which the director field has to be fetched again.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Play and results: song 0 on NORMAL chosen in song select, played with keys, then the results.
public class PlayTests : SceneWorld
{
    GameDirector director;

    // song 0, NORMAL: note times and the keys that hit them
    static readonly (double time, string[] keys)[] Chart =
    {
        (0, new[] { "key d" }), (0.5, new[] { "key f" }), (1, new[] { "key j" }), (1.5, new[] { "key k" }),
        (2, new[] { "key k" }), (2.5, new[] { "key j" }), (3, new[] { "key f" }), (3.5, new[] { "key d" }),
        (4, new[] { "hold f" }), (4.6, new[] { "release f" }), (5, new[] { "key k" }),
        (6, new[] { "key d", "key space" }), (6.5, new[] { "key f" }), (7, new[] { "key j" }), (7.5, new[] { "key k" }),
        (8, new[] { "key k" }), (8.5, new[] { "key j" }), (9, new[] { "key f" }), (9.5, new[] { "key d" }),
        (10, new[] { "key d", "key space" }), (11, new[] { "key f", "key j" }),
        (12, new[] { "key d" }), (12.25, new[] { "key f" }), (12.5, new[] { "key j" }), (12.75, new[] { "key k" }),
        (13, new[] { "key k" }), (13.25, new[] { "key j" }), (13.5, new[] { "key f" }), (13.75, new[] { "key d" }),
        (14, new[] { "key d", "key k" }),
    };

    void StartSong()
    {
        // The chart is selected by index in song select, then NORMAL and return start the game
        // scene the way a player would.
        OpenSongSelect().selectedChart = GameData.charts.FindIndex(c => c.songID == "0");
        Do("call SS_UImanager.UpdateDificulty NORMAL", "key return");
        Run(0.1);
        director = Find<GameDirector>("GameDirector");
    }

    /// <summary>Runs to the frame nearest the note time (plus a shift) and applies the commands in it.</summary>
    void At(double noteTime, params string[] commands)
    {
        double target = director.initialNoteTime + noteTime;
        // The frames to run are the gap to the target divided by deltaTime, rounded, less one.
        // With a deltaTime of 1/60 and a target 0.5 s ahead, that gives 30 - 1 = 29 frames before
        // the commands are applied.
        Engine.RunFrames((int)Math.Round((target - AudioSettings.dspTime) / Time.deltaTime) - 1);
        Do(commands);
    }

    /// <summary>Song 0 with a chart of its own: no notes on EASY, an up long note on NORMAL, an up step with a lower arrow on HARD.</summary>
    void StartRowsChart(string difficulty)
    {
        File.WriteAllText(Path.Combine(Application.dataPath, "Data/Songs/rows.chart"), "DIFFICULTY:EASY,1\n#START\n#END\n"
            + "DIFFICULTY:NORMAL,8\n#START\n#SCROLLTIME 1\n1:1,3:5{2},0,0\n#END\nDIFFICULTY:HARD,11\n#START\n1:1,1:5&1:2,0,0\n#END\n");
        // Levels 1, 8 and 11 match the DIFFICULTY lines written above, and chartFile points the
        // game at that file instead of song 0's own chart.
        GameData.chart = new Chart { songID = "0", chartFile = "rows.chart", bpm = 120, beat = 4, level = new[] { 1, 8, 11 } };
        GameData.difficulty = difficulty;
        Open("GameScene3D");
        Run(0.1);
    }

    void Retry()
    {
        Do("call GameDirector.Retry");
        Run(0.1);
        // Retry reloads the scene, so the old director reference no longer applies.
        director = Find<GameDirector>("GameDirector");
    }

    void RunToResults()
    {
        // This waits at most 2000 frames for the result scene, so a run that never ends stops the
        // loop and lets the asserts fail instead of hanging.
        for (int i = 0; i < 2000 && Engine.SceneName != "ResultScene"; i++) Engine.RunFrame();
        Run(0.1);
    }

    [Fact]
    public void AnAllPerfectRunScoresAMillionAndShowsAllPerfect()
    {
        StartSong();
        Assert.Equal("トロピカル無職", Text("Title"));
        foreach (var (time, keys) in Chart) At(time, keys);
        Run(0.1);
        Assert.Equal("1000000", Text("Score"));
        Assert.Equal("33", Text("Combo"));
        Assert.True(Find<AudioSource>("Audio").isPlaying);

        RunToResults();
        Assert.Equal("ALL PERFECT", Text("ResultUI"));
        Assert.Equal("1000000", Text("ScoreUI"));
        Assert.Equal("33", Text("PerfectUI"));
        Assert.Equal("COMBO: 33", Text("comboUI"));
        Assert.Equal("NORMAL 8", Text("difficultyUI"));
        Assert.False(Active("fast_latePanel"));
        Do("click SongSelect");
        Run(0.1);
        Assert.Equal("SongSelectionScene", Engine.SceneName);
    }

    [Fact]
    public void NoKeysAtAllMissEveryNoteAndFail()
    {
        StartSong();
        RunToResults();
        Assert.Equal("FAILED", Text("ResultUI"));
        Assert.Equal("0", Text("ScoreUI"));
        Assert.Equal("33", Text("MissUI"));
        Do("click Retry");
        Run(0.1);
        Assert.Equal("GameScene3D", Engine.SceneName);
    }

    [Fact]
    public void JudgementsFollowTheTimingWindows()
    {
        StartSong();
        // Offsets are counted in 1/60 s steps: 2 late gives GREAT marked late, 5 early gives GOOD
        // marked fast, and 6 late gives BAD. No press by 0.15 s after the note gives MISS.
        At(0 + 2 / 60.0, "key d");
        Run(0.02);
        Assert.Equal("GREAT", Text("judgeText (0)"));
        Assert.Equal("late", director.notes[0, 0].fast_or_late);
        At(0.5 - 5 / 60.0, "key f");
        Run(0.02);
        Assert.Equal("GOOD", Text("judgeText (1)"));
        Assert.Equal("fast", director.notes[1, 0].fast_or_late);
        At(1.0 + 6 / 60.0, "key j");
        Run(0.02);
        Assert.Equal("BAD", Text("judgeText (2)"));
        At(1.5 + 0.15);
        Assert.Equal("MISS", Text("judgeText (3)"));
    }

    [Fact]
    public void TheLongNoteTicksWhileHeldAndMissesWhenLetGo()
    {
        StartSong();
        At(4, "hold f");
        At(4.6, "release f");
        // Every earlier note was missed, so the combo of 3 comes from the long note alone. Letting
        // go at 4.1 instead leaves the combo at 0 and shows a MISS.
        Assert.Equal(3, director.combo);

        Retry();
        At(4, "hold f");
        At(4.1, "release f");
        At(4.6);
        Assert.Equal(0, director.combo);
        Assert.Equal("MISS", Text("judgeText (1)"));
    }

    [Fact]
    public void TheUpNoteWantsSpaceThenTheUpperLanesTakeTheKeys()
    {
        StartSong();
        At(6, "key d", "key space");
        Run(0.02);
        // The up note at 6 needs space together with d. After it, TopOrBottom is set and f at 6.5
        // hits in the upper lanes. Without space, the same note is only GOOD.
        Assert.Equal("PERFECT", Text("judgeText (4)"));
        At(6.5, "key f");
        Run(0.02);
        Assert.Equal("PERFECT", Text("judgeText (5)"));
        Assert.True(Find<UImanager>("UImanager").TopOrBottom);

        Retry();
        At(6, "key d");
        Run(0.1);
        Assert.Equal("GOOD", Text("judgeText (4)"));
    }

    [Fact]
    public void RowChangesAndADifficultyWithoutNotesPlay()
    {
        StartRowsChart("NORMAL");
        director = Find<GameDirector>("GameDirector");
        At(0, "key d");
        At(0.5, "key d", "key space");
        Run(0.02);
        // The two inputs at 0 and 0.5 cover every note of the NORMAL rows chart, so hitting them
        // on time gives the full score.
        Assert.Equal("1000000", Text("Score"));

        StartRowsChart("HARD");
        director = Find<GameDirector>("GameDirector");
        // The single HARD chart line yields three notes whose types are 0, 3 and 0.
        Assert.Equal(new[] { 0, 3, 0 }, director.notesList.Select(n => n.type));

        // no notes: the stage is over at once
        StartRowsChart("EASY");
        Assert.Equal("ResultScene", Engine.SceneName);
        Assert.DoesNotContain("Exception", Log.ToString());
    }

    [Fact]
    public void ALaneLightsUpAgainWhenItsKeyIsPressedDuringTheFade()
    {
        StartSong();
        // lightval is private, so it is read by reflection; the asserts use index 0, the lane lit
        // by d.
        var light = (float[])typeof(UImanager).GetField("lightval", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .GetValue(Find<UImanager>("UImanager"));
        Do("hold d");
        Run(0.3);
        Do("release d");
        Run(0.05);
        // 0.05 s after release the light is partway through its fade, and pressing d again brings
        // it back to full within 0.2 s.
        Assert.InRange(light[0], 0.6f, 0.9f);
        Do("hold d");
        Run(0.2);
        Assert.InRange(light[0], 0.99f, 1.1f);
        Do("release d");
        Run(0.02);
    }

    [Fact]
    public void PauseAndResumeKeepTheNextNotesInTime()
    {
        StartSong();
        At(0, "key d");
        // Escape at 0.7 pauses the game, and the audio position must not move during 2 s of pause.
        // After resuming, the note at 1 is still PERFECT, so note timing leaves out the paused
        // span.
        At(0.7, "key escape");
        Run(0.1);
        var audio = Find<AudioSource>("Audio");
        float position = audio.time;
        Assert.True(Active("pausePanel"));
        Assert.False(audio.isPlaying);
        Run(2);
        Assert.Equal(position, audio.time);
        Do("key escape");
        Run(0.1);
        Assert.True(audio.isPlaying);
        At(1, "key j");
        Run(0.02);
        Assert.Equal("PERFECT", Text("judgeText (2)"));
    }
}
