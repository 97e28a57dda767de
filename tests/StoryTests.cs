/*
 * Makes a verified account through the server, signs in, waits for chapter 2 to arrive, then opens
 * story mode and walks it with key presses. One test reads section 11 through its text, image,
 * movie and end, plays the boss song of section 12, and reads section 21. The other keeps the
 * chapter between 1 and 2 and refuses a locked section.
 */
using System.IO;
using UnityEngine;
using Xunit;

// Story mode, signed in against the game-server stand-in (which brings chapter 2).
public class StoryTests : OnlineWorld
{
    StoryController story;

    void OpenStory()
    {
        // Each test gets a fresh name, since the server keeps accounts from earlier tests.
        string name = NewName("emi");
        Account(name, "pass1");
        SignIn(name, "pass1");
        Until(() => Directory.Exists(Path.Combine(Application.dataPath, "Data/Story/chapter/2")));
        Do("click bStory");
        Run(0.1);
        story = Find<StoryController>("StoryController");
    }

    void Down(double seconds = 0.1)
    {
        Do("key down");
        Run(seconds);
    }

    /// <summary>Until the text shows in full and its typing is over.</summary>
    void Read(string text) => Until(() => Text("text") == text
        && !(bool)typeof(StoryController).GetField("isTextReading", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));

    [Fact]
    public void ReadingASectionUnlocksTheNextAndTheBossSongUnlocksItsSong()
    {
        OpenStory();
        // Return opens the selected section, which is recorded as 11 once read.
        Do("key return");
        Run(0.05);
        // Down while the text is typing shows it in full and stays on it
        Down();
        Read("森の入り口に着いた。\n空はよく晴れている。\n");
        // A narration line has no speaker, so the name box is empty; the next line shows one.
        Assert.Equal("", Text("characterName"));
        Down();
        Read("ここから先は気をつけて。");
        Assert.Equal("ミカ", Text("characterName"));
        Down();
        Assert.EndsWith("chapter/1/image/1.png", story.pngPath);
        // Shortly after the image, the movie overlay is fully shown.
        Down(0.02);
        Assert.Equal(1f, Find<CanvasGroup>("movie").alpha);
        Run(0.1);
        Down();
        Assert.Equal("", Text("text"));
        Assert.EndsWith("chapter/1/maps/1.png", story.pngPath);
        Assert.Contains("11", SaveDataManager.saveData.storyRead);
        // Reloading the save shows that reading 11 unlocked section 12 and stored it.
        SaveDataManager.Load(GameData.player_name);
        Assert.Contains("12", SaveDataManager.saveData.storyUnlocked);

        Do("call StoryController.IncreaseStoryPart true", "key return");
        Run(0.1);
        Assert.Equal("2", Text("tPart"));
        Read("奥へ進むと、大きな影が道をふさいだ。\n逃げ場はない。\n");
        // The boss line starts song 1 on HARD in the game scene.
        Down();
        Run(0.1);
        Assert.Equal("GameScene3D", Engine.SceneName);
        Assert.Equal(("1", "HARD"), (GameData.chart.songID, GameData.difficulty));
        Assert.Equal("最終決戦", Text("Title"));

        Until(() => Engine.SceneName == "ResultScene");
        Run(0.2);
        Do("click SongSelect");
        Run(0.5);
        var manager = Find<SongSelectionManager>("SongSelectionManager");
        // Playing the boss song has made song 1 selectable, showing its title instead of ???.
        while (GameData.charts[manager.selectedChart].songID != "1")
        {
            Do("key down");
            Run(0.5);
        }
        Assert.Equal("最終決戦", Text("dt_title"));
        Do("call SS_UImanager.UpdateDificulty HARD", "key return");
        Run(0.1);
        Assert.Equal("GameScene3D", Engine.SceneName);

        // back in the story, reading goes on after the boss line: its <end> returns to the map
        Open("StoryScene");
        Run(0.1);
        Down();
        Do("key up");
        Run(0.1);
        Assert.EndsWith("chapter/2/maps/2.png", Find<StoryController>("StoryController").pngPath);

        // 21, the last section in storyList, has none after it to unlock and reads on to its <end>
        Do("call StoryController.IncreaseStoryPart false", "key return");
        Read("第2章のはじまり。\n");
        Down();
        Assert.Equal("", Text("text"));
        Assert.Contains("21", SaveDataManager.saveData.storyRead);
        Assert.DoesNotContain("Exception", Log.ToString());
    }

    [Fact]
    public void ChaptersStayInRangeAndLockedSectionsDoNotOpen()
    {
        OpenStory();
        // Two ups stop at chapter 2 and two downs stop at chapter 1.
        Do("key up");
        Run(0.1);
        Do("key up");
        Run(0.1);
        Assert.EndsWith("chapter/2/maps/2.png", story.pngPath);
        Do("key down");
        Run(0.1);
        Do("key down");
        Run(0.1);
        Assert.EndsWith("chapter/1/maps/1.png", story.pngPath);

        // Going to part 3 and back to 2 selects section 12, which this new account has not
        // unlocked. The open is refused in the log, and nothing is read.
        Do("call StoryController.IncreaseStoryPart true", "call StoryController.IncreaseStoryPart true", "call StoryController.IncreaseStoryPart true");
        Assert.Equal("3", Text("tPart"));
        Do("call StoryController.IncreaseStoryPart false", "key return");
        Run(0.1);
        Assert.Contains("12 is Locked!!", Log.ToString());
        Assert.Equal("", Text("text"));
        Assert.DoesNotContain("12", SaveDataManager.saveData.storyRead);
    }
}
