/*
 * Builds and maintains a floating overhead badge and a foot health bar for a player object. Attach
 * adds the component and calls Build. Build creates the name TextMesh, a hidden backdrop quad used
 * as the layout frame, an optional school emblem and GM tag, and the foot bar; for the local
 * player, Attach also copies in the current GM, stall, club and party state. Each setter stores a
 * rich-text prefix and its plain-text twin, then calls RebuildLabel, which stacks the lines above
 * the name, picks the name colour and resizes the backdrop and side marks. LateUpdate turns the
 * badge toward the main camera, scales it with distance, hides it near screen edges and ticks the
 * spawn-protection countdown.
 */
using RanUnityClient.Data;
using RanUnityClient.Network;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    public sealed class PlayerNameplate : MonoBehaviour
    {
        /// <summary>
        /// Text size reference shared by all plates. Attach overwrites it with the local player's
        /// height when that height is above 1, and ReferenceTextSize and BuildHeadBar derive from
        /// it.
        /// </summary>
        public static float ReferenceHeight { get; private set; } = 20f;
        /// <summary>
        /// Minimum atlas width and height that CutAtlas accepts before slicing.
        /// </summary>
        private const int AtlasSize = 512;
        /// <summary>
        /// Pixel size of a school emblem slice in the atlas. 16 by 11 gives the 1.4545455 aspect
        /// used as a fallback in Build and UpdateClubMark.
        /// </summary>
        private const int EmblemW = 16, EmblemH = 11;
        /// <summary>
        /// Resource suffixes indexed by the clamped school number, paired index for index with
        /// SchoolEmblem.
        /// </summary>
        private static readonly string[] SchoolFile = { "sm", "ha", "bh" };
        /// <summary>
        /// Top-left pixel origins of each school emblem, counted from the atlas's top edge.
        /// CutAtlas flips them to Unity's bottom-up rows.
        /// </summary>
        private static readonly Vector2Int[] SchoolEmblem =
        {
            new Vector2Int(182, 474),
            new Vector2Int(199, 474),
            new Vector2Int(216, 474),
        };
        private static readonly Color HpGreen = new Color(0.24f, 0.78f, 0.30f);
        private const int PartyMarkW = 11, PartyMarkH = 11;
        /// <summary>
        /// Atlas origin of the party-master mark, sliced at PartyMarkW by PartyMarkH.
        /// </summary>
        private static readonly Vector2Int PartyMasterUv = new Vector2Int(194, 486);
        /// <summary>
        /// Shared by all plates. partyMasterTexTried stops a failed atlas cut from being retried on
        /// every rebuild.
        /// </summary>
        private static Texture2D partyMasterTex;
        private static bool partyMasterTexTried;
        /// <summary>
        /// overhead is the camera-facing badge root and footPivot the camera-facing foot bar root.
        /// footFill is the left-edge anchor whose x scale sets how much of the bar is filled.
        /// </summary>
        private Transform overhead, footPivot, footFill;
        private TextMesh nameLabel;
        /// <summary>
        /// baseName is the displayed name without decorations; serverSuffix is appended after it on
        /// the same line.
        /// </summary>
        private string baseName = string.Empty, serverSuffix = string.Empty;
        private Color baseColor = Color.white;
        /// <summary>
        /// Last HP pair applied to the foot bar. The -1 start values make the first comparison in
        /// LateUpdate differ.
        /// </summary>
        private int lastHp = -1, lastMaxHp = -1;
        private Camera worldCamera;
        /// <summary>
        /// Badge scale at build time, multiplied each frame by the distance growth factor.
        /// </summary>
        private Vector3 overheadScale0 = Vector3.one;
        public const float NameCharacterSize = 0.009f;
        /// <summary>
        /// Camera distance at which the badge starts to grow; closer plates keep scale 1.
        /// </summary>
        public const float NameRefDistance = 55f;
        /// <summary>
        /// Upper cap on the distance growth factor.
        /// </summary>
        public const float NameMaxGrowth = 2.2f;
        /// <summary>
        /// Local height added to the badge while riding a board.
        /// </summary>
        public const float BoardNameLift = 10f;
        /// <summary>
        /// Badge height without the board lift, so SetRidingBoard can restore it exactly.
        /// </summary>
        private float groundedOverheadY;
        private bool liftedForBoard;
        /// <summary>
        /// Static, so the GM change handler is subscribed once for the whole process, however many
        /// local plates are attached.
        /// </summary>
        private static bool gmHooked;
        /// <summary>
        /// characterSize of the name text. The GM tag reuses it, and BuildHeadBar uses it to
        /// recover the build height.
        /// </summary>
        private float plateTextSize;
        private Transform gmTag;
        private string clubPrefix = string.Empty, stallPrefix = string.Empty, titlePrefix = string.Empty;
        private bool stallOpen;
        /// <summary>
        /// realtimeSinceStartup value at which spawn protection ends; 0 means no protection.
        /// </summary>
        private float protectUntil;
        /// <summary>
        /// Seconds figure last written into the label. -1 forces the next update to rebuild.
        /// </summary>
        private int protectShown = -1;
        public static PlayerNameplate Local { get; private set; }
        private bool isLocalPlate;
        private Transform headBar, headFill;
        /// <summary>
        /// Next unscaledTime at which a remote plate rechecks its head bar. headRatio is the HP
        /// ratio kept for that bar, even before the bar exists.
        /// </summary>
        private float nextHeadCheck, headRatio = 1f;
        private string protectPrefix = string.Empty, rankPrefix = string.Empty;
        /// <summary>
        /// Plain-text copies of the decorated lines. They are used only for width measurement,
        /// because rich-text tags add no width.
        /// </summary>
        private string rankTextRaw = string.Empty, clubTextRaw = string.Empty, titleTextRaw = string.Empty;
        /// <summary>
        /// partyMaster is only ever true together with partyMate.
        /// </summary>
        private bool partyMate, partyMaster;
        private Transform partyMarkQuad;
        private Transform nameBackdrop, schoolMarkQuad, clubMarkQuad;
        private MeshRenderer clubMarkRend;
        private int clubMarkClubId;
        private GameObject stallSign, stallPlate, stallFrame;
        private TextMesh stallLabel, stallHeadLabel;
        /// <summary>
        /// Backdrop size and position after Build and AddGmTag: the baseline that RebuildLabel
        /// grows from.
        /// </summary>
        private Vector3 backdropScale0, backdropPos0;

        /// <summary>
        /// Example: with ReferenceHeight 20 this is 20 × 0.009 = 0.18.
        /// </summary>
        public static float ReferenceTextSize => ReferenceHeight * NameCharacterSize;

        /// <summary>
        /// Adds the component and builds it. For the local player it also registers the plate as
        /// Local and copies in state that the network clients may already hold before this avatar
        /// appears.
        /// </summary>
        public static PlayerNameplate Attach(GameObject player, float height, string name, int school,
            bool isLocal = false, bool isGm = false)
        {
            PlayerNameplate plate = player.AddComponent<PlayerNameplate>();
            plate.Build(height, name, school, isGm);
            plate.isLocalPlate = isLocal;
            if (isLocal)
            {
                Local = plate;
                // The handler reads Local at call time, so it follows whichever local plate was
                // attached last.
                if (!gmHooked)
                {
                    gmHooked = true;
                    RanOuterState.Changed += () => { if (Local != null) Local.SetGm(RanOuterState.IsGm); };
                }
                if (height > 1f)
                    ReferenceHeight = height;
                // Restores a countdown saved by RememberSpawnProtect for the current character.
                plate.ApplyRememberedProtect(GameSession.ChaNum);
                plate.SetStallTitle(RanMarketClient.MyStallOpen ? RanMarketClient.MyTitle : string.Empty);
                if (RanClubClient.InClub)
                    plate.SetClubTag(RanClubClient.MyNick, RanClubClient.ClubName, true, RanClubClient.ClubId);
                if (RanPartyClient.InParty)
                    plate.SetPartyTag(true, RanPartyClient.IsMaster);
            }
            return plate;
        }

        
        /// <summary>
        /// Lifts or lowers the badge by BoardNameLift. The equality check turns repeated calls with
        /// the same state into no-ops, so the lift never stacks.
        /// </summary>
        public void SetRidingBoard(bool onBoard)
        {
            if (overhead == null || liftedForBoard == onBoard) return;
            liftedForBoard = onBoard;
            Vector3 p = overhead.localPosition;
            // The height is rebuilt from groundedOverheadY rather than added to the current y, so
            // toggling is exact.
            overhead.localPosition = new Vector3(p.x,
                groundedOverheadY + (onBoard ? BoardNameLift : 0f), p.z);
        }

        /// <summary>
        /// Builds everything once, in this order: badge root and height, name text, sized backdrop,
        /// school emblem widening that backdrop, baseline metrics, optional GM tag, then the foot
        /// bar. The emblem and the GM tag depend on backdrop metrics captured in that order.
        /// </summary>
        private void Build(float height, string name, int school, bool isGm = false)
        {
            // Example: height 20 gives 21.2 by default. A head found at local y 18 (above 6) gives
            // 18 + 2.4 = 20.4 instead.
            float overheadY = height * 1.06f;
            Transform head = WorldNet.FindHead(transform);
            if (head != null)
            {
                float headTop = transform.InverseTransformPoint(head.position).y;
                // A head lower than 30% of the height is ignored and the default height is kept.
                if (headTop > height * 0.30f)
                    overheadY = headTop + height * 0.12f;
            }

            overhead = new GameObject("Overhead").transform;
            overhead.SetParent(transform, false);
            overhead.localPosition = new Vector3(0f, overheadY, 0f);
            overheadScale0 = overhead.localScale;
            groundedOverheadY = overheadY;          // for the toy-board rider lift

            // Text scales with the character height, e.g. 20 × 0.009 = 0.18.
            float nameChar = height * NameCharacterSize;
            GameObject nameGo = new GameObject("Name");
            nameGo.transform.SetParent(overhead, false);
            TextMesh nameText = nameGo.AddComponent<TextMesh>();
            RanWorldText.ApplyGameFont(nameText);
            // A null or empty name shows "?". baseName keeps this displayed form, which the stall
            // sign and the label reuse later.
            nameText.text = string.IsNullOrEmpty(name) ? "?" : RanCharName.Display(name);
            nameLabel = nameText;
            baseName = nameText.text;
            nameText.anchor = TextAnchor.LowerCenter;
            nameText.alignment = TextAlignment.Center;
            nameText.fontSize = 64;
            nameText.fontStyle = FontStyle.Bold;
            nameText.characterSize = nameChar;
            nameText.color = Color.white;
            baseColor = nameText.color;

            MeshRenderer nameRenderer = nameGo.GetComponent<MeshRenderer>();
            nameRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            nameRenderer.receiveShadows = false;
            // Outline thickness is 17% of the character size.
            RanWorldText.AddOutline(nameText, nameChar * 0.17f, Color.black);

            GameObject bg = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bg.name = "NameBg";
            // Removes the quad's collider, so plate parts take no part in raycasts or physics.
            Object.Destroy(bg.GetComponent<Collider>());
            bg.transform.SetParent(overhead, false);
            // Queue offset -20 places the backdrop before the text-level marks and fills, which
            // use +10.
            Unlit(bg, new Color(0f, 0f, 0f, 0.92f), null, -20);
            bg.GetComponent<MeshRenderer>().enabled = false;   // frame only, no black fill

            // Sizes and places the backdrop around the name text. Its scale and position become
            // the frame metrics read next.
            WorldNet.SizeNameBackdrop(nameText, bg.transform);

            // Frame metrics captured BEFORE the school emblem children are added.
            float bgW = bg.transform.localScale.x;
            float bgH = bg.transform.localScale.y;
            float nameBaseY = bg.transform.localPosition.y;

            // A null emblem (no crest resource and no usable atlas) leaves the badge without a
            // school mark and without widening.
            Texture2D emblem = BuildEmblem(school);
            if (emblem != null)
            {
                // Example: bgH 1 gives iconH 0.74, iconW 0.74 × 16/11 ≈ 1.076 and gap ≈ 0.377. The
                // backdrop widens by about 1.453 and the name moves right by half that, ≈ 0.727,
                // keeping the pair centred.
                float iconH = bgH * 0.74f;
                float iconW = iconH * (emblem.height > 0
                    ? emblem.width / (float)emblem.height : 1.4545455f);
                float gap = iconW * 0.35f;

                bg.transform.localScale = new Vector3(bgW + iconW + gap, bgH, 1f);
                Vector3 lp = nameText.transform.localPosition;
                nameText.transform.localPosition = new Vector3(lp.x + (iconW + gap) * 0.5f, lp.y, lp.z);
                GameObject mark = GameObject.CreatePrimitive(PrimitiveType.Quad);
                mark.name = "SchoolMark";
                schoolMarkQuad = mark.transform;
                Object.Destroy(mark.GetComponent<Collider>());
                mark.transform.SetParent(overhead, false);
                mark.transform.localScale = new Vector3(iconW, iconH, 1f);
                // Centres the icon half a gap in from the widened left edge. The negative z puts
                // it slightly in front of the backdrop.
                mark.transform.localPosition = new Vector3(
                    -(bgW + iconW + gap) * 0.5f + iconW * 0.5f + gap * 0.5f,
                    nameBaseY, -bgH * 0.2f);
                Unlit(mark, Color.white, emblem, 10);
            }

            nameBackdrop = bg.transform;
            // Captured after the emblem widening, so RebuildLabel never shrinks the frame below
            // name plus emblem.
            backdropScale0 = nameBackdrop.localScale;
            backdropPos0 = nameBackdrop.localPosition;
            plateTextSize = nameChar;
            if (isGm)
                AddGmTag();

            // Foot bar sizes come from height: height 20 gives a 6.8 by 0.44 bar, lifted 0.616
            // above the feet.
            float barW = height * 0.34f;
            float barH = height * 0.022f;
            footPivot = new GameObject("FootBar").transform;
            footPivot.SetParent(transform, false);
            footPivot.localPosition = new Vector3(0f, barH * 1.4f, 0f);

            GameObject bgBar = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bgBar.name = "FootBarBg";
            Object.Destroy(bgBar.GetComponent<Collider>());
            bgBar.transform.SetParent(footPivot, false);
            bgBar.transform.localScale = new Vector3(barW * 1.08f, barH * 1.5f, 1f);
            Unlit(bgBar, new Color(0f, 0f, 0f, 0.75f), null, -20);

            Transform anchor = new GameObject("FillAnchor").transform;
            anchor.SetParent(footPivot, false);
            // The anchor sits at the bar's left edge and the fill is offset half its width to the
            // right. Scaling the anchor in x therefore shrinks the fill toward the left edge.
            anchor.localPosition = new Vector3(-barW * 0.5f, 0f, -barH * 0.2f);

            GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Quad);
            fill.name = "FootBarFill";
            Object.Destroy(fill.GetComponent<Collider>());
            fill.transform.SetParent(anchor, false);
            fill.transform.localScale = new Vector3(barW, barH, 1f);
            fill.transform.localPosition = new Vector3(barW * 0.5f, 0f, 0f);
            Unlit(fill, HpGreen, null, 10);
            footFill = anchor;
            // Applies the current session HP at once, so the bar is correct before the first
            // LateUpdate.
            ApplyHp();
        }

        /// <summary>
        /// Creates the GM tag the first time it is turned on; after that it only toggles the tag's
        /// active state. Turning it off never removes the tag, so later layout keeps the widened
        /// baseline.
        /// </summary>
        public void SetGm(bool on)
        {
            // Needs the name and backdrop from Build. RebuildLabel then recomputes widths around
            // the new baseline.
            if (on && gmTag == null && nameLabel != null && nameBackdrop != null)
            {
                AddGmTag();
                RebuildLabel();
            }
            else if (!on && gmTag != null)
            {
                gmTag.gameObject.SetActive(false);
            }
            else if (on && gmTag != null && !gmTag.gameObject.activeSelf)
            {
                gmTag.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Adds a green "GM" label on the left of the row. It widens the baseline backdrop by the
        /// tag width plus a gap and shifts every other row element right to make room.
        /// </summary>
        private void AddGmTag()
        {
            Transform parent = nameBackdrop.parent;
            float nameChar = plateTextSize;
            float bgH = backdropScale0.y;
            GameObject tag = new GameObject("GmTag");
            tag.transform.SetParent(parent, false);
            TextMesh tm = tag.AddComponent<TextMesh>();
            RanWorldText.ApplyGameFont(tm);
            tm.text = "GM";
            tm.anchor = TextAnchor.LowerCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 64;
            tm.fontStyle = FontStyle.Bold;
            tm.characterSize = nameChar;
            tm.color = new Color(0.25f, 1f, 0.35f);
            MeshRenderer tmr = tag.GetComponent<MeshRenderer>();
            tmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tmr.receiveShadows = false;
            RanWorldText.AddOutline(tm, nameChar * 0.17f, Color.black);

            // A temporary quad, sized by the shared backdrop helper only to read the tag's width.
            // It is hidden and destroyed straight away.
            GameObject tagBg = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(tagBg.GetComponent<Collider>());
            tagBg.transform.SetParent(parent, false);
            WorldNet.SizeNameBackdrop(tm, tagBg.transform);
            float tagW = tagBg.transform.localScale.x;
            tagBg.SetActive(false);
            Object.Destroy(tagBg);

            // Example: baseline width 3, height 1 and tag width 1.2 give gap 0.25, added width
            // 1.45 and new width 4.45. The other children move right by 0.725, and the tag centres
            // at -2.225 + 0.125 + 0.6 = -1.5.
            float gmGap = bgH * 0.25f;
            float addW = tagW + gmGap;
            float newW = backdropScale0.x + addW;
            // The tag widens the badge on the left; shift everything already
            // on the row right by half the added width.
            foreach (Transform child in parent)
            {
                // Destroy takes effect later in the frame, so the measuring quad is still a child
                // here and must be skipped along with the backdrop and the tag.
                if (child == nameBackdrop || child == tag.transform || child == tagBg.transform)
                    continue;
                child.localPosition += new Vector3(addW * 0.5f, 0f, 0f);
            }
            backdropScale0 = new Vector3(newW, backdropScale0.y, backdropScale0.z);
            nameBackdrop.localScale = new Vector3(newW, nameBackdrop.localScale.y, nameBackdrop.localScale.z);
            tm.transform.localPosition = new Vector3(
                -newW * 0.5f + gmGap * 0.5f + tagW * 0.5f,
                nameLabel.transform.localPosition.y, -bgH * 0.2f);
            gmTag = tag.transform;
        }
        /// <summary>
        /// A master flag without membership is dropped, so the master mark never shows for a
        /// non-member.
        /// </summary>
        public void SetPartyTag(bool mate, bool master)
        {
            partyMate = mate;
            partyMaster = mate && master;
            RebuildLabel();
        }

        private void ApplyStallNameHiding()
        {
            // While a store is open the sign stands in for the name:
            // the name, its backdrop and the school/club marks are
            // hidden, and restored when the store closes.
            bool show = !stallOpen;
            // Each element is touched only when its active state differs from the wanted one.
            if (nameBackdrop != null && nameBackdrop.gameObject.activeSelf != show)
                nameBackdrop.gameObject.SetActive(show);
            if (nameLabel != null && nameLabel.gameObject.activeSelf != show)
                nameLabel.gameObject.SetActive(show);
            if (schoolMarkQuad != null && schoolMarkQuad.gameObject.activeSelf != show)
                schoolMarkQuad.gameObject.SetActive(show);
            if (clubMarkQuad != null && clubMarkQuad.gameObject.activeSelf != show)
                clubMarkQuad.gameObject.SetActive(show);
        }

        /// <summary>
        /// The sign root, null until a stall has been opened once.
        /// </summary>
        public GameObject StallSign => stallSign;

        /// <summary>
        /// Width and total height of the two stacked boards, set by BuildStallSign.
        /// </summary>
        public Vector2 StallSignSize { get; private set; }

        /// <summary>
        /// Sets the club line and the club mark's club id; an empty club name clears both. Own-club
        /// names use the guild chat colour. Other clubs are white unless a club battle zone
        /// supplies a war colour for that club.
        /// </summary>
        public void SetClubTag(string nick, string clubName, bool mate, int clubId = 0)
        {
            clubMarkClubId = string.IsNullOrEmpty(clubName) ? 0 : clubId;
            if (string.IsNullOrEmpty(clubName))
            {
                clubPrefix = string.Empty;
            }
            else
            {
                Color tone = mate ? RanChatColor.Guild : Color.white;
                int zid = GameSession.MapId;
                if (!mate && RanClubBattleClient.IsClubBattleZone(zid))
                {
                    Color? war = RanClubBattleClient.WarColorOf(clubId);
                    if (war.HasValue)
                        tone = war.Value;
                }
                string tag = ColorUtility.ToHtmlStringRGB(tone);
                // The club line is drawn at size 50 against the name's 64, which is why
                // RebuildLabel measures it with 50/64 = 0.78125.
                clubPrefix = "<size=50><color=#" + tag + ">" + clubName + "</color></size>\n";
            }
            clubTextRaw = clubName ?? string.Empty;
            RebuildLabel();
        }

        /// <summary>
        /// Clears stallPrefix and rebuilds the label before stallOpen changes, then hides or
        /// restores the name. An empty title hides the sign but keeps it for reuse; any other title
        /// builds or refreshes it.
        /// </summary>
        public void SetStallTitle(string title)
        {
            stallPrefix = string.Empty;
            RebuildLabel();
            stallOpen = !string.IsNullOrEmpty(title);
            ApplyStallNameHiding();
            if (string.IsNullOrEmpty(title))
            {
                if (stallSign != null)
                    stallSign.SetActive(false);
                return;
            }
            BuildStallSign(title);
        }

        /// <summary>
        /// Creates the sign once. On every call it then sets both texts, gives both boards the same
        /// width and height, and stacks the header above the origin and the body below it.
        /// </summary>
        private void BuildStallSign(string title)
        {
            // Falls back from overhead to the backdrop's parent, then to the player itself.
            Transform parent = overhead != null ? overhead : nameBackdrop != null
                ? nameBackdrop.parent : transform;
            float nameH = backdropScale0.y;
            if (stallSign == null)
            {
                stallSign = new GameObject("StallSign");
                stallSign.transform.SetParent(parent, false);

                // Two stacked boards — a deep-green header behind the
                // shop owner's name, and the black title board below it.
                // Unlit quads like every other plate element, so the
                // signboard stays readable in the day's directional
                // light.
                stallFrame = GameObject.CreatePrimitive(PrimitiveType.Quad);
                stallFrame.name = "SignHead";
                Object.Destroy(stallFrame.GetComponent<Collider>());
                stallFrame.transform.SetParent(stallSign.transform, false);
                Unlit(stallFrame, new Color(0.10f, 0.52f, 0.18f, 0.96f), null, -22);

                // No gap between the two boards — the title board butts
                // right up against the owner-name board.
                stallPlate = GameObject.CreatePrimitive(PrimitiveType.Quad);
                stallPlate.name = "SignBody";
                Object.Destroy(stallPlate.GetComponent<Collider>());
                stallPlate.transform.SetParent(stallSign.transform, false);
                Unlit(stallPlate, new Color(0.05f, 0.06f, 0.07f, 0.94f), null, -22);

                stallHeadLabel = NewSignText("SignHeadText", new Color(0.86f, 1f, 0.86f));
                stallLabel = NewSignText("SignBodyText", Color.white);
            }
            stallSign.SetActive(true);

            // Sign text is 86% of the name size, e.g. 0.18 becomes about 0.155.
            float signChar = nameLabel.characterSize * 0.86f;
            stallHeadLabel.characterSize = signChar;
            stallHeadLabel.text = Tr.F("ร้านค้าของ {0}", baseName);
            stallLabel.characterSize = signChar;
            stallLabel.text = title;
            RanWorldText.AddOutline(stallHeadLabel, signChar * 0.08f);
            RanWorldText.AddOutline(stallLabel, signChar * 0.08f);

            WorldNet.SizeNameBackdrop(stallHeadLabel, stallFrame.transform);
            WorldNet.SizeNameBackdrop(stallLabel, stallPlate.transform);
            // Example: header scale 4 by 1 and body 6 by 1.2 give both boards 6.6 wide and 1.344
            // tall. The header centres at +0.672 and the body at -0.672, for a total size of 6.6
            // by 2.688.
            float w = Mathf.Max(stallFrame.transform.localScale.x,
                                  stallPlate.transform.localScale.x) * 1.10f;
            float lineH = Mathf.Max(stallFrame.transform.localScale.y,
                                      stallPlate.transform.localScale.y) * 1.12f;
            stallFrame.transform.localScale = new Vector3(w, lineH, 1f);
            stallPlate.transform.localScale = new Vector3(w, lineH, 1f);
            stallFrame.transform.localPosition = new Vector3(0f, lineH * 0.5f, 0f);
            stallPlate.transform.localPosition = new Vector3(0f, -lineH * 0.5f, 0f);
            stallHeadLabel.transform.localPosition = new Vector3(
                0f, lineH * 0.5f, -lineH * 0.06f);
            stallLabel.transform.localPosition = new Vector3(
                0f, -lineH * 0.5f, -lineH * 0.06f);
            StallSignSize = new Vector2(w, lineH * 2f);

            // Raises the sign so the body's lower edge clears the name backdrop: backdrop y plus
            // 95% of its height plus one board height.
            stallSign.transform.localPosition = new Vector3(
                0f, backdropPos0.y + nameH * 0.95f + lineH, 0f);
        }

        /// <summary>
        /// Makes a centred text under the sign using the name label's font and size, so it must run
        /// after stallSign exists. The font's own material is assigned so the glyphs render from
        /// that font's texture.
        /// </summary>
        private TextMesh NewSignText(string name, Color colour)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(stallSign.transform, false);
            TextMesh text = go.AddComponent<TextMesh>();
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.fontSize = nameLabel.fontSize;
            text.font = nameLabel.font;
            text.color = colour;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = nameLabel.font.material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return text;
        }

        /// <summary>
        /// The rank line uses size 56 and a colour tag chosen by the rank type. The raw copy keeps
        /// the guillemets so the measured width matches what is drawn.
        /// </summary>
        public void SetRankTitle(byte type, string text)
        {
            rankPrefix = string.IsNullOrEmpty(text)
                ? string.Empty
                : "<size=56><color=" + RanRankTitleClient.ColorTagOf(type) + ">« " + text + " »</color></size>\n";
            rankTextRaw = string.IsNullOrEmpty(text) ? string.Empty : "« " + text + " »";
            RebuildLabel();
        }

        /// <summary>
        /// Null is treated as empty, and an unchanged value returns early, so repeated updates skip
        /// the rebuild.
        /// </summary>
        public void SetServerSuffix(string suffix)
        {
            if (suffix == null) suffix = string.Empty;
            if (suffix == serverSuffix) return;
            serverSuffix = suffix;
            RebuildLabel();
        }

        // Spawn-protection end times by character, so a plate attached
        // again for the same character keeps its running countdown.
        private static readonly System.Collections.Generic.Dictionary<int, float> protectByCha =
            new System.Collections.Generic.Dictionary<int, float>();

        /// <summary>
        /// Stores an absolute end time per character. Character 0 is ignored, and a non-positive
        /// duration removes any entry.
        /// </summary>
        public static void RememberSpawnProtect(int chaNum, float seconds)
        {
            if (chaNum == 0) return;
            if (seconds > 0f)
                protectByCha[chaNum] = Time.realtimeSinceStartup + seconds;
            else
                protectByCha.Remove(chaNum);
        }

        /// <summary>
        /// Resumes a saved countdown with the time left; an expired entry is removed instead.
        /// </summary>
        public void ApplyRememberedProtect(int chaNum)
        {
            if (!protectByCha.TryGetValue(chaNum, out float end)) return;
            float left = end - Time.realtimeSinceStartup;
            if (left > 0f) SetSpawnProtect(left);
            else protectByCha.Remove(chaNum);
        }

        /// <summary>
        /// Non-positive seconds clear protection. Resetting protectShown forces a rebuild even if
        /// the shown number is the same.
        /// </summary>
        public void SetSpawnProtect(float seconds)
        {
            protectUntil = seconds > 0f ? Time.realtimeSinceStartup + seconds : 0f;
            protectShown = -1;
            UpdateProtectPrefix(force: true);
        }

        private void UpdateProtectPrefix(bool force = false)
        {
            // Rounds up, so 4.2 seconds left shows 5 and 0 appears only when time has fully run
            // out. The label is rebuilt once per whole second, not every frame.
            int n = protectUntil > 0f
                ? Mathf.CeilToInt(protectUntil - Time.realtimeSinceStartup)
                : 0;
            if (n < 0) n = 0;
            if (!force && n == protectShown) return;
            protectShown = n;
            // Zero removes the line. protectUntil stays set, so later calls return early because n
            // equals protectShown.
            protectPrefix = n > 0
                ? "<size=60><color=#FFE26A>" + (RanLanguage.IsThai ? "อมตะ" : "IMMUNE") + " " + n + "</color></size>\n"
                : string.Empty;
            RebuildLabel();
        }

        /// <summary>
        /// Same fallback chain as BuildStallSign, exposed for callers that need a root above the
        /// name.
        /// </summary>
        public Transform OverheadRoot => overhead != null
            ? overhead : (nameBackdrop != null ? nameBackdrop.parent : transform);

        /// <summary>
        /// Optional name colour, used only when no party, protection or PK colour applies.
        /// </summary>
        private Color? ep1NameColor;
        private string ep1Prefix = string.Empty, ep1TextRaw = string.Empty;

        public void SetEp1NameColor(Color? colour)
        {
            if (ep1NameColor == colour) return;
            ep1NameColor = colour;
            RebuildLabel();
        }

        /// <summary>
        /// Stores the rich line with a trailing newline and keeps its plain copy for measuring;
        /// null becomes empty.
        /// </summary>
        public void SetEp1Line(string rich, string raw)
        {
            if (rich == null) rich = string.Empty;
            if (rich == ep1Prefix) return;
            ep1Prefix = rich.Length > 0 ? rich + "\n" : string.Empty;
            ep1TextRaw = raw ?? string.Empty;
            RebuildLabel();
        }

        /// <summary>
        /// Title line at size 51, hence the 51/64 = 0.796875 width factor in RebuildLabel.
        /// </summary>
        public void SetTitle(string title)
        {
            titlePrefix = string.IsNullOrEmpty(title)
                ? string.Empty
                : "<size=51><color=#1E90FF>< " + title + " ></color></size>\n";
            titleTextRaw = string.IsNullOrEmpty(title) ? string.Empty : "< " + title + " >";
            RebuildLabel();
        }

        private bool pkRed;
        private int pkBright;

        /// <summary>
        /// Rebuilds only when the red flag or the brightness value changes.
        /// </summary>
        public void SetPkState(bool red, int bright)
        {
            if (pkRed == red && pkBright == bright) return;
            pkRed = red;
            pkBright = bright;
            RebuildLabel();
        }

        /// <summary>
        /// Maps a negative brightness to a colour tier. Example: -50 fails the first test and
        /// passes the second, giving orange (1, 0.698, 0). RebuildLabel calls it only for values
        /// below 0.
        /// </summary>
        private static Color TierColor(int bright)
        {
            if (bright >= -20)   return new Color(1f, 1f, 0f);
            if (bright >= -80)   return new Color(1f, 0.69803923f, 0f);
            if (bright >= -160)  return new Color(1f, 0.6f, 0f);
            if (bright >= -300)  return new Color(1f, 0.4f, 0f);
            return new Color(0.92156863f, 0f, 0f);
        }

        /// <summary>
        /// Once set, LateUpdate stops copying the session HP into this plate.
        /// </summary>
        private bool remoteVitals;

        /// <summary>
        /// Drives both bars from supplied values. The foot fill scales by hp/maxHp clamped to 0..1,
        /// or 0 when maxHp ≤ 0; the head bar ratio falls back to full instead. Example: 300 of 1200
        /// gives 0.25.
        /// </summary>
        public void SetRemoteVitals(int hp, int maxHp)
        {
            remoteVitals = true;
            if (footFill == null) return;
            float f = maxHp > 0 ? Mathf.Clamp01(hp / (float)maxHp) : 0f;
            headRatio = maxHp > 0 ? f : 1f;
            if (headFill != null)
                headFill.localScale = new Vector3(headRatio, 1f, 1f);
            Vector3 s = footFill.localScale;
            footFill.localScale = new Vector3(f,
                s.y <= 0f ? 1f : s.y,
                s.z <= 0f ? 1f : s.z);
        }

        /// <summary>
        /// Recombines every decoration into one text: colour, stacked prefixes, outline, then
        /// backdrop size and the party and club marks. Every setter funnels here, and the prefix
        /// order below fixes the top-to-bottom line order.
        /// </summary>
        private void RebuildLabel()
        {
            if (nameLabel == null) return;
            string text = baseName + serverSuffix;
            // Colour priority: party mate first, then spawn protection (base colour), then red PK,
            // then the optional EP1 colour when brightness is non-negative, else the brightness
            // tier.
            nameLabel.color = partyMate ? RanChatColor.PartyMemberName
                : protectPrefix.Length > 0 ? baseColor
                : pkRed ? new Color(1f, 0.22f, 0.18f)
                : pkBright >= 0 ? (ep1NameColor ?? baseColor)
                : TierColor(pkBright);
            nameLabel.text = protectPrefix + rankPrefix + ep1Prefix
                + clubPrefix + titlePrefix + stallPrefix + text;
            // Keeps the outline copies in step with the new text and colour.
            RanWorldText.SyncOutline(nameLabel);
            if (nameBackdrop != null)
            {
                int extraLines = (stallPrefix.Length > 0 ? 1 : 0)
                    + (titlePrefix.Length > 0 ? 1 : 0)
                    + (clubPrefix.Length > 0 ? 1 : 0)
                    + (rankPrefix.Length > 0 ? 1 : 0)
                    + (protectPrefix.Length > 0 ? 1 : 0)
                    + (ep1Prefix.Length > 0 ? 1 : 0);
                // Each width factor is that line's size tag over the base font size of 64.
                float clubW = MeasureLine(clubTextRaw, 0.78125f);
                float nameW = MeasureLine(text, 1f);
                // Height of one line in local units, e.g. font 64 and character size 0.18 give 64
                // × 1.15 × 0.18 × 0.1 ≈ 1.325.
                float lineH = nameLabel.fontSize * 1.15f
                    * nameLabel.characterSize * 0.1f;
                // Must run before the width is chosen, because the width it returns is added to
                // the name line.
                float pm = UpdatePartyMark(nameW, lineH);
                float topW = Mathf.Max(nameW + pm,
                    Mathf.Max(Mathf.Max(clubW, MeasureLine(titleTextRaw, 0.796875f)),
                        Mathf.Max(MeasureLine(rankTextRaw, 0.875f),
                            MeasureLine(ep1TextRaw, 0.75f))));
                UpdateClubMark(clubW, lineH, extraLines);
                // The frame never drops below the baseline width plus room for the party mark on
                // both sides. Otherwise it fits the widest line with 0.4 line heights of padding
                // on each side.
                float newW = Mathf.Max(backdropScale0.x + pm * 2f, topW + lineH * 0.8f);
                if (extraLines > 0)
                {
                    // Example: two extra lines give 1 + 1.7 = 2.7 times the baseline height and
                    // shift the frame up by 0.84 baseline heights, since the text grows upward
                    // from its lower-centre anchor.
                    float mul = 1f + 0.85f * extraLines;
                    nameBackdrop.localScale = new Vector3(newW, backdropScale0.y * mul,
                        backdropScale0.z);
                    nameBackdrop.localPosition = backdropPos0
                        + new Vector3(0f, backdropScale0.y * 0.42f * extraLines, 0f);
                }
                else
                {
                    nameBackdrop.localScale = new Vector3(newW, backdropScale0.y,
                        backdropScale0.z);
                    nameBackdrop.localPosition = backdropPos0;
                }
            }
        }

        // Approximate width of a single text line: sum the glyph
        // advances from the font metrics at the plate's font size.
        private float MeasureLine(string text, float mul)
        {
            if (string.IsNullOrEmpty(text) || nameLabel == null ||
                nameLabel.font == null) return 0f;
            Font font = nameLabel.font;
            int size = nameLabel.fontSize > 0 ? nameLabel.fontSize : EmblemW;
            // Glyphs must be in the font texture before GetCharacterInfo can return their
            // advances; characters still missing are skipped.
            font.RequestCharactersInTexture(text, size, nameLabel.fontStyle);
            float w = 0f;
            foreach (char c in text)
            {
                if (font.GetCharacterInfo(c, out CharacterInfo info, size,
                    nameLabel.fontStyle))
                    w += info.advance;
            }
            // If no advance was found, estimates half the font size per character.
            if (w <= 0.01f) w = text.Length * size * 0.5f;
            // In TextMesh local units (characterSize), not scaled by the
            // transform, matching the backdrop widths.
            return w * mul * nameLabel.characterSize * 0.1f;
        }

        private void LateUpdate()
        {
            // Camera.main is looked up only while no camera is cached.
            if (worldCamera == null)
                worldCamera = Camera.main;
            if (protectUntil > 0f) UpdateProtectPrefix();
            // Remote plates poll the head bar four times a second instead of every frame.
            if (!isLocalPlate && Time.unscaledTime >= nextHeadCheck)
            {
                nextHeadCheck = Time.unscaledTime + 0.25f;
                UpdateHeadBar();
            }
            bool show = RanGameOptions.NameDisplay && IsNameVisible();
            if (overhead != null && overhead.gameObject.activeSelf != show)
                overhead.gameObject.SetActive(show);
            if (worldCamera != null)
            {
                Quaternion cam = worldCamera.transform.rotation;
                if (overhead != null)
                    overhead.rotation = cam;
                if (footPivot != null)
                    footPivot.rotation = cam;
                if (overhead != null)
                {
                    float dist = Vector3.Distance(worldCamera.transform.position,
                        overhead.position);
                    // Example: at 110 units the badge grows to 2×; below 55 it stays at 1; beyond
                    // 121 it is capped at 2.2.
                    float g = Mathf.Clamp(dist / NameRefDistance, 1f, NameMaxGrowth);
                    overhead.localScale = overheadScale0 * g;
                }
            }

            // Plates not fed by SetRemoteVitals mirror the session HP whenever it changes.
            if (!remoteVitals && (GameSession.Hp != lastHp || GameSession.MaxHp != lastMaxHp))
                ApplyHp();
        }

        /// <summary>
        /// Hides the badge when the camera faces away horizontally or the point is behind the
        /// camera. It also hides it within 40 pixels of the left or top edge, or 30 of the right or
        /// bottom edge. Without a camera or badge it reports visible.
        /// </summary>
        private bool IsNameVisible()
        {
            if (worldCamera == null || overhead == null)
                return true;
            Vector3 pos = overhead.position;
            Vector3 fwd = worldCamera.transform.forward;
            fwd.y = 0f;
            Vector3 to = pos - worldCamera.transform.position;
            to.y = 0f;
            // The dot test uses only horizontal directions, so looking steeply up or down does not
            // hide plates in front.
            if (fwd.sqrMagnitude > 0.0001f && to.sqrMagnitude > 0.0001f
                && Vector3.Dot(fwd.normalized, to.normalized) < 0f)
                return false;
            Vector3 sp = worldCamera.WorldToScreenPoint(pos);
            if (sp.z <= 0f)
                return false;
            return sp.x >= 40f && sp.x <= Screen.width - 30f
                && sp.y >= 30f && sp.y <= Screen.height - 40f;
        }

        /// <summary>
        /// Records the session HP pair so LateUpdate can detect the next change. With maxHp 0 or
        /// less the fill is empty.
        /// </summary>
        private void ApplyHp()
        {
            lastHp = GameSession.Hp;
            lastMaxHp = GameSession.MaxHp;
            if (footFill == null)
                return;
            float f = lastMaxHp > 0 ? Mathf.Clamp01((float)lastHp / lastMaxHp) : 0f;
            Vector3 s = footFill.localScale;
            footFill.localScale = new Vector3(f,
                s.y <= 0f ? 1f : s.y,
                s.z <= 0f ? 1f : s.z);
        }

        /// <summary>
        /// One texture per school index, shared by all plates. A failed cut stays null and is
        /// retried on the next build.
        /// </summary>
        private static Texture2D[] emblemCache;

        /// <summary>
        /// Clamps the school into the table, so out-of-range values use the first or last emblem. A
        /// standalone crest resource is preferred over cutting the atlas.
        /// </summary>
        private static Texture2D BuildEmblem(int school)
        {
            int idx = Mathf.Clamp(school, 0, SchoolEmblem.Length - 1);
            if (emblemCache == null || emblemCache.Length != SchoolEmblem.Length)
                emblemCache = new Texture2D[SchoolEmblem.Length];
            if (emblemCache[idx] == null)
            {
                Texture2D crest = Resources.Load<Texture2D>("UI/School/school_" + SchoolFile[idx]);
                emblemCache[idx] = crest != null
                    ? crest
                    : CutAtlas(SchoolEmblem[idx], EmblemW, EmblemH);
            }
            return emblemCache[idx];
        }

        /// <summary>
        /// Copies a w by h block from the main UI atlas into a new texture. The atlas must be
        /// present, readable and at least 512 on each side; otherwise this logs a warning and
        /// returns null.
        /// </summary>
        private static Texture2D CutAtlas(Vector2Int uv, int w, int h)
        {
            Texture2D atlas = Resources.Load<Texture2D>("UI/Interface_Main_rgba")
                ?? Resources.Load<Texture2D>("UI/Interface_Main");
            if (atlas == null)
            {
                Debug.LogWarning("[Nameplate] UI/Interface_Main is missing; no school emblem.");
                return null;
            }
            if (!atlas.isReadable)
            {
                Debug.LogWarning("[Nameplate] atlas '" + atlas.name
                    + "' is not readable; no school emblem. Tick Read/Write on it, or provide UI/Interface_Main_rgba.");
                return null;
            }
            if (atlas.width < AtlasSize || atlas.height < AtlasSize)
            {
                Debug.LogWarning(string.Format("[Nameplate] UI/Interface_Main is {0}x{1}, "
                    + "expected at least {2}; no school emblem.", atlas.width, atlas.height, AtlasSize));
                return null;
            }

            // Atlas origins count rows from the top, Unity pixels from the bottom. Example: a
            // 512-tall atlas, y 474 and height 11 give source row 27.
            int srcY = atlas.height - uv.y - h;
            // Reads the whole atlas once and indexes rows by atlas.width.
            Color32[] all = atlas.GetPixels32();
            Texture2D cut = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] px = new Color32[w * h];
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    px[row * w + col] = all[(srcY + row) * atlas.width + uv.x + col];

            // A slice whose every pixel has alpha 250 or more is treated as drawn on an opaque
            // black background.
            bool blackFilled = true;
            foreach (Color32 p in px)
                if (p.a < 250)
                {
                    blackFilled = false;
                    break;
                }
            if (blackFilled)
            {
                for (int i = 0; i < px.Length; i++)
                {
                    Color32 p = px[i];
                    int lum = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                    // Keys out that background: pixels whose brightest channel is 12 or less
                    // become transparent, and all others become fully opaque.
                    p.a = (byte)(lum <= 12 ? 0 : 255);
                    px[i] = p;
                }
            }

            cut.SetPixels32(px);
            // Uploads the pixels without generating mipmaps and keeps the texture readable.
            cut.Apply(false, false);
            return cut;
        }

        
        /// <summary>
        /// Shows the party-master mark right of the name line and returns the horizontal space it
        /// takes, or 0 when hidden or unavailable.
        /// </summary>
        private float UpdatePartyMark(float nameLineW, float lineH)
        {
            if (!partyMaster)
            {
                if (partyMarkQuad != null)
                    partyMarkQuad.gameObject.SetActive(false);
                return 0f;
            }
            if (partyMasterTex == null && !partyMasterTexTried)
            {
                partyMasterTexTried = true;
                partyMasterTex = CutAtlas(PartyMasterUv, PartyMarkW, PartyMarkH);
            }
            if (partyMasterTex == null || nameLabel == null)
            {
                if (partyMarkQuad != null)
                    partyMarkQuad.gameObject.SetActive(false);
                return 0f;
            }
            if (partyMarkQuad == null)
            {
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
                g.name = "PartyMark";
                Object.Destroy(g.GetComponent<Collider>());
                g.transform.SetParent(nameLabel.transform.parent, false);
                Unlit(g, Color.white, partyMasterTex, 10);
                partyMarkQuad = g.transform;
            }
            partyMarkQuad.gameObject.SetActive(true);
            float h = lineH * 0.7f;
            float wp = h;                    // square natural bbox
            float pad = wp * 0.35f;          // small gap from the name letters
            Vector3 p = nameLabel.transform.localPosition;
            float cx = p.x + nameLineW * 0.5f + pad + wp * 0.5f;
            float cy = p.y + lineH * 0.5f - lineH * 0.06f;
            partyMarkQuad.localPosition = new Vector3(cx, cy,
                p.z - backdropScale0.y * 0.2f);
            partyMarkQuad.localScale = new Vector3(wp, h, 1f);
            return wp + pad;
        }

        /// <summary>
        /// Places the club crest left of the club line. When RanClubClient has no crest for the id,
        /// a crest already shown for the current club stays; in any other case the quad is hidden.
        /// </summary>
        private void UpdateClubMark(float clubLineW, float lineH, int extraLines)
        {
            // Without a fresh crest, keep showing an already staged one for
            // our club; otherwise hide the mark.
            Texture2D crest = clubMarkClubId != 0 && clubPrefix.Length > 0
                ? RanClubClient.MarkOf(clubMarkClubId) : null;
            if (crest == null)
            {
                bool ownCrestClass = clubMarkClubId != 0 && clubPrefix.Length > 0;
                if (clubMarkQuad != null && (!ownCrestClass || clubMarkRend == null
                    || clubMarkRend.sharedMaterial == null || clubMarkRend.sharedMaterial.mainTexture == null))
                    clubMarkQuad.gameObject.SetActive(false);
                if (clubMarkQuad == null || !ownCrestClass) return;
                if (!clubMarkQuad.gameObject.activeSelf) return;
                crest = clubMarkRend.sharedMaterial.mainTexture as Texture2D;
                if (crest == null) return;
            }

            if (clubMarkQuad == null)
            {
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
                g.name = "ClubMark";
                Object.Destroy(g.GetComponent<Collider>());
                g.transform.SetParent(nameLabel.transform.parent, false);
                Unlit(g, Color.white, crest, 10);
                clubMarkQuad = g.transform;
                clubMarkRend = g.GetComponent<MeshRenderer>();
            }
            // Stays hidden while a stall is open, matching ApplyStallNameHiding.
            clubMarkQuad.gameObject.SetActive(!stallOpen);

            // Sets both the legacy main texture and the URP _BaseMap so either shader shows the
            // crest; skipped when the texture is unchanged.
            if (clubMarkRend.sharedMaterial.mainTexture != crest)
            {
                clubMarkRend.sharedMaterial.mainTexture = crest;
                clubMarkRend.sharedMaterial.SetTexture("_BaseMap", crest);
            }
            // Fixed 16:11 crest shape at 0.78125x of the line height.
            float natH = lineH * 0.78125f * 0.95f;
            float natW = natH * 1.4545455f;
            clubMarkQuad.localScale = new Vector3(natW, natH, 1f);
            Vector3 p = nameLabel.transform.localPosition;
            // The vertical position rises by one line height per extra line.
            float cy = p.y + lineH * (extraLines + 0.5f) - lineH * 0.12f;
            // The crest centre sits 0.65 of its width left of the club line's left edge.
            float cx = p.x - clubLineW * 0.5f - natW * 0.65f;
            clubMarkQuad.localPosition = new Vector3(cx, cy,
                p.z - backdropScale0.y * 0.2f);
        }

        /// <summary>
        /// The head bar shows only for red-PK players in a war field who are neither party mates
        /// nor protected. It is built on first need and toggled after that.
        /// </summary>
        private void UpdateHeadBar()
        {
            bool show = pkRed && !partyMate && protectPrefix.Length == 0
                && overhead != null && RanPvpClient.InWarField;
            if (show && headBar == null)
                BuildHeadBar();
            if (headBar != null && headBar.gameObject.activeSelf != show)
                headBar.gameObject.SetActive(show);
        }

        private void BuildHeadBar()
        {
            // Divides out NameCharacterSize to recover the height Build received, e.g. 0.18 /
            // 0.009 = 20.
            float refH = plateTextSize > 0f
                ? plateTextSize / NameCharacterSize
                : ReferenceHeight;
            float barW = refH * 0.30f;
            float barH = refH * 0.012f;
            headBar = new GameObject("HeadBar").transform;
            headBar.SetParent(overhead, false);
            // Sits just below the badge origin, under the name.
            headBar.localPosition = new Vector3(0f, -barH * 2f, 0f);

            GameObject bgBar = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bgBar.name = "HeadBarBg";
            Object.Destroy(bgBar.GetComponent<Collider>());
            bgBar.transform.SetParent(headBar, false);
            bgBar.transform.localScale = new Vector3(barW * 1.04f, barH * 1.6f, 1f);
            Unlit(bgBar, new Color(0.05f, 0.05f, 0.05f, 0.9f), null, -20);

            Transform anchor = new GameObject("FillAnchor").transform;
            anchor.SetParent(headBar, false);
            anchor.localPosition = new Vector3(-barW * 0.5f, 0f, -barH * 0.2f);

            GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Quad);
            fill.name = "HeadBarFill";
            Object.Destroy(fill.GetComponent<Collider>());
            fill.transform.SetParent(anchor, false);
            fill.transform.localScale = new Vector3(barW, barH, 1f);
            fill.transform.localPosition = new Vector3(barW * 0.5f, 0f, 0f);
            Unlit(fill, new Color(0.85f, 0.2f, 0.2f, 1f), null, 10);
            headFill = anchor;
            // Starts at the last ratio from SetRemoteVitals, so a bar built late does not show
            // full.
            headFill.localScale = new Vector3(headRatio, 1f, 1f);
        }

        /// <summary>
        /// Gives a quad its own transparent unlit material: URP Unlit when available, else the
        /// built-in Unlit/Texture. Both URP and legacy colour and texture slots are set so either
        /// shader works. Z-writes are off, and the queue is 3000 plus an offset, so backdrops (-20,
        /// -22) draw before marks and fills (+10).
        /// </summary>
        private static void Unlit(GameObject quad, Color color, Texture texture, int queueOffset = 0)
        {
            Material m = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Texture"));
            m.SetColor("_BaseColor", color);
            m.color = color;
            if (texture != null)
            {
                m.SetTexture("_BaseMap", texture);
                m.mainTexture = texture;
            }
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", 0f);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000 + queueOffset;
            MeshRenderer mr = quad.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            // Registers the material with the quad through RanOwnedMaterial.Own.
            RanOwnedMaterial.Own(quad, m);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
    }
}
