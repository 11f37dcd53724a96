/*
 * Keeps another player's avatar in step with network updates. Init records identity, equipment and
 * vitals, then assembles a model with an animator, a nameplate and a click capsule, and asks to be
 * dressed again once any lazily loaded pieces arrive. Later packets come in through MoveTo,
 * PushTo, UpdateState, SetRemoteVitals, PlayAttack and the Refresh methods, which mostly store
 * targets or redraw parts of the nameplate. Update then moves the transform toward targetPos and
 * feeds a normalized Speed and a playback rate to the animator. The worn fields let Redress
 * rebuild the look whenever the tier, the aura option or the ride changes, and the stance fields
 * decide whether the weapon is drawn.
 */
using System;
using System.Collections;
using UnityEngine;
using RanUnityClient.CharacterCreation;

namespace RanUnityClient.World
{
    /// <summary>
    /// 다른 플레이어를 보간으로 부드럽게 이동시킨다.
    /// </summary>
    public class RemotePlayer : MonoBehaviour
    {
        /// <summary>
        /// 남에게 드러나는 옷차림 — 외형 비교·재조립에 쓰는 묶음.
        /// </summary>
        public readonly struct Look
        {
            /// <summary>
            /// Each equipment slot pairs a Mid with a Sid, and an unset Sid holds -1 as in the worn
            /// defaults. Left-hand and belt pieces are not part of Look, so two players who differ
            /// only in those slots compare as equal.
            /// </summary>
            public readonly int Sex, ClassIndex, Face, Hair, HairColor;
            public readonly int UpperMid, LowerMid, FootMid, WeaponMid;
            public readonly int UpperSid, LowerSid, FootSid, WeaponSid;
            public readonly int HeadMid, HeadSid, HandMid, HandSid;

            public Look(int sex, int classIndex, int face, int hair, int hairColor,
                        int upperMid, int lowerMid, int footMid, int weaponMid,
                        int upperSid, int lowerSid, int footSid, int weaponSid,
                        int headMid, int headSid, int handMid, int handSid)
            {
                Sex = sex; ClassIndex = classIndex; Face = face; Hair = hair; HairColor = hairColor;
                UpperMid = upperMid; LowerMid = lowerMid; FootMid = footMid; WeaponMid = weaponMid;
                UpperSid = upperSid; LowerSid = lowerSid; FootSid = footSid; WeaponSid = weaponSid;
                HeadMid = headMid; HeadSid = headSid; HandMid = handMid; HandSid = handSid;
            }
        }

        /// <summary>
        /// 남에게 드러나는 옷차림의 등급.
        /// </summary>
        public enum OutfitTier
        {
            Full,   // 입은 그대로
            Base,   // 기본 옷 한 벌
        }

        /// <summary>
        /// Replaced whenever RanCharacterDress.Redress returns a new animator. Every trigger call
        /// first checks that a controller is assigned.
        /// </summary>
        private Animator animator;
        /// <summary>
        /// Destination set by Init, MoveTo, PushTo and UpdateState. Update chases it each frame
        /// rather than jumping to it.
        /// </summary>
        private Vector3 targetPos;
        /// <summary>
        /// Facing that Update slerps toward. Methods that turn the body at once also write it, so
        /// the slerp does not swing the body back.
        /// </summary>
        private Quaternion targetRot;
        private PlayerNameplate nameplate;
        /// <summary>
        /// Smoothed animator Speed in 0..1, moved toward its target at 7 units per second.
        /// </summary>
        private float lastSpeed;
        /// <summary>
        /// Whether the last dress left out the belt piece. RefreshFxOption compares it with the
        /// current option to decide whether a redress is needed.
        /// </summary>
        private bool auraHidden;

        /// <summary>
        /// Used by Wearable when a kit piece is non-positive or cannot be found in the uniform
        /// catalog.
        /// </summary>
        private const int FallbackUpper = 50;
        private const int FallbackLower = 53;
        private const int FallbackFoot = 56;

        private int sex;
        private int classIndex;
        private int face;
        private int hair;
        private int hairColor;

        /// <summary>
        /// Equipment as last received, kept unstripped even while StripOutfit shows the base kit,
        /// so a later tier or option change can restore the real outfit.
        /// </summary>
        private int wornUpper;
        private int wornLower;
        private int wornFoot;
        private int wornWeapon;
        private int wornUpperSid = -1;
        private int wornLowerSid = -1;
        private int wornFootSid = -1;
        private int wornWeaponSid = -1;
        private int wornHeadMid;
        private int wornHeadSid = -1;
        private int wornHandMid;
        private int wornHandSid = -1;
        private int wornLHandMid;
        private int wornLHandSid = -1;
        private int wornBeltMid;
        private int wornBeltSid = -1;

        /// <summary>
        /// Ride state at the last dress. RefreshRide compares against it to skip redresses when
        /// nothing has changed.
        /// </summary>
        private bool ridingShown;
        private int rideMidShown;

        /// <summary>
        /// Movement speed in world units per second, either sent by the server or estimated in
        /// MoveTo from the distance between targets.
        /// </summary>
        private float reportedSpeed;
        private float lastMoveAt;
        private Vector3 lastTarget;
        private bool everMoved;
        /// <summary>
        /// Path length summed over MoveTo calls that came without a speed, since lastMoveAt.
        /// </summary>
        private float burstDistance;
        /// <summary>
        /// Walk or run flag from the wire. -1 means none; Update reads 0 as walk (0.5) and any
        /// other value as run (1).
        /// </summary>
        private int wireRunFlag = -1;

        private float pushSpeed;
        /// <summary>
        /// Time at which a push ends; -1 means no push is active.
        /// </summary>
        private float pushUntil = -1f;

        /// <summary>
        /// Playback rate for non-locomotion states, used only while actionSpeedActive is set.
        /// </summary>
        private float actionSpeed = 1f;
        /// <summary>
        /// Start of the current action speed. Update clears actionSpeedActive once the body is back
        /// in Locomotion more than 0.25 s after this time.
        /// </summary>
        private float actionSpeedSince = -999f;
        private bool actionSpeedActive;
        /// <summary>
        /// Smoothed locomotion playback rate, lerped at 8 per second toward the gait-matched rate.
        /// </summary>
        private float cadenceShown = 1f;

        /// <summary>
        /// Once true, the stance follows serverPeace and the idle timer is no longer used.
        /// </summary>
        private bool serverPeaceKnown;
        private bool serverPeace;
        /// <summary>
        /// Current down state. It also suppresses hurt sounds while down.
        /// </summary>
        private bool soundedDown;
        /// <summary>
        /// Death sounds play only after the player has been seen alive, so someone already dead on
        /// arrival falls silently.
        /// </summary>
        private bool seenAlive;

