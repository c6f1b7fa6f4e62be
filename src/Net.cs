/*
 * Carries party traffic over ZRoutedRpc: PartyNet names the routed methods, registers handlers
 * when a world's network objects exist, and sends to the server node or to a given peer.
 * PartyServer works on the server and keeps parties keyed by player name (case-insensitive),
 * pending invites and a per-world save file under the BepInEx config folder. Client requests are
 * resolved against connected peers by name, change these tables, save when membership changes, and
 * are answered through the Message, InviteReceived, PingShow and State RPCs. Tick resends every
 * party's state at SyncInterval, which keeps clients' member lists, positions and health current.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PartyPlus
{
    /// <summary>
    /// Общение через маршрутную сеть ZRoutedRpc.
    /// Запросы клиентов идут на сервер, сервер рассылает ответы участникам.
    /// </summary>
    public static class PartyNet
    {
        /// <summary>
        /// These names must match on every peer; handlers for the first five are registered only on
        /// the server, the last four on every node including the server.
        /// </summary>
        public const string Invite = "PartyPlus_Invite";
        public const string Accept = "PartyPlus_Accept";
        public const string Decline = "PartyPlus_Decline";
        public const string Leave = "PartyPlus_Leave";
        public const string Ping = "PartyPlus_Ping";
        public const string State = "PartyPlus_State";
        public const string InviteReceived = "PartyPlus_InviteReceived";
        public const string Message = "PartyPlus_Message";
        public const string PingShow = "PartyPlus_PingShow";

        /// <summary>
        /// Set true after Register completes; stays false if ZRoutedRpc or ZNet was missing.
        /// </summary>
        public static bool Registered;

        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null) return;

            // сначала сбрасываем состояние, иначе состояние предыдущего мира остаётся
            PartyServer.Reset();
            PartyClient.Reset();

            // Save loading and request handlers run only on the server, while client handlers are
            // registered on every node, so a listen-server host also receives its own party state.
            if (ZNet.instance.IsServer())
            {
                PartyServer.Load();
                rpc.Register<string>(Invite, PartyServer.RPC_Invite);
                rpc.Register(Accept, PartyServer.RPC_Accept);
                rpc.Register(Decline, PartyServer.RPC_Decline);
                rpc.Register(Leave, PartyServer.RPC_Leave);
                rpc.Register<Vector3, string>(Ping, PartyServer.RPC_Ping);
            }
            rpc.Register<ZPackage>(State, PartyClient.RPC_State);
            rpc.Register<string>(InviteReceived, PartyClient.RPC_InviteReceived);
            rpc.Register<string>(Message, PartyClient.RPC_Message);
            rpc.Register<string, Vector3, string>(PingShow, PartyClient.RPC_PingShow);
            Registered = true;
        }

        /// <summary>Идентификатор узла сервера (свой, если мы сами сервер).</summary>
        public static long ServerId
        {
            get
            {
                if (ZNet.instance == null) return 0L;
                // On the server this is its own uid, so a host's requests are routed locally.
                if (ZNet.instance.IsServer()) return ZNet.GetUID();
                var peer = ZNet.instance.GetServerPeer();
                return peer != null ? peer.m_uid : 0L;
            }
        }

        public static void ToServer(string method, params object[] args)
        {
            if (ZRoutedRpc.instance == null) return;
            // The args must match the generic parameters the handler was registered with, e.g.
            // Ping takes a Vector3 then a string.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId, method, args);
        }

        public static void ToPeer(long peer, string method, params object[] args)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, method, args);
        }
    }

    /// <summary>
    /// AUTHORITY: только сервер. Пати привязано к миру — состояние пишется в config/PartyPlus рядом с конфигом BepInEx.
    /// </summary>
    public static class PartyServer
    {
        // ник участника → его пати
        private static readonly Dictionary<string, Party> PartyOf = new Dictionary<string, Party>(System.StringComparer.OrdinalIgnoreCase);
        // приглашённый → от кого
        private static readonly Dictionary<string, PendingInvite> Invites = new Dictionary<string, PendingInvite>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One shared instance per party: each member's PartyOf entry points at the same object, so
        /// Distinct over PartyOf.Values yields each party once; Members keeps names in the spelling
        /// they were added with.
        /// </summary>
        private class Party { public readonly List<string> Members = new List<string>(); }
        /// <summary>
        /// Time holds Time.time at invite; RPC_Accept and Tick compare it with InviteTimeout.
        /// </summary>
        private struct PendingInvite { public string From; public float Time; }

        /// <summary>
        /// Read from config at every check rather than cached.
        /// </summary>
        private static int MaxSize => PartyPlusPlugin.MaxPartySize.Value;
        private static float Timeout => PartyPlusPlugin.InviteTimeout.Value;

        /// <summary>Сброс в начале загрузки мира, иначе состояние предыдущего мира протекает в новый.</summary>
        public static void Reset()
        {
            PartyOf.Clear();
            Invites.Clear();
            // With _savePath null Save does nothing, which holds on nodes where Load never runs.
            _timer = 0f;
            _savePath = null;
        }

        // ---------------------------------------------------------------- сохранение

        private static string _savePath;

        /// <summary>Вызывается из PartyNet.Register на сервере.</summary>
        public static void Load()
        {
            // Clears the tables first, so loaded parties replace the current ones instead of
            // merging with them.
            Reset();
            try
            {
                string world = ZNet.instance.GetWorldName();
                if (string.IsNullOrEmpty(world)) world = "world";
                // Makes the world name usable as a file name by replacing each invalid character
                // with '_', e.g. 'a:b' becomes 'a_b' where ':' is invalid.
                foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
                string dir = Path.Combine(BepInEx.Paths.ConfigPath, "PartyPlus");
                Directory.CreateDirectory(dir);
                _savePath = Path.Combine(dir, "parties_" + world + ".txt");
                // No file means no saved parties; the path stays set, so the first Save creates
                // the file.
                if (!File.Exists(_savePath)) return;
                foreach (string line in File.ReadAllLines(_savePath, System.Text.Encoding.UTF8))
                {
                    // Each line is one party: tab-separated names, trimmed, blanks dropped, and
                    // case-insensitive duplicates removed, keeping the first spelling.
                    var names = line.Split('\t')
                                    .Select(n => n.Trim())
                                    .Where(n => n.Length > 0)
                                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                                    .ToList();
                    // Lines with fewer than two distinct names are skipped.
                    if (names.Count < 2) continue;
                    var p = new Party();
                    foreach (string n in names)
                    {
                        if (PartyOf.ContainsKey(n)) continue; // ник в нескольких пати — первое побеждает
                        p.Members.Add(n);
                        PartyOf[n] = p;
                    }
                    // Example: a line 'A\tB' loads first; a later line 'b\tC' keeps only C, and
                    // with one member left C is unmapped again and stays partyless.
                    if (p.Members.Count < 2)
                        foreach (string n in p.Members) PartyOf.Remove(n);
                }
                // Counts distinct Party objects, not members.
                Debug.Log($"[PartyPlus] Загружено пати: {PartyOf.Values.Distinct().Count()}");
            }
            catch (System.Exception e) { Debug.LogWarning("[PartyPlus] Не удалось загрузить пати: " + e.Message); }
        }

        private static void Save()
        {
            if (_savePath == null) return;
            try
            {
                // Distinct because every member maps to the same Party; parties under two members
                // are not written.
                var lines = PartyOf.Values.Distinct().Where(p => p.Members.Count >= 2)
                                   .Select(p => string.Join("\t", p.Members));
                // Overwrites the whole file with the current parties.
                File.WriteAllLines(_savePath, lines, System.Text.Encoding.UTF8);
            }
            catch (System.Exception e) { Debug.LogWarning("[PartyPlus] Не удалось сохранить пати: " + e.Message); }
        }

        // ---------------------------------------------------------------- учёт участников

        // на listen-сервере хоста нет среди пиров ZNet,
        // поэтому своё имя/characterID берём напрямую
        private static bool HostIsPlayer => ZNet.instance != null && !ZNet.instance.IsDedicated();

        /// <summary>
        /// Returns null for an unknown peer or one that is not ready; every request handler below
        /// ignores the request when this is null.
        /// </summary>
        internal static string GetName(long uid)
        {
            if (HostIsPlayer && uid == ZNet.GetUID())
                return Game.instance != null ? Game.instance.GetPlayerProfile()?.GetName() : null;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            return peer != null && peer.IsReady() ? peer.m_playerName : null;
        }

        /// <summary>
        /// A case-insensitive lookup among ready peers, and the host itself on a listen server; 0
        /// means the name is not online, and callers rely on that.
        /// </summary>
        private static long FindByName(string name)
        {
            name = name?.Trim();
            if (string.IsNullOrEmpty(name)) return 0L;
            if (HostIsPlayer && string.Equals(GetName(ZNet.GetUID()), name, System.StringComparison.OrdinalIgnoreCase))
                return ZNet.GetUID();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && string.Equals(peer.m_playerName, name, System.StringComparison.OrdinalIgnoreCase))
                    return peer.m_uid;
            return 0L;
        }

        /// <summary>
        /// ZDOID.None when no character id is known, which leads SendState to report no body.
        /// </summary>
        private static ZDOID GetCharacterId(long uid)
        {
            if (HostIsPlayer && uid == ZNet.GetUID())
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            return peer != null ? peer.m_characterID : ZDOID.None;
        }

        private static void Msg(long uid, string text)
        {
            // uid 0 stands for offline, so messages to offline players are dropped.
            if (uid != 0L) PartyNet.ToPeer(uid, PartyNet.Message, text);
        }

        private static void Msg(string name, string text) => Msg(FindByName(name), text);

        /// <summary>
        /// except is compared case-insensitively; a null except matches no member, so the whole
        /// party gets the text.
        /// </summary>
        private static void MsgParty(Party p, string text, string except = null)
        {
            foreach (string m in p.Members)
                if (!string.Equals(m, except, System.StringComparison.OrdinalIgnoreCase)) Msg(m, text);
        }

        // ---------------------------------------------------------------- RPC (сервер)

        public static void RPC_Invite(long sender, string targetName)
        {
            string from = GetName(sender);
            if (from == null) return;
            long target = FindByName(targetName);
            if (target == 0L) { Msg(sender, "Игрок «" + targetName + "» не в сети"); return; }
            string tname = GetName(target);
            // Inviting yourself is ignored without a reply.
            if (string.Equals(tname, from, System.StringComparison.OrdinalIgnoreCase)) return;
            // Only partyless targets can be invited; the inviter may be partyless, in which case
            // RPC_Accept creates the party.
            if (PartyOf.ContainsKey(tname)) { Msg(sender, tname + " уже в пати"); return; }
            // The size check counts the inviter's current party; RPC_Accept checks again because
            // the party may fill meanwhile.
            if (PartyOf.TryGetValue(from, out Party fp) && fp.Members.Count >= MaxSize)
            { Msg(sender, "Пати заполнено"); return; }

            // One pending invite per target: a newer invite from anyone replaces the older one.
            Invites[tname] = new PendingInvite { From = from, Time = Time.time };
            PartyNet.ToPeer(target, PartyNet.InviteReceived, from);
            Msg(sender, "Приглашение отправлено: " + tname);
        }

        public static void RPC_Accept(long sender)
        {
            string me = GetName(sender);
            if (me == null) return;
            if (!Invites.TryGetValue(me, out PendingInvite inv)) { Msg(sender, "Нет активных приглашений"); return; }
            // The invite is consumed before the checks below, so an expired or failed accept
            // cannot be retried.
            Invites.Remove(me);

            if (Time.time - inv.Time > Timeout) { Msg(sender, "Приглашение истекло"); return; }

            // Accepting while already in a party leaves that party first, which may dissolve it.
            if (PartyOf.ContainsKey(me)) RemoveMember(me, "перешёл в другое пати");

            // If the inviter has no party yet, one is created around them.
            if (!PartyOf.TryGetValue(inv.From, out Party p))
            {
                p = new Party();
                p.Members.Add(inv.From);
                PartyOf[inv.From] = p;
            }
            // When full, a one-member party created just above is removed again so the inviter is
            // not left alone in it; e.g. with MaxPartySize 1 every accept ends here.
            if (p.Members.Count >= MaxSize) { Msg(sender, "Пати уже заполнено"); if (p.Members.Count < 2) PartyOf.Remove(inv.From); return; }

            p.Members.Add(me);
            PartyOf[me] = p;
            Save();
            // MsgParty includes the new member; SendState then pushes the updated list to every
            // online member.
            MsgParty(p, me + " вступил в пати");
            SendState(p);
        }

        public static void RPC_Decline(long sender)
        {
            string me = GetName(sender);
            if (me == null || !Invites.TryGetValue(me, out PendingInvite inv)) return;
            Invites.Remove(me);
            // The inviter is told only if online.
            Msg(inv.From, me + " отклонил приглашение");
        }

        public static void RPC_Leave(long sender)
        {
            string me = GetName(sender);
            if (me == null) return;
            if (PartyOf.ContainsKey(me)) RemoveMember(me, "вышел из пати");
            else Msg(sender, "Ты не в пати");
        }

        public static void RPC_Ping(long sender, Vector3 pos, string label)
        {
            // The server's setting decides; the client's setting only stops TryPing from sending.
            if (!PartyPlusPlugin.PingsEnabled.Value) return;
            string from = GetName(sender);
            if (from == null) return;
            label = label ?? "";
            // A null label becomes empty, and labels over 48 characters are cut.
            if (label.Length > 48) label = label.Substring(0, 48);

            // A party ping goes to every online member, the sender included, so the sender sees
            // their own ping through PingShow.
            if (PartyOf.TryGetValue(from, out Party p))
                foreach (string m in p.Members)
                {
                    long to = FindByName(m);
                    if (to != 0L) PartyNet.ToPeer(to, PartyNet.PingShow, from, pos, label);
                }
            else
                // соло-пинг — показываем только отправителю
                PartyNet.ToPeer(sender, PartyNet.PingShow, from, pos, label);
        }

        private static void RemoveMember(string name, string reason)
        {
            if (!PartyOf.TryGetValue(name, out Party p)) return;
            // PartyOf keys are case-insensitive but List.Remove compares ordinally, so the stored
            // spelling is found first.
            string display = p.Members.FirstOrDefault(m => string.Equals(m, name, System.StringComparison.OrdinalIgnoreCase)) ?? name;
            p.Members.Remove(display);
            PartyOf.Remove(name);
            // The leaver gets an empty State so their client clears its list.
            SendEmpty(name);

            // пати из одного человека не существует — распускаем
            if (p.Members.Count <= 1)
            {
                // A party left with at most one member is dissolved: the remaining member is
                // unmapped, told the reason and sent an empty state; e.g. with A and B in a party,
                // B leaves and A is notified and cleared.
                foreach (string m in p.Members)
                {
                    PartyOf.Remove(m);
                    Msg(m, display + " " + reason + ". Пати распущено");
                    SendEmpty(m);
                }
                p.Members.Clear();
            }
            else
            {
                MsgParty(p, display + " " + reason);
                SendState(p);
            }
            // Saved in both branches; a dissolved party has no PartyOf entries left, so it drops
            // out of the file.
            Save();
        }

        // ---------------------------------------------------------------- тик синхронизации

        private static float _timer;

        /// <summary>
        /// Accumulates dt and acts at most once per SyncInterval, never more often than every 0.1
        /// s; e.g. SyncInterval 0.5 with 60 calls per second gives about 30 calls between sends.
        /// </summary>
        public static void Tick(float dt)
        {
            _timer += dt;
            if (_timer < Mathf.Max(0.1f, PartyPlusPlugin.SyncInterval.Value)) return;
            _timer = 0f;

            // просроченные приглашения
            foreach (string k in Invites.Where(kv => Time.time - kv.Value.Time > Timeout).Select(kv => kv.Key).ToList())
                Invites.Remove(k);

            // Every party is resent each interval even if nothing changed, which is how clients
            // see positions and health move.
            foreach (Party p in PartyOf.Values.Distinct().ToList())
            {
                // периодическая рассылка состояния всем пати
                SendState(p);
            }
        }

        private static void SendEmpty(string name)
        {
            // доходит только если игрок онлайн
            long to = FindByName(name);
            if (to == 0L) return;
            var pkg = new ZPackage();
            // RPC_State reads a count of 0 as an empty party.
            pkg.Write(0);
            PartyNet.ToPeer(to, PartyNet.State, pkg);
        }

        /// <summary>
        /// Builds one package for the whole party and sends the same one to each online member;
        /// offline members are still listed with Online false, no body, a zero position and health
        /// 0 of 25.
        /// </summary>
        private static void SendState(Party p)
        {
            var peers = new List<long>();
            var pkg = new ZPackage();
            pkg.Write(p.Members.Count);
            foreach (string m in p.Members)
            {
                long uid = FindByName(m);
                ZDO zdo = null;
                if (uid != 0L)
                {
                    peers.Add(uid);
                    ZDOID id = GetCharacterId(uid);
                    // Position and health come from the character's ZDO on the server, so they
                    // reach members who do not have that player loaded.
                    if (!id.IsNone()) zdo = ZDOMan.instance.GetZDO(id);
                }
                pkg.Write(m);
                pkg.Write(uid != 0L);
                // HasBody means a ZDO was found, not that the player is alive; a missing
                // max_health value defaults to 25.
                pkg.Write(zdo != null);
                pkg.Write(zdo != null ? zdo.GetPosition() : Vector3.zero);
                pkg.Write(zdo != null ? zdo.GetFloat("health", 0f) : 0f);
                pkg.Write(zdo != null ? zdo.GetFloat("max_health", 25f) : 25f);
            }
            foreach (long uid in peers)
                PartyNet.ToPeer(uid, PartyNet.State, pkg);
        }
    }
}
