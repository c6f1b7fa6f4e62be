/*
 * A Unity component draws the party overlay with IMGUI and reads its hotkeys. Update ticks
 * PartyClient each frame, then either toggles the static MenuOpen flag that the input patches read
 * or, with the menu closed, handles the invite and ping keys. OnGUI scales all drawing by the
 * clamped UiScale, then draws nameplates, pings, the draggable member HUD, the invite banner and
 * the menu window. Menu controls write straight to PartyPlusPlugin config entries, which the
 * drawing code reads back on later frames. Both do nothing unless ZNet, the local player and a
 * registered PartyNet all exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PartyPlus
{
    public class PartyUI : MonoBehaviour
    {
        /// <summary>
        /// Read by the input patches to block game input and free the cursor; Update clears it
        /// whenever the game-state check fails, so the menu starts closed once play resumes.
        /// </summary>
        public static bool MenuOpen;

        /// <summary>
        /// Fixed id so GUI.Window treats the window as the same one from frame to frame.
        /// </summary>
        private const int WindowId = 5904199;
        /// <summary>
        /// Set after the first open centers the window; later opens keep it wherever it was
        /// dragged.
        /// </summary>
        private bool _windowPlaced;
        private Vector2 _scroll = Vector2.zero;
        /// <summary>
        /// In scaled GUI units; DrawWindow's result is stored back here, so drags persist.
        /// </summary>
        private Rect _window = new Rect(0, 0, 420, 600);

        /// <summary>
        /// HUD card size and spacing in scaled units; N stacked cards take N*(50+6)-6, e.g. 3 cards
        /// are 162 high.
        /// </summary>
        private const float CardW = 220f;
        private const float CardH = 50f;
        private const float CardGap = 6f;
        /// <summary>
        /// Swatches for ColorPicker; one is marked selected when its summed RGB difference from the
        /// config color is under 0.02.
        /// </summary>
        private static readonly Color[] Palette = new Color[]
        {
            new Color(0.72f, 0.88f, 0.95f), // pale blue
            new Color(0.95f, 0.30f, 0.22f), // red
            new Color(0.45f, 0.85f, 0.40f), // green
            new Color(0.98f, 0.82f, 0.30f), // yellow
            new Color(0.98f, 0.55f, 0.20f), // orange
            new Color(0.70f, 0.50f, 0.95f), // violet
            new Color(0.95f, 0.50f, 0.75f), // pink
            new Color(0.92f, 0.92f, 0.92f), // white
        };

        private void Update()
        {
            if (ZNet.instance == null || Player.m_localPlayer == null || !PartyNet.Registered)
            {
                MenuOpen = false;
                return;
            }

            // Runs before the typing check, so party state keeps updating while chat or the
            // console has focus.
            PartyClient.Update(Time.deltaTime);

            // Hotkeys are ignored while chat, console, text input or the game menu is up, so
            // typing a bound letter does nothing.
            if (IsTyping()) return;

            if (Pressed(PartyPlusPlugin.MenuKey.Value))
                MenuOpen = !MenuOpen;
            // With the menu open, invite and ping keys are skipped; the window offers its own
            // invite buttons.
            if (MenuOpen) return;

            if (PartyClient.InviteFrom != null)
            {
                // If both keys go down on the same frame, accept wins.
                if (Pressed(PartyPlusPlugin.AcceptKey.Value))
                    PartyClient.AcceptInvite();
                else if (Pressed(PartyPlusPlugin.DeclineKey.Value))
                    PartyClient.DeclineInvite();
            }
            if (Pressed(PartyPlusPlugin.PingKey.Value) && CanPing())
                PartyClient.TryPing();
        }

        /// <summary>
        /// True only on the frame the main key goes down while every listed modifier is held; a
        /// main key of None never fires, and extra held keys do not block it.
        /// </summary>
        private static bool Pressed(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !BepInEx.UnityInput.Current.GetKeyDown(shortcut.MainKey))
                return false;
            foreach (KeyCode mod in shortcut.Modifiers)
                if (!BepInEx.UnityInput.Current.GetKey(mod)) return false;
            return true;
        }

        private static bool IsTyping()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) ||
                   Console.IsVisible() ||
                   TextInput.IsVisible() ||
                   Menu.IsVisible();
        }

        private static bool CanPing()
        {
            return !InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible();
        }

        /// <summary>
        /// The HUD can be dragged only when unlocked in config and the cursor is visible, as it is
        /// while the menu frees it.
        /// </summary>
        private static bool CanMoveHud => !PartyPlusPlugin.HudLocked.Value && Cursor.visible;

        private void OnGUI()
        {
            if (ZNet.instance == null || Player.m_localPlayer == null || !PartyNet.Registered) return;

            ValheimTheme.Init();

            // All rects below are in units of screen pixels divided by s; at s = 2 a
            // 1920-pixel-wide screen is 960 units.
            float s = Mathf.Clamp(PartyPlusPlugin.UiScale.Value, 0.5f, 3f);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));

            Camera cam = Camera.main;
            if (cam != null)
            {
                DrawNameplates(cam, s);
                DrawPings(cam, s);
            }
            // Outside a party the HUD still shows while movable, so its placeholder card can be
            // dragged into place.
            if (PartyPlusPlugin.ShowHud.Value && (PartyClient.InParty || CanMoveHud))
                DrawHud(s);
            // Hidden while the menu is open because the window shows the same invite with buttons.
            if (PartyClient.InviteFrom != null && !MenuOpen)
                DrawInviteBanner(s);

            if (MenuOpen)
            {
                if (!_windowPlaced)
                {
                    // Centered once in scaled units: at s = 1 on 1920x1080, x = (1920-420)/2 = 750
                    // and y = (1080-600)/2 = 240.
                    _window.x = (Screen.width / s - _window.width) / 2f;
                    _window.y = (Screen.height / s - _window.height) / 2f;
                    _windowPlaced = true;
                }
                // GUI.Window returns the rect after any drag, so assigning it keeps the window
                // where the user left it.
                _window = GUI.Window(WindowId, _window, DrawWindow, "Пати", ValheimTheme.Window);
            }

            // Reset so IMGUI drawing done afterwards is not scaled.
            GUI.matrix = Matrix4x4.identity;
        }

        // --- nameplates & pings ---

        private void DrawNameplates(Camera cam, float s)
        {
            if (!PartyPlusPlugin.NameplatesEnabled.Value) return;

            // A max distance of zero or less means no distance limit.
            float maxDist = PartyPlusPlugin.NameplateMaxDistance.Value;
            Vector3 me = Player.m_localPlayer.transform.position;

            foreach (PartyMember m in PartyClient.Members)
            {
                if (PartyClient.IsMe(m) || !m.Online || !m.HasBody) continue;

                float dist = Vector3.Distance(me, m.SmoothPos);
                if (maxDist > 0f && dist > maxDist) continue;

                // Anchored 2.3 units above the smoothed position; a z of zero or less is behind
                // the camera, so the plate is skipped.
                Vector3 sp = cam.WorldToScreenPoint(m.SmoothPos + Vector3.up * 2.3f);
                if (sp.z <= 0f) continue;
                float cx = sp.x / s;
                // Screen points count y up from the bottom while GUI counts down from the top, so
                // y is flipped before dividing by s.
                float cy = (Screen.height - sp.y) / s;

                // Offsets stack upward from the anchor: name 48 above, HP bar 24 above, distance
                // text 13 above.
                Rect nameRect = new Rect(cx - 120f, cy - 48f, 240f, 22f);
                ValheimTheme.OutlineLabel(nameRect, m.Name, PlateName, 1);
                ValheimTheme.DrawHpBar(new Rect(cx - 55f, cy - 24f, 110f, 11f), m.Hp, m.MaxHp, false);
                ValheimTheme.OutlineLabel(new Rect(cx - 80f, cy - 13f, 160f, PlateDistance.fontSize + 6f),
                    $"{dist:0} м", PlateDistance, 2);
            }
        }

        private static GUIStyle _plateName;
        private static GUIStyle PlateName
        {
            get
            {
                if (_plateName == null)
                {
                    // Built once from NameTag with a fixed size of 17.
                    _plateName = new GUIStyle(ValheimTheme.NameTag) { fontSize = 17 };
                    _plateName.normal.textColor = new Color(0.93f, 0.93f, 0.90f);
                }
                return _plateName;
            }
        }

        private static GUIStyle _plateDistance;
        private static GUIStyle PlateDistance
        {
            get
            {
                int size = PartyPlusPlugin.DistanceFontSize.Value;
                // Rebuilt whenever the configured size differs, so a config change shows on the
                // next draw.
                if (_plateDistance == null || _plateDistance.fontSize != size)
                {
                    _plateDistance = new GUIStyle(ValheimTheme.NameTag) { fontSize = size, fontStyle = FontStyle.Bold };
                    _plateDistance.normal.textColor = new Color(1f, 0.9f, 0.62f);
                }
                return _plateDistance;
            }
        }

        private static GUIStyle _centerSmall;
        private static GUIStyle CenterSmall => _centerSmall ?? (_centerSmall = new GUIStyle(ValheimTheme.LabelSmall) { alignment = TextAnchor.MiddleCenter });

        private void DrawPings(Camera cam, float s)
        {
            if (PartyClient.Pings.Count == 0) return;

            Vector3 me = Player.m_localPlayer.transform.position;
            // Ping size multiplier kept within 0.3 to 2.
            float scale = Mathf.Clamp(PartyPlusPlugin.PingScale.Value, 0.3f, 2f);

            // Saved because each ping replaces the matrix with its own scaled one; both are
            // restored after the loop.
            Matrix4x4 uiMatrix = GUI.matrix;
            Color baseColor = GUI.color;
            // Every ping element is tinted with the configured opacity, kept within 0.1 to 1.
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp(PartyPlusPlugin.PingOpacity.Value, 0.1f, 1f));

            foreach (PartyPing p in PartyClient.Pings)
            {
                Vector3 sp = cam.WorldToScreenPoint(p.Pos + Vector3.up * 0.5f);
                // A point behind the camera gets its x mirrored and y set to 0, so after the
                // clamps below the marker sits on the bottom edge.
                if (sp.z < 0f)
                {
                    sp.x = Screen.width - sp.x;
                    sp.y = 0f;
                }

                // Clamped in pixels to keep a margin of 90*scale sideways and 60*scale vertically,
                // then converted to scaled units; at scale 1, an x of -50 becomes 90.
                float cx = Mathf.Clamp(sp.x, 90f * scale, Screen.width - 90f * scale) / s;
                float cy = (Screen.height - Mathf.Clamp(sp.y, 60f * scale, Screen.height - 60f * scale)) / s;
                float dist = Vector3.Distance(me, p.Pos);

                // marker grows but its tip stays on the target
                GUI.matrix = uiMatrix;
                // The pivot is given in screen pixels, cx*s, because the restored matrix already
                // applies s.
                GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), new Vector2(cx * s, cy * s));

                ValheimTheme.ShadowLabel(new Rect(cx - 20f, cy - 34f, 40f, 34f), "▼", ValheimTheme.PingIcon);

                // The 220-wide tag is centered on cx just below the marker tip, with the distance
                // line under it.
                Rect tag = new Rect(cx - 110f, cy + 2f, CardW, 26f);
                ValheimTheme.DrawPanel(tag);
                ValheimTheme.ShadowLabel(new Rect(tag.x, tag.y + 4f, tag.width, 18f),
                    $"<color=#{ValheimTheme.Hex(ValheimTheme.GoldBright)}>{p.From}</color>: {p.Label}",
                    ValheimTheme.NameTag);
                ValheimTheme.OutlineLabel(new Rect(tag.x, tag.yMax + 1f, tag.width, PlateDistance.fontSize + 6f),
                    $"{dist:0} м", PlateDistance, 2);
            }

            GUI.matrix = uiMatrix;
            GUI.color = baseColor;
        }

        // --- HUD ---

        private void DrawHud(float s)
        {
            // Cards list everyone except the local player.
            List<PartyMember> others = PartyClient.Members.Where(m => !PartyClient.IsMe(m)).ToList();
            bool move = CanMoveHud;

            // During a drag the position comes from _dragPos, so config is written only when the
            // drag ends.
            float baseX = _dragging ? _dragPos.x : PartyPlusPlugin.HudX.Value;
            float y = _dragging ? _dragPos.y : PartyPlusPlugin.HudY.Value;
            // At least one card tall so an empty party still leaves an area to grab; 2 others give
            // 2*56-6 = 106.
            int cardCount = Mathf.Max(1, others.Count);
            Rect area = new Rect(baseX, y, CardW, cardCount * (CardH + CardGap) - CardGap);

            if (move)
            {
                // Frame drawn 3 units outside the area to show the HUD can be moved.
                GUI.DrawTexture(new Rect(area.x - 3f, area.y - 3, area.width + 6f, area.height + 6f), ValheimTheme.Divider);
                HandleDrag(area, s);
            }
            else if (_dragging)
                FinishDrag();

            // Placeholder card shown when no one else is in the list.
            if (others.Count == 0)
            {
                Rect rest = new Rect(baseX, y, CardW, CardH);
                ValheimTheme.DrawPanel(rest);
                ValheimTheme.ShadowLabel(new Rect(rest.x, rest.y + 15f, rest.width, 20f),
                    "Панель пати — тащи мышью", ValheimTheme.NameTag);
                return;
            }

            foreach (PartyMember m in others)
            {
                Rect r = new Rect(baseX, y, CardW, CardH);
                ValheimTheme.DrawPanel(r);

                // Each card shows one state: offline, dead (no body), or alive with an HP bar.
                if (!m.Online)
                {
                    ValheimTheme.ShadowLabel(new Rect(r.x + 10f, r.y + 6, r.width - 20f, 20f), m.Name, Dim(ValheimTheme.Title));
                    ValheimTheme.ShadowLabel(new Rect(r.x + 10f, r.y + 26f, r.width - 20f, 18f), "не в сети", ValheimTheme.LabelSmall);
                }
                else if (!m.HasBody)
                {
                    ValheimTheme.ShadowLabel(new Rect(r.x + 10f, r.y + 6, r.width - 20f, 20f), m.Name, ValheimTheme.Title);
                    ValheimTheme.ShadowLabel(new Rect(r.x + 10f, r.y + 26f, r.width - 20f, 18f), $"<color=#{ValheimTheme.Hex(ValheimTheme.Danger)}>мёртв</color>", ValheimTheme.Label);
                }
                else
                {
                    ValheimTheme.ShadowLabel(new Rect(r.x + 10f, r.y + 5f, r.width - 20f, 20f), m.Name, ValheimTheme.Title);
                    ValheimTheme.DrawHpBar(new Rect(r.x + 10f, r.y + 27f, r.width - 20f, 15f), m.Hp, m.MaxHp, true);
                }

                // Cards stack downward by card height plus gap.
                y += CardH + CardGap;
            }
        }

        private static GUIStyle Dim(GUIStyle st)
        {
            // Copies the style so the shared one keeps its color; a new style is built on every
            // call.
            GUIStyle s = new GUIStyle(st);
            s.normal.textColor = ValheimTheme.TextDim;
            return s;
        }

        private bool _dragging;
        /// <summary>
        /// Mouse position minus the HUD corner at press time, so the grabbed point stays under the
        /// cursor.
        /// </summary>
        private Vector2 _dragOffset;
        private Vector2 _dragPos;

        private void HandleDrag(Rect area, float s)
        {
            Event e = Event.current;
            // Only a left press inside the HUD starts a drag; Use stops other controls from also
            // handling it.
            if (e.type == EventType.MouseDown && e.button == 0 && area.Contains(e.mousePosition))
            {
                _dragging = true;
                _dragPos = new Vector2(area.x, area.y);
                _dragOffset = e.mousePosition - _dragPos;
                e.Use();
            }
            else if (_dragging && e.type == EventType.MouseDrag)
            {
                Vector2 p = e.mousePosition - _dragOffset;
                // Clamped so the whole HUD stays on screen in scaled units.
                _dragPos = new Vector2(Mathf.Clamp(p.x, 0f, Screen.width / s - area.width),
                                       Mathf.Clamp(p.y, 0f, Screen.height / s - area.height));
                e.Use();
            }
            else if (_dragging && e.rawType == EventType.MouseUp)
            {
                FinishDrag();
                e.Use();
            }
        }

        private void FinishDrag()
        {
            _dragging = false;
            // Positions are rounded to whole units before saving to config.
            PartyPlusPlugin.HudX.Value = Mathf.Round(_dragPos.x);
            PartyPlusPlugin.HudY.Value = Mathf.Round(_dragPos.y);
        }

        // --- invite banner ---

        private void DrawInviteBanner(float s)
        {
            float w = 480f;
            // A 480-wide banner centered horizontally, 90 units from the top.
            Rect r = new Rect((Screen.width / s - w) / 2f, 90f, w, 62f);
            ValheimTheme.DrawPanel(r);
            ValheimTheme.ShadowLabel(new Rect(r.x, r.y + 8f, w, 22f),
                $"<color=#{ValheimTheme.Hex(ValheimTheme.GoldBright)}>{PartyClient.InviteFrom}</color> приглашает тебя в пати",
                ValheimTheme.NameTag);

            // A new hint style is built on every call.
            GUIStyle hint = new GUIStyle(ValheimTheme.Label) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
            ValheimTheme.ShadowLabel(new Rect(r.x, r.y + 34f, w, 20f),
                $"[{PartyPlusPlugin.AcceptKey.Value}] принять    [{PartyPlusPlugin.DeclineKey.Value}] отклонить    [{PartyPlusPlugin.MenuKey.Value}] меню",
                hint);
        }

        // --- menu ---

        private void DrawWindow(int id)
        {
            // Everything except the close button scrolls, so Close stays reachable.
            _scroll = GUILayout.BeginScrollView(_scroll, GUIStyle.none, GUI.skin.verticalScrollbar);

            if (PartyClient.InviteFrom != null)
            {
                GUILayout.Label($"Приглашение от <color=#{ValheimTheme.Hex(ValheimTheme.GoldBright)}>{PartyClient.InviteFrom}</color>", ValheimTheme.Title);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Принять", ValheimTheme.Button)) PartyClient.AcceptInvite();
                if (GUILayout.Button("Отклонить", ValheimTheme.Button)) PartyClient.DeclineInvite();
                GUILayout.EndHorizontal();
                Section();
            }

            GUILayout.Label("Твоё пати", ValheimTheme.Title);
            if (!PartyClient.InParty)
            {
                GUILayout.Label("Ты не в пати. Пригласи кого-нибудь ниже.", ValheimTheme.LabelSmall);
            }
            else
            {
                foreach (PartyMember m in PartyClient.Members)
                {
                    GUILayout.BeginHorizontal();
                    string you = PartyClient.IsMe(m) ? $" <color=#{ValheimTheme.Hex(ValheimTheme.TextDim)}>(ты)</color>" : "";
                    GUILayout.Label(m.Name + you, ValheimTheme.Label);
                    GUILayout.FlexibleSpace();
                    // Offline takes priority over dead; live HP is rounded up, so 12.3 of 100
                    // shows as "13 / 100".
                    string hp = !m.Online ? $"<color=#{ValheimTheme.Hex(ValheimTheme.TextDim)}>не в сети</color>"
                        : !m.HasBody ? $"<color=#{ValheimTheme.Hex(ValheimTheme.Danger)}>мёртв</color>"
                        : $"{Mathf.CeilToInt(m.Hp)} / {Mathf.CeilToInt(m.MaxHp)}";
                    GUILayout.Label(hp, ValheimTheme.Label);
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(4);
                if (GUILayout.Button("Покинуть пати", ValheimTheme.Button)) PartyClient.LeaveParty();
            }

            Section();
            GUILayout.Label("Игроки на сервере", ValheimTheme.Title);
            string me = Player.m_localPlayer.GetPlayerName();
            // Players are matched by name, so anyone whose name equals the local player's or a
            // member's is left out of the invite list.
            List<string> members = PartyClient.Members.Select(m => m.Name).ToList();
            int shown = 0;
            foreach (var peer in ZNet.instance.GetPlayerList())
            {
                if (peer.m_name == me || members.Contains(peer.m_name)) continue;
                shown++;
                GUILayout.BeginHorizontal();
                GUILayout.Label(peer.m_name, ValheimTheme.Label);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Пригласить", ValheimTheme.Button, GUILayout.Width(120)))
                    PartyClient.Invite(peer.m_name);
                GUILayout.EndHorizontal();
            }
            if (shown == 0) GUILayout.Label("Больше никого нет", ValheimTheme.LabelSmall);

            Section();
            GUILayout.Label("Интерфейс", ValheimTheme.Title);
            bool lockHud = GUILayout.Toggle(PartyPlusPlugin.HudLocked.Value, " Закрепить панель пати на месте", ValheimTheme.Toggle);
            // Config is written only when the toggle actually changes.
            if (lockHud != PartyPlusPlugin.HudLocked.Value) PartyPlusPlugin.HudLocked.Value = lockHud;
            if (!lockHud)
                GUILayout.Label($"<color=#{ValheimTheme.Hex(ValheimTheme.GoldBright)}>Перетащи панель мышью, потом поставь галочку обратно.</color>", ValheimTheme.LabelSmall);

            GUILayout.Space(6);
            Slider("Размер пинга", PartyPlusPlugin.PingScale, 0.3f, 2f, v => $"{v * 100:0}%");
            // The slider shows transparency: the knob sits at max+min-value and the label at
            // 1-value, so opacity 0.8 shows as 20%.
            Slider("Прозрачность пинга", PartyPlusPlugin.PingOpacity, 0.1f, 1f, v => $"{(1f - v) * 100:0}%", inverted: true);
            GUILayout.Space(4);

            Section();
            GUILayout.Label("Цвет полосы HP", ValheimTheme.Title);
            ColorPicker(PartyPlusPlugin.HpColor);
            GUILayout.Space(6);
            GUILayout.Label("При малом здоровье", ValheimTheme.Label);
            ColorPicker(PartyPlusPlugin.HpLowColor);
            // A threshold of 0 is shown as off.
            Slider("Порог малого HP", PartyPlusPlugin.HpLowThreshold, 0f, 0.9f, v => v <= 0 ? "выкл" : $"{v * 100:0}%");

            GUILayout.Space(4);
            // Preview bars at 80 and 15 out of 100 HP, each half the row width, to show the chosen
            // colors.
            Rect prevRect = GUILayoutUtility.GetRect(200f, 16f, GUILayout.ExpandWidth(true));
            Rect a = new Rect(prevRect.x, prevRect.y, prevRect.width / 2f - 4f, 14f);
            ValheimTheme.DrawHpBar(a, 80f, 100f, false);
            ValheimTheme.DrawHpBar(new Rect(a.xMax + 8f, prevRect.y, a.width, 14f), 15f, 100f, false);

            GUILayout.Space(6);
            if (GUILayout.Button("Сбросить позицию панели", ValheimTheme.Button))
            {
                // DefaultValue is an object, so it is cast back to float.
                PartyPlusPlugin.HudX.Value = (float)PartyPlusPlugin.HudX.DefaultValue;
                PartyPlusPlugin.HudY.Value = (float)PartyPlusPlugin.HudY.DefaultValue;
            }

            GUILayout.EndScrollView();

            GUILayout.Space(6);
            if (GUILayout.Button($"Закрыть [{PartyPlusPlugin.MenuKey.Value}]", ValheimTheme.Button))
                MenuOpen = false;

            // Only the top 30 units act as the drag handle; the large width just covers the whole
            // title bar.
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }

        private static void Slider(string title, ConfigEntry<float> entry, float min, float max, Func<float, string> format, bool inverted = false)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, ValheimTheme.Label, GUILayout.Width(170));
            // For inverted sliders the knob is mirrored within the range: min 0.1, max 1 and value
            // 0.8 put the knob at 0.3.
            float shown = inverted ? (max + min - entry.Value) : entry.Value;
            float v = GUILayout.HorizontalSlider(shown, min, max, GUILayout.ExpandWidth(true));
            if (inverted) v = max + min - v;
            // Shows the stored value, so a move shows up in the label on the next GUI pass.
            GUILayout.Label(format(entry.Value), ValheimTheme.Label, GUILayout.Width(48));
            GUILayout.EndHorizontal();

            // Write only when the slider moved, so config is not saved on every GUI event and an
            // untouched value stays as set. A moved value snaps to steps of 0.05: 0.737 becomes 0.75.
            if (Mathf.Abs(v - entry.Value) > 0.001f) entry.Value = Mathf.Round(v * 20f) / 20f;
        }

        private static void ColorPicker(ConfigEntry<Color> entry)
        {
            GUILayout.BeginHorizontal();
            foreach (Color c in Palette)
            {
                Rect r = GUILayoutUtility.GetRect(36f, 18f, GUILayout.Width(36f), GUILayout.Height(18f));
                ValheimTheme.DrawSwatch(r, c);
                // The difference sums three channels, so small rounding from the RGB sliders still
                // leaves a swatch selected.
                bool selected = Mathf.Abs(c.r - entry.Value.r) + Mathf.Abs(c.g - entry.Value.g) + Mathf.Abs(c.b - entry.Value.b) < 0.02f;
                if (selected) GUI.DrawTexture(new Rect(r.x + 4f, r.yMax + 1, r.width - 8f, 2f), ValheimTheme.Divider);
                // An invisible button over the swatch; a click sets its color with alpha 1.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) entry.Value = new Color(c.r, c.g, c.b, 1f);
            }
            GUILayout.EndHorizontal();

            Color col = entry.Value;
            float r1 = ColorChannel("R", col.r);
            float g1 = ColorChannel("G", col.g);
            float b1 = ColorChannel("B", col.b);
            // Written only when a channel moved, always with alpha 1.
            if (Mathf.Abs(r1 - col.r) + Mathf.Abs(g1 - col.g) + Mathf.Abs(b1 - col.b) > 0.001f)
                entry.Value = new Color(r1, g1, b1, 1f);
        }

        private static float ColorChannel(string name, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, ValheimTheme.LabelSmall, GUILayout.Width(16));
            float v = GUILayout.HorizontalSlider(value, 0f, 1f, GUILayout.ExpandWidth(true));
            // The label is the channel as 0-255, rounded: 0.5 shows 128.
            GUILayout.Label(Mathf.RoundToInt(v * 255f).ToString(), ValheimTheme.LabelSmall, GUILayout.Width(30));
            GUILayout.EndHorizontal();
            // A moved slider snaps to whole 0-255 steps so the value matches its label: 0.5 becomes
            // 128/255, about 0.502. An untouched one gives the value back as it is.
            return v == value ? value : Mathf.Round(v * 255f) / 255f;
        }

        /// <summary>
        /// Adds 8 units of space, a full-width one-unit divider, then 8 more.
        /// </summary>
        private static void Section()
        {
            GUILayout.Space(8);
            Rect d = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            ValheimTheme.DrawDivider(d.x, d.y, d.width);
            GUILayout.Space(8);
        }
    }
}
