using System;
using System.IO;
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

    protected World()
    {
        CopyFolder(Path.Combine(Repo, "Assets"), Path.Combine(Dir, "Assets"));
        Directory.SetCurrentDirectory(Dir);
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Path.Combine(Dir, "persistent"));
        Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
        Console.SetError(Log);
        GameData.Clear();
        SaveDataManager.saveData = new SaveDataManager.SaveData();
        SaveDataManager.playerData = new SaveDataManager.PlayerData();
    }

    public virtual void Dispose()
    {
        Directory.SetCurrentDirectory(Repo);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    protected static void Server(string url) => Environment.SetEnvironmentVariable("GAME_SERVER_URL", url);

    static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Program.slnx"))) d = d.Parent;
        return d.FullName;
    }

    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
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

    /// <summary>Player command lines, applied at the next frame.</summary>
    protected void Do(params string[] lines)
    {
        foreach (var line in lines) commands.Apply(line);
    }

    protected static T Find<T>(string name) => GameObject.Find(name).GetComponent<T>();

    protected static string Text(string name) => Find<TMPro.TMP_Text>(name)?.text ?? Find<TMPro.TMP_InputField>(name).text;

    protected static bool Active(string name) => GameObject.Find(name) != null;
}
