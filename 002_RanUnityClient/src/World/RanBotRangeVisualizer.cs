using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Draws the bot's hunting range as a closed circle around the local player,
    /// snapped to the ground under each point. Hidden while Whole Map is on.
    /// </summary>
    public sealed class RanBotRangeVisualizer : MonoBehaviour
    {
        /// <summary>
        /// 24 points put the vertices 15 degrees apart. The point buffer and the renderer's
        /// position count are both sized from this constant, so they always match.
        /// </summary>
        private const int SegmentCount = 24;
        private LineRenderer line;
        private Material lineMat;
        private bool keepVisibleWhileOpen;
        private float nextSampleTime;
        private int groundLayerMask;
        /// <summary>
        /// Reused for every rebuild so moving the circle allocates nothing; its length must equal
        /// positionCount for SetPositions.
        /// </summary>
        private readonly Vector3[] pointBuffer = new Vector3[SegmentCount];

        private float currentRadius = 300f;
        private float hideTimer = -1f;

        // Dirty tracking cache
        private Vector3 lastCenter = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        /// <summary>
        /// This and the MaxValue center make the first distance and radius checks fail, so the
        /// first throttled sample always rebuilds.
        /// </summary>
        private float lastRadius = -1f;

        // Muted coral red with 88% alpha
        private static readonly Color CircleColor = new Color(0.886f, 0.294f, 0.29f, 0.88f);

        public static RanBotRangeVisualizer Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoInit()
        {
            if (Instance == null)
            {
                GameObject go = new GameObject("BotRangeVisualizer");
                DontDestroyOnLoad(go);
                // AddComponent has already run Awake, which set Instance to this same component,
                // so this assignment only repeats it.
                Instance = go.AddComponent<RanBotRangeVisualizer>();
            }
        }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (Instance != this)
            {
                // A duplicate removes itself before it creates a renderer or material, so only the
                // first instance owns them.
                Destroy(gameObject);
                return;
            }

            // Cache layer mask: Raycast towards world geometry (excluding UI)
            groundLayerMask = Physics.DefaultRaycastLayers & ~LayerMask.GetMask("UI", "Ignore Raycast");
            SetupLineRenderer();
        }

        private void SetupLineRenderer()
        {
            line = gameObject.GetComponent<LineRenderer>();
            if (line == null)
            {
                line = gameObject.AddComponent<LineRenderer>();
            }

            // Shader.Find returns null when a shader is not in the build, so each fallback is
            // tried in turn.
            Shader sh = Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Color")
                ?? Shader.Find("Mobile/Particles/Alpha Blended")
                ?? Shader.Find("Standard");

            // A runtime material is not freed with the GameObject; OnDestroy releases it.
            lineMat = new Material(sh);
            lineMat.color = CircleColor;

            line.material = lineMat;
            line.useWorldSpace = true;
            line.loop = true; // Closed loop circle
            line.positionCount = SegmentCount;
            
            line.startWidth = 1.0f;
            line.endWidth = 1.0f;

            line.startColor = CircleColor;
            line.endColor = CircleColor;
            
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // The 90° X rotation with TransformZ alignment lays the ribbon flat, facing up.
            transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            line.alignment = LineAlignment.TransformZ;
            // Stays hidden until Show is called.
            line.enabled = false;
        }

        /// <summary>Shows the perimeter. If duration is not above 0, it remains active until Hide() is called.</summary>
        public void Show(float radius, float duration = -1f)
        {
            // Stored before the Whole Map check, so the radius is kept even when the circle stays
            // hidden.
            currentRadius = radius;

            // Recreate the renderer if it was lost
            if (line == null)
            {
                SetupLineRenderer();
            }

            // Whole Map has no perimeter to show
            if (RanBotSettings.WholeMap)
            {
                Hide();
                return;
            }

            line.enabled = true;

            // A positive duration starts a countdown that may hide the circle. Otherwise the timer
            // is parked at -1, which never counts down.
            if (duration > 0f)
            {
                hideTimer = duration;
                keepVisibleWhileOpen = false;
            }
            else
            {
                hideTimer = -1f;
                keepVisibleWhileOpen = true;
            }

            // Instantly update geometry so it appears the exact moment window opens
            ForceUpdateGeometry();
        }

        /// <summary>Hides the perimeter renderer immediately.</summary>
        public void Hide()
        {
            if (line != null)
            {
                line.enabled = false;
            }
            keepVisibleWhileOpen = false;
            hideTimer = -1f;
        }

        /// <summary>Hides the renderer at once if the bot is not running, otherwise after three seconds.</summary>
        public void HideIfNotRunning()
        {
            if (!RanBotSettings.Running)
            {
                Hide();
            }
            else
            {
                // The three-second countdown only takes effect because the keep-open flag is
                // cleared here.
                hideTimer = 3f;
                keepVisibleWhileOpen = false;
            }
        }

        private void LateUpdate()
        {
            // Nothing ticks while hidden, including the hide countdown.
            if (line == null || !line.enabled) return;

            // Update hideTimer status
            if (hideTimer > 0f)
            {
                hideTimer -= Time.deltaTime;
                if (hideTimer <= 0f && !keepVisibleWhileOpen)
                {
                    line.enabled = false;
                    return;
                }
            }

            // Immediate Whole Map override support
            if (RanBotSettings.WholeMap)
            {
                line.enabled = false;
                return;
            }

            // Follow the player, sampled every 0.2 s
            if (Time.time < nextSampleTime) return;
            // Samples at most five times a second.
            nextSampleTime = Time.time + 0.2f;

            Vector3 center = GetCenter();
            float radius = currentRadius;

            // Rebuild geometry only if player moved >20cm or radius changed
            if ((center - lastCenter).sqrMagnitude > 0.04f || Mathf.Abs(radius - lastRadius) > 0.1f)
            {
                // 0.04 is 0.2 squared, compared against sqrMagnitude to avoid a square root.
                UpdateCircleGeometry(center, radius);
            }
        }

        /// <summary>
        /// Falls back to the main camera, then to the world origin, when there is no local player.
        /// </summary>
        private Vector3 GetCenter()
        {
            Transform me = PlayerMovement.LocalPlayer != null ? PlayerMovement.LocalPlayer.transform : null;
            if (me != null) return me.position;
            Camera cam = Camera.main;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        /// <summary>Sets positions immediately bypassing throttle.</summary>
        private void ForceUpdateGeometry()
        {
            Vector3 center = GetCenter();
            float radius = currentRadius;
            UpdateCircleGeometry(center, radius);
        }

        /// <summary>Positions the circle's points, each snapped to the ground below it.</summary>
        private void UpdateCircleGeometry(Vector3 center, float radius)
        {
            if (line == null) return;

            lastCenter = center;
            lastRadius = radius;

            // 2π / 24 ≈ 0.2618 rad, which is 15 degrees.
            float angleStep = 2f * Mathf.PI / SegmentCount;

            for (int i = 0; i < SegmentCount; i++)
            {
                float angle = i * angleStep;
                // Ground plane x/z coordinate system properly calculates horizontal offsets
                float offsetX = Mathf.Sin(angle) * radius;
                // Angle 0 gives (0, +radius), so the points start on +Z and turn toward +X.
                float offsetZ = Mathf.Cos(angle) * radius;

                // The ray starts 20 units above the player and reaches 50 units, so it finds
                // ground from 20 above to 30 below. Anything outside that band falls back to the
                // player's height.
                Vector3 pt = new Vector3(center.x + offsetX, center.y, center.z + offsetZ);

                // Cast downwards from above to hit ground
                if (Physics.Raycast(new Vector3(pt.x, center.y + 20f, pt.z), Vector3.down, out RaycastHit hit, 50f, groundLayerMask, QueryTriggerInteraction.Ignore))
                {
                    pt.y = hit.point.y + 0.18f; // Hover 18cm above collider floor directly under boundary
                }
                else
                {
                    pt.y = center.y + 0.18f; // Fallback to the center's height
                }

                pointBuffer[i] = pt;
            }

            line.SetPositions(pointBuffer);
        }

        private void OnDestroy()
        {
            // Destroys only the material this component created.
            if (lineMat != null)
            {
                Destroy(lineMat);
            }
        }
    }
}
