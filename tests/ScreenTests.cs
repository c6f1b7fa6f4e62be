/*
 * Checks what PartyUI draws and how its controls behave by reading Engine.Record and the host's
 * "screen" dump. Engine.Record lists each drawn item with its kind, text, rect, tint and control
 * number. Coordinates such as @29,285 are pixel positions on the host's screen. The tests cover
 * teammate cards, the draggable HUD, nameplates, pings and the rules that bar them, the invite
 * banner, the menu and its sliders, keys ignored during other input, and UI scaling.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PartyPlus.Tests
{
    /// <summary>What PartyUI draws and what its keys and controls do, read from the host's screen.</summary>
    public class ScreenTests
    {
        /// <summary>
        /// Alice hosts. Bob, at z 10 with 80 of 100 health, and Carl, joined without coordinates,
        /// end up in Alice's party. Dan near the origin, a troll and a rock stay outside it as
        /// things to look at.
        /// </summary>
        private static readonly string[] Party =
        {
            "start Midgard Alice", "join Bob 0 0 10 80 100", "join Carl", "join Dan 3 0 5", "mob $enemy_troll 5 0 20", "rock -5 0 20",
            "rpc Bob Invite Alice", "key Y", "rpc Bob Invite Carl", "rpc Carl Accept",
        };

        /// <summary>The names over teammates' heads: nameplate labels are 240 units wide.</summary>
        private static string[] Plates() => Engine.Record.Where(d => d.Kind == "label" && d.Rect.width == 240f).Select(d => d.Text).Distinct().ToArray();

        [Fact]
        public void HudShowsACardForEachTeammate()
        {
            using var s = new Session(null, Party);
            // Dan joins and then quits so his card shows offline; the wait lets a sync deliver
            // that.
            s.Run("rpc Bob Invite Dan", "rpc Dan Accept", "quit Dan", "wait 0.5");
            string screen = s.Run("screen");
            // The fill width follows the health fraction: 157 pixels at 80 of 100 here and 39 at
            // 20 of 100 below.
            Assert.Contains("«80 / 100» @29,285 200x17", screen);
            Assert.Contains("box @32,289 157x11 tint B8E0F2FF", screen);
            Assert.Contains("«Carl» @31,323", screen);
            // Carl, with no body, shows as dead. Cards sit 56 pixels apart, with Carl's name at
            // 323 and Dan's at 379.
            Assert.Contains("«мёртв» @31,343", screen);
            Assert.Contains("«Dan» @31,379", screen);
            Assert.Contains("«не в сети» @31,399", screen);

            Session.Body("Bob").m_health = 20f;
            // 20 of 100 is below the default low threshold of 0.3, so the fill switches to the
            // low-health colour.
            Assert.Contains("box @32,289 39x11 tint F24C38FF", s.Run("screen"));
        }

        [Fact]
        public void UnlockedHudCanBeDraggedAndReset()
        {
            using var s = new Session(null, "start Midgard Alice", "key P");
            // The lock option's text begins with a space. Clicking it unlocks the HUD and shows a
            // drag hint.
            s.Click(" Закрепить панель пати на месте");
            Assert.False(PartyPlusPlugin.HudLocked.Value);
            Assert.Contains("«Панель пати — тащи мышью» @21,276", s.Run("screen"));

            // Dragging by (300, 200) moves the default (20, 260) to (320, 460), which is saved to
            // the cfg.
            s.Run("drag 30 270 330 470");
            Assert.Contains("HUD позиция X = 320\nHUD позиция Y = 460", File.ReadAllText(s.CfgPath).Replace("\r", ""));
            s.Run("drag 330 470 5000 5000");
            // A drag far off screen is clamped to (1700, 1030).
            Assert.Equal((1700f, 1030f), (PartyPlusPlugin.HudX.Value, PartyPlusPlugin.HudY.Value));

            s.Click("Сбросить позицию панели");
            Assert.Equal((20f, 260f), (PartyPlusPlugin.HudX.Value, PartyPlusPlugin.HudY.Value));
            s.Run("key P");
            Assert.DoesNotContain("тащи", s.Run("screen"));
            // The hint also shows while the inventory is open.
            Assert.Contains("тащи", s.Run("open inventory", "screen"));
            // After clicking control 0 the hint stays hidden, even with the inventory still open.
            s.Run("key P", "click 0", "key P");
            Assert.DoesNotContain("тащи", s.Run("screen"));
        }

        [Fact]
        public void NameplatesOverTeammatesInView()
        {
            using var s = new Session(null, Party);
            string screen = s.Run("screen");
            // The 240-wide plate is centred at x 959, with Bob's distance of 10 m shown beneath
            // it.
            Assert.Contains("«Bob» @839,471 240x22", screen);
            Assert.Contains("«10 м» @878,505", screen);
            // Only Bob gets a plate: Carl has no body and Dan is not in the party.
            Assert.Equal(new[] { "Bob" }, Plates());

            PartyPlusPlugin.NameplateMaxDistance.Value = 9f;
            s.Run("wait 0.1");
            // A 9 m limit hides Bob at 10 m; the wait lets a frame redraw.
            Assert.Empty(Plates());
            PartyPlusPlugin.NameplateMaxDistance.Value = 11f;
            s.Run("look 0 0 -100");
            // Looking away hides the plate even inside the 11 m limit.
            Assert.Empty(Plates());
            s.Run("look 0 1 10");
            Assert.Equal(new[] { "Bob" }, Plates());
            PartyPlusPlugin.NameplatesEnabled.Value = false;
            s.Run("wait 0.1");
            Assert.Empty(Plates());
        }

        [Fact]
        public void PingMarksWhatTheCameraLooksAt()
        {
            using var s = new Session(null, "start Midgard Alice", "join Bob 0 0 10", "mob $enemy_troll 5 0 20", "rock -5 0 20", "look 0 1 10");
            // Outside a party, the ping is shown only locally and is labelled with the player
            // looked at.
            string solo = s.Run("key Mouse2");
            Assert.Contains("[TopLeft] Alice: Bob", solo);
            Assert.DoesNotContain("PingShow", solo);

            s.Run("rpc Bob Invite Alice", "key Y", "look 5 1 20");
            string troll = s.Run("key Mouse2");
            // The hit point lies short of the troll's position, and the label names it as an
            // enemy.
            Assert.Contains("-> Bob: PartyPlus_PingShow(Alice, (4.8, 1.0, 19.2), Враг: Тролль)", troll);
            Assert.Contains("[TopLeft] Alice: Враг: Тролль", troll);
            string screen = s.Run("screen");
            Assert.Contains("«Alice: Враг: Тролль» @", screen);
            Assert.Contains("«20 м» @", screen);
            Assert.Single(PartyClient.Pings);

            // Looking at the rock gives the generic label. Each 0.2 s wait lets the next ping
            // through.
            Assert.Contains("[TopLeft] Alice: Сюда", s.Run("look -5 0 20", "wait 0.2", "key Mouse2"));
            // Aimed up and away, the ping is refused and the message states the 150 m limit.
            Assert.Contains("[TopLeft] Слишком далеко для пинга (макс. 150 м)", s.Run("look 0 50 -100", "wait 0.2", "key Mouse2"));
            // After eight seconds no marker is drawn any more.
            s.Run("wait 8");
            Assert.DoesNotContain(Engine.Record, d => d.Text == "▼");
            string label = new string('я', 60);
            // A ping sent by Bob through the RPC is relayed with its label cut to the first 48 of
            // its 60 characters.
            Assert.Contains($"-> Bob: PartyPlus_PingShow(Bob, (1.0, 0.0, 5.0), {label.Substring(0, 48)})", s.Run($"rpc Bob Ping 1 0 5 {label}"));
        }

        [Fact]
        public void PingIsNotSentWhenBarred()
        {
            using var s = new Session(null, "start Midgard Alice", "join Bob 0 0 10", "look 0 1 10", "key Mouse2");
            // The setup's ping was just sent, so one right after it sends nothing.
            Assert.Equal("", s.Run("key Mouse2"));
            foreach (string open in new[] { "inventory", "map", "store" })
                Assert.Equal("", s.Run("open " + open, "wait 0.3", "key Mouse2", "close " + open));
            // The open party menu blocks it too.
            Assert.Equal("", s.Run("key P", "key Mouse2", "key P", "wait 0.3"));
            PartyPlusPlugin.PingsEnabled.Value = false;
            Assert.Equal("", s.Run("key Mouse2"));
        }

        [Fact]
        public void PingMarkerTakesScaleAndOpacity()
        {
            using var s = new Session("[2 - Клиент]\nРазмер пинга = 2\nПрозрачность пинга = 0.5\n", "start Midgard Alice", "join Bob 0 0 10",
                                      "rpc Bob Invite Alice", "key Y", "look 0 1 10", "key Mouse2");
            Drawn marker = Engine.Record.Last(d => d.Text == "▼");
            // Scale 2 gives an 80 by 68 marker, and opacity 0.5 changes only its alpha.
            Assert.Equal((80f, 68f), (marker.Rect.width, marker.Rect.height));
            Assert.Equal(0.5f, marker.Tint.a);
            // The label drawn last keeps a white tint.
            Assert.True(Engine.Record.Last(d => d.Kind == "label").Tint.IsWhite);
        }

        [Fact]
        public void InviteBannerWhileTheMenuIsClosed()
        {
            using var s = new Session(null, "start Midgard Alice", "join Bob", "rpc Bob Invite Alice");
            string screen = s.Run("screen");
            // The banner shows while the menu is closed and is gone once it opens.
            Assert.Contains("«Bob приглашает тебя в пати» @721,99", screen);
            Assert.Contains("«[Y] принять    [N] отклонить    [P] меню»", screen);
            Assert.DoesNotContain("приглашает", s.Run("key P", "screen"));
        }

        [Fact]
        public void MenuShowsTheInvitePartyPlayersAndSettings()
        {
            using var s = new Session("[2 - Клиент]\nРазмер пинга = 1.23\nПорог малого здоровья = 1\n",
                "start Midgard Alice", "join Bob 0 0 10 80 100", "join Carl", "rpc Bob Invite Alice", "key P");
            string menu = s.Run("screen");
            // Opening the menu leaves values off the sliders' steps as they are.
            Assert.Equal((1.23f, 1f, 0.72f), (PartyPlusPlugin.PingScale.Value, PartyPlusPlugin.HpLowThreshold.Value, PartyPlusPlugin.HpColor.Value.r));
            Assert.Contains("window «Пати» @750,240 420x600", menu);
            Assert.Contains("«Приглашение от Bob»", menu);
            Assert.Contains("«Ты не в пати. Пригласи кого-нибудь ниже.»", menu);
            s.Click("Принять");
            menu = s.Run("screen");
            Assert.Contains("«Alice (ты)»", menu);
            Assert.Contains("«80 / 100»", menu);
            // Control numbers are the bracketed values: Leave is control 0 and Carl's Invite
            // button is 1.
            Assert.Contains("[0] button «Покинуть пати»", menu);
            Assert.Contains("«Carl»", menu);
            Assert.Contains("[1] button «Пригласить»", menu);
            Assert.Contains("[29] button «Закрыть [P]»", menu);

            s.Run($"slide {s.Slider(0)} 1.52");
            // 1.52 snaps to the slider's step, giving 1.5.
            Assert.Equal(1.5f, PartyPlusPlugin.PingScale.Value);
            s.Run($"slide {s.Slider(1)} 0.85");
            Assert.Equal(0.25f, PartyPlusPlugin.PingOpacity.Value, 3);
            string shown = s.Run("screen");
            Assert.Contains("«75%»", shown);
            Assert.Contains("slider «» 0.85 (0.1..1)", shown);

            // The fourth button after the HP colour heading is a preset; clicking it sets FAD14C.
            int yellow = Engine.Record.SkipWhile(d => d.Text != "Цвет полосы HP").Where(d => d.Kind == "button").ElementAt(3).Control;
            s.Run("click " + yellow);
            Assert.Equal("FAD14C", ColorUtility.ToHtmlStringRGB(PartyPlusPlugin.HpColor.Value));
            s.Run($"slide {s.Slider(2)} 0.5");
            // The red slider at 0.5 stores 128/255, since 0.5 × 255 = 127.5 rounds up.
            Assert.Equal(128f / 255f, PartyPlusPlugin.HpColor.Value.r);
            s.Run($"slide {s.Slider(8)} 0.47");
            // 0.47 snaps to 0.45.
            Assert.Equal(0.45f, PartyPlusPlugin.HpLowThreshold.Value, 3);
            // A threshold of 0 is shown as off.
            Assert.Contains("«выкл»", s.Run($"slide {s.Slider(8)} 0", "screen"));
            s.Click("Закрыть [P]");
            Assert.False(PartyUI.MenuOpen);
        }

        [Fact]
        public void KeysAreIgnoredWhileTypingOrInTheMenu()
        {
            using var s = new Session(null, "start Midgard Alice", "join Bob", "rpc Bob Invite Alice");
            foreach (string open in new[] { "chat", "console", "textinput", "menu" })
            {
                // With chat, console, text input or the game menu open, P and Y are both ignored.
                s.Run("open " + open, "key P", "key Y", "close " + open);
                Assert.False(PartyUI.MenuOpen);
            }
            s.Run("key P", "key Y");
            // Y is ignored while the party menu is open, so the invite stays pending.
            Assert.True(PartyUI.MenuOpen);
            Assert.Equal("Bob", PartyClient.InviteFrom);
        }

        [Fact]
        public void UiScaleScalesTheUiAndTheGameFontIsUsed()
        {
            using var s = new Session("[2 - Клиент]\nМасштаб интерфейса = 2\n", "start Midgard Alice", "key P");
            string screen = s.Run("screen");
            // Scale 2 doubles 420x600 to 840x1200 and keeps it centred: (1920 − 840)/2 = 540 and
            // (1080 − 1200)/2 = −60, the same centring that gives 750,240 at scale 1.
            Assert.Contains("window «Пати» @540,-60 840x1200", screen);
            // The game's font is reported as in use.
            Assert.Contains("fonts: AveriaSerifLibre-Bold", screen);
        }
    }
}
