/*
 * Checks the plugin's lifecycle and network roles. Loading binds its settings, clamps and rewrites
 * the cfg, adds PartyUI and installs patches that disposal removes. Starting a world registers the
 * RPCs, and stopping clears them along with pending invites and the open menu. A hand-built client
 * world shows the client answering only client-side RPCs and ignoring state sent by anyone but the
 * server.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PartyPlus.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// True when the entry's description tags include a ConfigurationManagerAttributes with
        /// IsAdminOnly set.
        /// </summary>
        private static bool AdminOnly(ConfigEntryBase e) =>
            e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);

        [Fact]
        public void LoadBindsEverySettingAndAppliesThePatches()
        {
            using var s = new Session("[1 - Сервер]\nМаксимальный размер пати = 50\nЧастота обновления = 2\n\n[2 - Клиент]\nКлавиша меню пати = LeftControl + M\n");
            Assert.Contains("[Info   :PartyPlus] PartyPlus 1.6.1 загружен", s.Output);
            // 50 is over the limit and is clamped to 10, which is also what gets written back to
            // the file.
            Assert.Equal(10, PartyPlusPlugin.MaxPartySize.Value);
            Assert.Equal(2f, PartyPlusPlugin.SyncInterval.Value);
            Assert.Equal("LeftControl + M", PartyPlusPlugin.MenuKey.Value.ToString());
            string cfg = File.ReadAllText(s.CfgPath);
            // Settings missing from the written cfg are saved with their defaults.
            foreach (string line in new[] { "Максимальный размер пати = 10", "Время жизни приглашения = 30", "Клавиша пинга = Mouse2",
                                            "Цвет полосы HP = B8E0F2FF", "Порог малого здоровья = 0.3", "Шрифт игры = true" })
                Assert.Contains(line, cfg);

            var entries = typeof(PartyPlusPlugin).GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
            // Every public static ConfigEntryBase field counts, 25 in all.
            Assert.Equal(25, entries.Count);
            // Exactly the entries in the server section are admin-only.
            Assert.All(entries, e => Assert.Equal(e.Section == "1 - Сервер", AdminOnly(e)));

            Assert.NotNull(s.Host.Plugin.GetComponent<PartyUI>());
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            // Sorted ordinally so the check does not depend on patch order.
            Assert.Equal(new[] { "EnemyHud.UpdateHuds", "Game.Start", "GameCamera.UpdateMouseCapture", "Player.TakeInput", "PlayerController.TakeInput" },
                         patched.OrderBy(n => n, System.StringComparer.Ordinal));

            // Disposing here unpatches. The later using disposal does nothing, since
            // Session.Dispose returns once the config folder is gone.
            s.Dispose();
            Assert.False(Harmony.HasAnyPatches(PartyPlusPlugin.ModGuid));
        }

        [Fact]
        public void StartRegistersAndStopClears()
        {
            using var s = new Session(null, "start Midgard Alice", "join Bob 0 0 10", "join Carl");
            Assert.True(PartyNet.Registered);
            s.Run("rpc Bob Invite Alice", "rpc Carl Invite Bob", "key P");
            Assert.True(PartyUI.MenuOpen);

            s.Run("stop");
            Assert.False(PartyNet.Registered);
            Assert.False(PartyUI.MenuOpen);
            // Stopping also leaves no ZNet.instance.
            Assert.Null(ZNet.instance);

            s.Run("start Midgard Alice", "join Bob", "join Carl");
            Assert.True(PartyNet.Registered);
            Assert.Null(PartyClient.InviteFrom);
            // Carl's invite to Bob did not survive the restart.
            Assert.Contains("-> Bob: PartyPlus_Message(Нет активных приглашений)", s.Run("rpc Bob Accept"));
        }

        [Fact]
        public void ClientRegistersOnlyItsHandlersAndTrustsOnlyTheServer()
        {
            using var s = new Session();
            var world = new GameObject("client");
            ZNet net = world.AddComponent<ZNet>();
            // A client world built by hand: not a server, with the server and Bob as peers and
            // Alice as the profile.
            net.m_isServer = false;
            var server = new ZNetPeer { m_playerName = "server" };
            var bob = new ZNetPeer { m_playerName = "Bob" };
            net.m_peers.AddRange(new[] { server, bob });
            world.AddComponent<MessageHud>();
            world.AddComponent<Game>().m_playerProfile = new PlayerProfile("Alice");
            try
            {
                // A short wait lets the plugin notice the world and register.
                s.Run("wait 0.1");
                Assert.True(PartyNet.Registered);
                // Invite is handled on the server side, so the client has no handler for it.
                Assert.Contains("no handler for RPC PartyPlus_Invite", Deliver(s, server, "PartyPlus_Invite", "Bob"));
                var forged = new ZPackage();
                forged.Write(1);
                forged.Write("Bob");
                // A state package claiming a one-member party with Bob comes from Bob rather than
                // the server, and leaves the client out of any party.
                Deliver(s, bob, "PartyPlus_State", forged);
                Assert.False(PartyClient.InParty);
                Assert.Contains("[TopLeft] с сервера", Deliver(s, server, "PartyPlus_Message", "с сервера"));
                s.Run("key P");
                Assert.Contains("-> server: PartyPlus_Invite(Bob)", s.Click("Пригласить", "Bob"));
            }
            finally { Object.Destroy(world); }
        }

        /// <summary>
        /// Delivers an RPC as if sent from that peer's uid and returns only the output printed
        /// meanwhile.
        /// </summary>
        private static string Deliver(Session s, ZNetPeer from, string method, params object[] args)
        {
            int before = s.Output.Length;
            ZRoutedRpc.instance.Deliver(from.m_uid, method, args);
            return s.Output.Substring(before);
        }
    }
}
