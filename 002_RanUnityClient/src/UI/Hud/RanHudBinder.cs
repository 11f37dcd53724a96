/*
 * Pushes GameSession state into the mobile HUD each frame and starts the helper overlays the HUD
 * needs. Start resolves the current map and creates banners, boards and window hooks beside the
 * HUD. Update first hooks network and session events, retrying until WorldNet exists. It then
 * re-resolves the map when MapId changes and sends HP, MP, SP, EXP, level, identity and CP to the
 * HUD only when they differ from the cached last* values. After that it tracks the player
 * Transform for coordinates, the minimap and its dots, and refreshes the status window when a hash
 * of its inputs changes. The window controller is found lazily with GetComponent, because Attach
 * supplies only the HUD.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using RanUnityClient.World.Character;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Drives the gameplay parts of the mobile HUD (HP/MP/SP, coords) from
    /// <see cref="GameSession"/>, and tracks the local player Transform every
    /// frame for the heading-up minimap.</summary>
    public sealed class RanHudBinder : MonoBehaviour
    {
        private RanHudMobile hud;
        /// <summary>
        /// Never set by Attach; it is filled from GetComponent the first time an NPC or player tap
        /// arrives or FeedStatusWindow runs.
        /// </summary>
        private RanHudWindows windows;
        /// <summary>
        /// Found by tag or name in TrackPlayer and kept until the object is destroyed, when Unity's
        /// null check fails and the lookup runs again.
        /// </summary>
        private UnityEngine.Transform player;
        private bool npcTapHooked;
        private bool saleLogShown;
        private bool saleLogHooked;
        private bool ammoHooked;
        /// <summary>
        /// Last status hash that was pushed; 0 means the next open frame must push.
        /// </summary>
        private int statusStamp;
        private string lastName;
        /// <summary>
        /// Each int.MinValue sentinel makes the first comparison differ from any normal session
        /// value, so the first frame pushes everything.
        /// </summary>
        private int lastMapId = int.MinValue;
        private int lastHp = int.MinValue;
        private int lastMaxHp = int.MinValue;
        private int lastMp = int.MinValue;
        private int lastMaxMp = int.MinValue;
        private int lastSp = int.MinValue;
        private int lastMaxSp = int.MinValue;
        private int lastCp = int.MinValue;
        private int lastMaxCp = int.MinValue;
        private int lastLevel = int.MinValue;
        private int lastClassIndex = int.MinValue;
        /// <summary>
        /// NaN never compares equal, so exp != lastExp is true on the first frame and the bar is
        /// set at once.
        /// </summary>
        private float lastExp = float.NaN;
        private int lastCoordX = int.MinValue;
        private int lastCoordY = int.MinValue;

        /// <summary>Attach the binder to the given HUD object and return it.</summary>
        public static RanHudBinder Attach(RanHudMobile hud)
        {
            var b = hud.gameObject.AddComponent<RanHudBinder>();
            b.hud = hud;
            return b;
        }

        private void Start()
        {
            // Sets lastMapId, so Update does not run RefreshMap again until the session's map
            // actually changes.
            RefreshMap();

            // NPC head prompt.
            if (GetComponent<RanNpcPrompt>() == null)
            {
                // Added only if missing, so re-running Start or attaching twice does not stack
                // prompts.
                gameObject.AddComponent<RanNpcPrompt>();
            }

            // Event banners and boards, parented next to the HUD's own canvases.
            RanPveBanner.Ensure(transform.parent != null ? transform.parent : transform);
            // Each overlay is parented to the HUD's parent when it has one, otherwise to the HUD
            // object itself.
            RanBossDamageMeter.Ensure(transform.parent != null ? transform.parent : transform);
            RanHireSummonHud.Ensure(transform.parent != null ? transform.parent : transform);
            RanCtfBanner.Ensure(transform.parent != null ? transform.parent : transform);
            RanCtiBanner.Ensure(transform.parent != null ? transform.parent : transform);
            RanClubWarBanner.Ensure(transform.parent != null ? transform.parent : transform);
            RanLandClubMark.Ensure(transform.parent != null ? transform.parent : transform);
            RanCdmBanner.Ensure(transform.parent != null ? transform.parent : transform);
            RanUnityClient.Ep1.Ep1WarBoard.Ensure(transform.parent != null ? transform.parent : transform);
            RanUnityClient.Ep1.Ep1WarWindow.Hook();
            // Server-driven PK war boards.
            RanUnityClient.Ep1.Ep7PkNet.EnsureHud(transform.parent != null ? transform.parent : transform);
            RanUnityClient.Ep1.Ep7ClubWarNet.EnsureHud(transform.parent != null ? transform.parent : transform);
            RanUnityClient.Ep1.Ep7CdmNet.EnsureHud(transform.parent != null ? transform.parent : transform);
            RanUnityClient.Ep1.Ep7WoePbg.EnsureHud(transform.parent != null ? transform.parent : transform);
            RanUnityClient.Ep1.Ep1AttendanceWindow.Hook();
            RanUnityClient.Ep1.Ep1BattlePassWindow.Hook();
            RanUnityClient.Ep1.Ep1ActivityWindow.Hook();
            RanUnityClient.Ep1.Ep1RankingWindow.Hook();
            RanUnityClient.Ep1.Ep1ItemShopWindow.Hook();
        }

        private void HookSaleLog()
        {
            if (saleLogHooked)
            {
                return;
            }

            // Set before subscribing, so repeated calls from Update add the handler only once.
            saleLogHooked = true;

            // Show the stall sale log once, the first time an offline stall reports a sale.
            RanMarketClient.SaleLogChanged += () =>
            {
                // Runs only for an offline stall that is still open, and at most once for this
                // binder, because saleLogShown is never cleared.
                if (!RanMarketClient.OfflineVend || saleLogShown || !RanMarketClient.MyStallOpen)
                {
                    return;
                }

                // An empty log gives no window, and saleLogShown stays false so a later sale can
                // still open it.
                if (RanMarketClient.SaleLog.Count == 0)
                {
                    return;
                }

                saleLogShown = true;
                // Null-conditional, so a sale before the windows singleton exists is skipped
                // without an exception.
                RanHudWindows.Instance?.StallSaleLog.Show();
            };
        }

        private void HookNpcTap()
        {
            // Called every frame from Update; these two hooks guard themselves and do not need
            // WorldNet, so they are wired on the first frame.
            HookSaleLog();
            HookAmmo();

            // Retried each frame until WorldNet.Instance exists, then wired once.
            if (npcTapHooked || WorldNet.Instance == null)
            {
                return;
            }

            npcTapHooked = true;

            // NPC tap opens the talk dialogue.
            WorldNet.Instance.NpcTapped += gaeaId =>
            {
                if (windows == null)
                {
                    windows = GetComponent<RanHudWindows>();
                }

                // The talk request goes out by gaeaId whether or not the window lookup just above
                // succeeds.
                RanQuestState.SendNpcTalkOpen(gaeaId);
            };
            // Tapping another player opens the player card.
            WorldNet.Instance.PlayerTapped += chaNum =>
            {
                if (windows == null)
                {
                    windows = GetComponent<RanHudWindows>();
                }

                // Null-conditional, because the window controller may not be on this object.
                windows?.PlayerTap.ShowFor(chaNum);
            };
        }

        private void HookAmmo()
        {
            if (ammoHooked)
            {
                return;
            }

            ammoHooked = true;
            // Show whichever ammo sits in the projectile slot, refreshed on item changes.
            GameSession.ItemsChanged += RefreshAmmo;
            // Called straight away so the label is right before the first event fires.
            RefreshAmmo();

            // Arm-set swap button: follows the arm set and items; a tap requests the swap.
            GameSession.ArmSetChanged += RefreshAmmo;
            GameSession.ArmSetChanged += RefreshArmSwap;
            GameSession.ItemsChanged += RefreshArmSwap;
            if (hud != null)
            {
                // The button only asks the server; the display changes later through
                // ArmSetChanged.
                hud.ArmSwapPressed += () => WorldNet.RequestArmSwap();
            }
            RefreshArmSwap();
        }

        private void RefreshArmSwap()
        {
            if (hud == null)
            {
                return;
            }

            hud.SetArmSwap(
                GameSession.IsExtreme,
                GameSession.UseArmSub,
                GameSession.ReqSwapArms);
        }

        private void RefreshAmmo()
        {
            if (hud == null)
            {
                return;
            }

            var item = GameSession.HeldAt(6);
            // An empty slot (Count 0) skips the table lookup and clears the label the same way a
            // non-ammo item does.
            var entry = item.Count > 0 ? RanItemTable.Get(item.MainId, item.SubId) : null;
            if (entry == null || !entry.IsAmmunition)
            {
                hud.SetAmmo(string.Empty);
                return;
            }

            // Falls back to a translated generic word when the table entry has no name.
            string ammoName = string.IsNullOrEmpty(entry.Name) ? Tr.T("กระสุน") : entry.Name;
            // Colour by stack size: under 10 reddish, 10 to 49 yellowish, 50 or more white; for
            // example, 30 rounds gives "name : 30" in yellow.
            hud.SetAmmo(
                ammoName + " : " + item.Count,
                item.Count < 10 ? new Color(1f, 0.35f, 0.35f)
                    : item.Count < 50 ? new Color(1f, 0.85f, 0.3f)
                    : Color.white);
        }

        private void Update()
        {
            if (hud == null)
            {
                return;
            }

            // Hooking lives in Update, not Start, so WorldNet can appear after the binder starts.
            HookNpcTap();

            // Re-resolve the map when the server confirms it (or a new character
            // resets the session), so the minimap shows where the player is.
            if (GameSession.MapId != lastMapId)
            {
                // Also catches a return to an earlier map, since only inequality with the last
                // resolved id is checked.
                RefreshMap();
            }

            // Without a character none of the cached values change, so the bars keep showing their
            // last figures.
            if (GameSession.HasCharacter)
            {
                // Current and maximum are compared as a pair, so a max-only change (such as a
                // level-up) still redraws the bar.
                if (GameSession.Hp != lastHp || GameSession.MaxHp != lastMaxHp)
                {
                    lastHp = GameSession.Hp;
                    lastMaxHp = GameSession.MaxHp;
                    hud.SetHp(lastHp, lastMaxHp);
                }

                if (GameSession.Mp != lastMp || GameSession.MaxMp != lastMaxMp)
                {
                    lastMp = GameSession.Mp;
                    lastMaxMp = GameSession.MaxMp;
                    hud.SetMp(lastMp, lastMaxMp);
                }

                if (GameSession.Sp != lastSp || GameSession.MaxSp != lastMaxSp)
                {
                    lastSp = GameSession.Sp;
                    lastMaxSp = GameSession.MaxSp;
                    hud.SetSp(lastSp, lastMaxSp);
                }

                float exp = ExpFraction();
                // Exact float comparison is enough because ExpFraction is deterministic for the
                // same Exp and ExpToNext.
                if (exp != lastExp)
                {
                    lastExp = exp;
                    hud.SetExp(exp);
                }

                if (GameSession.Level != lastLevel)
                {
                    lastLevel = GameSession.Level;
                    hud.SetLevel(lastLevel);
                }

                // Reference comparison: a new string with the same text still redraws, and the
                // null starting value forces the first draw.
                if (!object.ReferenceEquals(GameSession.Name, lastName) || GameSession.ClassIndex != lastClassIndex)
                {
                    lastName = GameSession.Name;
                    lastClassIndex = GameSession.ClassIndex;

                    // The class word comes from the class's base group.
                    hud.SetIdentity(
                        RanCharName.Display(lastName),
                        RanCharClassWord.ClassName(RanCharClassWord.GroupIndex(lastClassIndex)));
                }

                // CP only when the session carries it.
                if (GameSession.HasCp)
                {
                    if (GameSession.Cp != lastCp || GameSession.MaxCp != lastMaxCp)
                    {
                        lastCp = GameSession.Cp;
                        lastMaxCp = GameSession.MaxCp;
                        hud.SetCp(lastCp, lastMaxCp);
                    }
                }
            }

            // Runs even without a character, so the minimap and coordinates follow the player
            // object anyway.
            TrackPlayer();
            FeedStatusWindow();
        }

        private void FeedStatusWindow()
        {
            if (windows == null)
            {
                windows = GetComponent<RanHudWindows>();
                if (windows == null)
                {
                    return;
                }
            }

            // StatusIfBuilt gives null when the window has not been built yet, and this path never
            // forces it to be built.
            RanStatusWindow win = windows.StatusIfBuilt;
            if (win == null || !win.IsOpen || !GameSession.HasCharacter)
            {
                // Reset so the first frame after a reopen always pushes a full
                // refresh regardless of what the previous value hashed to.
                statusStamp = 0;
                return;
            }

            int stamp = StatusStamp();
            // Skips all window setters while nothing in the hash changed, so an open status window
            // costs one hash per frame.
            if (stamp == statusStamp)
            {
                return;
            }

            statusStamp = stamp;
            win.SetName(GameSession.Name);
            win.SetExp(GameSession.Exp, GameSession.ExpToNext);

            RanClassStats cfg = RanStatCalculator.GetConfig(GameSession.ClassIndex);
            // School 0, 1 and 2 map to the three names; any other value shows "None".
            string school = GameSession.School == 0 ? "Sacred Gate"
                : GameSession.School == 1 ? "Mystic Peak"
                : GameSession.School == 2 ? "Phoenix" : "None";
            // Only school and class name come from data; the other three social fields are fixed
            // literals.
            win.SetSocial(school, cfg.ClassName, "Normal", "-", 0);
            win.SetVitals(
                GameSession.Level,
                GameSession.Hp, GameSession.MaxHp,
                GameSession.Mp, GameSession.MaxMp,
                GameSession.Sp, GameSession.MaxSp);

            // Attribute totals: the server's summed block once it has arrived,
            // otherwise the placed points plus the class base.
            int pow = GameSession.Power + cfg.BasePow;
            int dex = GameSession.Dex + cfg.BaseDex;
            int spi = GameSession.Spirit + cfg.BaseSpi;
            int inl = GameSession.Intel + cfg.BaseInt;
            int str = GameSession.Str + cfg.BaseStr;
            int sta = GameSession.Sta + cfg.BaseSta;

            if (GameSession.HasCombatStats)
            {
                win.SetAttributes(
                    GameSession.SumPow, GameSession.SumDex, GameSession.SumSpi,
                    GameSession.SumInt, GameSession.SumStr, GameSession.SumSta,
                    GameSession.StatPoint);
                // The per-attribute equipment share.
                win.SetAttributeItemShare(
                    GameSession.ItemPow, GameSession.ItemDex, GameSession.ItemSpi,
                    GameSession.ItemInt, GameSession.ItemStr, GameSession.ItemSta);
            }
            else
            {
                win.SetAttributes(pow, dex, spi, inl, str, sta, GameSession.StatPoint);
            }

            if (GameSession.HasCombatStats)
            {
                win.SetCombatStats(
                    GameSession.DamageLow, GameSession.DamageHigh, GameSession.Defense,
                    GameSession.HitRate, GameSession.AvoidRate,
                    GameSession.PowerMelee, GameSession.PowerRange, GameSession.PowerMagic,
                    GameSession.ResistFire, GameSession.ResistIce,
                    GameSession.ResistElectric, GameSession.ResistPoison,
                    GameSession.ResistSpirit);
            }
            else
            {
                // Without server combat figures, damage, defence, rates, masteries and resists are
                // computed locally from the fallback totals and level.
                DerivedStats d = RanStatCalculator.Calculate(
                    GameSession.ClassIndex, GameSession.Level, pow, dex, spi, inl, str, sta);
                win.SetCombatStats(
                    d.MinDamage, d.MaxDamage, d.Defense,
                    d.HitRate, d.AvoidRate,
                    d.MeleeMastery, d.MissileMastery, d.EnergyMastery,
                    d.ResistFire, d.ResistCold, d.ResistElectric, d.ResistPoison, d.ResistSpirit);
            }

            if (GameSession.HasOptionStats)
            {
                for (int i = 0; i < GameSession.OptionStats.Length; i++)
                {
                    // Only the first 12 options get an equipment share; any later index gets NaN.
                    win.SetOption(i, GameSession.OptionStats[i],
                        i < 12 ? GameSession.OptionFromItems[i] : float.NaN);
                }
            }
        }

        private static int Mix(int h, int field)
        {
            // In the default unchecked context the multiply wraps on overflow instead of throwing;
            // the shift-xor spreads high bits into low ones.
            h = h * 31 + field;
            return h ^ (h >> 15);
        }

        private static int StatusStamp()
        {
            // Covers level, class, school, the three vitals, stat points and whichever attribute
            // and combat set is in use; name and EXP are not mixed in.
            int h = 17;
            h = Mix(h, GameSession.Level);
            h = Mix(h, GameSession.ClassIndex);
            h = Mix(h, GameSession.School);
            h = Mix(h, GameSession.Hp);
            h = Mix(h, GameSession.MaxHp);
            h = Mix(h, GameSession.Mp);
            h = Mix(h, GameSession.MaxMp);
            h = Mix(h, GameSession.Sp);
            h = Mix(h, GameSession.MaxSp);
            h = Mix(h, GameSession.StatPoint);
            // The source flag alone changes the stamp when the attributes switch
            // from the recomputed values to the server's summed block.
            h = Mix(h, GameSession.HasCombatStats ? 1 : 0);
            if (GameSession.HasCombatStats)
            {
                h = Mix(h, GameSession.SumPow);
                h = Mix(h, GameSession.SumDex);
                h = Mix(h, GameSession.SumSpi);
                h = Mix(h, GameSession.SumInt);
                h = Mix(h, GameSession.SumStr);
                h = Mix(h, GameSession.SumSta);
                h = Mix(h, GameSession.ItemPow);
                h = Mix(h, GameSession.ItemDex);
                h = Mix(h, GameSession.ItemSpi);
                h = Mix(h, GameSession.ItemInt);
                h = Mix(h, GameSession.ItemStr);
                h = Mix(h, GameSession.ItemSta);
                h = Mix(h, GameSession.DamageLow);
                h = Mix(h, GameSession.DamageHigh);
                h = Mix(h, GameSession.Defense);
                h = Mix(h, GameSession.HitRate);
                h = Mix(h, GameSession.AvoidRate);
                h = Mix(h, GameSession.PowerMelee);
                h = Mix(h, GameSession.PowerRange);
                h = Mix(h, GameSession.PowerMagic);
                h = Mix(h, GameSession.ResistFire);
                h = Mix(h, GameSession.ResistIce);
                h = Mix(h, GameSession.ResistElectric);
                h = Mix(h, GameSession.ResistPoison);
                h = Mix(h, GameSession.ResistSpirit);
            }
            else
            {
                h = Mix(h, GameSession.Power);
                h = Mix(h, GameSession.Dex);
                h = Mix(h, GameSession.Spirit);
                h = Mix(h, GameSession.Intel);
                h = Mix(h, GameSession.Str);
                h = Mix(h, GameSession.Sta);
            }
            return h;
        }

        private static float ExpFraction()
        {
            // Checked first, so zero or negative Exp gives an empty bar even when ExpToNext is
            // unknown.
            if (GameSession.Exp <= 0)
            {
                return 0f;
            }

            // No next-level figure yet: show a full bar.
            if (GameSession.ExpToNext <= 0)
            {
                return 1f;
            }

            // Done in double so large Exp values keep their precision; for example 250 of 1000
            // gives 0.25, and Exp above ExpToNext is clamped to 1.
            return Mathf.Clamp01((float)((double)GameSession.Exp / GameSession.ExpToNext));
        }

        private void RefreshMap()
        {
            // Stored first so Update's comparison settles, even though the map lookups below can
            // find nothing.
            lastMapId = GameSession.MapId;

            // Re-derive the PK-mode button list for the new map.
            RanPvpClient.OnMapChanged();
            hud.RefreshPkButtonForMap();

            // The catalog name, or a fixed default when unknown, is used for the log message and
            // as the last fallback for the display name.
            string mapName = RanMapCatalog.Resolve(GameSession.MapId) ?? "w_school_01";
            var axis = RanMapAxis.Resolve(GameSession.MapId);

            // Minimap for the map we're on only.
            Texture2D minimap = RanMapAxis.LoadMinimap(GameSession.MapId);
            hud.SetMinimap(minimap);
            hud.Channel = GameSession.ChannelNo;
            // Display name order: the names table when it knows the id, else the axis name when
            // present and non-empty, else the catalog or default name.
            hud.MapName = RanMapNames.Knows(GameSession.MapId)
                ? RanMapNames.Resolve(GameSession.MapId) : axis != null && !string.IsNullOrEmpty(axis.Name) ? axis.Name : mapName;

            if (minimap == null)
            {
                Debug.Log("[RanHudBinder] no minimap texture for '" + mapName + "' - showing a blank map.");
            }
        }

        /// <summary>
        /// Both lists are reused every frame and refilled in place before each hand-off to the HUD.
        /// </summary>
        private readonly List<(Vector2, Color)> warDots = new();
        private readonly List<(Vector2, bool)> partyDots = new();

        private void TrackPlayer()
        {
            if (player == null)
            {
                // Tries the Player tag, then two object names; if none is found, this frame skips
                // all tracking.
                GameObject go = GameObject.FindWithTag("Player")
                    ?? GameObject.Find("PlayerCharacter")
                    ?? GameObject.Find("Player");
                if (go == null)
                {
                    return;
                }

                player = go.transform;
            }

            Vector3 wp = player.position;
            int mapId = GameSession.MapId;

            if (RanMapAxis.TryMapPos(mapId, wp, out int mx, out int my))
            {
                // Coordinates go to the HUD only when a whole-number cell changes, not on every
                // small move.
                if (mx != lastCoordX || my != lastCoordY)
                {
                    lastCoordX = mx;
                    lastCoordY = my;
                    hud.SetCoords(mx, my);
                }
            }

            if (RanMapAxis.TryMinimapUv(mapId, wp, out Vector2 uv))
            {
                hud.SetMinimapUv(uv);
            }

            // Yaw in degrees from the player Transform, sent every frame for the heading-up
            // minimap.
            hud.SetMinimapFacing(player.eulerAngles.y);

            // Party dots, plus CTF allies on the war map; only repainted while
            // there are dots to draw or to clear.
            bool allyDots = mapId == 222 && RanCtfWarClient.AllyPositions.Count > 0;
            // partyDots.Count > 0 keeps this running for one more frame after leaving a party, so
            // the HUD receives the emptied list and clears stale dots.
            if (RanPartyClient.InParty || partyDots.Count > 0 || allyDots)
            {
                RanPartyClient.CollectMinimapDots(partyDots);
                if (allyDots)
                {
                    foreach (Vector2 ally in RanCtfWarClient.AllyPositions)
                    {
                        if (RanMapAxis.TryMinimapUv(mapId, new Vector3(ally.x, 0f, ally.y), out Vector2 auv))
                        {
                            // Ally dots are added with false, the same list and flag type the
                            // party collector fills.
                            partyDots.Add((auv, false));
                        }
                    }
                }

                hud.SetPartyDots(partyDots);
            }

            // CTF-War dots: the three pillars while the war runs on its map.
            bool didCtf = mapId == 222
                && RanUnityClient.World.RanCtfWarClient.HasPillarPositions
                && RanUnityClient.World.RanCtfWarClient.State == RanCtfWarClient.CtfState.Start;
            // Flag positions fed by the CTF war state.
            bool didPose = RanUnityClient.Ep1.Ep1War.Ctf.Seen
                && RanUnityClient.Ep1.Ep1War.Ctf.State == 2 && RanUnityClient.Ep1.Ep1War.Ctf.OnField
                && (RanUnityClient.Ep1.Ep1War.CtfFlags[0].Valid
                    || RanUnityClient.Ep1.Ep1War.CtfFlags[1].Valid);
            // A non-empty warDots forces one more pass after the war ends, which clears the list
            // and sends it empty, so the next frame skips.
            bool wantWarDots = didCtf || didPose || warDots.Count > 0;
            if (wantWarDots)
            {
                // Rebuilt from scratch each pass, so flags and pillars that are no longer valid
                // disappear.
                warDots.Clear();
                // The two flags, team-colored.
                if (didPose)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (!RanUnityClient.Ep1.Ep1War.CtfFlags[i].Valid)
                        {
                            continue;
                        }

                        if (RanMapAxis.TryMinimapUv(mapId, RanUnityClient.Ep1.Ep1War.CtfFlags[i].Pos, out Vector2 fuv))
                        {
                            // Flag index 0 or 1 selects the team colour; flags marked not valid or
                            // off the minimap are skipped.
                            warDots.Add((fuv, RanUnityClient.Ep1.Ep7CtfLocator.TeamColor(i)));
                        }
                    }
                }
                if (didCtf)
                {
                for (int i = 0; i < 3; i++)
                {
                    Vector2 p = RanUnityClient.World.RanCtfWarClient.PillarPositions[i];
                    if (RanMapAxis.TryMinimapUv(mapId, new Vector3(p.x, 0f, p.y), out Vector2 puv))
                    {
                        int own = RanUnityClient.World.RanCtfWarClient.Pillars[i].Owner;
                        // An owner of 0 or more is a school and gets its colour; a negative owner,
                        // meaning no owner, draws light grey.
                        warDots.Add((puv, own >= 0 ? RanUnityClient.World.RanCtfWarClient.SchoolColorOf(own) : new Color(0.88f, 0.88f, 0.92f)));
                    }
                }
                }

                // Sent even when empty; that is how the cleanup pass removes dots left over from
                // the war.
                hud.SetWarDots(warDots);
            }
        }
    }
}
