/*
 * Keeps the look of vehicles in step with the service: our own colours and accessory parts,
 * colours and parts remembered for peers, and who rides behind whom. Incoming replies and
 * broadcasts are parsed into temporary arrays first and committed only when the packet was long
 * enough, then the Changed event tells listeners to refresh. Our own colour and part arrays are
 * always overwritten in place, while peers get fresh arrays in private dictionaries keyed by
 * character number. A follower component moves each rider behind its driver every frame, and a
 * colour window edits a working copy of the colours that is sent only after a confirm dialog.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using static RanUnityClient.Network.NetMsgType;

// EP1 client: vehicle colours, accessory parts and passengers. The look of
// a vehicle is a 12-word colour vector and seven accessory slots
// (MainID/SubID pairs). Peers' colours and parts are remembered per
// character and cleared when the view is dropped.
namespace RanUnityClient.Ep1
{
public static class Ep1Vehicle
{
	public const int ColorSlots  = 12;
	public const int PartSlots   = 7;

	// Accessory suits are 12-18.
	public const int SuitSkin   = 12;
	/// <summary>
	/// Suits 13 to 16 and 18 are the lettered parts; PartName maps suit 13 to "Part A" and suit 18
	/// to "Part F".
	/// </summary>
	public const int SuitLast   = SuitSkin + PartSlots - 1;	// 18
	/// <summary>
	/// Suit 17 is slot 5 (17 - 12), the slot IsBikeWithSeat checks in PartMid.
	/// </summary>
	public const int SuitSeat   = 17;
	public const int KindBike = 0, KindCar = 1;

	// Colour feedback codes.
	public const int ColorFbNotColor = 4, ColorFbDone = 5;
	public const bool Passengers = false;

	/// <summary>
	/// Readonly and filled in place with Array.Copy by every writer, so anything holding a
	/// reference to these arrays sees each update.
	/// </summary>
	public static readonly ushort[] Colors = new ushort[ColorSlots];
	public static readonly int[] PartMid = new int[PartSlots];
	public static readonly int[] PartSid = new int[PartSlots];
	// passenger chaNum -> driver chaNum.
	internal static readonly Dictionary<int, int> Riders = new Dictionary<int, int>();
	/// <summary>
	/// Raised after every commit to colours, parts or rides; ClearView and Forget do not raise it.
	/// </summary>
	public static event Action Changed;

	// The spawn tail: colours, accessory pairs, NoAcc, the passenger flag
	// and the driver's chaNum.
	public const int SpawnTailBytes = ColorSlots * 2		// colours
		+ PartSlots * 8			// MainID/SubID pairs
		+ 1 + 1 + 4;			// NoAcc, passenger flag, driver chaNum

	/// <summary>A character's vehicle colours: our own, or those remembered for a peer.</summary>
	public static ushort[] ColorsOf(int chaNum)
		=> chaNum == GameSession.ChaNum ? Colors
			: remoteColors.TryGetValue(chaNum, out var c) ? c : null;

	public static bool NoAcc { get; private set; }
	public static int  SubType { get; private set; }
	public static int  MyDriver { get; private set; }
	public static int  MyPassenger { get; private set; }

	/// <summary>
	/// True for anything that is not a car, for an accessory-free or high-subtype vehicle, or when
	/// slot 5 (the pillion seat suit) holds a part.
	/// </summary>
	public static bool IsBikeWithSeat => RanVehicleClient.Type != KindCar
		|| NoAcc || SubType > 2 || PartMid[5] > 0;

	/// <summary>
	/// Layout from at: NoAcc byte, subtype byte, 12 little words of colour, then 7 MainID/SubID int
	/// pairs. Everything is read into locals so that a truncated packet returns before any shared
	/// state changes.
	/// </summary>
	internal static void ReadInfoTail(byte[] p, int at)
	{
		var r = new Ep1Wire.Reader(p, at);
		var noAcc = r.Bool();
		var subType = r.U8();
		var c = new ushort[ColorSlots];
		var mid = new int[PartSlots];
		var sid = new int[PartSlots];
		for (var i = 0; i < ColorSlots; i++) c[i] = r.U16();
		for (var i = 0; i < PartSlots; i++) { mid[i] = r.I32(); sid[i] = r.I32(); }
		if (r.Short) return;
		NoAcc = noAcc;
		SubType = subType;
		// In place: the look pipeline holds these arrays.
		Array.Copy(c, Colors, ColorSlots);
		Array.Copy(mid, PartMid, PartSlots);
		Array.Copy(sid, PartSid, PartSlots);
		Changed?.Invoke();
	}

	// ---------------- colours (client -> service) ----------------

	public static void SendColor(int kind, ushort[] colors)
	{
		// The writer is disposed at the end of the method, after Bytes() has been taken for Send.
		using var w = Ep1Wire.W();
		w.U8(kind);
		// A bike sends all 12 words, a car its first two.
		for (int i = 0, n = kind == KindBike ? ColorSlots : 2; i < n; i++)
			w.U16(i < colors.Length ? colors[i] : (ushort)0);
		Ep1Wire.Send(NET_MSG_VEHICLE_COLOR_REQ, w.Bytes());
	}

	/// <summary>
	/// The colour vector is copied even when the code is not "done", as long as all 12 words
	/// arrived; the message, the window close and Changed happen regardless of length.
	/// </summary>
	internal static void HandleColorFb(byte[] p)
	{
		var r = new Ep1Wire.Reader(p, 0);
		var kind = r.U8();
		var code = r.U8();
		var c = new ushort[ColorSlots];
		for (var i = 0; i < ColorSlots; i++) c[i] = r.U16();
		if (!r.Short) Array.Copy(c, Colors, ColorSlots);

		// 0 fail, 1 not a card, 2 no vehicle, 3 wrong kind, 4 not colour, 5 done.
		var keys = kind == Ep1Vehicle.KindBike ? BikeColorKeys : CarColorKeys;
		// The kind selects the bike or car key table, and the second argument marks the line as a
		// success only for code 5.
		Ep1Protocol.Say(Ep1Protocol.FbText(keys, code), code == ColorFbDone);
		Ep1VehicleColorWindow.OnFb(code == ColorFbDone);
		Changed?.Invoke();
	}

	/// <summary>
	/// A broadcast for our own character overwrites Colors in place, while a peer gets the new
	/// array stored as-is.
	/// </summary>
	internal static void HandleColorBrd(byte[] p)
	{
		var r = new Ep1Wire.Reader(p, 0);
		var cha = r.I32();
		var c = new ushort[ColorSlots];
		for (var i = 0; i < ColorSlots; i++) c[i] = r.U16();
		if (r.Short) return;
		if (cha == GameSession.ChaNum) Array.Copy(c, Colors, ColorSlots);
		else remoteColors[cha] = c;
		Changed?.Invoke();
	}

	// 5-5-5 bits: R, G, B.
	public static Color ToColor(ushort w)
		=> new Color(((w >> 10) & 31) / 31f, ((w >> 5) & 31) / 31f, (w & 31) / 31f);

	/// <summary>
	/// Each channel is clamped to 0..31 before packing, so a nudge from 30 by +4 becomes 31 rather
	/// than spilling into the next channel.
	/// </summary>
	public static ushort FromRgb(int r, int g, int b)
		=> (ushort)((Mathf.Clamp(r, 0, 31) << 10) | (Mathf.Clamp(g, 0, 31) << 5) | Mathf.Clamp(b, 0, 31));

	// ---------------- accessories (client <-> service) ----------------

	public static bool IsPartSuit(int suit) => suit >= SuitSkin && suit <= SuitLast;

	public static string PartName(int suit) => suit == SuitSkin ? Tr.Pick("สกิน", "Skin")
		: suit == SuitSeat ? Tr.Pick("เบาะซ้อน", "Pillion seat")
		: Tr.Pick($"ชิ้นส่วน {(char)('A' + suit - SuitSkin - 1)}", $"Part {(char)('A' + suit - SuitSkin - 1)}");

	/// <summary>
	/// Without an equipped vehicle nothing is sent; otherwise the request carries action 0, the
	/// suit byte and the bag item's Guid as a 64-bit value.
	/// </summary>
	public static void PutPart(GameSession.OwnedItem owned, int suit)
	{
		if (!RanVehicleClient.HasVehicle)
		{
			Ep1Protocol.Say(Tr.Pick("ไม่ได้สวมใส่ยานพาหนะ", "No vehicle equipped"), false);
			return;
		}
		// action 0: put
		Ep1Wire.Send(NET_MSG_VEHICLE_PART_REQ,
			Ep1Wire.W().U8(0).U8(suit).I64(owned.Guid));
	}

	// action 1: remove
	public static void RemovePart(int suit)
		=> Ep1Wire.Send(NET_MSG_VEHICLE_PART_REQ, Ep1Wire.W().U8(1).U8(suit));

	/// <summary>
	/// Reply header is action, code, suit and a holding flag; code 1 is the success path and only
	/// then is the slot updated.
	/// </summary>
	internal static void HandlePartFb(byte[] p)
	{
		var r = new Ep1Wire.Reader(p, 0);
		var act = r.U8();
		var code = r.U8();
		var suit = r.U8();
		var holding = r.U8();
		if (r.Short) return;
		// Suits outside 12..18 give a slot outside 0..6, which drops to the failure message path
		// below.
		var slot = suit - SuitSkin;

		// On success the reply carries the item record the slot now holds,
		// if any; an empty slot is cleared.
		if (code == 1 && slot >= 0 && slot < PartSlots)
		{
			var o = r.At;
			// Reading starts right after the four header bytes. When the flag is zero or the
			// record cannot be read, the slot becomes (0, 0).
			if (holding != 0 && WorldNet.TryReadItemRecord(p, ref o, -1, out var item))
			{ PartMid[slot] = item.MainId; PartSid[slot] = item.SubId; }
			else { PartMid[slot] = 0; PartSid[slot] = 0; }
			Changed?.Invoke();	// bike seat visibility also depends on PartMid[5]
			Ep1Protocol.Line(act == 0
				? Tr.Pick($"ใส่{PartName(suit)}ให้ยานพาหนะแล้ว", $"{PartName(suit)} fitted")
				: Tr.Pick($"ถอด{PartName(suit)}แล้ว", $"{PartName(suit)} removed"));
			return;
		}
		// Every non-success code, and a success with a suit outside the part range, ends here.
		Ep1Protocol.Say(Ep1Protocol.FbText(PartFbKeys, code), false);
	}

	/// <summary>
	/// The stored row is created on first use for that character and then updated one slot at a
	/// time; broadcasts with a suit outside 12..18 are ignored.
	/// </summary>
	internal static void HandlePartBrd(byte[] p)
	{
		var r = new Ep1Wire.Reader(p, 0);
		var cha = r.I32();
		// Holds the slot index, not the suit; suit 17 becomes 5.
		var suit = r.U8() - SuitSkin;		// suit = 12 + slot
		var mid = r.I32();
		var sid = r.I32();
		if (r.Short || suit < 0 || suit >= PartSlots) return;
		if (!remoteParts.TryGetValue(cha, out var row)) remoteParts[cha] = row = new (int, int)[PartSlots];
		row[suit] = (mid, sid);
		Changed?.Invoke();
	}

	internal static void OnAccessoryDelete(int slot)
	{
		// An hour-based part expired and the server removed it. Clear the
		// slot and refresh the bike visibility, which can depend on PartMid[5].
		if (slot < 0 || slot >= PartSlots) return;
		PartMid[slot] = 0; PartSid[slot] = 0;
		Changed?.Invoke();
		Ep1Protocol.Line(Tr.Pick(PartName(slot + SuitSkin) + "ของยานพาหนะหมดอายุและถูกถอดออก", "Vehicle " + PartName(slot + SuitSkin) + " expired and was removed"));
	}

	/// <summary>
	/// Only peers already known from a spawn tail or a part broadcast are touched; the slot is
	/// marked with MainID 0 and SubID -1.
	/// </summary>
	internal static void OnAccessoryDeleteBrd(int chaNum, int slot)
	{
		if (slot < 0 || slot >= PartSlots) return;
		if (!remoteParts.TryGetValue(chaNum, out var row)) return;
		row[slot] = (0, -1);
		Changed?.Invoke();
	}

	// ---------------- passengers ----------------

	public static void InvitePassenger(int targetChaNum) { }
	public static bool CanInvitePassenger => false;
	// action 1: cancel
	public static void CancelPassenger() => Ep1Wire.Send(NET_MSG_PASSENGER_REQ, Ep1Wire.W().U8(1));

	/// <summary>
	/// Only kind 1 is handled here. It removes the passenger's ride and clears whichever of
	/// MyDriver or MyPassenger refers to our character.
	/// </summary>
	internal static void OnPassengerFb(int kind, int value, int driver, int passenger)
	{
		if (kind != 1) return;
		Riders.Remove(passenger);
		if (passenger == GameSession.ChaNum) MyDriver = 0;
		if (driver == GameSession.ChaNum) MyPassenger = 0;
		Changed?.Invoke();
	}

	/// <summary>
	/// Layout is character, passenger flag, driver, one unused int, then the driver's position as
	/// three floats.
	/// </summary>
	internal static void HandlePassengerBrd(byte[] p)
	{
		var r = new Ep1Wire.Reader(p, 0);
		var cha = r.I32();
		var isPassenger = r.Bool();
		var driver = r.I32();
		r.I32();
		// Where the driver is.
		var x = r.F32(); var y = r.F32(); var z = r.F32();
		if (r.Short) return;
		// When we are the one getting on, our player is teleported to the driver's position once;
		// the follower then keeps it behind the driver.
		if (isPassenger && driver != 0)
		{
			Riders[cha] = driver;
			if (cha == GameSession.ChaNum) MyDriver = driver;
			if (driver == GameSession.ChaNum) MyPassenger = cha;
			Ep1PassengerFollow.Ensure();
			if (cha == GameSession.ChaNum && PlayerMovement.LocalPlayer != null)
				PlayerMovement.LocalPlayer.transform.position = new Vector3(x, y, z);
		}
		else
		{
			Riders.Remove(cha);
			if (cha == GameSession.ChaNum) MyDriver = 0;
			if (MyPassenger == cha) MyPassenger = 0;
		}
		Changed?.Invoke();
	}

	// The spawn tail described at SpawnTailBytes.
	internal static void ReadSpawnTail(int cha, byte[] p, int at)
	{
		// With 12 colours, 7 pairs and 6 trailing bytes the tail is 24 + 56 + 6 = 86 bytes, so a
		// buffer must reach at + 86 or the whole tail is skipped.
		if (p == null || at + SpawnTailBytes > p.Length) return;
		var colors = new ushort[ColorSlots];
		for (var i = 0; i < ColorSlots; i++) colors[i] = BitConverter.ToUInt16(p, at + i * 2);
		at += ColorSlots * 2;
		var parts = new (int, int)[PartSlots];
		for (var i = 0; i < PartSlots; i++)
			parts[i] = (BitConverter.ToInt32(p, at + i * 8), BitConverter.ToInt32(p, at + i * 8 + 4));
		at += PartSlots * 8;
		at++;					// NoAcc, unused here
		// This byte is the passenger flag; a peer not riding leaves any existing Riders entry
		// untouched.
		var driver = p[at] != 0;
		var driverChaNum = BitConverter.ToInt32(p, at + 1);
		// A spawn replaces the peer's whole colour and part arrays rather than merging slots.
		remoteColors[cha] = colors;
		remoteParts[cha] = parts;
		if (driver && driverChaNum != 0)
		{
			Riders[cha] = driverChaNum;
			Ep1PassengerFollow.Ensure();
		}
		Changed?.Invoke();
	}

	// Drops every remembered peer look and ride, keeping only the rides
	// that involve our own character.
	public static void ClearView()
	{
		// Our own rides are copied out first because the dictionary cannot be edited while it is
		// being enumerated.
		var keep = new List<KeyValuePair<int, int>>();
		foreach (var r in Riders)
			if (r.Key == GameSession.ChaNum || r.Value == GameSession.ChaNum) keep.Add(r);
		Riders.Clear();
		foreach (var k in keep) Riders[k.Key] = k.Value;
		remoteColors.Clear();
		remoteParts.Clear();
	}

	// Drops one peer's remembered look and ride.
	public static void Forget(int chaNum)
	{
		Riders.Remove(chaNum);
		remoteColors.Remove(chaNum);
		remoteParts.Remove(chaNum);
	}

	static readonly Dictionary<int, ushort[]> remoteColors = new Dictionary<int, ushort[]>();
	static readonly Dictionary<int, (int mid, int sid)[]> remoteParts = new Dictionary<int, (int, int)[]>();

	static readonly string[] BikeColorKeys = {
		"EMFB_BIKE_COLOR_FAIL", "EMFB_BIKE_COLOR_NOT_CARD", "EMFB_BIKE_COLOR_NOT_VEHICLE",
		"EMFB_BIKE_COLOR_NOT_BIKE", "EMFB_BIKE_COLOR_NOT_VEHICLE_COLOR", "EMFB_BIKE_COLOR_DONE" };
	static readonly string[] CarColorKeys = {
		"EMREQ_CHANGE_CAR_COLOR_FB_CHANGE_FAIL", "EMREQ_CHANGE_CAR_COLOR_FB_INVALID_CARD",
		"EMREQ_CHANGE_CAR_COLOR_FB_VEHICLE_INACTIVE", "EMREQ_CHANGE_CAR_COLOR_FB_VEHICLE_NOT_CAR",
		"EMREQ_CHANGE_CAR_COLOR_FB_VEHICLE_NOT_COLOR", "EMREQ_CHANGE_CAR_COLOR_FB_CHANGE_DONE" };
	static readonly string[] PartFbKeys = {
		"EMVEHICLE_REQ_SLOT_EX_HOLD_FB_FAIL", null,
		"EMVEHICLE_REQ_SLOT_EX_HOLD_FB_NOMATCH", "EMVEHICLE_REQ_SLOT_EX_HOLD_FB_INVALIDITEM" };

	// ---------------- bag entry point ----------------

	public static bool TryUse(RanItemTable.Item item, GameSession.OwnedItem owned)
	{
		if (item == null) return false;

		if (item.IsVehicleOil)
		{
			// Needs a vehicle in the bag to fill.
			PickBagVehicle(item, Tr.Pick("เลือกยานพาหนะในกระเป๋าที่จะเติมพลังงาน", "Pick the vehicle (in the bag) to recharge"),
				v => RanVehicleClient.GiveBattery(owned.Guid, v.Guid));
			return true;
		}
		if (item.IsBikeBoostCard)
		{
			PickBagVehicle(item, Tr.Pick("เลือกยานพาหนะในกระเป๋าที่จะติดบูสเตอร์", "Pick the vehicle (in the bag) for the booster"),
				v => RanVehicleClient.LearnBoost(owned.Guid, v.Guid));
			return true;
		}
		if (item.IsVehicleColorCard)
		{
			// Type 62 is the bike colour card; every other colour card is a car's.
			Ep1VehicleColorWindow.Open(item.TypeId == 62 ? KindBike : KindCar);
			return true;
		}
		// An accessory card: its suit is a part slot and its type is 0.
		if (IsPartSuit(item.SuitSlot) && item.TypeId == 0)
		{
			PutPart(owned, item.SuitSlot);
			return true;
		}
		return false;
	}

	// With a single vehicle in the bag the pick is skipped.
	static void PickBagVehicle(RanItemTable.Item card, string header, Action<GameSession.OwnedItem> then)
	{
		// Only bag entries whose MainID/SubID resolve to a vehicle item and that have a nonzero
		// Guid are offered, since the Guid is what the request sends.
		var rows = new List<GameSession.OwnedItem>();
		var choices = new List<Ep1ChoiceWindow.Choice>();
		foreach (var o in GameSession.Bag)
		{
			var it = RanItemTable.Get(o.MainId, o.SubId);
			if (it == null || !it.IsVehicle || o.Guid == 0) continue;
			rows.Add(o);
			choices.Add(Ep1ChoiceWindow.Choice.Item(o));
		}
		// With zero or several candidates the choice window opens; its callback maps the chosen
		// index back into rows, which is kept parallel to choices.
		if (rows.Count == 1) { then(rows[0]); return; }
		Ep1ChoiceWindow.Show(card.Name, header, choices, i => then(rows[i]),
			Tr.Pick("ต้องถอดยานพาหนะไว้ในกระเป๋าก่อน (EP1 ใช้กับรถในกระเป๋าเท่านั้น)", "Unequip the vehicle into the bag first"));
	}
}

// Keeps each rider a fixed distance behind its driver, facing the same way.
// Riders whose model is gone are dropped, except our own character.
public sealed class Ep1PassengerFollow : MonoBehaviour
{
	static Ep1PassengerFollow instance;
	/// <summary>
	/// Creates a single follower that persists across scene loads; later calls do nothing while it
	/// exists.
	/// </summary>
	public static void Ensure()
	{
		if (instance != null) return;
		var o = new GameObject("Ep1PassengerFollow");
		DontDestroyOnLoad(o);
		instance = o.AddComponent<Ep1PassengerFollow>();
	}

	/// <summary>
	/// Returns null when the local player or the remote model is not present, which LateUpdate
	/// treats as missing.
	/// </summary>
	static Transform Of(int chaNum)
	{
		if (chaNum == GameSession.ChaNum)
			return PlayerMovement.LocalPlayer != null ? PlayerMovement.LocalPlayer.transform : null;
		var rp = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(chaNum) : null;
		return rp != null ? rp.transform : null;
	}

	/// <summary>
	/// Collected during the loop and removed afterwards, because Riders cannot change while it is
	/// enumerated.
	/// </summary>
	readonly List<int> dead = new();
	const float SeatBack = 4.5f;

	/// <summary>
	/// Runs in LateUpdate so the rider is placed after the driver has moved this frame. Example: a
	/// driver at the origin facing +Z puts the rider at (0, 0, -4.5) with the same rotation.
	/// </summary>
	void LateUpdate()
	{
		dead.Clear();
		foreach (var kv in Ep1Vehicle.Riders)
		{
			var rider = Of(kv.Key);
			var driver = Of(kv.Value);
			if (rider == null || driver == null)
			{
				// A missing driver only skips the frame; a missing rider model removes the ride
				// unless the rider is our own character.
				if (rider == null && kv.Key != GameSession.ChaNum) dead.Add(kv.Key);
				continue;
			}
			rider.SetPositionAndRotation(driver.position - driver.forward * SeatBack, driver.rotation);
		}
		foreach (var k in dead) Ep1Vehicle.Riders.Remove(k);
	}
}

// Colour editor for the vehicle colour cards: a row per part with two
// swatches, a live preview and R/G/B nudge buttons.
public sealed class Ep1VehicleColorWindow : Ep1ListWindow
{
	/// <summary>
	/// One shared window instance; Open reuses it and resets its kind, working colours and
	/// selection.
	/// </summary>
	static Ep1VehicleColorWindow instance;
	int kind, selected;
	static readonly string[] PartKeys = {
		"RAN_BIKE_COLOR_BODY_TEXT", "RAN_BIKE_COLOR_HEAD_TEXT",
		"RAN_BIKE_COLOR_TIRE_TEXT", "RAN_BIKE_COLOR_MUFFLER_TEXT",
		"RAN_BIKE_COLOR_SUB_SEAT_TEXT", "RAN_BIKE_COLOR_SUB_ACC_TEXT" };
	static readonly string[] PartEn = { "Body", "Light", "Tyre", "Muffler", "Seat", "Accessory" };
	protected override string Title
		=> kind == Ep1Vehicle.KindCar ? Tr.Pick("แต่งสีรถยนต์", "Car colours") : Tr.Pick("แต่งสีมอเตอร์ไซค์", "Bike colours");
	protected override float Width => 400f;
	protected override float Height => 520f;
	protected override float HeaderH => 40f;
	protected override float FooterH => 170f;

	public static void Open(int kind)
	{
		var w = Ensure(ref instance);
		if (w == null) return;
		w.kind = kind;
		w.SetTitle(w.Title);
		// Edits go into work, so the live Colors stay unchanged until the service confirms and
		// sends back new values.
		Array.Copy(Ep1Vehicle.Colors, w.work, Ep1Vehicle.ColorSlots);
		w.selected = 0;
		w.Show();
		w.Rebuild();
	}

	/// <summary>
	/// Only a "done" reply closes the window, so after a failure the edits stay open for another
	/// try.
	/// </summary>
	internal static void OnFb(bool ok) { if (ok && instance != null && instance.IsOpen) instance.Hide(); }

	readonly ushort[] work = new ushort[Ep1Vehicle.ColorSlots];
	readonly List<Image> swatches = new();
	Image preview;
	Text rgbText;

	protected override void BuildExtra()
	{
		Header.text = RanGameText.Get("RAN_BIKE_COLOR_TITLE");
		var w = RowWidth;
		preview = Place(Footer, "Preview", new Vector4(0, 0, 40, 40)).gameObject.AddComponent<Image>();
		rgbText = Label(Footer, 48, 0, w - 48, 40, string.Empty, TextOn, 12, TextAnchor.MiddleLeft);
		for (int channel = 0; channel < 3; channel++)
		{
			int cc = channel;
			float y = 44 + channel * 30f;
			Label(Footer, 0, y, 24, 26, "RGB"[channel].ToString(), TextDim, 12, TextAnchor.MiddleLeft);
			// The width left after the 28-pixel label is split into four equal buttons with
			// 4-pixel gaps.
			float x = 28, bw = (w - 28 - 12) / 4f;
			Button(Footer, $"c{channel}m4", x, y, bw, 26, "-4", BtnGrey, () => Nudge(cc, -4));
			Button(Footer, $"c{channel}m1", x + bw + 4, y, bw, 26, "-1", BtnGrey, () => Nudge(cc, -1));
			Button(Footer, $"c{channel}p1", x + (bw + 4) * 2, y, bw, 26, "+1", BtnGrey, () => Nudge(cc, 1));
			Button(Footer, $"c{channel}p4", x + (bw + 4) * 3, y, bw, 26, "+4", BtnGrey, () => Nudge(cc, 4));
		}
		float hw = (w - 8) / 2f;
		Button(Footer, "color_save", 0, 136, hw, 32, Tr.Pick(RanGameWord.GetOrNull("RAN_BIKE_COLOR_CHANGE_TEXT", 0) ?? "เปลี่ยน", "Change"), BtnGreen, Save);
		Button(Footer, "color_close", hw + 8, 136, hw, 32, Tr.Pick(RanGameWord.GetOrNull("RAN_BIKE_COLOR_CHANGE_TEXT", 1) ?? "ยกเลิก", "Cancel"), BtnGrey, Hide);
	}

	/// <summary>
	/// Unpacks the selected word, shifts one channel and repacks through FromRgb, which clamps to
	/// 0..31.
	/// </summary>
	void Nudge(int channel, int d)
	{
		var v = work[selected];
		int r = (v >> 10) & 31, g = (v >> 5) & 31, b = v & 31;
		if (channel == 0) r += d; else if (channel == 1) g += d; else b += d;
		work[selected] = Ep1Vehicle.FromRgb(r, g, b);
		Paint();
	}

	void Rebuild()
	{
		ClearRows();
		swatches.Clear();
		float w = RowWidth;
		// A bike gets 6 rows of 2 swatches, covering all 12 slots; a car gets one row, slots 0 and
		// 1, which are the two words SendColor sends for a car.
		int n = kind == Ep1Vehicle.KindBike ? Ep1Vehicle.ColorSlots / 2 : 1;	// car: row 0 only
		for (int r = 0; r < n; r++)
		{
			var row = AddRow(40, out _);
			var title = kind == Ep1Vehicle.KindBike
				? Tr.Pick(RanGameText.GetOrNull(PartKeys[r]) ?? PartEn[r], PartEn[r]) : Tr.Pick("ตัวรถ", "Body");
			Label(row, 8, 0, w * 0.4f, 40, title, TextOn, 12, TextAnchor.MiddleLeft);
			for (int i = 0; i < 2; i++)
			{
				// Example: row 3, second swatch gives slot 7; the swatch list is filled in the
				// same order, so index i in Paint is slot i.
				int slot = r * 2 + i;
				float x = w * 0.4f + i * (w * 0.3f);
				var sw = Button(row, "sw" + slot, x, 5, w * 0.3f - 8, 30, i == 0 ? RanGameText.GetOrNull("BIKE_COLOR_IN_TEXT") ?? "1" : RanGameText.GetOrNull("BIKE_COLOR_OUT_TEXT") ?? "2", Color.white, () => { selected = slot; Paint(); });
				swatches.Add(sw.GetComponent<Image>());
			}
		}
		Paint();
	}

	void Paint()
	{
		for (int i = 0; i < swatches.Count; i++)
		{
			if (swatches[i] == null) continue;
			swatches[i].color = Ep1Vehicle.ToColor(work[i]);
			var o = swatches[i].GetComponent<Outline>();
			if (o == null) o = swatches[i].gameObject.AddComponent<Outline>();
			// The selected swatch gets a gold outline and the others a faint dark one; the Outline
			// component is added the first time and reused afterwards.
			o.effectColor = i == selected ? new Color(1f, 0.85f, 0.2f) : new Color(0f, 0f, 0f, 0.6f);
			o.effectDistance = new Vector2(2, -2);
		}
		var v = work[selected];
		if (preview != null) preview.color = Ep1Vehicle.ToColor(v);
		if (rgbText != null) rgbText.text = Tr.Pick($"ช่องที่ {selected + 1}  R {v >> 10 & 31}  G {v >> 5 & 31}  B {v & 31}", $"Slot {selected + 1}  R {v >> 10 & 31}  G {v >> 5 & 31}  B {v & 31}");
	}

	/// <summary>
	/// Nothing is sent unless the player confirms; the reply then arrives at HandleColorFb, which
	/// updates Colors and closes this window on success.
	/// </summary>
	void Save()
	{
		RanUnityClient.UI.Hud.RanConfirmDialog.Ask(Title, Tr.Pick("เปลี่ยนสียานพาหนะ?", "Change the vehicle colours?"),
			() => Ep1Vehicle.SendColor(kind, work));
	}
}
}
