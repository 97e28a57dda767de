using System.IO;
using System.Text.Json;
using UnityEngine;
using Xunit;

// Sign-in, sign-up, forgotten password, sign-out and the downloads after sign-in, against the
// game-server stand-in.
public class OnlineTests : OnlineWorld
{
    [Fact]
    public void SignInSavesThePlayerAndTheNextStartSignsInByItself()
    {
        string name = NewName("sora");
        Account(name, "pass1");
        SignIn(name, "pass1");
        Assert.True(GameData.onlineMode);
        Assert.Equal(name, GameData.player_name);
        Assert.NotEqual("", GameData.token);
        Assert.False(Active("sign_inPanel"));
        // players.json is read directly so the saved last_login is checked on disk, not only in
        // memory.
        var players = JsonSerializer.Deserialize<SaveDataManager.PlayerData>(
            File.ReadAllText(Path.Combine(Application.persistentDataPath, "Data/SaveData/players.json")));
        Assert.Equal(name, players.last_login);

        // Clearing GameData and reopening HomeScene acts as the next start: it signs in with the
        // saved name and fills the password field from the player's save.
        GameData.Clear();
        Open("HomeScene");
        Until(() => Active("mainUI"));
        Assert.Equal(name, GameData.player_name);
        Assert.Equal("pass1", Find<HomeManager>("HomeManager").ifPassword.text);
    }

    [Fact]
    public void AWrongPasswordOrAnEmptyFieldDoesNotSignIn()
    {
        string name = NewName("riku");
        Account(name, "pass1");
        Open("HomeScene");
        Run(0.1);
        // The wrong password goes to the server, and the test waits for its failure log. The
        // emptied password is then refused with its own log line, and neither attempt leaves a
        // token.
        Do("type ifPlayer " + name, "type ifPassword nope", "call HomeManager.OnClick sign-in");
        Until(() => Log.ToString().Contains("ログイン失敗"));
        Do("type ifPassword", "call HomeManager.OnClick sign-in");
        Run(0.5);
        Assert.Contains("type playername or password", Log.ToString());
        Assert.True(Active("sign_inPanel"));
        Assert.Equal("", GameData.token);
    }

    [Fact]
    public void SignUpAndTheMailedCodeSignIn()
    {
        string name = NewName("kai");
        Open("HomeScene");
        Run(0.1);
        // The code the server mailed is read from GameServer.Mails and typed into the verification
        // panel; verifying it both finishes sign-up and signs in.
        Do("call HomeManager.OnClick sign-up", "type ifPlayer_signup " + name, "type ifEmail kai@example.com",
            "type ifPassword1 secret_1", "type ifPassword2 secret_1", "call HomeManager.OnClick createAccount");
        Until(() => Active("verificationPanel"));
        Do("type ifVerify " + GameServer.Mails[name], "call HomeManager.OnClick verify");
        Until(() => Active("mainUI"));
        Assert.False(Active("verificationPanel"));
        Assert.Equal(name, GameData.player_name);
        Assert.NotEqual("", GameData.token);
    }

    [Fact]
    public void SignUpChecksItsFieldsAndAWrongCodeOrAProductKeyFails()
    {
        Open("HomeScene");
        Run(0.1);
        // Three createAccount attempts in one go each trip a different local check: first the
        // passwords abc and abd differ, then the name mio! has a character not allowed, then the
        // email is empty. The sign-up panel stays open.
        Do("call HomeManager.OnClick sign-up", "type ifPlayer_signup mio", "type ifEmail mio@example.com",
            "type ifPassword1 abc", "type ifPassword2 abd", "call HomeManager.OnClick createAccount",
            "type ifPassword2 abc", "type ifPlayer_signup mio!", "call HomeManager.OnClick createAccount",
            "type ifEmail", "type ifPlayer_signup mio", "call HomeManager.OnClick createAccount");
        Run(0.5);
        Assert.Contains("パスワードが一致しません", Log.ToString());
        Assert.Contains("使用できない文字が含まれています。", Log.ToString());
        Assert.Contains("すべて入力してください", Log.ToString());
        Assert.True(Active("sign_upPanel"));

        string name = NewName("mio");
        // Only the email and name are retyped; the matching abc passwords remain in their fields
        // from the attempts above.
        Do("type ifEmail mio@example.com", "type ifPlayer_signup " + name, "call HomeManager.OnClick createAccount");
        Until(() => Active("verificationPanel"));
        // A wrong code must not sign in, so the new-song check message that follows a sign-in must
        // not appear in the log either.
        Do("type ifVerify 000000x", "call HomeManager.OnClick verify");
        Until(() => Log.ToString().Contains("verification failed"));
        Run(0.5);
        Assert.True(Active("verificationPanel"));
        Assert.False(Active("mainUI"));
        Assert.DoesNotContain("新曲を確認中", Log.ToString());

        string other = NewName("nao");
        Open("HomeScene");
        Run(0.1);
        // The product key is the only difference from a good sign-up, and with it even the correct
        // mailed code gets invalid request and no token.
        Do("call HomeManager.OnClick sign-up", "type ifPlayer_signup " + other, "type ifEmail nao@example.com", "type ifPassword1 abc",
            "type ifPassword2 abc", "type ifProductkey AAAA-BBBB-CCCC", "call HomeManager.OnClick createAccount");
        Until(() => Active("verificationPanel"));
        Do("type ifVerify " + GameServer.Mails[other], "call HomeManager.OnClick verify");
        Until(() => Log.ToString().Contains("invalid request"));
        Assert.Equal("", GameData.token);
        Assert.True(Active("verificationPanel"));
    }