        /// <summary>
        /// Run speed assumed when there is no local player, or when its RunSpeed is 1 or less.
        /// </summary>
        private const float FallbackRunSpeed = 48f;
        /// <summary>
        /// Expected gap between position reports. Update uses it to turn the reported speed into a
        /// distance span.
        /// </summary>
        private const float ReportInterval = 0.2f;

        /// <summary>
        /// Seconds spent standing still. Without a server act state, TickStance switches to peace
        /// mode after 20 s outside a peace zone.
        /// </summary>
        private float remoteIdleSeconds;
        private bool remotePeaceMode;
        /// <summary>
        /// Seconds after an attack during which the stance is treated as combat.
        /// </summary>
        private const float RemoteSwingWindow = 2f;
        private float lastRemoteAttackAt = -999f;

        private static readonly int SpeedHash = Animator.StringToHash("Speed");

        public int ChaNum { get; private set; }
        public string DisplayName { get; private set; }
        public int School { get; private set; }
        public int Level { get; private set; }
        public int Sex => sex;
        public int ClassIndex => classIndex;

        /// <summary>
        /// Built from the worn fields, so it reflects what was received and not the stripped base
        /// kit on screen.
        /// </summary>
        public Look Appearance => new Look(sex, classIndex, face, hair, hairColor,
            wornUpper, wornLower, wornFoot, wornWeapon,
            wornUpperSid, wornLowerSid, wornFootSid, wornWeaponSid,
            wornHeadMid, wornHeadSid, wornHandMid, wornHandSid);

        public Animator CastAnimator => animator;

        /// <summary>
        /// Hp and MaxHp change only when a positive maxHp arrives.
        /// </summary>
        public int Hp { get; private set; }
        public int MaxHp { get; private set; }
        public PlayerNameplate Nameplate => nameplate;
        /// <summary>
        /// Measured model height, or 170 when the measurement is 0.01 or less. The nameplate and
        /// the hit capsule are sized from the same value.
        /// </summary>
        public float BodyHeight { get; private set; }

        /// <summary>
        /// 원격으로 결정된 등급 — 늦게 들어온 조각으로 다시 입힐 때도 유지된다.
        /// </summary>
        public OutfitTier Tier { get; private set; } = OutfitTier.Full;

        /// <summary>월드 좌표 한 점을 바라본다 (수평만).</summary>
        public void FaceWorldPoint(Vector3 point)
        {
            // The vertical component is dropped so the body stays upright. A near-zero vector is
            // skipped because LookRotation has no direction to use.
            Vector3 dir = point - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }
            transform.rotation = Quaternion.LookRotation(dir.normalized);
            // Mirrored into targetRot so Update's slerp keeps this facing.
            targetRot = transform.rotation;
        }

        public void RefreshPartyTag()
        {
            if (nameplate == null)
            {
                return;
            }
            // Draws both the party-member and the party-leader marks from the party client, keyed
            // by ChaNum.
            nameplate.SetPartyTag(RanPartyClient.IsPartyMate(ChaNum), RanPartyClient.IsPartyMaster(ChaNum));
        }

        public void RefreshPkState()
        {
            if (nameplate == null)
            {
                return;
            }
            // The nameplate shows hostile if any one of three holds: the player is flagged
            // hostile, they are the active duel partner in a fight, or they can be attacked.
            bool hostile = RanPvpClient.IsHostile(ChaNum)
                || (RanPvpClient.DuelPartner == ChaNum && RanPvpClient.DuelFighting)
                || RanPvpClient.CanAttack(this);
            nameplate.SetPkState(hostile, RanPvpClient.BrightOf(ChaNum));
            (int, int)? vitals = RanPvpClient.RemoteHpOf(ChaNum);
            if (vitals.HasValue)
            {
                nameplate.SetRemoteVitals(vitals.Value.Item1, vitals.Value.Item2);
            }
        }

        public void RefreshClubTag()
        {
            if (nameplate == null)
            {
                return;
            }
            (int, string, string) tag = RanClubClient.TagOf(ChaNum);
            // The tag tuple reaches the nameplate as Item3, Item2, the club-mate flag and then
            // Item1.
            nameplate.SetClubTag(tag.Item3, tag.Item2, RanClubClient.IsClubMate(ChaNum), tag.Item1);
        }

