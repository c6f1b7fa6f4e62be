/*
 * Keeps the client's view of the party: a member list and active minimap pings, which only RPCs
 * from the server's node id may change, plus invite, accept, decline, leave and ping requests
 * routed to the server. RPC_State rebuilds Members from each packet and carries smoothed positions
 * over, while Update, called with a frame delta, expires pings and invites and refreshes positions
 * and health from players loaded nearby. TryPing casts a ray from the main camera, labels the
 * nearest hit outside the local player through Describe, and sends it through Send, which stamps
 * the rate limit.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PartyPlus
{
    /// <summary>Данные об участнике пати на стороне клиента.</summary>
    public class PartyMember
    {
        public string Name;
        public bool Online;
        public bool HasBody;
        public Vector3 Pos;     // реальная позиция с сервера
        /// <summary>
        /// Position used for display: copied from the live player when that player is loaded,
        /// otherwise eased toward Pos in Update; RPC_State carries it over between packets.
        /// </summary>
        public Vector3 SmoothPos;
        public float Hp;
        public float MaxHp;
    }

    /// <summary>Активный пинг на мини-карте.</summary>
    public class PartyPing
    {
        public string From;
        public string Label;
        public Vector3 Pos;
        /// <summary>
        /// Time.time after which Update drops the ping; it is set to the receive time plus
        /// PingDuration.
        /// </summary>
        public float Expire;
    }

    public static class PartyClient
    {
        /// <summary>
        /// Replaced wholesale by each RPC_State; an empty list means no party, which InParty and
        /// IsTeammate rely on.
        /// </summary>
        public static readonly List<PartyMember> Members = new List<PartyMember>();
        public static readonly List<PartyPing> Pings = new List<PartyPing>();

        public static bool InParty => Members.Count > 0;

        // входящее приглашение
        public static string InviteFrom;
        /// <summary>
        /// Time.time when the last invite arrived; Update clears InviteFrom once InviteTimeout
        /// seconds have passed since then.
        /// </summary>
        private static float _inviteTime;

        /// <summary>
        /// Matches by exact, case-sensitive name; the local player can appear in Members too, so
        /// they are excluded up front.
        /// </summary>
        public static bool IsTeammate(Player p)
        {
            if (p == null || p == Player.m_localPlayer || Members.Count == 0) return false;
            string n = p.GetPlayerName();
            for (int i = 0; i < Members.Count; i++)
                if (Members[i].Name == n) return true;
            return false;
        }

        public static bool IsMe(PartyMember m)
            => Player.m_localPlayer != null && m.Name == Player.m_localPlayer.GetPlayerName();

        /// <summary>
        /// Called by PartyNet.Register before handlers are registered, so data from a previous
        /// world does not carry into the next one.
        /// </summary>
        public static void Reset()
        {
            Members.Clear();
            Pings.Clear();
            InviteFrom = null;
        }

        // ---------------------------------------------------------------- RPC (клиент)

        public static void RPC_State(long sender, ZPackage pkg)
        {
            // Only the server's node id is accepted; ServerId is 0 when there is no network or
            // server peer.
            if (sender != PartyNet.ServerId) return;

            // сохраняем сглаженные позиции от предыдущего состояния
            var old = new Dictionary<string, PartyMember>();
            // Indexes the previous members by name so smoothed positions survive the full rebuild
            // below.
            foreach (var m in Members) old[m.Name] = m;

            Members.Clear();
            // The layout mirrors PartyServer.SendState: a count, then for each member name,
            // online, hasBody, position, hp and maxHp; a count of 0 from SendEmpty leaves Members
            // empty.
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var m = new PartyMember
                {
                    Name = pkg.ReadString(),
                    Online = pkg.ReadBool(),
                    HasBody = pkg.ReadBool(),
                    Pos = pkg.ReadVector3(),
                    Hp = pkg.ReadSingle(),
                    MaxHp = pkg.ReadSingle()
                };
                // Example: the previous entry had a body with SmoothPos (10,0,0) and the new
                // packet still has one at Pos (20,0,0), so SmoothPos stays (10,0,0) and Update
                // eases it; without a previous body it snaps to (20,0,0).
                if (old.TryGetValue(m.Name, out var prev))
                {
                    // если тело только что появилось — берём позицию с сервера, а не скользим к ней
                    m.SmoothPos = prev.HasBody && m.HasBody ? prev.SmoothPos : m.Pos;
                }
                else m.SmoothPos = m.Pos;
                Members.Add(m);
            }
        }

        public static void RPC_InviteReceived(long sender, string from)
        {
            if (sender != PartyNet.ServerId) return;
            // Only the latest invite is kept; a second one overwrites InviteFrom and restarts the
            // timeout.
            InviteFrom = from;
            _inviteTime = Time.time;
            Show(MessageHud.MessageType.Center,
                 $"{from} приглашает тебя в пати\n[{PartyPlusPlugin.AcceptKey.Value}] принять   [{PartyPlusPlugin.DeclineKey.Value}] отклонить");
        }

        public static void RPC_Message(long sender, string text)
        {
            if (sender != PartyNet.ServerId) return;
            Show(MessageHud.MessageType.TopLeft, text);
        }

        public static void RPC_PingShow(long sender, string from, Vector3 pos, string label)
        {
            if (sender != PartyNet.ServerId) return;
            // Each sender has at most one ping; a new one replaces the old.
            Pings.RemoveAll(p => p.From == from);
            Pings.Add(new PartyPing { From = from, Label = label, Pos = pos,
                                      Expire = Time.time + PartyPlusPlugin.PingDuration.Value });
            Show(MessageHud.MessageType.TopLeft, from + ": " + label);
        }

        private static void Show(MessageHud.MessageType type, string text)
        {
            // Without a MessageHud instance the text is dropped.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(type, text, 0, null, false, true);
        }

        // ---------------------------------------------------------------- отправка

        public static void Invite(string name) => PartyNet.ToServer(PartyNet.Invite, name);
        public static void AcceptInvite()
        {
            // A no-op without a pending invite; no name is sent because the server looks up the
            // invite in its own table.
            if (InviteFrom == null) return;
            PartyNet.ToServer(PartyNet.Accept);
            InviteFrom = null;
        }
        public static void DeclineInvite()
        {
            if (InviteFrom == null) return;
            PartyNet.ToServer(PartyNet.Decline);
            InviteFrom = null;
        }
        public static void LeaveParty() => PartyNet.ToServer(PartyNet.Leave);

        // ---------------------------------------------------------------- пинг по нажатию клавиши

        private static float _lastPing = -10f;

        public static void TryPing()
        {
            if (!PartyPlusPlugin.PingsEnabled.Value) return;
            if (Time.time - _lastPing < 0.25f) return; // клик зажат
            Camera cam = Camera.main;
            if (cam == null || Player.m_localPlayer == null) return;
            float max = PartyPlusPlugin.PingMaxDistance.Value;
            Vector3 o = cam.transform.position;
            Vector3 d = cam.transform.forward;

            // все попадания луча по маске, от ближнего к дальнему; своё тело пропускаем
            RaycastHit[] all = Physics.RaycastAll(o, d, max + 10f, Mask, QueryTriggerInteraction.Ignore);
            // RaycastAll gives no ordering, so hits are sorted by distance to take the nearest one
            // that counts.
            System.Array.Sort(all, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in all)
            {
                if (hit.collider == null) continue;
                // Skips colliders under the local player's transform, so looking through one's own
                // body does not ping oneself.
                if (Player.m_localPlayer != null && hit.collider.transform.IsChildOf(Player.m_localPlayer.transform))
                    continue;
                Send(hit.point, Describe(hit.collider));
                return;
            }
            // Reached only when the ray hit nothing but the local player's colliders within
            // PingMaxDistance + 10 m.
            Show(MessageHud.MessageType.TopLeft, $"Слишком далеко для пинга (макс. {max:0} м)");
        }

        private static void Send(Vector3 point, string label)
        {
            // The rate limit is stamped only on a send, so a cast that hits nothing can be retried
            // at once.
            _lastPing = Time.time;
            PartyNet.ToServer(PartyNet.Ping, point, label);
        }

        // маска слоёв для луча пинга
        private static int _mask;
        private static int Mask
        {
            get
            {
                // Computed lazily and cached; if GetMask returned 0 because no layer name exists,
                // it would be recomputed on every access.
                if (_mask == 0)
                    _mask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                        "terrain", "vehicle", "character", "character_net", "character_ghost",
                        "character_noenv", "hitbox", "item", "Water");
                return _mask;
            }
        }


        private static string Describe(Collider c)
        {
            string raw = null;
            // GetComponentInParent lets a hit on a child collider resolve to the object's
            // Hoverable; exceptions from GetHoverName are swallowed and treated as no name.
            var hoverable = c.GetComponentInParent<Hoverable>();
            if (hoverable != null)
            {
                try { raw = hoverable.GetHoverName(); } catch { }
            }

            // Falls back to a generic label when nothing supplies a name.
            if (string.IsNullOrWhiteSpace(raw)) return "Сюда";
            raw = Localization.instance.Localize(raw);
            // очистка rich text тегов
            raw = System.Text.RegularExpressions.Regex.Replace(raw, "<.*?>", "").Trim();

            // если цель — враг, подписываем как враг
            var ch = c.GetComponentInParent<Character>();
            // Characters that are neither players nor tamed get an enemy prefix; tamed creatures
            // and players keep the plain name.
            if (ch != null && !ch.IsPlayer() && !ch.IsTamed())
                raw = "Враг: " + raw;

            // Capped at 40 characters here; the server cuts labels again at 48.
            return raw.Length > 40 ? raw.Substring(0, 40) : raw;
        }

        public static void Update(float dt)
        {
            float now = Time.time;
            // Pings and invites expire only while Update keeps being called.
            Pings.RemoveAll(p => p.Expire < now);
            if (InviteFrom != null && now - _inviteTime > PartyPlusPlugin.InviteTimeout.Value)
                InviteFrom = null;

            if (Members.Count == 0) return;

            // обновляем позиции: если тело есть в зоне загрузки — берём реальное,
            // иначе используем позицию с сервера
            var all = Player.GetAllPlayers();
            foreach (var m in Members)
            {
                // Offline members keep the SmoothPos and health they last had.
                if (!m.Online) continue;
                // The local player is taken directly; every other member is looked up by exact
                // name among loaded players on each call.
                Player pl = IsMe(m) ? Player.m_localPlayer : all.FirstOrDefault(p => p != null && p.GetPlayerName() == m.Name);
                // With the player object loaded, live values override the server's; otherwise a
                // member with a body eases SmoothPos toward Pos by dt*6 clamped to 1, so at dt
                // 0.016 about 10% of the gap closes per frame and any dt of 1/6 s or more snaps.
                if (pl != null)
                {
                    m.SmoothPos = pl.transform.position;
                    m.Hp = pl.GetHealth();
                    m.MaxHp = pl.GetMaxHealth();
                    // A loaded but dead player is marked bodiless until a later pass finds them
                    // alive or the next RPC_State overwrites the flag.
                    m.HasBody = !pl.IsDead();
                }
                else if (m.HasBody)
                {
                    // тело ушло из зоны — плавно сдвигаем к позиции с сервера
                    m.SmoothPos = Vector3.Lerp(m.SmoothPos, m.Pos, Mathf.Clamp01(dt * 6f));
                }
            }
        }
    }
}
