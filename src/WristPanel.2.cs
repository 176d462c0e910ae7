/*
 * Builds and drives a world-space Unity UI panel that floats beside the right forearm. A double
 * tap of the left hand near the right wrist opens it, and its red X closes it. Each frame, Update
 * checks the gesture, eases the panel toward a pose computed from the hand and head, and redraws
 * when marked dirty or every half second. It then casts a ray from the empty left palm against the
 * panel plane to pick a row, which a left-controller press activates. Pages are functions
 * returning a title and rows; Push and Pop keep a stack of them, and Render maps the current page
 * onto eight fixed row slots. The Unity objects are created lazily by EnsureBuilt and rebuilt
 * whenever the root is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BoneLib;

namespace FavoritesMod
{
    /// <summary>
    /// Holds all panel state for one instance; only the sprites are static and shared.
    /// </summary>
    internal sealed class WristPanel
    {
        // ---------------- panel geometry (panel-local units) ----------------
        // Painted in Unity UI on a world-space canvas. The panel is centred on its root:
        //   header bar         top 46 units: title (back button when a page is pushed) + red X close button
        //   list area          up to eight 40-unit rows below a small pad
        private const float Width = 340f;       // panel width
        /// <summary>
        /// Rows are centred at x 0, so 324 units spans -162 to 162 inside the 340-unit panel.
        /// </summary>
        private const float RowWidth = 324f;    // list rows inset 8 units each side
        private const float RowHeight = 40f;
        private const float HeaderHeight = 46f;
        /// <summary>
        /// The close button is centred at x 136, so its 52 units span 110 to 162; FindPointerTarget
        /// uses the same 110 as its left edge.
        /// </summary>
        private const float CloseWidth = 52f;
        private const float RowsTopPad = 6f;
        private const int MaxRows = 8;
        /// <summary>
        /// 46 header + 6 pad + 8 rows x 40 = 372, leaving 8 units of margin under the last row.
        /// </summary>
        private const float Height = 380f;      // panel height
        /// <summary>
        /// At Settings.Scale 1, the 340-unit width becomes 340 x 0.0005 = 0.17 m in the world.
        /// </summary>
        private const float BaseScale = 0.0005f; // panel-units -> world metres, times Settings.Scale

        // ---------------- open gesture ----------------
        private const float DoubleTapWindow = 0.8f;
        /// <summary>
        /// Seconds after a successful open during which new taps are ignored, so a quick close
        /// cannot be undone by leftover taps.
        /// </summary>
        private const float TapCooldown = 1.5f;

        /// <summary>
        /// Metres along the pointer ray; panel hits farther than this count as misses.
        /// </summary>
        private const float MaxPointerDistance = 2.5f;

        // ---------------- visuals ----------------
        private static readonly Color Online = new Color(0.37f, 0.85f, 0.54f);
        private static readonly Color Accent = new Color(0.37f, 0.82f, 0.91f);
        private static readonly Color Yellow = new Color(0.95f, 0.78f, 0.36f);
        private static readonly Color Gray = new Color(0.54f, 0.56f, 0.61f);
        private static readonly Color Danger = new Color(0.94f, 0.42f, 0.42f);
        private static readonly Color Plain = new Color(0.90f, 0.91f, 0.93f);
        private static readonly Color PanelBg = new Color(0.06f, 0.07f, 0.09f, 0.94f);
        private static readonly Color RowBg = new Color(0.115f, 0.125f, 0.153f, 0.95f);
        /// <summary>
        /// Background for rows with no action; they also get no outline in ApplyHover.
        /// </summary>
        private static readonly Color RowBgInfo = new Color(0.09f, 0.10f, 0.12f, 0.70f);
        /// <summary>
        /// Background of the clickable row, back header or close button under the pointer.
        /// </summary>
        private static readonly Color RowBgHover = new Color(0.20f, 0.25f, 0.31f, 1f);
        private static readonly Color CloseBg = new Color(0.25f, 0.10f, 0.10f, 0.95f);
        private static readonly Color CloseBgHover = new Color(0.50f, 0.16f, 0.16f, 1f);
        /// <summary>
        /// Border of the panel and of every clickable element; OutlineHot replaces it on the
        /// hovered one.
        /// </summary>
        private static readonly Color OutlineRed = new Color(0.90f, 0.16f, 0.20f, 1f);
        private static readonly Color OutlineHot = new Color(1f, 0.38f, 0.38f, 1f);
        /// <summary>
        /// Generated once by EnsureSprites and reused by every rebuild.
        /// </summary>
        private static Sprite _sprPanel, _sprPanelRing, _sprRow, _sprRowRing, _sprDot;

        /// <summary>
        /// One line of a page; a null OnSelect makes it an information row with a dim background
        /// and no outline.
        /// </summary>
        private sealed class Row
        {
            public string Text;
            public Color Color;
            public Action OnSelect;
            public Row(string text, Color color, Action onSelect = null)
            { Text = text; Color = color; OnSelect = onSelect; }
        }

        /// <summary>
        /// Created fresh by a page function on every Render, so texts always reflect current data.
        /// </summary>
        private sealed class PageData
        {
            public string Title;
            public List<Row> Rows;
        }

        /// <summary>
        /// The Unity objects behind one slot; LastText lets SetLabel skip reassigning unchanged
        /// text.
        /// </summary>
        private sealed class RowView
        {
            public GameObject Go;
            public UnityEngine.UI.Image Bg, Outline;
            public UnityEngine.UI.Text Label;
            public string LastText;
        }

        /// <summary>
        /// Canvas root kept across scene loads; when it is null or destroyed, EnsureBuilt builds
        /// everything again.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Eight row slots, top to bottom; slot i shows _shown[i], and a hover index of i means
        /// that slot.
        /// </summary>
        private readonly List<RowView> _views = new List<RowView>();
        private RowView _header, _close;     // fixed top bar: title + red X
        private UnityEngine.UI.Image _cursor;  // little dot where the pointer hits
        /// <summary>
        /// Cached so the cursor can be moved every frame without a component lookup.
        /// </summary>
        private RectTransform _cursorRt;

        // Runtime UI font: an installed OS font, else Unity's builtin Arial.
        private Font _font;
        private GameObject _laserGo;         // created on its own root so it
        private LineRenderer _line;          // cannot be disabled through the panel tree
        /// <summary>
        /// Makes GetPointerRay log its pointer source only on the first call.
        /// </summary>
        private bool _pointerSourceLogged;

        // ---------------- open gesture state ----------------
        private bool _tapNear;
        /// <summary>
        /// Starts far in the past so the first tap can never pair with a previous one.
        /// </summary>
        private float _lastTap = -10f;
        /// <summary>
        /// Compared with Time.unscaledTime, like every other timer here.
        /// </summary>
        private float _tapCooldownUntil;

        /// <summary>True while the panel is open on the wrist.</summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Read every frame, so changes to position, scale, tap radius and pointer nudges take
        /// effect live.
        /// </summary>
        public PanelSettings Settings { get; }

        /// <summary>
        /// Nothing is built here; the Unity objects appear on the first frame the panel is open.
        /// </summary>
        public WristPanel(PanelSettings settings)
        {
            Settings = settings;
            // The method group becomes the initial page function; HomePage has no back entry under
            // it.
            _page = HomePage;
        }

        // ---------------- navigation ----------------
        private readonly Stack<Func<PageData>> _history = new Stack<Func<PageData>>();
        /// <summary>
        /// Called on each Render to produce the rows to show.
        /// </summary>
        private Func<PageData> _page;
        /// <summary>
        /// Index of the first page row shown when a page overflows; Push and Pop reset it and
        /// Render clamps it.
        /// </summary>
        private int _scroll;
        private string _title = "";
        /// <summary>
        /// Rows actually drawn, including the two scroll rows; pointer hits and Activate index into
        /// this list.
        /// </summary>
        private readonly List<Row> _shown = new List<Row>();
        /// <summary>
        /// Forces Render on the next visible frame instead of waiting for the half-second refresh.
        /// </summary>
        private bool _dirty = true;
        private float _nextRefresh;
        /// <summary>
        /// Mirrors whether _root is active, so SetVisible acts only on changes.
        /// </summary>
        private bool _visible;

        // ---------------- pose ----------------
        // The panel hangs behind the right hand along the forearm, lifted toward the head
        // and shifted sideways; Settings.Along/Up/Side slide it along those axes. It faces
        // away from the head so its front is readable.
        private bool _hasPose;
        /// <summary>
        /// Smoothed world position; it is only meaningful while _hasPose is true.
        /// </summary>
        private Vector3 _pos;

        /// <summary>Called by Main each Update frame.</summary>
        public void Update()
        {
            // Gesture errors are swallowed so the rest of the frame still runs.
            try { CheckOpenGesture(); } catch { }
            if (IsOpen && !BoneLib.Player.HandsExist) IsOpen = false; // left the rig -> closed

            // Closed panels still pass through SetVisible so a visible one is hidden and its
            // pointer visuals cleared.
            if (!IsOpen) { SetVisible(false); return; }

            Hand hand = BoneLib.Player.RightHand;
            Transform head = BoneLib.Player.Head;
            if (hand == null || head == null) { SetVisible(false); return; }

            // Builds the panel on the first open frame, or again if the root was destroyed.
            EnsureBuilt();
            if (_root == null) return; // could not build right now; try again next frame

            Vector3 handPos = hand.transform.position;
            // Unit vector pointing down the forearm toward the hand, so subtracting it moves
            // toward the elbow.
            Vector3 forearm = ForearmDirection(hand, head);

            // Side axis: toward the head, perpendicular to the forearm.
            Vector3 altSide = Vector3.ProjectOnPlane(head.position - handPos, forearm);
            // When the head lies on the forearm line, the projection vanishes and head.up stands
            // in.
            if (altSide.sqrMagnitude < 0.000001f) altSide = head.up;
            altSide.Normalize();
            // Perpendicular to both the forearm and the head-side axis, giving a third axis for
            // Settings.Side.
            Vector3 right = Vector3.Cross(forearm, altSide).normalized;

            // With all settings at 0, the target is 0.10 m back from the hand along the forearm
            // and 0.08 m toward the head.
            Vector3 restTarget =
                handPos
                - forearm * (0.10f + Settings.Along)
                + altSide * (0.08f + Settings.Up)
                + right * Settings.Side;

            // The first frame after showing snaps into place rather than gliding from an old
            // position.
            if (!_hasPose)
            {
                _pos = restTarget;
                _hasPose = true;
            }
            else
            {
                // Exponential smoothing so it floats alongside the hand.
                float k = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
                // k makes the smoothing frame-rate independent. At 90 fps, dt is about 0.0111, so
                // k = 1 - e^-0.2, about 0.18: each frame covers 18% of the remaining gap.
                _pos = Vector3.Lerp(_pos, restTarget, k);
            }

            Transform t = _root.transform;
            t.position = _pos;
            // The panel's forward points from the head through the panel, and FindPointerTarget
            // uses this forward as the plane normal.
            t.rotation = Quaternion.LookRotation(_pos - head.position, head.up);
            // Reapplied each frame so a changed Settings.Scale shows without a rebuild.
            t.localScale = Vector3.one * (BaseScale * Settings.Scale);

            SetVisible(true);

            // Besides explicit dirtiness, a redraw every 0.5 s keeps live texts such as scan
            // progress and online counts current.
            if (_dirty || Time.unscaledTime >= _nextRefresh)
            {
                Render();
                _dirty = false;
                _nextRefresh = Time.unscaledTime + 0.5f;
            }

            // ---------------- pointer ----------------
            // Raycast from the left hand against the panel plane, convert the hit
            // into panel-local coords and hit-test the rows.
            int hover = HoverNone;
            // The pointer only exists while the left hand holds nothing, so gripping an object
            // never clicks rows.
            bool shooting = LeftHandEmpty();
            bool havePointer = false, onPanel = false;
            Vector3 origin = default, dir = default, hitWorld = default;
            Vector2 cursorLocal = default;

            if (shooting && GetPointerRay(head, out origin, out dir))
            {
                havePointer = true;
                hover = FindPointerTarget(origin, dir, t, out cursorLocal, out onPanel, out hitWorld);
            }

            // Runs even without a pointer so the laser and cursor are switched off.
            UpdatePointerVisuals(havePointer, onPanel, origin, dir, hitWorld, cursorLocal);
            // Hover colours are refreshed every frame, independent of the half-second Render.
            ApplyHover(hover);

            // A press chooses the hovered row. If the cursor slipped off a row it rested on
            // just before the press, that row still counts.
            float now = Time.unscaledTime;
            if (hover != HoverNone)
            {
                // _latchSince is when the current target was first hovered; _latchSeen is the last
                // frame it was hovered.
                if (hover != _latchTarget) { _latchTarget = hover; _latchSince = now; }
                _latchSeen = now;
            }
            if (shooting && ClickPressed())
            {
                int target = hover;
                // Example: a row is hovered from 10.00 s to 10.20 s, then a press comes at 10.30
                // s. Since 0.10 < 0.25 and 0.20 > 0.08, that row is chosen. A row only grazed for
                // 0.05 s is not.
                if (target == HoverNone && _latchTarget != HoverNone
                    && now - _latchSeen < 0.25f && _latchSeen - _latchSince > 0.08f)
                    target = _latchTarget;

                if (target != HoverNone)
                {
                    // Clearing the latch stops a later press off any row from reusing this target.
                    _latchTarget = HoverNone;
                    BuzzLeft();
                    Activate(target);
                }
            }
        }

        // ---------------- geometry helpers ----------------

        private static Vector3 ForearmDirection(Hand hand, Transform head)
        {
            // Fall back: hand minus lower arm, hand minus chest, head forward -
            // every rung terminates, so the panel always has a defined pose.
            Transform lower = null;
            // Any exception while reading the physics hand leaves lower null and falls through to
            // the chest fallback.
            try
            {
                Rigidbody rb = hand.physHand != null ? hand.physHand.rbLower : null;
                if (rb != null) lower = rb.transform;
            }
            catch { }

            Vector3 dir;
            // The difference points from the lower rigidbody toward the hand.
            if (lower != null)
                dir = hand.transform.position - lower.position;
            else if (BoneLib.Player.Chest != null)
                dir = hand.transform.position - BoneLib.Player.Chest.position;
            else
                dir = head.forward;

            // Coinciding positions would normalize to zero, so head.forward is used instead.
            if (dir.sqrMagnitude < 0.000001f) dir = head.forward;
            return dir.normalized;
        }

        /// <summary>
        /// A hidden panel drops its pose, so the next show snaps to the hand instead of easing from
        /// where it was.
        /// </summary>
        private void SetVisible(bool show)
        {
            if (_root == null) // could not build this frame: behave as hidden, reposition later
            {
                _visible = false;
                _hasPose = false;
                return;
            }
            // Early return keeps SetActive, OnShown and the hide cleanup to one call per
            // transition.
            if (show == _visible) return;
            _visible = show;
            _root.SetActive(show);
            if (show) OnShown();
            else { _hasPose = false; _latchTarget = HoverNone; HidePointerVisuals(); }
        }

        /// <summary>
        /// Every show forces a redraw and starts a scan when Main reports the results stale and
        /// none is running.
        /// </summary>
        private void OnShown()
        {
            _dirty = true;
            Main main = Main.Instance;
            if (main != null && main.ScanIsStale && !main.IsScanning)
                main.Scan();
        }

        // ---------------- pointer ----------------

        /// <summary>
        /// Ray out of the left palm. The game's own palm pointer is used when it is live,
        /// close to the hand and roughly along the forearm; otherwise the ray starts a
        /// little ahead of the hand along the forearm direction.
        /// </summary>
        private bool GetPointerRay(Transform head, out Vector3 origin, out Vector3 dir)
        {
            // Out parameters must be set before the false return.
            origin = default; dir = default;
            Hand hand = BoneLib.Player.LeftHand;
            if (hand == null) return false;

            // The same forearm estimate as the right hand, applied to the left.
            Vector3 armDir = ForearmDirection(hand, head);
            Vector3 gripPos = hand.transform.position;
            // Fallback ray: 8 cm ahead of the grip, along the forearm.
            origin = gripPos + armDir * 0.08f;
            dir = armDir;

            bool pointerLive = false;
            try
            {
                OpenControllerRig rig = BoneLib.Player.ControllerRig;
                Transform pointer = hand.palmPositionTransform;
                if (rig != null && pointer != null)
                {
                    SimpleTransform ofs = rig.lPointerInPalmOffset;
                    // The palm offset is expressed in the pointer's own frame, so both its
                    // position and its rotation are rotated into world space.
                    Vector3 p = pointer.position + pointer.rotation * ofs.position;
                    Vector3 d = pointer.rotation * ofs.rotation * Vector3.forward;
                    // 0.16 is 0.4 m squared, so the game pointer must sit within 0.4 m of the
                    // grip.
                    if (d.sqrMagnitude > 0.000001f && ((p - gripPos).sqrMagnitude < 0.16f))
                    {
                        // After normalizing, 0.30 works as a cosine: the palm ray must lie within
                        // about 72.5 degrees of the forearm.
                        d.Normalize();
                        // A pointer that reads backwards (e.g. right after spawning) is
                        // ignored; the forearm ray stands in.
                        if (Vector3.Dot(d, armDir) > 0.30f)
                        {
                            origin = p; dir = d; pointerLive = true;
                        }
                    }
                }
            }
            catch { }
            // Logs only which source the first ray used; later switches between sources are not
            // logged.
            if (!_pointerSourceLogged)
            {
                _pointerSourceLogged = true;
                MelonLogger.Msg(pointerLive
                    ? "Wrist panel pointer: using the game's palm pointer."
                    : "Wrist panel pointer: game pointer unavailable, using the hand fallback.");
            }

            // Nudge the ray origin up (perpendicular to the ray) and ahead, as configured.
            Vector3 sideInView = Vector3.ProjectOnPlane(Vector3.up, dir);
            // When the ray is nearly vertical, world up projects to almost nothing, and head.up
            // stands in.
            if (sideInView.sqrMagnitude < 0.0001f) sideInView = head.up;
            sideInView.Normalize();

            // Both nudges are in metres: one sideways to the ray, one along it.
            origin += sideInView * Settings.PointerNudgeUp + dir * Settings.PointerNudgeAhead;

            return true;
        }

        /// <summary>
        /// Negative codes keep every non-negative result free to be a row index into _shown.
        /// </summary>
        private const int HoverNone = -2, HoverBack = -1, HoverClose = -3;
        /// <summary>
        /// HoverNone means no latch is held.
        /// </summary>
        private int _latchTarget = HoverNone;   // last confirmed hover, for click debounce
        private float _latchSince, _latchSeen;

        /// <summary>Casts the ray against the panel plane. Returns the hit row index, HoverBack, HoverClose or HoverNone.</summary>
        private int FindPointerTarget(Vector3 origin, Vector3 dir, Transform panel,
            out Vector2 localPos, out bool onPanel, out Vector3 hitWorld)
        {
            localPos = default;
            onPanel = false;
            hitWorld = default;

            // The normal points away from the head, the same way the ray travels toward the
            // panel's front.
            Vector3 normal = panel.forward;
            float facing = Vector3.Dot(dir, normal);
            // Rays nearly parallel to the panel or pointing back toward the head never hit.
            if (facing < 0.05f) return HoverNone;

            // Ray-plane intersection: distance = ((panel - origin) . n) / (dir . n), in metres
            // along the normalized ray.
            float distance = Vector3.Dot(panel.position - origin, normal) / facing;
            if (distance <= 0f || distance > MaxPointerDistance) return HoverNone;

            hitWorld = origin + dir * distance;
            // InverseTransformPoint undoes the panel scale, so local is in panel units like the
            // layout constants.
            Vector3 local = panel.InverseTransformPoint(hitWorld);
            // fromTop is 0 at the top edge and 380 at the bottom edge.
            float fromTop = Height / 2f - local.y;
            if (Mathf.Abs(local.x) > Width / 2f || fromTop < 0f || fromTop > Height) return HoverNone;

            onPanel = true;
            // Cursor anchors stay at the panel centre, so these centre-relative coordinates serve
            // directly as its anchoredPosition.
            localPos = new Vector2(local.x, local.y);

            // Anything in the header left of x 110, including the gap beside the close button,
            // counts as the back button.
            if (fromTop < HeaderHeight)
                return local.x > 110f ? HoverClose : HoverBack;

            // Converts the hit into a row slot 40 units tall, starting below the 46-unit header
            // and 6-unit pad. For example, fromTop 100 gives (100 - 46 - 6) / 40 = 1.2, which is
            // row 1. A hit inside the pad floors to -1 and misses. A hit in the 8 units under the
            // last row yields 8 and misses.
            int index = (int)Math.Floor((fromTop - HeaderHeight - RowsTopPad) / RowHeight);
            // Hits on hidden slots below the last shown row miss.
            if (index < 0 || index >= _shown.Count) return HoverNone;
            return index;
        }

        /// <summary>
        /// The dot sitting exactly where the pointer pokes the panel, plus a thin line
        /// from the palm to it (or half a metre out when the ray misses the panel).
        /// </summary>
        private void UpdatePointerVisuals(bool havePointer, bool onPanel,
            Vector3 origin, Vector3 dir, Vector3 hit, Vector2 cursorLocal)
        {
            // _line stays null when BuildLaser found no shader or failed; the cursor dot still
            // works then.
            if (_line != null)
            {
                if (havePointer)
                {
                    _line.enabled = true;
                    _line.SetPosition(0, origin);
                    // A miss draws a fixed half-metre line so the aim direction stays visible.
                    _line.SetPosition(1, onPanel ? hit : origin + dir * 0.5f);
                }
                else _line.enabled = false;
            }
            if (_cursor != null)
            {
                bool show = havePointer && onPanel;
                // Toggling only on change avoids calling SetActive every frame.
                if (_cursor.gameObject.activeSelf != show) _cursor.gameObject.SetActive(show);
                if (show) _cursorRt.anchoredPosition = cursorLocal;
            }
        }

        /// <summary>
        /// Called when the panel hides, since Update stops driving the visuals then.
        /// </summary>
        private void HidePointerVisuals()
        {
            if (_line != null) _line.enabled = false;
            if (_cursor != null && _cursor.gameObject.activeSelf)
                _cursor.gameObject.SetActive(false);
        }

        // ---------------- clickers ----------------

        private static bool LeftHandEmpty()
        {
            // Any error, or a missing hand, counts as not empty, so no pointer appears.
            try
            {
                Hand h = BoneLib.Player.LeftHand;
                return h != null && BoneLib.Player.GetObjectInHand(h) == null;
            }
            catch { return false; }
        }

        private static bool ClickPressed()
        {
            try
            {
                BaseController rc = BoneLib.Player.LeftController;
                // Either the primary interaction button or the A button on the left controller
                // counts as a click.
                return rc != null && (rc.GetPrimaryInteractionButtonDown() || rc.GetAButtonDown());
            }
            catch { return false; }
        }

        /// <summary>
        /// Short haptic confirmation of a click; errors are ignored.
        /// </summary>
        private static void BuzzLeft()
        {
            try
            {
                BaseController rc = BoneLib.Player.LeftController;
                if (rc != null) rc.Haptic(0.3f);
            }
            catch { }
        }

        /// <summary>
        /// The hover code was computed this frame against the same _shown list, so a row index is
        /// in range here.
        /// </summary>
        private void Activate(int hover)
        {
            try
            {
                if (hover == HoverClose) { Close(); return; }
                if (hover == HoverBack) { Pop(); return; }
                // Information rows have a null action, so clicking one does nothing but buzz.
                _shown[hover].OnSelect?.Invoke();
                // Redrawing at once shows the effect, such as a moved scroll window or a pushed
                // page.
                _dirty = true;
            }
            catch (Exception e)
            {
                // The error is logged and the panel keeps running.
                MelonLogger.Error($"Wrist panel action failed: {e}");
            }
        }

        // ---------------- open / close ----------------

        public void Toggle()
        {
            // Close hides immediately; Open only sets flags and leaves showing to Update.
            if (IsOpen) Close();
            else Open();
        }

        /// <summary>
        /// Setting _dirty makes the first visible frame render fresh content.
        /// </summary>
        private void Open()
        {
            IsOpen = true;
            _dirty = true;
            Main.Notify("Wrist panel open. Point at the red X to close it.");
        }

        private void Close()
        {
            IsOpen = false;
            // Hides right away instead of waiting for the next Update.
            SetVisible(false);
            Main.Notify("Wrist panel closed. Tap your right wrist twice with your left hand to open it.");
        }

        /// <summary>Opens the panel when the left hand taps the right wrist twice with both hands empty.</summary>
        private void CheckOpenGesture()
        {
            // While open, tap detection is reset so it starts fresh once the panel closes.
            if (IsOpen || !BoneLib.Player.HandsExist) { _tapNear = false; return; }

            Hand left = BoneLib.Player.LeftHand;
            Hand right = BoneLib.Player.RightHand;
            Transform head = BoneLib.Player.Head;
            if (left == null || right == null || head == null) { _tapNear = false; return; }

            // The wrist point is 0.1 m back from the right hand along the forearm.
            Vector3 wrist = right.transform.position - ForearmDirection(right, head) * 0.1f;
            bool near = Vector3.Distance(left.transform.position, wrist) < Settings.TapRadius;
            // Only the frame the left hand enters the radius counts, so resting there is one tap,
            // not many.
            bool entered = near && !_tapNear;
            _tapNear = near;
            if (!entered) return;

            float now = Time.unscaledTime;
            if (now < _tapCooldownUntil) return;

            // Holding anything in either hand cancels any pending first tap.
            if (BoneLib.Player.GetObjectInHand(left) != null || BoneLib.Player.GetObjectInHand(right) != null)
            {
                _lastTap = -10f;
                return;
            }

            // Example: taps at 5.0 s and 5.6 s open the panel (0.6 <= 0.8). A tap at 5.9 s instead
            // becomes a new first tap.
            if (now - _lastTap <= DoubleTapWindow)
            {
                _lastTap = -10f;
                _tapCooldownUntil = now + TapCooldown;
                Open();
                return;
            }
            // This tap is kept as the first of a possible double tap.
            _lastTap = now;
        }

        // ---------------- pages ----------------

        private void Push(Func<PageData> next)
        {
            // The current page function goes onto the stack, so Pop can rebuild that page fresh
            // later.
            _history.Push(_page);
            _page = next;
            _scroll = 0;
            _dirty = true;
        }

        private void Pop()
        {
            // With an empty stack the back button does nothing, as on the home page.
            if (_history.Count == 0) return;
            _page = _history.Pop();
            _scroll = 0;
            _dirty = true;
        }

        /// <summary>
        /// Rebuilt on every Render, so counts and the scanning label stay current.
        /// </summary>
        private PageData HomePage()
        {
            Main main = Main.Instance;
            int saved = FavoritesStore.Favorites.Count;
            int online = main.Status.Count;
            List<Row> rows = new List<Row>
            {
                new Row(main.IsScanning ? "Scanning..." : $"Scan for friends ({online}/{saved} online)", Online, () => main.Scan()),
                new Row($"My favorites ({saved})", Yellow, () => Push(FavoritesPage)),
                new Row("Add from this lobby", Plain, () => Push(AddPage)),
                new Row("Layer: " + Or(FusionBridge.CurrentLayerName, "not connected"), Gray),
            };
            foreach (WaitEntry entry in main.WaitEntries)
            {
                FavoritePlayer fav = entry.Fav;
                // Each entry is inserted at index 1, just below the scan row. Later entries push
                // earlier ones down, so waits appear in reverse order.
                rows.Insert(1, new Row("Waiting: " + fav.Name + " (tap to cancel)", Yellow, () => main.CancelWait(fav)));
            }
            return new PageData { Title = "Fusion Favorites", Rows = rows };
        }

        private PageData FavoritesPage()
        {
            Main main = Main.Instance;
            List<Row> rows = new List<Row>();
            // Descending on a bool puts online favorites first; names then sort alphabetically
            // within each group.
            List<FavoritePlayer> sorted = FavoritesStore.Favorites
                .OrderByDescending(f => main.Status.ContainsKey(f.PlayerId))
                .ThenBy(f => f.Name)
                .ToList();

            if (sorted.Count == 0)
                rows.Add(new Row("No favorites yet", Gray));

            foreach (FavoritePlayer item in sorted)
            {
                FavoritePlayer fav = item;
                bool isOnline = main.Status.TryGetValue(fav.PlayerId, out LobbyStatus status);
                // Online favorites show their level, or "online" when the level is blank.
                string text = isOnline ? fav.Name + " - " + Or(status.Level, "online") : fav.Name;
                // The nested lambda captures this favourite, so the pushed profile page rebuilds
                // for the same player each render.
                rows.Add(new Row(text, isOnline ? Online : Gray, () => Push(() => ProfilePage(fav))));
            }
            return new PageData { Title = "My favorites", Rows = rows };
        }

        private PageData AddPage()
        {
            List<Row> rows = new List<Row>();
            List<LobbyPlayer> players;
            // A failing lobby query is shown as an empty lobby.
            try { players = FusionBridge.GetPlayersInCurrentLobby(); }
            catch { players = new List<LobbyPlayer>(); }

            if (players.Count == 0)
                rows.Add(new Row("Nobody else here", Gray));

            foreach (LobbyPlayer item in players)
            {
                LobbyPlayer player = item;
                // A player counts as saved only when both the id and the network layer match.
                bool saved = FavoritesStore.Favorites.Any(f =>
                    f.PlayerId == player.PlayerId && f.NetworkLayer == player.NetworkLayer);
                rows.Add(new Row(saved ? player.Name + " (saved)" : "Add " + player.Name, saved ? Gray : Online, () =>
                {
                    // Add's boolean result picks the message; RefreshPages then lets pages reflect
                    // the new entry.
                    Main.Notify(FavoritesStore.Add(player) ? "Added " + player.Name : player.Name + " was already saved");
                    Main.Instance.RefreshPages();
                }));
            }
            return new PageData { Title = "Add from lobby", Rows = rows };
        }

        private PageData ProfilePage(FavoritePlayer fav)
        {
            Main main = Main.Instance;
            // Online status is looked up by PlayerId alone.
            bool isOnline = main.Status.TryGetValue(fav.PlayerId, out LobbyStatus status);
            List<Row> rows = new List<Row>();

            if (isOnline)
            {
                // A full lobby offers waiting instead of joining, with the label depending on
                // whether a wait is already running.
                if (status.Full)
                {
                    rows.Add(new Row($"Lobby full ({status.Players}/{status.MaxPlayers})", Danger));
                    if (main.IsWaiting(fav))
                        rows.Add(new Row("Waiting for a spot... tap to cancel", Yellow, () => main.CancelWait(fav)));
                    else
                        rows.Add(new Row("Wait for a spot", Yellow, () => main.StartWait(fav)));
                }
                else
                {
                    // Main.Notify is passed so TryJoin can report its outcome to the player.
                    rows.Add(new Row("Join lobby", Online, () => FusionBridge.TryJoin(fav, Main.Notify)));
                }

                rows.Add(new Row("Map: " + Or(status.Level, "unknown"), Accent));
                if (!string.IsNullOrEmpty(status.Gamemode))
                    rows.Add(new Row("Mode: " + status.Gamemode, Plain));
                rows.Add(new Row("Lobby: " + Or(status.LobbyName, "unnamed"), Plain));
                rows.Add(new Row($"Host: {Or(status.HostName, "?")} ({status.Players}/{status.MaxPlayers})", Plain));
                rows.Add(new Row(Or(status.Privacy, "?") + " | voice " + OnOff(status.Voice), Plain));
                rows.Add(new Row("mortality " + OnOff(status.Mortality) + " | fire " + OnOff(status.FriendlyFire), Plain));
                if (status.PlayerNames.Count > 0)
                {
                    // Example: with six names, the first four are listed, followed by " +2".
                    string names = string.Join(", ", status.PlayerNames.Take(4));
                    if (status.PlayerNames.Count > 4)
                        names += $" +{status.PlayerNames.Count - 4}";
                    rows.Add(new Row("In lobby: " + names, Gray));
                }
                rows.Add(new Row("Scanned " + Main.Ago(status.ScannedAt), Gray));
            }
            else
            {
                rows.Add(new Row("Not in a public lobby", Gray));
                // Last-seen text appears only for favorites that have been seen before.
                if (fav.LastSeen.HasValue)
                {
                    string where = string.IsNullOrEmpty(fav.LastLevel) ? "" : " on " + fav.LastLevel;
                    rows.Add(new Row("Last seen " + Main.Ago(fav.LastSeen.Value) + where, Gray));
                }
                rows.Add(new Row("Try to join anyway", Plain, () => FusionBridge.TryJoin(fav, Main.Notify)));
                rows.Add(new Row("Scan again", Online, () => main.Scan()));
            }

            if (!string.IsNullOrEmpty(fav.Note))
                rows.Add(new Row("Note: " + fav.Note, Yellow));

            // Removing also leaves the profile page, because it pops back to the previous page.
            rows.Add(new Row("Remove", Danger, () =>
            {
                FavoritesStore.Remove(fav);
                // Dropping the status entry and any wait for their lobby updates the online counts
                // before the refresh.
                main.Status.Remove(fav.PlayerId);
                // Dropping the status entry and any wait for this player updates the online counts
                // before the refresh.
                main.CancelWait(fav);
                main.RefreshPages();
                Main.Notify("Removed " + fav.Name);
                Pop();
            }));
            return new PageData { Title = fav.Name, Rows = rows };
        }

        /// <summary>
        /// Null, empty and whitespace-only values all count as missing.
        /// </summary>
        private static string Or(string v, string fallback) => string.IsNullOrWhiteSpace(v) ? fallback : v;

        private static string OnOff(bool v) => v ? "on" : "off";

        // ---------------- rendering ----------------

        private void Render()
        {
            PageData page;
            try
            {
                // The page function runs here, once per Render.
                page = _page();
            }
            catch (Exception e)
            {
                MelonLogger.Error("Wrist panel page failed: " + e.Message);
                // A failing page resets to the home page and clears history, so the broken page is
                // not retried every half second.
                _page = HomePage;
                _history.Clear();
                page = HomePage();
            }

            // "< " marks that the header works as a back button.
            _title = (_history.Count > 0 ? "< " : "") + page.Title;
            _shown.Clear();
            List<Row> rows = page.Rows;
            // Up to eight rows fit without scrolling.
            if (rows.Count <= MaxRows)
            {
                _shown.AddRange(rows);
            }
            else
            {
                // Two rows go to the scroll buttons.
                int window = MaxRows - 2;
                // Example: 15 rows with a window of 6 allow scroll values 0 to 9. Pressing "v
                // more" twice gives 12, which is clamped to 9 to show rows 9 to 14. canDown is
                // then false because 9 + 6 = 15.
                _scroll = Mathf.Clamp(_scroll, 0, rows.Count - window);
                _shown.AddRange(rows.Skip(_scroll).Take(window));
                bool canUp = _scroll > 0;
                bool canDown = _scroll + window < rows.Count;
                _shown.Add(new Row("^ more", canUp ? Accent : Gray,
                    canUp ? () => { _scroll = Math.Max(0, _scroll - window); } : (Action)null));
                _shown.Add(new Row("v more", canDown ? Accent : Gray,
                    canDown ? () => { _scroll += window; } : (Action)null));
            }

            SetLabel(_header, _title, Accent);
            SetLabel(_close, "X", Danger);
            // Slots beyond the shown rows are deactivated, so they are neither drawn nor hit.
            for (int i = 0; i < _views.Count; i++)
            {
                RowView view = _views[i];
                if (i < _shown.Count)
                {
                    view.Go.SetActive(true);
                    SetLabel(view, _shown[i].Text, _shown[i].Color);
                }
                else
                {
                    view.Go.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Text is only reassigned when it changes; the colour is set every time.
        /// </summary>
        private static void SetLabel(RowView v, string text, Color color)
        {
            if (v.LastText != text)
            {
                v.Label.text = text;
                v.LastText = text;
            }
            v.Label.color = color;
        }

        private void ApplyHover(int hover)
        {
            // The back button is only highlighted and outlined when there is a page to return to.
            bool canGoBack = _history.Count > 0;
            bool backHot = hover == HoverBack && canGoBack;
            _header.Bg.color = backHot ? RowBgHover : RowBg;
            SetOutline(_header, canGoBack, backHot);

            bool closeHot = hover == HoverClose;
            _close.Bg.color = closeHot ? CloseBgHover : CloseBg;
            // The close button is always outlined.
            SetOutline(_close, true, closeHot);

            // Both bounds are checked, so stale slots past _shown are left alone.
            for (int i = 0; i < _views.Count && i < _shown.Count; i++)
            {
                bool clickable = _shown[i].OnSelect != null;
                bool hot = clickable && i == hover;
                _views[i].Bg.color = !clickable ? RowBgInfo : hot ? RowBgHover : RowBg;
                SetOutline(_views[i], clickable, hot);
            }
        }

        /// <summary>
        /// Views without an outline image are skipped.
        /// </summary>
        private static void SetOutline(RowView v, bool visible, bool hot)
        {
            if (v.Outline == null) return;
            if (v.Outline.enabled != visible) v.Outline.enabled = visible;
            if (visible) v.Outline.color = hot ? OutlineHot : OutlineRed;
        }

        // ---------------- building ----------------

        private void EnsureBuilt()
        {
            if (_root != null) return;

            // Clears leftovers from a previous build, including the old laser, so only one laser
            // object exists.
            _views.Clear();
            _visible = false;
            _hasPose = false;
            _dirty = true;
            if (_laserGo != null) UnityEngine.Object.Destroy(_laserGo);
            _line = null;

            _font = FindFont();
            EnsureSprites();

            _root = new GameObject("FusionFavoritesWristPanel");
            // The panel survives scene loads, which is why a destroyed root is the only reason to
            // rebuild.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.AddComponent<RectTransform>().sizeDelta = new Vector2(Width, Height);
            _root.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            // Sets text rendering resolution for the world-space canvas: 2 on Android, 4
            // elsewhere.
            _root.AddComponent<UnityEngine.UI.CanvasScaler>().dynamicPixelsPerUnit =
                Application.platform == RuntimePlatform.Android ? 2f : 4f;
            _root.transform.localScale = Vector3.one * (BaseScale * Settings.Scale);

            MakeImage("Backdrop", _root.transform, PanelBg, Vector2.zero, new Vector2(Width, Height), _sprPanel, true);
            // Created after the backdrop, so the ring draws on top of it.
            MakeImage("PanelOutline", _root.transform, OutlineRed, Vector2.zero, new Vector2(Width, Height), _sprPanelRing, true);

            float top = Height / 2f;
            // headerY = 190 - 23 - 2 = 165, centring the 42-unit header 2 units below the top
            // band's centre.
            float headerY = top - HeaderHeight / 2f - 2f;
            float headerWidth = 266f;
            // Centred at x -29 with width 266, the header spans -162 to 104, leaving a 6-unit gap
            // before the close button at 110.
            _header = MakeRow("Header", -29f, headerY, headerWidth, 42f, 26f, TextAnchor.MiddleLeft, 12f, 8f);
            _close = MakeRow("Close", 136f, headerY, CloseWidth, 42f, 26f, TextAnchor.MiddleCenter, 0f, 0f);
            _close.Bg.color = CloseBg;

            for (int i = 0; i < MaxRows; i++)
            {
                // Slot centres: slot 0 is at 190 - 46 - 6 - 20 = 118, and each next slot is 40
                // lower; the 36-unit rows leave 4-unit gaps.
                float y = top - HeaderHeight - RowsTopPad - (i + 0.5f) * RowHeight;
                _views.Add(MakeRow("Row" + i, 0f, y, RowWidth, 36f, 22f, TextAnchor.MiddleLeft, 12f, 12f));
            }

            // Created last so the cursor draws above all rows.
            _cursor = MakeImage("Cursor", _root.transform, Accent, Vector2.zero, new Vector2(14f, 14f), _sprDot, false);
            _cursorRt = _cursor.GetComponent<RectTransform>();
            _cursor.gameObject.SetActive(false);

            BuildLaser();
            // The root starts inactive; SetVisible activates it on the first visible frame.
            _root.SetActive(false);
        }

        private void BuildLaser()
        {
            try
            {
                Shader shader = Shader.Find("Sprites/Default");
                // Without this shader no line is made, and the cursor dot still shows hits.
                if (shader == null) return;

                // The laser has its own root so hiding the panel tree cannot disable it.
                _laserGo = new GameObject("FusionFavoritesLaser");
                UnityEngine.Object.DontDestroyOnLoad(_laserGo);
                _line = _laserGo.AddComponent<LineRenderer>();
                _line.material = new Material(shader);
                _line.positionCount = 2;
                _line.useWorldSpace = true;
                // The line tapers and fades from the palm toward the hit point.
                _line.startWidth = 0.004f;
                _line.endWidth = 0.0015f;
                _line.startColor = new Color(0.37f, 0.82f, 0.91f, 0.9f);
                _line.endColor = new Color(0.37f, 0.82f, 0.91f, 0.15f);
                _line.enabled = false;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Laser line unavailable (the cursor dot still works): " + e.Message);
                _line = null;
            }
        }

        private RowView MakeRow(string name, float x, float y, float width, float height, float fontSize,
            TextAnchor align, float leftInset, float rightInset)
        {
            // The background image is the slot's root; the outline and text are children stretched
            // over it.
            UnityEngine.UI.Image bg = MakeImage(name, _root.transform, RowBg, new Vector2(x, y), new Vector2(width, height), _sprRow, true);

            GameObject outlineGo = new GameObject(name + "Outline");
            RectTransform outlineRt = outlineGo.AddComponent<RectTransform>();
            outlineRt.SetParent(bg.transform, false);
            outlineRt.anchorMin = Vector2.zero;
            outlineRt.anchorMax = Vector2.one;
            outlineRt.offsetMin = Vector2.zero;
            outlineRt.offsetMax = Vector2.zero;
            UnityEngine.UI.Image outline = outlineGo.AddComponent<UnityEngine.UI.Image>();
            outline.sprite = _sprRowRing;
            outline.type = UnityEngine.UI.Image.Type.Sliced;
            outline.color = OutlineRed;
            outline.raycastTarget = false;

            GameObject textGo = new GameObject(name + "Text");
            RectTransform textRt = textGo.AddComponent<RectTransform>();
            textRt.SetParent(bg.transform, false);
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(leftInset, 0f);
            textRt.offsetMax = new Vector2(-rightInset, 0f);
            UnityEngine.UI.Text label = textGo.AddComponent<UnityEngine.UI.Text>();
            if (_font != null) label.font = _font;
            label.fontSize = (int)fontSize;
            label.alignment = align;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks long text down to 10 and never grows it past the requested size.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 10;
            label.resizeTextMaxSize = (int)fontSize;
            // Hit testing is done by FindPointerTarget's plane math, so no UI element is a raycast
            // target.
            label.raycastTarget = false;
            label.color = Plain;

            return new RowView { Go = bg.gameObject, Bg = bg, Outline = outline, Label = label, LastText = null };
        }

        private static UnityEngine.UI.Image MakeImage(string name, Transform parent, Color color, Vector2 pos, Vector2 size,
            Sprite sprite = null, bool sliced = false)
        {
            GameObject go = new GameObject(name);
            RectTransform rt = go.AddComponent<RectTransform>();
            // Passing false keeps the local size and position given here, rather than preserving
            // world placement.
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            UnityEngine.UI.Image img = go.AddComponent<UnityEngine.UI.Image>();
            if (sprite != null)
            {
                img.sprite = sprite;
                img.type = sliced ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
            }
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        private static void EnsureSprites()
        {
            // Skips the work when all five sprites already exist.
            if (_sprPanel != null && _sprPanelRing != null && _sprRow != null && _sprRowRing != null && _sprDot != null)
                return;

            // Panel sprites are 56 px with a 24 px corner radius; the ring variant keeps a 3 px
            // band.
            _sprPanel = MakeSprite(56, 24f, 0f, 26);
            _sprPanelRing = MakeSprite(56, 24f, 3f, 26);
            _sprRow = MakeSprite(28, 11f, 0f, 13);
            _sprRowRing = MakeSprite(28, 11f, 2.2f, 13);
            // A 20 px square with a 10 px radius is a filled circle, used for the cursor dot.
            _sprDot = MakeSprite(20, 10f, 0f, 0);
        }

        /// <summary>White rounded square (or ring when thickness &gt; 0), anti-aliased, 9-sliced by border.</summary>
        private static Sprite MakeSprite(int size, float radius, float thickness, int border)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of scene saves and unloads.
            tex.hideFlags = HideFlags.HideAndDontSave;

            float half = size * 0.5f;
            // inner is the distance from the centre to where the corner arcs begin.
            float inner = half - radius;
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    float dx = Mathf.Abs(px + 0.5f - half) - inner;
                    float dy = Mathf.Abs(py + 0.5f - half) - inner;
                    float ox = Mathf.Max(dx, 0f);
                    float oy = Mathf.Max(dy, 0f);
                    // Signed distance to the rounded square: negative inside, positive outside, in
                    // pixels.
                    float dist = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    // Gives a one-pixel anti-aliased edge: dist -0.5 or less is opaque, 0.5 or
                    // more is clear.
                    float alpha = Mathf.Clamp01(0.5f - dist);
                    if (thickness > 0f)
                        alpha = Mathf.Clamp01(alpha - Mathf.Clamp01(0.5f - (dist + thickness)));
                    tex.SetPixel(px, py, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Apply uploads the SetPixel changes to the GPU.
            tex.Apply();

            // The border sets the 9-slice margins, so corners keep their radius when an Image
            // stretches the sprite.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        private static Font FindFont()
        {
            try
            {
                HashSet<string> installed = new HashSet<string>();
                // Collects installed OS font names so only present fonts are requested.
                Il2CppStringArray names = Font.GetOSInstalledFontNames();
                if (names != null)
                {
                    foreach (string n in names) installed.Add(n);
                }

                // Preferred fonts are tried in this order first.
                foreach (string preferred in new[] { "Arial", "Roboto", "Noto Sans", "Droid Sans", "Segoe UI", "Helvetica" })
                {
                    if (!installed.Contains(preferred)) continue;
                    Font font = Font.CreateDynamicFontFromOSFont(preferred, 32);
                    if (font != null) return font;
                }

                // Otherwise the first installed font that loads is used, in whatever order the set
                // yields.
                foreach (string any in installed)
                {
                    Font font = Font.CreateDynamicFontFromOSFont(any, 32);
                    if (font != null) return font;
                }
            }
            catch { }

            try
            {
                // Unity's built-in Arial is the last resort.
                Font builtin = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (builtin != null) return builtin;
            }
            catch { }

            // With no font found, labels keep their default font, since MakeRow only assigns a
            // non-null one.
            return null;
        }
    }
}
