using System.Net;
using System.Net.Sockets;
using FavoritesMod;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;

namespace FusionFavorites.Tests;

/// <summary>Alice runs in this process; the test plays Bob (and a stranger) with a socket of its own.</summary>
public sealed class CallRulesTests : IDisposable
{
    readonly World _world = new();
    readonly UdpClient _bob;
    readonly int _alicePort;

    public CallRulesTests()
    {
        Frames.Enter(_world, "Alice", "Bob");
        _alicePort = _world.Port("Alice");
        _bob = new UdpClient(new IPEndPoint(IPAddress.Loopback, _world.Port("Bob")));
    }

    public void Dispose()
    {
        CallSystem.HangUp();
        _bob.Dispose();
    }

    static FavoritePlayer Bob => FavoritesStore.Favorites.Single();

    void Send(byte kind, string callId, Action<NetWriter> extra = null, string from = "bob-id", bool pump = true)
    {
        using var writer = NetWriter.Create();
        writer.Write(kind); writer.Write("alice-id"); writer.Write(from); writer.Write("Bob"); writer.Write(callId);
        extra?.Invoke(writer);
        using var message = NetMessage.ModuleCreate<MessengerMessageHandler>(writer, new MessageRoute(RelayType.ToTarget, NetworkChannel.Reliable));
        _bob.Send(message.ToArray(), message.ToArray().Length, new IPEndPoint(IPAddress.Loopback, _alicePort));
        if (pump) Frames.Run(0.1f);
    }

    /// <summary>Kind, call id and payload length of each packet Alice sent Bob.</summary>
    List<(byte kind, string callId, int size)> FromAlice()
    {
        var got = new List<(byte, string, int)>();
        while (_bob.Available > 0)
        {
            IPEndPoint from = null;
            var bytes = _bob.Receive(ref from);
            using var reader = new BinaryReader(new MemoryStream(bytes));
            reader.ReadString();
            var kind = reader.ReadByte();
            reader.ReadString(); reader.ReadString(); reader.ReadString();
            got.Add((kind, reader.ReadString(), bytes.Length));
        }
        return got;
    }

    string CallAlice()
    {
        var id = Guid.NewGuid().ToString("N");
        Send(3, id);
        return id;
    }

    [Fact]
    public void UnansweredCallsEndAfterThirtyFiveSecondsOnBothSides()
    {
        CallSystem.StartCall(Bob);
        Assert.Equal(3, Assert.Single(FromAlice()).kind);
        Assert.DoesNotContain("No answer", Frames.Run(0.2f, jump: 34.5f));
        Assert.Contains("No answer from Bob", Frames.Run(0.2f, jump: 1f));
        Assert.False(CallSystem.InCall);

        CallAlice();
        Assert.True(CallSystem.HasIncomingCall);
        Assert.Contains("Call expired.", Frames.Run(0.2f, jump: 36f));
        Assert.False(CallSystem.InCall);
    }

    [Fact]
    public void OnlyThisCallsPeerCountsAndAcceptOrDeclineOnlyForTheCaller()
    {
        var id = CallAlice();
        Send(4, id);
        Send(5, id);
        Assert.True(CallSystem.HasIncomingCall);
        Send(6, "another call");
        Send(6, id, from: "cara-id");
        Assert.True(CallSystem.InCall);
        Send(6, id);
        Assert.False(CallSystem.InCall);

        CallSystem.StartCall(Bob);
        var call = Assert.Single(FromAlice()).callId;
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
        var call = FromAlice().Single().callId;
        Send(4, call);
        FromAlice();
        Frames.Run(1f);
        var voice = FromAlice().Where(p => p.kind == 7).ToList();
        Assert.InRange(voice.Count, 49, 51);
        var headerSize = voice[0].size - 640 - 8;
        Assert.All(voice, p => Assert.Equal(headerSize + 640 + 8, p.size));

        var heard = Path.Combine(_world.Dir, "heard.wav");
        AudioSource.RecordSpeakers(heard);
        void Voice(int bytes) => Send(7, call, w => { w.Write(1); w.Write(Enumerable.Repeat((byte)0x40, bytes).ToArray()); }, pump: false);
        Voice(1202);
        Voice(601);
        for (int i = 0; i < 60; i++) Voice(1200);
        Frames.Run(3f);
        AudioSource.StopRecording();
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
        Assert.Null(CallSystem.RemoteVideo);
        Send(8, id, w => w.Write(true));
        Assert.True(CallSystem.RemoteCameraEnabled);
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
        Send(4, FromAlice().Single().callId);
        Assert.True(CallSystem.Active);
        var eos = NetworkLayerManager.Layer;
        NetworkLayerManager.Layer = new NetworkLayer("Steam");
        try { Assert.Contains("Call ended because the EOS connection was lost.", Frames.Run(0.2f)); }
        finally { NetworkLayerManager.Layer = eos; }
        Assert.False(CallSystem.InCall);
    }
}
