// Stand-in for LabFusion's network layer (LabFusion.Network, LabFusion.Player, LabFusion.SDK.Modules)
// and the Epic Online Services layer's packets (Epic.OnlineServices): lobbies come from the world
// file, and EOS packets travel as UDP datagrams to the players' ports on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    public enum ServerPrivacy { PUBLIC, PRIVATE, FRIENDS_ONLY, LOCKED }
    public enum NetworkChannel { Reliable, Unreliable }
    public enum RelayType { None, ToServer, ToClients, ToTarget }

    /// <summary>How Fusion would relay a message; the stand-in sends every packet straight to its target.</summary>
    public readonly struct MessageRoute
    {
        public MessageRoute(RelayType type, NetworkChannel channel) { }
    }

    public interface INetworkLobby { }

    sealed class StandInLobby : INetworkLobby
    {
        public WorldLobby Lobby;
    }

    public class LobbyMetadataInfo
    {
        public LabFusion.Data.LobbyInfo LobbyInfo { get; set; }
        public ServerPrivacy Privacy { get; set; }
        public bool Full { get; set; }

        public Action CreateJoinDelegate(INetworkLobby lobby)
            => lobby is StandInLobby standIn ? () => StandInWorld.Enter(standIn.Lobby) : null;
    }

    public interface IMatchmaker
    {
        void RequestLobbies(Action<MatchmakerCallbackInfo> callback);

        public struct LobbyInfo
        {
            public INetworkLobby Lobby;
            public LobbyMetadataInfo Metadata;
        }

        public struct MatchmakerCallbackInfo
        {
            public LobbyInfo[] Lobbies;
        }
    }

    sealed class StandInMatchmaker : IMatchmaker
    {
        public void RequestLobbies(Action<IMatchmaker.MatchmakerCallbackInfo> callback)
        {
            var world = StandInWorld.Read();
            var lobbies = world.Lobbies.Select(l => new IMatchmaker.LobbyInfo
            {
                Lobby = new StandInLobby { Lobby = l },
                Metadata = new LobbyMetadataInfo
                {
                    Privacy = Enum.TryParse(l.Privacy, true, out ServerPrivacy privacy) ? privacy : ServerPrivacy.PUBLIC,
                    Full = l.Full,
                    LobbyInfo = new LabFusion.Data.LobbyInfo
                    {
                        LobbyID = l.Id, LobbyCode = l.Code, LobbyHostID = l.Host,
                        LobbyHostName = world.Players.FirstOrDefault(p => p.Id == l.Host)?.Name ?? "",
                        LobbyName = l.Name, LevelTitle = l.Level, GamemodeTitle = l.Gamemode,
                        LobbyVersion = Version.TryParse(l.Version, out var version) ? version : null,
                        PlayerCount = l.Players.Count, MaxPlayers = l.Max, VoiceChat = l.Voice,
                        Mortality = l.Mortality, FriendlyFire = l.FriendlyFire, NameTags = l.NameTags,
                        PlayerList = new LabFusion.Data.PlayerList
                        {
                            Players = l.Players.Select(id => new LabFusion.Data.PlayerInfo
                            {
                                PlatformID = id,
                                Username = world.Players.FirstOrDefault(p => p.Id == id)?.Name ?? ""
                            }).ToArray()
                        }
                    }
                }
            }).ToArray();
            StandInWorld.After(0.5f, () => callback(new IMatchmaker.MatchmakerCallbackInfo { Lobbies = lobbies }));
        }
    }

    /// <summary>A layer that lists lobbies but has no direct packets.</summary>
    public class NetworkLayer
    {
        public NetworkLayer(string title) { Title = title; }
        public string Title { get; }
        public IMatchmaker Matchmaker { get; } = new StandInMatchmaker();
        public string GetUsername(string userId) => StandInWorld.NameOf(userId);
        public string GetServerCode() => NetworkInfo.HasServer ? StandInWorld.ServerCode : null;

        public void RefreshServerCode()
        {
            if (!NetworkInfo.IsHost) throw new InvalidOperationException("Only the host can refresh the server code.");
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            StandInWorld.ServerCode = new string(Enumerable.Range(0, 6).Select(_ => letters[Random.Shared.Next(letters.Length)]).ToArray());
        }
    }

    public static class NetworkLayerManager
    {
        public static NetworkLayer Layer { get; set; }
    }

    public static class NetworkInfo
    {
        public static bool HasServer => StandInWorld.ServerLobbyKey != null;
        public static bool IsHost => HasServer && StandInWorld.ServerIsHost;
    }

    /// <summary>The Epic Online Services layer, whose runtime carries packets between hosts.</summary>
    public sealed class EpicGamesNetworkLayer : NetworkLayer
    {
        public EpicGamesNetworkLayer(string title, int port) : base(title) { Runtime = new EOSRuntime(port); }
        public EOSRuntime Runtime { get; }
    }

    public sealed class EOSRuntime
    {
        public EOSRuntime(int port) { P2P = new EOSP2P(port); }
        public EOSP2P P2P { get; }
    }

    public sealed class EOSP2P
    {
        readonly UdpClient _socket;

        public EOSP2P(int port)
        {
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Sender = new EOSSender(_socket);
            Receiver = new EOSReceiver(_socket);
        }

        public EOSSender Sender { get; }
        public EOSReceiver Receiver { get; }
    }

    public sealed class EOSSender
    {
        readonly UdpClient _socket;
        internal EOSSender(UdpClient socket) { _socket = socket; }

        /// <summary>
        /// The channel and loopback arguments are ignored, so every message goes out as one plain
        /// UDP datagram and a Reliable message can be lost here. In the Epic Online Services layer
        /// a reliable message is delivered. A player with no port in the world file gives NotFound.
        /// </summary>
        public Epic.OnlineServices.Result Send(Epic.OnlineServices.ProductUserId userId, NetMessage message, NetworkChannel channel, bool loopback)
        {
            var port = StandInWorld.Read().Players.FirstOrDefault(p => p.Id == userId.ToString())?.Port ?? 0;
            if (port <= 0) return Epic.OnlineServices.Result.NotFound;
            var bytes = message.ToArray();
            _socket.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
            return Epic.OnlineServices.Result.Success;
        }
    }

    public sealed class EOSReceiver
    {
        readonly UdpClient _socket;
        internal EOSReceiver(UdpClient socket) { _socket = socket; }

        /// <summary>Drains the datagrams that have arrived, each to its module message handler.</summary>
        public void Receive()
        {
            while (_socket.Available > 0)
            {
                IPEndPoint from = null;
                byte[] datagram;
                try { datagram = _socket.Receive(ref from); }
                catch (SocketException) { continue; }
                ModuleMessageManager.Dispatch(datagram);
            }
        }
    }

    public sealed class ReceivedMessage
    {
        public byte[] Bytes { get; init; } = Array.Empty<byte>();
    }

    /// <summary>A module message: the handler's type name, then the writer's bytes.</summary>
    public sealed class NetMessage : IDisposable
    {
        readonly byte[] _bytes;
        NetMessage(byte[] bytes) { _bytes = bytes; }

        public static NetMessage ModuleCreate<T>(NetWriter writer, MessageRoute route) where T : ModuleMessageHandler
        {
            using var stream = new MemoryStream();
            using (var header = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true)) header.Write(typeof(T).FullName);
            stream.Write(writer.ToArray());
            return new NetMessage(stream.ToArray());
        }

        public byte[] ToArray() => _bytes;
        public void Dispose() { }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);
        internal void Handle(LabFusion.Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        static readonly Dictionary<string, ModuleMessageHandler> Handlers = new();

        /// <summary>Registers every module message handler the assembly defines.</summary>
        public static void LoadHandlers(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(ModuleMessageHandler).IsAssignableFrom(t)))
                Handlers[type.FullName] = (ModuleMessageHandler)Activator.CreateInstance(type);
        }

        internal static void Dispatch(byte[] datagram)
        {
            using var reader = new BinaryReader(new MemoryStream(datagram), Encoding.UTF8);
            var handler = reader.ReadString();
            var payload = reader.ReadBytes(datagram.Length);
            if (Handlers.TryGetValue(handler, out var target))
                target.Handle(new LabFusion.Network.ReceivedMessage { Bytes = payload });
        }
    }
}

