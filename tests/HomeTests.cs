/*
 * Checks the home screen end to end. Each test opens a scene, lets it run for a short span and
 * drives it with Do commands: typing into fields, setting controls, or calling HomeManager.OnClick
 * with a button name. It then reads panels, control states, GameData and the saved settings. The
 * cases cover the start-up load handing over to HomeScene, a missing or unreachable server, the
 * settings panel and the navigation buttons.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Start-up load, offline mode, home settings and home navigation.
public class HomeTests : SceneWorld
{
    [Fact]
    public void StartUpLoadsClipsAndChartsThenOpensHome()
    {
        // This runs before the first scene opens, so whatever it prepares is in place when the
        // start-up load reads the clips and charts that are checked below.
        CommaLocaleAndATrailingComment();
        Open(Scenes.First);
        var text = Find<TMPro.TMP_Text>("loadingtext");
        Run(0.5);
        Assert.Equal("Loading 100%", text.text);
        Assert.Equal("HomeScene", Engine.SceneName);
        Assert.InRange(GameData.audioClips["0"].length, 18.9f, 19.1f);
        Assert.InRange(GameData.audioClips["1"].length, 9.9f, 10.1f);
        var song = GameData.charts.Single(c => c.songID == "0");
        Assert.Equal("トロピカル無職", song.songTitle);
        // There is one level per difficulty, in EASY, NORMAL, HARD order; PlayTests shows the
        // NORMAL entry appearing as "NORMAL 8" on the result screen.
        Assert.Equal(new[] { 0, 8, 11 }, song.level);
        Assert.Equal(0.8f, song.songVol);
        Assert.Equal(-0.64f, song.offset);
        Assert.True(GameData.charts.Single(c => c.songID == "1").locked);
    }

    [Fact]
    public void WithoutNetworkHomeOpensOfflineWithTheLastPlayer()
    {
        // Only the players file naming the last login is seeded. With no server reached, HomeScene
        // skips the sign-in panel and runs offline as that player.
        Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "Data/SaveData/Players"));
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "Data/SaveData/players.json"), "{\"last_login\":\"alice\"}");
        Open("HomeScene");
        Run(0.1);
        Assert.False(Active("sign_inPanel"));
        Assert.True(Active("mainUI"));
        Assert.False(GameData.onlineMode);
        Assert.Equal("alice", GameData.player_name);
        // Offline mode leaves the story and player-chart buttons disabled.
        Assert.False(Find<Button>("bStory").interactable);
        Assert.False(Find<Button>("bPlayersChart").interactable);
    }

    [Fact]
    public void OfflineButtonOpensTheMainScreen()
    {
        // The server address points at a local port the test expects no answer from, so the
        // sign-in panel stays up until the offline button is pressed.
        Server("http://127.0.0.1:9");
        Open("HomeScene");
        Run(0.1);
        Assert.True(Active("sign_inPanel"));
        Do("call HomeManager.OnClick offlineMode");
        Run(0.1);
        Assert.False(Active("sign_inPanel"));
        Assert.True(Active("mainUI"));
        Assert.False(Find<Button>("bStory").interactable);
    }

    [Fact]
    public void SettingsShowTheSavedValuesAndKeepWhatWasTyped()
    {
        // These are written before the scene opens, so the settings panel has to show the saved
        // values.
        SaveDataManager.saveData.settings.scrollSpeed = 2.5f;
        SaveDataManager.saveData.settings.bgmVol = 0.4f;
        Open("HomeScene");
        Run(0.1);
        Do("call HomeManager.OnClick settings");
        Assert.Equal("2.5", Text("ifSpeed"));
        Assert.Equal(0.4f, Find<Slider>("slBgmVol").value);
        Assert.True(Find<Animator>("settingPanel").GetBool("On-Off"));

        // The second settings click closes the panel and commits what was typed or set.
        // ifJudgeTiming feeds judgeCalibration, and bgmVol, never touched, stays 0.4.
        Do("type ifSpeed 1.5", "type ifJudgeTiming 0.02", "set slSeVol 0.3", "set keyTypeDefault false", "call HomeManager.OnClick settings");
        var settings = SaveDataManager.saveData.settings;
        Assert.Equal(1.5f, settings.scrollSpeed);
        Assert.Equal(0.02f, settings.judgeCalibration);
        Assert.Equal(0.3f, settings.seVol);
        Assert.Equal(0.4f, settings.bgmVol);
        Assert.False(settings.isKeyTypeDefault);
        Assert.False(Find<Animator>("settingPanel").GetBool("On-Off"));
    }

    [Fact]
    public void HomeButtonsOpenTheirScenesAndPanels()
    {
        // Console output is captured because the OpenURL line for the network button is checked
        // there rather than in Log.
        var output = new StringWriter();
        System.Console.SetOut(output);
        Open("HomeScene");
        Run(0.1);
        Do("call HomeManager.OnClick PlayerChart");
        Assert.True(Active("playerChartPanel"));
        Do("call HomeManager.OnClick Cancel_PlayerChart");
        Assert.False(Active("playerChartPanel"));
        Do("call HomeManager.OnClick network", "call HomeManager.OnClick EditChart");
        Run(0.1);
        Assert.Contains("OpenURL https://game.example/", output.ToString());
        // EditChart only logs the restricted chart-maker scene name and leaves HomeScene open.
        Assert.Contains("ChartMakerScene_restricted", Log.ToString());
        Assert.Equal("HomeScene", Engine.SceneName);

        Do("call HomeManager.OnClick story_scene");
        Run(0.1);
        Assert.Equal("StoryScene", Engine.SceneName);
        // StoryScene replaced the home scene, so it is reopened before the song-select button is
        // tried.
        Open("HomeScene");
        Do("call HomeManager.OnClick song_select");
        Run(0.1);
        Assert.Equal("SongSelectionScene", Engine.SceneName);
    }
}