        /// <summary>들고 있는 무기의 속성 (없거나 읽지 못하면 0).</summary>
        public int WeaponElement()
        {
            // Any exception while reading the item table gives 0, the same result as no weapon or
            // a weapon without a state blow.
            try
            {
                RanItemTable.Item item = RanItemTable.Get(wornWeapon, wornWeaponSid);
                int blow = item != null && item.StateBlow != null ? item.StateBlow.Type : 0;
                return blow != 0 ? RanCharEffects.ElementOfBlow(blow) : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public void PlayHurt()
        {
            // Marks the player as seen alive, so a later death plays its sound.
            seenAlive = true;
            if (!soundedDown)
            {
                // The shock sound depends on sex and the weapon subtype of the weapon in hand. No
                // sound plays while the player is down.
                RanClipSound.PlayReaction(this, transform,
                    RanClipSound.ForShock(sex, (int)RanWeaponSubtype.Resolve(wornWeapon, wornWeaponSid)), 1f, 0.75f);
            }
            if (animator == null || animator.runtimeAnimatorController == null) return;
            animator.SetTrigger("Hit");
        }

        public void SetRemoteVitals(int hp, int maxHp)
        {
            // A maxHp of zero or less is treated as unknown: cached HP and the down state stay as
            // they were, but the nameplate still receives the raw values.
            if (maxHp > 0)
            {
                Hp = hp;
                MaxHp = maxHp;
                RanPvpClient.SetRemoteHp(ChaNum, hp, maxHp);
                // HP at or below zero triggers Die through SetDown, and a positive value triggers
                // Revive.
                SetDown(hp <= 0);
            }
            nameplate?.SetRemoteVitals(hp, maxHp);
        }

        /// <summary>노점 간판 — 켜져 있으면 클릭할 수 있게 충돌체를 맞춘다.</summary>
        public void RefreshStallTitle()
        {
            if (nameplate == null)
            {
                return;
            }
            // A null stall title is passed as an empty string.
            nameplate.SetStallTitle(RanMarketClient.StallTitleOf(ChaNum) ?? string.Empty);
            GameObject sign = nameplate.StallSign;
            if (sign == null)
            {
                return;
            }
            BoxCollider box = sign.GetComponent<BoxCollider>();
            // A hidden sign keeps its collider but disables it, so clicks pass through.
            if (!sign.activeSelf)
            {
                if (box != null)
                {
                    box.enabled = false;
                }
                return;
            }
            // The collider and click target are added once, the first time the sign is shown.
            // Layer 9 matches the body hit capsule, so the sign takes the same click path.
            if (box == null)
            {
                sign.layer = 9;
                box = sign.AddComponent<BoxCollider>();
                sign.AddComponent<PlayerClickTarget>().ChaNum = ChaNum;
            }
            box.enabled = true;
            Vector2 size = nameplate.StallSignSize;
            // Width and height are kept at 0.01 or more so the box never collapses; the depth is
            // fixed at 0.02.
            box.size = new Vector3(Mathf.Max(size.x, 0.01f), Mathf.Max(size.y, 0.01f), 0.02f);
        }

        public void RefreshTitle()
        {
            if (nameplate == null)
            {
                return;
            }
            nameplate.SetTitle(RanTitleClient.TitleTextOf(ChaNum));
        }

        public void RefreshRankTitle()
        {
            if (nameplate == null)
            {
                return;
            }
            nameplate.SetRankTitle(RanRankTitleClient.TypeOf(ChaNum), RanRankTitleClient.TextOf(ChaNum));
        }

        public bool SameLook(string name, int classIndex, int sex, int face, int hair, int hairColor)
        {
            // Compares only the name and base body fields; equipment differences are not checked
            // here.
            return DisplayName == name && this.classIndex == classIndex && this.sex == sex
                && this.face == face && this.hair == hair && this.hairColor == hairColor;
        }

        /// <summary>
        /// 원격 다른 플레이어 세팅
        /// </summary>
        public void Init(int chaNum, string name, int classIndex, int school, int sex,
                         int face, int hair, int upperMid, int lowerMid, int footMid, int weaponMid,
                         Vector3 pos, float rotY, int hp, int maxHp, int level,
                         int hairColor = 0,
                         int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
                         int headMid = 0, int headSid = -1,
                         int handMid = 0, int handSid = -1,
                         int lhandMid = 0, int lhandSid = -1, int beltMid = 0, int beltSid = -1)
        {
            // Reads any act state the server already sent for this player. Bit 4 marks peace: a
            // known value of 5 gives 5 & 4 = 4, so peace is on.
            ChaNum = chaNum;
            // 서버가 알려 준 행동 상태가 있으면 평화 모드 비트(4)를 그대로 따른다
            serverPeaceKnown = RanUnityClient.Ep1.Ep1Gaps1.TryActStateOf(chaNum, out uint known);
            serverPeace = serverPeaceKnown && (known & 4u) != 0u;
            if (serverPeaceKnown)
            {
                remotePeaceMode = serverPeace;
            }

            DisplayName = name;
            School = school;
            Level = level;
            this.sex = sex;
            this.classIndex = classIndex;
            this.face = face;
            this.hair = hair;
            this.hairColor = hairColor;

            // Only the target is set here. Update moves the body there, or snaps to it if it is
            // more than 500 units away.
            targetPos = pos;
            targetRot = Quaternion.Euler(0, rotY, 0);
            // Seeds the PvP HP cache so nameplate refreshes have values before the first vitals
            // packet.
            if (maxHp > 0) { Hp = hp; MaxHp = maxHp; RanPvpClient.SetRemoteHp(chaNum, hp, maxHp); }

            RanVehicleClient.RemoteRide ride = RanVehicleClient.RemoteOf(chaNum);
            // The worn fields store the received values before HideAuraIfOff and StripToBase alter
            // the local copies by ref, so the real outfit survives stripping.
            wornUpper = upperMid; wornLower = lowerMid; wornFoot = footMid; wornWeapon = weaponMid;
            wornUpperSid = upperSid; wornLowerSid = lowerSid; wornFootSid = footSid;
            wornWeaponSid = weaponSid;
            wornHeadMid = headMid; wornHeadSid = headSid;
            wornHandMid = handMid; wornHandSid = handSid;
            wornLHandMid = lhandMid; wornLHandSid = lhandSid;
            wornBeltMid = beltMid; wornBeltSid = beltSid;
            // Recorded so RefreshRide can tell later whether the ride actually changed.
            ridingShown = ride.Riding; rideMidShown = ride.VehMid;
            HideAuraIfOff(ref beltMid, ref beltSid);

            // Stripping is applied to the locals passed to Assemble, so the base kit shows while
            // the worn fields keep the real outfit.
            if (StripOutfit)
            {
                StripToBase(school, classIndex, ref upperMid, ref lowerMid, ref footMid,
                    ref headMid, ref handMid, ref lhandMid, ref beltMid,
                    ref upperSid, ref lowerSid, ref footSid);
            }

            // 아직 받지 못한 조각이 있으면 기억해 두었다가 도착하면 다시 입힌다.
            GameObject model;
            System.Collections.Generic.List<RanLazyContent.MissKey> missing = null;
            // The scope gathers every piece Assemble could not find yet. The list is copied before
            // the scope is disposed, because the scope's data is not used after that.
            using (RanLazyContent.MissScope scope = RanLazyContent.BeginScope("remote", 3))
            {
                model = RanUnityClient.CharacterCreation.CharacterAssembler.Assemble(
                    sex, classIndex, face, hair, weaponMid, upperMid, lowerMid, footMid, hairColor,
                    upperSid, lowerSid, footSid, weaponSid, ride.VehMid, ride.VehSid, ride.Riding,
                    headMid, headSid, handMid, handSid, lhandMid, lhandSid, beltMid, beltSid, null);
                if (RanLazyContent.Enabled && scope.Count > 0)
                {
                    missing = new System.Collections.Generic.List<RanLazyContent.MissKey>(scope.Misses);
                }
            }
            // With no model there is no animator, nameplate or click capsule, and every Refresh
            // method that needs the nameplate returns early.
            if (model != null)
            {
                model.transform.SetParent(transform, false);
                model.transform.localPosition = Vector3.zero;
                model.name = "Model";
                RanAirborneLift.Attach(gameObject, ChaNum);

                animator = model.GetComponent<Animator>();
                // An Animator is added when the assembled model has none, so later SetTrigger and
                // SetFloat calls have a target.
                if (animator == null) animator = model.AddComponent<Animator>();
                // The weapon Sid is clamped to 0 because its default is -1.
                RuntimeAnimatorController lc = WorldSceneBuilder.LoadLocomotionController(
                    sex,
                    wornWeapon,
                    Mathf.Max(0, weaponSid),
                    0,
                    0,
                    ride.Riding,
                    classIndex,
                    ride.VehMid,
                    ride.VehSid);
                if (lc != null)
                {
                    animator.runtimeAnimatorController = lc;
                }
                RanIdleStance.Forget(animator);
                // Root motion is off because Update drives the position.
                animator.applyRootMotion = false;
                ApplyRemoteCarry();
                // The body keeps animating state but skips transform updates while off screen.
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;

                float modelH = WorldSceneBuilder.MeasureHeight(model);
                if (modelH <= 0.01f) modelH = 170f;
                BodyHeight = modelH;
                nameplate = PlayerNameplate.Attach(gameObject, modelH, name, school, false,
                    WorldNet.GmChaNums.Contains(ChaNum));
                RanXWarClient.DecorateNew(ChaNum, nameplate);
                // 화면에 들어오기 전에 받아 둔 보호 표식을 되살린다
                nameplate.ApplyRememberedProtect(ChaNum);
                nameplate.SetRemoteVitals(hp, maxHp);
                // The board icon shows only for vehicle type 0.
                nameplate.SetRidingBoard(ride.Riding && ride.Type == 0);

                GameObject col = new GameObject("Hit");
                col.transform.SetParent(transform, false);
                col.layer = 9; // Player — 클릭 대상
                // The capsule is sized from the model height. For a height of 170: height 212.5,
                // radius 51, center 106.25, so its bottom sits at the feet.
                CapsuleCollider cc = col.AddComponent<CapsuleCollider>();
                cc.height = modelH * 1.25f;
                cc.radius = modelH * 0.3f;
                cc.center = new Vector3(0, modelH * 0.625f, 0);
                PlayerClickTarget pct = col.AddComponent<PlayerClickTarget>();
                pct.ChaNum = chaNum;
            }
            if (missing != null)
            {
                // Keyed per character. The callback redresses from the worn fields at arrival
                // time, so equipment changes made while waiting are kept.
                RanLazyContent.WhenReady("remote:" + chaNum, missing, this, () => RedressCurrent(), 3);
            }
        }

        void HideAuraIfOff(ref int beltMid, ref int beltSid)
        {
            // 옵션이 오라를 숨기면 벨트 조각을 빼고 입힌다
            auraHidden = RanFxLevel.HideRemoteAura(beltMid, beltSid);
            if (auraHidden)
            {
                beltMid = 0; beltSid = -1;
            }
        }

        /// <summary>
        /// 효과 옵션이 바뀌었을 때 — 오라 표시가 달라지면 다시 입히고, 아니면 효과만 갱신한다.
        /// </summary>
        internal void RefreshFxOption()
        {
            // A redress happens only when the hidden state actually flips; otherwise the character
            // effect chain is just refreshed in place.
            if (RanFxLevel.HideRemoteAura(wornBeltMid, wornBeltSid) != auraHidden)
            {
                RedressCurrent();
                return;
            }
            RanUnityClient.World.CharEffects.RanCharEffectChain.Refresh(gameObject);
        }

        /// <summary>
        /// True when a Lite page shows this player at the Base tier, or when the option to hide
        /// others' costumes is on.
        /// </summary>
        bool StripOutfit => (RanPage.IsLite && Tier == OutfitTier.Base) || RanGameOptions.HideOthersCostume;

        /// <summary>
        /// 입장 시 쓰는 등급 반영 — 다시 입히지 않는다.
        /// </summary>
        internal void PresetTier(OutfitTier tier)
        {
            // Meant to be called before Init so the first dress already uses the tier without a
            // second redress.
            Tier = tier;
        }

        /// <summary>
        /// 이미 보이는 사람의 등급이 바뀌면 다시 입힌다(같은 등급이면 아무것도 하지 않는다).
        /// </summary>
        internal void SetTier(OutfitTier tier)
        {
            // An unchanged tier returns early, so repeated calls cost no redress.
            if (Tier == tier)
            {
                return;
            }
            Tier = tier;
            RedressCurrent();
        }

        /// <summary>
        /// 장신구를 모두 떼고 학원·직업의 기본 상·하·발로 되돌린다.
        /// </summary>
        private static void StripToBase(int school, int classIndex,
            ref int upperMid, ref int lowerMid, ref int footMid,
            ref int headMid, ref int handMid, ref int lhandMid, ref int beltMid,
            ref int upperSid, ref int lowerSid, ref int footSid)
        {
            // Head, hand, left-hand and belt pieces are cleared outright. Out-of-range schools are
            // clamped, for example 5 becomes 2.
            headMid = 0; handMid = 0; lhandMid = 0; beltMid = 0;
            RanUniformIndex.StartingKit kit = RanUniformIndex.ResolveKit(Mathf.Clamp(school, 0, 2), classIndex);
            upperMid = Wearable(kit.UpperMid, FallbackUpper);
            lowerMid = Wearable(kit.LowerMid, FallbackLower);
            footMid = Wearable(kit.FootMid, FallbackFoot);
            // Sids are forced to 1, the same value Wearable uses to check the catalog.
            upperSid = 1; lowerSid = 1; footSid = 1;
        }

        /// <summary>
        /// 카탈로그에서 찾을 수 없는 한 벌은 대체 옷으로 바꾼다.
        /// </summary>
        private static int Wearable(int mid, int fallback)
        {
            // A mid of 0 or less, or one with no catalog entry at Sid 1, falls back to the given
            // value.
            if (mid <= 0 || RanUniformIndex.Resolve(mid, 1) == null)
            {
                return fallback;
            }
            return mid;
        }

        /// <summary>
        /// 기본 등급은 옷만이 아니라 붙어 있는 캐릭터 효과도 떼어 낸다.
        /// </summary>
        private void DropCharEffects()
        {
            // DestroyImmediate removes the effect state before the redress that follows in the
            // same call.
            RanUnityClient.World.CharEffects.RanCharEffectState effects = GetComponent<RanUnityClient.World.CharEffects.RanCharEffectState>();
            if (effects != null)
            {
                UnityEngine.Object.DestroyImmediate(effects);
            }
            Transform fx = transform.Find("CharFX");
            if (fx != null)
            {
                // Unparenting first means a later transform.Find("CharFX") in the same frame
                // cannot find the object still waiting for its deferred Destroy.
                fx.SetParent(null, false);
                UnityEngine.Object.Destroy(fx.gameObject);
            }
        }

        public void RedressCurrent()
        {
            Redress(wornUpper, wornLower, wornFoot, wornWeapon,
                wornUpperSid, wornLowerSid, wornFootSid, wornWeaponSid,
                wornHeadMid, wornHeadSid, wornHandMid, wornHandSid,
                wornLHandMid, wornLHandSid, wornBeltMid, wornBeltSid);
        }

        public void Redress(int upperMid, int lowerMid, int footMid, int weaponMid,
                            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
                            int headMid = 0, int headSid = -1,
                            int handMid = 0, int handSid = -1,
                            int lhandMid = 0, int lhandSid = -1,
                            int beltMid = 0, int beltSid = -1)
        {
            // The received values are stored before any option or tier alters the locals below.
            wornUpper = upperMid; wornLower = lowerMid; wornFoot = footMid; wornWeapon = weaponMid;
            wornUpperSid = upperSid; wornLowerSid = lowerSid; wornFootSid = footSid;
            wornWeaponSid = weaponSid;
            wornHeadMid = headMid; wornHeadSid = headSid;
            wornHandMid = handMid; wornHandSid = handSid;
            wornLHandMid = lhandMid; wornLHandSid = lhandSid;
            wornBeltMid = beltMid; wornBeltSid = beltSid;
            // 탑승 상태는 수신부에 있다 — 내릴 때도 다시 입혀야 탈것을 빼 준다
            RanVehicleClient.RemoteRide rideNow = RanVehicleClient.RemoteOf(ChaNum);
            ridingShown = rideNow.Riding;
            rideMidShown = rideNow.VehMid;
            HideAuraIfOff(ref beltMid, ref beltSid);

            // Effects are dropped only here, in Redress, not in Init.
            if (StripOutfit)
            {
                StripToBase(School, classIndex, ref upperMid, ref lowerMid, ref footMid,
                    ref headMid, ref handMid, ref lhandMid, ref beltMid,
                    ref upperSid, ref lowerSid, ref footSid);
                DropCharEffects();
            }

            GameObject root = gameObject;
            int s = sex, c = classIndex, f = face, h = hair;
            int rVeh = rideNow.VehMid, rVehSid = rideNow.VehSid; bool rRide = rideNow.Riding;
            int rHead = headMid, rHeadSid = headSid;
            int rHand = handMid, rHandSid = handSid;
            int rLHand = lhandMid, rLHandSid = lhandSid;
            int rBelt = beltMid, rBeltSid = beltSid;
            // 기본 등급은 강화 등급 빛을 받지 않는다
            RanGradeGlow.GradePack grades = StripOutfit ? default : RanGradeGlow.GradesOf(ChaNum);
            // Returns the animator for the rebuilt model. When it returns null, the previous
            // animator is kept.
            Animator a = RanCharacterDress.Redress(root, s, c, f, h, weaponMid, upperMid, lowerMid, footMid, hairColor,
                weaponSid, upperSid, lowerSid, footSid, 0, 0, rVeh, rVehSid, rRide,
                rHead, rHeadSid, rHand, rHandSid, rLHand, rLHandSid, rBelt, rBeltSid, grades);
            if (a != null)
            {
                animator = a;
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }
            // Weapon carry, grade glow and weapon effects have to be applied again after every
            // redress.
            ApplyRemoteCarry();
        }

        /// <summary>
        /// 무기를 손에 들지 허리에 찰지 정하고, 등급 빛·무기 효과를 붙인다.
        /// 평화 지역이나 평화 모드에서는 찬다 — 결투 상대는 예외.
        /// </summary>
        void ApplyRemoteCarry()
        {
            // ApplyRemoteCarry: the weapon is drawn outside peace zones or while dueling this
            // player, and a known server peace mode sheathes it except in a duel.
            bool dueling = RanPvpClient.DuelActive && RanPvpClient.DuelPartner == ChaNum;
            bool drawn = !RanMapCatalog.IsPeaceZone(RanUnityClient.Network.GameSession.MapId) || dueling;
            if (serverPeaceKnown && remotePeaceMode && !dueling)
            {
                drawn = false;
            }
            RanUnityClient.CharacterCreation.RanWeaponCarry.SetDrawn(gameObject, drawn);

            // A stripped outfit skips grade glow and equipment effects, so the base kit shows
            // plain.
            if (StripOutfit) return;

            RanGradeGlow.Attach(gameObject, RanGradeGlow.GradesOf(ChaNum));
            // Equipment effects are built from the worn fields, so they match the real outfit
            // rather than any stripped locals.
            RanEffSkin.Attach(gameObject, wornWeapon, wornWeaponSid, wornUpper, wornUpperSid,
                wornLower, wornLowerSid, wornHeadMid, wornHeadSid, 0, -1,
                wornFoot, wornFootSid, 0, -1, sex, -1);
        }

        /// <summary>
        /// 탈것을 타거나 내릴 때 다시 입힌다. 보드(VEHICLE_TYPE = 0)는 이름판에 표시한다.
        /// </summary>
        public void RefreshRide()
        {
            RanVehicleClient.RemoteRide r = RanVehicleClient.RemoteOf(ChaNum);
            // No change means skip. Redressing happens on mount, on dismount, or on a vehicle
            // change while riding; a different vehicle Mid while not riding is ignored.
            if (r.Riding == ridingShown && (!r.Riding || r.VehMid == rideMidShown))
            {
                return;
            }
            Redress(wornUpper, wornLower, wornFoot, wornWeapon,
                wornUpperSid, wornLowerSid, wornFootSid, wornWeaponSid,
                wornHeadMid, wornHeadSid, wornHandMid, wornHandSid,
                wornLHandMid, wornLHandSid, wornBeltMid, wornBeltSid);
            nameplate?.SetRidingBoard(r.Riding && r.Type == 0);
        }

        public void UpdateState(Vector3 pos, float rotY, int hp, int maxHp)
        {
            targetPos = pos;
            targetRot = Quaternion.Euler(0, rotY, 0);
            // Goes through SetRemoteVitals, so zero HP here also triggers the death animation.
            SetRemoteVitals(hp, maxHp);
        }

        /// <summary>
        /// 이동 목표를 받는다. 속도가 함께 오지 않으면 최근 이동 거리로 추정한다.
        /// </summary>
        public void MoveTo(Vector3 pos, float wireSpeed = -1f, int runFlag = -1)
        {
            // MoveTo: the run flag is replaced on every call, so a call without one sets it back
            // to -1.
            wireRunFlag = runFlag;
            float now = Time.time;
            if (wireSpeed >= 0f)
            {
                // A speed sent on the wire replaces the estimate and restarts the distance
                // accumulation.
                reportedSpeed = wireSpeed;
                burstDistance = 0f;
                lastMoveAt = now;
            }
            else if (everMoved)
            {
                // Estimate example: 10 units over 0.2 s measures 50; with a previous speed of 0, a
                // lerp by 0.6 gives 30.
                burstDistance += Vector3.Distance(pos, lastTarget);
                float elapsed = now - lastMoveAt;
                // Gaps of 0.02 s or less keep accumulating. Gaps of 1.5 s or more are treated as a
                // pause: no estimate is made and the window restarts.
                if (elapsed > 0.02f)
                {
                    if (elapsed < 1.5f)
                    {
                        float measured = burstDistance / elapsed;
                        reportedSpeed = Mathf.Lerp(reportedSpeed, measured, 0.6f);
                    }
                    burstDistance = 0f;
                    lastMoveAt = now;
                }
            }
            else
            {
                // The first update only starts the timing window, because there is no previous
                // target to measure from.
                lastMoveAt = now;
            }
            lastTarget = pos;
            everMoved = true;
            targetPos = pos;
            Vector3 dir = pos - transform.position;
            dir.y = 0f;
            // Very short steps leave the facing unchanged, so small corrections do not spin the
            // body.
            if (dir.sqrMagnitude > 0.01f)
            {
                targetRot = Quaternion.LookRotation(dir.normalized);
            }
        }

        /// <summary>밀림/끌림: jump면 즉시 옮기고, 아니면 주어진 속도로 끌려간다.</summary>
        public void PushTo(Vector3 dest, float speed, bool jump)
        {
            // Also resets lastTarget, so the next speed estimate is not inflated by the push
            // distance.
            targetPos = dest;
            lastTarget = dest;
            if (jump)
            {
                transform.position = dest;
                pushUntil = -1f;
                return;
            }
            pushSpeed = Mathf.Max(1f, speed);
            // The push window is travel time plus 0.5 s. For example, 30 units at 60 per second
            // gives 0.5 + 0.5 = 1 s; speeds below 1 are raised to 1.
            pushUntil = Time.time + Vector3.Distance(transform.position, dest) / pushSpeed + 0.5f;
        }

        public void BeginActionSpeed(float speed)
        {
            // Non-positive or tiny speeds mean 1. A speed of 1 does not activate the override.
            actionSpeed = speed > 0.01f ? speed : 1f;
            actionSpeedSince = Time.time;
            actionSpeedActive = !Mathf.Approximately(actionSpeed, 1f);
        }

        /// <summary>
        /// 공격 모션 — 대상을 바라보고 휘두르는 소리와 타격 효과를 예약한다.
        /// </summary>
        public void PlayAttack(int targetGaeaId, int aniSel, int targetCrow = 2, float attackSpeed = 1f)
        {
            BeginActionSpeed(attackSpeed);
            if (WorldNet.Instance != null)
            {
                // targetCrow 0 means a player target; any other value is looked up as a mob.
                RemotePlayer targetPlayer = targetCrow == 0 ? RemotePlayerManager.Instance?.GetPlayer(targetGaeaId) : null;
                Vector3? targetAt;
                if (targetCrow != 0)
                {
                    targetAt = WorldNet.Instance.MobPosition(targetGaeaId);
                }
                else if (targetPlayer != null)
                {
                    targetAt = targetPlayer.transform.position;
                }
                else
                {
                    targetAt = null;
                }
                if (targetAt.HasValue)
                {
                    // The body turns at once toward the target's horizontal direction, and
                    // targetRot follows so Update holds that facing.
                    Vector3 dir = targetAt.Value - transform.position;
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.01f)
                    {
                        transform.rotation = Quaternion.LookRotation(dir.normalized);
                        targetRot = transform.rotation;
                    }
                }
            }
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                animator.SetInteger("AttackSel", aniSel);
                animator.SetTrigger("Attack");
            }
            // StartCoroutine fails on an inactive object, so the swing sound plays only while this
            // component is active and enabled.
            if (isActiveAndEnabled)
            {
                RanAniSubType rig = RanWeaponSubtype.ForRig(sex, RanWeaponSubtype.Resolve(wornWeapon, wornWeaponSid));
                // The swing clip is picked by sex, weapon rig and attack index, with negative
                // indexes treated as 0.
                RanClipSound.Clip swing = RanClipSound.ForSwing(sex, (int)rig, Mathf.Max(0, aniSel));
                if (swing != null)
                {
                    StartCoroutine(RanClipSound.Play(transform, swing, actionSpeed, 1f));
                }
            }
            // Runs even without a controller, so hit effects still show when the body cannot
            // animate.
            ScheduleRemoteHit(targetGaeaId, targetCrow, aniSel);
            remoteIdleSeconds = 0f;
            // An attack ends peace mode and the idle timer. The server state can restore peace
            // once the swing window has passed.
            remotePeaceMode = false;
            lastRemoteAttackAt = Time.time;
        }

