/*
 * Runs Alice's mod inside the test process while the test plays Bob through a UDP socket of its
 * own, sending Alice messenger packets that hold a kind byte and a call id and reading back what
 * she sends. Time moves only through Frames.Run, and its jump argument skips the clock ahead, so
 * the 35 s timeouts are reached without waiting. Packet kinds as used here: 3 rings, 6 from the
 * caller ends a ringing call, 7 carries voice, 8 turns the friend's camera on and 9 carries a
 * video frame.
 */
using FavoritesMod;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;

namespace FusionFavorites.Tests;

public sealed class CallRulesTests : AliceWithTestBob
{
    /// <summary>
    /// CallSystem is static and the mod is loaded once per process, so a call left open would carry
    /// into the next test; it is hung up before the socket is closed.
    /// </summary>
    public override void Dispose()
    {
        CallSystem.HangUp();
        base.Dispose();
    }

    /// <summary>
    /// Frames.Enter saved Bob as Alice's only favourite, so Single never finds more than one.
    /// </summary>
    static FavoritePlayer Bob => FavoritesStore.Favorites.Single();

    /// <summary>
    /// pump: false queues the packet without running frames, so several packets can arrive before
    /// Alice handles any of them.
    /// </summary>
    void Send(byte kind, string callId, Action<NetWriter> extra = null, string from = "bob-id", bool pump = true)
        => ToAlice(kind, "alice-id", from, w => { w.Write(callId); extra?.Invoke(w); }, pump);

    /// <summary>Kind, call id and size of each packet Alice sent Bob.</summary>
    List<(byte kind, string callId, int size)> Calls() => FromAlice().Select(p =>
    {
        // FromAlice has already read the first string, so the kind byte comes next, then three
        // strings, then the call id.
        var kind = p.reader.ReadByte();
        p.reader.ReadString(); p.reader.ReadString(); p.reader.ReadString();
        return (kind, p.reader.ReadString(), p.size);
    }).ToList();

    string CallAlice()
    {
        // A fresh id for each ring, so a call can't be matched to an earlier one.
        var id = Guid.NewGuid().ToString("N");
        Send(3, id);
        return id;
    }

    [Fact]
    public void UnansweredCallsEndAfterThirtyFiveSecondsOnBothSides()
    {
        CallSystem.StartCall(Bob);
        // Starting a call sends exactly one packet, of kind 3, the kind CallAlice uses to ring
        // Alice.
        Assert.Equal(3, Assert.Single(Calls()).kind);
        // The jump puts the clock 34.5 s after the call started, and the two frames reach 34.6 s,
        // short of the timeout.
        Assert.DoesNotContain("No answer", Frames.Run(0.2f, jump: 34.5f));
        // A further 1 s jump gives 35.7 s and 35.8 s, past 35 s, so the caller gives up.
        Assert.Contains("No answer from Bob", Frames.Run(0.2f, jump: 1f));
        Assert.False(CallSystem.InCall);

        CallAlice();
        Assert.True(CallSystem.HasIncomingCall);
        // The callee side times out too: 36 s after the ring the incoming call is dropped.
        Assert.Contains("Call expired.", Frames.Run(0.2f, jump: 36f));
        Assert.False(CallSystem.InCall);
    }

    [Fact]
    public void OnlyThisCallsPeerCountsAndAcceptOrDeclineOnlyForTheCaller()
    {
        var id = CallAlice();
        // Kinds 4 and 5 are answers to Alice's own calls, so while she is the callee they change
        // nothing.
        Send(4, id);
        Send(5, id);
        Assert.True(CallSystem.HasIncomingCall);
        // Kind 6 with the wrong call id, or with the right id but sent by Cara, leaves the call in
        // place; only Bob's packet with this id ends it.
        Send(6, "another call");
        Send(6, id, from: "cara-id");
        Assert.True(CallSystem.InCall);
        Send(6, id);
        Assert.False(CallSystem.InCall);

        CallSystem.StartCall(Bob);
        var call = Assert.Single(Calls()).callId;
        // Likewise, kind 4 connects the call only when it carries this call's id and comes from
        // Bob.
        Send(4, "another call");
        Send(4, call, from: "cara-id");
        Assert.False(CallSystem.Active);
        Send(4, call);
        Assert.True(CallSystem.Active);
    }

