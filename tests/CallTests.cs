/*
 * Starts one host process per player, all sharing one world file, so the players' mods reach each
 * other over their own ports. Each test drives the players through panel clicks and waits, waiting
 * on printed lines with WaitFor. It then checks the printed panel pages and the audio or picture
 * files the hosts saved. Voice is compared sample by sample against WAV files built here.
 */
using System.Buffers.Binary;

namespace FusionFavorites.Tests;

public class CallTests
{
    const string OpenPanel = "press Fusion Favorites > Wrist panel > Open or close panel; wait 0.5";
    // Alice's Messages > Bob > Call Bob, and the same on Bob's side for Alice.
    const string CallFromMessages = "click 3; click 1; click 2";

    static World Friends()
    {
        // Alice and Bob favourite each other, and Cara favourites Bob only, so she can call him.
        var world = new World("Epic Online Services", "Alice", "Bob", "Cara");
        world.Favorites("Alice", "Bob");
        world.Favorites("Bob", "Alice");
        world.Favorites("Cara", "Bob");
        return world;
    }

    /// <summary>A 16 kHz 16-bit mono WAV: a rising tone over a floor, so no sample is silent.</summary>
    static short[] Voice(string path, int count, double pitch)
    {
        // 8000 ± 5000 keeps every sample between 3000 and 13000, never zero, and the pitch rises
        // by 300 Hz over the clip, so each sample can be told apart.
        var samples = Enumerable.Range(0, count).Select(i => (short)(8000 + 5000 * Math.Sin(2 * Math.PI * (pitch + 300.0 * i / count) * i / 16000))).ToArray();
        using var w = new BinaryWriter(File.Create(path));
        // A 44-byte header: RIFF size 36 plus the data length, a 16-byte PCM chunk (format 1, one
        // channel), then 16000 Hz, 32000 bytes a second, 2-byte blocks and 16 bits.
        w.Write("RIFF"u8); w.Write(36 + count * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(count * 2);
        foreach (var s in samples) w.Write(s);
        return samples;
    }

    static short[] Heard(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Offset 24 holds the header's sample rate; samples start after the 44-byte header.
        Assert.Equal(16000, BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(24)));
        return Enumerable.Range(0, (bytes.Length - 44) / 2).Select(i => BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(44 + i * 2))).ToArray();
    }

    [Fact]
    public void CallsRingAnswerDeclineCancelAndHangUp()
    {
        var world = Friends();
        var bob = world.Start("Bob").Send(OpenPanel);
        var alice = world.Start("Alice").Send(OpenPanel + "; " + CallFromMessages);
        alice.WaitFor("[Fusion Favorites] Calling Bob…");
        bob.WaitFor("[notification] Incoming call from Alice. Open Fusion Favorites to answer.");
        // The panel is printed between the two clicks, so the page checked below is the one where
        // the second click 2 chose Answer call.
        bob.Send("wait 0.6; click 2; wait 0.2; panel; click 2");
        bob.WaitFor("Connected to Alice.");
        Assert.Contains("[panel] < Call\n[panel] 1. Incoming call with Alice\n[panel] 2. Answer call\n[panel] 3. Decline\n", bob.Text);
        alice.WaitFor("Connected to Bob.");

        // Busy: Cara's call is declined for Bob.
        var cara = world.Start("Cara").Send(OpenPanel + "; " + CallFromMessages + "; wait 2");
        Assert.Contains("[Fusion Favorites] Bob declined the call.", cara.Output());

        alice.Send("click 2; wait 0.6; click 5");
        bob.WaitFor("Alice ended the call.");
        // Declined by Bob, then cancelled by Alice while it rings.
        alice.Send("wait 0.6; click back; click 2");
        // The text was already printed for the first ring, so a count of 4 makes this wait for the
        // lines of the new one.
        bob.WaitFor("Incoming call from Alice", 4);
        bob.Send("wait 0.6; click 3");
        alice.WaitFor("Bob declined the call.");
        alice.Send("wait 0.6; click 2; wait 0.6; click 2; wait 0.6; panel; click 3");
        // A count of 2: the first Alice ended the call came from the hang-up above, this one from
        // cancelling while it rings.
        bob.WaitFor("Alice ended the call.", 2);
        Assert.Contains("[panel] < Call\n[panel] 1. Calling… with Bob\n[panel] 2. Waiting for answer…\n[panel] 3. Cancel call\n", alice.Output());
        bob.Output();
    }

    [Fact]
    public void VoiceIsHeardOnlyOnceTheCallConnects()
    {
        var world = Friends();
        Voice(Path.Combine(world.Dir, "early.wav"), 4000, 500);
        var aliceVoice = Voice(Path.Combine(world.Dir, "alice.wav"), 16000, 200);
        var bobVoice = Voice(Path.Combine(world.Dir, "bob.wav"), 12000, 350);
        var bob = world.Start("Bob").Send($"speaker {world.Dir}/bob-heard.wav; " + OpenPanel);
        // early.wav is said while the call is still ringing, before Bob answers.
        var alice = world.Start("Alice").Send($"speaker {world.Dir}/alice-heard.wav; " + OpenPanel + "; " + CallFromMessages + $"; say {world.Dir}/early.wav");
        bob.WaitFor("[notification] Incoming call from Alice");
        bob.Send("wait 1; click 2; wait 0.2; click 2");
        alice.WaitFor("Connected to Bob.");
        alice.Send($"wait 0.5; say {world.Dir}/alice.wav; wait 2; quit");
        bob.Send($"wait 0.5; say {world.Dir}/bob.wav; wait 2.5; quit");
        alice.Output();
        bob.Output();

        foreach (var (voice, heard) in new[] { (aliceVoice, Heard(Path.Combine(world.Dir, "bob-heard.wav"))), (bobVoice, Heard(Path.Combine(world.Dir, "alice-heard.wav"))) })
        {
            // The voice and nothing else, the early words said while ringing included: no sample of it is silent.
            var sound = heard.Where(s => s != 0).ToArray();
            // The count of non-zero samples equals the sent clip's length, so nothing said while
            // ringing is heard and no sample of the clip is lost.
            Assert.Equal(voice.Length, sound.Length);
            var start = Array.FindIndex(heard, s => s != 0);
            // The span from the first to the last non-zero sample may be at most 320 samples, 20
            // ms at 16 kHz, longer than the clip.
            Assert.InRange(Array.FindLastIndex(heard, s => s != 0) - start + 1, voice.Length, voice.Length + 320);
            // The speaker plays at 0.85 volume.
            Assert.All(Enumerable.Range(0, voice.Length), i => Assert.InRange(sound[i] - voice[i] * 0.85, -2.0, 2.0));
        }
    }

    [Fact]
    public void CameraVideoReachesTheFriend()
    {
        var world = Friends();
        var face = new UnityEngine.Texture2D(64, 48, UnityEngine.TextureFormat.RGBA32, false);
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 64; x++) face.SetPixel(x, y, new UnityEngine.Color(x / 64f, y / 48f, 0.5f));
        face.SavePng(Path.Combine(world.Dir, "face.png"));

        var bob = world.Start("Bob").Send(OpenPanel);
        var alice = world.Start("Alice").Send(OpenPanel + "; " + CallFromMessages);
        bob.WaitFor("[notification] Incoming call from Alice");
        bob.Send("wait 0.6; click 2; wait 0.2; click 2");
        alice.WaitFor("Connected to Bob.");
        // No camera yet, then one plugged in.
        alice.Send($"wait 0.6; click 2; wait 0.6; click 3; wait 0.3; camera {world.Dir}/face.png; click 3; wait 0.6; panel");
        alice.WaitFor("Camera: on (tap to stop)");
        Assert.Contains("No camera is available to BONELAB on this device.", alice.Text);
        bob.Send($"wait 2; panel; video {world.Dir}/got.png");
        // The frame arrives as 160x120 though the picture is 64x48, so the sender scales it.
        bob.WaitFor("[host] saved the call video (160x120)");
        Assert.Contains("[panel] 4. Friend's camera: on\n", bob.Text);
        alice.Send("click 3; wait 0.5");
        bob.Send("wait 1; panel").Output();
        // Only the text after the saved-video line is searched, so the earlier "on" line can't
        // match.
        Assert.Contains("[panel] 4. Friend's camera: off\n", bob.Text.Split("saved the call video")[1]);
        alice.Output();

        var got = UnityEngine.Texture2D.FromFile(Path.Combine(world.Dir, "got.png")).GetPixels32();
        // 160x120 of the 64x48 picture: the pixel at (80, 30) comes from (32, 12).
        var pixel = got[30 * 160 + 80];
        // Expected values: red 32/64 × 255 ≈ 128, green 12/48 × 255 ≈ 64, blue 0.5 × 255 ≈ 128;
        // ±20 allows for JPEG loss and scaling.
        Assert.InRange(pixel.r, 128 - 20, 128 + 20);
        Assert.InRange(pixel.g, 64 - 20, 64 + 20);
        Assert.InRange(pixel.b, 128 - 20, 128 + 20);
    }
}
