// Stand-in for the game's web servers (game.example, songs.example, scores.example): a plain ASP.NET Core
// minimal API that answers the requests the scripts make, from what it is sent and from its content/
// folder. Accounts, codes, tokens and scores live in memory; a mail is a line on the console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

public static class GameServer
{
    class Account
    {
        public string password, email, code;
        public bool verified;
    }

    static readonly ConcurrentDictionary<string, Account> accounts = new ConcurrentDictionary<string, Account>();
    static readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
    static readonly ConcurrentDictionary<string, int> records = new ConcurrentDictionary<string, int>();

    /// <summary>The last code mailed to each player, as its mail says.</summary>
    public static readonly ConcurrentDictionary<string, string> Mails = new ConcurrentDictionary<string, string>();

    static readonly string Content = Path.Combine(AppContext.BaseDirectory, "content");
    const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        app.MapPost("/login/login.php", (HttpRequest r) => Login(r.Form));
        app.MapPost("/sign-up/sign-up.php", (HttpRequest r) => SignUp(r.Form));
        app.MapPost("/sign-up/verify.php", (HttpRequest r) => Verify(r.Form));
        app.MapPost("/sign-up/reset.php", (HttpRequest r) => Reset(r.Form));
        app.MapPost("/search-new-songs/search-new-songs.php", (HttpRequest r) => Listing(r.Form, "songs", s => new
        {
            title = Str(s, "title"), id = Str(s, "id"),
            chart = $"https://songs.example/files/songs/{Str(s, "id")}.chart",
            wav = $"https://songs.example/files/songs/{Str(s, "id")}.mp3",
            image = $"https://songs.example/files/songs/{Str(s, "id")}.png",
        }));
        app.MapPost("/news/news.php", (HttpRequest r) => Listing(r.Form, "news", n => new { date = Str(n, "date"), title = Str(n, "title"), text = Str(n, "text") }));
        app.MapPost("/story/story.php", (HttpRequest r) => Listing(r.Form, "stories", s => new
        {
            title = Str(s, "title"), id = Str(s, "id"), date = Str(s, "date"),
            story_file = $"https://game.example/files/story/{Str(s, "id")}.zip",
        }));
        app.MapPost("/record/record.php", (HttpRequest r) => Record(r.Form));
        app.MapPost("/upload/players-song.php", (HttpRequest r) => PlayerSongs(r.Form));
        app.MapGet("/files/story/{id}.zip", (string id) => StoryZip(id));
        app.MapGet("/files/{folder}/{file}", (string folder, string file) => File(folder, file));
        return app;
    }

    static string Str(JsonElement e, string name) => e.GetProperty(name).GetString();

    static JsonElement Index(string list) =>
        JsonDocument.Parse(System.IO.File.ReadAllText(Path.Combine(Content, "index.json"))).RootElement.GetProperty(list);

    static string NewToken(string player)
    {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        tokens[token] = player;
        return token;
    }

    static void Mail(string player, Account a)
    {
        a.code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        Mails[player] = a.code;
        Console.WriteLine($"mail to {a.email}: verification code for {player}: {a.code}");
    }

    static string Login(IFormCollection f) =>
        accounts.TryGetValue(f["player_name"], out var a) && a.verified && a.password == f["password"] ? NewToken(f["player_name"]) : "failed";

    static string SignUp(IFormCollection f)
    {
        string player = f["player_name"];
        if (player == "" || f["password"] == "" || f["email"] == "") return "invalid request";
        if (accounts.TryGetValue(player, out var taken) && taken.verified) return "the player name is already taken";
        var account = accounts[player] = new Account { password = f["password"], email = f["email"] };
        Mail(player, account);
        return "ok";
    }

    static string Verify(IFormCollection f)
    {
        // A product key is a licence: this stand-in never accepts one.
        if (f.ContainsKey("product_key")) return "invalid request";
        if (!accounts.TryGetValue(f["player_name"], out var a) || a.verified || a.code != f["verification_code"]) return "verification failed";
        a.verified = true;
        a.code = null;
        return NewToken(f["player_name"]);
    }

    static string Reset(IFormCollection f)
    {
        string player = f["player_name"];
        switch ((string)f["action"])
        {
            case "forget_password":
                if (!accounts.TryGetValue(player, out var a) || !a.verified) return "invalid request";
                Mail(player, a);
                return "ok";
            case "verify":
                if (!accounts.TryGetValue(player, out var b) || b.code == null || b.code != f["verification_code"]) return "verification failed";
                b.code = null;
                return NewToken(player);
            case "reset_password":
                if (!tokens.TryGetValue(f["token"], out var owner) || f["password"] == "") return "invalid request";
                accounts[owner].password = f["password"];
                return "ok";
        }
        return "invalid request";
    }

    static IResult Listing(IFormCollection f, string list, Func<JsonElement, object> item)
    {
        if (!tokens.ContainsKey(f["token"])) return Results.Text("invalid request");
        if (!DateTime.TryParseExact(f["last_check_date"], DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var since))
            return Results.Text("invalid request");
        var items = Index(list).EnumerateArray()
            .Where(e => DateTime.ParseExact(Str(e, "date"), DateFormat, CultureInfo.InvariantCulture) > since)
            .Select(item).ToList();
        return Results.Json(items);
    }

    static IResult Record(IFormCollection f)
    {
        if (!tokens.TryGetValue(f["token"], out var player) || !int.TryParse(f["score"], out int score)) return Results.Text("invalid request");
        string board = $"{f["song_id"]}|{f["difficulty"]}|{f["player_chart_mode"]}|";
        records.AddOrUpdate(board + player, score, (_, best) => Math.Max(best, score));
        var ranking = records.Where(r => r.Key.StartsWith(board))
            .Select(r => (name: r.Key.Substring(board.Length), score: r.Value))
            .OrderByDescending(r => r.score).ThenBy(r => r.name, StringComparer.Ordinal)
            .Select((r, i) => new { rank = i + 1, player_name = r.name, r.score }).ToList();
        return Results.Json(new { total = ranking.Count, my_record = ranking.First(r => r.player_name == player), ranking_data = ranking.Take(10) });
    }

    static IResult PlayerSongs(IFormCollection f)
    {
        if (!tokens.ContainsKey(f["token"])) return Results.Text("invalid request");
        return Results.Json(Index("player_charts").EnumerateArray().Select(c => new Dictionary<string, string>
        {
            ["songID"] = Str(c, "songID"), ["songTitle"] = Str(c, "songTitle"), ["composer"] = Str(c, "composer"),
            ["chartEditor"] = Str(c, "chartEditor"),
            ["chartURL"] = $"https://songs.example/files/players/{Str(c, "songID")}.chart",
            ["wavURL"] = $"https://songs.example/files/players/{Str(c, "songID")}.mp3",
        }));
    }

    // The zip holds folder <id>/ with the chapter's sections and maps.
    static IResult StoryZip(string id)
    {
        string folder = Path.Combine(Content, "story", id);
        if (id.Contains("..") || !Directory.Exists(folder)) return Results.NotFound();
        var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, includeBaseDirectory: true);
        return Results.Bytes(zip.ToArray(), "application/zip");
    }

    static IResult File(string folder, string file)
    {
        string path = Path.Combine(Content, folder, file);
        if (folder.Contains("..") || file.Contains("..") || !System.IO.File.Exists(path)) return Results.NotFound();
        return Results.Bytes(System.IO.File.ReadAllBytes(path), "application/octet-stream");
    }
}