    [Fact]
    public void VoiceGoesInTwentyMillisecondFramesAndQueuesAtMostTwoSeconds()
    {
        CallSystem.StartCall(Bob);
        var call = Calls().Single().callId;
        Send(4, call);
        // Drains the packets sent so far, so only voice sent during the next second is counted.
        Calls();
        Frames.Run(1f);
        var voice = Calls().Where(p => p.kind == 7).ToList();
        // Ten frames of 0.1 s give 1 s of microphone input, about 50 frames of 20 ms; the range
        // allows one frame more or less at the edges.
        Assert.InRange(voice.Count, 49, 51);
        // 640 bytes are 20 ms of 16 kHz 16-bit mono audio (16000 × 0.02 × 2); every voice packet
        // has the same size.
        var headerSize = voice[0].size - 640 - 8;
        Assert.All(voice, p => Assert.Equal(headerSize + 640 + 8, p.size));

        var heard = Path.Combine(World.Dir, "heard.wav");
        AudioSource.RecordSpeakers(heard);
        // Each voice packet carries the int 1 and then non-zero bytes, so any sample played from
        // it is non-zero.
        void Voice(int bytes) => Send(7, call, w => { w.Write(1); w.Write(Enumerable.Repeat((byte)0x40, bytes).ToArray()); }, pump: false);
        Voice(1202);
        Voice(601);
        // In all 1202 + 601 + 60 × 1200 = 73803 bytes arrive before any frame runs, more than the
        // 64000 bytes of two seconds at 32000 bytes per second.
        for (int i = 0; i < 60; i++) Voice(1200);
        Frames.Run(3f);
        AudioSource.StopRecording();
        // Skips the 44-byte WAV header and counts non-zero 16-bit samples; 32000 of them are two
        // seconds at 16 kHz, so the bytes beyond that were not played.
        var samples = File.ReadAllBytes(heard).Skip(44).Chunk(2).Count(s => s[0] != 0 || s[1] != 0);
        Assert.Equal(32000, samples);
    }

    [Fact]
    public void VideoIsShownWithinItsBoundsWhileTheFriendsCameraIsOn()
    {
        var id = CallAlice();
        CallSystem.AcceptIncoming();
        var frame = new Texture2D(160, 120, TextureFormat.RGBA32, false);
        var jpg = ImageConversion.EncodeToJPG(frame, 24);
        void Video(int width, int height, byte[] bytes) => Send(9, id, w => { w.Write(1); w.Write(width); w.Write(height); w.Write(bytes); });
        Video(160, 120, jpg);
        // Before Bob turns his camera on with kind 8, frames are not shown.
        Assert.Null(CallSystem.RemoteVideo);
        Send(8, id, w => w.Write(true));
        Assert.True(CallSystem.RemoteCameraEnabled);
        // A width of 321, a height of 241 and a 50001-byte picture are each refused, so none of
        // them becomes the shown video.
        Video(321, 120, jpg);
        Video(160, 241, jpg);
        Video(160, 120, new byte[50001]);
        Assert.Null(CallSystem.RemoteVideo);
        Video(160, 120, jpg);
        Assert.Equal((160, 120), (CallSystem.RemoteVideo!.width, CallSystem.RemoteVideo.height));
    }

    [Fact]
    public void CallEndsWhenTheEosLayerGoes()
    {
        CallSystem.StartCall(Bob);
        Send(4, Calls().Single().callId);
        Assert.True(CallSystem.Active);
        // The network layer is static and shared by every test, so it is put back in finally even
        // if the assert fails.
        var eos = NetworkLayerManager.Layer;
        NetworkLayerManager.Layer = new NetworkLayer("Steam");
        try { Assert.Contains("Call ended because the EOS connection was lost.", Frames.Run(0.2f)); }
        finally { NetworkLayerManager.Layer = eos; }
        Assert.False(CallSystem.InCall);
    }
}