namespace LabFusion.Player
{
    public sealed class MetadataVariable
    {
        readonly string _value;
        public MetadataVariable(string value) { _value = value; }
        public string GetValue() => _value;
    }

    public sealed class PlayerMetadata
    {
        public MetadataVariable Username { get; init; }
    }

    public sealed class PlayerID
    {
        public bool IsMe { get; init; }
        public string PlatformID { get; init; } = "";
        public byte SmallID { get; init; }
        public PlayerMetadata Metadata { get; init; }
    }

    public static class PlayerIDManager
    {
        public static string LocalPlatformID => LabFusion.Network.StandInWorld.Me.Id;

        /// <summary>Everyone in the current server, you first, as the world file lists them now.</summary>
        public static IEnumerable<PlayerID> PlayerIDs => LabFusion.Network.StandInWorld.ServerPlayers().Select((p, i) => new PlayerID
        {
            IsMe = i == 0,
            PlatformID = p.Id,
            SmallID = (byte)i,
            Metadata = new PlayerMetadata { Username = new MetadataVariable(p.Name) }
        });
    }

    public static class LocalPlayer
    {
        public static string Username => LabFusion.Network.StandInWorld.Me.Name;
    }
}

namespace Epic.OnlineServices
{
    /// <summary>
    /// This stub has only two codes, while the Epic Online Services Result enum has many more for
    /// other outcomes.
    /// </summary>
    public enum Result { Success, NotFound }

    public sealed class ProductUserId
    {
        readonly string _id;
        ProductUserId(string id) { _id = id; }
        public static ProductUserId FromString(string id) => string.IsNullOrEmpty(id) ? null : new ProductUserId(id);
        public override string ToString() => _id;
    }
}