        public void CancelAttackPose()
        {
            // Clearing the attack time ends the swing window at once, so TickStance may go back to
            // peace.
            lastRemoteAttackAt = -999f;
            actionSpeedActive = false;
            if (animator == null || animator.runtimeAnimatorController == null) return;
            animator.ResetTrigger("Attack");
            // A near-zero animator speed is left as it is, here and in Update.
            if (animator.speed > 0.001f)
            {
                animator.speed = 1f;
            }
            animator.CrossFade("Locomotion", 0.1f, 0);
        }

        public void ApplyServerActState(uint actState)
        {
            serverPeaceKnown = true;
            // Same bit test as in Init: bit 4 set means peace.
            serverPeace = (actState & 4u) != 0u;
            remotePeaceMode = serverPeace;
            // Reapplied at once so the weapon is drawn or sheathed without waiting for the next
            // stance tick.
            ApplyRemoteCarry();
        }

        /// <summary>
        /// 공격 클립의 타격 시점에 맞춰 피격 효과를 예약하고, 원거리 무기면 투사체도 쏜다.
        /// </summary>
        private void ScheduleRemoteHit(int targetGaeaId, int targetCrow, int aniSel)
        {
            RanSkillEffects skillFx = RanSkillEffects.Instance;
            // Effects need the skill effect instance and a nonzero target id.
            if (skillFx == null || targetGaeaId == 0)
            {
                return;
            }
            RanAniSubType rig = RanWeaponSubtype.ForRig(sex, RanWeaponSubtype.Resolve(wornWeapon, wornWeaponSid));
            float[] clips = CombatController.MeasureAttackClips(animator);
            // At least one clip is assumed, so the selection index stays valid when no clips are
            // measured.
            int count = Mathf.Max(1, clips.Length);
            float[] strikes = RanStrikeTimes.For(sex, rig, count);
            int sel = Mathf.Clamp(aniSel, 0, count - 1);
            // Clip lengths of 0.05 or less fall back to 1 s. Strike times missing for the
            // selection fall back to the midpoint, 0.5.
            float clipLen = sel < clips.Length && clips[sel] > 0.05f ? clips[sel] : 1f;
            float strikeAt = sel < strikes.Length ? strikes[sel] : 0.5f;
            // Example: a 1.2 s clip striking at 0.4 with speed 1.5 hits after 1.2 × 0.4 / 1.5 =
            // 0.32 s.
            float delay = clipLen * strikeAt / Mathf.Max(0.01f, actionSpeed);
            RanItemTable.Item weapon = RanItemTable.Get(wornWeapon, wornWeaponSid);
            int element = RanCharEffects.ElementOfBlow(weapon != null && weapon.StateBlow != null ? weapon.StateBlow.Type : 0);
            bool ranged = RanWeaponSubtype.IsLongRange(rig);
            float flight = 0f;
            if (ranged)
            {
                GameObject projectile = CombatController.LoadProjectile(RanWeaponSubtype.ProjectileEffectFile(weapon, rig, null), rig);
                if (projectile != null)
                {
                    // Flight time is added to the hit delay below, so a ranged impact lands when
                    // the projectile arrives.
                    flight = RanEffectParams.Float(projectile.name, "flightTime", 0.2f);
                    StartCoroutine(FireRemoteProjectile(delay, projectile, targetGaeaId, targetCrow));
                }
            }
            // Impacts are delayed until strike time plus flight time.
            skillFx.PlayPlainHit(transform, targetGaeaId, targetCrow, null, element,
                weapon != null ? weapon.TargetEffect : null,
                weapon != null ? weapon.TargBodyEffect : null,
                ranged, delay + flight);
        }

