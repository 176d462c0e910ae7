/*
 * Runs two players as separate hosts and drives the wrist panel by clicking numbered rows and
 * typing, to check message delivery, the outbox and lobby invites. Friends builds a world where
 * Alice and Bob have saved each other, with Cara hosting hub-1 and Alice owning "mine". Stored
 * reads a player's saved JSON file as an array, so the tests can check delivery status, stored
 * text and outbox contents directly.
 */
using System.Text.Json;

namespace FusionFavorites.Tests;

public class MessagingTests
{
    /// <summary>
    /// Half a second gives the panel time to open before the next click.
    /// </summary>
    const string OpenPanel = "press Fusion Favorites > Wrist panel > Open or close panel; wait 0.5";

    static World Friends()
    {
        var world = new World("Epic Online Services", "Alice", "Bob", "Cara").Lobby("hub-1", "cara-id", new[] { "cara-id" })
            .Lobby("mine", "alice-id", new[] { "alice-id" });
        world.Favorites("Alice", "Bob");
        world.Favorites("Bob", "Alice");
        return world;
    }

    static JsonElement[] Stored(World world, string player, string file) =>
        JsonDocument.Parse(File.ReadAllText(world.FileOf(player, file))).RootElement.EnumerateArray().ToArray();

    [Fact]
    public void MessageArrivesAndIsAcknowledged()
    {
        var world = Friends();
        var bob = world.Start("Bob").Send(OpenPanel);
        // The click sequence opens Bob's messages and the typing sends the text.
        var alice = world.Start("Alice").Send(OpenPanel + "; click 3; click 1; click 3; type see you at the hub");
        bob.WaitFor("[notification] Message from Alice: see you at the hub");
        var bobOutput = bob.Send("click 3; wait 0.2; panel; click 1; wait 0.2; panel").Output();
        // Bob's message list marks Alice's conversation with a dot before he opens it.
        Assert.Contains("[panel] < Messages\n[panel] 1. ● Alice  see you at the hub\n", bobOutput);
        Assert.Contains("[panel] < Alice\n[panel] 1. Alice: see you at the hub\n", bobOutput);
        var aliceOutput = alice.Send("wait 1; panel").Output();
        Assert.Contains("[panel] < Bob\n[panel] 1. You: see you at the hub\n", aliceOutput);
        // Once the receipt is back, Alice's copy is marked Delivered and her outbox is empty.
        Assert.Equal("Delivered", Stored(world, "Alice", "FusionFavorites.messages.json").Single().GetProperty("DeliveryStatus").GetString());
        Assert.Equal("see you at the hub", Stored(world, "Bob", "FusionFavorites.messages.json").Single().GetProperty("Text").GetString());
        Assert.Empty(Stored(world, "Alice", "FusionFavorites.outbox.json"));
    }

    [Fact]
    public void OutboxRetriesUntilTheFriendRuns()
    {
        var world = Friends();
        // Typing only spaces is refused; the second message is sent while Bob is not running, so
        // it goes to the outbox.
        var alice = world.Start("Alice").Send(OpenPanel + "; click 3; click 1; click 3; type   ; click 3; type are you there?");
        alice.WaitFor("Saved to your outbox.");
        Assert.Contains("Type a message first.", alice.Text);
        Assert.Equal("are you there?", Stored(world, "Alice", "FusionFavorites.outbox.json").Single().GetProperty("Text").GetString());
        // Bob waits 18 seconds, longer than the fifteen-second retry wait, so Alice's resend can
        // reach him.
        var bob = world.Start("Bob").Send("wait 18");
        bob.WaitFor("[notification] Message from Alice: are you there?");
        alice.Send("wait 2; panel");
        Assert.Contains("[panel] 1. You: are you there?\n", alice.Output());
        // The retried message reaches Bob only once.
        Assert.Single(bob.Output().Split('\n'), l => l.StartsWith("[notification] Message from Alice"));
        Assert.Empty(Stored(world, "Alice", "FusionFavorites.outbox.json"));
        Assert.Single(Stored(world, "Bob", "FusionFavorites.messages.json"));
    }

    [Fact]
    public void LobbyInviteIsAcceptedDeclinedOrIgnored()
    {
        var world = Friends();
        var bob = world.Start("Bob").Send(OpenPanel);
        // Outside a lobby the invite row does nothing.
        var alice = world.Start("Alice").Send(OpenPanel + "; click 2; click 1; wait 0.2; panel; click 2; join hub-1; wait 0.6; panel; click 2");
        bob.WaitFor("[notification] Lobby invite from Alice. Open Fusion Favorites to accept or decline.");
        Assert.Contains("[panel] < Bob\n[panel] 1. Open messages\n[panel] 2. Lobby invite (join a lobby on EOS first)\n", alice.Text);
        // Between the refusal and the join, no invite was sent.
        Assert.DoesNotContain("Lobby invite sent", alice.Text.Split("join a lobby on EOS first")[1].Split("[host] joined")[0]);
        // Bob opens the invite row and accepts it.
        bob.Send("wait 0.6; panel; click 1; click 2");
        bob.WaitFor("[host] joined lobby hub-1");
        Assert.Contains("[panel] Fusion Favorites\n[panel] 1. LOBBY INVITE from Alice\n", bob.Text);
        alice.WaitFor("Bob accepted your lobby invite.");

        // Already in a server, Bob ignores the next invite.
        alice.Send("click 2").WaitFor("Lobby invite sent to Bob", 2);
        // Real time passes so that any second invite notification could reach Bob's output.
        Thread.Sleep(1500);
        Assert.Single(bob.Text.Split('\n'), l => l.StartsWith("[notification] Lobby invite from Alice"));
        bob.Send("leave").WaitFor("[host] left lobby hub-1");
        // The host's new code is not listed, so accepting searches for Alice instead; then a decline.
        alice.Send("leave; host mine; press Fusion Favorites > Invite friends > New lobby code (host only); wait 0.6; click 2");
        bob.WaitFor("[notification] Lobby invite from Alice", 2);
        bob.Send("wait 0.6; click 1; click 2");
        bob.WaitFor("[host] joined lobby mine");
        // With the code not listed, accepting searches for Alice to find her lobby.
        Assert.Contains("Searching for Alice...", bob.Text);
        bob.Send("leave").WaitFor("[host] left lobby mine");
        alice.Send("wait 1; click 2");
        bob.WaitFor("[notification] Lobby invite from Alice", 3);
        // Clicking the third row declines this invite.
        bob.Send("wait 0.6; click 1; click 3");
        bob.Output();
        Assert.Contains("Bob declined your lobby invite.", alice.Send("wait 2").Output());
    }
}