    [Fact]
    public void AForgottenPasswordIsResetWithTheMailedCode()
    {
        string name = NewName("yui");
        Account(name, "old_pass");
        Open("HomeScene");
        Run(0.1);
        Do("call HomeManager.OnClick forgot_password", "type ifForgot_Player " + name, "call HomeManager.OnClick forgot_password_send_mail");
        // contents2 appears once the reset mail is sent. A wrong code there logs a failure and
        // keeps the reset panel hidden.
        Until(() => Active("forgot_passwordPanel/contents2"));
        Do("type ifForgot_Verification_code 000000x", "call HomeManager.OnClick forgot_password_verify");
        Until(() => Log.ToString().Contains("verification failed"));
        Run(0.1);
        Assert.False(Active("reset_passwordPanel"));
        Do("type ifForgot_Verification_code " + GameServer.Mails[name], "call HomeManager.OnClick forgot_password_verify");
        // The right code signs in, which is awaited through the token, and swaps the forgot panel
        // for the reset panel.
        Until(() => GameData.token != "");
        Assert.True(Active("reset_passwordPanel"));
        Assert.False(Active("forgot_passwordPanel"));
        Do("type ifNewPassword1 new_pass", "type ifNewPassword2 new_pass", "call HomeManager.OnClick reset_password");
        Until(() => Log.ToString().Contains("パスワードを変更しました"));
        // Login is checked straight against the server: the old password now gets failed and the
        // new one does not.
        Assert.Equal("failed", Post("/login/login.php", ("player_name", name), ("password", "old_pass")));
        Assert.NotEqual("failed", Post("/login/login.php", ("player_name", name), ("password", "new_pass")));
    }

    [Fact]
    public void SignOutClearsThePasswordAndShowsTheSignInPanel()
    {
        string name = NewName("ren");
        Account(name, "pass1");
        SignIn(name, "pass1");
        Do("call HomeManager.OnClick sign-out");
        // After 2.5 s the name and token must already be empty; the sign-in panel is then awaited
        // on its own.
        Run(2.5);
        Assert.Equal("", GameData.player_name);
        Assert.Equal("", GameData.token);
        Until(() => Active("sign_inPanel"));
        Assert.False(Active("mainUI"));
        Assert.Equal("", Text("ifPassword"));
        // Reloading that player's save shows the password was cleared on disk too, not only in the
        // field.
        SaveDataManager.Load(name);
        Assert.Equal("", SaveDataManager.saveData.password);
    }

    [Fact]
    public void NewSongsNewsAndStoriesAreDownloadedOnce()
    {
        string name = NewName("aoi");
        Account(name, "pass1");
        SignIn(name, "pass1");
        // Clip 2 being loaded marks the end of the downloads, after which every listed song and
        // story file must be under dataPath/Data.
        Until(() => GameData.audioClips.ContainsKey("2"));
        foreach (var file in new[] { "Songs/2.chart", "Songs/2.mp3", "Songs/2.png", "Story/chapter/2/1", "Story/chapter/2/maps/2.png" })
            Assert.True(File.Exists(Path.Combine(Application.dataPath, "Data", file)), file);
        Assert.InRange(GameData.audioClips["2"].length, 11.9f, 12.1f);
        Assert.Equal(2, SaveDataManager.saveData.news.Count);
        // The check date moves off its initial 0001/01/01 00:00:00 only once the downloads
        // succeed.
        Assert.NotEqual("0001/01/01 00:00:00", SaveDataManager.saveData.last_check_date);

        GameData.Clear();
        Open("HomeScene");
        // The next start finds no new story, song or news, and the two news items are not added
        // again.
        Until(() => Log.ToString().Contains("新しいストーリーはなかった"));
        Assert.Contains("新曲はなかった", Log.ToString());
        Assert.Contains("お知らせはなかった", Log.ToString());
        Assert.Equal(2, SaveDataManager.saveData.news.Count);
    }

