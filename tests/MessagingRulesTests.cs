/*
 * Tests Messenger and LobbyInviteSystem rules at the datagram level: FromBob feeds Alice a packet
 * of a given kind, recipient and sender bob-id, followed by an id and a text or lobby code, and
 * returns what that printed. ToBob reads back each datagram Alice sent as six fields. Going by the
 * assertions, kind 1 carries a message, kind 2 a receipt and kind 10 a lobby invite.
 */
using FavoritesMod;

namespace FusionFavorites.Tests;

public sealed class MessagingRulesTests : AliceWithTestBob
{
    /// <summary>
    /// When a lobby code is given, it goes in the text's place as the second field.
    /// </summary>
    string FromBob(byte kind, string to, string id, string text, string lobby = null)
        => ToAlice(kind, to, "bob-id", w => { w.Write(id); w.Write(lobby ?? text); });

    /// <summary>Datagrams Alice sent to Bob: kind, recipient, sender, name, id, text of each.</summary>
    List<string[]> ToBob() => FromAlice().Select(p => new[] { p.reader.ReadByte().ToString(), p.reader.ReadString(),
        p.reader.ReadString(), p.reader.ReadString(), p.reader.ReadString(), p.reader.ReadString() }).ToList();

    /// <summary>
    /// Bob is the one saved favourite in these tests.
    /// </summary>
    static FavoritePlayer Bob => FavoritesStore.Favorites.Single();

    [Fact]
    public void ReceiptDeliversAndRetriesWaitFifteenSeconds()
    {
        // A 600-character message is still accepted for sending.
        Assert.True(Messenger.Send(Bob, new string('x', 600), out _));
        var sent = Assert.Single(ToBob());
        Assert.Equal(new[] { "1", "bob-id", "alice-id", "Alice" }, sent[..4]);
        // The text is cut to 500 characters on the wire.
        Assert.Equal(500, sent[5].Length);
        var pending = MessengerStore.PendingMessages().Single(p => p.Id == sent[4]);

        // Fourteen seconds since the last attempt is too soon to resend; sixteen is past the
        // fifteen-second wait.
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
        // A message addressed to Cara is neither stored nor acknowledged.
        FromBob(1, "cara-id", id, "not for Alice");
        Assert.False(MessengerStore.HasMessage(id));
        Assert.Empty(ToBob());

        // The same id arrives twice but is stored and shown once.
        var output = FromBob(1, "alice-id", id, "twice") + FromBob(1, "alice-id", id, "twice");
        Assert.Single(MessengerStore.For("bob-id"), m => m.Id == id);
        Assert.Single(output.Split('\n'), l => l == "[Fusion Favorites] Message from Bob: twice");
        // Each copy is acknowledged.
        Assert.Equal(new[] { "2", "2" }, ToBob().Select(p => p[0]));

        var longId = Guid.NewGuid().ToString("N");
        // A 501-character incoming text is rejected, one over the 500 limit.
        FromBob(1, "alice-id", longId, new string('y', 501));
        Assert.False(MessengerStore.HasMessage(longId));
    }

    [Fact]
    public void LobbyInviteExpiresAfterTwoMinutes()
    {
        // A kind 10 packet carries the lobby code in the text field.
        FromBob(10, "alice-id", "", "", lobby: "HUB1C");
        Assert.True(LobbyInviteSystem.HasPending);
        Assert.Equal("Bob", LobbyInviteSystem.SenderName);
        // 119 seconds in, the invite is still open; one more second reaches two minutes and ends
        // it.
        Frames.Run(0.2f, jump: 119f);
        Assert.True(LobbyInviteSystem.HasPending);
        Frames.Run(0.2f, jump: 1f);
        Assert.False(LobbyInviteSystem.HasPending);
        // Accepting or declining an expired invite sends nothing.
        LobbyInviteSystem.Decline();
        Assert.Empty(ToBob());
    }
}
