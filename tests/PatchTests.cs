/*
 * Checks the game-side effects of the plugin's patches by reading the host's "screen" report. An
 * open party menu must stop both player and controller input and free the cursor. The game's own
 * bars over characters are hidden for teammates only while bar replacement and nameplates are both
 * on and the player is in a party.
 */
using UnityEngine;
using Xunit;

namespace PartyPlus.Tests
{
    /// <summary>The Harmony patches at work on the game's input, cursor and bars over characters.</summary>
    public class PatchTests
    {
        [Fact]
        public void OpenMenuBlocksGameInputAndFreesTheCursor()
        {
            using var s = new Session(null, "start Midgard Alice");
            Assert.Contains("cursor Locked, hidden; game takes input: controller yes, player yes", s.Run("screen"));
            s.Run("key P", "hold W", "wait 1");
            Assert.Contains("cursor None, visible; game takes input: controller no, player no", s.Run("screen"));
            // With W held for a second behind the open menu, the player has not moved.
            Assert.Equal(0f, Player.m_localPlayer.transform.position.z);

            s.Run("key P", "wait 1", "release W");
            Assert.Contains("cursor Locked, hidden; game takes input: controller yes, player yes", s.Run("screen"));
            // Once the menu closes, the still-held W moves the player more than 4 units in one
            // second.
            Assert.True(Player.m_localPlayer.transform.position.z > 4f);
        }

        [Fact]
        public void GameBarsOverTeammatesAreHidden()
        {
            using var s = new Session(null, "start Midgard Alice", "join Bob 0 0 10", "join Carl 0 0 20", "mob $enemy_troll 5 0 20");
            Assert.Contains("game bars over: Bob, Carl, Тролль;", s.Run("screen"));
            s.Run("rpc Bob Invite Alice", "key Y");
            Assert.Contains("game bars over: Carl, Тролль;", s.Run("screen"));

            Transform bob = Session.Body("Bob").transform;
            bob.position = new Vector3(0f, 0f, 100f);
            // Bob's bar stays hidden after he leaves range and comes back.
            s.Run("wait 0.1");
            bob.position = new Vector3(0f, 0f, 10f);
            Assert.Contains("game bars over: Carl, Тролль;", s.Run("screen"));
        }

        [Fact]
        public void GameBarsStayWithEitherSettingOffOrOutsideAParty()
        {
            using var s = new Session("[2 - Клиент]\nЗаменять стандартную полосу над тиммейтами = false\n",
                                      "start Midgard Alice", "join Bob 0 0 10", "rpc Bob Invite Alice", "key Y");
            Assert.Contains("game bars over: Bob;", s.Run("screen"));
            PartyPlusPlugin.HideVanillaBars.Value = true;
            PartyPlusPlugin.NameplatesEnabled.Value = false;
            // Turning HideVanillaBars on is not enough; nameplates must be on too.
            Assert.Contains("game bars over: Bob;", s.Run("screen"));
            PartyPlusPlugin.NameplatesEnabled.Value = true;
            // Outside a party, Bob's bar is shown again.
            Assert.Contains("game bars over: Bob;", s.Run("rpc Bob Leave", "screen"));
        }
    }
}
