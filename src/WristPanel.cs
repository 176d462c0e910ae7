/*
 * Builds and runs a world-space Unity canvas menu that follows one wrist, turns to face the head,
 * and is worked by a laser from the other hand. Each frame Update polls the message keyboard and
 * watches for the open gesture. It then places the panel and re-renders the current page when
 * dirty or every half second. Finally it hit-tests the pointer ray against the panel layout and
 * runs the row under the pointer when the trigger is clicked. Pages are functions that return a
 * title and rows; Push and Pop keep a stack of them, and Render maps the current page onto a fixed
 * pool of eight row views, adding scroll arrows when the page is too long. The canvas, sprites,
 * font and laser are built lazily on the first shown frame and kept across scene loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

namespace FavoritesMod
{
    /// <summary>
    /// A panel that floats beside one wrist and faces the head. The other hand points at it with
    /// a laser and clicks rows with the trigger. Hover only recolours row backgrounds and outline
    /// rings; text boxes keep a fixed position and size.
    /// </summary>
    internal sealed class WristPanel
    {
        /// <summary>
        /// Layout sizes are in canvas units and are shared by EnsureBuilt, which draws, and
        /// FindPointerTarget, which tests hits. If one changes without the other, the pointer lands
        /// on a different row from the one drawn under it.
        /// </summary>
        const float Width = 340f;
        const float RowWidth = 324f;
        const float RowHeight = 40f;
        const float HeaderHeight = 46f;
        const float CloseWidth = 52f;
        const float RowsTopPad = 6f;
        /// <summary>
        /// MaxRows matches the eight row views EnsureBuilt creates. The rows fill y from 52 to 372
        /// of the 380-unit height: 46 header, plus 6 padding, plus 8 × 40.
        /// </summary>
        const int MaxRows = 8;
        const float Height = 380f;

        /// <summary>
        /// With Settings.Scale at 1, the 340-unit width becomes 340 × 0.0005 = 0.17 m in the world.
        /// The gesture timings below are seconds, and HoldMaxSpeed is metres per second of the
        /// pointing hand.
        /// </summary>
        const float BaseScale = 0.0005f;
        const float DoubleTapWindow = 0.8f;
        const float TapCooldown = 1.5f;
        const float HoldSeconds = 1f;
        const float HoldMaxSpeed = 0.5f;

        // OpenGesture values.
        const int GestureHold = 0;
        const int GestureDoubleTap = 1;
        const int GestureOff = 2;

        /// <summary>
        /// MaxPointerDistance is in metres along the pointer ray. The hover codes are negative so
        /// they never collide with row indices, which start at 0.
        /// </summary>
        const float MaxPointerDistance = 2.5f;
        const int HoverNone = -2;
        const int HoverBack = -1;
        const int HoverClose = -3;

        /// <summary>
        /// These colours never change at runtime; only _theme and _themeHot are recomputed, every
        /// shown frame.
        /// </summary>
        static readonly Color Online = new Color(0.37f, 0.85f, 0.54f);
        static readonly Color Accent = new Color(0.37f, 0.82f, 0.91f);
        static readonly Color Yellow = new Color(0.95f, 0.78f, 0.36f);
        static readonly Color Gray = new Color(0.54f, 0.56f, 0.61f);
        static readonly Color Danger = new Color(0.94f, 0.42f, 0.42f);
        static readonly Color Plain = new Color(0.9f, 0.91f, 0.93f);
        static readonly Color PanelBg = new Color(0.06f, 0.07f, 0.09f, 0.94f);
        static readonly Color RowBg = new Color(0.115f, 0.125f, 0.153f, 0.95f);
        static readonly Color RowBgInfo = new Color(0.09f, 0.1f, 0.12f, 0.7f);
        static readonly Color RowBgHover = new Color(0.2f, 0.25f, 0.31f, 1f);
        static readonly Color CloseBg = new Color(0.25f, 0.1f, 0.1f, 0.95f);
        static readonly Color CloseBgHover = new Color(0.5f, 0.16f, 0.16f, 1f);

        // Panel frame, pointer visuals (laser and cursor dot) and call video.
        Image _panelRing;
        Image _panelBackground;
        static Sprite _sprPanel, _sprPanelRing, _sprRow, _sprRowRing, _sprDot;
        GameObject _laserGo;
        LineRenderer _line;
        Image _cursor;
        RawImage _callVideo;
        RawImage _localCallVideo;
        RectTransform _cursorRt;
        bool _pointerSourceLogged;
        /// <summary>
        /// Starting values only: UpdateTheme overwrites both before the canvas is first built.
        /// </summary>
        Color _theme = new Color(0.9f, 0.16f, 0.2f, 1f);
        Color _themeHot = new Color(1f, 0.38f, 0.38f, 1f);

        GameObject _root;
        RowView _header, _close;
        readonly List<RowView> _views = new List<RowView>();
        Font _font;

        /// <summary>
        /// _lastTap starts at -10 so that no first tap falls inside the 0.8 s double-tap window.
        /// _prevHandPos and _hasPrevHand hold the pointing hand's last position for the speed
        /// estimate, and _holdStart is -1 while no hold is running.
        /// </summary>
        float _lastTap = -10f;
        bool _tapNear;
        float _tapCooldownUntil;
        Vector3 _prevHandPos;
        bool _hasPrevHand;
        float _holdStart = -1f;

        /// <summary>
        /// _latchTarget is the last thing hovered, _latchSince is when the pointer settled on it,
        /// and _latchSeen is the last frame it was still under the pointer. Update uses them to
        /// accept a click that arrives just after the pointer slid off a row.
        /// </summary>
        int _latchTarget = HoverNone;
        float _latchSince, _latchSeen;

        /// <summary>
        /// Pages are stored as builder functions rather than built rows, so each Render reads live
        /// state. _history holds the pages behind the current one, and its count decides whether a
        /// back arrow is shown.
        /// </summary>
        Func<PageData> _page;
        readonly Stack<Func<PageData>> _history = new Stack<Func<PageData>>();
        string _title = "";
        int _scroll;
        /// <summary>
        /// _shown holds the rows currently placed in views; index i is drawn by _views[i] and is
        /// also the hover code FindPointerTarget returns for it.
        /// </summary>
        readonly List<Row> _shown = new List<Row>();
        /// <summary>
        /// _dirty forces a Render on the next shown frame; otherwise Render runs when
        /// Time.unscaledTime passes _nextRefresh, every 0.5 s.
        /// </summary>
        float _nextRefresh;
        bool _dirty = true;

        /// <summary>
        /// Set together by BeginCompose and cleared together by PollMessageKeyboard.
        /// </summary>
        FavoritePlayer _composeFor;
        TouchScreenKeyboard _messageKeyboard;

        public PanelSettings Settings { get; }
        public bool IsOpen { get; private set; }

        /// <summary>
        /// _visible mirrors whether _root is active. _hasPose false makes the next placed frame
        /// snap to the wrist instead of gliding from an old spot.
        /// </summary>
        bool _visible;
        bool _hasPose;
        Vector3 _pos;

        public WristPanel(PanelSettings settings)
        {
            Settings = settings;
            // Nothing is built here; the canvas appears on the first frame the panel is open and
            // the hands exist.
            _page = HomePage;
        }

        public void Update()
        {
            // Runs first and even while the panel is closed, so a message typed on the system
            // keyboard is still sent after the panel shuts.
            PollMessageKeyboard();
            try
            {
                // Any exception from the gesture check is swallowed, so the rest of the frame's
                // update still runs.
                CheckOpenGesture();
            }
            catch
            {
            }

            if (IsOpen && !Player.HandsExist)
            {
                // No wrist to follow: stay shut until the hands exist again.
                IsOpen = false;
            }

            if (!IsOpen)
            {
                SetVisible(false);
                return;
            }

            // The panel follows the wrist hand; the opposite hand is the one that points.
            var hand = Settings.LeftWrist ? Player.LeftHand : Player.RightHand;
            var head = Player.Head;
            if (hand == null || head == null)
            {
                SetVisible(false);
                return;
            }

            // Building happens lazily here, only once a hand and head are available to place the
            // panel.
            EnsureBuilt();
            if (_root == null)
            {
                return;
            }

            var handPos = hand.transform.position;
            var forearm = ForearmDirection(hand, head);

            // Recomputed every frame from where the hand ACTUALLY is: alongside the forearm,
            // facing the head, above it. Nothing about the panel is welded to the wrist.
            var toHead = Vector3.ProjectOnPlane(head.position - handPos, forearm);
            // When the head lies on the forearm's line, the projection collapses to zero; head.up
            // gives a usable direction instead.
            if (toHead.sqrMagnitude < 1e-6f)
            {
                toHead = head.up;
            }
            toHead.Normalize();
            // side is perpendicular to both the forearm and the head direction, so Settings.Side
            // slides the panel across its own width.
            var side = Vector3.Cross(forearm, toHead).normalized;
            // With Along, Up and Side all at 0, the panel sits 10 cm from the hand back toward the
            // elbow and 8 cm toward the head.
            var target = handPos - forearm * (0.1f + Settings.Along)
                         + toHead * (0.08f + Settings.Up)
                         + side * Settings.Side;

            if (!_hasPose)
            {
                _pos = target;
                _hasPose = true;
            }
            else
            {
                // Exponential smoothing that does not depend on frame rate. At 90 fps, dt ≈ 0.0111
                // and t ≈ 0.18, so the panel closes 18% of the remaining gap per frame; at 45 fps,
                // t ≈ 0.33. Both give the same motion over time.
                var t = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
                _pos = Vector3.Lerp(_pos, target, t);
            }

            var tr = _root.transform;
            tr.position = _pos;
            // Forward points from the head through the panel, the direction a world-space canvas
            // is read along. FindPointerTarget uses this forward as the plane normal.
            tr.rotation = Quaternion.LookRotation(_pos - head.position, head.up);
            // Scale is set every frame, so a new Settings.Scale shows at once.
            tr.localScale = Vector3.one * (BaseScale * Settings.Scale);

            SetVisible(true);

            // Theme colours are worked out and painted before Render, so labels and outlines use
            // this frame's colour.
            UpdateTheme();
            ApplyTheme();
            if (_dirty || Time.unscaledTime >= _nextRefresh)
            {
                Render();
                _dirty = false;
                _nextRefresh = Time.unscaledTime + 0.5f;
            }

            var hover = HoverNone;
            // A hand that holds something gets no laser, no cursor and no clicks for this frame.
            var pointerEmpty = HandEmpty(Settings.LeftWrist);
            bool havePointer = false;
            bool onPanel = false;
            Vector3 rayOrigin = default, rayDir = default, hitWorld = default;
            Vector2 cursorLocal = default;
            // Settings.LeftWrist is passed as the rightHand flag: a left-wrist panel is pointed at
            // by the right hand, and the reverse.
            if (pointerEmpty && GetPointerRay(head, Settings.LeftWrist, out rayOrigin, out rayDir))
            {
                havePointer = true;
                hover = FindPointerTarget(rayOrigin, rayDir, tr, out cursorLocal, out onPanel, out hitWorld);
            }
            UpdatePointerVisuals(havePointer, onPanel, rayOrigin, rayDir, hitWorld, cursorLocal);
            // ApplyHover writes background colours at their full alpha, so ApplyOpacity must run
            // after it to scale them again; swapped, the opacity setting would be lost every
            // frame.
            ApplyHover(hover);
            ApplyOpacity();

            var now = Time.unscaledTime;
            // Latch bookkeeping: a new target restarts _latchSince, and every frame on any target
            // refreshes _latchSeen.
            if (hover != HoverNone)
            {
                if (hover != _latchTarget)
                {
                    _latchTarget = hover;
                    _latchSince = now;
                }
                _latchSeen = now;
            }

            // The click is taken on the press frame only, and only with an empty pointing hand.
            if (pointerEmpty && ClickPressed(Settings.LeftWrist))
            {
                var clickTarget = hover;
                // Example: the pointer sits on row 3 from 10.00 s to 10.20 s, slips off, and the
                // trigger fires at 10.30 s. Since 0.10 < 0.25 and 0.20 > 0.08, row 3 runs. A row
                // merely swept across for under 0.08 s is never latched into a click.
                if (clickTarget == HoverNone && _latchTarget != HoverNone && now - _latchSeen < 0.25f
                    && _latchSeen - _latchSince > 0.08f)
                {
                    clickTarget = _latchTarget;
                }
                if (clickTarget != HoverNone)
                {
                    // Clearing the latch stops a second press from re-using the same stale target.
                    _latchTarget = HoverNone;
                    BuzzPointer();
                    Activate(clickTarget);
                }
            }

        }

        /// <summary>Forearm direction: from the hand's arm joint out to the wrist.</summary>
        static Vector3 ForearmDirection(Il2CppSLZ.Marrow.Hand hand, Transform head)
        {
            Transform armJoint = null;
            try
            {
                // The lower arm rigidbody's transform serves as the elbow end of the forearm; if
                // reaching it throws, the chest or the head's forward takes over.
                var rb = hand.physHand != null ? hand.physHand.rbLower : null;
                if (rb != null)
                {
                    armJoint = rb.transform;
                }
            }
            catch
            {
            }

            Vector3 raw;
            if (armJoint != null)
            {
                raw = hand.transform.position - armJoint.position;
            }
            else if (Player.Chest != null)
            {
                raw = hand.transform.position - Player.Chest.position;
            }
            else
            {
                raw = head.forward;
            }

            // A joint sitting exactly at the hand would give a zero vector and NaN when
            // normalised, so the head's forward is used instead.
            if (raw.sqrMagnitude < 1e-6f)
            {
                raw = head.forward;
            }

            return raw.normalized;
        }

        void SetVisible(bool show)
        {
            // No canvas yet: nothing can be toggled, and the pose is reset so the first show after
            // building snaps into place.
            if (_root == null)
            {
                _visible = false;
                _hasPose = false;
                return;
            }

            // Only a change of state does anything, so OnShown runs once per appearance and not
            // every frame.
            if (show == _visible)
            {
                return;
            }

            _visible = show;
            _root.SetActive(show);

            if (show)
            {
                OnShown();
            }
            else
            {
                // Hiding clears the pose and the latch: the next appearance snaps to the wrist,
                // and a target latched before hiding can't fire afterwards. The laser is not a
                // child of _root, so it needs hiding on its own.
                _hasPose = false;
                _latchTarget = HoverNone;
                HidePointerVisuals();
            }
        }

        /// <summary>Everything that is supposed to happen the instant the panel appears.</summary>
        void OnShown()
        {
            _dirty = true;

            // Refresh friend status when the panel appears if the last scan is stale.
            var main = Main.Instance;
            // A scan is started only when the old one is stale and none is already running, so
            // reopening the panel quickly does not stack scans.
            if (main != null && main.ScanIsStale && !main.IsScanning)
            {
                main.Scan();
            }
        }

        bool GetPointerRay(Transform head, bool rightHand, out Vector3 origin, out Vector3 dir)
        {
            origin = default;
            dir = default;

            var hand = rightHand ? Player.RightHand : Player.LeftHand;
            if (hand == null)
            {
                return false;
            }

            var forearm = ForearmDirection(hand, head);
            var handPos = hand.transform.position;

            // Prefer the game's own palm pointer: the controller rig holds, per hand, the
            // pointer's offset and rotation in the palm's frame.
            bool usedGamePointer = false;
            try
            {
                var rig = Player.ControllerRig;
                var parent = hand.palmPositionTransform;
                if (rig != null && parent != null)
                {
                    // The rig's pose is in palm space: the world start is the palm position plus
                    // the offset rotated by the palm, and the direction is forward turned by the
                    // palm rotation and then the pointer rotation.
                    var pointerOffset = rightHand ? rig.rPointerInPalmOffset : rig.lPointerInPalmOffset;
                    var start = parent.position + (parent.rotation * pointerOffset.position);
                    var pointerDir = (parent.rotation * pointerOffset.rotation) * Vector3.forward;
                    if (pointerDir.sqrMagnitude > 1e-6f)
                    {
                        pointerDir.Normalize();
                        // Sanity checks against stale/odd data: the pointer should leave FROM the
                        // hand, roughly along the forearm, and stay near it.
                        if (Vector3.Dot(pointerDir, forearm) > 0.3f && (start - handPos).sqrMagnitude < 0.16f)
                        {
                            origin = start;
                            dir = pointerDir;
                            usedGamePointer = true;
                        }
                    }
                }
            }
            catch
            {
            }

            // Logged once per panel instance, on the first pointer ray, to record which source is
            // in use.
            if (!_pointerSourceLogged)
            {
                _pointerSourceLogged = true;
                MelonLogger.Msg(usedGamePointer
                    ? "Wrist panel pointer: using the game's palm pointer."
                    : "Wrist panel pointer: game pointer unavailable, using the hand fallback.");
            }

            if (!usedGamePointer)
            {
                // Fallback: a ray along the forearm, starting just past the hand, shifted by
                // the configured nudges.
                dir = forearm;
                origin = handPos + (forearm * 0.08f);
                // The nudge "up" is world up flattened against the ray. A ray pointing nearly
                // straight up or down leaves almost nothing, so the head's up is used.
                var up = Vector3.ProjectOnPlane(Vector3.up, dir);
                if (up.sqrMagnitude < 1e-4f)
                {
                    up = head.up;
                }
                up.Normalize();
                origin += up * Settings.PointerNudgeUp + dir * Settings.PointerNudgeAhead;
                return true;
            }

            // Shift the game's ray start up and ahead by the configured nudges.
            var toward = Vector3.ProjectOnPlane(Vector3.up, dir);
            if (toward.sqrMagnitude < 1e-4f)
            {
                toward = head.up;
            }
            toward.Normalize();
            origin += (toward * Settings.PointerNudgeUp) + (dir * Settings.PointerNudgeAhead);

            return true;
        }

        /// <returns>
        /// The row/header/close target the pointer ray actually lands on, plus where to draw
        /// the cursor dot. A ray that misses the panel entirely matches nothing at all
        /// (returns HoverNone) and gets no cursor.
        /// </returns>
        int FindPointerTarget(Vector3 origin, Vector3 dir, Transform panel, out Vector2 localPos, out bool onPanel, out Vector3 hitWorld)
        {
            localPos = default;
            onPanel = false;
            hitWorld = default;

            // The plane normal is the panel's forward, which points away from the head. denom is
            // the cosine between ray and normal; below 0.05 (about 87°), rays nearly parallel to
            // the panel or pointing back toward the head are rejected before they can produce huge
            // t values.
            var normal = panel.forward;
            var denom = Vector3.Dot(dir, normal);
            if (denom < 0.05f)
            {
                return HoverNone;
            }

            // Both ray paths in GetPointerRay give a unit direction, so t is the distance in
            // metres from the ray start to the panel plane.
            var t = Vector3.Dot(panel.position - origin, normal) / denom;
            if (t <= 0f || t > MaxPointerDistance)
            {
                return HoverNone;
            }

            hitWorld = origin + (dir * t);
            // InverseTransformPoint undoes the root's scale and rotation, giving canvas units with
            // the origin at the panel centre and y pointing up.
            var lp = panel.InverseTransformPoint(hitWorld);

            // ±170 is half of Width, so the bounds match the backdrop exactly.
            const float left = -Width * 0.5f;
            const float right = Width * 0.5f;
            float top = Height * 0.5f;
            // y is measured downward from the top edge: 0 at the top, 380 at the bottom.
            float y = top - lp.y;

            if (lp.x < left || lp.x > right || y < 0f || y > Height)
            {
                return HoverNone;
            }

            onPanel = true;
            localPos = new Vector2(lp.x, lp.y);

            // In the header strip, back spans x from -162 to 104 and close from 110 to 162 (see
            // EnsureBuilt), so x = 110 is the split; the small gap counts as back.
            if (y < HeaderHeight)
            {
                // Close sits right of x=110, back to the left of it.
                return lp.x > 110f ? HoverClose : HoverBack;
            }

            var rowsTopEdge = HeaderHeight + RowsTopPad;
            // Example: y = 135 gives (135 - 52) / 40 = 2.07, which is row 2. Indices past the rows
            // currently shown match nothing, so empty slots at the bottom are dead, and so is the
            // pad above the first row, which floors to -1.
            int index = (int)Math.Floor((y - rowsTopEdge) / RowHeight);
            if (index < 0 || index >= _shown.Count)
            {
                return HoverNone;
            }

            return index;
        }

        void UpdatePointerVisuals(bool havePointer, bool onPanel, Vector3 origin, Vector3 dir, Vector3 hit, Vector2 cursorLocal)
        {
            if (_line != null)
            {
                if (havePointer)
                {
                    _line.enabled = true;
                    // The laser is in world space, so its points are set in world coordinates
                    // every frame.
                    _line.SetPosition(0, origin);
                    // Ends at the hit point on the panel, otherwise half a metre out.
                    _line.SetPosition(1, onPanel ? hit : origin + (dir * 0.5f));
                }
                else
                {
                    _line.enabled = false;
                }
            }

            if (_cursor != null)
            {
                // Off the panel the laser stays the indicator, instead of a dot
                // stranded next to the panel.
                bool show = havePointer && onPanel;
                // SetActive is only called on a change, avoiding needless activation churn each
                // frame.
                if (_cursor.gameObject.activeSelf != show)
                {
                    _cursor.gameObject.SetActive(show);
                }

                if (show)
                {
                    // The hit test's local x, y are used directly as anchored position, since the
                    // cursor is a centre-anchored child of the root.
                    _cursorRt.anchoredPosition = cursorLocal;
                }
            }
        }

        void HidePointerVisuals()
        {
            if (_line != null)
            {
                _line.enabled = false;
            }

            if (_cursor != null && _cursor.gameObject.activeSelf)
            {
                _cursor.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The pointer hand only works the panel while it holds nothing, so a trigger pull on a
        /// held item never presses a row.
        /// </summary>
        static bool HandEmpty(bool rightHand)
        {
            // A failed lookup counts as a full hand, which turns pointing off rather than risking
            // a stray click.
            try
            {
                var hand = rightHand ? Player.RightHand : Player.LeftHand;
                return hand != null && Player.GetObjectInHand(hand) == null;
            }
            catch
            {
                return false;
            }
        }

        static bool ClickPressed(bool rightHand)
        {
            try
            {
                // The flag picks the pointing controller. On the left controller the A button also
                // counts as a click; on the right, only the trigger does.
                var controller = rightHand ? Player.RightController : Player.LeftController;
                if (controller == null)
                {
                    return false;
                }

                // Trigger is the primary interaction button on both controllers.
                return controller.GetPrimaryInteractionButtonDown()
                       || (!rightHand && controller.GetAButtonDown());
            }
            catch
            {
                return false;
            }
        }

        void BuzzPointer()
        {
            try
            {
                // The buzz goes to the pointing hand's controller, the one opposite the wrist.
                // Gesture opens call this too, so the touching hand feels it.
                var controller = Settings.LeftWrist ? Player.RightController : Player.LeftController;
                if (controller != null)
                {
                    controller.Haptic(0.3f);
                }
            }
            catch
            {
            }
        }

        void Activate(int hover)
        {
            try
            {
                // Negative codes are the header buttons; anything else is an index into _shown.
                if (hover == HoverClose)
                {
                    Close();
                    return;
                }

                if (hover == HoverBack)
                {
                    Pop();
                    return;
                }

                // Rows without an action only get the buzz and a refresh. Marking dirty makes
                // whatever the action changed show on the next frame. Exceptions are logged and
                // swallowed, so a failing action never stops the panel update.
                _shown[hover].OnSelect?.Invoke();
                _dirty = true;
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Wrist panel action failed: {ex}");
            }
        }

        public void Toggle()
        {
            // Opens or closes directly, whatever the gesture setting, so the panel can be reached
            // even with gestures off.
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        void Open()
        {
            // Only the flags change here; the next Update places, builds and shows the panel.
            IsOpen = true;
            _dirty = true;
            Main.Notify("Wrist panel open. Point at the red X to close it.");
        }

        void Close()
        {
            IsOpen = false;
            // Hidden at once instead of waiting for the next Update, so the laser and cursor
            // disappear on the click that closed it.
            SetVisible(false);
            Main.Notify("Wrist panel closed. " + OpenHint());
        }

        string WristSide => Settings.LeftWrist ? "left" : "right";
        string PointerSide => Settings.LeftWrist ? "right" : "left";

        string OpenHint()
        {
            switch (Settings.OpenGesture)
            {
                case GestureHold:
                    return $"Hold your {PointerSide} hand on your {WristSide} wrist for a second to open it.";
                case GestureDoubleTap:
                    return $"Tap your {WristSide} wrist twice with your {PointerSide} hand to open it.";
                default:
                    return "Open it from BoneMenu, then Fusion Favorites.";
            }
        }

        void ResetGesture()
        {
            // Clearing _hasPrevHand stops the next speed reading from spanning a gap in tracking,
            // which would give a false, huge or tiny speed.
            _tapNear = false;
            _holdStart = -1f;
            _hasPrevHand = false;
        }

        /// <summary>
        /// Opening gestures (empty hands, per the Settings gesture picker):
        ///  - Hold-to-open: the pointer hand rests on the wrist, nearly still, for a second.
        ///  - Double-tap: the pointer hand enters the wrist zone twice within the tap window.
        /// Only checked while the panel is closed.
        /// </summary>
        void CheckOpenGesture()
        {
            // The gesture is ignored while open, when turned off, or without hands, and its
            // half-finished state is dropped so it can't complete later.
            if (IsOpen || Settings.OpenGesture == GestureOff || !Player.HandsExist)
            {
                ResetGesture();
                return;
            }

            // "hand" is the pointing hand, "wrist" the hand the panel belongs to. The touch
            // spot sits 10cm back from that hand along its forearm.
            var hand = Settings.LeftWrist ? Player.RightHand : Player.LeftHand;
            var wrist = Settings.LeftWrist ? Player.LeftHand : Player.RightHand;
            var head = Player.Head;
            if (hand == null || wrist == null || head == null)
            {
                ResetGesture();
                return;
            }

            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            // Speed is the pointing hand's travel since the last checked frame. Example: 0.004 m
            // in 0.0111 s is 0.36 m/s, under the 0.5 m/s hold limit.
            var handPos = hand.transform.position;
            float speed = 0f;
            if (_hasPrevHand && dt > 0.00001f)
            {
                speed = (handPos - _prevHandPos).magnitude / dt;
            }
            _prevHandPos = handPos;
            _hasPrevHand = true;

            var gesturePos = wrist.transform.position - ForearmDirection(wrist, head) * 0.1f;
            // TapRadius is the radius, in metres, of the sphere around the touch spot.
            bool near = Vector3.Distance(handPos, gesturePos) < Settings.TapRadius;
            bool handsEmpty;
            try
            {
                // Both hands must be empty; if either lookup throws, the gesture is treated as
                // blocked.
                handsEmpty = Player.GetObjectInHand(hand) == null && Player.GetObjectInHand(wrist) == null;
            }
            catch
            {
                handsEmpty = false;
            }

            // During the 1.5 s after an open, _tapNear is still tracked, so a hand left resting in
            // the zone is not counted as a fresh entry when the cooldown ends. The hold timer is
            // also kept from starting.
            if (now < _tapCooldownUntil)
            {
                _tapNear = near;
                _holdStart = -1f;
                return;
            }

            if (Settings.OpenGesture == GestureHold)
            {
                if (near && handsEmpty && speed < HoldMaxSpeed)
                {
                    // The first qualifying frame stamps the start, and the panel opens once a full
                    // second has passed. Any frame that is out of the zone, holding something or
                    // too fast resets the timer.
                    if (_holdStart < 0f)
                    {
                        _holdStart = now;
                    }
                    else if (now - _holdStart >= HoldSeconds)
                    {
                        _holdStart = -1f;
                        _tapCooldownUntil = now + TapCooldown;
                        BuzzPointer();
                        Open();
                    }
                }
                else
                {
                    _holdStart = -1f;
                }

                return;
            }

            // A tap is only the step from outside the zone to inside it; staying inside never
            // repeats.
            bool entered = near && !_tapNear;
            _tapNear = near;
            if (!entered)
            {
                return;
            }

            if (!handsEmpty)
            {
                // Holding something: the wrist is busy, not the gesture.
                _lastTap = -10f;
                return;
            }

            // Example: entries at 5.0 s and 5.6 s are 0.6 ≤ 0.8 apart, so the panel opens. Entries
            // at 5.0 s and 6.0 s are not; the second becomes the new first tap.
            if (now - _lastTap <= DoubleTapWindow)
            {
                _lastTap = -10f;
                _tapCooldownUntil = now + TapCooldown;
                BuzzPointer();
                Open();
            }
            else
            {
                _lastTap = now;
            }
        }

        void UpdateTheme()
        {
            float hue = Settings.ThemeHue;
            float sat = Settings.ThemeSat;
            float val = Settings.ThemeVal;

            if (Settings.Rainbow)
            {
                // RainbowSpeed is hue cycles per second: at 0.1 the colour goes all the way round
                // every 10 s.
                hue = Mathf.Repeat(Time.unscaledTime * Settings.RainbowSpeed, 1f);
                // Rainbow wants colors, not pastels.
                sat = Mathf.Max(sat, 0.75f);
                val = Mathf.Max(val, 0.9f);
            }

            // Repeat and clamp keep out-of-range stored settings valid for HSVToRGB. The hot
            // colour is the theme moved 35% toward white.
            _theme = Color.HSVToRGB(Mathf.Repeat(hue, 1f), Mathf.Clamp01(sat), Mathf.Clamp01(val));
            _themeHot = Color.Lerp(_theme, Color.white, 0.35f);
        }

        /// <summary>
        /// Repaints the theme-colored bits sitting outside the shared colour constants: the panel
        /// outline, the cursor, the header, and the laser. Everything re-tints every frame so a
        /// rainbow can actually move.
        /// </summary>
        void ApplyTheme()
        {
            if (_panelRing != null)
            {
                _panelRing.color = _theme;
            }
            if (_cursor != null)
            {
                _cursor.color = _theme;
            }
            if (_header != null)
            {
                _header.Label.color = _theme;
            }
            if (_line != null)
            {
                // The laser fades from 0.9 alpha at the hand to 0.15 at its far end.
                _line.startColor = new Color(_theme.r, _theme.g, _theme.b, 0.9f);
                _line.endColor = new Color(_theme.r, _theme.g, _theme.b, 0.15f);
            }
        }

        void ApplyOpacity()
        {
            // The lower clamp keeps the panel from vanishing: at op 0.15 the backdrop alpha is
            // 0.94 × 0.15 ≈ 0.14.
            float op = Mathf.Clamp(Settings.Opacity, 0.15f, 1f);

            if (_panelBackground != null)
            {
                var bg = _panelBackground.color;
                bg.a = PanelBg.a * op;
                _panelBackground.color = bg;
            }

            if (_header != null)
            {
                var bg = _header.Bg.color;
                bg.a = RowBg.a * op;
                _header.Bg.color = bg;
            }

            if (_close != null)
            {
                var bg = _close.Bg.color;
                bg.a = CloseBg.a * op;
                _close.Bg.color = bg;
            }

            // Only views holding a row are touched; the others are inactive.
            for (int i = 0; i < _views.Count && i < _shown.Count; i++)
            {
                var bg = _views[i].Bg.color;
                // Info rows stay fainter than action rows.
                bg.a = (_shown[i].OnSelect != null ? RowBg.a : RowBgInfo.a) * op;
                _views[i].Bg.color = bg;
            }
        }

        void Push(Func<PageData> next)
        {
            // The page being left goes onto the stack, so Pop returns to it. The new page always
            // starts scrolled to the top.
            _history.Push(_page);
            _page = next;
            _scroll = 0;
            _dirty = true;
        }

        void Pop()
        {
            // Home has nothing behind it, so a back click there does nothing.
            if (_history.Count == 0)
            {
                return;
            }
            _page = _history.Pop();
            _scroll = 0;
            _dirty = true;
        }

        PageData HomePage()
        {
            var main = Main.Instance;
            var totalFavorites = FavoritesStore.Favorites.Count;
            // Eight base rows, which exactly fill MaxRows; any extra row added below pushes the
            // page into scrolling.
            var rows = new List<Row>
            {
                new Row(main.IsScanning
                    ? "Scanning..."
                    : $"Scan for friends ({main.Status.Count}/{totalFavorites} online)", Online, () => main.Scan()),
                new Row($"My favorites ({totalFavorites})", Yellow, () => Push(FavoritesPage)),
                new Row("Messages", Accent, () => Push(MessagesPage)),
                new Row("Add from this lobby", Plain, () => Push(AddPage)),
                new Row("Recently met", Plain, () => Push(RecentPage)),
                new Row("Invite friends (lobby code)", Plain, () => Push(InvitePage)),
                new Row("Settings", Plain, () => Push(SettingsPage)),
                new Row("Layer: " + Or(FusionBridge.CurrentLayerName, "not connected"), Gray)
            };

            // Insertion order example with an invite, a call, a moved friend and two waits:
            // [invite, wait2, wait1, moved, call, scan, ...]. With no invite, index 1 lands just
            // under the scan row.
            if (LobbyInviteSystem.HasPending)
            {
                rows.Insert(0, new Row($"LOBBY INVITE from {LobbyInviteSystem.SenderName}", Yellow, () => Push(LobbyInvitePage)));
            }

            if (CallSystem.InCall)
            {
                rows.Insert(1, new Row($"{CallSystem.Status}: {CallSystem.PeerName} (open call controls)", Accent,
                    () => Push(CallPage)));
            }

            if (main.FollowMoved != null)
            {
                var moved = main.FollowMoved;
                rows.Insert(1, new Row(moved.Name + " moved lobbies - join", Yellow, () =>
                {
                    main.ClearFollowMoved();
                    FusionBridge.TryJoin(moved, Main.NotifyImportant, Main.Notify);
                }));
            }

            foreach (var w in main.WaitEntries)
            {
                var fav = w.Fav;
                rows.Insert(1, new Row("Waiting: " + fav.Name + " (tap to cancel)", Yellow, () => main.CancelWait(fav)));
            }

            return new PageData { Title = "Fusion Favorites", Rows = rows };
        }

        PageData FavoritesPage()
        {
            var main = Main.Instance;
            var rows = new List<Row>();
            // Online favourites come first, then important ones, then by name. ToList takes a
            // snapshot before rows are built.
            foreach (var fav in FavoritesStore.Favorites
                         .OrderByDescending(f => main.Status.ContainsKey(f.PlayerId))
                         .ThenByDescending(f => f.Important)
                         .ThenBy(f => f.Name)
                         .ToList())
            {
                var captured = fav;
                var online = main.Status.TryGetValue(fav.PlayerId, out var status);
                // An online friend shows their level name, or "online" if it is blank.
                string label = online ? fav.Name + " - " + Or(status.Level, "online") : fav.Name;
                if (fav.Important)
                {
                    label = "* " + label;
                }

                rows.Add(new Row(label, online ? Online : Gray, () => Push(() => ProfilePage(captured))));
            }
            if (rows.Count == 0)
            {
                rows.Add(new Row("No favorites yet", Gray));
            }

            return new PageData { Title = "My favorites", Rows = rows };
        }

        PageData MessagesPage()
        {
            var rows = new List<Row>();
            if (CallSystem.HasIncomingCall)
            {
                rows.Add(new Row("Incoming call from " + CallSystem.PeerName + " • tap to answer", Yellow, () => Push(CallPage)));
            }
            // Conversations sort by their latest message time; favourites with no messages get
            // DateTime.MinValue and fall to the end, ordered by name.
            var friends = FavoritesStore.Favorites
                .OrderByDescending(f => MessengerStore.Latest(f.PlayerId) ?? DateTime.MinValue)
                .ThenBy(f => f.Name)
                .ToList();
            if (friends.Count == 0)
            {
                rows.Add(new Row("Add a favorite to start chatting", Gray));
            }

            foreach (var friend in friends)
            {
                var captured = friend;
                var last = MessengerStore.For(friend.PlayerId).LastOrDefault();
                // Previews over 27 characters are cut to 27 plus an ellipsis, keeping rows on one
                // line at full font size.
                string preview = last == null ? "No messages yet" : (last.Mine ? "You: " : "") + last.Text;
                if (preview.Length > 27)
                {
                    preview = preview.Substring(0, 27) + "…";
                }
                // A filled dot marks a friend on an EOS layer. Such rows are green when EOS direct
                // messages can be sent right now, accent-coloured when they can't, and gray for
                // any other layer.
                bool eligible = FusionBridge.IsEosNetworkLayer(friend.NetworkLayer);
                var color = !eligible
                    ? Gray
                    : FusionBridge.CanSendEosDirectMessages ? Online : Accent;
                rows.Add(new Row((eligible ? "● " : "○ ") + friend.Name + "  " + preview, color, () => Push(() => ConversationPage(captured))));
            }

            // Conversations with people who are not favourites get a stand-alone entry. Each gets
            // a throwaway FavoritePlayer built from the stored name and id and the current layer
            // name.
            var favoriteIds = new HashSet<string>(friends.Select(f => f.PlayerId));
            foreach (var latest in MessengerStore.LatestConversations().Where(m => !favoriteIds.Contains(m.PlayerId)))
            {
                var friend = new FavoritePlayer
                {
                    Name = latest.PlayerName,
                    PlayerId = latest.PlayerId,
                    NetworkLayer = FusionBridge.CurrentLayerName
                };
                string preview = (latest.Mine ? "You: " : "") + latest.Text;
                if (preview.Length > 27)
                {
                    preview = preview.Substring(0, 27) + "…";
                }
                rows.Add(new Row(friend.Name + "  " + preview, Accent, () => Push(() => ConversationPage(friend))));
            }

            rows.Add(new Row(
                FusionBridge.CanSendEosDirectMessages
                    ? "EOS P2P • friend must be online to receive"
                    : "Messages queue here until you log in to EOS",
                Gray));

            return new PageData { Title = "Messages", Rows = rows };
        }

        PageData ConversationPage(FavoritePlayer friend)
        {
            var rows = new List<Row>();
            if (CallSystem.HasIncomingCall)
            {
                rows.Add(new Row("Incoming call from " + CallSystem.PeerName + " • answer", Yellow, () => Push(CallPage)));
            }
            var conversation = MessengerStore.For(friend.PlayerId);
            // Only the last five messages are shown, keeping room for the call and compose rows
            // within one page.
            foreach (var message in conversation.TakeLast(5))
            {
                // A delivery tag appears only on your own messages, and only when the status is
                // set and is not "Delivered".
                string delivery = message.Mine && !string.IsNullOrEmpty(message.DeliveryStatus)
                    && message.DeliveryStatus != "Delivered"
                    ? " [" + message.DeliveryStatus + "]" : "";
                var prefix = (message.Mine ? "You" : friend.Name) + delivery + ": ";
                var text = prefix + message.Text;
                if (text.Length > 43)
                {
                    text = text.Substring(0, 43) + "…";
                }
                rows.Add(new Row(text, message.Mine ? Accent : Plain));
            }
            if (conversation.Count == 0)
            {
                rows.Add(new Row("Start chatting with " + friend.Name, Gray));
            }

            // "Call" is offered only while no call is running. During a call, only the matching
            // peer's page links to the controls, matched by display name.
            if (!CallSystem.InCall)
            {
                rows.Add(new Row("Call " + friend.Name, Accent, () => CallSystem.StartCall(friend)));
            }
            else if (CallSystem.PeerName == friend.Name)
            {
                rows.Add(new Row("Open call controls", Accent, () => Push(CallPage)));
            }

            bool canMessage = FusionBridge.IsEosNetworkLayer(friend.NetworkLayer);
            // On a non-EOS layer the compose row stays as an info row with no action.
            rows.Add(new Row(canMessage ? "Write a message..." : "Messaging requires an EOS friend ID",
                canMessage ? Online : Gray, canMessage ? () => BeginCompose(friend) : (Action?)null));
            rows.Add(new Row(FusionBridge.CanSendEosDirectMessages
                ? "EOS P2P • delivery receipt confirms arrival"
                : "Queued on this device until EOS reconnects", Gray));
            return new PageData { Title = friend.Name, Rows = rows };
        }

        PageData CallPage()
        {
            var rows = new List<Row>();
            // Without a call, the page explains itself and returns early. The three branches below
            // cover ringing in, waiting for an answer, and live.
            if (!CallSystem.InCall)
            {
                rows.Add(new Row("No active call", Gray));
                rows.Add(new Row("Start a call from a friend's messages", Gray));
                return new PageData { Title = "Call", Rows = rows };
            }

            rows.Add(new Row(CallSystem.Status + " with " + CallSystem.PeerName, Accent));
            if (CallSystem.HasIncomingCall)
            {
                rows.Add(new Row("Answer call", Online, () => CallSystem.AcceptIncoming()));
                rows.Add(new Row("Decline", Danger, () => CallSystem.DeclineIncoming()));
            }
            else if (!CallSystem.Active)
            {
                rows.Add(new Row("Waiting for answer…", Gray));
                rows.Add(new Row("Cancel call", Danger, () => CallSystem.HangUp()));
            }
            else
            {
                rows.Add(new Row("Voice: mic + call audio", Online));
                rows.Add(new Row(CallSystem.CameraEnabled ? "Camera: on (tap to stop)" : "Camera: off (tap to start)",
                    CallSystem.CameraEnabled ? Yellow : Plain, () => CallSystem.ToggleCamera()));
                rows.Add(new Row(CallSystem.RemoteCameraEnabled ? "Friend's camera: on" : "Friend's camera: off", Gray));
                rows.Add(new Row("Hang up", Danger, () => CallSystem.HangUp()));
            }
            return new PageData { Title = "Call", Rows = rows };
        }

        void BeginCompose(FavoritePlayer friend)
        {
            try
            {
                _composeFor = friend;
                // The keyboard is not read here; PollMessageKeyboard checks it every frame from
                // Update until it is done or cancelled.
                _messageKeyboard = TouchScreenKeyboard.Open(
                    "",
                    TouchScreenKeyboardType.Default,
                    autocorrection: false,
                    multiline: true,
                    secure: false,
                    alert: false,
                    textPlaceholder: "Message (up to 500 characters)",
                    characterLimit: 500);
                // A null keyboard means the platform gave none, so the compose target is dropped
                // at once.
                if (_messageKeyboard == null)
                {
                    _composeFor = null;
                    Main.Notify("The system keyboard isn't available on this device.");
                }
            }
            catch (Exception ex)
            {
                _composeFor = null;
                Main.Notify("Couldn't open keyboard: " + ex.Message);
            }
        }

        void PollMessageKeyboard()
        {
            if (_messageKeyboard == null || _composeFor == null)
            {
                return;
            }

            // Cancelling drops both fields, so nothing is sent.
            if (_messageKeyboard.status == TouchScreenKeyboard.Status.Canceled)
            {
                _messageKeyboard = null;
                _composeFor = null;
                return;
            }

            if (_messageKeyboard.status != TouchScreenKeyboard.Status.Done)
            {
                return;
            }

            // The recipient is captured before the fields are cleared, so the send goes to the
            // friend chosen when the keyboard opened. The receipt text is shown whichever way Send
            // returns.
            string text = _messageKeyboard.text;
            var recipient = _composeFor;
            _messageKeyboard = null;
            _composeFor = null;
            Messenger.Send(recipient, text, out string receipt);
            Main.Notify(receipt);
            _dirty = true;
        }

        PageData AddPage()
        {
            var rows = new List<Row>();
            List<LobbyPlayer> players;
            try
            {
                // Any failure reading the lobby is treated as an empty lobby.
                players = FusionBridge.GetPlayersInCurrentLobby();
            }
            catch
            {
                players = new List<LobbyPlayer>();
            }

            if (players.Count == 0)
            {
                rows.Add(new Row("Nobody else here", Gray));
            }

            foreach (var player in players)
            {
                var captured = player;
                // A player counts as saved only when both the player id and the network layer
                // match.
                bool already = FavoritesStore.Favorites.Any(f =>
                    f.PlayerId == captured.PlayerId && f.NetworkLayer == captured.NetworkLayer);
                rows.Add(new Row(
                    already ? captured.Name + " (saved)" : "Add " + captured.Name,
                    already ? Gray : Online,
                    () =>
                    {
                        Main.Notify(FavoritesStore.Add(captured) ? "Added " + captured.Name : captured.Name + " was already saved");
                        Main.Instance.RefreshPages();
                    }));
            }

            return new PageData { Title = "Add from lobby", Rows = rows };
        }

        PageData InvitePage()
        {
            string code = FusionBridge.GetLobbyCode();
            bool haveCode = !string.IsNullOrWhiteSpace(code);
            // The copy row is left out on Android and when there is no code.
            bool canCopy = haveCode && Application.platform != RuntimePlatform.Android;
            var rows = new List<Row>
            {
                new Row(haveCode ? "Your code: " + code : "No code yet: join or host a lobby", haveCode ? _theme : Gray)
            };

            if (canCopy)
            {
                rows.Add(new Row("Copy code", Online, () => Main.CopyLobbyCode()));
            }

            rows.Add(new Row("New code (host only)", Yellow, () => Main.NewLobbyCode()));
            rows.Add(new Row("Tell a friend this code. They can use it with Fusion's join-by-code.", Gray));
            rows.Add(new Row("Friends with this mod can also join you from their list if your lobby is public.", Gray));

            return new PageData { Title = "Invite friends", Rows = rows };
        }

        PageData LobbyInvitePage()
        {
            var rows = new List<Row>();
            // The page re-checks on every render, so an invite that expires while open turns into
            // a notice.
            if (!LobbyInviteSystem.HasPending)
            {
                rows.Add(new Row("This lobby invite expired or was handled", Gray));
            }
            else
            {
                rows.Add(new Row(LobbyInviteSystem.SenderName + " invited you to their lobby", Yellow));
                rows.Add(new Row("Accept • join their lobby", Online, () =>
                {
                    // After accepting or declining, Pop returns to the page that opened the
                    // invite.
                    LobbyInviteSystem.Accept();
                    Pop();
                }));
                rows.Add(new Row("Decline invite", Danger, () =>
                {
                    LobbyInviteSystem.Decline();
                    Pop();
                }));
                rows.Add(new Row("Invite expires after 2 minutes", Gray));
            }

            return new PageData { Title = "Lobby invite", Rows = rows };
        }

        PageData RecentPage()
        {
            var rows = new List<Row>();
            foreach (var recent in RecentPlayersStore.Players.OrderByDescending(p => p.LastMet).ToList())
            {
                var captured = recent;
                // saved is worked out when the page is built. If a render happens between build
                // and click, the row's action reflects the state at that build.
                bool saved = FavoritesStore.Favorites.Any(f =>
                    f.PlayerId == captured.PlayerId && f.NetworkLayer == captured.NetworkLayer);
                rows.Add(new Row(
                    saved ? captured.Name + " (saved)" : "Add " + captured.Name,
                    saved ? Gray : Online,
                    () =>
                    {
                        if (!saved)
                        {
                            RecentPlayersStore.AddToFavorites(captured);
                        }
                        Main.Notify(saved ? captured.Name + " is already saved" : "Added " + captured.Name);
                        Main.Instance.RefreshPages();
                        _dirty = true;
                    }));
            }
            if (rows.Count == 0)
            {
                rows.Add(new Row("No recent players yet", Gray));
            }

            return new PageData { Title = "Recently met", Rows = rows };
        }

        PageData ProfilePage(FavoritePlayer fav)
        {
            var main = Main.Instance;
            var online = main.Status.TryGetValue(fav.PlayerId, out var status);
            var rows = new List<Row>();

            bool canMessage = FusionBridge.IsEosNetworkLayer(fav.NetworkLayer);
            rows.Add(new Row(canMessage ? "Open messages" : "Message (EOS ID required)", canMessage ? Accent : Gray,
                canMessage ? () => Push(() => ConversationPage(fav)) : (Action?)null));

            // Invites need all three conditions: in a server, EOS direct messages available, and
            // the friend on an EOS layer.
            bool sendable = FusionBridge.IsInServer() && FusionBridge.CanSendEosDirectMessages && canMessage;
            rows.Add(new Row(sendable ? "Invite to my current lobby" : "Lobby invite (join a lobby on EOS first)",
                sendable ? Online : Gray, sendable ? () => LobbyInviteSystem.Send(fav) : (Action?)null));

            if (online)
            {
                // A full lobby offers waiting instead of joining; the row flips between start and
                // cancel based on main.IsWaiting.
                if (status.Full)
                {
                    rows.Add(new Row($"Lobby full ({status.Players}/{status.MaxPlayers})", Danger));
                    if (main.IsWaiting(fav))
                    {
                        rows.Add(new Row("Waiting for a spot... tap to cancel", Yellow, () => main.CancelWait(fav)));
                    }
                    else
                    {
                        rows.Add(new Row("Wait for a spot", Yellow, () => main.StartWait(fav)));
                    }
                }
                else
                {
                    rows.Add(new Row("Join lobby", Online, () => FusionBridge.TryJoin(fav, Main.NotifyImportant, Main.Notify)));
                }
                rows.Add(new Row("Map: " + Or(status.Level, "unknown"), Accent));
                if (!string.IsNullOrEmpty(status.Gamemode))
                {
                    rows.Add(new Row("Mode: " + status.Gamemode, Plain));
                }
                rows.Add(new Row("Lobby: " + Or(status.LobbyName, "unnamed"), Plain));
                rows.Add(new Row($"Host: {Or(status.HostName, "?")} ({status.Players}/{status.MaxPlayers})", Plain));
                rows.Add(new Row($"{Or(status.Privacy, "?")} | voice {OnOff(status.Voice)}", Plain));
                rows.Add(new Row($"mortality {OnOff(status.Mortality)} | fire {OnOff(status.FriendlyFire)}", Plain));
                if (status.PlayerNames.Count > 0)
                {
                    // Example: six names show as "a, b, c, d +2".
                    var names = string.Join(", ", status.PlayerNames.Take(4));
                    if (status.PlayerNames.Count > 4)
                    {
                        names += $" +{status.PlayerNames.Count - 4}";
                    }
                    rows.Add(new Row("In lobby: " + names, Gray));
                }
                rows.Add(new Row("Scanned " + Main.Ago(status.ScannedAt), Gray));
            }
            else
            {
                rows.Add(new Row("Not in a public lobby", Gray));
                if (fav.LastSeen != null)
                {
                    var where = string.IsNullOrEmpty(fav.LastLevel) ? "" : " on " + fav.LastLevel;
                    rows.Add(new Row("Last seen " + Main.Ago(fav.LastSeen.Value) + where, Gray));
                }
                rows.Add(new Row("Try to join anyway", Plain, () => FusionBridge.TryJoin(fav, Main.NotifyImportant, Main.Notify)));
                rows.Add(new Row("Scan again", Online, () => main.Scan()));
            }

            rows.Add(new Row("Invite: show my lobby code", Plain, () => Push(InvitePage)));
            rows.Add(new Row(fav.Important ? "Important: on (tap to turn off)" : "Mark as important",
                fav.Important ? Yellow : Plain, () => main.ToggleImportant(fav)));
            if (!string.IsNullOrEmpty(fav.Note))
            {
                rows.Add(new Row("Note: " + fav.Note, Yellow));
            }
            // Removal also drops the friend's online status and any wait for their lobby, and pops
            // back, since this profile page no longer has a favourite behind it.
            rows.Add(new Row("Remove", Danger, () =>
            {
                FavoritesStore.Remove(fav);
                main.Status.Remove(fav.PlayerId);
                main.CancelWait(fav);
                main.RefreshPages();
                Main.Notify("Removed " + fav.Name);
                Pop();
            }));

            return new PageData { Title = fav.Name, Rows = rows };
        }

        void SaveSettings()
        {
            // Every settings change is saved at once and marks the panel dirty, so the row text
            // updates on the next frame.
            PanelSettingsStore.Save(Settings);
            _dirty = true;
        }

        PageData SettingsPage()
        {
            var rows = new List<Row>
            {
                new Row("Color: " + ThemeName(), _theme, () => Push(ColorsPage)),
                new Row("Rainbow: " + OnOff(Settings.Rainbow), Settings.Rainbow ? Online : Gray,
                    () =>
                    {
                        Settings.Rainbow = !Settings.Rainbow;
                        SaveSettings();
                    }),
                new Row("Online alerts: " + OnOff(Settings.OnlineAlerts), Settings.OnlineAlerts ? Online : Gray,
                    () =>
                    {
                        Settings.OnlineAlerts = !Settings.OnlineAlerts;
                        SaveSettings();
                    }),
                new Row("Alert check: every " + Settings.AlertIntervalMinutes + " min", Plain, () =>
                {
                    // The interval cycles 1, 2, 5, 10 and back to 1. A stored value not in the
                    // list gives index -1 and restarts at 1.
                    int[] options = { 1, 2, 5, 10 };
                    int i = Array.IndexOf(options, Settings.AlertIntervalMinutes);
                    Settings.AlertIntervalMinutes = options[(i + 1) % options.Length];
                    SaveSettings();
                }),
                new Row("Notifications: " + NotificationName(), Plain, () =>
                {
                    // Notifications cycles 0 → 1 → 2 → 0, matching NotificationName.
                    Settings.Notifications = (Settings.Notifications + 1) % 3;
                    SaveSettings();
                }),
                new Row("Haptic alerts: " + OnOff(Settings.HapticAlerts), Settings.HapticAlerts ? Online : Gray,
                    () =>
                    {
                        Settings.HapticAlerts = !Settings.HapticAlerts;
                        SaveSettings();
                    }),
                new Row("Follow lobby changes: " + OnOff(Settings.FollowFriends), Settings.FollowFriends ? Online : Gray,
                    () =>
                    {
                        Settings.FollowFriends = !Settings.FollowFriends;
                        SaveSettings();
                    }),
                new Row("Open gesture: " + GestureName(), Plain, () =>
                {
                    // Cycles hold, double tap, off, using the same 0, 1, 2 codes as the gesture
                    // constants.
                    Settings.OpenGesture = (Settings.OpenGesture + 1) % 3;
                    SaveSettings();
                }),
                new Row("Panel opacity: " + Mathf.RoundToInt(Settings.Opacity * 100f) + "%", Plain, () =>
                {
                    // Opacity steps 0.55 → 0.70 → 0.85 → 1.0, then wraps to 0.55. The ≥ 0.96 test
                    // absorbs float error on the step to 1.0.
                    Settings.Opacity = Settings.Opacity >= 0.96f ? 0.55f : Mathf.Min(1f, Settings.Opacity + 0.15f);
                    SaveSettings();
                }),
                new Row("Wrist side: " + (Settings.LeftWrist ? "left" : "right"), Plain, () =>
                {
                    Settings.LeftWrist = !Settings.LeftWrist;
                    _hasPose = false; // re-aim instead of tweening across your body
                    SaveSettings();
                })
            };

            return new PageData { Title = "Settings", Rows = rows };
        }

        PageData ColorsPage()
        {
            var rows = new List<Row>();
            foreach (var preset in ThemePresets.All)
            {
                var p = preset;
                // Each preset row is drawn in its own colour so it previews itself.
                rows.Add(new Row(p.Name, p.ToColor(), () =>
                {
                    // Picking a named colour turns rainbow off; rainbow is its own switch.
                    Settings.Rainbow = false;
                    Settings.ThemeHue = p.H;
                    Settings.ThemeSat = p.S;
                    Settings.ThemeVal = p.V;
                    SaveSettings();
                }));
            }
            rows.Add(new Row("Any color: fine tune...", Yellow, () => Push(FineTunePage)));
            return new PageData { Title = "Color", Rows = rows };
        }

        PageData FineTunePage()
        {
            var rows = new List<Row>
            {
                new Row("Hue next >", _theme, () => TweakColor(() => Settings.ThemeHue = Mathf.Repeat(Settings.ThemeHue + 0.03f, 1f))),
                new Row("< Hue previous", _theme, () => TweakColor(() => Settings.ThemeHue = Mathf.Repeat(Settings.ThemeHue - 0.03f, 1f))),
                new Row("Brighter", Plain, () => TweakColor(() => Settings.ThemeVal = Mathf.Clamp(Settings.ThemeVal + 0.08f, 0.25f, 1f))),
                new Row("Darker", Plain, () => TweakColor(() => Settings.ThemeVal = Mathf.Clamp(Settings.ThemeVal - 0.08f, 0.25f, 1f))),
                new Row("More vivid", Plain, () => TweakColor(() => Settings.ThemeSat = Mathf.Clamp01(Settings.ThemeSat + 0.10f))),
                new Row("Less vivid (toward white)", Plain, () => TweakColor(() => Settings.ThemeSat = Mathf.Clamp01(Settings.ThemeSat - 0.10f))),
                new Row("Rainbow faster", Gray, () =>
                {
                    // Rainbow speed is held between 0.05 and 1 cycles per second. These rows do
                    // not turn rainbow off, unlike TweakColor.
                    Settings.RainbowSpeed = Mathf.Clamp(Settings.RainbowSpeed + 0.05f, 0.05f, 1f);
                    SaveSettings();
                }),
                new Row("Rainbow slower", Gray, () =>
                {
                    Settings.RainbowSpeed = Mathf.Clamp(Settings.RainbowSpeed - 0.05f, 0.05f, 1f);
                    SaveSettings();
                })
            };

            return new PageData { Title = "Fine tune", Rows = rows };
        }

        string ThemeName()
        {
            if (Settings.Rainbow)
            {
                return "Rainbow";
            }

            foreach (var p in ThemePresets.All)
            {
                // A preset matches within 0.015 in hue and 0.06 in saturation and brightness, so
                // fine-tuning a little away from a preset shows "Custom".
                if (Mathf.Abs(p.H - Settings.ThemeHue) < 0.015f
                    && Mathf.Abs(p.S - Settings.ThemeSat) < 0.06f
                    && Mathf.Abs(p.V - Settings.ThemeVal) < 0.06f)
                {
                    return p.Name;
                }
            }

            return "Custom";
        }

        string NotificationName()
        {
            switch (Settings.Notifications)
            {
                case 0: return "all";
                case 1: return "important only";
                default: return "off";
            }
        }

        string GestureName()
        {
            switch (Settings.OpenGesture)
            {
                case GestureHold: return "hold wrist";
                case GestureDoubleTap: return "double tap";
                default: return "BoneMenu only";
            }
        }

        static string Or(string v, string fallback) => string.IsNullOrWhiteSpace(v) ? fallback : v;
        static string OnOff(bool v) => v ? "on" : "off";

        void Render()
        {
            PageData data;
            try
            {
                // A page that throws sends the panel back to Home with an empty history, so a
                // broken page can't trap the user.
                data = _page();
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Wrist panel page failed: " + ex.Message);
                _page = HomePage;
                _history.Clear();
                data = HomePage();
            }

            // The "< " prefix appears only when there is a page to go back to, matching the header
            // outline shown by ApplyHover.
            _title = (_history.Count > 0 ? "< " : "") + data.Title;

            _shown.Clear();
            var all = data.Rows;
            // Up to eight rows fit as they are. Longer pages show a window of six rows plus two
            // arrow rows, which again fills the eight views.
            if (all.Count <= MaxRows)
            {
                _shown.AddRange(all);
            }
            else
            {
                const int window = 6;
                // Example with 11 rows: scroll is held between 0 and 5. "v more" moves it to 6,
                // which clamps to 5 here, showing rows 5 to 10; "^ more" then goes to max(0, 5 -
                // 6) = 0.
                _scroll = Mathf.Clamp(_scroll, 0, all.Count - window);
                _shown.AddRange(all.Skip(_scroll).Take(window));
                bool canUp = _scroll > 0;
                bool canDown = _scroll + window < all.Count;
                _shown.Add(new Row("^ more", canUp ? Accent : Gray, canUp ? () => _scroll = Math.Max(0, _scroll - window) : (Action?)null));
                _shown.Add(new Row("v more", canDown ? Accent : Gray, canDown ? () => _scroll += window : (Action?)null));
            }

            SetLabel(_header, _title, _theme);
            SetLabel(_close, "X", Danger);

            // On the Call page during a live call: the friend's video, plus your own preview
            // while your camera is on.
            bool callPageLive = data.Title == "Call" && CallSystem.Active && CallSystem.RemoteVideo != null;
            if (_callVideo != null)
            {
                _callVideo.gameObject.SetActive(callPageLive);
                if (callPageLive)
                {
                    _callVideo.texture = CallSystem.RemoteVideo;
                }
            }
            if (_localCallVideo != null)
            {
                bool localPreview = data.Title == "Call" && CallSystem.CameraEnabled
                                    && CallSystem.LocalVideo != null;
                _localCallVideo.gameObject.SetActive(localPreview);
                if (localPreview)
                {
                    _localCallVideo.texture = CallSystem.LocalVideo;
                }
            }

            // Views beyond the shown rows are deactivated, and FindPointerTarget also refuses
            // those indices.
            for (int i = 0; i < _views.Count; i++)
            {
                var view = _views[i];
                if (i < _shown.Count)
                {
                    var row = _shown[i];
                    view.Go.SetActive(true);
                    SetLabel(view, row.Text, row.Color);
                }
                else
                {
                    view.Go.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Writes text and colour; the text is only touched when it actually changed, so labels
        /// are not laid out again on every refresh.
        /// </summary>
        static void SetLabel(RowView v, string text, Color color)
        {
            if (v.LastText != text)
            {
                v.Label.text = text;
                v.LastText = text;
            }

            v.Label.color = color;
        }

        /// <summary>
        /// Hover only touches the row backgrounds and their outline rings, never any Text.
        /// </summary>
        void ApplyHover(int hover)
        {
            // The back button is outlined and hoverable only when history is not empty.
            bool backVisible = _history.Count > 0;
            bool hoveringBack = hover == HoverBack && backVisible;
            _header.Bg.color = hoveringBack ? RowBgHover : RowBg;
            SetOutline(_header, backVisible, hoveringBack);

            _close.Bg.color = hover == HoverClose ? CloseBgHover : CloseBg;
            SetOutline(_close, true, hover == HoverClose);

            for (int i = 0; i < _views.Count && i < _shown.Count; i++)
            {
                // "visible" means the row has an action: info rows get the fainter background and
                // no outline, even when the pointer is on them.
                bool visible = _shown[i].OnSelect != null;
                bool hovered = visible && i == hover;
                _views[i].Bg.color = !visible ? RowBgInfo : (hovered ? RowBgHover : RowBg);
                SetOutline(_views[i], visible, hovered);
            }
        }

        void SetOutline(RowView v, bool visible, bool hot)
        {
            if (v.Outline == null)
            {
                return;
            }

            // enabled is only written on a change, to avoid redundant updates every frame.
            if (v.Outline.enabled != visible)
            {
                v.Outline.enabled = visible;
            }

            if (visible)
            {
                v.Outline.color = hot ? _themeHot : _theme;
            }
        }

        void EnsureBuilt()
        {
            // Runs once; later calls return at once while the root exists.
            if (_root != null)
            {
                return;
            }

            _views.Clear();
            _visible = false;
            _hasPose = false;
            _dirty = true;

            // The laser is rebuilt together with the panel.
            if (_laserGo != null)
            {
                // Any earlier laser is destroyed so a rebuild never leaves a second line behind.
                UnityEngine.Object.Destroy(_laserGo);
            }
            _line = null;

            _font = FindFont();
            EnsureSprites();
            UpdateTheme();
            // Shell: a generous rounded panel with a theme-colored outline.
            _root = new GameObject("FusionFavoritesWristPanel");
            // Kept across scene loads, like the laser, so a level change does not destroy the
            // panel.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var rootRt = _root.AddComponent<RectTransform>();
            rootRt.sizeDelta = new Vector2(Width, Height);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // Lower dynamic pixel density on Android (standalone headsets), 4 everywhere else.
            _root.AddComponent<CanvasScaler>().dynamicPixelsPerUnit = Application.platform == RuntimePlatform.Android ? 2 : 4;
            _root.transform.localScale = Vector3.one * (BaseScale * Settings.Scale);

            // Backdrop and outline fill the whole root; being created first, they draw beneath
            // everything added later.
            _panelBackground = MakeImage("Backdrop", _root.transform, PanelBg, Vector2.zero, new Vector2(Width, Height),
                _sprPanel, true);
            _panelRing = MakeImage("PanelOutline", _root.transform, _theme, Vector2.zero,
                new Vector2(Width, Height), _sprPanelRing, true);

            // Header (back) and close button share the top strip; every text box is born at its
            // final size and only colours change on hover.
            float top = Height / 2f;
            // The header centre is 190 - 23 - 2 = 165. Back is centred at -29 with width 266,
            // spanning -162 to 104; close is centred at 136, spanning 110 to 162, which matches
            // the x = 110 split in FindPointerTarget.
            float headerY = top - (HeaderHeight / 2f) - 2f;
            float backWidth = 266f;
            _header = MakeRow("Header", -29f, headerY, backWidth, 42f, 26,
                TextAnchor.MiddleLeft, 12f, 8f);
            _close = MakeRow("Close", 136f, headerY, CloseWidth, 42f, 26,
                TextAnchor.MiddleCenter, 0f, 0f);
            // The close button starts in its own tint; ApplyHover takes over from the next frame on.
            _close.Bg.color = CloseBg;

            float rowsTopEdge = HeaderHeight + RowsTopPad;
            for (int i = 0; i < MaxRows; i++)
            {
                // Row i is centred at 190 - (52 + (i + 0.5) × 40): row 0 at 118, row 7 at -162.
                // Each row is 36 units tall within its 40-unit slot, leaving 4-unit gaps.
                float y = (Height / 2f) - (rowsTopEdge + ((i + 0.5f) * RowHeight));
                _views.Add(MakeRow("Row" + i, 0f, y, RowWidth, 36f, 22, TextAnchor.MiddleLeft,
                    12f, 12f));
            }

            // Live call video: hidden until a call is actually being watched.
            var videoGo = new GameObject("CallVideo");
            var videoRt = videoGo.AddComponent<RectTransform>();
            videoRt.SetParent(_root.transform, false);
            videoRt.sizeDelta = new Vector2(142f, 96f);
            // The remote video spans x 14..156 and y -158..-62, over the lower rows on the right.
            // The local preview lies inside its upper-right corner and, being added later, draws
            // on top of it.
            videoRt.anchoredPosition = new Vector2(85f, -110.2f);
            _callVideo = videoGo.AddComponent<RawImage>();
            _callVideo.color = Color.white;
            _callVideo.raycastTarget = false;
            videoGo.SetActive(false);

            // Our own camera preview, smaller, near the right edge.
            var selfGo = new GameObject("LocalCallVideo");
            var selfRt = selfGo.AddComponent<RectTransform>();
            selfRt.SetParent(_root.transform, false);
            selfRt.sizeDelta = new Vector2(56f, 42f);
            selfRt.anchoredPosition = new Vector2(136f, -95f);
            _localCallVideo = selfGo.AddComponent<RawImage>();
            _localCallVideo.raycastTarget = false;
            selfGo.SetActive(false);

            // The cursor dot and the pointer laser.
            _cursor = MakeImage("Cursor", _root.transform, Accent, Vector2.zero, new Vector2(14f, 14f), _sprDot);
            _cursorRt = _cursor.GetComponent<RectTransform>();
            _cursor.gameObject.SetActive(false);

            BuildLaser();

            // Built hidden; SetVisible activates it on the next frame it should show.
            _root.SetActive(false);
        }

        void BuildLaser()
        {
            try
            {
                // Without this shader there is no laser at all: _line stays null, and every laser
                // update checks for that.
                var shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    return;
                }

                _laserGo = new GameObject("FusionFavoritesLaser");
                // The laser is a separate root object, not a child of the panel, because its
                // points are set in world space.
                UnityEngine.Object.DontDestroyOnLoad(_laserGo);
                _line = _laserGo.AddComponent<LineRenderer>();
                _line.material = new Material(shader);
                _line.positionCount = 2;
                _line.useWorldSpace = true;
                _line.startWidth = 0.004f;
                _line.endWidth = 0.0015f;
                _line.startColor = new Color(Accent.r, Accent.g, Accent.b, 0.9f);
                _line.endColor = new Color(Accent.r, Accent.g, Accent.b, 0.15f);
                _line.enabled = false;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Laser line unavailable (the cursor dot still works): " + ex.Message);
                _line = null;
            }
        }

        RowView MakeRow(string name, float x, float y, float width, float height, int fontSize,
            TextAnchor align, float leftInset, float rightInset)
        {
            // Each row is a background image with two children stretched over it: a theme outline
            // ring and the label.
            var bg = MakeImage(name, _root.transform, RowBg, new Vector2(x, y), new Vector2(width, height), _sprRow, true);

            // A faint theme outline for clickable rows (recolored on hover); always present but
            // hidden on rows without an action, so info rows stay clean.
            var outlineGo = new GameObject(name + "Outline");
            var outlineRt = outlineGo.AddComponent<RectTransform>();
            outlineRt.SetParent(bg.transform, false);
            outlineRt.anchorMin = Vector2.zero;
            outlineRt.anchorMax = Vector2.one;
            outlineRt.offsetMin = Vector2.zero;
            outlineRt.offsetMax = Vector2.zero;
            var outlineImg = outlineGo.AddComponent<Image>();
            outlineImg.sprite = _sprRowRing;
            // Sliced drawing keeps the ring's rounded corners at a fixed size however wide the row
            // is.
            outlineImg.type = Image.Type.Sliced;
            outlineImg.color = _theme;
            outlineImg.raycastTarget = false;

            // Text frame stretched over the whole row background, minus the side insets.
            var textGo = new GameObject(name + "Text");
            var textRt = textGo.AddComponent<RectTransform>();
            textRt.SetParent(bg.transform, false);
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(leftInset, 0);
            textRt.offsetMax = new Vector2(-rightInset, 0);

            var text = textGo.AddComponent<Text>();
            if (_font != null)
            {
                text.font = _font;
            }
            text.fontSize = fontSize;
            text.alignment = align;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text wraps within the row and is cut off vertically. Best fit shrinks it as far as
            // size 10 before anything is lost.
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Shrink to fit rather than clip when a row cannot hold its text.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 10;
            text.resizeTextMaxSize = fontSize;
            text.raycastTarget = false;
            text.color = Plain;

            return new RowView { Go = bg.gameObject, Bg = bg, Outline = outlineImg, Label = text, LastText = null };
        }

        static Image MakeImage(string name, Transform parent, Color color, Vector2 pos, Vector2 size,
            Sprite sprite = null, bool sliced = false)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            var image = go.AddComponent<Image>();
            if (sprite != null)
            {
                image.sprite = sprite;
                image.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            }
            image.color = color;
            // No graphic takes part in UI raycasts; hits come only from FindPointerTarget's own
            // geometry.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Shared 9-sliced rounded sprites: panel, panel outline, row, row outline, and the
        /// cursor dot.
        /// </summary>
        static void EnsureSprites()
        {
            // The sprites are static and shared by every panel instance, so they are made once.
            if (_sprPanel != null && _sprPanelRing != null && _sprRow != null && _sprRowRing != null && _sprDot != null)
            {
                return;
            }

            // Each border is a little larger than its corner radius, so the whole rounded corner
            // stays in the unstretched part of the 9-slice.
            _sprPanel = MakeSprite(56, 24f, 0f, 26);
            _sprPanelRing = MakeSprite(56, 24f, 3f, 26);
            _sprRow = MakeSprite(28, 11f, 0f, 13);
            _sprRowRing = MakeSprite(28, 11f, 2.2f, 13);
            _sprDot = MakeSprite(20, 10f, 0f, 0);
        }

        /// <summary>
        /// A white rounded-rect quad, antialiased via its distance to the shape's edge so corners
        /// and rings stay smooth at any stretch. thickness 0 = solid fill; > 0 = outline ring.
        /// </summary>
        static Sprite MakeSprite(int size, float radius, float thickness, int border)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;

            // inner is the distance from the centre to where the straight edge turns into a
            // rounded corner. Example: size 28 with radius 11 gives half 14 and inner 3.
            float half = size * 0.5f;
            float inner = half - radius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs((x + 0.5f) - half) - inner;
                    float dy = Mathf.Abs((y + 0.5f) - half) - inner;
                    float ox = Mathf.Max(dx, 0f);
                    float oy = Mathf.Max(dy, 0f);
                    // d is the signed distance from the pixel centre to the rounded-rect edge:
                    // negative inside, positive outside. Alpha then ramps from 1 to 0 across one
                    // pixel around d = 0.
                    float d = Mathf.Sqrt((ox * ox) + (oy * oy)) + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    float a = Mathf.Clamp01(0.5f - d);
                    if (thickness > 0f)
                    {
                        // A ring subtracts the fill of the shape shrunk by thickness. Example
                        // (size 28, thickness 2.2): the centre has d = -13.5, so the shrunk shape
                        // is filled there and alpha is 0; an edge pixel at d = -0.5 has d + 2.2 =
                        // 1.7, so it stays at alpha 1.
                        a = Mathf.Clamp01(a - Mathf.Clamp01(0.5f - (d + thickness)));
                    }
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();

            // 100 pixels per unit, no extrusion, and a full-rect mesh, with the same border on all
            // four sides for 9-slicing.
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// Picks an installed OS font by name, then any installed font, then the built-in Arial.
        /// </summary>
        static Font FindFont()
        {
            try
            {
                var available = new HashSet<string>();
                // Names of the installed OS fonts are gathered into a set so the preferred list
                // can be checked quickly.
                Il2CppStringArray names = Font.GetOSInstalledFontNames();
                if (names != null)
                {
                    foreach (var n in names)
                    {
                        available.Add(n);
                    }
                }

                foreach (var wanted in new[] { "Arial", "Roboto", "Noto Sans", "Droid Sans", "Segoe UI", "Helvetica" })
                {
                    if (available.Contains(wanted))
                    {
                        // The first preferred name that is installed and loads wins; failing that,
                        // any installed font is tried.
                        var f = Font.CreateDynamicFontFromOSFont(wanted, 32);
                        if (f != null)
                        {
                            return f;
                        }
                    }
                }

                foreach (var name in available)
                {
                    var f = Font.CreateDynamicFontFromOSFont(name, 32);
                    if (f != null)
                    {
                        return f;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The built-in Arial is the last resort. If it also fails, null is returned and
                // rows keep Unity's default Text font.
                var builtin = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (builtin != null)
                {
                    return builtin;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>Manual colour changes turn rainbow off, apply the change, then save.</summary>
        void TweakColor(Action change)
        {
            Settings.Rainbow = false;

            change();
            SaveSettings();
        }

        /// <summary>
        /// One line on a page. A null OnSelect makes it an info row: fainter, without an outline,
        /// and clicks do nothing but buzz.
        /// </summary>
        sealed class Row
        {
            public string Text;
            public Color Color;
            public Action? OnSelect;

            public Row(string text, Color color, Action? onSelect = null)
            {
                Text = text;
                Color = color;
                OnSelect = onSelect;
            }
        }

        /// <summary>
        /// What a page builder returns; Title is also checked by Render to decide whether call
        /// video is shown.
        /// </summary>
        sealed class PageData
        {
            public string Title;
            public List<Row> Rows;
        }

        /// <summary>
        /// One pooled row on the canvas, reused for whatever row sits at its index.
        /// </summary>
        sealed class RowView
        {
            public GameObject Go;
            public Image Bg;
            public Image Outline;
            public Text Label;
            /// <summary>
            /// LastText starts null, so the first SetLabel always writes the text.
            /// </summary>
            public string? LastText;
        }
    }
}
