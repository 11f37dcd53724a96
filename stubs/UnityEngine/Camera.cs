// Engine stand-in (not Unity): cameras with the engine's perspective and orthographic projection arithmetic; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_cameras = new List<Camera>();
        float? m_aspect;
        Matrix4x4? m_projection, m_worldToCamera, m_culling;

        void Awake() { if (!s_cameras.Contains(this)) s_cameras.Add(this); }
        void OnDestroy() => s_cameras.Remove(this);

        static IEnumerable<Camera> Live()
        {
            s_cameras.RemoveAll(c => !c);
            foreach (var c in s_cameras.ToArray()) if (c.isActiveAndEnabled) yield return c;
        }
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in Live()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera[] allCameras => new List<Camera>(Live()).ToArray();
        public static int allCamerasCount => new List<Camera>(Live()).Count;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>The viewport in normalized screen coordinates.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get
            {
                float w = TargetWidth, h = TargetHeight;
                float x0 = Mathf.Clamp01(rect.x), y0 = Mathf.Clamp01(rect.y), x1 = Mathf.Clamp01(rect.x + rect.width), y1 = Mathf.Clamp01(rect.y + rect.height);
                return new Rect(x0 * w, y0 * h, (x1 - x0) * w, (y1 - y0) * h);
            }
            set
            {
                float w = TargetWidth, h = TargetHeight;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }
        public int pixelWidth => (int)Math.Round(pixelRect.width);
        public int pixelHeight => (int)Math.Round(pixelRect.height);
        public float aspect
        {
            get => m_aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_aspect = value;
        }

        // ---- matrices ----
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_projection.HasValue) return m_projection.Value;
                return orthographic
                    ? Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                    : Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => m_projection = value;
        }
        /// <summary>World to camera space: the camera looks down its -z, as the engine's camera space has it.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
            set => m_worldToCamera = value;
        }
        /// <summary>
        /// This is private in this stub, unlike Unity, where cameraToWorldMatrix is a public
        /// property.
        /// </summary>
        Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 cullingMatrix { get => m_culling ?? projectionMatrix * worldToCameraMatrix; set => m_culling = value; }

        static Matrix4x4 Perspective(float fov, float aspect, float near, float far)
        {
            float f = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad * 0.5f);
            var m = new Matrix4x4();
            m.m00 = f / aspect; m.m11 = f;
            m.m22 = (far + near) / (near - far); m.m23 = 2f * far * near / (near - far);
            m.m32 = -1f;
            return m;
        }
        static Matrix4x4 Ortho(float l, float r, float b, float t, float near, float far)
        {
            var m = Matrix4x4.identity;
            m.m00 = 2f / (r - l); m.m03 = -(r + l) / (r - l);
            m.m11 = 2f / (t - b); m.m13 = -(t + b) / (t - b);
            m.m22 = -2f / (far - near); m.m23 = -(far + near) / (far - near);
            return m;
        }
        static Vector4 Mul(Matrix4x4 m, Vector3 p, float w) => new Vector4(
            m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03 * w,
            m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13 * w,
            m.m20 * p.x + m.m21 * p.y + m.m22 * p.z + m.m23 * w,
            m.m30 * p.x + m.m31 * p.y + m.m32 * p.z + m.m33 * w);

        // ---- points: world, viewport (0..1 over the camera's rect), screen (pixels) ----
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = Mul(projectionMatrix, view, 1f);
            float w = clip.w == 0f ? 1e-7f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }
        /// <summary>The point on the line through that viewport point at camera depth z (distance along the camera's forward).</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var inv = projectionMatrix.inverse;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            var a = Unproject(inv, nx, ny, -1f);
            var b = Unproject(inv, nx, ny, 1f);
            float dz = b.z - a.z;
            float t = Math.Abs(dz) < 1e-12f ? 0f : (-position.z - a.z) / dz;
            return cameraToWorldMatrix.MultiplyPoint3x4(a + (b - a) * t);
        }
        static Vector3 Unproject(Matrix4x4 inv, float x, float y, float z)
        {
            var v = Mul(inv, new Vector3(x, y, z), 1f);
            return new Vector3(v.x, v.y, v.z) / (v.w == 0f ? 1e-7f : v.w);
        }
        Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var pr = pixelRect;
            return new Vector3(pr.width == 0 ? 0 : (position.x - pr.x) / pr.width, pr.height == 0 ? 0 : (position.y - pr.y) / pr.height, position.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        /// <summary>A ray from the near plane through that viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            var inv = projectionMatrix.inverse;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            var c2w = cameraToWorldMatrix;
            var a = c2w.MultiplyPoint3x4(Unproject(inv, nx, ny, -1f));
            var b = c2w.MultiplyPoint3x4(Unproject(inv, nx, ny, 1f));
            return new Ray(a, (b - a).normalized);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// <summary>
        /// The body is empty in this stub, whereas Unity renders the camera into its target on this
        /// call.
        /// </summary>
        public void Render() { }
    }

    public static class GeometryUtility
    {
        /// <summary>The six planes of the camera's view (left, right, bottom, top, near, far), normals pointing in.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera) => CalculateFrustumPlanes(camera.cullingMatrix);
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 m)
        {
            var planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float s = i % 2 == 0 ? 1f : -1f;
                var n = new Vector3(m.m30 + s * m[row, 0], m.m31 + s * m[row, 1], m.m32 + s * m[row, 2]);
                float d = m.m33 + s * m[row, 3];
                float len = n.magnitude;
                planes[i] = new Plane(n / len, d / len);
            }
            return planes;
        }
        /// <summary>False only when the box lies wholly outside one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            var c = bounds.center; var e = bounds.extents;
            foreach (var p in planes)
            {
                var n = p.normal;
                float r = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (Vector3.Dot(n, c) + p.distance + r < 0f) return false;
            }
            return true;
        }
    }
}
