using System.Collections;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Items dropped onto the ground. Each stands at its spot with its name floating over it on a
    /// dark plate, coloured by its rank, and a tap asks the server to pick it up.
    /// </summary>
    public sealed partial class RanGroundDrops : MonoBehaviour
    {
        /// <summary>Height of the name above the drop's root.</summary>
        const float Hover = 6f;
        /// <summary>Layer of a drop's root; the tap raycast looks only at it.</summary>
        const int DropLayer = 0;
        const float LabelHeight = 11f;
        Camera worldCamera;
        /// <summary>Where a drop the player takes flies to. Null until <see cref="Attach"/> gets one.</summary>
        Transform player;

        /// <summary>How long a taken drop takes to fly to its taker.</summary>
        const float FlightSeconds = 0.35f;
        public const string DropModelFolder = "DropModels";
        const float MeshLift = 0.5f;
        const float DropGlow = 0.45f;
        static Material plateMaterial;
        /// <summary>Drawn height of a name in screen pixels, and its floor on small screens.</summary>
        const float LabelPixels = 26f;
        const float LabelPixelsMin = 13f;
        const int MaxLabelsShown = 10;
        const float LabelRange = 60f;
        /// <summary>World height of a name at scale one.</summary>
        const float DesignLabelHeight = 0.288f;
        readonly Dictionary<int, Drop> drops = new Dictionary<int, Drop>();
        readonly List<Label> labels = new List<Label>();
        readonly List<Label> shown = new List<Label>();

        /// <summary>
        /// The one drop manager; cleared when it is destroyed with the world.
        /// </summary>
        public static RanGroundDrops Instance { get; private set; }

        /// <summary>
        /// Builds the drop list under the given parent (the world transform).
        /// </summary>
        public static RanGroundDrops Attach(Transform parent, Transform player = null)
        {
            // A second call returns the existing manager and ignores the new parent and player.
            if (Instance != null) return Instance;
            GameObject go = new GameObject("GroundDrops");
            go.transform.SetParent(parent, false);
            Instance = go.AddComponent<RanGroundDrops>();
            Instance.player = player;
            return Instance;
        }

        /// <summary>
        /// The manager, created on demand when a drop arrives before the world has built it.
        /// </summary>
        public static RanGroundDrops Require()
        {
            if (Instance != null) return Instance;
            GameObject worldGo = GameObject.Find("World");
            var parent = worldGo != null ? worldGo.transform : null;
            Debug.LogWarning("[drops] a drop arrived before the world built its drop manager - " +
                "created on demand. Nothing is lost, but the scene build and the first ItemDrop " +
                "packet are racing.");
            // With no "World" object found, the manager is created at the scene root.
            return Attach(parent, null);
        }

        void OnDestroy()
        {
            // A manager that was never the instance does not clear the current one.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Whether a drop is a question box: an item (not money) whose table row is a question item.
        /// </summary>
        public bool IsQuestionBox(int dropId)
        {
            // Money drops and ids with no table row are never question boxes.
            if (!drops.TryGetValue(dropId, out Drop drop) || drop.Money > 0) return false;
            RanItemTable.Item item = RanItemTable.Get(drop.MainId, drop.SubId);
            return item != null && item.IsQuestionItem;
        }

        /// <summary>
        /// Puts one dropped item onto the ground. A drop already known by its id is ignored.
        /// </summary>
        public void Add(int dropId, int mainId, int subId, int count, int money, Vector3 position,
                        int ownerChaNum, int ownerPartyId = 0, byte grade = 0)
        {
            // The first drop sent for an id wins, and later copies of it change nothing.
            if (drops.ContainsKey(dropId)) return;
            Drop drop = new Drop
            {
                DropId = dropId, MainId = mainId, SubId = subId, Count = count, Money = money,
                OwnerChaNum = ownerChaNum, OwnerPartyId = ownerPartyId, Grade = grade,
            };
            drop.Root = Build(drop, position);
            drops[dropId] = drop;
        }

        /// <summary>
        /// Takes one back off the ground. When the player took it, it flies to the player first;
        /// otherwise it just goes. <paramref name="takerChaNum"/> zero = no known taker.
        /// </summary>
        public void Remove(int dropId, int takerChaNum = 0)
        {
            if (!drops.TryGetValue(dropId, out Drop drop)) return;
            // The entry goes first, so a flying drop can no longer be found by the nearest-drop
            // searches or tapped by id.
            drops.Remove(dropId);
            if (drop.Root == null) return;
            // Only the local player's own pickups fly. A zero taker, another character, or no
            // known player transform makes the drop vanish at once.
            if (takerChaNum != 0 && takerChaNum == GameSession.ChaNum && player != null)
            {
                StartCoroutine(FlyToTaker(drop.Root, player));
                return;
            }
            Destroy(drop.Root);
        }

        /// <summary>
        /// Flies a taken drop to its taker: the name goes at once, the rest arcs up to the taker's
        /// chest while shrinking to a fifth of its size, and is destroyed on arrival.
        /// </summary>
        IEnumerator FlyToTaker(GameObject root, Transform taker)
        {
            foreach (TextMesh text in root.GetComponentsInChildren<TextMesh>())
            {
                Destroy(text.gameObject);
            }
            Vector3 from = root.transform.position;
            Vector3 scale = root.transform.localScale;
            float chest = 33f;
            // The arc peaks halfway through the flight at a quarter of the starting distance. For
            // a drop 40 units from the chest point, it rises 10 units above the straight path.
            float arc = Vector3.Distance(from, taker.position + Vector3.up * chest) * 0.25f;
            for (float t = 0f; t < FlightSeconds; t += Time.deltaTime)
            {
                // The drop or the taker can be destroyed during the flight. Unity's null test also
                // catches destroyed objects.
                if (root == null || taker == null) yield break;
                float progress = Mathf.Clamp01(t / FlightSeconds);
                Vector3 to = taker.position + Vector3.up * chest;
                // Squaring the progress makes the drop start slowly and speed up toward the taker.
                // The target is re-read every frame, so the drop follows a moving taker.
                Vector3 at = Vector3.Lerp(from, to, progress * progress);
                at.y += Mathf.Sin(progress * Mathf.PI) * arc;
                root.transform.position = at;
                root.transform.localScale = scale * Mathf.Lerp(1f, 0.2f, progress);
                yield return null;
            }
            if (root != null) Destroy(root);
        }

        /// <summary>
        /// Every drop the player may take within <paramref name="maxRange"/> of a point, measured flat.
        /// </summary>
        public void DropsWithin(Vector3 from, float maxRange, List<int> into)
        {
            into.Clear();
            float rangeSq = maxRange * maxRange;
            foreach (Drop drop in drops.Values)
            {
                if (drop.Root == null) continue;
                // Zero means unowned. A drop tied to a character or to a party must match the
                // player for each of these that is set.
                if (drop.OwnerChaNum != 0 && drop.OwnerChaNum != GameSession.ChaNum) continue;
                if (drop.OwnerPartyId != 0 && drop.OwnerPartyId != RanPartyClient.PartyId) continue;
                Vector3 delta = drop.Root.transform.position - from;
                // Height is ignored, so range is measured on the ground plane only.
                delta.y = 0f;
                if (delta.sqrMagnitude <= rangeSq) into.Add(drop.DropId);
            }
        }

        /// <summary>
        /// The nearest drop the player may take - unowned, the player's own, or the party's -
        /// within <paramref name="maxRange"/>, measured flat. 0 when there is none.
        /// </summary>
        public int NearestDrop(Vector3 from, float maxRange, out Vector3 at)
        {
            at = Vector3.zero;
            int nearestId = 0;
            float nearestSq = maxRange * maxRange;
            foreach (Drop drop in drops.Values)
            {
                if (drop.Root == null) continue;
                if (drop.OwnerChaNum != 0 && drop.OwnerChaNum != GameSession.ChaNum) continue;
                if (drop.OwnerPartyId != 0 && drop.OwnerPartyId != RanPartyClient.PartyId) continue;
                Vector3 delta = drop.Root.transform.position - from;
                delta.y = 0f;
                float sq = delta.sqrMagnitude;
                // The comparison is strict and starts from maxRange squared, so a drop exactly at
                // maxRange is not chosen, while DropsWithin includes it. On equal distances the
                // first drop in dictionary order is kept.
                if (sq >= nearestSq) continue;
                nearestSq = sq;
                nearestId = drop.DropId;
                at = drop.Root.transform.position;
            }
            return nearestId;
        }

        /// <summary>
        /// The nearest dropped item the pet will pick up, by the pet's pickup flags. 0 when the
        /// flags are empty or nothing in range qualifies.
        /// </summary>
        public int NearestDropForPet(int petFlags, Vector3 from, float maxRange, out Vector3 at)
        {
            at = Vector3.zero;
            int nearestId = 0;
            float nearestSq = maxRange * maxRange;
            // Empty flags return before any drop is looked at.
            if (petFlags == 0) return 0;
            foreach (Drop drop in drops.Values)
            {
                if (drop.Root == null) continue;
                if (drop.OwnerChaNum != 0 && drop.OwnerChaNum != GameSession.ChaNum) continue;
                if (drop.OwnerPartyId != 0 && drop.OwnerPartyId != RanPartyClient.PartyId) continue;
                if (!PetMayTake(petFlags, drop)) continue;
                Vector3 delta = drop.Root.transform.position - from;
                delta.y = 0f;
                float sq = delta.sqrMagnitude;
                if (sq >= nearestSq) continue;
                nearestSq = sq;
                nearestId = drop.DropId;
                at = drop.Root.transform.position;
            }
            return nearestId;
        }

        const int TypeCure = 2;
        const int TypeGrinding = 6;
        const int TypeMaterials = 55;
        const int TypeReleaseCure = -1088;
        const int LevelHigh = 1;

        /// <summary>
        /// The pet's pickup flags against one dropped item.
        /// </summary>
        static bool PetMayTake(int petFlags, Drop drop)
        {
            // Money is taken with either bit 0x01 or bit 0x08. No item-table lookup is done for
            // money.
            if (drop.Money > 0) return (petFlags & 0x01) != 0 || (petFlags & 0x08) != 0;
            RanItemTable.Item item = RanItemTable.Get(drop.MainId, drop.SubId);
            // No item-table row: nothing to decide by.
            if (item == null) return false;
            // A question item answers only to 0x20. Even bit 0x01 does not take it, because this
            // returns first.
            if (item.IsQuestionItem) return (petFlags & 0x20) != 0;
            // Bit 0x01 takes any other item that has a table row.
            if ((petFlags & 0x01) != 0) return true;
            if ((petFlags & 0x02) != 0 && item.Level == LevelHigh) return true;
            if ((petFlags & 0x04) != 0 && (item.TypeId == TypeCure || item.TypeId == TypeReleaseCure)) return true;
            if ((petFlags & 0x10) != 0 && (item.TypeId == TypeGrinding || item.TypeId == TypeMaterials)) return true;
            if ((petFlags & 0x40) != 0 && item.TypeId == TypeMaterials) return true;
            return false;
        }

        public void Clear()
        {
            foreach (Drop drop in drops.Values)
            {
                if (drop.Root != null) Destroy(drop.Root);
            }
            drops.Clear();
        }

        /// <summary>
        /// Puts a drop's root onto any ground under it, so the box is not buried or hovering.
        /// </summary>
        static Vector3 SnapToGround(Vector3 p)
        {
            // The ray starts 60 units above and reaches 200 down, so only ground on layer 8 within
            // 140 units below the point counts. On a miss the point is returned unchanged.
            if (Physics.Raycast(p + Vector3.up * 60f, Vector3.down, out RaycastHit hit, 200f, 1 << 8))
            {
                return new Vector3(p.x, hit.point.y + 0.5f, p.z);
            }
            return p;
        }

        GameObject Build(Drop drop, Vector3 position)
        {
            var go = new GameObject("Drop" + drop.DropId);
            go.transform.SetParent(transform, false);
            go.transform.position = SnapToGround(position);
            go.layer = DropLayer;

            // The field effect first, so the name floats above it.
            SpawnFieldEffect(drop, go.transform);

            BuildLabel(drop, go.transform);

            // A generous trigger around the name, so a tap finds the drop and the player can
            // still walk through it.
            var sphere = go.AddComponent<SphereCollider>();
            // The sphere is centred at the name's hover height, with a radius of 9, so a tap near
            // the name finds it.
            sphere.center = new Vector3(0f, Hover, 0f);
            sphere.radius = 9f;
            sphere.isTrigger = true;

            var tag = go.AddComponent<RanGroundDropTag>();
            tag.DropId = drop.DropId;
            return go;
        }

        /// <summary>
        /// The model key for an item's Field string, or null when the item has none: the file name
        /// of a .x or .mxf model, lower-cased and without folder or extension.
        /// </summary>
        public static string DropModelKey(string field)
        {
            if (string.IsNullOrEmpty(field)) return null;
            string key = field.Trim().ToLowerInvariant();
            // The test looks for a substring, so ".x" or ".mxf" anywhere in the string is enough.
            if (!key.Contains(".x") && !key.Contains(".mxf")) return null;
            key = key.Replace('\\', '/');
            key = key.Substring(key.LastIndexOf('/') + 1);
            int dot = key.LastIndexOf('.');
            // For example, "Data\Item\Sword.X" gives "sword". A name with no dot, or whose only
            // dot is the first character, is kept whole.
            return dot <= 0 ? key : key.Substring(0, dot);
        }

        /// <summary>Money_1.X / Money_2.X / Money_3.X.</summary>
        public static readonly string[] MoneyMeshes = { "Money_1.X", "Money_2.X", "Money_3.X" };

        static readonly HashSet<string> missingLogged = new HashSet<string>();

        /// <summary>
        /// The drop's ground model (money by its amount, an item by its Field file), lifted by
        /// <see cref="MeshLift"/> and dimmed. A model not in the content is logged once and skipped.
        /// </summary>
        void SpawnFieldEffect(Drop drop, Transform parent)
        {
            string key = drop.Money > 0
                ? DropModelKey(MoneyMeshes[drop.Money < 1000 ? 0 : drop.Money < 100000 ? 1 : 2])
                : DropModelKey(RanItemTable.Get(drop.MainId, drop.SubId)?.FieldFile);
            if (key == null) return;
            GameObject prefab = RanMapBundles.Load<GameObject>(DropModelFolder + "/" + key);
            if (prefab == null)
            {
                if (missingLogged.Add(key)) Debug.LogWarning("[drops] no drop model " + DropModelFolder + "/" + key);
                return;
            }
            GameObject fx = Instantiate(prefab, parent, false);
            fx.transform.localPosition = new Vector3(0f, MeshLift, 0f);
            DimFieldEffect(fx);
        }

        /// <summary>
        /// Darkens a field effect's particle start colours and material colours by <see cref="DropGlow"/>.
        /// </summary>
        static void DimFieldEffect(GameObject fx)
        {
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                ParticleSystem.MinMaxGradient g = m.startColor;
                // Only single-colour start colours are dimmed. Gradient and random modes are left
                // as they are, and alpha is kept.
                if (g.mode == ParticleSystemGradientMode.Color)
                {
                    Color c = g.color;
                    g.color = new Color(c.r * DropGlow, c.g * DropGlow, c.b * DropGlow, c.a);
                    m.startColor = g;
                }
            }
            // Trail and line renderers carry their colour in materials, not particle colours.
            foreach (Renderer r in fx.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials returns per-renderer copies, so only this effect is darkened
                // and the shared assets are not.
                foreach (Material m in r.materials)
                {
                    if (m == null || !m.HasProperty("_Color")) continue;
                    Color c = m.color;
                    m.color = new Color(c.r * DropGlow, c.g * DropGlow, c.b * DropGlow, c.a);
                }
            }
        }

        static readonly System.Comparison<Label> NearFirst = (a, b) =>
        {
            int byDistance = a.FromPlayer.CompareTo(b.FromPlayer);
            // Ties on distance fall back to the drop id, so equally distant names keep the same
            // order from frame to frame even though List.Sort is not stable.
            return byDistance != 0 ? byDistance : a.DropId.CompareTo(b.DropId);
        };

        void BuildLabel(Drop drop, Transform parent)
        {
            // One plate quad and one TextMesh, billboarded every frame.
            var plate = GameObject.CreatePrimitive(PrimitiveType.Quad);
            plate.name = "Plate";
            plate.transform.SetParent(parent, false);
            // The quad's own collider is removed, so the tap raycast reaches the drop's sphere
            // rather than the plate.
            Object.Destroy(plate.GetComponent<Collider>());
            var renderer = plate.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = PlateMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            var go = new GameObject("Name", typeof(TextMesh));
            go.transform.SetParent(parent, false);
            TextMesh mesh = go.GetComponent<TextMesh>();
            RanWorldText.ApplyGameFont(mesh);
            mesh.text = LabelFor(drop);
            mesh.color = ColourFor(drop);
            mesh.anchor = TextAnchor.MiddleCenter;
            mesh.alignment = TextAlignment.Center;
            mesh.fontSize = 48;
            mesh.characterSize = 0.06f;
            var text = go.GetComponent<MeshRenderer>();
            text.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            text.receiveShadows = false;
            // The text must read over the plate.
            text.sortingOrder = 1;

            // The bounds are read right after the text is set. An empty or unmeasured text gets
            // 0.3 per character, so 10 characters give 3.0.
            float textWidth = text.bounds.size.x;
            if (textWidth <= 0.01f) textWidth = (mesh.text?.Length ?? 1) * 0.3f;
            labels.Add(new Label
            {
                Plate = plate.transform,
                Text = go.transform,
                Mesh = mesh,
                TextWidth = textWidth,
                DropId = drop.DropId
            });
        }

        static Material PlateMaterial()
        {
            if (plateMaterial != null) return plateMaterial;
            // One plate material, created once and shared by every drop. It is black at 65 percent
            // opacity.
            plateMaterial = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));
            plateMaterial.color = new Color(0f, 0f, 0f, 0.65f);
            return plateMaterial;
        }

        /// <summary>
        /// A drop's name with its count: money as its amount, an unknown item as its ids.
        /// </summary>
        static string LabelFor(Drop drop)
        {
            // "N0" adds group separators in the current culture, so 12345 shows as "12,345" in
            // English cultures.
            if (drop.Money > 0) return drop.Money.ToString("N0");
            RanItemTable.Item item = RanItemTable.Get(drop.MainId, drop.SubId);
            if (item == null) return $"({drop.MainId},{drop.SubId})";
            string name = RanItemCustom.GradedName(item.Name, drop.Grade);
            // A count of one or less shows the bare name. For example, three of an item show as
            // "name x3".
            return drop.Count > 1 ? $"{name} x{drop.Count}" : name;
        }

        /// <summary>The name's colour: money's own, else the item's rank colour.</summary>
        static Color ColourFor(Drop drop)
        {
            if (drop.Money > 0) return RanItemColors.Money;
            RanItemTable.Item item = RanItemTable.Get(drop.MainId, drop.SubId);
            return item != null ? RanItemColors.Rank(item.Level) : RanItemColors.Default;
        }

        void Update()
        {
            // With no drops there are no labels to turn and no taps to handle.
            if (drops.Count == 0) return;
            if (worldCamera == null) worldCamera = Camera.main;
            if (worldCamera == null) return;
            BillboardLabels();

            if (!RanPointerGesture.TapReleasedThisFrame(out Vector2 point, out bool hitUi)) return;
            // A tap on the UI is not a tap on the world.
            if (hitUi || RanPointerGesture.IsOverUI(point)) return;

            // A mask of 1 is layer 0, which is DropLayer. Triggers are included, because the
            // drop's tap sphere is a trigger.
            if (!Physics.Raycast(worldCamera.ScreenPointToRay(point), out RaycastHit hit, 10000f, 1, QueryTriggerInteraction.Collide))
                return;
            RanGroundDropTag tag = hit.collider.GetComponent<RanGroundDropTag>();
            if (tag == null) return;

            // A fresh click on something takes the attack target back.
            Object.FindAnyObjectByType<CombatController>()?.CancelReservation();

            // The drop may be refused here with a notice, and no pickup request is sent.
            if (RanQBoxOption.BlocksPickup(tag.DropId, out string notice))
            {
                RanHudMobile.Instance?.ShowNotice(notice);
                return;
            }

            WorldNet.Instance?.SendPickupItem(tag.DropId);
        }

        /// <summary>
        /// Turns every name to face the camera at a constant on-screen height and notes where it
        /// lands on screen.
        /// </summary>
        void BillboardLabels()
        {
            Quaternion facing = worldCamera.transform.rotation;
            Vector3 cameraPosition = worldCamera.transform.position;
            Vector3 lookForward = worldCamera.transform.forward;
            bool ortho = worldCamera.orthographic;
            // Floored at one so a zero screen height never divides by zero below.
            float perPixel = UnityEngine.Mathf.Max(1, Screen.height);
            float wpUnit = ortho ? worldCamera.orthographicSize * 2f / perPixel : 0f;
            // One pixel's world height at a given depth is 2 * depth * this value. With a 60
            // degree field of view, a 900 pixel screen and depth 100: 2 * 100 * 0.577 / 900 =
            // about 0.128 world units per pixel.
            float tanHalfFov = !ortho
                ? UnityEngine.Mathf.Tan(worldCamera.fieldOfView * 0.5f * UnityEngine.Mathf.Deg2Rad) / perPixel
                : 0f;
            // A name is 26 pixels tall on a 900 pixel screen and scales with the screen, held
            // between 13 and 26. At 600 pixels it gets 17.3; at 1080 it would get 31.2 but is
            // capped at 26.
            float drawnPixels = UnityEngine.Mathf.Clamp(perPixel * (LabelPixels / 900f),
                LabelPixelsMin, LabelPixels);

            // Walks backwards so that RemoveAt does not skip the next entry. Labels whose drop was
            // destroyed by Remove, Clear or a pickup flight are pruned here, because nothing else
            // takes them out of the list.
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                Label label = labels[i];
                if (label.Text == null || label.Plate == null)
                {
                    labels.RemoveAt(i);
                    continue;
                }
                float depth = UnityEngine.Vector3.Dot(label.Text.position - cameraPosition, lookForward);
                // A name at or behind the camera plane would get a zero or negative scale, so
                // depth is held at one or more.
                if (depth < 1f) depth = 1f;
                float worldPerPixel = ortho
                    ? wpUnit
                    : 2f * depth * tanHalfFov;
                // World height of the name at its depth. With 26 pixels at 0.128 per pixel this is
                // about 3.33 units, and the scale below is 3.33 / 0.288 = about 11.6.
                float nocopy = drawnPixels * worldPerPixel;
                label.Text.rotation = facing;
                label.Text.localPosition = new Vector3(0f,
                    Hover + nocopy * 0.9f, 0f);
                label.Text.localScale = Vector3.one * (nocopy / DesignLabelHeight);
                label.BasePos = label.Text.position;
                label.Depth = depth;
                label.WorldPerPixel = worldPerPixel;

                float plateWidth = label.TextWidth + nocopy * 0.35f;
                // Half the plate's width and height in screen pixels, converted back from world
                // units with this frame's pixel size.
                label.HalfW = plateWidth * 0.5f / worldPerPixel;
                label.HalfH = drawnPixels * 1.15f * 0.5f;

                Vector3 screenPoint = worldCamera.WorldToScreenPoint(label.BasePos);
                // This only tests that the point is in front of the camera. The x and y may still
                // lie off the screen.
                label.OnScreen = screenPoint.z > 0f;
                label.Screen = new Vector2(screenPoint.x, screenPoint.y);
            }

            PickLabelsToShow();
            PlaceLabels(facing);
        }

        /// <summary>
        /// Stands each shown name's plate just behind it, sized to the name.
        /// </summary>
        void PlaceLabels(Quaternion facing)
        {
            for (int i = 0; i < labels.Count; i++)
            {
                Label label = labels[i];
                if (label.Text == null || label.Plate == null || !label.Shown) continue;
                float height = label.Text.localScale.y * DesignLabelHeight;
                label.Plate.rotation = facing;
                // Pushed 0.05 units along the camera's forward, which puts the plate just behind
                // the name.
                label.Plate.position = label.Text.position + facing * new Vector3(0f, 0f, 0.05f);
                label.Plate.localScale = new Vector3(label.TextWidth + height * FlightSeconds, height * 1.15f, 1f);
            }
        }

        /// <summary>
        /// Shows the labels that are on screen and within range of the player, at most
        /// <see cref="MaxLabelsShown"/> of them, nearest first.
        /// </summary>
        void PickLabelsToShow()
        {
            Transform player = RanSkillEffects.Instance != null ? RanSkillEffects.Instance.PlayerTransform : null;
            // Without a known player, distance is measured from the camera.
            Vector3 playerPos = player != null ? player.position : worldCamera.transform.position;
            shown.Clear();
            for (int i = 0; i < labels.Count; i++)
            {
                Label label = labels[i];
                if (label.Text == null) continue;
                label.FromPlayer = UnityEngine.Vector3.Distance(label.BasePos, playerPos);
                label.Shown = label.OnScreen && label.FromPlayer <= LabelRange;
                if (label.Shown) shown.Add(label);
            }
            // Sorting happens only when there are more than ten candidates. Everything past the
            // ten nearest is hidden.
            if (shown.Count > MaxLabelsShown)
            {
                shown.Sort(NearFirst);
                for (int i = MaxLabelsShown; i < shown.Count; i++) shown[i].Shown = false;
            }

            // Only touch SetActive when the state actually changes.
            for (int i = 0; i < labels.Count; i++)
            {
                Label label = labels[i];
                if (label.Text == null) continue;
                if (label.Mesh != null && label.Mesh.gameObject.activeSelf != label.Shown)
                    label.Mesh.gameObject.SetActive(label.Shown);
                if (label.Plate != null && label.Plate.gameObject.activeSelf != label.Shown)
                    label.Plate.gameObject.SetActive(label.Shown);
            }
        }

        sealed class Drop
        {
            public int DropId;
            public int MainId;
            public int SubId;
            public int Count;
            public int Money;
            public int OwnerChaNum;
            public int OwnerPartyId;
            public byte Grade;
            public GameObject Root;
        }

        sealed class Label
        {
            public Transform Plate;
            public Transform Text;
            public TextMesh Mesh;
            public float TextWidth;
            /// <summary>Screen position this frame.</summary>
            public Vector2 Screen;
            public float HalfW;
            public float HalfH;
            public float Depth;
            public bool OnScreen;
            public float WorldPerPixel;
            /// <summary>The label's own world position, captured when it is billboarded.</summary>
            public UnityEngine.Vector3 BasePos;
            public int DropId;
            public float FromPlayer;
            public bool Shown = true;
        }
    }

    /// <summary>
    /// Carries a dropped item's id on its collider, so a tap can tell which drop it hit.
    /// </summary>
    public sealed class RanGroundDropTag : MonoBehaviour
    {
        public int DropId;
    }
}
