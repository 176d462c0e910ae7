/*
 * Runs one-to-one calls with a single favourite at a time, using small packets that are routed
 * through Fusion's messenger handler and sent peer-to-peer by FusionBridge. All call state lives
 * in static fields. StartCall or an incoming Invite fills in the peer, name and call id, Accept
 * makes the call active and starts audio, and ResetCall clears everything on decline, hang-up,
 * timeout or lost connection. Tick must run every frame so it can expire unanswered calls and,
 * once a call is active, send microphone frames and camera snapshots. Receive parses each incoming
 * kind, checks it against the current call, and feeds voice into a sample queue that the speaker
 * clip drains.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace FavoritesMod;

/// <summary>
/// Relatively low-bandwidth voice and optional snapshot video over Fusion's EOS peer path. It deliberately
/// uses the messenger callback channel rather than a separate collaboration socket, so login and security
/// remain Fusion's normal EOS session rules. Video may omit playback on headsets that don't expose a camera.
/// </summary>
public static class CallSystem
{
    /// <summary>
    /// Packet kind bytes. The same value is the first byte of every packet and the kind argument
    /// that Receive dispatches on, so both peers must agree on these values.
    /// </summary>
    private const byte Invite = 3;
    private const byte Accept = 4;
    private const byte Decline = 5;
    private const byte Hangup = 6;
    private const byte Voice = 7;
    private const byte CameraState = 8;
    private const byte Video = 9;
    /// <summary>
    /// Wire sample rate for voice. Every outgoing frame is resampled to this rate, and the speaker
    /// clip plays at it.
    /// </summary>
    private const int VoiceRate = 16000;
    private static string _peerId = "";
    private static string _peerName = "";
    /// <summary>
    /// A non-empty call id is what makes InCall true. Each outgoing call gets a fresh GUID, and
    /// every packet echoes it so that packets from other or stale calls are ignored.
    /// </summary>
    private static string _callId = "";
    /// <summary>
    /// True only for the caller while it waits for Accept, and ActivateCall clears it.
    /// HasIncomingCall relies on this being false for an unanswered invite received from a peer.
    /// </summary>
    private static bool _outgoing;
    private static bool _active;
    private static bool _remoteCamera;
    /// <summary>
    /// Time.unscaledTime when the invite was sent or received. Tick expires the call 35 seconds
    /// later if it is still not active.
    /// </summary>
    private static float _startedAt;
    private static float _nextVideoAt;
    private static int _voiceSequence;
    private static int _videoSequence;
    /// <summary>
    /// Read position in the looping microphone clip, in samples. CaptureVoice advances it one frame
    /// at a time and wraps it at the clip length.
    /// </summary>
    private static int _micPosition;
    private static string? _micDevice;
    private static AudioClip? _micClip;
    private static AudioClip? _speakerClip;
    private static AudioSource? _speaker;
    private static GameObject? _audioRoot;
    /// <summary>
    /// Held as object because the webcam type is found by reflection, so ReadCameraMember and
    /// WriteCameraMember access its members by name.
    /// </summary>
    private static object? _camera;
    private static Texture2D? _cameraEncode;
    private static Texture2D? _remoteVideo;
    private static Il2CppStructArray<Color32>? _cameraSourcePixels;
    private static Color32[]? _cameraScaledPixels;
    /// <summary>
    /// Decoded remote voice samples at VoiceRate. Receive fills the queue and ReadSpeakerSamples
    /// drains it from the speaker clip's read callback.
    /// </summary>
    private static readonly ConcurrentQueue<float> SpeakerSamples = new();

    public static bool InCall => !string.IsNullOrEmpty(_callId);
    public static bool Active => _active;
    public static bool HasIncomingCall => InCall && !_active && !_outgoing;
    public static string PeerName => _peerName;
    public static string Status => InCall
        ? (HasIncomingCall ? "Incoming call" : (_active ? "Connected" : "Calling…"))
        : "No active call";
    /// <summary>
    /// Reads isPlaying by reflection, so this is false whenever there is no camera object or the
    /// member cannot be read as a bool.
    /// </summary>
    public static bool CameraEnabled => ReadCameraMember(_camera, "isPlaying") is bool playing && playing;
    public static bool RemoteCameraEnabled => _remoteCamera;
    public static Texture2D? RemoteVideo => _remoteVideo;
    public static Texture? LocalVideo => _camera as Texture;

    /// <summary>
    /// Refused while another call exists, or when this client or the friend's saved layer is not on
    /// EOS. The fields are filled before the invite goes out because SendPacket reads the peer and
    /// call id from them, and ResetCall undoes them if sending fails.
    /// </summary>
    public static void StartCall(FavoritePlayer friend)
    {
        if (InCall)
        {
            Main.Notify("Finish the current call first.");
            return;
        }
        if (!FusionBridge.CanSendEosDirectMessages || !FusionBridge.IsEosNetworkLayer(friend.NetworkLayer))
        {
            Main.Notify("Log in to Fusion's Epic Online Services layer to call this friend.");
            return;
        }
        _peerId = friend.PlayerId;
        _peerName = friend.Name;
        _callId = Guid.NewGuid().ToString("N");
        _outgoing = true;
        _active = false;
        _startedAt = Time.unscaledTime;
        if (!SendSignal(Invite, out var error))
        {
            ResetCall();
            Main.Notify(error);
            return;
        }
        Main.Notify("Calling " + friend.Name + "…");
    }

    /// <summary>
    /// Sends Accept first and activates locally only if it went out, so a failed send leaves the
    /// invite pending until Tick expires it.
    /// </summary>
    public static void AcceptIncoming()
    {
        if (!HasIncomingCall) return;
        if (!SendSignal(Accept, out var error)) { Main.Notify(error); return; }
        ActivateCall();
    }

    /// <summary>
    /// Decline and Hangup are best effort: the local call is cleared whether or not the packet was
    /// delivered.
    /// </summary>
    public static void DeclineIncoming()
    {
        if (!HasIncomingCall) return;
        SendSignal(Decline, out _);
        ResetCall();
    }

    public static void HangUp()
    {
        if (!InCall) return;
        SendSignal(Hangup, out _);
        ResetCall();
    }

    /// <summary>
    /// Works only during an active call. Stopping sends CameraState with the default false.
    /// Starting sends true only after the camera object exists and Play was invoked, and a failed
    /// send is reported without stopping the camera.
    /// </summary>
    public static void ToggleCamera()
    {
        if (!_active) return;
        if (CameraEnabled)
        {
            StopCamera();
            SendSignal(CameraState, out _);
            return;
        }
        if (!StartCamera()) return;
        if (!SendSignal(CameraState, out var error, true)) Main.Notify(error);
    }

    /// <summary>
    /// Losing EOS ends any call, pending ones included. Unanswered calls expire on both sides after
    /// 35 seconds: an invite received at 100.0 is reset on the first tick after 135.0.
    /// </summary>
    public static void Tick()
    {
        if (!InCall) return;
        if (!FusionBridge.CanSendEosDirectMessages)
        {
            ResetCall();
            Main.Notify("Call ended because the EOS connection was lost.");
            return;
        }
        if (!_active)
        {
            if (Time.unscaledTime - _startedAt > 35f)
            {
                Main.Notify(_outgoing ? "No answer from " + _peerName : "Call expired.");
                ResetCall();
            }
            return;
        }
        CaptureVoice();
        CaptureVideo();
    }

    /// <summary>
    /// Every packet starts with kind, target id, sender id, sender name and call id, in the order
    /// SendPacket writes them. The leading kind byte is skipped because the caller passes it in.
    /// Packets not addressed to the local platform id, or with no sender, are dropped, and any read
    /// failure is logged rather than thrown.
    /// </summary>
    public static void Receive(ReceivedMessage received, byte kind)
    {
        try
        {
            using var reader = NetReader.Create(received.Bytes);
            reader.ReadByte();
            var to = reader.ReadString();
            var from = reader.ReadString();
            var name = reader.ReadString();
            var callId = reader.ReadString();
            if (string.IsNullOrEmpty(to) || to != PlayerIDManager.LocalPlatformID || string.IsNullOrEmpty(from)) return;
            if (kind == Invite)
            {
                // While busy, a new invite is declined by briefly swapping the caller's id, name
                // and call id into the fields SendPacket reads. The current call is then restored
                // untouched.
                if (InCall)
                {
                    var oldPeer = _peerId;
                    var oldName = _peerName;
                    var oldCall = _callId;
                    _peerId = from;
                    _peerName = name;
                    _callId = callId;
                    SendSignal(Decline, out _);
                    _peerId = oldPeer;
                    _peerName = oldName;
                    _callId = oldCall;
                    return;
                }
                _peerId = from;
                _peerName = string.IsNullOrWhiteSpace(name) ? "Fusion friend" : name;
                _callId = callId;
                _outgoing = false;
                _active = false;
                _startedAt = Time.unscaledTime;
                Main.NotifyImportant("Incoming call from " + _peerName + ". Open Fusion Favorites to answer.");
                return;
            }
            // Every kind except Invite must match the current call id and peer. Accept and Decline
            // count only for the caller, and voice and video count only once the call is active.
            if (!InCall || callId != _callId || from != _peerId) return;
            if (kind == Accept && _outgoing) ActivateCall();
            else if (kind == Decline && _outgoing) { Main.Notify(_peerName + " declined the call."); ResetCall(); }
            else if (kind == Hangup) { Main.Notify(_peerName + " ended the call."); ResetCall(); }
            else if (kind == CameraState)
            {
                _remoteCamera = reader.ReadBoolean();
            }
            else if (_active && kind == Voice)
            {
                var seq = reader.ReadInt32();
                var pcm = reader.ReadBytes();
                // Accepts only even-length 16-bit PCM of at most 1200 bytes; a normal frame from
                // CaptureVoice is 640 bytes (320 samples). The sequence number is read but only
                // checked for being non-negative.
                if (seq < 0 || pcm == null || pcm.Length > 1200 || pcm.Length % 2 != 0) return;
                EnqueueVoice(pcm);
            }
            else if (_active && kind == Video && _remoteCamera)
            {
                // Skips the frame sequence. Frames are shown only while the peer has announced its
                // camera as on. Dimensions are bounded to 320 by 240 and the JPEG to 50000 bytes,
                // and LoadImage resizes the reused texture to the decoded image.
                reader.ReadInt32();
                var width = reader.ReadInt32();
                var height = reader.ReadInt32();
                var jpg = reader.ReadBytes();
                if (width < 1 || width > 320 || height < 1 || height > 240 || jpg == null || jpg.Length > 50000) return;
                if (_remoteVideo == null) _remoteVideo = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(_remoteVideo, jpg, false);
            }
        }
        catch (Exception e) { MelonLogger.Warning("Call packet failed: " + e.Message); }
    }

    /// <summary>
    /// Clearing _outgoing here means later Accept or Decline packets for this call are ignored,
    /// since both only count while outgoing.
    /// </summary>
    private static void ActivateCall()
    {
        _outgoing = false;
        _active = true;
        StartAudio();
        Main.Notify("Connected to " + _peerName + ". Call audio mixes with game sounds.");
    }

    /// <summary>
    /// Control packets go on the reliable channel. Only CameraState carries a payload, the bool
    /// value.
    /// </summary>
    private static bool SendSignal(byte kind, out string error, bool value = false)
        => SendPacket(kind, NetworkChannel.Reliable, writer => { if (kind == CameraState) writer.Write(value); }, out error);

    /// <summary>
    /// Builds the common header from the current call fields, lets extra append the kind-specific
    /// payload, wraps it as a messenger module message and sends it directly to the peer. Returns
    /// false with the default message when no peer or call id is set, or with the exception text if
    /// building or sending throws.
    /// </summary>
    private static bool SendPacket(byte kind, NetworkChannel channel, Action<NetWriter>? extra, out string error)
    {
        error = "EOS P2P is not connected.";
        if (string.IsNullOrEmpty(_peerId) || string.IsNullOrEmpty(_callId)) return false;
        try
        {
            using var writer = NetWriter.Create();
            writer.Write(kind);
            writer.Write(_peerId);
            writer.Write(PlayerIDManager.LocalPlatformID ?? "");
            writer.Write(LocalPlayer.Username ?? "Player");
            writer.Write(_callId);
            extra?.Invoke(writer);
            using var message = NetMessage.ModuleCreate<MessengerMessageHandler>(writer, new MessageRoute(RelayType.ToClients, channel));
            return FusionBridge.SendEosPeerPacket(_peerId, message, channel, out error);
        }
        catch (Exception e) { error = "Call packet failed: " + e.Message; return false; }
    }

    /// <summary>
    /// Creates a persistent object with a non-spatial looping AudioSource whose streamed clip pulls
    /// from SpeakerSamples, so remote voice plays even without a microphone. The first microphone
    /// then records into a 2-second looping clip at VoiceRate clamped to the device caps. For
    /// example, caps of 44100 to 48000 give 44100, and a maximum of 0 leaves 16000.
    /// </summary>
    private static void StartAudio()
    {
        try
        {
            _audioRoot = new GameObject("FusionFavoritesCallAudio");
            UnityEngine.Object.DontDestroyOnLoad(_audioRoot);
            _speaker = _audioRoot.AddComponent<AudioSource>();
            _speaker.spatialBlend = 0f;
            _speaker.loop = true;
            _speaker.playOnAwake = false;
            _speaker.volume = 0.85f;
            Action<Il2CppStructArray<float>> onRead = ReadSpeakerSamples;
            // Streamed mono clip of 32000 samples at VoiceRate; Unity calls onRead to fill it, so
            // the queue decides what is heard.
            _speakerClip = AudioClip.Create("FusionFavoritesRemoteVoice", 32000, 1, VoiceRate, false, true, onRead, null);
            _speaker.clip = _speakerClip;
            _speaker.Play();

            var devices = Microphone.devices;
            if (devices == null || devices.Length == 0)
            {
                Main.Notify("No microphone is available. You can still hear the call.");
                return;
            }
            _micDevice = devices[0];
            Microphone.GetDeviceCaps(_micDevice, out var minimum, out var maximum);
            var rate = maximum > 0 ? Math.Min(VoiceRate, maximum) : VoiceRate;
            if (minimum > rate) rate = minimum;
            _micClip = Microphone.Start(_micDevice, true, 2, rate);
            if (_micClip == null) { Main.Notify("Could not start the microphone. You can still hear the call."); return; }
            _micPosition = Microphone.GetPosition(_micDevice);
        }
        catch (Exception e) { Main.Notify("Call audio setup failed: " + e.Message); }
    }

    /// <summary>
    /// Sends every complete 20 ms frame (frequency / 50 samples) buffered since the last tick.
    /// Available samples are counted modulo the clip length: a 32000-sample clip with position
    /// 31900 and the recording head at 100 gives 200.
    /// </summary>
    private static void CaptureVoice()
    {
        if (_micClip == null || string.IsNullOrEmpty(_micDevice)) return;
        try
        {
            var channels = Math.Max(1, _micClip.channels);
            var frameSamples = Math.Max(1, _micClip.frequency / 50);
            var current = Microphone.GetPosition(_micDevice);
            var available = (current - _micPosition + _micClip.samples) % _micClip.samples;
            while (available >= frameSamples)
            {
                var source = new float[frameSamples * channels];
                // A frame that runs past the end of the looping clip is read in two parts, the
                // tail from _micPosition and the rest from sample 0, then joined into source.
                var firstSegment = Math.Min(frameSamples, _micClip.samples - _micPosition);
                if (firstSegment == frameSamples)
                {
                    var buffer = new Il2CppStructArray<float>(source.Length);
                    _micClip.GetData(buffer, _micPosition);
                    source = buffer.ToArray();
                }
                else
                {
                    var first = new Il2CppStructArray<float>(firstSegment * channels);
                    var rest = new Il2CppStructArray<float>((frameSamples - firstSegment) * channels);
                    _micClip.GetData(first, _micPosition);
                    _micClip.GetData(rest, 0);
                    Array.Copy(first.ToArray(), 0, source, 0, first.Length);
                    Array.Copy(rest.ToArray(), 0, source, first.Length, rest.Length);
                }
                // Resamples by nearest pick to exactly 320 mono samples (20 ms at VoiceRate),
                // averaging the channels and storing little-endian 16-bit values. At 48000 Hz a
                // frame is 960 samples, and output sample i takes input 3·i.
                var pcm = new byte[320 * 2];
                for (var i = 0; i < 320; i++)
                {
                    var index = Math.Min(frameSamples - 1, (int)((long)i * frameSamples / 320));
                    var mono = 0f;
                    for (var c = 0; c < channels; c++) mono += source[index * channels + c];
                    mono /= channels;
                    var sample = (short)Mathf.Clamp(Mathf.RoundToInt(mono * 32767f), -32768, 32767);
                    pcm[i * 2] = (byte)(sample & 0xff);
                    pcm[i * 2 + 1] = (byte)((sample >> 8) & 0xff);
                }
                // Voice goes on the unreliable channel. The sequence counter is incremented inside
                // the writer callback, so it advances whenever the packet is built, even if the
                // send then fails.
                SendPacket(Voice, NetworkChannel.Unreliable, writer =>
                {
                    writer.Write(++_voiceSequence);
                    writer.Write(pcm);
                }, out _);
                _micPosition = (_micPosition + frameSamples) % _micClip.samples;
                available -= frameSamples;
            }
        }
        catch (Exception e) { MelonLogger.Warning("Microphone capture failed: " + e.Message); }
    }

    /// <summary>
    /// Converts little-endian 16-bit PCM back to floats in [-1, 1). The queue is capped at 32000
    /// samples (two seconds at VoiceRate) by dropping the oldest, so playback delay cannot keep
    /// growing.
    /// </summary>
    private static void EnqueueVoice(byte[] pcm)
    {
        for (var i = 0; i + 1 < pcm.Length; i += 2)
        {
            var sample = (short)(pcm[i] | (pcm[i + 1] << 8));
            SpeakerSamples.Enqueue(sample / 32768f);
        }
        while (SpeakerSamples.Count > 32000) SpeakerSamples.TryDequeue(out _);
    }

    /// <summary>
    /// Any shortfall in the queue is filled with silence, so the looping clip never replays old
    /// audio.
    /// </summary>
    private static void ReadSpeakerSamples(Il2CppStructArray<float> data)
    {
        for (var i = 0; i < data.Length; i++) data[i] = SpeakerSamples.TryDequeue(out var sample) ? sample : 0f;
    }

    /// <summary>
    /// Looks up UnityEngine.WebCamTexture by name in the loaded assemblies because it may be
    /// absent. If the type has a devices list, an empty one aborts, and otherwise the first
    /// device's name is used; without that property the name stays empty. The requested 320 by 240
    /// at 8 fps is set by reflection, and each write is skipped if the member is missing or of
    /// another type.
    /// </summary>
    private static bool StartCamera()
    {
        try
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => { try { return assembly.GetType("UnityEngine.WebCamTexture", false); } catch { return null; } })
                .FirstOrDefault(candidate => candidate != null);
            if (type == null) { Main.Notify("This BONELAB build doesn't expose camera capture."); return false; }
            string device = "";
            var devicesProperty = type.GetProperty("devices", BindingFlags.Public | BindingFlags.Static);
            if (devicesProperty?.GetValue(null) is Array devices && devices.Length > 0)
            {
                device = ReadCameraMember(devices.GetValue(0), "name") as string ?? "";
            }
            else if (devicesProperty != null)
            {
                Main.Notify("No camera is available to BONELAB on this device.");
                return false;
            }
            StopCamera();
            _camera = Activator.CreateInstance(type);
            WriteCameraMember(_camera, "deviceName", device);
            WriteCameraMember(_camera, "requestedWidth", 320);
            WriteCameraMember(_camera, "requestedHeight", 240);
            WriteCameraMember(_camera, "requestedFPS", 8);
            type.GetMethod("Play", Type.EmptyTypes)?.Invoke(_camera, null);
            _nextVideoAt = 0f;
            return true;
        }
        catch (Exception e) { Main.Notify("Could not start camera: " + e.Message); return false; }
    }

    /// <summary>
    /// Sends at most one snapshot every 0.4 seconds. The image is reduced by nearest-pixel sampling
    /// to 160 by 120 (a 320 by 240 source takes row 2y, column 2x) and encoded at JPEG quality 24.
    /// Frames over 50000 bytes are dropped, matching the receiver's limit.
    /// </summary>
    private static void CaptureVideo()
    {
        if (!CameraEnabled || Time.unscaledTime < _nextVideoAt) return;
        _nextVideoAt = Time.unscaledTime + 0.4f;
        try
        {
            var width = Convert.ToInt32(ReadCameraMember(_camera, "width") ?? 0);
            var height = Convert.ToInt32(ReadCameraMember(_camera, "height") ?? 0);
            if (width < 16 || height < 16) return;
            // Pixel buffers are reused across frames and reallocated only when the camera size
            // changes.
            if (_cameraSourcePixels == null || _cameraSourcePixels.Length != width * height) _cameraSourcePixels = new Il2CppStructArray<Color32>(width * height);
            var method = _camera!.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "GetPixels32" && m.GetParameters().Length == 1);
            if (method == null) return;
            method.Invoke(_camera, new object[] { _cameraSourcePixels });
            if (_cameraScaledPixels == null || _cameraScaledPixels.Length != 160 * 120) _cameraScaledPixels = new Color32[160 * 120];
            for (var y = 0; y < 120; y++)
            {
                var sourceY = y * height / 120;
                for (var x = 0; x < 160; x++) _cameraScaledPixels[y * 160 + x] = _cameraSourcePixels[sourceY * width + x * width / 160];
            }
            if (_cameraEncode == null) _cameraEncode = new Texture2D(160, 120, TextureFormat.RGBA32, false);
            _cameraEncode.SetPixels32(_cameraScaledPixels);
            _cameraEncode.Apply(false, false);
            byte[] jpg = ImageConversion.EncodeToJPG(_cameraEncode, 24);
            if (jpg == null || jpg.Length > 50000) return;
            SendPacket(Video, NetworkChannel.Unreliable, writer =>
            {
                writer.Write(++_videoSequence);
                writer.Write(160); writer.Write(120); writer.Write(jpg);
            }, out _);
        }
        catch (Exception e) { MelonLogger.Warning("Camera frame failed: " + e.Message); }
    }

    /// <summary>
    /// Errors while stopping are ignored so the fields are always cleared. CameraEnabled then reads
    /// false because the camera is null.
    /// </summary>
    private static void StopCamera()
    {
        try { if (_camera != null) { _camera.GetType().GetMethod("Stop", Type.EmptyTypes)?.Invoke(_camera, null); if (_camera is UnityEngine.Object unityCamera) UnityEngine.Object.Destroy(unityCamera); } }
        catch { }
        _camera = null;
        _cameraSourcePixels = null;
        _cameraScaledPixels = null;
    }

    /// <summary>
    /// Tries a public property first and falls back to a field with the same name; a property that
    /// returns null also falls through to the field. A null instance gives null.
    /// </summary>
    private static object? ReadCameraMember(object? instance, string name)
    {
        if (instance == null) return null;
        var type = instance.GetType();
        var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)?.GetValue(instance);
        if (property != null) return property;
        var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        return field?.GetValue(instance);
    }

    /// <summary>
    /// Writes only when the value's type fits the member, so missing or mismatched members are
    /// skipped silently.
    /// </summary>
    private static void WriteCameraMember(object? instance, string name, object value)
    {
        if (instance == null) return;
        var type = instance.GetType();
        var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        if (property != null && property.CanWrite && property.PropertyType.IsInstanceOfType(value)) { property.SetValue(instance, value); return; }
        var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        if (field != null && field.FieldType.IsInstanceOfType(value)) field.SetValue(instance, value);
    }

    /// <summary>
    /// Releases the microphone, camera, speaker and both video textures, empties the voice queue
    /// and clears every call field so InCall becomes false. Each Unity call is guarded so one
    /// failure cannot stop the rest.
    /// </summary>
    private static void ResetCall()
    {
        if (_micClip != null && !string.IsNullOrEmpty(_micDevice)) { try { Microphone.End(_micDevice); } catch { } }
        StopCamera();
        try { _speaker?.Stop(); } catch { }
        try { if (_audioRoot != null) UnityEngine.Object.Destroy(_audioRoot); } catch { }
        try { if (_speakerClip != null) UnityEngine.Object.Destroy(_speakerClip); } catch { }
        try { if (_cameraEncode != null) UnityEngine.Object.Destroy(_cameraEncode); } catch { }
        try { if (_remoteVideo != null) UnityEngine.Object.Destroy(_remoteVideo); } catch { }
        while (SpeakerSamples.TryDequeue(out _)) { }
        _micClip = null;
        _speaker = null;
        _speakerClip = null;
        _audioRoot = null;
        _cameraEncode = null;
        _remoteVideo = null;
        _peerId = "";
        _peerName = "";
        _callId = "";
        _outgoing = false;
        _active = false;
        _remoteCamera = false;
        _micDevice = null;
        _micPosition = 0;
    }
}
