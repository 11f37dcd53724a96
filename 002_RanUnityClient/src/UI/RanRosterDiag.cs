/*
 * Builds a plain-text report on the character-select models, device, GPU, shaders, asset bundles,
 * storage and recent errors, logs it as an error, and shows it on a full-screen overlay panel with
 * a close button. Check is the entry point: it counts models that carry a mesh with vertices,
 * decides whether the report should be shown, then runs Build and Show. The static open field
 * links Show to the close button, so only one panel exists at a time. Build is public and can also
 * be called alone to get the text and the log entry without any panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
	/// <summary>Show what is actually on the character-select stage when a model cannot be built.</summary>
	public static class RanRosterDiag
	{
		/// <summary>
		/// Root of the panel now on screen; Show sets it and the close button clears it, and while
		/// it is non-null Check does nothing.
		/// </summary>
		static GameObject open;

		/// <summary>Run after the roster fill settles.</summary>
		public static void Check(List<GameObject> models, int expected)
		{
			// No expected characters means nothing to diagnose, and an open panel blocks a second
			// one until it is closed.
			if (expected <= 0 || open != null)
				return;
			int visible = 0;
			foreach (GameObject model in models)
				if (model != null && HasMesh(model))
					visible++;
			// a healthy roster shows it only to GM accounts; a roster with no visible model shows it to anyone.
			if (visible > 0 && !World.RanOuterState.IsGm)
				return;
			// A failure while gathering or drawing the report is logged and swallowed, so the
			// character-select flow carries on.
			try
			{
				Show(Build(models, expected));
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
			}
		}

		/// <summary>
		/// True when any renderer under m, inactive ones included, has a skinned or filtered mesh
		/// with at least one vertex; other renderer types never count, and a model with no
		/// renderers gives false.
		/// </summary>
		static bool HasMesh(GameObject m)
		{
			foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true))
			{
				SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
				if (smr != null && smr.sharedMesh != null && smr.sharedMesh.vertexCount > 0)
					return true;
				if (r is MeshRenderer)
				{
					MeshFilter mf = r.GetComponent<MeshFilter>();
					if (mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0)
						return true;
				}
			}
			return false;
		}

		/// <summary>Everything worth diagnosing: what is wrong with the build, named.</summary>
		public static string Build(List<GameObject> models, int expected)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// The header compares the expected count with the number of model slots passed in,
			// then adds app and page settings, device, GPU and three texture-format support flags.
			sb.AppendLine(string.Format("[roster-diag] ตัวละคร {0} ตัว ประกอบได้ {1} ไม่มีตัวไหนมีเมช", expected, models.Count));
			sb.AppendLine(string.Format("app {0} build {1} mode {2} split {3}",
				Application.version, World.RanPage.BuildId, World.RanPage.ContentMode, World.RanPage.SplitLayout));
			sb.AppendLine(SystemInfo.deviceModel + " / " + SystemInfo.operatingSystem);
			sb.AppendLine(string.Format("GPU {0} {1} {2}",
				SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceType, SystemInfo.graphicsDeviceVersion));
			sb.AppendLine(string.Format("ASTC6x6 {0} ETC2 {1} DXT1 {2}",
				SystemInfo.SupportsTextureFormat(TextureFormat.ASTC_6x6),
				SystemInfo.SupportsTextureFormat(TextureFormat.ETC2_RGBA8),
				SystemInfo.SupportsTextureFormat(TextureFormat.DXT1)));

			// Each shader is reported as NULL when Shader.Find does not find it, UNSUPPORTED when
			// it is found but not supported here, otherwise ok.
			Shader urp = Shader.Find("Universal Render Pipeline/Lit");
			Shader build = Shader.Find("RAN/CharacterPiece");
			sb.AppendLine(string.Format("shader URP/Lit {0} · RAN/CharacterPiece {1} · gm {2} · visibleModels {3}",
				urp == null ? "NULL" : urp.isSupported ? "ok" : "UNSUPPORTED",
				build == null ? "NULL" : build.isSupported ? "ok" : "UNSUPPORTED",
				World.RanOuterState.IsGm, models.FindAll(m => m != null && HasMesh(m)).Count));

			// Counts every loaded asset bundle and, separately, those whose name begins with gold.
			int n = 0;
			int gold = 0;
			foreach (AssetBundle b in AssetBundle.GetAllLoadedAssetBundles())
			{
				n++;
				if (b.name.StartsWith("gold")) gold++;
			}
			sb.AppendLine(string.Format("bundles เปิดอยู่ {0} (gold {1}) goldKnown {2}",
				n, gold, World.RanLazyContent.GoldKnown));
			sb.AppendLine("free " + FreeMb() + " MB  cache " + CacheInfo());

			// Detail covers only the first two model slots; a null slot gets a one-line note
			// instead.
			for (int i = 0; i < models.Count && i < 2; i++)
			{
				GameObject m = models[i];
				if (m == null)
				{
					sb.AppendLine(string.Format("#{0}: model NULL", i));
					continue;
				}
				Renderer[] rs = m.GetComponentsInChildren<Renderer>(true);
				sb.Append(string.Format("#{0} {1}: renderers {2}", i, m.name, rs.Length));
				int k = 0;
				foreach (Renderer r in rs)
				{
					// k is tested before it is incremented, so values 0 through 5 pass and the
					// seventh renderer sees 6 and stops the loop: at most six renderers per model.
					if (k++ >= 6) break;
					sb.Append(Describe(r, m.transform));
				}
				sb.AppendLine();
			}
			sb.AppendLine("---- errors ล่าสุด ----");
			sb.Append(World.RanErrorTap.Dump(12));
			string text = sb.ToString();
			// The same text goes to the log, so it is recorded even if the panel is never seen.
			Debug.LogError(text);
			return text;
		}

		static string Describe(Renderer r, Transform root)
		{
			Mesh mesh;
			SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
			// A skinned renderer supplies its own mesh; any other renderer falls back to a
			// MeshFilter on the same object, so mesh stays null when there is none.
			mesh = smr != null ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
			Material mat = r.sharedMaterial;
			Texture2D tex = mat != null ? mat.mainTexture as Texture2D : null;
			string s = string.Format(" | {0}: mesh {1} mat {2} tex {3} en {4}/{5} vis {6} layer {7} bounds {8:F1}/{9:F1}",
				r.name,
				mesh == null ? "NULL" : mesh.vertexCount + "v sub" + mesh.subMeshCount,
				mat == null ? "NULL" : mat.shader == null ? "noshader" : mat.shader.name
					+ (mat.shader.isSupported ? "" : "(UNSUP)") + " kw[" + string.Join(",", mat.shaderKeywords) + "]"
					+ " rq" + mat.renderQueue,
				tex == null ? "NULL" : tex.width + "x" + tex.height + " " + tex.format,
				r.enabled, r.gameObject.activeInHierarchy, r.isVisible, r.gameObject.layer,
				r.bounds.center, r.bounds.size);
			// Skinned renderers add bone count, root bone and local bounds size; bones prints -1
			// for a null array, which sets it apart from an empty array's 0.
			if (smr != null)
				s += string.Format(" bones {0} root {1} lb {2:F1}",
					smr.bones != null ? smr.bones.Length : -1,
					smr.rootBone != null ? smr.rootBone.name : "null",
					smr.localBounds.size);
			return s;
		}

		static string FreeMb()
		{
			try
			{
				// Integer division truncates to whole megabytes, e.g. 1,610,612,736 free bytes /
				// 1,048,576 gives 1536; any exception from the drive query yields ?.
				long free = new System.IO.DriveInfo(Application.persistentDataPath).AvailableFreeSpace / (1024L * 1024L);
				return free.ToString();
			}
			catch (Exception) { return "?"; }
		}

		static string CacheInfo()
		{
			try
			{
				// Reports the writable cache's used and maximum space in whole megabytes plus its
				// ready flag, or ? if reading them throws.
				Cache c = Caching.currentCacheForWriting;
				return string.Format("{0} MB used / max {1} MB ready {2}",
					c.spaceOccupied / (1024L * 1024L), c.maximumAvailableStorageSpace / (1024L * 1024L), c.ready);
			}
			catch (Exception) { return "?"; }
		}

		static void Show(string text)
		{
			// The panel survives scene loads and stays until its close button destroys it.
			GameObject root = new GameObject("RanRosterDiag", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
			UnityEngine.Object.DontDestroyOnLoad(root);
			open = root;

			Canvas canvas = root.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			// Order 31500 draws the panel above the typing-preview canvas at 31000 and any overlay
			// with a lower order.
			canvas.sortingOrder = 31500;

			CanvasScaler scaler = root.GetComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(1280f, 720f);
			scaler.matchWidthOrHeight = 0.5f;

			GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
			panel.transform.SetParent(root.transform, false);
			RectTransform pr = (RectTransform)panel.transform;
			pr.anchorMin = new Vector2(0.02f, 0.08f);
			pr.anchorMax = new Vector2(0.98f, 0.97f);
			pr.offsetMin = pr.offsetMax = Vector2.zero;
			panel.GetComponent<Image>().color = new Color(0.08f, 0.02f, 0.02f, 0.94f);

			Font font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 12);

			GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
			textGo.transform.SetParent(panel.transform, false);
			RectTransform tr = (RectTransform)textGo.transform;
			tr.anchorMin = Vector2.zero;
			tr.anchorMax = Vector2.one;
			// The 48-unit bottom inset keeps the text clear of the close button, which sits 8
			// units up and is 34 tall, so its top is at 42.
			tr.offsetMin = new Vector2(12f, 48f);
			tr.offsetMax = new Vector2(-12f, -10f);
			Text body = textGo.GetComponent<Text>();
			body.font = font;
			body.fontSize = 13;
			body.color = Color.white;
			body.alignment = TextAnchor.UpperLeft;
			body.horizontalOverflow = HorizontalWrapMode.Wrap;
			// Text taller than the panel is cut off rather than spilling past it.
			body.verticalOverflow = VerticalWrapMode.Truncate;
			body.text = Tr.T("ตัวละครไม่แสดง - ช่วยถ่ายรูปหน้านี้ส่งให้ทีมงาน") + "\n" + text;

			GameObject close = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button));
			close.transform.SetParent(panel.transform, false);
			RectTransform cr = (RectTransform)close.transform;
			cr.anchorMin = new Vector2(0.5f, 0f);
			cr.anchorMax = new Vector2(0.5f, 0f);
			cr.pivot = new Vector2(0.5f, 0f);
			cr.anchoredPosition = new Vector2(0f, 8f);
			cr.sizeDelta = new Vector2(220f, 34f);
			close.GetComponent<Image>().color = new Color(0.6f, 0.15f, 0.12f, 1f);
			// Closing destroys the whole canvas and clears open, which lets a later Check show a
			// new panel.
			close.GetComponent<Button>().onClick.AddListener(() =>
			{
				UnityEngine.Object.Destroy(root);
				open = null;
			});

			GameObject labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
			labelGo.transform.SetParent(close.transform, false);
			RectTransform lr = (RectTransform)labelGo.transform;
			lr.anchorMin = Vector2.zero;
			lr.anchorMax = Vector2.one;
			lr.offsetMin = lr.offsetMax = Vector2.zero;
			Text label = labelGo.GetComponent<Text>();
			label.font = font;
			label.fontSize = 16;
			label.color = Color.white;
			label.alignment = TextAnchor.MiddleCenter;
			label.text = Tr.T("ปิด");
		}
	}
}
