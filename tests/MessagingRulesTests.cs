using System.Net;
using System.Net.Sockets;
using FavoritesMod;
using LabFusion.Network;
using LabFusion.Network.Serialization;

namespace FusionFavorites.Tests;

/// <summary>Alice runs in this process; the test plays Bob on his port with a socket of its own.</summary>
public sealed class MessagingRulesTests : IDisposable
{
    readonly World _world = new();
    readonly UdpClient _bob;
    readonly int _alicePort;

    public MessagingRulesTests()
    {
        Frames.Enter(_world, "Alice", "Bob");
        _alicePort = _world.Port("Alice");
        _bob = new UdpClient(new IPEndPoint(IPAddress.Loopback, _world.Port("Bob")));
        _bob.Client.ReceiveTimeout = 2000;
    }

    public void Dispose() => _bob.Dispose();

    string FromBob(byte kind, string to, string id, string text, string lobby = null)
    {
        using var writer = NetWriter.Create();
        writer.Write(kind); writer.Write(to); writer.Write("bob-id"); writer.Write("Bob");
        writer.Write(id);
        if (lobby == null) writer.Write(text); else writer.Write(lobby);
        using var message = NetMessage.ModuleCreate<MessengerMessageHandler>(writer, new MessageRoute(RelayType.ToTarget, NetworkChannel.Reliable));
        _bob.Send(message.ToArray(), message.ToArray().Length, new IPEndPoint(IPAddress.Loopback, _alicePort));
        return Frames.Run(0.2f);
    }

    /// <summary>Datagrams Alice sent to Bob: kind, recipient, sender, name, id, text of each.</summary>
    List<string[]> ToBob()
    {
        var got = new List<string[]>();
        while (_bob.Available > 0)
        {
            IPEndPoint from = null;
            var bytes = _bob.Receive(ref from);
            using var reader = new BinaryReader(new MemoryStream(bytes));
            reader.ReadString();
            got.Add(new[] { reader.ReadByte().ToString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString() });
        }
        return got;
    }

    static FavoritePlayer Bob => FavoritesStore.Favorites.Single();

    [Fact]
    public void ReceiptDeliversAndRetriesWaitFifteenSeconds()
    {
        Assert.True(Messenger.Send(Bob, new string('x', 600), out _));
        var sent = Assert.Single(ToBob());
        Assert.Equal(new[] { "1", "bob-id", "alice-id", "Alice" }, sent[..4]);
        Assert.Equal(500, sent[5].Length);
        var pending = MessengerStore.PendingMessages().Single(p => p.Id == sent[4]);

        pending.LastAttemptAt = DateTime.UtcNow.AddSeconds(-14);
        Frames.Run(0.2f);
        Assert.Empty(ToBob());
        pending.LastAttemptAt = DateTime.UtcNow.AddSeconds(-16);
        Frames.Run(0.2f);
        Assert.Equal(sent[4], Assert.Single(ToBob())[4]);

        // A receipt for another player changes nothing; Bob's own receipt delivers.
        FromBob(2, "cara-id", sent[4], "");
        Assert.Contains(MessengerStore.PendingMessages(), p => p.Id == sent[4]);
        FromBob(2, "alice-id", sent[4], "");
        Assert.DoesNotContain(MessengerStore.PendingMessages(), p => p.Id == sent[4]);
        Assert.Equal("Delivered", MessengerStore.For("bob-id").Single(m => m.Id == sent[4]).DeliveryStatus);
    }

    [Fact]
    public void IncomingMessagesAreStoredOnceAndCapped()
    {
        var id = Guid.NewGuid().ToString("N");
        FromBob(1, "cara-id", id, "not for Alice");
        Assert.False(MessengerStore.HasMessage(id));
        Assert.Empty(ToBob());

        var output = FromBob(1, "alice-id", id, "twice") + FromBob(1, "alice-id", id, "twice");
        Assert.Single(MessengerStore.For("bob-id"), m => m.Id == id);
        Assert.Single(output.Split('\n'), l => l == "[Fusion Favorites] Message from Bob: twice");
        // Each copy is acknowledged.
        Assert.Equal(new[] { "2", "2" }, ToBob().Select(p => p[0]));

        var longId = Guid.NewGuid().ToString("N");
        FromBob(1, "alice-id", longId, new string('y', 501));
        Assert.False(MessengerStore.HasMessage(longId));
    }

    [Fact]
    public void LobbyInviteExpiresAfterTwoMinutes()
    {
        FromBob(10, "alice-id", "", "", lobby: "HUB1C");
        Assert.True(LobbyInviteSystem.HasPending);
        Assert.Equal("Bob", LobbyInviteSystem.SenderName);
        Frames.Run(0.2f, jump: 119f);
        Assert.True(LobbyInviteSystem.HasPending);
        Frames.Run(0.2f, jump: 1f);
        Assert.False(LobbyInviteSystem.HasPending);
        // Accepting or declining an expired invite sends nothing.
        LobbyInviteSystem.Decline();
        Assert.Empty(ToBob());
    }
}
