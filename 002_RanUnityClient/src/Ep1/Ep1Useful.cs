using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using RanUnityClient.World.CharEffects;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
	/// <summary>
	/// The one wall-clock every EP1 age / time-left read goes through. Server times arrive as
	/// unix SECONDS, and UTC keeps the digits identical whatever the player's timezone is.
	///
	/// Falls back to plain UtcNow until the server has spoken.
	/// </summary>
	public static class Ep1ServerClock
	{
		private static double offsetMs;

		public static bool Synced { get; private set; }

		public static void Sync(long serverUnixSeconds)
		{
			// Anything under a second is login latency, not clock skew.
			double localMs = (DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
			// Example: server says 1000 s while local reads 998.2 s, so the offset is +1800 ms; at
			// 999.4 s it would be +600 ms and zeroed below.
			offsetMs = serverUnixSeconds * 1000.0 - localMs;
			// Only applied on a sync; until then offsetMs stays 0 and UtcNow is local UTC.
			if (Math.Abs(offsetMs) < 1000.0)
				offsetMs = 0;
			Synced = true;
		}

		public static DateTime UtcNow => DateTime.UtcNow.AddMilliseconds(offsetMs);
		/// <summary>
		/// Floored, so 12.9 s past a boundary still reads as 12.
		/// </summary>
		public static long UnixNow => (long)Math.Floor((UtcNow - DateTime.UnixEpoch).TotalSeconds);
		public static double UnixNowPrecise => (UtcNow - DateTime.UnixEpoch).TotalSeconds;

		/// Server date boundaries are UTC+7. A UTC midnight check would desync by 7 hours.
		public static DateTime ThaiNow => UtcNow.AddHours(7);
	}

	/// <summary>
	/// Item cooldowns as the server reports them.
	///
	/// CoolType 0 keys by item id, CoolType 1 by item TYPE (all potions share one cooldown).
	/// The client never computes `Cool` — it only reads the remainder back.
	/// </summary>
	public static class Ep1ItemCool
	{
		private struct Row
		{
			public long Use;
			public long Cool;
		}

		private static readonly Dictionary<uint, Row> byId = new Dictionary<uint, Row>();
		private static readonly Dictionary<uint, Row> byType = new Dictionary<uint, Row>();
		private static float lastBlockNoticeAt = -10f;

		public const int CoolItemId = 0;
		public const int CoolItemType = 1;

		/// Fired after any write (lobby/update). Inventory rows watch it to refresh their dimming
		/// without waiting for the next Update() tick.
		public static event Action Changed;

		public static void Clear()
		{
			byId.Clear();
			byType.Clear();
			Changed?.Invoke();
		}

		private static void Put(int coolType, uint coolId, long use, long cool)
		{
			(coolType == CoolItemType ? byType : byId)[coolId] = new Row { Use = use, Cool = cool };
		}

		internal static void ReadLobby(ref Ep1Wire.Reader r)
		{
			// uint count and one cool type, then per row <uint,uint,int64,int64>.
			uint count = r.U32();
			// One cool type covers every row in the batch.
			int coolType = r.I32();
			for (uint n = 0; n < count && !r.Short; n++)
			{
				// Leading uint of each row is read only to keep the cursor aligned.
				r.U32();
				uint id = r.U32();
				long use = r.I64();
				long cool = r.I64();
				// A row cut off by a short buffer is dropped, and the loop stops there; rows
				// already stored stay.
				if (!r.Short)
					Put(coolType, id, use, cool);
			}
			// Fires even for an empty list, so watchers also refresh after a lobby that cleared
			// nothing.
			Changed?.Invoke();
		}

		internal static void ReadUpdate(ref Ep1Wire.Reader r)
		{
			// <uint,uint,int64,int64,int32> — the cool type comes last.
			r.U32();
			uint id = r.U32();
			long use = r.I64();
			long cool = r.I64();
			int type = r.I32();
			// A truncated update writes nothing and raises no event.
			if (r.Short)
				return;
			Put(type, id, use, cool);
			Changed?.Invoke();
		}

		private static bool Lookup(int mid, int sid, int typeId, out Row best)
		{
			best = default;
			bool found = false;
			// The id key packs mid into the low 16 bits and sid into the high 16, so mid 3, sid 5
			// gives 0x00050003; ids outside 0..65535 lose their high bits.
			uint key = (uint)(mid & 0xffff | ((sid & 0xffff) << 16));
			if (byId.TryGetValue(key, out Row byItem))
			{
				best = byItem;
				found = true;
			}
			// A negative typeId skips the type table, so unknown items are checked by id alone.
			if (typeId >= 0 && byType.TryGetValue((uint)typeId, out Row byKind))
			{
				// The cooldown that ENDS last wins — a fresh potion is blocked even if a healthier
				// one was just used.
				if (!found || byKind.Cool > best.Cool)
				{
					best = byKind;
					found = true;
				}
			}
			return found;
		}

		/// Remaining seconds until `Cool` (server unix seconds). 0 = not cooling.
		public static float SecondsLeft(int mid, int sid, int typeId)
		{
			// Most players have nothing in the map, and everything below then short-circuits to
			// "not cooling".
			if (byId.Count == 0 && byType.Count == 0)
				return 0;
			if (!Lookup(mid, sid, typeId, out Row row))
				return 0;
			double secs = row.Cool - Ep1ServerClock.UnixNowPrecise;
			return secs > 0 ? (float)secs : 0;
		}

		/// 0..1 remaining fraction for the sweep overlay. The denominator is the Use→Cool span.
		public static float Fraction(int mid, int sid, int typeId, out float secondsLeft)
		{
			secondsLeft = 0;
			if (byId.Count == 0 && byType.Count == 0)
				return 0;
			if (!Lookup(mid, sid, typeId, out Row row))
				return 0;
			double left = row.Cool - Ep1ServerClock.UnixNowPrecise;
			if (left <= 0)
				return 0;
			secondsLeft = (float)left;
			// Use 100, Cool 130, now 115 gives left 15 over total 30, so 0.5. The floor of 1 keeps
			// a Use at or past Cool from dividing by zero.
			double total = Math.Max(1, row.Cool - row.Use);
			return Mathf.Clamp01((float)(left / total));
		}

		public static float SecondsLeft(GameSession.OwnedItem owned)
		{
			RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
			// An item missing from the table passes -1 and is matched by id only.
			return SecondsLeft(owned.MainId, owned.SubId, def != null ? def.TypeId : -1);
		}

		/// EP1 text `ITEM_COOLTIME`, filled with the item name.
		public static string CoolTimeText(int mid, int sid)
		{
			RanItemTable.Item def = RanItemTable.Get(mid, sid);
			// Falls back to "mid/sid", e.g. "12/3", when the item is not in the table.
			string name = def?.Name ?? $"{mid}/{sid}";
			return RanItemCustom.Printf(RanGameText.Get("ITEM_COOLTIME"), name);
		}

		/// True = still cooling and the use must NOT be sent.
		public static bool BlocksUse(int mid, int sid)
		{
			RanItemTable.Item def = RanItemTable.Get(mid, sid);
			// Half a second or less left counts as free, so the use goes through.
			if (SecondsLeft(mid, sid, def != null ? def.TypeId : -1) <= 0.5f)
				return false;

			// Throttled so a held USE key cannot stack a toast every frame.
			if (Time.unscaledTime - lastBlockNoticeAt >= 1f)
			{
				lastBlockNoticeAt = Time.unscaledTime;
				RanHudMobile.Instance?.ShowNotice(CoolTimeText(mid, sid));
			}
			return true;
		}
	}

	/// <summary>
	/// The map-gate level/entry check: the player has to LEAVE the current map.
	///
	/// Auto-sends at 0 so the player is never stranded on the "you may not pass" screen.
	/// </summary>
	public sealed class Ep1MapRequireWindow : Ep1ListWindow
	{
		public enum Check { LevelUp, EntryFail }

		public const float WaitSeconds = 5f;

		private static Ep1MapRequireWindow instance;
		private Check check;
		private float leftTime;
		private bool sent;
		private int lastShown = -1;

		protected override string Title => RanGameWord.GetOrNull("MAP_REQUIRE_CHECK", 0) ?? Tr.Pick("เงื่อนไขแผนที่", "Map requirement");
		protected override float Width => 360f;
		protected override float Height => 200f;
		protected override float HeaderH => 140f;
		protected override float FooterH => 48f;
		protected override bool IsDraggable => false;

		public static void Open(Check kind)
		{
			var w = Ensure(ref instance);
			if (w == null)
			{
				// Headless: nothing to decide, so the request has to leave NOW or the player is
				// stranded behind a gate the server thinks they already left.
				SendFor(kind);
				return;
			}
			w.check = kind;
			// A reopen restarts the full wait and clears sent, so a second gate after a send works
			// again.
			w.leftTime = WaitSeconds;
			w.lastShown = -1;
			w.sent = false;
			w.Show();
			w.Redraw();
		}

		protected override void BuildExtra()
		{
			Header.alignment = TextAnchor.MiddleCenter;
			Header.horizontalOverflow = HorizontalWrapMode.Wrap;
			Header.verticalOverflow = VerticalWrapMode.Truncate;

			Button(Footer, "mapreq_ok", (RowWidth - 140f) * 0.5f, 0f, 140f, FooterH - 8f,
				RanGameWord.Get("GAMBLE_OKCANCEL", 0), BtnBlue, SendNow);
			// Closing the window by any route sends too, so the player cannot dismiss the gate
			// without leaving.
			Closed += SendNow;
		}

		private void Update()
		{
			if (!IsOpen || sent)
				return;
			// Unscaled so a paused or slowed game still reaches the auto-send.
			leftTime -= Time.unscaledDeltaTime;
			if (leftTime <= 0)
			{
				SendNow();
				return;
			}
			Redraw();
		}

		private void Redraw()
		{
			// The seconds have to be printed here or the countdown is invisible.
			int shown = Mathf.FloorToInt(Mathf.Max(0f, leftTime)) + 1;
			// The header string is rebuilt only when the whole second changes, not every frame.
			if (shown == lastShown)
				return;
			lastShown = shown;

			string msg = RanGameText.Get(check == Check.LevelUp ? "LEVELUP_MAP_REQUIRE_MSG" : "REGEN_ENTRY_FAIL");
			msg = msg.Replace("\r\n", "\n");
			Header.text = $"{msg}\n\n{shown}{RanGameWord.Get("WAITSERVER_TIMELEFT_UNIT", 0)}";
		}

		/// Idempotent: a double send can mean two warps to the same spot.
		private void SendNow()
		{
			if (sent)
				return;
			// Set before SendFor and Hide, so a re-entry through Closed returns at once and only
			// one request leaves per Open.
			sent = true;
			SendFor(check);
			if (IsOpen)
				Hide();
		}

		private static void SendFor(Check kind)
		{
			// School start map by default; a pending rebirth's start map and gate ride instead
			// when there is one.
			int school = Mathf.Clamp(GameSession.School, 0, SchoolStartMap.Length - 1);
			int id = SchoolStartMap[school];
			uint gate = 0;
			if (kind == Check.LevelUp && RanDeathClient.Pending != null)
			{
				id = RanDeathClient.Pending.StartMap;
				// A negative pending gate is sent as 0.
				gate = (uint)Mathf.Max(0, RanDeathClient.Pending.StartGate);
			}
			Ep1Gaps1.SendMustLeaveMap(id, 0, gate);
		}

		// Index = school.
		private static readonly int[] SchoolStartMap = { 0, 4, 7 };
	}

	/// <summary>
	/// The "land affect" block: the safe-zone flag plus the active land effects of the player's
	/// current place, joined into one label. Hidden when there is nothing to show.
	/// </summary>
	public sealed class Ep1LandEffectHud : MonoBehaviour
	{
		private const float W = 300f;
		private const float H = 22f;

		private static Ep1LandEffectHud instance;
		private RectTransform root;
		private Image back;
		private Text label;

		public static void Ensure()
		{
			// Safe to call repeatedly; an existing strip only refreshes.
			if (instance != null)
			{
				instance.Refresh();
				return;
			}
			Transform parent = RanHudWindows.Instance != null ? RanHudWindows.Instance.Canvas : null;
			// No strip is created until both the canvas and the mobile HUD exist; a later Ensure
			// will build it.
			if (parent == null || RanHudMobile.Instance == null)
				return;
			var host = new GameObject("Ep1LandEffectHud", typeof(RectTransform));
			host.transform.SetParent(parent, false);
			instance = host.AddComponent<Ep1LandEffectHud>();
			instance.Build();
		}

		private void Build()
		{
			float scale = RanHudMobile.Instance != null ? RanHudMobile.Instance.HudScale : 1f;
			root = (RectTransform)transform;
			root.anchorMin = root.anchorMax = root.pivot = RanHudLayout.AnchorOf("landEffect");
			root.anchoredPosition = RanHudLayout.Pos("landEffect") * scale;
			root.sizeDelta = new Vector2(W, H) * scale;

			back = gameObject.AddComponent<Image>();
			back.color = new Color(0.05f, 0.20f, 0.12f, 0.8f);
			back.raycastTarget = false;

			var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
			go.transform.SetParent(root, false);
			var rt = (RectTransform)go.transform;
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.offsetMin = new Vector2(6f, 0f);
			rt.offsetMax = new Vector2(-6f, 0f);
			label = go.GetComponent<Text>();
			label.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 16);
			label.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * scale));
			label.alignment = TextAnchor.MiddleCenter;
			label.color = new Color(0.82f, 1f, 0.86f);
			label.horizontalOverflow = HorizontalWrapMode.Overflow;
			label.raycastTarget = false;

			RanHudMobile.RegisterLate(root, "landEffect", "ผลพื้นที่/เขตปลอดภัย");
			Ep1Gaps1.LandChanged += Refresh;
			RanLanguage.Changed += Refresh;
			Refresh();
		}

		private void OnDestroy()
		{
			// The events are static, so without this a destroyed strip would still be called.
			Ep1Gaps1.LandChanged -= Refresh;
			RanLanguage.Changed -= Refresh;
			if (instance == this)
				instance = null;
		}

		private void Refresh()
		{
			if (label == null)
				return;

			var parts = new List<string>();

			bool safe = Ep1Gaps1.SelfInSafeZone;
			if (safe)
				parts.Add(Tr.Pick("เขตปลอดภัย", "Safe zone"));

			foreach (Ep1Gaps1.LandEffect e in Ep1Gaps1.MyLand)
			{
				if (!e.IsUse)
					continue;

				string shown = Ep1Gaps1.LandEffectText(e);
				// Equal texts from several effects appear once.
				if (!parts.Contains(shown))
					parts.Add(shown);
			}

			bool any = parts.Count > 0;
			// Hidden when there is neither a safe zone nor a shown effect.
			if (gameObject.activeSelf != any)
				gameObject.SetActive(any);

			// Joined in ONE label rather than five — they are short and all answer the same "why".
			label.text = string.Join("  ·  ", parts);
			// The safe-zone green matches the colour set in Build.
			back.color = safe ? new Color(0.05f, 0.20f, 0.12f, 0.8f) : RanUnityClient.UI.Ep1Theme.A(RanUnityClient.UI.Ep1Theme.Panel, 0.8f);
		}
	}

	/// <summary>
	/// A 62% black radial fill over an inventory icon whose cooldown is running, with the time
	/// left as text. One overlay per icon.
	/// </summary>
	public sealed class Ep1CoolOverlay : MonoBehaviour
	{
		private Image shade;
		private Text secs;
		private int mid = -1;
		private int sid = -1;
		private int typeId = -1;
		private int lastSec = -1;

		public static void Bind(Image icon, int mainId, int subId)
		{
			if (icon == null)
				return;
			var c = icon.GetComponent<Ep1CoolOverlay>();
			// A negative main id unbinds; a missing overlay is not created just to stay empty.
			if (mainId < 0)
			{
				// No row: free a prior item's overlay instead of playing it over a new one.
				if (c != null)
					c.Set(-1, -1, -1);
				return;
			}
			if (c == null)
				c = icon.gameObject.AddComponent<Ep1CoolOverlay>();
			RanItemTable.Item def = RanItemTable.Get(mainId, subId);
			c.Set(mainId, subId, def != null ? def.TypeId : -1);
		}

		private void Set(int m, int s, int t)
		{
			mid = m;
			sid = s;
			typeId = t;
			// Reset so the seconds text is rewritten for the new item even if the count matches.
			lastSec = -1;
			Tick();
		}

		private void Build()
		{
			var go = new GameObject("CoolShade", typeof(RectTransform), typeof(Image));
			go.transform.SetParent(transform, false);
			var rt = (RectTransform)go.transform;
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.offsetMin = rt.offsetMax = Vector2.zero;
			shade = go.GetComponent<Image>();
			shade.color = new Color(0f, 0f, 0f, 0.62f);
			shade.type = Image.Type.Filled;
			shade.fillMethod = Image.FillMethod.Radial360;
			shade.fillOrigin = (int)Image.Origin360.Top;
			shade.fillClockwise = false;
			shade.raycastTarget = false;

			var tgo = new GameObject("CoolSecs", typeof(RectTransform), typeof(Text));
			tgo.transform.SetParent(transform, false);
			var trt = (RectTransform)tgo.transform;
			trt.anchorMin = Vector2.zero;
			trt.anchorMax = Vector2.one;
			trt.offsetMin = trt.offsetMax = Vector2.zero;
			secs = tgo.GetComponent<Text>();
			secs.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 16);
			secs.alignment = TextAnchor.MiddleCenter;
			secs.color = Color.white;
			secs.resizeTextForBestFit = true;
			secs.resizeTextMinSize = 8;
			secs.resizeTextMaxSize = 22;
			secs.raycastTarget = false;
			tgo.AddComponent<UnityEngine.UI.Outline>().effectColor = new Color(0f, 0f, 0f, 0.9f);
		}

		private void Update()
		{
			Tick();
		}

		private void Tick()
		{
			float left = 0f;
			float frac = mid >= 0 ? Ep1ItemCool.Fraction(mid, sid, typeId, out left) : 0f;

			bool coolingNow = frac > 0f;
			if (!coolingNow && shade == null)
				return; // Nothing to draw and nothing was ever drawn — cost stays near zero.

			// Built lazily on the first cooling tick; icons that never cool get no child objects.
			if (shade == null)
				Build();
			if (shade.gameObject.activeSelf != coolingNow)
			{
				shade.gameObject.SetActive(coolingNow);
				secs.gameObject.SetActive(coolingNow);
			}
			if (!coolingNow)
				return;

			shade.fillAmount = frac;
			// Rounded up, so 0.3 s left shows 1; 75 shows "1:15", 59 shows "59".
			int whole = Mathf.CeilToInt(left);
			if (whole != lastSec)
			{
				lastSec = whole;
				secs.text = whole >= 60 ? $"{whole / 60}:{whole % 60:00}" : whole.ToString();
			}
		}
	}

	public sealed class Ep1ItemPreviewWindow : Ep1ListWindow
	{
		protected override string Title => RanGameWord.GetOrNull("ITEMPREVIEW_TITLE", 0) ?? Tr.Pick("ตัวอย่างไอเทม", "Item preview");
		protected override float Width => 380f;
		protected override float Height => 520f;
		protected override float HeaderH => 30f;
		protected override float FooterH => 50f;

		private static Ep1ItemPreviewWindow instance;
		private RanInventoryPreview3D preview;
		private Text slotsText;

		/// Only items with a suit slot 0..6 can be previewed.
		public static bool CanPreview(RanItemTable.Item item)
		{
			return item != null && item.SuitSlot >= 0 && item.SuitSlot <= 6;
		}

		public static void Open(GameSession.OwnedItem owned)
		{
			RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
			if (!CanPreview(def))
				return;
			if (!Ep7FeatureState.Guard("item_preview"))
				return;

			Ep1ItemPreviewWindow w = Ensure(ref instance);
			if (w == null)
				return;
			w.Show();
			w.Dress(owned, def);
		}

		protected override void BuildExtra()
		{
			float viewH = LayoutH - HeaderH - FooterH - 74f;
			RectTransform view = Place(Body, "PreviewView", new Vector4(8f, HeaderH + 2f, RowWidth, viewH));
			var raw = view.gameObject.AddComponent<RawImage>();
			raw.raycastTarget = false;
			raw.color = Color.white;

			preview = RanInventoryPreview3D.Create(raw);

			// When the feature flag goes off, an open preview closes itself.
			Ep7FeatureState.Changed += (key, on) =>
			{
				if (!on && key == "item_preview" && instance != null && instance.IsOpen)
					instance.Hide();
			};

			slotsText = Label(Body, 8f, HeaderH + 4f + viewH, RowWidth, 66f, string.Empty, TextDim, 11);
			slotsText.horizontalOverflow = HorizontalWrapMode.Wrap;

			// Three buttons with two 8-unit gaps: a RowWidth of 364 gives 116 each.
			float half = (RowWidth - 16f) / 3f;
			Button(Footer, "prev_left", 0f, 0f, half, FooterH - 8f, "⟲", BtnGrey, () => preview?.Turn(-30f));
			Button(Footer, "prev_right", half + 8f, 0f, half, FooterH - 8f, "⟳", BtnGrey, () => preview?.Turn(30f));
			Button(Footer, "prev_close", (half + 8f) * 2f, 0f, half, FooterH - 8f,
				RanGameWord.Get("MODAL_BUTTON", 1), BtnBlue, Hide);
		}

		/// Nothing is sent to the server and nothing owned changes.
		private void Dress(GameSession.OwnedItem owned, RanItemTable.Item def)
		{
			Header.text = def.Name;

			// My real look as the base, then the candidate replaces exactly its own slot.
			var (head, headC) = GameSession.LookAt(GameSession.HandSlot(5));
			var (ear, earC) = GameSession.LookAt(1);
			var (up, upC) = GameSession.LookAt(2);
			var (hand, handC) = GameSession.LookAt(4);
			var (foot, footC) = GameSession.LookAt(0);
			var (low, lowC) = GameSession.LookAt(3);

			var (put, putC) = owned.AppearanceId;
			// Suit slots 5 and 6 both land in the default branch and replace the head piece.
			switch (def.SuitSlot)
			{
				case 0:
					foot = put;
					footC = putC;
					break;
				case 1:
					ear = put;
					earC = putC;
					break;
				case 2:
					up = put;
					upC = putC;
					break;
				case 3:
					low = put;
					lowC = putC;
					break;
				case 4:
					hand = put;
					handC = putC;
					break;
				default:
					head = put;
					headC = putC;
					break;
			}

			preview?.SetAppearance(GameSession.Sex, GameSession.ClassIndex, GameSession.Face, GameSession.Hair,
				head, ear, up, hand, GameSession.HairColor, earC, upC, handC, headC, foot, footC, low, lowC);

			// Only the slots actually equipped get a row.
			var listing = new StringBuilder();
			void Line(int labelWord, int mainId, int subId)
			{
				// A slot whose ids are both zero or negative is treated as empty; ids with no
				// table entry are skipped too.
				if (mainId <= 0 && subId <= 0)
					return;
				RanItemTable.Item piece = RanItemTable.Get(mainId, subId);
				if (piece == null)
					return;
				string tag = RanGameWord.GetOrNull("ITEMPREVIEW_TEXTBOX", labelWord) ?? string.Empty;
				listing.Append(tag).Append(": ").Append(piece.Name).Append('\n');
			}
			Line(1, foot, footC);
			Line(2, ear, earC);
			Line(3, up, upC);
			Line(4, low, lowC);
			Line(5, hand, handC);
			Line(6, head, headC);
			slotsText.text = listing.ToString().TrimEnd('\n');
		}
	}

	/// <summary>
	/// The help window. The topic catalog lives in `Ep1Data/help_ep1.json`; tapping a topic
	/// opens its body directly under it, tapping again closes it.
	/// </summary>
	public sealed class Ep1HelpWindow : Ep1ListWindow
	{
		private sealed class Topic
		{
			public string Id;
			public string Title;
			public string Body;
			public int Level;
		}

		private static Ep1HelpWindow instance;
		private static List<Topic> topics;
		private string openId;

		protected override string Title => Tr.Pick("ช่วยเหลือ", "Help");
		protected override float Width => 460f;
		protected override float Height => 520f;
		protected override float HeaderH => 28f;

		public static void Open()
		{
			Ep1HelpWindow w = Ensure(ref instance);
			if (w == null)
				return;
			w.Show();
			w.Rebuild();
		}

		private static List<Topic> Load()
		{
			// Cached after the first call, including an empty list from a missing or malformed
			// asset; it is never reloaded.
			if (topics != null)
				return topics;
			topics = new List<Topic>();

			TextAsset asset = Resources.Load<TextAsset>("Ep1Data/help_ep1");
			if (asset == null)
				return topics;

			Dictionary<string, object> root = RanJson.Obj(RanJson.Parse(asset.text));
			if (root == null || !root.TryGetValue("topics", out object raw) || !(raw is List<object> list))
				return topics;

			foreach (object item in list)
			{
				Dictionary<string, object> o = RanJson.Obj(item);
				if (o == null)
					continue;
				topics.Add(new Topic
				{
					Id = o.TryGetValue("id", out object i) ? i as string : null,
					Title = o.TryGetValue("title", out object t) ? t as string ?? string.Empty : string.Empty,
					Body = o.TryGetValue("body", out object b) ? b as string ?? string.Empty : string.Empty,
					Level = o.TryGetValue("level", out object l) ? Convert.ToInt32(l) : 1,
				});
			}
			return topics;
		}

		private void Rebuild()
		{
			ClearRows();
			List<Topic> src = Load();
			Header.text = src.Count == 0 ? Tr.Pick("ไม่มีข้อมูลช่วยเหลือ", "No help data") : Tr.Pick("แตะหัวข้อเพื่ออ่าน", "Tap a topic to read it");

			foreach (Topic t in src)
			{
				Topic captured = t;
				bool head = t.Level == 0;
				RectTransform row = AddRow(head ? 30f : 26f, out Image bg);
				bg.color = head ? RanUnityClient.UI.Ep1Theme.Raised
					: openId == t.Id ? RowPicked
					: RowBack;
				Label(row, head ? 8f : 22f, 0f, RowWidth - 30f, head ? 30f : 26f,
					Tr.T(t.Title), head ? Color.white : TextOn, head ? 13 : 12, TextAnchor.MiddleLeft)
					.fontStyle = head ? FontStyle.Bold : FontStyle.Normal;

				RanHudButton pick = row.gameObject.AddComponent<RanHudButton>();
				pick.Id = "ep1_help_" + t.Id;
				pick.Init(bg);
				pick.Released += () =>
				{
					// Tapping the open topic closes it, tapping another moves the body there; only
					// one is open at a time.
					openId = openId == captured.Id ? null : captured.Id;
					// Every row is rebuilt so row colours and the body position follow openId.
					Rebuild();
				};

				// The body sits directly under the row it belongs to.
				if (openId == t.Id && !string.IsNullOrEmpty(t.Body))
				{
					RectTransform body = AddRow(40f, out Image panel);
					panel.color = RanUnityClient.UI.Ep1Theme.Deep;
					Text text = Label(body, 10f, 6f, RowWidth - 20f, 30f, Tr.T(t.Body), TextOn, 12);
					text.horizontalOverflow = HorizontalWrapMode.Wrap;
					text.verticalOverflow = VerticalWrapMode.Overflow;
					// Ask the Text its real wrapped height and feed it to the row.
					Canvas.ForceUpdateCanvases();
					// ForceUpdateCanvases above makes preferredHeight reflect this frame's
					// wrapping. It is in scaled units, so it is divided back out, padded by 14,
					// then rescaled: 60 at Scale 1.5 gives 54, a row of 81 and a text box of 63.
					float needed = text.preferredHeight / Mathf.Max(0.01f, Scale) + 14f;
					LayoutElement le = body.GetComponent<LayoutElement>();
					le.preferredHeight = le.minHeight = needed * Scale;
					text.rectTransform.sizeDelta = new Vector2(text.rectTransform.sizeDelta.x, (needed - 12f) * Scale);
				}
			}
		}
	}
}
