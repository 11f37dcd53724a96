/*
 * Packs client requests for the world server into fixed-layout byte bodies with BitConverter and
 * sends them through PacketHandler.CreatePacket and NetworkManager.Instance, each under its own
 * numeric message code. It also decodes several server replies, checking lengths before reading,
 * and passes the results to GameSession, HUD objects or events. The send methods return without
 * sending when there is no NetworkManager instance, and a few also require a live connection. The
 * two poll methods take the current time and re-send the skill and item requests at spaced
 * intervals, using try counters and next-time fields kept elsewhere in the class. RequestArmSwap
 * marks a swap as pending and stamps the time; HandlePutOnChange applies the arm set the server
 * answers with.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.Ep1;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        // ----- encode ---------------------------------------------------

        // One skill cast: main, sub, level, target and pick type, optionally
        // followed by a ground point and a list of second targets.
        public void SendSkillCast(int mainId, int subId, int level, int target, bool? targetIsPlayer = null, System.Collections.Generic.IList<RanSkillTargeting.Target> secondTargets = null)
        {
            // Firing a skill knocks you off your pet.
            RanVehicleClient.DismountForSkill();

            // Who the hit is on: an explicit flag wins; otherwise the combat
            // target decides, but only when it is this very target.
            var combat = CombatController.Instance;
            // With no explicit flag the hit counts as on a player only when the combat target is a
            // player and carries this id: target 42 with TargetGaeaId 42 and TargetIsPlayer gives
            // pickType 0; any other id gives 2.
            bool isPlayer = targetIsPlayer ?? (combat != null && combat.TargetIsPlayer && combat.TargetGaeaId == target);
            int pickType = isPlayer ? 0 : 2;

            // A skill keyed into the ground carries a fixed point.
            Vector3? landAim = RanLandAim.PendingPoint;
            // Clearing the point consumes it, so only this cast carries it and the next cast sends
            // no point unless a new one is set.
            RanLandAim.PendingPoint = null;

            // Second targets follow the first, at most 24 of them.
            int secondCount = secondTargets != null ? secondTargets.Count : 0;
            // Extra targets past the cap are not encoded: 30 second targets send the first 24.
            if (secondCount > 24) secondCount = 24;

            // Sizes of the three shapes: the classic skill packet; with a
            // land point, skill + x,y,z; with second targets, that lead-in
            // plus a count and an 8-byte record for each of them.
            int bodyLen = secondCount > 0 ? 36 + secondCount * 8
                        : landAim.HasValue ? 32
                        : 20;

            // Example: three second targets give 36 + 3*8 = 60 bytes, with the skill fields in
            // 0..19, the land point in 20..31, the count in 32..35 and the records from 36. A new
            // array is zero-filled, so any part left unwritten goes out as zeros.
            var body = new byte[bodyLen];
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(mainId), 0, body, 0, 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(subId), 0, body, 4, 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(level), 0, body, 8, 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(target), 0, body, 12, 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(pickType), 0, body, 16, 4);
            // Both longer shapes are at least 32 bytes, so the point is written whenever one is
            // pending; with second targets but no point, bytes 20..31 stay zero.
            if (landAim.HasValue && bodyLen >= 32)
            {
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(landAim.Value.x), 0, body, 20, 4);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(landAim.Value.y), 0, body, 24, 4);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(landAim.Value.z), 0, body, 28, 4);
            }
            if (secondCount > 0)
            {
                // The count written is the capped one, so it always matches the number of records
                // that follow.
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(secondCount), 0, body, 32, 4);
                for (int i = 0; i < secondCount; i++)
                {
                    var t = secondTargets[i];
                    // Record i puts Crow at 36 + i*8 and Id at 40 + i*8; for i = 2 that is offsets
                    // 52 and 56.
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(t.Crow), 0, body, 36 + i * 8, 4);
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(t.Id), 0, body, 40 + i * 8, 4);
                }
            }

            // The dismount and the clearing of the land point have already happened by now, so a
            // missing network manager drops only the packet.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9108u, body));
        }

        // Asks again for the skill list while the world has none, up to three times.
        void PollForSkills(float now)
        {
            // Once the counter reaches SkillRequestTries, every later call returns here at once.
            if (skillRequests >= SkillRequestTries) return;
            if (GameSession.Skills != null && GameSession.Skills.Count > 0)
            {
                // Setting the counter to its limit stops polling for good without logging the
                // warning below.
                skillRequests = SkillRequestTries;
                return;
            }
            // nextSkillRequest spaces the tries SkillRequestGap apart.
            if (now < nextSkillRequest) return;
            skillRequests++;
            nextSkillRequest = now + SkillRequestGap;
            SendSkillsRequest();
            // The warning fires right after the last try is sent, not after waiting for its
            // answer.
            if (skillRequests == SkillRequestTries)
                Debug.LogWarning("[skills] the world came up with no skills and the server did not answer the resend - the wheel will stay on its placeholder glyphs. If this character should know skills, check the server's '[skills] sent N skill(s)' line for this ChaNum.");
        }

        // Asks again for the items while none have arrived, up to three times.
        void PollForItems(float now)
        {
            // Item polling caps at a literal three tries and borrows SkillRequestGap for its
            // spacing.
            if (itemRequests >= 3) return;
            if (GameSession.ItemsReceived)
            {
                // Items already here: the counter is pushed to its limit so polling ends quietly.
                itemRequests = 3;
                return;
            }
            if (now < nextItemRequest) return;
            itemRequests++;
            nextItemRequest = now + SkillRequestGap;
            // The try is counted even when no network manager exists to send it.
            if (NetworkManager.Instance != null)
                NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9120u, null));
            if (itemRequests == 3)
                Debug.LogWarning("[items] the world came up with no items and the server did not answer the resend - the inventory will stay empty. Check the server's '[items] sent N worn' line for this ChaNum.");
        }

        /// <summary>
        /// Empty-bodied request for the skill list; PollForSkills calls it as well.
        /// </summary>
        public void SendSkillsRequest()
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9118u, null));
        }

        /// <summary>
        /// Sort request with no body.
        /// </summary>
        public void SendSortInventory()
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9146u, null));
        }

        public void SendOpenBox(int mainId, int subId, long guid = 0)
        {
            if (NetworkManager.Instance == null) return;
            // Body: main id in bytes 0..3, sub id in 4..7, the 8-byte guid in 8..15; the guid is 0
            // unless the caller passes one.
            var b = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, b, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, b, 8, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9147u, b));
        }

        // ----- capture the flag ------------------------------------------------------

        public void SendCtfJoin(bool join)
        {
            if (NetworkManager.Instance == null) return;
            // One-byte body: 1 to join, 0 otherwise.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9901u, new byte[] { (byte)(join ? 1 : 0) }));
        }

        public void SendCtfQuit()
        {
            if (NetworkManager.Instance == null) return;
            // Quit carries an empty body.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9907u, Array.Empty<byte>()));
        }

        // ----- fashion -----------------------------------------------------------------

        public void SendFashionWear(int mainId, int subId, long guid = 0)
        {
            if (NetworkManager.Instance == null) return;
            // Same 16-byte main/sub/guid layout as the box request, under its own code.
            var b = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, b, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, b, 8, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9895u, b));
        }

        public void SendFashionUnwear(int slot)
        {
            if (NetworkManager.Instance == null) return;
            // The slot goes out as a 4-byte int.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9896u, BitConverter.GetBytes(slot)));
        }

        // ----- item use -----------------------------------------------------------------

        public void SendUseItem(int mainId, int subId, long guid = 0)
        {
            if (NetworkManager.Instance == null) return;
            // Still cooling down: nothing is sent.
            if (Ep1ItemCool.BlocksUse(mainId, subId)) return;
            var b = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, b, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, b, 8, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9121u, b));
        }

        public void SendGrindItem(long targetGuid, long stoneGuid)
        {
            if (NetworkManager.Instance == null) return;
            // Two 8-byte guids: the target item in 0..7, the stone in 8..15.
            var b = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(targetGuid), 0, b, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(stoneGuid), 0, b, 8, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9165u, b));
        }

        /// <summary>
        /// Returns true only when the swap request was actually sent.
        /// </summary>
        public static bool RequestArmSwap()
        {
            // Only Extreme characters have a second arm set.
            if (!GameSession.IsExtreme) return false;
            // A pending swap blocks new requests for 3 seconds of real time: sent at 10.0, a call
            // at 12.5 returns false while one at 13.1 goes ahead.
            if (GameSession.ReqSwapArms && Time.realtimeSinceStartup - armSwapSentAt < 3f) return false;
            // No swap while a skill is being cast.
            if (RanSkillEffects.Instance != null && RanSkillEffects.Instance.IsCasting)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("สลับชุดอาวุธระหว่างใช้สกิลไม่ได้"));
                return false;
            }
            // The casting check comes first, so its notice shows even when not connected.
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected) return false;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9986u, new byte[0]));
            // The pending flag and timestamp are set before any reply; NotifyArmSetChanged lets
            // listeners react to the request at once.
            GameSession.ReqSwapArms = true;
            armSwapSentAt = Time.realtimeSinceStartup;
            GameSession.NotifyArmSetChanged();
            return true;
        }

        // Server answer to an arm-set swap: [0] which set is in use, [1] refusal reason (0 = accepted).
        void HandlePutOnChange(byte[] payload)
        {
            if (payload == null || payload.Length < 1) return;
            // Any nonzero first byte selects the sub arm set.
            bool fromReq = payload[0] != 0;
            // A byte the server doesn't send reads as "accepted".
            int reason = payload.Length >= 2 ? payload[1] : 0;
            // The set the server reports is applied whether or not the swap was refused.
            GameSession.SetUseArmSub(fromReq);
            // Server refusal.
            if (reason != 0)
                RanHudMobile.Instance?.ShowNotice(Tr.T("สลับชุดอาวุธได้เฉพาะอาชีพ Extreme"));
        }

        // Hand-slot input: a kind byte plus a 16-bit slot.
        public static void SendHandInput(byte kind, int slot)
        {
            if (NetworkManager.Instance == null) return;
            // Body: kind in byte 0, slot as a 16-bit value in bytes 1..2.
            var b = new byte[3];
            b[0] = kind;
            // The cast to short wraps slots outside -32768..32767: 70000 goes out as 4464.
            System.Buffer.BlockCopy(System.BitConverter.GetBytes((short)slot), 0, b, 1, 2);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9984u, b));
        }

        // Raised with the name asked about, whether that character was found,
        // and its look.
        public event System.Action<string, bool, RemotePlayer.Look> CharLookReceived;
        // ----- decode ---------------------------------------------------

        // Decode the look reply and hand it to whoever asked, bounds-checked
        // before each read.
        void HandleCharLookFb(byte[] p)
        {
            // Five bytes is the smallest reply: a 4-byte name length and the found flag.
            if (p == null || p.Length < 5) return;
            int at = 0;
            // Local reader: takes the int at the cursor and moves the cursor on by 4.
            int N() { int v = BitConverter.ToInt32(p, at); at += 4; return v; }

            int nLen = BitConverter.ToInt32(p, at); at += 4;
            // The check makes sure the name and the found byte both fit: a 6-byte name needs at
            // least 4 + 6 + 1 = 11 bytes.
            if (nLen < 0 || at + nLen + 1 > p.Length) return;
            string name = System.Text.Encoding.UTF8.GetString(p, at, nLen); at += nLen;
            bool found = p[at] != 0; at += 1;
            // A character that was not found is still reported, with a default look.
            if (!found) { CharLookReceived?.Invoke(name, false, default); return; }
            // A found reply needs 60 more bytes for the fifteen ints; shorter ones are dropped
            // without raising the event.
            if (at + 15 * 4 > p.Length) return;
            // Fifteen ints: class, gender, head, face, hair, four (main, sub) pairs, two more.
            int cls = N(), gender = N(), head = N(), face = N(), hair = N();
            int main0 = N(), sub0 = N(), main1 = N(), sub1 = N();
            int main2 = N(), sub2 = N(), main3 = N(), sub3 = N();
            int extra0 = N(), extra1 = N();
            // The constructor takes the four mains together and then the four subs, unlike the
            // paired order on the wire; the last two arguments are fixed at 0 and -1.
            var look = new RemotePlayer.Look(cls, gender, head, face, hair, main0, main1, main2, main3, sub0, sub1, sub2, sub3, extra0, extra1, 0, -1);
            CharLookReceived?.Invoke(name, true, look);
        }

        // Item obtain sources: two lists of (name, map) rows.
        public static event System.Action<int, int, System.Collections.Generic.List<(string shop, string map)>,
                                          System.Collections.Generic.List<(string mob, string map)>> ItemSourceReceived;
        // Same reply, with a spot per row — crow id, map id and world
        // position (x, z); rows without a spot carry MapId -1.
        public static event System.Action<int, int, System.Collections.Generic.List<ItemSourceSpot>> ItemSourceSpotsReceived;

        public void SendItemSourceReq(int mainId, int subId)
        {
            if (NetworkManager.Instance == null) return;
            // Eight bytes: main id then sub id; the answer comes back through HandleItemSourceFb.
            var b = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, b, 4, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9976u, b));
        }

        void HandleWarnModal(byte[] p)
        {
            // Four bytes is the minimum: two 2-byte lengths with empty strings.
            if (p == null || p.Length < 4) return;
            int at = 0;
            // Each length is an unsigned 16-bit prefix ahead of its UTF-8 text.
            int n1 = BitConverter.ToUInt16(p, at); at += 2;
            // The check also reserves the 2 bytes of the second length: a 10-byte title needs at
            // least 2 + 10 + 2 = 14 bytes.
            if (at + n1 + 2 > p.Length) return;
            string title = Encoding.UTF8.GetString(p, at, n1);
            at += n1;
            int n2 = BitConverter.ToUInt16(p, at); at += 2;
            // A truncated message drops the whole modal, title included.
            if (at + n2 > p.Length) return;
            string message = Encoding.UTF8.GetString(p, at, n2);
            RanLoginAlert.Show(title, message);
        }

        // Ask for a character's current look by name. An empty name sends
        // nothing. The name is length-prefixed.
        public void SendCharLookReq(string name)
        {
            // A null or empty name sends nothing.
            if (NetworkManager.Instance == null || string.IsNullOrEmpty(name)) return;
            var nb = Encoding.UTF8.GetBytes(name);
            // The limit counts UTF-8 bytes, not characters: 22 three-byte characters make 66 bytes
            // and are refused.
            if (nb.Length > 64) return; // CHR_ID_LENGTH
            // Body: 4-byte byte length, then the name bytes.
            var b = new byte[4 + nb.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(nb.Length), 0, b, 0, 4);
            Buffer.BlockCopy(nb, 0, b, 4, nb.Length);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9982u, b));
        }

        // ----- client-side guard report (detail capped at 400 bytes) ----

        public static void SendClientGuard(byte kind, string detail)
        {
            // Unlike most sends here, this one also requires a live connection.
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected) return;
            byte[] txt = Encoding.UTF8.GetBytes(detail ?? string.Empty);
            // The cap counts bytes: a 500-byte detail sends only its first 400.
            int n = Math.Min(txt.Length, 400);
            var b = new byte[5 + n];
            b[0] = kind;
            // Body: kind in byte 0, length in 1..4, then the text from byte 5.
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, b, 1, 4);
            Buffer.BlockCopy(txt, 0, b, 5, n);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9985u, b));
        }

        void HandleItemSourceFb(byte[] p)
        {
            // Nine bytes is the minimum: two 4-byte ids and at least one byte of rows.
            if (p == null || p.Length < 9) return;
            int at = 0;
            int mapID = BitConverter.ToInt32(p, at); at += 4;
            int crowMap = BitConverter.ToInt32(p, at); at += 4;
            var shops = new System.Collections.Generic.List<(string, string)>();
            var mobs = new System.Collections.Generic.List<(string, string)>();
            // Shop rows are read before mob rows from the same cursor; if either read returns
            // false, neither event is raised.
            if (!ReadSourceRows(p, ref at, shops) || !ReadSourceRows(p, ref at, mobs)) return;
            // The plain two-list event goes out before the spot records are parsed, so it still
            // fires for replies that have none.
            ItemSourceReceived?.Invoke(mapID, crowMap, shops, mobs);
            // Extended reply: per-row crow/map/x/z.
            var spots = new System.Collections.Generic.List<ItemSourceSpot>();
            int rows = shops.Count + mobs.Count;
            // Each spot takes 16 bytes, and the loop stops once fewer remain: 2 shop rows and 1
            // mob row with 40 bytes left give spots for the first two rows only.
            for (int i = 0; i < rows && p.Length >= at + 16; i++)
            {
                // Spot rows run through the shop list first and then the mob list; with 2 shops, i
                // = 2 maps to mobs[0], and isShop is true for rows from the mob list.
                bool isShop = i >= shops.Count;
                var spot = new ItemSourceSpot
                {
                    IsShop = isShop,
                    Name = isShop ? mobs[i - shops.Count].Item1 : shops[i].Item1,
                    Map = isShop ? mobs[i - shops.Count].Item2 : shops[i].Item2,
                    CrowId = BitConverter.ToInt32(p, at),
                    MapId = BitConverter.ToInt32(p, at + 4),
                    X = BitConverter.ToSingle(p, at + 8),
                    Z = BitConverter.ToSingle(p, at + 12),
                };
                at += 16;
                spots.Add(spot);
            }
            // The fallback runs only when no spot record was read at all, so every named row still
            // reaches listeners with MapId -1.
            if (spots.Count == 0)     // old-format reply: names spot-less, not dropped
            {
                foreach (var s in shops) spots.Add(new ItemSourceSpot { Name = s.Item1, Map = s.Item2, MapId = -1 });
                foreach (var m in mobs) spots.Add(new ItemSourceSpot { IsShop = true, Name = m.Item1, Map = m.Item2, MapId = -1 });
            }
            // Raised whether the spots were read from the reply or built by the fallback.
            ItemSourceSpotsReceived?.Invoke(mapID, crowMap, spots);
        }

        // ----- product crafting ----------

        public void SendProductCraft(uint key, int count)
        {
            if (NetworkManager.Instance == null) return;
            // Body: key as an unsigned 4-byte value, then count.
            var b = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(key), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, b, 4, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9700u, b));
        }

        // ----- refer a character --------------------

        public void SendReferChar(int targetChaNum)
        {
            if (NetworkManager.Instance == null) return;
            // The target character number goes out as a bare 4-byte int.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9702u, BitConverter.GetBytes(targetChaNum)));
        }

        // ----- drop an inventory item ----

        public void SendDropItem(int mainId, int subId, long guid = 0, int count = 1)
        {
            if (NetworkManager.Instance == null) return;
            // Counts below 1 are raised to 1, so 0 or -5 drops a single item.
            if (count < 1) count = 1;
            // Body: main 0..3, sub 4..7, guid 8..15, count 16..19.
            var b = new byte[20];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, b, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, b, 8, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, b, 16, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9136u, b));
        }

        // ----- NPC shop -

        public void SendNpcShopRequest(int gaeaId, int channel)
        {
            if (NetworkManager.Instance == null) return;
            // Body: NPC id then channel, four bytes each.
            var b = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(gaeaId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(channel), 0, b, 4, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9137u, b));
        }
        public void SendBuyFromNpc(int gaeaId, int channel, int mainId, int subId, int count)
        {
            if (NetworkManager.Instance == null) return;
            // Body: NPC id, channel, main, sub and count, four bytes each.
            var b = new byte[20];
            Buffer.BlockCopy(BitConverter.GetBytes(gaeaId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(channel), 0, b, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, b, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, b, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, b, 16, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9139u, b));
        }
        public void SendSaleToNpc(int gaeaId, int mainId, int subId, int count, long guid = 0)
        {
            if (NetworkManager.Instance == null) return;
            // The sale layout has no channel and puts the count before the 8-byte guid: NPC id,
            // main, sub, count, then guid in 16..23.
            var b = new byte[24];
            Buffer.BlockCopy(BitConverter.GetBytes(gaeaId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, b, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, b, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, b, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, b, 16, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9140u, b));
        }

        // ----- equip / unequip -----------------

        public void SendEquipItem(int mainId, int subId, int slot = -1, long guid = 0)
        {
            if (NetworkManager.Instance == null) return;
            var b = new byte[20];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, b, 4, 4);
            // slot, or -1 for the default.
            Buffer.BlockCopy(BitConverter.GetBytes(slot), 0, b, 8, 4);
            // The guid follows the slot, in bytes 12..19.
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, b, 12, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9122u, b));
        }

        // Pick up a ground item yourself.
        public void SendPickupItem(int dropId) => SendPickupItem(dropId, false);

        // byPet asks for the pet to pick the item up.
        public void SendPickupItem(int dropId, bool byPet)
        {
            if (NetworkManager.Instance == null) return;
            // Body: drop id in 0..3, then byte 4 set to 1 for a pet pickup or 0 otherwise.
            var b = new byte[5];
            Buffer.BlockCopy(BitConverter.GetBytes(dropId), 0, b, 0, 4);
            b[4] = (byte)(byPet ? 1 : 0);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9127u, b));
        }

        // Take off the item worn in a slot.
        public void SendUnequipItem(int slot)
        {
            if (NetworkManager.Instance == null) return;
            var b = new byte[4];
            // The slot goes out as a 4-byte int.
            Buffer.BlockCopy(BitConverter.GetBytes(slot), 0, b, 0, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9123u, b));
        }

        // Ask how the pending stat points would read before they are spent: six ints.
        public void SendStatPreviewRequest(int[] pending)
        {
            // Exactly six values are sent; a shorter array sends nothing and any extras are
            // ignored.
            if (NetworkManager.Instance == null || pending == null || pending.Length < 6) return;
            var b = new byte[24];
            for (int i = 0; i < 6; i++) BitConverter.GetBytes(pending[i]).CopyTo(b, i * 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9134u, b));
        }

        // The server's option stats: twelve floats, optionally followed by more.
        void HandleOptionStats(byte[] payload)
        {
            // 48 bytes hold the twelve base floats.
            if (payload == null || payload.Length < 48) return;
            var v = new float[12];
            for (int i = 0; i < 12; i++) v[i] = BitConverter.ToSingle(payload, i * 4);
            // Short packets stop at these twelve values.
            GameSession.SetOptionStats(v);
            // Bytes 48..63: four values for the bonus chip.
            if (payload.Length >= 64)
                RanBonusChip.Set(BitConverter.ToSingle(payload, 48), BitConverter.ToSingle(payload, 52),
                                 BitConverter.ToSingle(payload, 56), BitConverter.ToSingle(payload, 60));

            // Bytes 64..127 (only on a 128-byte packet): four more stats and the
            // per-item option values. Shorter packets skip all of it.
            if (payload.Length >= 128)
            {
                var full = new float[16];
                // The first twelve entries repeat the base values so the 16-value array stands
                // alone.
                for (int i = 0; i < 12; i++) full[i] = v[i];
                for (int i = 0; i < 4; i++) full[12 + i] = BitConverter.ToSingle(payload, 64 + i * 4);
                for (int a = 0; a < 12; a++)
                    GameSession.OptionFromItems[a] = BitConverter.ToSingle(payload, 80 + a * 4);
                // On a 128-byte packet SetOptionStats runs twice, first with the twelve values and
                // then with all sixteen.
                GameSession.SetOptionStats(full);
            }
        }
        // Server's answer to the stat preview: eleven derived deltas.
        void HandleStatPreviewFb(byte[] payload)
        {
            // 44 bytes hold eleven 4-byte ints.
            if (payload == null || payload.Length < 44) return;
            var ui = UnityEngine.Object.FindAnyObjectByType<RanHudWindows>()?.StatusIfBuilt;
            // If the status window has not been built, the reply is discarded.
            if (ui == null) return;
            for (int i = 0; i < 11; i++) ui.SetDerivedDelta(i, BitConverter.ToInt32(payload, i * 4));
        }

        // Skill learning: a count, then (skill, gain) pairs.
        public void SendSkillUpRequest(System.Collections.Generic.IList<(int skill, int gain)> wanted)
        {
            // A null or empty list sends nothing.
            if (NetworkManager.Instance == null || wanted == null || wanted.Count == 0) return;
            // Two pairs make 4 + 2*8 = 20 bytes: the count, then skill and gain for each pair.
            var b = new byte[4 + wanted.Count * 8];
            BitConverter.GetBytes(wanted.Count).CopyTo(b, 0);
            for (int i = 0; i < wanted.Count; i++)
            {
                BitConverter.GetBytes(wanted[i].skill).CopyTo(b, 4 + i * 8);
                BitConverter.GetBytes(wanted[i].gain).CopyTo( b, 8 + i * 8);
            }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9142u, b));
        }

        // Quick slot: [slot][main][sub].
        public void SendSkillQuickSet(int slot, int mainId, int subId)
        {
            if (NetworkManager.Instance == null) return;
            // Body: slot, main, sub, four bytes each.
            var b = new byte[12];
            BitConverter.GetBytes(slot).CopyTo(b, 0);
            BitConverter.GetBytes(mainId).CopyTo(b, 4);
            BitConverter.GetBytes(subId).CopyTo(b, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9144u, b));
        }

        void HandleSkillUpFb(byte[] payload)
        {
            // Needs 16 bytes; bytes 8..11 are not read.
            if (payload == null || payload.Length < 16) return;
            int main = BitConverter.ToInt32(payload, 0), sub = BitConverter.ToInt32(payload, 4);
            int refusal = BitConverter.ToInt32(payload, 12);
            if (refusal == 0)
            {
                // Success: the level-up effect if the skill was already known,
                // the learn effect otherwise.
                bool wasVisible = GameSession.SkillLevel(main, sub) > 0;
                // Without a player transform no effect plays, but the method still returns as a
                // success.
                if (player != null)
                    RanCharEffects.PlayAt(wasVisible ? "strSKILL_UP_EFFECT" : "strSKILL_LEARN_EFFECT",
                        player.position, player.rotation);
                return;
            }
            var sk = RanSkillTable.Get(main, sub);
            // A skill missing from the table is named by its ids, such as "12/3".
            string name = sk != null ? sk.Name : $"{main}/{sub}";
            string reason = RanSkillLearn.RefusalText(refusal);
            RanHudMobile.Instance?.AddChatLine(Tr.F("<color=#FF5555>[สกิล] {0}: {1}</color>", name, reason));
            RanHudMobile.Instance?.ShowNotice(name + ": " + reason);
            // The log keeps the raw refusal code next to its text.
            Debug.Log($"[skills] '{name}' refused: {reason} (check {refusal})");
        }

        // Spend one free stat point.
        public void SendStatUpRequest(int statType)
        {
            if (NetworkManager.Instance == null) return;
            var b = new byte[1];
            // Only the low byte of statType is sent.
            b[0] = (byte)statType;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9116u, b));
        }
    }
}
