using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

// dotnet run --project Player [SceneName], from the repository root. Frames run continuously; each line
// typed applies at the next frame; the end of input ends the run.
public static class Program
{
    static volatile bool ended;

    public static void Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Engine.RealTime = true;
        Scenes.Register();
        Engine.LoadScene(args.Length > 0 ? args[0] : Scenes.First);

        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
            ended = true;
        }) { IsBackground = true }.Start();

        var commands = new Commands();
        while (true)
        {
            while (commands.Ready && lines.TryDequeue(out var line)) commands.Apply(line);
            if (ended && lines.IsEmpty && commands.Ready) break;
            Engine.RunFrame();
        }
    }
}
