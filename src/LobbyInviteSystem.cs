/*
 * Holds at most one incoming lobby invite in static fields and sends invite, accept and decline
 * packets to another player's platform ID over Fusion's EOS peer messaging. Send checks that the
 * local player is in a server and on the EOS layer, then writes the current lobby code into an
 * invite packet. The receiving side's Messenger.Receive hands kinds 10–12 to Receive, which stores
 * the invite with a 120-second deadline. Accept and Decline clear that state before replying, and
 * Tick drops an invite once its deadline passes.
 */
using System;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using UnityEngine;

namespace FavoritesMod;

/// <summary>Lightweight in-game prompt for an opt-in Fusion lobby invite.</summary>
public static class LobbyInviteSystem
{
    /// <summary>
    /// Packet kind bytes share one byte with the chat kinds; Messenger.Receive sends only values 10
    /// to 12 to this class.
    /// </summary>
    const byte Invite = 10;
    const byte Accepted = 11;
    const byte Declined = 12;

    /// <summary>
    /// The pending invite; an empty _senderId means there is none, and Clear resets all four fields
    /// together.
    /// </summary>
    static string _senderId = "";
    static string _senderName = "";
    static string _lobbyCode = "";
    static float _expiresAt;

    /// <summary>
    /// True only while a sender is stored and the unscaled clock is still before the deadline, so
    /// an expired invite reads as absent even before Tick clears it.
    /// </summary>
    public static bool HasPending => !string.IsNullOrEmpty(_senderId) && Time.unscaledTime < _expiresAt;
    public static string SenderName => _senderName;

    public static void Send(FavoritePlayer recipient)
    {
        if (!FusionBridge.IsInServer())
        {
            Main.Notify("Join a Fusion lobby before inviting a friend."); return;
        }
        if (!FusionBridge.CanSendEosDirectMessages || !FusionBridge.IsEosNetworkLayer(recipient.NetworkLayer))
        {
            Main.Notify("Lobby invites require both players on Fusion's EOS layer."); return;
        }
        // The error text comes from SendPacket and is shown unchanged when sending fails.
        if (SendPacket(recipient.PlayerId, Invite, FusionBridge.GetLobbyCode(), out string error))
            Main.Notify("Lobby invite sent to " + recipient.Name + ". They can accept from Fusion Favorites.");
        else Main.Notify(error);
    }

    public static void Accept()
    {
        if (!HasPending) return;
        // Copies the invite before Clear, because Clear empties the fields that the reply and the
        // join need.
        var sender = _senderId;
        var name = _senderName;
        var lobby = _lobbyCode;
        // Clearing first makes a repeated Accept return at the HasPending check instead of joining
        // twice.
        Clear();
        // The acceptance reply's send result is discarded, so the join is attempted even if the
        // reply isn't sent.
        SendPacket(sender, Accepted, "", out _);
        FusionBridge.JoinInvitedLobby(sender, name, lobby, Main.NotifyImportant, Main.Notify);
    }

    public static void Decline()
    {
        if (!HasPending) return;
        var sender = _senderId;
        Clear();
        SendPacket(sender, Declined, "", out _);
        Main.Notify("Lobby invite declined.");
    }

    public static void Tick()
    {
        // Expired invites are removed here; HasPending alone would hide them but leave the
        // sender's data in the fields.
        if (!string.IsNullOrEmpty(_senderId) && Time.unscaledTime >= _expiresAt) Clear();
    }

    public static void Receive(ReceivedMessage received, byte kind)
    {
        try
        {
            using var reader = NetReader.Create(received.Bytes);
            // Skips the kind byte, which the caller has already read and passes in as kind.
            reader.ReadByte();
            var recipient = reader.ReadString();
            var sender = reader.ReadString();
            var name = reader.ReadString();
            var lobby = reader.ReadString();
            // Drops packets addressed to another platform ID and packets with no sender ID.
            if (recipient != PlayerIDManager.LocalPlatformID || string.IsNullOrEmpty(sender)) return;
            if (kind == Invite)
            {
                // An invite that arrives while the player is already in a server is dropped, and a
                // newer invite replaces any pending one.
                if (!FusionBridge.IsInServer())
                {
                    _senderId = sender;
                    _senderName = string.IsNullOrWhiteSpace(name) ? "Fusion friend" : name;
                    _lobbyCode = lobby ?? "";
                    // Unscaled time ignores the game's time scale, so an invite received at 300 s
                    // expires at 420 s even if the game is slowed or paused.
                    _expiresAt = Time.unscaledTime + 120f;
                    Main.NotifyImportant("Lobby invite from " + _senderName + ". Open Fusion Favorites to accept or decline.");
                }
            }
            else if (kind == Accepted) Main.Notify(name + " accepted your lobby invite.");
            else if (kind == Declined) Main.Notify(name + " declined your lobby invite.");
        }
        catch (Exception error)
        {
            MelonLoader.MelonLogger.Warning("Lobby invite packet failed: " + error.Message);
        }
    }

    static bool SendPacket(string targetId, byte kind, string lobbyCode, out string error)
    {
        // This default only survives when targetId is empty; otherwise the bridge's out parameter
        // or the catch block replaces it.
        error = "EOS P2P is not connected.";
        if (string.IsNullOrEmpty(targetId)) return false;
        try
        {
            using var writer = NetWriter.Create();
            // The field order (kind, target, sender ID, sender name, lobby code) must match the
            // reads in Receive.
            writer.Write(kind); writer.Write(targetId);
            writer.Write(PlayerIDManager.LocalPlatformID ?? "");
            writer.Write(LocalPlayer.Username ?? "Player");
            writer.Write(lobbyCode ?? "");
            using var message = NetMessage.ModuleCreate<MessengerMessageHandler>(writer,
                new MessageRoute(RelayType.ToTarget, NetworkChannel.Reliable));
            return FusionBridge.SendEosPeerPacket(targetId, message, NetworkChannel.Reliable, out error);
        }
        catch (Exception exception)
        {
            error = "Couldn't send lobby invite: " + exception.Message;
            return false;
        }
    }

    static void Clear()
    {
        _senderId = ""; _senderName = ""; _lobbyCode = ""; _expiresAt = 0f;
    }
}
