using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelonLoader.Utils;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FusionFavorites.Tests;

static class Setup
{
    /// <summary>The mod's stores fix their paths on first use, so the folder is set before any test.</summary>
    [ModuleInitializer]
    internal static void UserData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ff-inproc-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        MelonEnvironment.UserDataDirectory = dir;
    }
}

/// <summary>A world file and user data folders in a fresh temporary folder.</summary>
sealed class World
{
    static int _nextPort = 47400 + Environment.ProcessId % 400 * 20;
    public readonly string Dir = Directory.CreateTempSubdirectory("ff-").FullName;
    public readonly JsonObject Json;
    public string Path => System.IO.Path.Combine(Dir, "world.json");

    public World(string layer = "Epic Online Services", params string[] players)
    {
        var list = new JsonArray();
        foreach (var name in players.Length > 0 ? players : new[] { "Alice", "Bob", "Cara" })
            list.Add(new JsonObject { ["id"] = name.ToLowerInvariant() + "-id", ["name"] = name, ["port"] = _nextPort++ });
        Json = new JsonObject { ["layer"] = layer, ["players"] = list, ["lobbies"] = new JsonArray() };
        Save();
    }

    public World Lobby(string id, string host, string[] players, string privacy = "PUBLIC", int max = 8, bool full = false, string level = "Hub")
    {
        Json["lobbies"]!.AsArray().Add(new JsonObject
        {
            ["id"] = id, ["code"] = id.ToUpperInvariant().Replace("-", "") + "C", ["name"] = id + " lobby",
            ["host"] = host, ["level"] = level, ["gamemode"] = "Deathmatch", ["privacy"] = privacy, ["max"] = max,
            ["full"] = full, ["voice"] = true, ["mortality"] = true, ["friendlyFire"] = false, ["nameTags"] = true,
            ["version"] = "1.9.0", ["players"] = new JsonArray(players.Select(p => (JsonNode)p).ToArray())
        });
        Save();
        return this;
    }

    public void Save() => File.WriteAllText(Path, Json.ToJsonString());

    public string UserData(string player) => System.IO.Path.Combine(Dir, player);

    /// <summary>A favourites file for the player, made before the host starts.</summary>
    public void Favorites(string player, params string[] names)
    {
        Directory.CreateDirectory(UserData(player));
        var favorites = names.Select(n => new { Name = n, PlayerId = n.ToLowerInvariant() + "-id", NetworkLayer = Json["layer"]!.GetValue<string>() });
        File.WriteAllText(System.IO.Path.Combine(UserData(player), "FusionFavorites.json"), JsonSerializer.Serialize(favorites));
    }

    public string FileOf(string player, string name) => System.IO.Path.Combine(UserData(player), name);

    /// <summary>Starts the host as the player with the script on standard input.</summary>
    public HostProcess Start(string player, string script) => new(Path, player, UserData(player), script);

    /// <summary>Runs the host to the end of the script and returns what it printed.</summary>
    public string Run(string player, string script) => Start(player, script).Output();
}

sealed class HostProcess
{
    readonly Process _process;
    readonly Task<string> _stdout;

    public HostProcess(string world, string player, string userData, string script)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        foreach (var arg in new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "Host.dll"), world, player, userData })
            info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        _stdout = _process.StandardOutput.ReadToEndAsync();
        _process.StandardInput.Write(script.Replace("; ", "\n") + "\n");
        _process.StandardInput.Close();
    }

    public string Output()
    {
        if (!_process.WaitForExit(120_000)) { _process.Kill(true); throw new TimeoutException("the host did not quit"); }
        return _stdout.Result + _process.StandardError.ReadToEnd();
    }
}

/// <summary>The mod loaded in this test process, as the host loads it, once.</summary>
static class Mod
{
    static FavoritesMod.Main _main;

    public static FavoritesMod.Main Main => _main ??= Load();

    static FavoritesMod.Main Load()
    {
        UnityEngine.Time.SetFrame(100f);
        var main = (FavoritesMod.Main)MelonLoader.MelonMod.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "FusionFavorites.dll"));
        main.OnInitializeMelon();
        return main;
    }

    public static void Press(string path)
    {
        _ = Main;
        var page = BoneLib.BoneMenu.Page.Root;
        var names = path.Split(" > ");
        foreach (var name in names[..^1]) page = (BoneLib.BoneMenu.Page)page.Elements.First(e => e.ElementName == name);
        ((BoneLib.BoneMenu.FunctionElement)page.Elements.First(e => e.ElementName == names[^1])).Callback();
    }

    /// <summary>What the action printed: log lines, notifications, haptics.</summary>
    public static string Capture(Action action)
    {
        var old = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(old); }
        return writer.ToString();
    }
}
