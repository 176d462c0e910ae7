/*
 * Stores one-to-one chat in two JSON files and delivers it over Fusion's EOS peer messaging with
 * retries and receipts. Messenger.Send saves a message to both the log and the outbox, then tries
 * to send it at once. TickOutbox resends each outbox entry at most every 15 seconds until a kind-2
 * receipt arrives, and that receipt's Acknowledge removes the entry and marks it Delivered. Every
 * incoming module packet passes through Messenger.Receive: lobby kinds go to LobbyInviteSystem,
 * kinds 3 and above go to CallSystem, and kinds 1 and 2 are handled as chat and receipts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using MelonLoader;
using MelonLoader.Utils;

namespace FavoritesMod;

/// <summary>One stored conversation turn, including a pending outbox event.</summary>
public sealed class ChatMessage
{
    public string Id { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public string PlayerName { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Mine marks messages the local player sent; only those get the Queued, retrying, waiting and
    /// Delivered statuses, while incoming ones keep the empty default.
    /// </summary>
    public bool Mine { get; set; }
    public DateTime SentAt { get; set; } = DateTime.UtcNow;
    public string DeliveryStatus { get; set; } = "";
}

/// <summary>A message still waiting for relayed delivery or a receipt.</summary>
public sealed class PendingChatMessage
{
    public string Id { get; set; } = "";
    public string RecipientId { get; set; } = "";
    public string RecipientName { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// MinValue makes the first TickOutbox check pass the 15-second wait at once.
    /// </summary>
    public DateTime LastAttemptAt { get; set; } = DateTime.MinValue;
    public int Attempts { get; set; }
}

/// <summary>Persists one-to-one logs. The JSON is outside LabFusion saves.</summary>
public static class MessengerStore
{
    static readonly string FilePath = Path.Combine(
        MelonEnvironment.UserDataDirectory, "FusionFavorites.messages.json");
    static readonly string OutboxPath = Path.Combine(
        MelonEnvironment.UserDataDirectory, "FusionFavorites.outbox.json");
    /// <summary>
    /// Both lists are kept in memory and rewritten in full to their files after each change.
    /// </summary>
    static readonly List<ChatMessage> Messages = new();
    static readonly List<PendingChatMessage> Outbox = new();

    public static void Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // The message log is cleared and replaced only when its file exists; a read or
                // parse failure is logged and leaves whatever was already loaded.
                Messages.Clear();
                Messages.AddRange(JsonSerializer.Deserialize<List<ChatMessage>>(
                    File.ReadAllText(FilePath)) ?? new List<ChatMessage>());
            }
        }
        catch (Exception error) { MelonLogger.Warning("Could not load messages: " + error.Message); }
        try
        {
            if (File.Exists(OutboxPath))
            {
                Outbox.AddRange(JsonSerializer.Deserialize<List<PendingChatMessage>>(
                    File.ReadAllText(OutboxPath)) ?? new List<PendingChatMessage>());
            }
        }
        catch (Exception error) { MelonLogger.Warning("Could not load the message outbox: " + error.Message); }
    }

    public static List<ChatMessage> For(string playerId)
        => Messages.Where(m => m.PlayerId == playerId).OrderBy(m => m.SentAt).TakeLast(40).ToList();

    public static DateTime? Latest(string playerId)
        => Messages.Where(m => m.PlayerId == playerId).Select(m => (DateTime?)m.SentAt).Max();

    public static List<ChatMessage> LatestConversations()
        => Messages.GroupBy(m => m.PlayerId).Select(g => g.OrderByDescending(m => m.SentAt).First())
            .OrderByDescending(m => m.SentAt).ToList();

    /// <summary>
    /// Returns a copy of the outbox, so a loop over it isn't broken when Acknowledge removes an
    /// entry from Outbox during the loop.
    /// </summary>
    public static List<PendingChatMessage> PendingMessages() => Outbox.ToList();

    public static bool HasMessage(string id) => Messages.Any(m => m.Id == id);

    internal static void Add(ChatMessage message)
    {
        Messages.Add(message);
        // Trims from the front, which holds the oldest entries by insertion; for example, at 501
        // messages the first one is removed.
        if (Messages.Count > 500) Messages.RemoveRange(0, Messages.Count - 500);
        SaveMessages();
    }

    internal static void Queue(ChatMessage message, PendingChatMessage pending)
    {
        Messages.Add(message);
        Outbox.Add(pending);
        SaveMessages();
        SaveOutbox();
    }

    internal static void UpdatePending(PendingChatMessage pending, string deliveryStatus)
    {
        // Matches by Id, so the retry counters are copied onto the stored entry even when the
        // caller holds a different object.
        var stored = Outbox.FirstOrDefault(m => m.Id == pending.Id);
        if (stored == null) return;
        stored.LastAttemptAt = pending.LastAttemptAt;
        stored.Attempts = pending.Attempts;
        var message = Messages.FirstOrDefault(m => m.Id == pending.Id);
        if (message != null) message.DeliveryStatus = deliveryStatus;
        SaveMessages();
        SaveOutbox();
    }

    internal static void Acknowledge(string id)
    {
        // A repeated receipt removes nothing and returns before any file is rewritten.
        if (Outbox.RemoveAll(m => m.Id == id) == 0) return;
        var message = Messages.FirstOrDefault(m => m.Id == id);
        if (message != null) message.DeliveryStatus = "Delivered";
        SaveMessages();
        SaveOutbox();
    }

    static void SaveMessages()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Messages,
            new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception error) { MelonLogger.Warning("Could not save messages: " + error.Message); }
    }

    static void SaveOutbox()
    {
        try { File.WriteAllText(OutboxPath, JsonSerializer.Serialize(Outbox,
            new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception error) { MelonLogger.Warning("Could not save the message outbox: " + error.Message); }
    }
}

public static class Messenger
{
    public static bool Send(FavoritePlayer recipient, string text, out string error)
    {
        text = (text ?? "").Trim();
        if (string.IsNullOrEmpty(text)) { error = "Type a message first."; return false; }
        // Caps the text at 500 characters, the same limit Receive uses to reject longer messages.
        if (text.Length > 500) text = text.Substring(0, 500);
        if (!FusionBridge.IsEosNetworkLayer(recipient.NetworkLayer))
        {
            error = "This friend wasn't saved on Fusion's Epic Online Services layer."; return false;
        }
        var id = Guid.NewGuid().ToString("N");
        var pending = new PendingChatMessage
        { Id = id, RecipientId = recipient.PlayerId, RecipientName = recipient.Name, Text = text };
        MessengerStore.Queue(new ChatMessage {
            Id = id, PlayerId = recipient.PlayerId, PlayerName = recipient.Name, Text = text,
            Mine = true, SentAt = DateTime.UtcNow, DeliveryStatus = "Queued"
        }, pending);
        // The message is already saved, so Send returns true even if this first attempt fails;
        // error then carries an informational note.
        TryDeliver(pending);
        error = "Saved to your outbox. FusionFavorites retries when you're on EOS; your " +
                "friend receives it when they come online.";
        return true;
    }

    public static void TickOutbox()
    {
        if (!FusionBridge.CanSendEosDirectMessages) return;
        foreach (var pending in MessengerStore.PendingMessages())
        {
            // Retries each entry once every 15 seconds at most; with a last attempt at 12:00:00, a
            // tick at 12:00:10 skips it.
            if ((DateTime.UtcNow - pending.LastAttemptAt).TotalSeconds < 15) continue;
            TryDeliver(pending);
        }
    }

    static void TryDeliver(PendingChatMessage pending)
    {
        // When sending is unavailable, this returns before the attempt count or status changes.
        if (!FusionBridge.CanSendEosDirectMessages) return;
        try
        {
            using var writer = NetWriter.Create();
            // Chat packet layout: kind 1, recipient ID, sender ID, sender name, message ID, text.
            // Receive reads the same six fields for kinds 1 and 2.
            writer.Write((byte)1);
            writer.Write(pending.RecipientId);
            writer.Write(PlayerIDManager.LocalPlatformID ?? "");
            writer.Write(LocalPlayer.Username ?? "Player");
            writer.Write(pending.Id);
            writer.Write(pending.Text);
            using var message = NetMessage.ModuleCreate<MessengerMessageHandler>(writer,
                new MessageRoute(RelayType.ToTarget, NetworkChannel.Reliable));
            var sent = FusionBridge.SendEosPeerPacket(pending.RecipientId, message,
                NetworkChannel.Reliable, out _);
            pending.LastAttemptAt = DateTime.UtcNow;
            pending.Attempts++;
            // A successful send only means the packet was handed to the peer transport; the entry
            // stays in the outbox until a receipt arrives.
            MessengerStore.UpdatePending(pending, sent ? "Waiting for delivery receipt" : "Queued • retrying");
        }
        catch (Exception error) { MelonLogger.Warning("Could not send queued message: " + error.Message); }
    }

    static void SendReceipt(string recipientId, string messageId)
    {
        try
        {
            using var writer = NetWriter.Create();
            writer.Write((byte)2);
            writer.Write(recipientId);
            writer.Write(PlayerIDManager.LocalPlatformID ?? "");
            writer.Write(LocalPlayer.Username ?? "Player");
            writer.Write(messageId);
            // The empty text keeps the receipt in the six-field layout that Receive reads.
            writer.Write("");
            using var message = NetMessage.ModuleCreate<MessengerMessageHandler>(writer,
                new MessageRoute(RelayType.ToTarget, NetworkChannel.Reliable));
            FusionBridge.SendEosPeerPacket(recipientId, message, NetworkChannel.Reliable, out _);
        }
        catch { }
    }

    internal static void Receive(ReceivedMessage received)
    {
        try
        {
            using var reader = NetReader.Create(received.Bytes);
            var kind = reader.ReadByte();
            // Routes by kind before reading further; the other handlers create their own reader
            // over the same bytes.
            if (kind >= 10 && kind <= 12) { LobbyInviteSystem.Receive(received, kind); return; }
            if (kind >= 3) { CallSystem.Receive(received, kind); return; }
            var recipientId = reader.ReadString();
            var senderId = reader.ReadString();
            var senderName = reader.ReadString();
            var id = reader.ReadString();
            var text = reader.ReadString();
            if (string.IsNullOrWhiteSpace(recipientId) || string.IsNullOrWhiteSpace(id)) return;
            if (!string.Equals(recipientId, PlayerIDManager.LocalPlatformID, StringComparison.Ordinal)) return;
            if (string.IsNullOrEmpty(senderId) || senderId == PlayerIDManager.LocalPlatformID) return;
            // Receipts are handled before the text check because their text field is empty.
            if (kind == 2) { MessengerStore.Acknowledge(id); return; }
            if (kind != 1 || string.IsNullOrWhiteSpace(text) || text.Length > 500) return;
            var displayName = string.IsNullOrWhiteSpace(senderName) ? "Fusion friend" : senderName;
            // A message ID that is already stored is a retry: it is not added or announced again,
            // but a receipt is still sent so the sender can stop retrying.
            if (!MessengerStore.HasMessage(id))
            {
                MessengerStore.Add(new ChatMessage {
                    Id = id, PlayerId = senderId, PlayerName = displayName,
                    Text = text, Mine = false, SentAt = DateTime.UtcNow
                });
                Main.NotifyImportant("Message from " + displayName + ": " + text);
            }
            SendReceipt(senderId, id);
        }
        catch (Exception error) { MelonLogger.Warning("Could not read Fusion message: " + error.Message); }
    }
}

public sealed class MessengerMessageHandler : ModuleMessageHandler
{
    /// <summary>
    /// Fusion calls this for every packet of this module, including lobby and call packets that
    /// Messenger.Receive passes on.
    /// </summary>
    protected override void OnHandleMessage(ReceivedMessage received) => Messenger.Receive(received);
}
