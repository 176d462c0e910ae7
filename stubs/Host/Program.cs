// The stand-in game's host program (see shared/HOST.md): loads FusionFavorites.dll by its MelonInfo
// attribute, then runs frames of about 60 a second, each the game's part and the mod's
// OnLateUpdate, taking one command a line from standard input between frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using BoneLib;
using BoneLib.BoneMenu;
using LabFusion.Network;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    const string PanelName = "FusionFavoritesWristPanel";
    static readonly ConcurrentQueue<string> Lines = new();
    static volatile bool _inputEnded;
    static bool _quit;

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Host WORLD.json PLAYER [USERDATA]");
            return 2;
        }
        // The user data folder comes from the arguments, by default UserData/PLAYER under the
        // working folder, so each player keeps their own files; MelonLoader itself sets it under
        // the game's folder.
        var userData = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine("UserData", args[1]));
        Directory.CreateDirectory(userData);
        MelonEnvironment.UserDataDirectory = userData;
        var clock = Stopwatch.StartNew();
        StandInWorld.Load(args[0], args[1]);
        Console.WriteLine($"[host] you are {StandInWorld.Me.Name} ({StandInWorld.Me.Id}) on {NetworkLayerManager.Layer?.Title ?? "no network layer"}");
        // The host loads the mod from its own folder and calls OnInitializeMelon once itself,
        // where MelonLoader would find the mod in the game's Mods folder.
        var mod = MelonMod.Load(Path.Combine(AppContext.BaseDirectory, "FusionFavorites.dll"));
        mod.OnInitializeMelon();

        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) Lines.Enqueue(line);
            _inputEnded = true;
        }) { IsBackground = true }.Start();

        IEnumerator<bool> running = null;
        while (!_quit)
        {
            var frameStart = clock.Elapsed.TotalSeconds;
            if (running == null && Lines.TryDequeue(out var command)) running = Run(command.Trim()).GetEnumerator();
            if (running != null && !running.MoveNext()) running = null;
            if (_quit) break;

            // The host sets the frame time from its stopwatch, whereas Unity advances
            // Time.unscaledTime itself; the world, the microphone, the mod and the speakers then
            // each run once, in this fixed order.
            Time.SetFrame((float)clock.Elapsed.TotalSeconds);
            StandInWorld.Update();
            Microphone.Pump();
            mod.OnLateUpdate();
            AudioSource.Pump();
            // Both controllers are released after every frame, so a press from a click holds for
            // that one frame only, unlike a real trigger, which stays down while it is held.
            Player.LeftController.Release();
            Player.RightController.Release();

            if (running == null && _inputEnded && Lines.IsEmpty) break;
            var rest = 1.0 / 60 - (clock.Elapsed.TotalSeconds - frameStart);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
        AudioSource.StopRecording();
        Console.WriteLine("[host] quit");
        return 0;
    }

    static void Say(string text) => Console.WriteLine("[host] " + text);

    /// <summary>One command; each yield lets one frame run.</summary>
    static IEnumerable<bool> Run(string line)
    {
        var space = line.IndexOf(' ');
        var verb = space < 0 ? line : line.Substring(0, space);
        var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        switch (verb)
        {
            case "": break;
            case "quit": _quit = true; break;
            case "menu": PrintMenu(Page.Root, 0); break;
            case "press": Press(rest); break;
            case "wait":
                var until = Time.unscaledTime + float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
                while (Time.unscaledTime < until) yield return true;
                break;
            case "join":
            case "host":
                var lobby = StandInWorld.FindLobby(rest);
                if (lobby == null) Say("no listed lobby " + rest);
                else if (verb == "host" && lobby.Host != StandInWorld.Me.Id) Say($"you don't host lobby {rest}");
                else StandInWorld.Enter(lobby);
                break;
            case "leave":
                if (NetworkInfo.HasServer) StandInWorld.Leave(); else Say("not in a server");
                break;
            case "gesture":
                foreach (var frame in Gesture(rest)) yield return frame;
                break;
            case "panel": PrintPanel(); break;
            case "click":
                foreach (var frame in Click(rest)) yield return frame;
                break;
            case "type":
                Say(TouchScreenKeyboard.Answer(rest) ? "typed: " + rest : "no keyboard is open");
                break;
            case "cancel":
                Say(TouchScreenKeyboard.Answer(null) ? "keyboard cancelled" : "no keyboard is open");
                break;
            case "clipboard": Console.WriteLine("[clipboard] " + GUIUtility.systemCopyBuffer); break;
            case "say":
                Microphone.Say(rest);
                Say("saying " + rest);
                break;
            case "speaker":
                AudioSource.RecordSpeakers(rest);
                Say("recording the speakers to " + rest);
                break;
            case "camera":
                WebCamTexture.PlugIn(rest);
                Say("camera plugged in showing " + rest);
                break;
            case "video": SaveVideo(rest); break;
            default: Say("unknown command: " + line); break;
        }
    }

    static void PrintMenu(Page page, int depth)
    {
        foreach (var element in page.Elements)
        {
            Console.WriteLine(new string(' ', depth * 2) + element.ElementName + (element is Page ? " >" : ""));
            if (element is Page sub) PrintMenu(sub, depth + 1);
        }
    }

    static void Press(string path)
    {
        var names = path.Split('>').Select(n => n.Trim()).ToArray();
        var page = Page.Root;
        for (int i = 0; i < names.Length; i++)
        {
            var element = page.Elements.FirstOrDefault(e => e.ElementName == names[i]);
            if (i < names.Length - 1 && element is Page next) { page = next; continue; }
            if (i == names.Length - 1 && element is FunctionElement button)
            {
                Say("pressed " + path);
                button.Callback();
                return;
            }
            break;
        }
        Say("no button " + path);
    }

    static JsonElement PanelSetting(string name, out bool found)
    {
        found = false;
        try
        {
            var path = Path.Combine(MelonEnvironment.UserDataDirectory, "FusionFavorites.panel.json");
            if (File.Exists(path) && JsonDocument.Parse(File.ReadAllText(path)).RootElement.TryGetProperty(name, out var value))
            {
                found = true;
                return value;
            }
        }
        catch (Exception) { }
        return default;
    }

    static bool LeftWrist => PanelSetting("LeftWrist", out var found) is var v && found && v.GetBoolean();
    static float Nudge(string name, float fallback) => PanelSetting(name, out var found) is var v && found ? v.GetSingle() : fallback;

    /// <summary>The pointing hand and the wrist hand, by the saved wrist side.</summary>
    static (Il2CppSLZ.Marrow.Hand pointing, Il2CppSLZ.Marrow.Hand wrist) Hands()
        => LeftWrist ? (Player.RightHand, Player.LeftHand) : (Player.LeftHand, Player.RightHand);

    static IEnumerable<bool> Gesture(string kind)
    {
        var (pointing, wrist) = Hands();
        // The touch spot is 10 cm back from the wrist hand along its forearm.
        var spot = wrist.transform.position - Vector3.forward * 0.1f;
        if (kind == "hold")
        {
            // Settled from the second frame on, then held still for a second and a bit.
            pointing.MoveTo(spot);
            yield return true;
            yield return true;
            foreach (var frame in Frames(1.2f)) yield return frame;
        }
        else if (kind == "tap")
        {
            for (int tap = 0; tap < 2; tap++)
            {
                pointing.MoveTo(spot);
                foreach (var frame in Frames(0.1f)) yield return frame;
                Player.RestHands();
                foreach (var frame in Frames(0.15f)) yield return frame;
            }
        }
        else { Say("gesture hold or gesture tap"); yield break; }
        Player.RestHands();
        Say("gesture " + kind + " done");
    }

    /// <summary>At least two frames, and at least that long.</summary>
    static IEnumerable<bool> Frames(float seconds)
    {
        var until = Time.unscaledTime + seconds;
        yield return true;
        yield return true;
        while (Time.unscaledTime < until) yield return true;
    }

    static Transform PanelPart(string name, out Transform root)
    {
        root = GameObject.Find(PanelName)?.transform;
        var part = root?.Find(name);
        return part != null && part.gameObject.activeSelf ? part : null;
    }

    static void PrintPanel()
    {
        var header = PanelPart("Header", out var root);
        if (root == null) { Console.WriteLine("[panel] closed"); return; }
        Console.WriteLine("[panel] " + header?.Find("HeaderText")?.GetComponent<Text>()?.text);
        for (int i = 0; ; i++)
        {
            var row = root.Find("Row" + i);
            if (row == null) break;
            if (row.gameObject.activeSelf) Console.WriteLine($"[panel] {i + 1}. {row.Find("Row" + i + "Text").GetComponent<Text>().text}");
        }
    }

    /// <summary>
    /// Places the pointing hand so that the mod's forearm ray, with the saved pointer nudges,
    /// meets the target's centre on the panel as it stands, then pulls the trigger.
    /// </summary>
    static IEnumerable<bool> Click(string target)
    {
        var name = target == "back" ? "Header" : target == "close" ? "Close" : int.TryParse(target, out var n) ? "Row" + (n - 1) : null;
        var part = name == null ? null : PanelPart(name, out _);
        if (part == null) { Say(GameObject.Find(PanelName) == null ? "the panel is closed" : "nothing to click at " + target); yield break; }
        var (pointing, _) = Hands();
        var centre = part.position;
        var up = Vector3.up;
        var ahead = Vector3.forward;
        pointing.MoveTo(centre - ahead * (0.15f + 0.08f + Nudge("PointerNudgeAhead", 0f)) - up * Nudge("PointerNudgeUp", 0.02f));
        yield return true;
        yield return true;
        (pointing == Player.LeftHand ? Player.LeftController : Player.RightController).Press();
        Say("clicked " + target);
        yield return true;
        Player.RestHands();
    }

    static void SaveVideo(string path)
    {
        var video = PanelPart("CallVideo", out _)?.GetComponent<RawImage>();
        if (video?.texture is Texture2D texture)
        {
            texture.SavePng(path);
            Say($"saved the call video ({texture.width}x{texture.height}) to {path}");
        }
        else Say("the panel shows no call video");
    }
}
