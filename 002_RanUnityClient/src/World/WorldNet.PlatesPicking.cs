/*
 * Builds the floating name plates and health bars over mobs and NPCs. It also applies server
 * packets for skill delays, HP updates, damage and death to the shared mobs dictionary of MobView
 * entries, and turns screen rays and distances into picked or auto-selected mobs, NPCs and
 * players. BuildOverheadBar hands back a fill anchor whose x scale UpdateBar sets to the HP
 * fraction. LateUpdate then turns each plate to the camera, grows it with distance and switches
 * the name and bar on or off. The picking methods share a static hit buffer that
 * GatherMobLayerHits fills and caches per frame and ray.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.Assets;
using RanUnityClient.World;

namespace RanUnityClient.World
{
    /// <summary>
    /// Visible, networked existences in the live world — mobs, NPCs and other characters.
    /// </summary>
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// <summary>
        /// Builds a pivot at overheadY under parent that holds a name label, a hidden backdrop and,
        /// when withHealthBar is set, an inactive HP bar. The pivot is returned and the other parts
        /// come back through the out parameters. Without a bar, barFill and barRoot are null, the
        /// name sits at the pivot, and MobPlateText is told there is no bar.
        /// </summary>
        Transform BuildOverheadBar(Transform parent, float overheadY, float bodyHeight, int crowId, int level, bool withHealthBar,
            out Transform barFill, out TextMesh nameLabel, out Transform nameBackdrop, out GameObject barRoot)
        {
            var pivot = new GameObject("Overhead").transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = new Vector3(0f, overheadY, 0f);
            // All plate sizes scale with unitScale; for example, a unitScale of 100 gives a bar 30
            // wide and 1.2 high.
            float barWidth = unitScale * 0.3f;
            float barHeight = unitScale * 0.012f;

            var nameGo = new GameObject("Name");
            nameGo.transform.SetParent(pivot, false);
            // With a bar, the name is lifted clear of it: with a unitScale of 100 this is 1.2 * 2
            // + 2 = 4.4 units above the pivot.
            nameGo.transform.localPosition = new Vector3(0f, withHealthBar ? barHeight * 2f + unitScale * 0.02f : 0f, 0f);
            nameLabel = nameGo.AddComponent<TextMesh>();
            RanWorldText.ApplyGameFont(nameLabel);
            // An unknown crow id leaves the label empty and colours it with the hostile name
            // colour.
            bool known = crowNames.TryGetValue(crowId, out CrowLabel crowLabel);
            nameLabel.text = known ? MobPlateText(crowLabel, level, !withHealthBar, crowId) : string.Empty;
            nameLabel.anchor = TextAnchor.LowerCenter;
            nameLabel.alignment = TextAlignment.Center;
            nameLabel.fontSize = 64;
            nameLabel.fontStyle = FontStyle.Bold;
            nameLabel.color = known ? MobNameColor(crowId, crowLabel, false) : NameColorHostile;
            nameLabel.characterSize = unitScale * 0.009f;
            var nameRenderer = nameGo.GetComponent<MeshRenderer>();
            nameRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            nameRenderer.receiveShadows = false;
            // Outline thickness is 17% of the character size, so it scales along with the text.
            RanWorldText.AddOutline(nameLabel, nameLabel.characterSize * 0.17f, Color.black);

            // Dark plate behind the name; sized to the text, but kept hidden.
            var nameBg = GameObject.CreatePrimitive(PrimitiveType.Quad);
            nameBg.name = "NameBg";
            // CreatePrimitive adds a collider; removing it keeps the plate quads out of the pick
            // raycasts and the name line-of-sight linecast.
            Destroy(nameBg.GetComponent<Collider>());
            nameBg.transform.SetParent(pivot, false);
            // Transparent at queue 2990, just before the 3000 that TintUnlit uses for transparent
            // materials given no queue.
            TintUnlit(nameBg, new Color(0f, 0f, 0f, 0.92f), true, 2990);
            nameBackdrop = nameBg.transform;
            // SizeNameBackdrop activates the backdrop object whenever there is text, so only
            // disabling the renderer afterwards keeps it invisible while it still follows the
            // label's size.
            SizeNameBackdrop(nameLabel, nameBackdrop);
            nameBg.GetComponent<MeshRenderer>().enabled = false;

            if (!withHealthBar)
            {
                barFill = null;
                barRoot = null;
                return pivot;
            }

            var bar = new GameObject("Bar");
            bar.transform.SetParent(pivot, false);

            var barBg = GameObject.CreatePrimitive(PrimitiveType.Quad);
            barBg.name = "BarBg";
            Destroy(barBg.GetComponent<Collider>());
            barBg.transform.SetParent(bar.transform, false);
            // The background quad spans the full bar; only the fill shrinks.
            barBg.transform.localScale = new Vector3(barWidth, barHeight, 1f);
            TintUnlit(barBg, new Color(0.05f, 0.05f, 0.05f, 1f));

            // The fill hangs off an anchor at the bar's left edge, so scaling the anchor's x
            // shrinks the fill towards the left.
            var fillAnchor = new GameObject("FillAnchor").transform;
            fillAnchor.SetParent(bar.transform, false);
            // The anchor sits at the bar's left edge, and its z of -0.01 is towards the camera
            // once LateUpdate sets the pivot to the camera's rotation, so the fill draws in front
            // of the background.
            fillAnchor.localPosition = new Vector3(-barWidth * 0.5f, 0f, -0.01f);

            var fill = GameObject.CreatePrimitive(PrimitiveType.Quad);
            fill.name = "BarFill";
            Destroy(fill.GetComponent<Collider>());
            fill.transform.SetParent(fillAnchor, false);
            fill.transform.localScale = new Vector3(barWidth, barHeight, 1f);
            // The fill is centred half a bar width right of the anchor, so its left edge is on the
            // anchor. An anchor x scale of 0.5 leaves a fill from the left edge to the bar's
            // centre.
            fill.transform.localPosition = new Vector3(barWidth * 0.5f, 0f, 0f);
            TintUnlit(fill, new Color(0.85f, 0.2f, 0.2f, 1f));

            // The bar starts hidden; LateUpdate shows it for targeted or engaged mobs, or when the
            // auto HP option is on.
            bar.SetActive(false);
            barRoot = bar;
            // The anchor, not the fill quad, goes out as barFill, so UpdateBar can write the HP
            // fraction straight into its x scale.
            barFill = fillAnchor;
            return pivot;
        }

        /// <summary>
        /// Searches the whole hierarchy, inactive objects included, in two passes. An exact
        /// Bip01_Head match wins even when another name containing "head" comes first. Otherwise
        /// the first bone with "head" but not "nub" in its name is used, and null means neither was
        /// found.
        /// </summary>
        internal static Transform FindHead(Transform root)
        {
            var bones = root.GetComponentsInChildren<Transform>(true);
            foreach (var bone in bones)
            {
                if (string.Equals(bone.name, "Bip01_Head", StringComparison.OrdinalIgnoreCase))
                    return bone;
            }
            foreach (var bone in bones)
            {
                if (bone.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0
                    && bone.name.IndexOf("nub", StringComparison.OrdinalIgnoreCase) < 0)
                    return bone;
            }
            return null;
        }

        /// <summary>
        /// Opaque variant: no blending, default queue.
        /// </summary>
        static void TintUnlit(GameObject quad, Color color)
        {
            TintUnlit(quad, color, false, 0);
        }

        /// <summary>
        /// Gives the quad a new unlit material with the first shader found among URP Unlit,
        /// Sprites/Default and Unlit/Color. Shadows are switched off, and the material is
        /// registered with RanOwnedMaterial.Own together with the quad.
        /// </summary>
        internal static void TintUnlit(GameObject quad, Color color, bool transparent, int queue)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Color")) { color = color };
            // URP Unlit reads _BaseColor instead of the material's main colour, so both are set.
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", color);
            // Switches the material to alpha blending: surface type 1, source-alpha blend, no
            // depth writes and the transparent keyword.
            if (transparent)
            {
                if (material.HasProperty("_Surface"))
                    material.SetFloat("_Surface", 1f);
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.DisableKeyword("_ALPHATEST_ON");
                // A queue of zero or below falls back to 3000.
                material.renderQueue = queue > 0 ? queue : 3000;
            }
            var renderer = quad.GetComponent<MeshRenderer>();
            // sharedMaterial assigns this material directly, without making a per-renderer
            // instance.
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            RanOwnedMaterial.Own(quad, material);
        }

        /// <summary>
        /// Layout: skill mid at 4, sid at 8, caster id at 12, caster kind byte at 16, target id at
        /// 17, position floats at 21, 25 and 29, target count byte at 33, then 4-byte ids from 34.
        /// The target loop stops at the payload's end. For example, a count of 3 in a 42-byte
        /// payload reads ids at 34 and 38 and keeps two. Skills missing from RanSkillTable are
        /// dropped.
        /// </summary>
        void HandleSkillDelayAction(byte[] p)
        {
            if (p.Length < 34) return;
            int skillMid = BitConverter.ToInt32(p, 4);
            int skillSid = BitConverter.ToInt32(p, 8);
            int casterId = BitConverter.ToInt32(p, 12);
            int casterKind = p[16];
            int targetId = BitConverter.ToInt32(p, 17);
            float x = BitConverter.ToSingle(p, 21);
            float y = BitConverter.ToSingle(p, 25);
            float z = BitConverter.ToSingle(p, 29);
            int targetCount = p[33];
            var targets = new List<int>(targetCount);
            for (int i = 0, offset = 34; i < targetCount && offset + 4 <= p.Length; i++, offset += 4)
                targets.Add(BitConverter.ToInt32(p, offset));
            var skill = RanSkillTable.Get(skillMid, skillSid);
            if (skill == null) return;
            RanSkillEffects.Instance?.PlayDelayedAction(skill, casterId, casterKind, targetId, new Vector3(x, y, z), targets);
        }

        /// <summary>
        /// Packet: gaea id, current HP and max HP. Unknown ids are ignored. A max HP of zero or
        /// below keeps the old MaxHp, so the bar is not forced to empty.
        /// </summary>
        void HandleCrowUpdateState(byte[] payload)
        {
            if (payload == null || payload.Length < 12) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            if (!mobs.TryGetValue(gaeaId, out MobView view)) return;
            view.Hp = BitConverter.ToInt32(payload, 4);
            int maxHp = BitConverter.ToInt32(payload, 8);
            if (maxHp > 0) view.MaxHp = maxHp;
            UpdateBar(view);
        }

        /// <summary>
        /// Fixed part: gaea id at 0, damage at 4 and remaining HP at 8. Longer payloads add the
        /// attacker at 12 (16 bytes), a critical byte at 16 (17 bytes), flag bits at 17 where bit 0
        /// is dodged and bit 2 is crushing (18 bytes), and a 16-bit holdout at 18 (20 bytes).
        /// Fields a shorter payload lacks read as zero or false.
        /// </summary>
        void HandleMobDamage(byte[] payload)
        {
            if (payload.Length < 12) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            int damage = BitConverter.ToInt32(payload, 4);
            int hp = BitConverter.ToInt32(payload, 8);
            bool critical = payload.Length >= 17 && payload[16] != 0;
            bool dodged = payload.Length >= 18 && (payload[17] & 1) != 0;
            bool crushing = payload.Length >= 18 && (payload[17] & 4) != 0;
            int attacker = payload.Length >= 16 ? BitConverter.ToInt32(payload, 12) : 0;
            int holdout = payload.Length < 20 ? 0 : BitConverter.ToUInt16(payload, 18);
            if (!mobs.TryGetValue(gaeaId, out MobView view)) return;

            // The HP from the packet replaces the view's HP whatever it was before.
            view.Hp = hp;
            UpdateBar(view);
            // Our own hits keep the mob's plate up for a while.
            if (payload.Length >= 16 && BitConverter.ToInt32(payload, 12) == GameSession.ChaNum)
                view.EngagedUntil = Time.time + 6f;

            // A killing or dodged hit plays no Hit trigger or hurt sound here; HandleMobDeath
            // plays its own death sound.
            if (hp > 0 && !dodged)
            {
                PlayOneShot(view, "Hit");
                bool hasReaction = false;
                RanClipSound.Clip reaction = null;
                if (view.Root != null)
                    reaction = RanClipSound.ForCrowReaction(view.CrowId, 5, out hasReaction);
                if (view.Root != null & hasReaction)
                {
                    RanClipSound.PlayReaction(this, view.Root.transform, reaction, 1f, 0.75f);
                }
                else if (view.Root != null)
                {
                    var at = view.Root.transform.position;
                    RanAniSubType weapon = RanWeaponSubtype.Resolve(GameSession.WeaponMid, GameSession.WeaponSid);
                    // A critical uses a fixed impact sound; otherwise the sound follows the local
                    // session's weapon subtype, not the attacker's.
                    int impact = critical ? 464 : RanSoundTable.GetWeaponImpactSound((int)weapon);
                    // Criticals play at full volume, ordinary hits at 0.85, with the same 200 and
                    // 2000 distances as the hurt sound.
                    RanAudioManager.Instance.PlaySFXAt(impact, at, critical ? 1f : 0.85f, 200f, 2000f);
                    int hurt = RanSoundTable.GetMobHurtSound(view.CrowId, 0);
                    RanAudioManager.Instance.PlaySFXAt(hurt, at, 0.75f, 200f, 2000f);
                }
            }

            // The number spawns for every damage packet on a known mob, including dodged,
            // zero-damage and killing hits.
            SpawnDamageNumber(view, damage, critical, crushing);
            if (RanSkillEffects.Instance != null)
            {
                RanSkillEffects.Instance.PlayHitEffectOnTarget(gaeaId);
                // The crushing-blow effect needs positive damage and a known attacker; holdout
                // plays whenever its value is nonzero.
                if (crushing && damage > 0 && attacker != 0)
                    RanSkillEffects.Instance.PlayCrushingBlow(gaeaId, 2, attacker, 0);
                if (holdout != 0)
                    RanSkillEffects.Instance.PlayHoldout(gaeaId, 2, attacker, 0, holdout);
            }
            if (VerboseCombatLog)
                Debug.Log(string.Format("[WorldNet] mob {0} took {1}{2} -> {3}/{4} HP",
                    gaeaId, damage, critical ? " CRIT" : "", hp, view.MaxHp));
        }

        /// <summary>
        /// Places a number at a given world position under mobRoot, for PvP hits that have no
        /// MobView.
        /// </summary>
        public void SpawnPvpDamageNumber(Vector3 worldPos, int damage, bool dealt, bool critical, bool crushing = false)
        {
            RanDamageNumber.Spawn(mobRoot, worldCamera, worldPos, damage, dealt, critical, crushing);
        }

        /// <summary>
        /// Shows only for positive damage or an avoided hit. The critical and crushing styles are
        /// dropped when damage is zero, so an avoided hit never shows as critical.
        /// </summary>
        public void ShowPvpDamageTaken(int damage, bool avoided = false, bool critical = false, bool crushing = false)
        {
            if (damage > 0 | avoided)
                ShowDamageTaken(damage, critical && damage > 0, crushing && damage > 0);
        }

        /// <summary>
        /// The number rises from 1.35 times BodyHeight above the root; a body height of 20 puts it
        /// 27 units up.
        /// </summary>
        void SpawnDamageNumber(MobView view, int damage, bool critical, bool crushing = false)
        {
            if (view.Root == null) return;
            RanDamageNumber.Spawn(mobRoot, worldCamera,
                view.Root.transform.position + new Vector3(0f, view.BodyHeight * 1.35f, 0f),
                damage, true, critical, crushing);
        }

        /// <summary>
        /// Same height rule as SpawnDamageNumber, but for a caller-supplied position, and marked as
        /// damage taken rather than dealt.
        /// </summary>
        void SpawnDamageTakenNumber(Vector3 rootPos, float bodyHeight, int damage, bool critical = false, bool crushing = false)
        {
            RanDamageNumber.Spawn(mobRoot, worldCamera, rootPos + new Vector3(0f, bodyHeight * 1.35f, 0f),
                damage, false, critical, crushing);
        }

        /// <summary>
        /// Fire one animator trigger, clearing every other pending trigger first.
        /// Returns false when the controller has no such trigger.
        /// </summary>
        static bool PlayOneShot(MobView view, string trigger)
        {
            // Without a controller nothing is reset. Clearing the other triggers stops an earlier
            // queued trigger, such as Hit, from firing after Die.
            if (view.Anim == null || view.Anim.runtimeAnimatorController == null) return false;
            bool found = false;
            foreach (var parameter in view.Anim.parameters)
            {
                if (parameter.type != AnimatorControllerParameterType.Trigger) continue;
                if (parameter.name == trigger) found = true;
                else view.Anim.ResetTrigger(parameter.name);
            }
            if (found) view.Anim.SetTrigger(trigger);
            return found;
        }

        /// <summary>
        /// Cause is optional and reads as 0 when absent. A cause of -1 destroys and drops the view.
        /// Any other cause keeps the view as a dead entry: it stops, plays Die with a reaction or
        /// death sound and a blood effect, is hidden after a linger, and MobDied is raised.
        /// </summary>
        void HandleMobDeath(byte[] payload)
        {
            if (payload.Length < 4) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            int cause = payload.Length >= 8 ? BitConverter.ToInt32(payload, 4) : 0;
            // These cleanups run for every death packet, even when the mob has no view.
            CancelPendingSpawn(gaeaId);
            RanBuffClient.ForgetCrow(gaeaId);
            RanStateBlowVisual.ForgetMob(gaeaId);
            RanSkillEffects.OnCrowGone(gaeaId);
            RanDominateClient.OnTargetGone(2, gaeaId);

            // -1: the mob is simply gone, no death to show.
            if (cause == -1)
            {
                if (mobs.TryGetValue(gaeaId, out MobView gone))
                {
                    // This removal path raises no MobDied event.
                    if (gone.Root != null) Destroy(gone.Root);
                    mobs.Remove(gaeaId);
                    UnpinMobBucket(gaeaId);
                }
                return;
            }

            if (!mobs.TryGetValue(gaeaId, out MobView view)) return;
            // The entry stays in mobs, so picking and targeting skip it through their HP and
            // activeSelf checks.
            view.Hp = 0;
            view.Dead = true;
            UnpinMobBucket(gaeaId);
            // Speed is zeroed before SetLocomotion so the locomotion state is refreshed with the
            // mob standing still.
            view.MoveSpeed = 0f;
            SetLocomotion(view);
            PlayOneShot(view, "Die");
            if (view.Root != null)
            {
                var reaction = RanClipSound.ForCrowReaction(view.CrowId, 6, out bool hasReaction);
                if (hasReaction)
                {
                    RanClipSound.PlayReaction(this, view.Root.transform, reaction, 1f, 0.95f);
                }
                else
                {
                    int sound = RanSoundTable.GetMobDeathSound(view.CrowId, 0);
                    RanAudioManager.Instance.PlaySFXAt(sound, view.Root.transform.position, 0.95f, 200f, 2000f);
                }
                SpawnMobDeathEffect(view.Root.transform.position);
                // With no controller there is no death animation to wait for, so the root is
                // hidden at once.
                if (view.Anim != null && view.Anim.runtimeAnimatorController != null)
                    StartCoroutine(HideCorpse(view));
                else
                    view.Root.SetActive(false);
            }
            MobDied?.Invoke(gaeaId);
        }

        /// <summary>
        /// Looks up the prefab mapped to the blood-death key and spawns it, then destroys it after
        /// the lifetime RanSkillEffects reports. A missing mapping or bundle asset skips the
        /// effect.
        /// </summary>
        void SpawnMobDeathEffect(Vector3 position)
        {
            string prefabName = RanCharEffects.PrefabFor("strMOB_DIE_BLOOD");
            if (string.IsNullOrEmpty(prefabName)) return;
            var prefab = RanMapBundles.Load<GameObject>("Effects/" + prefabName);
            if (prefab == null) return;
            var effect = Instantiate(prefab, position, Quaternion.identity);
            effect.name = prefabName;
            Destroy(effect, RanSkillEffects.Lifetime(effect));
        }

        /// <summary>
        /// Dead and Root are checked again after the wait, so a view that is no longer dead, or
        /// whose root was destroyed, is left alone.
        /// </summary>
        IEnumerator HideCorpse(MobView view)
        {
            yield return new WaitForSeconds(CorpseLingerSeconds);
            if (view.Dead && view.Root != null)
                view.Root.SetActive(false);
        }

        void UpdateBar(MobView view)
        {
            if (view.BarFill == null) return;
            // The fraction is clamped, so 750 of 1000 HP gives 0.75, HP above max gives 1, and a
            // zero MaxHp gives an empty bar.
            float fraction = view.MaxHp > 0 ? Mathf.Clamp01((float)view.Hp / view.MaxHp) : 0f;
            var scale = view.BarFill.localScale;
            // Only x carries the fraction; a y or z of zero or below is reset to 1 so the fill
            // cannot vanish on those axes.
            view.BarFill.localScale = new Vector3(fraction, scale.y <= 0f ? 1f : scale.y, scale.z <= 0f ? 1f : scale.z);
        }

        /// <summary>
        /// Runs after Update so plates follow final positions. A combat target only counts when it
        /// is not a player, because mob gaea ids and character numbers are compared separately.
        /// </summary>
        void LateUpdate()
        {
            if (worldCamera == null) return;
            var cameraRotation = worldCamera.transform.rotation;
            var cameraPosition = worldCamera.transform.position;
            var combat = CombatController.Instance;
            int targetId = combat != null && !combat.TargetIsPlayer ? combat.TargetGaeaId : 0;
            float now = Time.time;

            foreach (var view in mobs.Values)
            {
                if (view.Root == null || !view.Root.activeSelf || view.BarPivot == null) continue;

                // Face the camera, and grow with distance up to a cap so far plates stay readable.
                view.BarPivot.rotation = cameraRotation;
                // A zero scale marks the base scale as not yet captured, so the first frame
                // records it.
                if (view.PlateScale0 == Vector3.zero)
                    view.PlateScale0 = view.BarPivot.localScale;
                // Growth is distance over PlateRefDistance, clamped to between 1 and
                // PlateMaxGrowth. With 100 and 3, a plate 250 away grows 2.5 times, one 50 away
                // stays at 1, and one 500 away stops at 3.
                float growth = Mathf.Clamp(Vector3.Distance(cameraPosition, view.BarPivot.position) / PlateRefDistance, 1f, PlateMaxGrowth);
                view.BarPivot.localScale = view.PlateScale0 * growth;

                if (view.NameLabel != null && !view.HideName)
                {
                    // A targeted mob, or one still inside its EngagedUntil window, shows its name
                    // at any distance and through walls.
                    bool engaged = view.GaeaId == targetId || now < view.EngagedUntil;
                    bool show = engaged;
                    if (!engaged)
                    {
                        var from = player != null ? player.position : cameraPosition;
                        // 25600 is 160 squared. Unengaged names show only within 160 units of the
                        // player, or of the camera when there is no player, and only with a clear
                        // line over the ground layer.
                        if ((from - view.Root.transform.position).sqrMagnitude <= 25600f)
                        {
                            // Line-of-sight checks are staggered per mob.
                            if (now >= view.NextSightCheck)
                            {
                                // The extra delay of 0 to 0.14 s, taken from the id's low three
                                // bits, spreads the checks across frames; id 13 gets 5 * 0.02 =
                                // 0.1 s.
                                view.NextSightCheck = now + NameSightCheckEvery + (view.GaeaId & 7) * 0.02f;
                                // Any ground-layer hit between the camera and the plate hides the
                                // name; triggers are ignored.
                                view.Sighted = !Physics.Linecast(cameraPosition, view.BarPivot.position, 1 << GroundLayer, QueryTriggerInteraction.Ignore);
                            }
                            show = view.Sighted;
                        }
                    }
                    // SetActive is called only when visibility changes, not every frame.
                    if (show != view.NameVisible)
                    {
                        view.NameVisible = show;
                        view.NameLabel.gameObject.SetActive(show);
                    }
                }

                if (view.BarRoot != null)
                {
                    // Unlike the name, the bar always hides for a dead mob, even when it is
                    // targeted or engaged.
                    bool showBar = !view.Dead && (RanGameOptions.AutoCrowHp || now < view.EngagedUntil || view.GaeaId == targetId);
                    if (showBar != view.BarShown)
                    {
                        view.BarShown = showBar;
                        view.BarRoot.SetActive(showBar);
                    }
                }
            }
        }

        /// <summary>
        /// Fits a backdrop quad to the label's text. An empty label deactivates the plate;
        /// otherwise glyph advances are summed at the label's size and style and turned into local
        /// units. For example, characterSize 0.9 gives a unit of 0.09, and font size 64 gives a
        /// height of 73.6 * 0.09 = 6.624.
        /// </summary>
        internal static void SizeNameBackdrop(TextMesh label, Transform plate)
        {
            if (label == null || plate == null) return;
            bool hasText = !string.IsNullOrEmpty(label.text);
            if (plate.gameObject.activeSelf != hasText)
                plate.gameObject.SetActive(hasText);
            if (!hasText) return;

            float unit = label.characterSize * 0.1f;
            // The size comes from the label's fontSize, then the font's own size, then 16.
            int size = label.fontSize > 0 ? label.fontSize
                : label.font != null && label.font.fontSize > 0 ? label.font.fontSize : 16;
            float width = 0f;
            var font = label.font;
            if (font != null && !string.IsNullOrEmpty(label.text))
            {
                // Dynamic fonts only have metrics for characters requested into the texture, so
                // this must come before GetCharacterInfo.
                font.RequestCharactersInTexture(label.text, label.fontSize, label.fontStyle);
                foreach (char ch in label.text)
                {
                    if (font.GetCharacterInfo(ch, out CharacterInfo info, label.fontSize, label.fontStyle))
                        width += info.advance;
                }
            }
            // No glyph metrics: estimate half an em per character.
            if (width <= 0.01f)
                width = (label.text?.Length ?? 0) * (size * 0.5f);
            float height = size * 1.15f;
            width *= unit;
            height *= unit;
            var labelPos = label.transform.localPosition;
            // Width gets half a line height of padding and height 10% extra. The plate is centred
            // half a height up, since the label is anchored at its lower edge, and sits at z 0.01,
            // behind the text.
            plate.localScale = new Vector3(width + height * 0.5f, height * 1.1f, 1f);
            plate.localPosition = new Vector3(labelPos.x, labelPos.y + height * 0.5f, 0.01f);
        }

        /// <summary>
        /// Walks the hits nearest first and returns the first active, living mob that is neither an
        /// NPC nor an ally, or 0. Colliders that don't qualify are passed through, so a click can
        /// reach a mob behind a corpse or an NPC.
        /// </summary>
        public int TryPickMob(Ray ray)
        {
            for (int count = GatherMobLayerHits(ray), i = 0; i < count; i++)
            {
                var target = pickHits[i].collider.GetComponent<MobClickTarget>();
                if (target != null && mobs.TryGetValue(target.GaeaId, out MobView view)
                    && view.Root != null && view.Root.activeSelf && view.Hp > 0
                    && !view.IsNpc && !view.IsAlly && !CheckIsNpc(view.CrowId, 0))
                    return target.GaeaId;
            }
            return 0;
        }

        /// <summary>
        /// Like TryPickMob but for NPCs, with no HP requirement.
        /// </summary>
        public int TryPickNpc(Ray ray)
        {
            for (int count = GatherMobLayerHits(ray), i = 0; i < count; i++)
            {
                var target = pickHits[i].collider.GetComponent<MobClickTarget>();
                if (target != null && mobs.TryGetValue(target.GaeaId, out MobView view)
                    && view.Root != null && view.Root.activeSelf && !view.IsAlly
                    && (view.IsNpc || CheckIsNpc(view.CrowId, 0)))
                    return target.GaeaId;
            }
            return 0;
        }

        /// <summary>
        /// Players are picked on the same layer, and only when the local player has a clear shot at
        /// them.
        /// </summary>
        public int TryPickPlayer(Ray ray)
        {
            for (int count = GatherMobLayerHits(ray), i = 0; i < count; i++)
            {
                var target = pickHits[i].collider.GetComponent<PlayerClickTarget>();
                if (target != null && target.ChaNum != 0 && PlayerInSight(target.ChaNum))
                    return target.ChaNum;
            }
            return 0;
        }

        /// <summary>
        /// Returns true when either the local or the remote player can't be found, so the pick is
        /// not blocked for lack of data.
        /// </summary>
        static bool PlayerInSight(int chaNum)
        {
            var local = PlayerMovement.LocalPlayer;
            var remote = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(chaNum) : null;
            if (local == null || remote == null) return true;
            return local.HasClearShot(remote.transform.position);
        }

        /// <summary>
        /// Returns the first qualifying hit along the ray as a player, NPC or mob. Players out of
        /// sight and allies are passed through.
        /// </summary>
        public PickKind TryPickNearest(Ray ray, out int gaeaId, out int chaNum)
        {
            gaeaId = 0;
            chaNum = 0;
            for (int count = GatherMobLayerHits(ray), i = 0; i < count; i++)
            {
                var collider = pickHits[i].collider;
                var playerTarget = collider.GetComponent<PlayerClickTarget>();
                if (playerTarget != null && playerTarget.ChaNum != 0)
                {
                    if (PlayerInSight(playerTarget.ChaNum))
                    {
                        chaNum = playerTarget.ChaNum;
                        return PickKind.Player;
                    }
                    continue;
                }
                var mobTarget = collider.GetComponent<MobClickTarget>();
                if (mobTarget == null || !mobs.TryGetValue(mobTarget.GaeaId, out MobView view)
                    || view.Root == null || !view.Root.activeSelf || view.IsAlly)
                    continue;
                gaeaId = mobTarget.GaeaId;
                // The NPC test comes before the HP test, so an NPC is pickable whatever its HP.
                if (view.IsNpc || CheckIsNpc(view.CrowId, 0))
                    return PickKind.Npc;
                if (view.Hp > 0)
                    return PickKind.Mob;
                // A dead hostile mob is skipped, and gaeaId is cleared so Nothing is never
                // returned with a leftover id.
                gaeaId = 0;
            }
            return PickKind.Nothing;
        }

        /// <summary>
        /// Hits on the mob pick layer along the ray, nearest first. Repeated picks with the
        /// same ray in the same frame reuse the last result.
        /// </summary>
        static int GatherMobLayerHits(Ray ray)
        {
            // Several pick calls for one click in the same frame share one raycast. pickHits stays
            // valid until a different ray is cast.
            if (lastPickFrame == Time.frameCount && lastPickRay.origin == ray.origin && lastPickRay.direction == ray.direction)
                return lastPickCount;
            // RaycastNonAlloc does not order its hits, hence the sort below.
            int count = Physics.RaycastNonAlloc(ray, pickHits, 100000f, 1 << MobLayer, QueryTriggerInteraction.Ignore);
            // A full buffer may mean hits were cut off, so the full set is fetched instead.
            if (count >= pickHits.Length)
            {
                // The buffer overflowed: take every hit and keep the nearest that fit.
                var all = Physics.RaycastAll(ray, 100000f, 1 << MobLayer, QueryTriggerInteraction.Ignore);
                // The full set is sorted with the same pickOrder comparer, then cut to the buffer
                // size.
                Array.Sort(all, pickOrder);
                count = Mathf.Min(all.Length, pickHits.Length);
                Array.Copy(all, pickHits, count);
            }
            else if (count > 1)
            {
                Array.Sort(pickHits, 0, count, pickOrder);
            }
            lastPickRay = ray;
            lastPickCount = count;
            lastPickFrame = Time.frameCount;
            return count;
        }

        /// <summary>
        /// Tap events are raised only through the Raise methods, which let other code forward taps
        /// to subscribers.
        /// </summary>
        public event Action<int> PlayerTapped;

        public void RaisePlayerTapped(int chaNum)
        {
            PlayerTapped?.Invoke(chaNum);
        }

        public event Action<int> NpcTapped;

        public void RaiseNpcTapped(int gaeaId)
        {
            NpcTapped?.Invoke(gaeaId);
        }

        /// <summary>
        /// Uses flat XZ distance. Training dummies, NPCs, allies, dead and off-screen mobs are
        /// skipped. The strict comparison excludes a mob exactly at maxRange, and 0 means none was
        /// found.
        /// </summary>
        public int NearestAliveMob(Vector3 from, float maxRange)
        {
            int best = 0;
            float bestSqr = maxRange * maxRange;
            foreach (var view in mobs.Values)
            {
                if (view.Root == null || !view.Root.activeSelf || view.Hp <= 0 || view.IsNpc || view.IsAlly
                    || CheckIsNpc(view.CrowId, 0) || RanTrainingDummy.IsDummy(view.CrowId) || !MobOnScreen(view))
                    continue;
                var offset = view.Root.transform.position - from;
                offset.y = 0f;
                float sqr = offset.sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = view.GaeaId;
                }
            }
            return best;
        }

        /// <summary>
        /// The next mob out from the current target's distance; wraps to the nearest when
        /// there is none further.
        /// </summary>
        public int NextAliveMob(Vector3 from, float maxRange, int currentGaeaId)
        {
            // A current distance of -1 makes every mob count as further, so with no current target
            // this finds the nearest.
            float currentSqr = -1f;
            if (currentGaeaId != 0 && mobs.TryGetValue(currentGaeaId, out MobView current) && current.Root != null)
            {
                var offset = current.Root.transform.position - from;
                offset.y = 0f;
                currentSqr = offset.sqrMagnitude;
            }
            int best = 0;
            float bestSqr = maxRange * maxRange;
            foreach (var view in mobs.Values)
            {
                if (view.GaeaId == currentGaeaId || view.Root == null || !view.Root.activeSelf || view.Hp <= 0
                    || view.IsNpc || view.IsAlly || CheckIsNpc(view.CrowId, 0) || !MobOnScreen(view))
                    continue;
                var offset = view.Root.transform.position - from;
                offset.y = 0f;
                float sqr = offset.sqrMagnitude;
                // Takes the closest mob strictly further than the current one. With the current
                // target at 10 and others at 8, 12 and 15, it picks 12. If only the 8 remains,
                // best stays 0 and NearestAliveMob wraps to it.
                if (sqr > currentSqr && sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = view.GaeaId;
                }
            }
            if (best == 0) return NearestAliveMob(from, maxRange);
            return best;
        }

        /// <summary>
        /// Tests a point 8 units above the root against Camera.main's viewport. A point behind the
        /// camera (z &lt;= 0) or outside 0..1 in x or y is off screen, and with no main camera
        /// every mob counts as on screen.
        /// </summary>
        static bool MobOnScreen(MobView v)
        {
            var cam = Camera.main;
            if (cam == null) return true;
            var point = v.Root.transform.position + Vector3.up * 8f;
            var viewport = cam.WorldToViewportPoint(point);
            return viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
        }

        /// <summary>
        /// Returns the nearest active, non-ally view flagged as an NPC, measured flat from the
        /// player or from the origin when there is no player, with no range limit or HP check.
        /// Returns 0 when there is none.
        /// </summary>
        public int NearestStorageNpc()
        {
            var from = player != null ? player.position : Vector3.zero;
            int best = 0;
            float bestSqr = float.MaxValue;
            foreach (var view in mobs.Values)
            {
                if (view.Root == null || !view.Root.activeSelf || view.IsAlly) continue;
                if (!view.IsNpc && !CheckIsNpc(view.CrowId, 0)) continue;
                var offset = view.Root.transform.position - from;
                offset.y = 0f;
                float sqr = offset.sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = view.GaeaId;
                }
            }
            return best;
        }
    }
}
