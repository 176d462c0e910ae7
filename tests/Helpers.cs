using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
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
public sealed class World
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

    public int Port(string player) => (int)Json["players"]!.AsArray().First(p => (string)p!["name"]! == player)!["port"]!;

    public string UserData(string player) => System.IO.Path.Combine(Dir, player);

    /// <summary>A favourites file for the player, made before the host starts; "Zed@Steam" is saved on another layer.</summary>
    public void Favorites(string player, params string[] names)
    {
        Directory.CreateDirectory(UserData(player));
        var favorites = names.Select(n => n.Split('@')).Select(n => new
            { Name = n[0], PlayerId = n[0].ToLowerInvariant() + "-id", NetworkLayer = n.Length > 1 ? n[1] : (string?)Json["layer"] ?? "" });
        File.WriteAllText(System.IO.Path.Combine(UserData(player), "FusionFavorites.json"), JsonSerializer.Serialize(favorites));
    }

    public string FileOf(string player, string name) => System.IO.Path.Combine(UserData(player), name);

    public void Edit(Action<JsonObject> change) { change(Json); Save(); }

    public JsonObject LobbyJson(string id) => Json["lobbies"]!.AsArray().Select(l => l!.AsObject()).First(l => (string)l["id"]! == id);

    /// <summary>Starts the host as the player; commands go in with Send.</summary>
    public HostProcess Start(string player) => new(Path, player, UserData(player));

    /// <summary>Runs the host to the end of the script and returns what it printed.</summary>
    public string Run(string player, string script) => Start(player).Send(script).Output();
}

public sealed class HostProcess
{
    readonly Process _process;
    readonly StringBuilder _output = new();

    public HostProcess(string world, string player, string userData)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        foreach (var arg in new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "Host.dll"), world, player, userData })
            info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Append(e.Data).Append('\n'); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Append(e.Data).Append('\n'); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Text { get { lock (_output) return _output.ToString(); } }

    /// <summary>Commands, one a line or separated by "; ".</summary>
    public HostProcess Send(string script)
    {
        _process.StandardInput.Write(script.Replace("; ", "\n") + "\n");
        _process.StandardInput.Flush();
        return this;
    }

    /// <summary>Waits until the host has printed the text (count times), and returns all it printed.</summary>
    public string WaitFor(string text, int count = 1, int seconds = 40)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (Text.Split(text).Length - 1 < count)
        {
            if (DateTime.UtcNow > until || _process.HasExited) throw new TimeoutException($"no '{text}' in:\n{Text}");
            Thread.Sleep(50);
        }
        return Text;
    }

    public string Output()
    {
        _process.StandardInput.Close();
        if (!_process.WaitForExit(120_000)) { _process.Kill(true); throw new TimeoutException("the host did not quit:\n" + Text); }
        _process.WaitForExit();
        return Text;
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

/// <summary>Frames of the stand-in game in this test process, with the clock moved by the test.</summary>
static class Frames
{
    static double _now = 1000;

    /// <summary>Loads the world as the player, with the favourites saved, and the mod's clock moved on.</summary>
    public static void Enter(World world, string player, params string[] favorites)
    {
        _ = Mod.Main;
        LabFusion.Network.StandInWorld.Load(world.Path, player);
        LabFusion.Network.StandInWorld.Leave();
        world.Favorites("InProc", favorites);
        File.Copy(world.FileOf("InProc", "FusionFavorites.json"), System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "FusionFavorites.json"), true);
        FavoritesMod.FavoritesStore.Load();
        Run(120f);
    }

    /// <summary>Runs frames of 0.1 s for the given time, or jumps the clock first.</summary>
    public static string Run(float seconds, float jump = 0f)
    {
        return Mod.Capture(() =>
        {
            _now += jump;
            for (int frame = Math.Max(1, (int)Math.Round(seconds * 10)); frame > 0; frame--, _now += 0.1)
            {
                UnityEngine.Time.SetFrame((float)_now);
                LabFusion.Network.StandInWorld.Update();
                UnityEngine.Microphone.Pump();
                Mod.Main.OnLateUpdate();
                UnityEngine.AudioSource.Pump();
                BoneLib.Player.LeftController.Release();
                BoneLib.Player.RightController.Release();
            }
        });
    }
}

/// <summary>Alice runs in this process; the test plays Bob on his port with a socket of its own.</summary>
public abstract class AliceWithTestBob : IDisposable
{
    protected readonly World World = new();
    readonly System.Net.Sockets.UdpClient _bob;

    protected AliceWithTestBob()
    {
        Frames.Enter(World, "Alice", "Bob");
        _bob = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, World.Port("Bob")));
    }

    public virtual void Dispose() => _bob.Dispose();

    /// <summary>Sends Alice a messenger packet (kind, recipient, sender, "Bob", then the rest) and runs a frame.</summary>
    protected string ToAlice(byte kind, string to, string from, Action<LabFusion.Network.Serialization.NetWriter> rest, bool pump = true)
    {
        using var writer = LabFusion.Network.Serialization.NetWriter.Create();
        writer.Write(kind); writer.Write(to); writer.Write(from); writer.Write("Bob");
        rest(writer);
        using var message = LabFusion.Network.NetMessage.ModuleCreate<FavoritesMod.MessengerMessageHandler>(writer,
            new LabFusion.Network.MessageRoute(LabFusion.Network.RelayType.ToTarget, LabFusion.Network.NetworkChannel.Reliable));
        var bytes = message.ToArray();
        _bob.Send(bytes, bytes.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, World.Port("Alice")));
        return pump ? Frames.Run(0.2f) : "";
    }

    /// <summary>The packets Alice sent Bob, each read up to its kind byte, with its size.</summary>
    protected List<(BinaryReader reader, int size)> FromAlice()
    {
        var got = new List<(BinaryReader, int)>();
        while (_bob.Available > 0)
        {
            System.Net.IPEndPoint from = null;
            var bytes = _bob.Receive(ref from);
            var reader = new BinaryReader(new MemoryStream(bytes));
            reader.ReadString();
            got.Add((reader, bytes.Length));
        }
        return got;
    }
}
