using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test runs in a fresh copy of Assets/ with its own save folder, no network and GameData cleared,
/// since the scripts keep static state.
/// </summary>
public abstract class World : IDisposable
{
    protected static readonly string Repo = FindRepo();
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Log = new StringWriter();
    readonly System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;

    protected World()
    {
        CopyAssets();
        Directory.SetCurrentDirectory(Dir);
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Path.Combine(Dir, "persistent"));
        Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
        Console.SetError(Log);
        GameData.Clear();
        SaveDataManager.saveData = new SaveDataManager.SaveData();
        SaveDataManager.playerData = new SaveDataManager.PlayerData();
        // StoryController keeps its reading state in static fields: as at a fresh start
        foreach (var (field, value) in new (string, object)[] { ("storyPartNum", 0), ("storyChapterNum", 1), ("selectedSection", 1), ("storytxt", ""),
            ("isStoryReading", false), ("isMovieWatching", false), ("isTextReading", false), ("storyData", new List<string>()) })
            typeof(StoryController).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, value);
    }

    public virtual void Dispose()
    {
        System.Globalization.CultureInfo.CurrentCulture = culture;
        Directory.SetCurrentDirectory(Repo);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    /// <summary>0.chart ends with a comment line, and the machine writes numbers with a decimal comma.</summary>
    protected static void CommaLocaleAndATrailingComment()
    {
        File.AppendAllText(Path.Combine(Application.dataPath, "Data/Songs/0.chart"), "// end\n");
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
    }

    protected static void Server(string url) => Environment.SetEnvironmentVariable("GAME_SERVER_URL", url);

    static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Program.slnx"))) d = d.Parent;
        return d.FullName;
    }

    // Assets/ as committed: what a run of the Player left there (downloads, save folders) is not taken.
    void CopyAssets()
    {
        var git = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", "ls-files Assets")
            { WorkingDirectory = Repo, RedirectStandardOutput = true });
        foreach (var file in git.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, file)));
            File.Copy(Path.Combine(Repo, file), Path.Combine(Dir, file));
        }
        git.WaitForExit();
    }

    protected static AudioClip LoadClip(string path)
    {
        var www = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file:///" + path, AudioType.MPEG);
        www.SendWebRequest();
        return UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(www);
    }
}

/// <summary>A world that runs the program's scenes as the Player builds them, driven by the Player's commands.</summary>
public abstract class SceneWorld : World
{
    readonly Commands commands = new Commands();

    protected SceneWorld() => Scenes.Register();

    protected void Open(string scene) => Engine.LoadScene(scene);

    protected void Run(double seconds) => Engine.RunSeconds(seconds);

    /// <summary>From the start, offline, to song select.</summary>
    protected SongSelectionManager OpenSongSelect()
    {
        Open(Scenes.First);
        Run(0.5);
        Do("call HomeManager.OnClick song_select");
        Run(0.5);
        return Find<SongSelectionManager>("SongSelectionManager");
    }

    /// <summary>Player command lines, applied at the next frame.</summary>
    protected void Do(params string[] lines)
    {
        foreach (var line in lines) commands.Apply(line);
    }

    /// <summary>Runs frames (the requests go on in the background) until the condition holds.</summary>
    protected void Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out; the log ends:\n" + string.Join("\n", Log.ToString().Split('\n').TakeLast(15)));
            Engine.RunFrame();
            System.Threading.Thread.Sleep(1);
        }
    }

    protected static T Find<T>(string path) => Commands.FindActive(path).GetComponent<T>();

    protected static string Text(string name) => Find<TMPro.TMP_Text>(name)?.text ?? Find<TMPro.TMP_InputField>(name).text;

    protected static bool Active(string path) => Commands.FindActive(path) != null;
}

/// <summary>Scenes against the game-server stand-in, started once in-process on a free loopback port.</summary>
public abstract class OnlineWorld : SceneWorld
{
    static readonly Lazy<string> url = new Lazy<string>(() =>
    {
        var app = GameServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().Wait();
        return app.Urls.First();
    });
    static readonly System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();
    static int players;

    protected OnlineWorld() => Server(url.Value);

    /// <summary>A player name no other test has used: the server keeps its accounts.</summary>
    protected static string NewName(string name) => name + System.Threading.Interlocked.Increment(ref players);

    protected static string Post(string path, params (string, string)[] form) =>
        client.PostAsync(url.Value + path, new System.Net.Http.FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))))
            .Result.Content.ReadAsStringAsync().Result;

    /// <summary>A verified account, made through the server as the sign-up panel would.</summary>
    protected static void Account(string name, string password)
    {
        Post("/sign-up/sign-up.php", ("player_name", name), ("password", password), ("email", name + "@example.com"));
        Post("/sign-up/verify.php", ("player_name", name), ("password", password), ("email", name + "@example.com"), ("verification_code", GameServer.Mails[name]));
    }

    protected void SignIn(string name, string password)
    {
        Open(Scenes.First);
        Run(0.5);
        Do("type ifPlayer " + name, "type ifPassword " + password, "call HomeManager.OnClick sign-in");
        Until(() => Active("mainUI"));
    }
}
