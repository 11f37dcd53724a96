/*
 * Draws the overhead markers on mob views and handles several world packets for them.
 * Capture-the-flag pillar crows get a three-school badge whose fill sprites come from a static
 * cache keyed by school and percentage. NPCs get a quest mark, drawn from atlas art or, without
 * it, from a text glyph. Move bursts either correct the views in the mobs map or park the move in
 * pendingMoves for crows that have no view yet, and ground probes place stopped crows. The
 * remaining handlers pass vitals, kills and peer down/revive actions to the session and HUD
 * clients, next to bounds-repair and logging helpers for skinned models.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// <summary>
        /// Walks every mob view and reapplies the badge only where the crow ID maps to a pillar, so
        /// it can be called whenever pillar state changes.
        /// </summary>
        private void RefreshPillarBadges()
        {
            foreach (MobView view in mobs.Values)
            {
                if (PillarIndexOf(view.CrowId) >= 0) { ApplyPillarBadge(view); }
            }
        }

        /// <summary>Draws the pillar's pool as three school-logo bars over the CROW's name.</summary>
        /// <remarks>
        /// Each bar is one logo that fills: the bottom copy is dimmed grey, the top copy is the same art clipped to its bottom (pct)%,
        /// so it fills from the bottom upward. None of the badge sprites cast or receive shadows.
        /// </remarks>
        private void ApplyPillarBadge(MobView view)
        {
            // The pillar is looked up again so the method can also be called directly for any
            // view; views that are not pillars return untouched.
            int pillar = PillarIndexOf(view.CrowId);
            if (pillar < 0) { return; }

            // Stopped war state or a missing bar pivot hides the badge instead of destroying it,
            // so a later refresh reactivates the same objects.
            if (RanCtfWarClient.State == RanCtfWarClient.CtfState.Stop || view.BarPivot == null)
            {
                if (view.PillarBadge != null) { view.PillarBadge.gameObject.SetActive(false); }
                return;
            }
            try
            {
            // The badge is built lazily. The build returns without creating anything while school
            // logo art is unloaded, so the second check exits and a later refresh tries again.
            if (view.PillarBadge == null) { BuildPillarBadge(view); }
            if (view.PillarBadge == null) { return; }

            view.PillarBadge.gameObject.SetActive(true);
            RanCtfWarClient.PillarInfo p = RanCtfWarClient.Pillars[pillar];
            for (int s = 0; s < 3; s++)
            {
                // A pillar with no pool data shows full bars. Values are clamped, so 130 shows as
                // 100 and -5 as 0.
                int pct = p.PoolPct != null ? Mathf.Clamp(p.PoolPct[s], 0, 100) : 100;
                // PillarShownPct starts at -1, so the first pass always assigns a sprite. After
                // that the sprite is swapped only when the percentage actually changes.
                if (view.PillarShownPct[s] != pct)
                {
                    view.PillarShownPct[s] = pct;
                    view.PillarFill[s].sprite = PillarFillSprite(s, pct);
                }
                // The owning school shows a translated label in gold instead of its percentage.
                bool owns = p.Owner == s;
                view.PillarPct[s].text = owns ? Tr.T("ครอง") : pct + "%";
                view.PillarPct[s].color = owns ? new Color(1f, 0.84f, 0.20f) : Color.white;
            }
            for (int s = 0; s < 3; s++)
            {
                // The slot, which is the fill's parent, is scaled so the owner's logo is 1.3 times
                // larger. Every other slot is set back to 1, so a change of owner shrinks the old
                // owner's logo.
                view.PillarFill[s].transform.parent.localScale = Vector3.one * (p.Owner == s ? 1.30f : 1.00f);
            }
            }
            catch (System.Exception ex) { Debug.LogWarning("[CTF] pillar badge: " + ex.Message); }
        }

        /// <summary>
        /// Builds PillarBadge, then School0..School2, each holding Dim, Fill and Pct, and stores
        /// the fill and text components in view arrays indexed by school.
        /// </summary>
        private void BuildPillarBadge(MobView view)
        {
            // Only school 0's art is tested. Missing art for the other schools leaves those slots
            // without sprites, and the scale falls back to 1.
            if (RanSchoolLogo.Get(0) == null) { return; }    // art not loaded

            Transform pivot = new GameObject("PillarBadge").transform;
            pivot.SetParent(view.BarPivot, false);
            // Name height follows the same formula LayoutQuestMarker uses, so the badge and the
            // quest mark clear the name alike. For example, a character size of 0.05 gives
            // 0.05*10*1.6 = 0.8.
            float nameZ = view.NameLabel != null ? view.NameLabel.characterSize * 10f * 1.6f : view.BodyHeight * 0.30f;
            float size = unitScale * 0.16f;
            // The badge sits a quarter of its size above the name and 0.02 toward the camera side
            // of the pivot.
            pivot.localPosition = new Vector3(0f, nameZ + size * 0.25f, -0.02f);
            view.PillarBadge = pivot;
            view.PillarFill = new SpriteRenderer[3];
            view.PillarPct = new TextMesh[3];
            // -1 matches no clamped percentage, which forces the first ApplyPillarBadge to set
            // every fill sprite.
            view.PillarShownPct = new[] { -1, -1, -1 };

            for (int s = 0; s < 3; s++)
            {
                Sprite art = RanSchoolLogo.Get(s);
                Transform slot = new GameObject("School" + s).transform;
                slot.SetParent(pivot, false);
                // Slots are centred on the pivot and spaced 1.2 sizes apart: school 0 at
                // -1.2*size, school 1 at 0, school 2 at +1.2*size.
                slot.localPosition = new Vector3((s - 1) * size * 1.20f, 0f, 0f);

                // Scale the art so its height matches the badge size.
                float arArt = art != null && art.bounds.size.y > 0.0001f ? size / art.bounds.size.y : 1f;

                // The dimmed full copy is drawn behind at sorting order 10, with the fill at 11
                // and the text at 12 stacked over it.
                SpriteRenderer dim = new GameObject("Dim").AddComponent<SpriteRenderer>();
                dim.transform.SetParent(slot, false);
                dim.transform.localScale = Vector3.one * arArt;
                dim.sprite = art;
                dim.color = new Color(0.30f, 0.30f, 0.30f, 0.85f);
                dim.sortingOrder = 10;
                dim.shadowCastingMode = ShadowCastingMode.Off;
                dim.receiveShadows = false;

                // The fill starts without a sprite; ApplyPillarBadge assigns the cropped one from
                // PillarFillSprite.
                SpriteRenderer fill = new GameObject("Fill").AddComponent<SpriteRenderer>();
                fill.transform.SetParent(slot, false);
                fill.transform.localScale = Vector3.one * arArt;
                fill.transform.localPosition = new Vector3(0f, -size * 0.5f, -0.001f);   // pivot at the base, so the clip reveals upward
                fill.sortingOrder = 11;
                fill.shadowCastingMode = ShadowCastingMode.Off;
                fill.receiveShadows = false;
                view.PillarFill[s] = fill;

                GameObject pctGo = new GameObject("Pct");
                pctGo.transform.SetParent(slot, false);
                // The percentage hangs just below the logo's base, and its upper-centre anchor
                // makes the text extend downward.
                pctGo.transform.localPosition = new Vector3(0f, -size * 0.55f, -0.002f);
                TextMesh pct = pctGo.AddComponent<TextMesh>();
                RanWorldText.ApplyGameFont(pct);
                pct.anchor = TextAnchor.UpperCenter;
                pct.alignment = TextAlignment.Center;
                pct.fontSize = 64;
                pct.fontStyle = FontStyle.Bold;
                // Text size scales with unitScale alone, independent of the name label.
                pct.characterSize = unitScale * 0.009f * 0.8f;
                pct.text = "";
                pctGo.GetComponent<MeshRenderer>().sortingOrder = 12;
                view.PillarPct[s] = pct;
            }
        }

        /// <summary>One school's logo cut to its bottom (pct)%, cached per school and percentage.</summary>
        private static Sprite PillarFillSprite(int school, int pct)
        {
            // Zero percent returns no sprite, so only the grey copy shows.
            if (pct <= 0) { return null; }
            // The percentage is at most 100, so keys never collide between schools. For example,
            // school 2 at 45% gives key 2045.
            int key = school * 1000 + pct;
            if (pillarFillCache.TryGetValue(key, out Sprite hit)) { return hit; }

            Sprite art = RanSchoolLogo.Get(school);
            if (art == null) { return null; }
            Texture2D logo = art.texture;
            // Rows are measured on the whole texture from its bottom-left corner, with at least
            // one row. For example, a 256-pixel-tall logo at 45% keeps 115.2 rows.
            float rowsF = Mathf.Max(1f, logo.height * pct / 100f);
            // The bottom-centre pivot places the cropped sprite's base on the Fill object's
            // position, half a badge below the slot centre.
            Sprite bottom = Sprite.Create(logo, new Rect(0f, 0f, logo.width, rowsF),
                                          new Vector2(0.5f, 0f), art.pixelsPerUnit);
            // The cache is static, so every view shares one sprite per school and percentage.
            pillarFillCache[key] = bottom;
            return bottom;
        }


        /// <summary>
        /// Only NPC views get quest marks, with the kind taken from RanQuestState.MarkerOf.
        /// </summary>
        private void RefreshQuestMarkers()
        {
            foreach (MobView view in mobs.Values)
            {
                if (view.IsNpc) { ApplyQuestMarker(view, RanQuestState.MarkerOf(view.CrowId)); }
            }
        }

        /// <summary>Draws the classic available/turn-in mark over an NPC, from the badge art when it is present.</summary>
        private void ApplyQuestMarker(MobView view, byte kind)
        {
            // Returns early only when the kind is unchanged and either nothing should show or a
            // mark already exists. A view that could not draw earlier, for instance because it had
            // no pivot yet, is retried.
            if (view.MarkerKind == kind && (kind == 0 || view.Marker != null || view.MarkerGlyph != null)) { return; }
            view.MarkerKind = kind;
            // Kind 0 hides whichever mark exists, art or glyph.
            if (kind == 0)
            {
                if (view.Marker != null) { view.Marker.gameObject.SetActive(false); }
                if (view.MarkerGlyph != null) { view.MarkerGlyph.gameObject.SetActive(false); }
                return;
            }
            if (view.BarPivot == null) { return; }

            // The badge art is preferred where it is present; without it the glyph fallback below is drawn.
            string artName = kind == 2 ? "DIALOGUE_ICON_QUEST_ING" : "DIALOGUE_ICON_QUEST_START";
            Sprite art = RanUiAtlas.SpriteFor(artName);
            if (art == null) { ApplyQuestGlyph(view, kind); return; }

            // The renderer is created and laid out once. Later calls only swap the sprite and
            // colour, so its scale stays based on the art present at creation.
            if (view.Marker == null)
            {
                GameObject markerGo = new GameObject("QuestMarker");
                markerGo.transform.SetParent(view.BarPivot, false);
                view.Marker = markerGo.AddComponent<SpriteRenderer>();
                view.Marker.shadowCastingMode = ShadowCastingMode.Off;
                view.Marker.receiveShadows = false;
                LayoutQuestMarker(view, art);
            }
            view.Marker.sprite = art;
            view.Marker.color = kind == 2 ? RanQuestState.ColorGold : RanQuestState.ColorGreenYellow;
            view.Marker.gameObject.SetActive(true);
        }


        /// <summary>The overhead exclamation / question mark, drawn as text where the badge art is not available.</summary>
        /// <remarks>
        /// A "!" is an offer and a "?" is a turn-in, the same split `RanQuestState.MarkerOf` makes.
        /// </remarks>
        private static void ApplyQuestGlyph(MobView view, byte kind)
        {
            // The glyph is built and positioned once; later calls only change its character and
            // colour.
            if (view.MarkerGlyph == null)
            {
                GameObject go = new GameObject("QuestGlyph");
                go.transform.SetParent(view.BarPivot, false);
                TextMesh glyph = go.AddComponent<TextMesh>();
                RanWorldText.ApplyGameFont(glyph);
                glyph.anchor = TextAnchor.LowerCenter;
                glyph.alignment = TextAlignment.Center;
                glyph.fontSize = 64;
                glyph.fontStyle = FontStyle.Bold;
                // Larger than the name below it.
                float nameSize = view.NameLabel != null ? view.NameLabel.characterSize : view.BodyHeight * 0.0128f;
                glyph.characterSize = nameSize * 2.6f;
                glyph.text = "!";
                MeshRenderer glyphMr = go.GetComponent<MeshRenderer>();
                glyphMr.shadowCastingMode = ShadowCastingMode.Off;
                glyphMr.receiveShadows = false;
                // A black outline keeps the mark readable against the backdrop.
                RanWorldText.AddOutline(glyph, glyph.characterSize * 0.17f, Color.black);
                view.MarkerGlyph = glyph;
                // Null art means that an existing art Marker would be scaled against the 0.12
                // fallback height.
                LayoutQuestMarker(view, null);
            }
            // Kind 2 shows "?" in gold; every other non-zero kind shows "!" in green-yellow.
            RanWorldText.SetText(view.MarkerGlyph, kind == 2 ? "?" : "!");
            view.MarkerGlyph.color = kind == 2 ? RanQuestState.ColorGold : RanQuestState.ColorGreenYellow;
            view.MarkerGlyph.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hangs the mark above the NPC on the bar pivot the name label shares, lifted by the name's own height so it sits above it
        /// at any name size, and scales badge art to a fixed share of the body height.
        /// </summary>
        private static void LayoutQuestMarker(MobView view, Sprite art)
        {
            if (view.MarkerGlyph != null)
            {
                // The glyph's LowerCenter anchor places its bottom 0.04 body heights above the
                // name.
                float nameZ = view.NameLabel != null ? view.NameLabel.characterSize * 10f * 1.6f : view.BodyHeight * 0.30f;
                view.MarkerGlyph.transform.localPosition = new Vector3(0f, nameZ + view.BodyHeight * 0.04f, -0.02f);
            }
            if (view.Marker == null) { return; }
            Transform mark = view.Marker.transform;
            float nameZ2 = view.NameLabel != null ? view.NameLabel.characterSize * 10f * 1.6f : view.BodyHeight * 0.30f;
            // The art mark sits higher than the glyph, 0.08 body heights above the name.
            mark.localPosition = new Vector3(0f, nameZ2 + view.BodyHeight * 0.08f, -0.02f);
            // Scale to a fixed share of the body height regardless of the art's own pixel size.
            float targetHeight = view.BodyHeight * 0.22f;
            float artHeight = art != null && art.bounds.size.y > 0.0001f ? art.bounds.size.y : 0.12f;
            mark.localScale = Vector3.one * (targetHeight / artHeight);
        }

        /// <summary>
        /// The payload is an int32 count followed by count records of MoveRecordSize bytes. Each
        /// record holds the crow ID at offset 0, destination X at 4, destination Z at 12, speed at
        /// 16, and the server's current X and Z at 20 and 24.
        /// </summary>
        private void HandleMoveBurst(byte[] payload)
        {
            if (payload.Length < 4) { return; }
            int count = System.BitConverter.ToInt32(payload, 0);
            int need = 4 + count * MoveRecordSize;
            if (payload.Length < need)
            {
                Debug.LogWarning($"[WorldNet] CROW_MOVETO truncated: count={count} " +
                                 $"payload={payload.Length} expected={need}");
                // A short payload is trimmed to the whole records present. For example, a body of
                // two and a half records processes two.
                count = (payload.Length - 4) / MoveRecordSize;
            }
            for (int i = 0; i < count; i++)
            {
                int o = 4 + i * MoveRecordSize;
                int crowId = System.BitConverter.ToInt32(payload, o);
                float destX = System.BitConverter.ToSingle(payload, o + 4);
                float destZ = System.BitConverter.ToSingle(payload, o + 12);
                float speed = System.BitConverter.ToSingle(payload, o + 16);
                float serverX = System.BitConverter.ToSingle(payload, o + 20);
                float serverZ = System.BitConverter.ToSingle(payload, o + 24);
                // A crow with no view, or a view without a root, gets its move stored by ID. A
                // later move for the same crow overwrites the earlier one.
                if (!mobs.TryGetValue(crowId, out MobView view) || view.Root == null)
                {
                    // No view has this crow yet: hold the move keyed by ID. Newest intent wins, so the map
                    // stays bounded by the crow count.
                    pendingMoves[crowId] = new PendingMove(destX, destZ, speed, serverX, serverZ);
                    continue;
                }
                Vector3 cur = view.Root.transform.position;
                // A speed of 0.01 or less counts as a stop.
                if (speed <= 0.01f)
                {
                    // The server stopped the crow: snap to the stop point with the terrain height
                    // sampled there.
                    Vector3 rest = new Vector3(destX, cur.y, destZ);
                    // If no ground is found at the stop point, the current height is kept.
                    if (TrySampleGround(rest, view.BodyHeight, out float restGround)) { rest.y = restGround; }
                    view.Root.transform.position = rest;
                    view.GroundY = rest.y;
                    view.Dest = rest;
                    view.MoveSpeed = 0f;
                }
                else
                {
                    // The server position takes the local height, so only horizontal drift is
                    // corrected.
                    Vector3 serverPos = new Vector3(serverX, cur.y, serverZ);
                    float dist = Vector3.Distance(cur, serverPos);
                    // Drift beyond MobSnapDistance teleports the crow. Smaller drift moves it a
                    // MobCorrectionRate fraction of the way, and 0.01 or less is left alone.
                    if (dist > MobSnapDistance) { view.Root.transform.position = serverPos; }
                    else if (dist > 0.01f) { view.Root.transform.position = Vector3.Lerp(cur, serverPos, MobCorrectionRate); }
                    view.Dest = new Vector3(destX, cur.y, destZ);
                    view.MoveSpeed = speed;
                }
                // Locomotion is refreshed after both stops and moves.
                SetLocomotion(view);
            }
        }

        /// <summary>
        /// Treats each skinned renderer's current local bounds as a box in the renderer transform's
        /// space, re-expresses it in the root bone's space, and doubles it.
        /// </summary>
        internal static void RepairSkinnedBounds(GameObject body)
        {
            if (body == null) { return; }
            foreach (var smr in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers whose root bone is missing or is their own transform are skipped; for
                // the latter the two spaces are the same.
                if (smr == null || smr.rootBone == null || smr.rootBone == smr.transform) { continue; }
                Bounds local = smr.localBounds;
                // Empty or near-zero bounds are left alone.
                if (local.size.sqrMagnitude <= 0.0001f) { continue; }
                Matrix4x4 boneFromMesh = smr.rootBone.worldToLocalMatrix * smr.transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                Vector3 min = boneFromMesh.MultiplyPoint3x4(c + new Vector3(-e.x, -e.y, -e.z));
                Vector3 max = min;
                // Bits 0, 1 and 2 of i choose the sign of x, y and z. i = 0 is the all-negative
                // corner already taken as the start.
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    Vector3 p = boneFromMesh.MultiplyPoint3x4(c + corner);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                Bounds bone = new Bounds((min + max) * 0.5f, max - min);
                // Expand adds the size to the size, doubling every dimension around the same
                // centre; for example, 1 becomes 2.
                bone.Expand(bone.size);
                smr.localBounds = bone;
            }
        }

        /// <summary>
        /// Returns the names from t up to, but excluding, root, joined with "/"; for example, root,
        /// then Bip01, then Spine, then Arm gives "Bip01/Spine/Arm". A root that is not an ancestor
        /// lets the walk run to the scene top.
        /// </summary>
        private static string PathUnder(Transform root, Transform t)
        {
            if (t == null || root == null) { return "-"; }
            var parts = new List<string>();
            Transform cur = t;
            while (cur != null && cur != root)
            {
                parts.Add(cur.name);
                cur = cur.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// A diagnostic coroutine: it waits two frames, records an arm bone's and a leg bone's
        /// rotations, waits 0.35 s, and logs how far each turned next to the animator state.
        /// </summary>
        private IEnumerator AuditMobAnimator(MobView view, string modelId)
        {
            yield return null;   // let the freshly parented skinned bodies settle their pose first
            yield return null;
            if (view.Root == null || view.Anim == null) { yield break; }
            Animator anim = view.Anim;
            SkinnedMeshRenderer[] smrs = view.Root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Transform armProbe = null;
            Transform legProbe = null;
            Transform firstBone = null;
            int outsideRig = 0;
            foreach (var smr in smrs)
            {
                foreach (var bone in smr.bones)
                {
                    if (bone == null) { continue; }
                    // Bones outside the animator's hierarchy are counted, because the animator's
                    // curves cannot drive them.
                    if (!bone.IsChildOf(anim.transform)) { outsideRig++; }
                    if (armProbe == null && (bone.name.IndexOf("UpperArm", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                             bone.name.IndexOf("Forearm", System.StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        armProbe = bone;
                    }
                    if (legProbe == null && (bone.name.IndexOf("Calf", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                             bone.name.IndexOf("Thigh", System.StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        legProbe = bone;
                    }
                    if (firstBone == null) { firstBone = bone; }
                }
                if (firstBone == null && smr.bones.Length > 1) { firstBone = smr.bones[smr.bones.Length / 2]; }
            }
            // The probe prefers an arm bone, then a leg, then the first bone. It only serves as a
            // gate before logging.
            Transform probe = armProbe ?? legProbe ?? firstBone;
            Quaternion armBefore = armProbe != null ? armProbe.localRotation : Quaternion.identity;
            Quaternion legBefore = legProbe != null ? legProbe.localRotation : Quaternion.identity;
            yield return new WaitForSeconds(0.35f);
            // The view may be destroyed during the wait, so the references are checked again.
            if (view.Root == null || view.Anim == null || probe == null) { yield break; }
            // -1 marks a probe that was not found, so the log tells it apart from a bone that did
            // not move.
            float armChanged = armProbe != null ? Quaternion.Angle(armBefore, armProbe.localRotation) : -1f;
            float legChanged = legProbe != null ? Quaternion.Angle(legBefore, legProbe.localRotation) : -1f;
            string controller = anim.runtimeAnimatorController != null ? anim.runtimeAnimatorController.name : "<none>";
            // State and clip queries run only when a controller is assigned; otherwise defaults
            // are logged.
            AnimatorStateInfo st = anim.runtimeAnimatorController != null ? anim.GetCurrentAnimatorStateInfo(0) : default;
            AnimatorClipInfo[] clips = anim.runtimeAnimatorController != null ? anim.GetCurrentAnimatorClipInfo(0) : System.Array.Empty<AnimatorClipInfo>();
            string clipNames = clips.Length == 0 ? "<no clip on layer 0>"
                : string.Join(", ", System.Array.ConvertAll(clips, c => $"{(c.clip != null ? c.clip.name : "<null>")}@{c.weight:F2}"));
            Debug.Log($"[WorldNet] MOB ANIM AUDIT '{modelId}': controller={controller}, " +
                      $"enabled={anim.enabled}, culling={anim.cullingMode}, speed={anim.speed:F2}, " +
                      $"stateHash={st.fullPathHash}, normTime={st.normalizedTime:F2}, " +
                      $"Speed param={anim.GetFloat(MobSpeedHash):F2}, clips=[{clipNames}], " +
                      $"ARM '{(armProbe != null ? armProbe.name : "-")}' moved {armChanged:F2}deg, " +
                      $"LEG '{(legProbe != null ? legProbe.name : "-")}' moved {legChanged:F2}deg in 0.35s, " +
                      $"arm path='{(armProbe != null ? PathUnder(anim.transform, armProbe) : "-")}', " +
                      $"skinned renderers={smrs.Length}, bones outside the animated rig={outsideRig}. " +
                      "LEG > 0 with ARM ~0 means the arm chain's curves bind to nothing - compare the arm path printed here against the path stored in the clip. " +
                      "Both ~0 means no curve binds at all; both > 0 means the rig animates and the pose itself is the question.");
        }

        /// <summary>
        /// A diagnostic coroutine that, after 0.5 s, logs the crow's combined renderer bounds and
        /// left-foot height relative to its root.
        /// </summary>
        private IEnumerator LogFootprint(MobView view, int crowId)
        {
            yield return new WaitForSeconds(0.5f);   // let late-finishing builds lay their parts out before measuring
            if (view.Root == null) { yield break; }
            var rends = view.Root.GetComponentsInChildren<Renderer>(true);
            if (rends.Length == 0) { yield break; }
            // The union starts from the first renderer's bounds rather than an empty box, so the
            // origin is not pulled in.
            Bounds all = rends[0].bounds;
            for (int i = 1; i < rends.Length; i++) { all.Encapsulate(rends[i].bounds); }
            Transform foot = null;
            foreach (var t in view.Root.GetComponentsInChildren<Transform>(true))
            {
                // The foot bone is matched by name, ignoring case, and the first match wins.
                if (string.Equals(t.name, "Bip01_L_Foot", System.StringComparison.OrdinalIgnoreCase)) { foot = t; break; }
            }
            float rootY = view.Root.transform.position.y;
            string footRel = foot != null ? (foot.position.y - rootY).ToString("F2") : "<no Bip01_L_Foot>";
            Debug.Log($"[WorldNet] FOOTPRINT crow {crowId}: root y={rootY:F2}, probed ground={view.GroundY:F2}. " +
                      $"Live mesh spans y {all.min.y:F2}..{all.max.y:F2}, so the lowest vertex sits " +
                      $"{all.min.y - rootY:F2} above the root and Bip01_L_Foot sits {footRel} above it. " +
                      "A lowest-vertex figure near 0 means the placement is wrong; a large positive one means the model floats inside its own prefab.");
        }

        /// <summary>
        /// Floor height at (x,z): every hit of a ray cast down from the map ceiling is collected and the lowest one wins.
        /// Hit order from RaycastAll is arbitrary, so all hits are compared. Trigger colliders are ignored.
        /// </summary>
        private bool TryFindFloor(float x, float z, out float groundY)
        {
            // Casts from MapCeiling, 1000 units down, against GroundLayer only.
            var hits = Physics.RaycastAll(
                new Vector3(x, MapCeiling, z), Vector3.down, 1000f,
                1 << GroundLayer, QueryTriggerInteraction.Ignore);
            groundY = 0f;
            // With no hit, the method returns false and groundY stays 0.
            if (hits.Length == 0) { return false; }
            groundY = hits[0].point.y;
            for (int i = 1; i < hits.Length; i++)
            {
                if (hits[i].point.y < groundY) { groundY = hits[i].point.y; }
            }
            return true;
        }

        /// <summary>
        /// Ground height for a position: a short downward probe from slightly above it finds the surface the body stands on;
        /// only when nothing is underneath does it fall back to the full-height floor search.
        /// </summary>
        private bool TrySampleGround(Vector3 pos, float bodyHeight, out float groundY)
        {
            // The probe starts at least 1 unit above the position and is four times that long. For
            // example, a body height of 2 starts 2 above and reaches 6 below the position.
            float start = Mathf.Max(bodyHeight, 1f);
            Vector3 origin = new Vector3(pos.x, pos.y + start, pos.z);
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit local, start * 4f, 1 << GroundLayer, QueryTriggerInteraction.Ignore))
            {
                groundY = local.point.y;
                return true;
            }
            // Only when the short probe misses does the lowest floor under the map ceiling get
            // used.
            return TryFindFloor(pos.x, pos.z, out groundY);
        }

        private void HandlePlayerVitals(byte[] p)
        {
            // The payload holds target, HP, max HP and a non-zero down flag, each as an int32, in
            // 16 bytes.
            if (p.Length < 16) { return; }
            int target = System.BitConverter.ToInt32(p, 0);
            int hp = System.BitConverter.ToInt32(p, 4);
            int maxHp = System.BitConverter.ToInt32(p, 8);
            bool down = System.BitConverter.ToInt32(p, 12) != 0;

            // Vitals for anyone other than the local character go to the remote player, when
            // present, and to the PvP HP table, then the method returns.
            if (target != Network.GameSession.ChaNum)
            {
                RemotePlayer remote = RemotePlayerManager.Instance?.GetPlayer(target);
                remote?.SetRemoteVitals(hp, maxHp);
                RanPvpClient.SetRemoteHp(target, hp, maxHp);
                return;
            }

            // MP and SP keep their current values; only HP, max HP and the down flag come from
            // this packet.
            GameSession.UpdateVitals(hp, GameSession.Mp, GameSession.Sp, maxHp);
            bool wasDown = GameSession.IsDown;
            GameSession.SetDown(down);
            // The death sound plays only on the change from standing to down, not on repeated down
            // packets.
            if (down && !wasDown && player != null && RanClipSound.Available)
                RanClipSound.PlayReaction(this, player,
                                          RanClipSound.ForDeath(GameSession.Sex), 1f, 0.95f);
            // The animation trigger is set on every packet, whether or not the state changed.
            SetPlayerTrigger(down ? "Die" : "Revive");
            // Standing up clears the death overlay and any pending death state.
            if (!down)
            {
                RanDeathOverlay.Hide();
                RanDeathClient.ClearPending();
            }
            Debug.Log(down
                ? $"[WorldNet] you went down ({hp}/{maxHp}); the server will stand you back up."
                : $"[WorldNet] back up: {hp}/{maxHp} HP");
        }






        /// <summary>PK_KILL_HISTORY: one kill, handed to the kill ticker and the War Board.</summary>
        private void HandlePkKillHistory(byte[] p)
        {
            // Layout: killer and victim IDs as int32 values, four bytes for class and school,
            // length-prefixed UTF-8 names, then an optional 16-byte club trailer.
            if (p == null || p.Length < 20) { return; }
            int killer = System.BitConverter.ToInt32(p, 0);
            int victim = System.BitConverter.ToInt32(p, 4);
            int killerClass = p[8];
            int victimClass = p[9];
            int killerSchool = p[10];
            int victimSchool = p[11];
            int o = 12;
            int killerNameLen = System.BitConverter.ToInt32(p, o);
            o += 4;
            // The check also covers the 4-byte victim length read next. A negative length or
            // overrun drops the kill, and an empty name shows "?".
            if (killerNameLen < 0 || p.Length < o + killerNameLen + 4) { return; }
            string killerName = killerNameLen > 0 ? System.Text.Encoding.UTF8.GetString(p, o, killerNameLen) : "?";
            o += killerNameLen;
            int victimNameLen = System.BitConverter.ToInt32(p, o);
            o += 4;
            if (victimNameLen < 0 || p.Length < o + victimNameLen) { return; }
            string victimName = victimNameLen > 0 ? System.Text.Encoding.UTF8.GetString(p, o, victimNameLen) : "?";
            o += victimNameLen;
            int killerClub = 0;
            int victimClub = 0;
            // Without the trailer, both clubs stay 0 and no mark versions are recorded.
            if (p.Length >= o + 16)
            {
                killerClub = System.BitConverter.ToInt32(p, o);
                int killerMarkVersion = System.BitConverter.ToInt32(p, o + 4);
                victimClub = System.BitConverter.ToInt32(p, o + 8);
                int victimMarkVersion = System.BitConverter.ToInt32(p, o + 12);
                RanClubClient.NoteMarkVersion(killerClub, killerMarkVersion);
                RanClubClient.NoteMarkVersion(victimClub, victimMarkVersion);
            }
            RanPkTickerHud.Push(killer, victim, killerClass, victimClass, killerSchool, victimSchool,
                                killerName, victimName, killerClub, victimClub);
            // The War Board gets IDs, schools and names but no class or club.
            RanWarBoardHud.PushKill(killer, victim, killerSchool, victimSchool, killerName, victimName);
        }

        /// <summary>
        /// ACTION_BRD - a relayed peer action. Only the down and revive actions are consumed: they flip the peer's down flag and its
        /// tracked HP. Everything else on the wire is ignored here.
        /// </summary>
        private void HandleActionBrd(byte[] payload)
        {
            // Only the first 8 bytes are read, but payloads under 16 bytes are dropped.
            if (payload.Length < 16) { return; }
            int chaId = System.BitConverter.ToInt32(payload, 0);
            int mType = System.BitConverter.ToInt32(payload, 4);
            if (chaId == GameSession.ChaNum) { return; }     // we echo our own actions too

            RemotePlayer player = RemotePlayerManager.Instance?.GetPlayer(chaId);
            if (player == null) { return; }
            // Type 11 marks the peer down at 0 HP. Its max HP comes from the player, then the PvP
            // table, and otherwise 1. Type 0 stands the peer up and drops its tracked HP.
            if (mType == 11)
            {
                player.SetDown(true);
                int maxHp = player.MaxHp > 0 ? player.MaxHp : RanPvpClient.RemoteHpOf(chaId)?.Item2 ?? 1;
                RanPvpClient.SetRemoteHp(chaId, 0, maxHp);
            }
            else if (mType == 0) { player.SetDown(false); RanPvpClient.ClearRemoteHp(chaId); }
        }

        /// <summary>GM_PUTON_TURN_UPDATE: parsed and otherwise ignored.</summary>
        private void HandlePutOnTurnUpdate(byte[] payload)
        {
            // Payloads shorter than two int32 values are dropped.
            if (payload.Length < 8) { return; }
            int chara  = System.BitConverter.ToInt32(payload, 0);
            int active = System.BitConverter.ToInt32(payload, 4);
        }
    }
}