        /// <summary>
        /// Waits for the strike and then resolves the target's current position, so a target that
        /// moved or died in the meantime is handled.
        /// </summary>
        private IEnumerator FireRemoteProjectile(float delay, GameObject prefab, int targetGaeaId, int targetCrow)
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }
            if (prefab == null || WorldNet.Instance == null)
            {
                yield break;
            }
            Vector3? targetAt;
            if (targetCrow == 0)
            {
                // When the target is the local character, it is found through the Player tag.
                if (targetGaeaId == RanUnityClient.Network.GameSession.ChaNum)
                {
                    GameObject me = GameObject.FindGameObjectWithTag("Player");
                    if (me != null)
                    {
                        targetAt = me.transform.position;
                    }
                    else
                    {
                        targetAt = null;
                    }
                }
                else
                {
                    RemotePlayer other = RemotePlayerManager.Instance?.GetPlayer(targetGaeaId);
                    if (other != null)
                    {
                        targetAt = other.transform.position;
                    }
                    else
                    {
                        targetAt = null;
                    }
                }
            }
            else if (WorldNet.Instance.IsMobAlive(targetGaeaId))
            {
                // Only living mobs are targeted; dead or unknown ones end the coroutine.
                targetAt = WorldNet.Instance.MobPosition(targetGaeaId);
            }
            else
            {
                targetAt = null;
            }
            if (!targetAt.HasValue)
            {
                yield break;
            }
            // 무기 렌더러가 있으면 그 중심에서, 없으면 몸 위에서 쏜다
            Vector3 from = transform.position + Vector3.up * 12f;
            // Only the first child is searched.
            Transform body = transform.childCount > 0 ? transform.GetChild(0) : null;
            if (body != null)
            {
                foreach (Renderer rend in body.GetComponentsInChildren<Renderer>(true))
                {
                    if (rend.transform.parent != null
                        && rend.transform.parent.name.StartsWith("Weapon", StringComparison.OrdinalIgnoreCase))
                    {
                        from = rend.bounds.center;
                        break;
                    }
                }
            }
            string fxName = prefab.name;
            // Flight time and start and end colours come from per-effect parameters, defaulting to
            // 0.2 s and white fading to transparent.
            RanProjectile.Fire(prefab, from, null, targetAt.Value,
                RanEffectParams.Float(fxName, "flightTime", 0.2f), 15f,
                RanEffectParams.Colour(fxName, "colorStart", Color.white),
                RanEffectParams.Colour(fxName, "colorEnd", new Color(1f, 1f, 1f, 0f)));
        }

        /// <summary>다운 상태. 클릭 대상에서 빠져 지나갈 수 있다.</summary>
        public bool IsDown => soundedDown;

        /// <summary>
        /// 죽음/부활 모션.
        /// </summary>
        public void SetDown(bool down)
        {
            // The death sound plays only on a change into down, and only after the player has been
            // seen alive.
            if (down && !soundedDown && seenAlive)
            {
                RanClipSound.PlayReaction(this, transform, RanClipSound.ForDeath(sex), 1f, 0.95f);
            }

            // Repeated down packets do not replay the sound, because soundedDown is already true.
            soundedDown = down;
            // 한 번이라도 살아 있는 모습을 본 뒤에만 죽음 소리를 낸다
            if (!down)
            {
                seenAlive = true;
            }
            if (animator == null || animator.runtimeAnimatorController == null) return;
            // ResetTrigger: 도착 순서가 뒤집혀도 Die/Revive가 쌓이지 않도록.
            animator.ResetTrigger(down ? "Revive" : "Die");
            // Setting the same state twice leaves a pending trigger, because only the opposite
            // trigger is reset.
            animator.SetTrigger(down ? "Die" : "Revive");
        }

        /// <summary>
        /// Run speed of the local player, used to normalize remote speeds so both walk and run at
        /// the same rate.
        /// </summary>
        private static float AssumedRunSpeed => PlayerMovement.LocalPlayer != null && PlayerMovement.LocalPlayer.RunSpeed > 1f
            ? PlayerMovement.LocalPlayer.RunSpeed : FallbackRunSpeed;

        void Update()
        {
            // 몸짓 중이면 가까운 목표로는 움직이지 않는다 — 멀어지면 몸짓을 끊는다.
            if (animator != null && RanGestureAnimation.IsHeld(animator))
            {
                // While a gesture is held, targets within 5 units are ignored; a farther target
                // cancels the gesture and walking resumes.
                if (Vector3.Distance(transform.position, targetPos) < 5f)
                {
                    return;
                }
                RanGestureAnimation.CancelFor(animator);
            }
            float dist = Vector3.Distance(transform.position, targetPos);

            float moveSpeed = 0f;
            // 밀림/끌림: 정해진 속도로 목표까지 끌려간다.
            if (Time.time < pushUntil)
            {
                // During a push the body slides at the push speed without turning, and the push
                // ends early once it reaches the target.
                transform.position = Vector3.MoveTowards(transform.position, targetPos, pushSpeed * Time.deltaTime);
                if ((transform.position - targetPos).sqrMagnitude < 0.01f)
                {
                    pushUntil = -1f;
                }
                // The walk blend decays toward 0 during a push, so being dragged does not play the
                // run animation.
                lastSpeed = Mathf.MoveTowards(lastSpeed, 0f, Time.deltaTime * 7f);
                if (animator != null && animator.runtimeAnimatorController != null)
                {
                    animator.SetFloat(SpeedHash, lastSpeed);
                }
                return;
            }
            // Gaps over 500 units snap at once, and dist becomes 0 so the frame counts as standing
            // still.
            if (dist > 500f)
            {
                // 먼 도착은 걸어가지 않고 바로 옮긴다.
                transform.position = targetPos;
                dist = 0f;
            }
            else if (dist > 0.05f)
            {
                float speed;
                // The catch-up rule is used only with a reported speed above 1 and a report less
                // than 0.35 s old.
                if (reportedSpeed > 1f && Time.time - lastMoveAt < 0.35f)
                {
                    // 최근 보고가 있으면 보고 속도의 0.75~1.5배 안에서 남은 거리에 맞춰 따라간다.
                    float span = Mathf.Max(reportedSpeed * ReportInterval, 1f);
                    // Example: speed 50 gives a span of 10; with 20 units left the ratio 2 is
                    // clamped to 1.5, giving 75. The floor is 20 per second.
                    speed = Mathf.Max(reportedSpeed * Mathf.Clamp(dist / span, 0.75f, 1.5f), 20f);
                }
                else
                {
                    // With no fresh report, the body moves at 1.15 times the last speed, and at
                    // least 60 per second.
                    speed = Mathf.Max(reportedSpeed * 1.15f, 60f);
                }
                float step = Time.deltaTime * speed;
                // Capped by the distance left this frame, so the final step does not report a
                // speed faster than the actual motion.
                moveSpeed = Mathf.Min(speed, dist / Mathf.Max(Time.deltaTime, 0.0001f));
                transform.position = Vector3.MoveTowards(transform.position, targetPos, step);
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.deltaTime * 10f);
            }
            else
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.deltaTime * 10f);
                if (Time.time - lastMoveAt < 0.35f)
                {
                    // Standing close to a fresh target keeps the reported speed on the animator,
                    // so legs do not stop between rapid reports.
                    moveSpeed = reportedSpeed;
                }
            }

            // Example: 24 units per second against a run speed of 48 gives a blend of 0.5.
            float normalized = Mathf.Clamp01(moveSpeed / AssumedRunSpeed);
            if (wireRunFlag >= 0 && moveSpeed > 0.01f)
            {
                // 서버가 걷기/달리기를 알려 주면 그대로 따른다
                normalized = wireRunFlag == 0 ? 0.5f : 1f;
            }
            lastSpeed = Mathf.MoveTowards(lastSpeed, normalized, Time.deltaTime * 7f);
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                animator.SetFloat(SpeedHash, lastSpeed);
                // 걷기 속도에 맞춰 이동 모션의 재생 속도를 맞춘다
                float gaitSpeed = wireRunFlag == 0 || (wireRunFlag < 0 && lastSpeed < 0.75f)
                    ? AssumedRunSpeed * 0.42307696f : AssumedRunSpeed;
                // The playback rate is matched to the chosen gait and clamped to 0.6–2.5. Below 5
                // units per second, or while riding, it stays at 1.
                float anim = moveSpeed > 5f && !ridingShown
                    ? Mathf.Clamp(moveSpeed / gaitSpeed, 0.6f, 2.5f) : 1f;
                cadenceShown = Mathf.Lerp(cadenceShown, anim, Time.deltaTime * 8f);
                // The locomotion rate applies only in the settled Locomotion state. Other states
                // use the action speed while it is active, or 1.
                bool base0 = animator.GetCurrentAnimatorStateInfo(0).IsName("Locomotion") && !animator.IsInTransition(0);
                if (actionSpeedActive && base0 && Time.time - actionSpeedSince > 0.25f) actionSpeedActive = false;
                float target = base0 ? cadenceShown : actionSpeedActive ? actionSpeed : 1f;
                // A near-zero animator speed is never overwritten, and equal values are skipped.
                if (animator.speed > 0.001f && !Mathf.Approximately(animator.speed, target)) animator.speed = target;
                TickStance();
            }
        }

        /// <summary>
        /// 대기 자세 — 서버 행동 상태가 있으면 따르고, 없으면 오래 쉬면 평화 모드로 본다.
        /// </summary>
        private void TickStance()
        {
            // No idle rig on the animator means no stance to manage.
            string rig = RanIdleStance.RigOf(animator);
            if (string.IsNullOrEmpty(rig))
            {
                return;
            }
            int mapId = RanUnityClient.Network.GameSession.MapId;
            bool moving = lastSpeed > 0.01f;
            bool swinging = Time.time - lastRemoteAttackAt < RemoteSwingWindow;
            if (serverPeaceKnown)
            {
                // A recent swing overrides server peace until the swing window passes, then
                // ApplyRemoteCarry sheathes the weapon.
                bool peace = serverPeace && !swinging;
                if (peace != remotePeaceMode)
                {
                    remotePeaceMode = peace;
                    ApplyRemoteCarry();
                }
            }
            else if (moving || swinging)
            {
                remoteIdleSeconds = 0f;
            }
            else
            {
                remoteIdleSeconds += Time.deltaTime;
                // Peace zones never switch to idle peace mode through this timer.
                if (remoteIdleSeconds > 20f && !RanMapCatalog.IsPeaceZone(mapId))
                {
                    remotePeaceMode = true;
                }
            }
            // The stance is resolved from the map, peace mode and whether this player is the
            // active duel partner, then applied every frame.
            RanIdleStance.Apply(animator, rig, RanIdleStance.Resolve(mapId, remotePeaceMode, 0, 0, false,
                RanPvpClient.DuelActive && RanPvpClient.DuelPartner == ChaNum));
        }
    }
}
