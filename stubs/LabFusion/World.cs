// Stand-in for the online world that LabFusion reaches: the network layer, the matchmaker and
// the current server, all read from the host's world file (see shared/HOST.md). The matchmaker
// reads the file afresh at every request and answers half a second later.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LabFusion.Network
{
    public sealed class WorldPlayer
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public int Port { get; set; }
    }

    public sealed class WorldLobby
    {
        public string Id { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Host { get; set; } = "";
        public string Level { get; set; } = "";
        public string Gamemode { get; set; } = "";
        public string Privacy { get; set; } = "PUBLIC";
        public int Max { get; set; }
        public bool Full { get; set; }
        public bool Voice { get; set; }
        public bool Mortality { get; set; }
        public bool FriendlyFire { get; set; }
        public bool NameTags { get; set; }
        public string Version { get; set; } = "";
        public List<string> Players { get; set; } = new();

        public string Key => !string.IsNullOrEmpty(Id) ? Id : $"{Code}|{Host}";
    }

    public sealed class WorldFile
    {
        public string Layer { get; set; }
        public List<WorldPlayer> Players { get; set; } = new();
        public List<WorldLobby> Lobbies { get; set; } = new();
    }

    public static class StandInWorld
    {
        static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
        static readonly List<(float due, Action action)> Due = new();
        static string _path = "";

        public static WorldPlayer Me { get; private set; } = new();
        /// <summary>The key of the lobby whose server you are in; null outside a server.</summary>
        public static string ServerLobbyKey { get; private set; }
        public static bool ServerIsHost { get; private set; }
        public static string ServerCode { get; internal set; } = "";

        /// <summary>Reads the world file, takes the named player as you, and logs in to its layer.</summary>
        public static void Load(string path, string playerName)
        {
            _path = path;
            var world = Read();
            Me = world.Players.FirstOrDefault(p => p.Name == playerName)
                ?? throw new InvalidOperationException($"{playerName} is not a player in {path}.");
            NetworkLayerManager.Layer = string.IsNullOrEmpty(world.Layer) ? null
                : world.Layer == "Epic Online Services" ? new EpicGamesNetworkLayer(world.Layer, Me.Port)
                : new NetworkLayer(world.Layer);
        }

        public static WorldFile Read() => JsonSerializer.Deserialize<WorldFile>(File.ReadAllText(_path), Options) ?? new WorldFile();

        public static string NameOf(string id) => Read().Players.FirstOrDefault(p => p.Id == id)?.Name;

        public static WorldLobby FindLobby(string idOrCode) => Read().Lobbies.FirstOrDefault(l =>
            l.Key == idOrCode || string.Equals(l.Code, idOrCode, StringComparison.OrdinalIgnoreCase));

        /// <summary>Runs the action once the clock passes now plus delay seconds.</summary>
        internal static void After(float delay, Action action) => Due.Add((UnityEngine.Time.unscaledTime + delay, action));

        /// <summary>One frame of the world: due answers arrive, and a running server pumps its packets.</summary>
        public static void Update()
        {
            var now = UnityEngine.Time.unscaledTime;
            foreach (var item in Due.Where(d => d.due <= now).ToList())
            {
                Due.Remove(item);
                item.action();
            }
            if (NetworkInfo.HasServer && NetworkLayerManager.Layer is EpicGamesNetworkLayer eos)
                eos.Runtime.P2P.Receiver.Receive();
        }

        /// <summary>Starts or joins the lobby's server: you host it when the lobby's host is you.</summary>
        public static void Enter(WorldLobby lobby)
        {
            ServerLobbyKey = lobby.Key;
            ServerIsHost = lobby.Host == Me.Id;
            ServerCode = lobby.Code;
            Console.WriteLine($"[host] {(ServerIsHost ? "hosting" : "joined")} lobby {lobby.Key} ({lobby.Name}), code {lobby.Code}");
        }

        public static void Leave()
        {
            if (ServerLobbyKey == null) return;
            Console.WriteLine($"[host] left lobby {ServerLobbyKey}");
            ServerLobbyKey = null;
            ServerIsHost = false;
            ServerCode = "";
        }

        /// <summary>The current server's players as the world file lists them now, you first.</summary>
        internal static List<WorldPlayer> ServerPlayers()
        {
            if (ServerLobbyKey == null) return new List<WorldPlayer>();
            var world = Read();
            var lobby = world.Lobbies.FirstOrDefault(l => l.Key == ServerLobbyKey);
            var others = (lobby?.Players ?? new List<string>()).Where(id => id != Me.Id)
                .Select(id => world.Players.FirstOrDefault(p => p.Id == id) ?? new WorldPlayer { Id = id });
            return new[] { Me }.Concat(others).ToList();
        }
    }
}