    [Fact]
    public void AFailedDownloadLeavesNothingAndIsTriedAgainAtTheNextCheck()
    {
        // Files the test hides under content make the matching download fail. Each one is moved
        // back in finally so later tests find it.
        string content = Path.Combine(System.AppContext.BaseDirectory, "content");
        string name = NewName("mei");
        Account(name, "pass1");
        File.Move(Path.Combine(content, "songs/2.mp3"), Path.Combine(content, "songs/2.mp3.away"));
        try
        {
            SignIn(name, "pass1");
        }
        finally
        {
            File.Move(Path.Combine(content, "songs/2.mp3.away"), Path.Combine(content, "songs/2.mp3"));
        }
        // A failed song download leaves no 2.* file and keeps the check date at its initial value,
        // so the next start checks again.
        Assert.Empty(Directory.GetFiles(Path.Combine(Application.dataPath, "Data/Songs"), "2.*"));
        Assert.Equal("0001/01/01 00:00:00", SaveDataManager.saveData.last_check_date);

        // On the second start the song now downloads, but with story 2 hidden no chapter 2 entry
        // is left and the date still does not move.
        Directory.Move(Path.Combine(content, "story/2"), Path.Combine(content, "story/2.away"));
        try
        {
            GameData.Clear();
            Open("HomeScene");
            Until(() => Active("mainUI"));
        }
        finally
        {
            Directory.Move(Path.Combine(content, "story/2.away"), Path.Combine(content, "story/2"));
        }
        Assert.True(File.Exists(Path.Combine(Application.dataPath, "Data/Songs/2.mp3")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Application.dataPath, "Data/Story/chapter"), "2*"));
        Assert.Equal("0001/01/01 00:00:00", SaveDataManager.saveData.last_check_date);

        GameData.Clear();
        Open("HomeScene");
        // A third start with everything in place finally fetches the story.
        Until(() => Directory.Exists(Path.Combine(Application.dataPath, "Data/Story/chapter/2")));
    }

    /// <summary>
    /// Sets up a signed-in player who has just finished song 0 on NORMAL (level 8) with the given
    /// score and 33 perfects. It then opens ResultScene and waits for the rank line that appears
    /// once the score is posted.
    /// </summary>
    void PostResult(string name, int score)
    {
        Account(name, "pass1");
        (GameData.onlineMode, GameData.player_name) = (true, name);
        GameData.token = Post("/login/login.php", ("player_name", name), ("password", "pass1"));
        GameData.chart = new Chart { songID = "0" };
        GameData.chart.level[1] = 8;
        (GameData.difficulty, GameData.score, GameData.perfectCount) = ("NORMAL", score, 33);
        Open("ResultScene");
        Until(() => Text("yourRankUI") != "");
    }

    [Fact]
    public void TheResultPostsTheScoreAndShowsTheRanking()
    {
        SaveDataManager.LoadPlayers();
        string first = NewName("hana"), second = NewName("taro");
        PostResult(first, 700000);
        Assert.Equal(first, Text("name (0)"));
        Assert.Equal("700000", Text("rank_score (0)"));
        // The total is parsed from the "Your rank: r/total" line because this test does not fix
        // how many rows song 0 already has. The later, higher score must then rank 1 of total + 1
        // and push the first player to second place.
        int total = int.Parse(Text("yourRankUI").Split('/')[1]);

        PostResult(second, 800000);
        Assert.Equal($"Your rank: 1/{total + 1}", Text("yourRankUI"));
        Assert.Equal("1.", Text("rank (0)"));
        Assert.Equal(second, Text("name (0)"));
        Assert.Equal(first, Text("name (1)"));
        Assert.Equal("2.", Text("rank (1)"));
    }
}
