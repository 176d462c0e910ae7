// Stand-in for BoneLib: BoneMenu's pages and buttons, the notifier, and the player's body (head,
// chest, hands with their forearms, controllers). The host reads the menu and moves the hands.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    /// <summary>
    /// The color argument is dropped, so elements here keep no color, unlike BoneMenu, whose
    /// elements keep the color they are made with.
    /// </summary>
    public class Element
    {
        public string ElementName { get; }
        public Element(string name, Color color) { ElementName = name; }
    }

    public class FunctionElement : Element
    {
        public Action Callback { get; }
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { Callback = callback; }
    }

    public class Page : Element
    {
        public static Page Root { get; private set; } = new Page("Root", Color.white);

        readonly List<Element> _elements = new();
        public IReadOnlyList<Element> Elements => _elements;

        Page(string name, Color color) : base(name, color) { }

        public Page CreatePage(string name, Color color)
        {
            var page = new Page(name, color);
            _elements.Add(page);
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            var element = new FunctionElement(name, color, callback);
            _elements.Add(element);
            return element;
        }

        public void RemoveAll() => _elements.Clear();
    }
}

namespace BoneLib.Notifications
{
    public class Notification
    {
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        /// <summary>
        /// This stub only prints the message to standard output and ignores the title, popup length
        /// and title flag, unlike BoneLib, which shows the notification as a popup in the game.
        /// </summary>
        public static void Send(Notification notification)
        {
            lock (Console.Out) Console.WriteLine("[notification] " + notification.Message);
        }
    }
}

namespace BoneLib
{
    /// <summary>
    /// The body: head 1.6 m up looking ahead, hands in front at waist height with their forearms
    /// pointing ahead, no controller rig.
    /// </summary>
    public static class Player
    {
        public static readonly Vector3 LeftRest = new Vector3(-0.2f, 1.0f, 0.35f);
        public static readonly Vector3 RightRest = new Vector3(0.2f, 1.0f, 0.35f);

        public static Transform Head { get; } = new GameObject("Head") { }.transform;
        public static Transform Chest { get; } = new GameObject("Chest").transform;
        public static Hand LeftHand { get; } = Hand.Make("LeftHand", LeftRest);
        public static Hand RightHand { get; } = Hand.Make("RightHand", RightRest);
        public static BaseController LeftController { get; } = new BaseController("left");
        public static BaseController RightController { get; } = new BaseController("right");
        /// <summary>
        /// This stub always gives null, unlike BoneLib, which gives the local player's controller
        /// rig once the player is loaded.
        /// </summary>
        public static ControllerRig ControllerRig => null;
        public static bool HandsExist => LeftHand != null && RightHand != null;

        static Player()
        {
            Head.position = new Vector3(0f, 1.6f, 0f);
            Chest.position = new Vector3(0f, 1.35f, 0f);
        }

        /// <summary>The stand-in's hands hold nothing.</summary>
        public static GameObject GetObjectInHand(Hand hand) => null;

        public static void RestHands()
        {
            LeftHand.MoveTo(LeftRest);
            RightHand.MoveTo(RightRest);
        }
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Rigidbody : Component { }

    public class PhysHand
    {
        public Rigidbody rbLower;
    }

    public class Hand : MonoBehaviour
    {
        public PhysHand physHand;
        public Transform palmPositionTransform;

        internal static Hand Make(string name, Vector3 at)
        {
            var hand = new GameObject(name).AddComponent<Hand>();
            hand.physHand = new PhysHand { rbLower = new GameObject(name + "LowerArm").AddComponent<Rigidbody>() };
            hand.palmPositionTransform = new GameObject(name + "Palm").transform;
            hand.palmPositionTransform.SetParent(hand.transform, false);
            hand.MoveTo(at);
            return hand;
        }

        /// <summary>Moves the hand with its lower arm 25 cm behind it, so the forearm points ahead.</summary>
        public void MoveTo(Vector3 position)
        {
            transform.position = position;
            physHand.rbLower.transform.position = position - Vector3.forward * 0.25f;
        }
    }

    public struct SimpleTransform
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public class ControllerRig
    {
        public SimpleTransform lPointerInPalmOffset;
        public SimpleTransform rPointerInPalmOffset;
    }

    public class BaseController
    {
        readonly string _side;
        bool _triggerDown;

        public BaseController(string side) { _side = side; }

        public void Haptic(float amplitude)
        {
            lock (Console.Out) Console.WriteLine($"[haptic {_side} {amplitude:0.00}]");
        }

        public bool GetPrimaryInteractionButtonDown() => _triggerDown;
        /// <summary>The host presses only the trigger.</summary>
        public bool GetAButtonDown() => false;

        /// <summary>The player pulls the trigger for the coming frame.</summary>
        public void Press() => _triggerDown = true;
        public void Release() => _triggerDown = false;
    }
}
