/*
 * Drives the party feature end to end through Session. Each test starts a world from host
 * commands, sends RPCs as joined players, and presses keys or clicks menu controls as the local
 * player. It then checks the printed output and PartyClient's static state, which is what the
 * local client believes. Lines starting "-> Name:" are RPCs sent to that peer, and "[Center]" and
 * "[TopLeft]" are messages shown to the local player. PartyPlus_State carries a member count
 * followed by six fields per member: name, online flag, body flag, position, health and maximum
 * health.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PartyPlus.Tests
{
    /// <summary>Invites, answers, leaving, sync and saved parties, through the host's rpc, keys and clicks.</summary>
    public class PartyTests
    {
        /// <summary>
        /// Alice hosts Midgard as the local player. Bob joins at z 10 with 80 of 100 health and
        /// Carl at z 40, so the state strings show Bob at (0.0, 0.0, 10.0) with 80, 100.
        /// </summary>
        private static readonly string[] World = { "start Midgard Alice", "join Bob 0 0 10 80 100", "join Carl 0 0 40" };

        [Fact]
        public void InviteAndAcceptFormTheParty()
        {
            using var s = new Session(null, World);
            string invited = s.Run("rpc Bob Invite Alice");
            // Carriage returns are stripped so the two-line prompt matches whatever line endings
            // are printed.
            Assert.Contains("[Center] Bob приглашает тебя в пати\n[Y] принять   [N] отклонить", invited.Replace("\r", ""));
            Assert.Contains("-> Bob: PartyPlus_Message(Приглашение отправлено: Alice)", invited);

            string joined = s.Run("key Y");
            Assert.Contains("[TopLeft] Alice вступил в пати", joined);
            Assert.Contains("-> Bob: PartyPlus_Message(Alice вступил в пати)", joined);
            // The inviter is listed first, then Alice, the local host at the origin with full
            // health, each with six fields after the count 2.
            Assert.Contains("-> Bob: PartyPlus_State([2, Bob, True, True, (0.0, 0.0, 10.0), 80, 100, Alice, True, True, (0.0, 0.0, 0.0), 100, 100])", joined);
            Assert.Equal(new[] { "Bob", "Alice" }, PartyClient.Members.Select(m => m.Name));

            s.Run("key P");
            // Click picks the first Invite button drawn after Carl's name, the one on Carl's row.
            // Alice, not only Bob, can invite.
            Assert.Contains("-> Carl: PartyPlus_InviteReceived(Alice)", s.Click("Пригласить", "Carl"));
            // The state now counts three members and still begins with Bob.
            Assert.Contains("-> Carl: PartyPlus_State([3, Bob", s.Run("rpc Carl Accept"));
        }

        [Fact]
        public void DeclineTellsTheInviterAndAnUnansweredInviteLapses()
        {
            using var s = new Session(null, World);
            s.Run("rpc Bob Invite Alice");
            Assert.Contains("-> Bob: PartyPlus_Message(Alice отклонил приглашение)", s.Run("key N"));
            Assert.Null(PartyClient.InviteFrom);
            // Declining with no pending invite prints nothing at all.
            Assert.Equal("", s.Run("rpc Carl Decline"));

            // The default invite lifetime is 30 seconds, so at 29.5 the invite is still pending
            // and one more second lets it lapse.
            s.Run("rpc Carl Invite Alice", "wait 29.5");
            Assert.Equal("Carl", PartyClient.InviteFrom);
            s.Run("wait 1");
            Assert.Null(PartyClient.InviteFrom);
            // Pressing Y after the lapse joins nothing.
            Assert.DoesNotContain("вступил", s.Run("key Y"));
        }

        [Fact]
        public void InviteRules()
        {
            using var s = new Session("[1 - Сервер]\nМаксимальный размер пати = 2\n", "start Midgard dedicated", "join Bob", "join Carl", "join Dan");
            Assert.Contains("-> Bob: PartyPlus_Message(Игрок «Nobody» не в сети)", s.Run("rpc Bob Invite Nobody"));
            // Inviting yourself, here with the name in lower case, draws no reply at all. The next
            // step shows "carl" still reaching Carl, so name lookup ignores case.
            Assert.Equal("", s.Run("rpc Bob Invite bob"));
            s.Run("rpc Bob Invite carl", "rpc Carl Accept");
            Assert.Contains("-> Dan: PartyPlus_Message(Carl уже в пати)", s.Run("rpc Dan Invite Carl"));
            // Bob and Carl already fill the cap of two.
            Assert.Contains("-> Bob: PartyPlus_Message(Пати заполнено)", s.Run("rpc Bob Invite Dan"));
            // Carl leaving dissolves the one-member party, so Bob is free to invite again. Eve
            // then holds invites from Dan and from Bob.
            s.Run("join Eve", "rpc Dan Invite Eve", "rpc Carl Leave", "rpc Bob Invite Eve");
            // Bob, whose invite came last, is the one told of the decline.
            Assert.Contains("-> Bob: PartyPlus_Message(Eve отклонил приглашение)", s.Run("rpc Eve Decline"));
        }

        [Fact]
        public void AcceptRules()
        {
            // Cap of two, invite lifetime of 5 s and a sync every 5 s, so an invite can be expired
            // yet not yet removed.
            using var s = new Session("[1 - Сервер]\nМаксимальный размер пати = 2\nВремя жизни приглашения = 5\nЧастота обновления = 5\n",
                                      "start Midgard dedicated", "join Bob", "join Carl", "join Dan", "join Eve", "join Fay");
            Assert.Contains("-> Bob: PartyPlus_Message(Нет активных приглашений)", s.Run("rpc Bob Accept"));
            s.Run("rpc Bob Invite Carl", "rpc Bob Invite Dan", "rpc Carl Accept");
            // Dan's invite outlived the party filling up. Accepting it fails and uses it up, as
            // the repeat shows.
            Assert.Contains("-> Dan: PartyPlus_Message(Пати уже заполнено)", s.Run("rpc Dan Accept"));
            Assert.Contains("-> Dan: PartyPlus_Message(Нет активных приглашений)", s.Run("rpc Dan Accept"));

            // Eve, in a party with Fay, takes Dan's invite: her old party is dissolved.
            s.Run("rpc Dan Invite Eve", "rpc Eve Invite Fay", "rpc Fay Accept");
            string moved = s.Run("rpc Eve Accept");
            Assert.Contains("-> Fay: PartyPlus_Message(Eve перешёл в другое пати. Пати распущено)", moved);
            Assert.Contains("-> Fay: PartyPlus_State([0])", moved);
            Assert.Contains("-> Eve: PartyPlus_State([2, Dan", moved);

            // Past InviteTimeout the invite has expired; the next sync tick drops it altogether.
            s.Run("rpc Eve Leave", "rpc Dan Invite Fay", "wait 5.2");
            Assert.Contains("-> Fay: PartyPlus_Message(Приглашение истекло)", s.Run("rpc Fay Accept"));
            // Ten seconds spans two 5 s sync ticks, well past the 5 s lifetime.
            s.Run("rpc Dan Invite Fay", "wait 10");
            Assert.Contains("-> Fay: PartyPlus_Message(Нет активных приглашений)", s.Run("rpc Fay Accept"));
        }

        [Fact]
        public void LeaveTellsTheOthersAndDissolvesAPartyOfOne()
        {
            using var s = new Session(null, World);
            s.Run("rpc Bob Invite Alice", "key Y", "rpc Bob Invite Carl", "rpc Carl Accept");
            string left = s.Run("rpc Carl Leave");
            // The leaver receives an empty state [0], meaning no party.
            Assert.Contains("-> Carl: PartyPlus_State([0])", left);
            Assert.Contains("[TopLeft] Carl вышел из пати", left);
            Assert.Contains("-> Bob: PartyPlus_Message(Carl вышел из пати)", left);
            // Bob and Alice remain, so the party survives with Bob first.
            Assert.Contains("-> Bob: PartyPlus_State([2, Bob", left);

            s.Run("key P");
            // Without Alice, Bob would be alone, so the party is dissolved and Bob gets both the
            // notice and an empty state.
            string dissolved = s.Click("Покинуть пати");
            Assert.Contains("-> Bob: PartyPlus_Message(Alice вышел из пати. Пати распущено)", dissolved);
            Assert.Contains("-> Bob: PartyPlus_State([0])", dissolved);
            Assert.False(PartyClient.InParty);
            Assert.Contains("-> Bob: PartyPlus_Message(Ты не в пати)", s.Run("rpc Bob Leave"));
        }

        [Fact]
        public void StateIsSentEverySyncIntervalAndApplied()
        {
            // Sync every 2 s. Carl joins without coordinates, and the state reports him with no
            // body and health 0 of 25.
            using var s = new Session("[1 - Сервер]\nЧастота обновления = 2\n", "start Midgard Alice", "join Bob 0 0 10 80 100", "join Carl");
            s.Run("rpc Bob Invite Alice", "key Y", "rpc Bob Invite Carl", "rpc Carl Accept");
            // Health is changed on Bob's body directly, and only a sync carries it to Alice.
            Session.Body("Bob").m_health = 40f;
            string synced = s.Run("wait 4");
            // Four seconds at a 2 s interval gives exactly two state messages to Bob.
            Assert.Equal(2, Regex.Matches(synced, "-> Bob: PartyPlus_State").Count);
            Assert.Contains("[3, Bob, True, True, (0.0, 0.0, 10.0), 40, 100, Alice, True, True, (0.0, 0.0, 0.0), 100, 100, Carl, True, False, (0.0, 0.0, 0.0), 0, 25]", synced);
            Assert.Equal(40f, PartyClient.Members[0].Hp);
            Assert.False(PartyClient.Members[2].HasBody);

            // One more tick after Carl quits marks him offline in Alice's copy.
            s.Run("quit Carl", "wait 2");
            Assert.False(PartyClient.Members[2].Online);
        }

        [Fact]
        public void PartiesAreSavedPerWorldAndLoadedOnStart()
        {
            using var s = new Session(null, World);
            s.Run("rpc Bob Invite Alice", "key Y");
            // Parties are saved one line per party, names tab-separated with the leader first, in
            // a file named after the world.
            Assert.Equal(new[] { "Bob\tAlice" }, File.ReadAllLines(Path.Combine(s.ConfigDir, "PartyPlus", "parties_Midgard.txt")));

            // After a restart the saved party is restored and reaches Alice's client within half a
            // second of Bob rejoining.
            Assert.Contains("[PartyPlus] Загружено пати: 1", s.Run("stop", "start Midgard Alice", "join Bob", "wait 0.5"));
            Assert.Equal(new[] { "Bob", "Alice" }, PartyClient.Members.Select(m => m.Name));
            // A world with no saved file loads nothing and logs no count.
            Assert.DoesNotContain("Загружено", s.Run("stop", "start Valhalla Alice"));
        }

        [Fact]
        public void LoadKeepsEachNameInOnePartyOfTwoOrMore()
        {
            using var s = new Session();
            string dir = Path.Combine(s.ConfigDir, "PartyPlus");
            Directory.CreateDirectory(dir);
            // The slash in the world name becomes an underscore in the file name. "Ann Ben ben"
            // keeps Ann and Ben, since names compare ignoring case. "Cid" alone is dropped. In
            // "Ben Dan", Ben is already taken, leaving Dan alone, so that line is dropped too. "
            // Eve  Fay" is trimmed and its empty field skipped, giving Eve and Fay: two parties in
            // all.
            File.WriteAllLines(Path.Combine(dir, "parties_Mid_gard.txt"), new[] { "Ann\tBen\tben", "Cid", "Ben\tDan", " Eve \t\tFay" });
            Assert.Contains("[PartyPlus] Загружено пати: 2", s.Run("start Mid/gard Alice", "join Ben", "join Dan", "join Eve"));
            // Dan ends up in no party, while Ben and Eve each belong to one.
            Assert.Contains("-> Dan: PartyPlus_Message(Ты не в пати)", s.Run("rpc Dan Leave"));
            Assert.Contains("-> Ben: PartyPlus_State([0])", s.Run("rpc Ben Leave"));
            Assert.Contains("-> Eve: PartyPlus_State([0])", s.Run("rpc Eve Leave"));
        }

        [Fact]
        public void DedicatedServerTicksAndAnswersWithNoUi()
        {
            // With no local player, Bob at z 10 and Carl at z 40 get the default health of 100 of
            // 100.
            using var s = new Session(null, "start Midgard dedicated", "join Bob 0 0 10", "join Carl 0 0 40");
            s.Run("rpc Bob Invite Carl", "rpc Carl Accept");
            string synced = s.Run("wait 0.5");
            Assert.Contains("-> Bob: PartyPlus_State([2, Bob, True, True, (0.0, 0.0, 10.0), 100, 100, Carl, True, True, (0.0, 0.0, 40.0), 100, 100])", synced);
            Assert.Contains("-> Carl: PartyPlus_State([2, Bob", synced);
            // Nothing at all is drawn, since a dedicated server has no UI.
            Assert.Empty(UnityEngine.Engine.Record);
        }
    }
}
