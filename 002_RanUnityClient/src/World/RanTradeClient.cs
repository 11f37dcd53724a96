/*
 * Tracks one trade at a time between the local player and another character. Server trade messages
 * enter through Handle, which passes each one to a handler. The handler parses the payload and
 * updates Mine or Theirs, picked by character number. The local action methods only check that
 * state and send a request, so a Side changes only when the server's matching message comes back.
 * A session runs from an invite or Request, through an accepted reply that resets both Sides and
 * sets Active, then offers, both locks and both agreements. It ends with complete or cancel, which
 * both go through End. Changed fires after each state change so views can redraw.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
	// Players trading with each other: one side each for items and money, lock, agree, trade.
	public static class RanTradeClient
	{
		/// <summary>
		/// Length of each Box. Server slot numbers outside 0 to Slots-1 are dropped.
		/// </summary>
		public const int Slots = 12;
		/// <summary>
		/// Answer codes are sent by SendAnswer, only AnsOk or AnsCancel, and come back as the
		/// result that HandleFb switches on.
		/// </summary>
		public const int AnsOk = 0;
		public const int AnsCancel = 1;
		public const int AnsTooFar = 2;
		public const int AnsBusy = 3;
		public const int AnsDead = 4;
		public const int AgreeOk = 0;
		public const int AgreeCancel = 1;
		public const int AgreeTime = 2;
		public const int CancelNormal = 0;
		public const int CancelOther = 1;
		public const int CancelMyInven = 2;
		public const int CancelTarInven = 3;
		/// <summary>
		/// Lifetime of a received invite in real seconds, after which TickInvite declines it.
		/// </summary>
		public const float InviteSeconds = 30f;

		public sealed class Side
		{
			public string Name = string.Empty;
			public int ChaNum;
			/// <summary>
			/// Indexed by the slot number in server messages; null marks an empty slot.
			/// </summary>
			public readonly GameSession.OwnedItem?[] Box = new GameSession.OwnedItem?[Slots];
			public long Money;
			public bool Lock;
			public bool Agree;

			public void Reset()
			{
				for (int i = 0; i < Slots; i++)
				{
					Box[i] = null;
				}
				Money = 0;
				Lock = false;
				Agree = false;
			}

			public bool Holds(long guid)
			{
				foreach (GameSession.OwnedItem? s in Box)
				{
					if (s.HasValue && s.Value.Guid == guid)
					{
						return true;
					}
				}
				return false;
			}

			public int Count
			{
				get
				{
					int n = 0;
					foreach (GameSession.OwnedItem? s in Box)
					{
						if (s.HasValue)
						{
							n++;
						}
					}
					return n;
				}
			}
		}

		public static readonly Side Mine = new Side();
		public static readonly Side Theirs = new Side();
		public static bool Active { get; private set; }

		// An invite is held until it is answered or runs out; one that arrives while trading is declined.
		public static InviteInfo PendingInvite { get; private set; }
		public sealed class InviteInfo
		{
			public int MasterChaNum;
			public string MasterName = string.Empty;
			/// <summary>
			/// Set from Time.realtimeSinceStartup, so scaling or pausing game time does not stretch
			/// the wait.
			/// </summary>
			public float ExpiresAt;
		}

		public static event Action Changed;
		public static event Action Opened;
		public static event Action Ended;
		public static event Action<InviteInfo> InviteReceived;
		public static event Action InviteCleared;

		// ----- the server talks first

		public static bool Handle(uint msgType, byte[] payload)
		{
			// Returns true when the type is a trade message and has been handled, and false so the
			// caller can route the message elsewhere.
			switch ((NetMsgType)msgType)
			{
				case NetMsgType.NET_MSG_TRADE_TAR: HandleTar(payload); return true;
				case NetMsgType.NET_MSG_TRADE_FB: HandleFb(payload); return true;
				case NetMsgType.NET_MSG_TRADE_ITEM_REGIST_TAR: HandleRegistTar(payload); return true;
				case NetMsgType.NET_MSG_TRADE_ITEM_REMOVE_TAR: HandleRemoveTar(payload); return true;
				case NetMsgType.NET_MSG_TRADE_MONEY_TAR: HandleMoneyTar(payload); return true;
				case NetMsgType.NET_MSG_TRADE_LOCK_TAR: HandleLockTar(payload); return true;
				case NetMsgType.NET_MSG_TRADE_AGREE_TAR: HandleAgreeTar(payload); return true;
				case NetMsgType.NET_MSG_TRADE_COMPLETE_TAR: HandleCompleteTar(); return true;
				case NetMsgType.NET_MSG_TRADE_CANCEL_TAR: HandleCancelTar(payload); return true;
			}
			return false;
		}

		// NET_TRADE_TAR_CLTFB: persistId:int + name
		private static void HandleTar(byte[] p)
		{
			int at = 0;
			if (!ReadInt(p, ref at, out int fromId) || !ReadStr(p, ref at, out string fromName))
			{
				return;
			}
			// An open atlas window blocks an invite only when none is pending. A new invite then
			// replaces the pending one.
			if (Active || (PendingInvite == null && RanAtlasWindow.AnyOpen))
			{
				SendAnswer(fromId, false);
				return;
			}
			if (RanGameOptions.RefuseTrade)
			{
				SendAnswer(fromId, false);
				Refuse(RanItemCustom.Printf(RanGameText.Get("TRADE_FB_CANCEL_AUTO"), RanCharName.Display(fromName)));
				return;
			}
			PendingInvite = new InviteInfo { MasterChaNum = fromId, MasterName = fromName, ExpiresAt = Time.realtimeSinceStartup + InviteSeconds };
			InviteReceived?.Invoke(PendingInvite);
		}

		// NET_TRADE_FB_CLT: chaNum:int + result:int + name
		private static void HandleFb(byte[] p)
		{
			int at = 0;
			if (!ReadInt(p, ref at, out int targetChaNum) || !ReadInt(p, ref at, out int result))
			{
				return;
			}
			// The name is optional. A missing or cut-off name stays empty, and the reply is still
			// handled.
			ReadStr(p, ref at, out string targetName);
			switch (result)
			{
				// Acceptance starts from scratch: both Sides are cleared, Mine is filled from the
				// session, and Opened fires before Changed.
				case AnsOk:
					Mine.Reset();
					Theirs.Reset();
					Mine.ChaNum = GameSession.ChaNum;
					Mine.Name = GameSession.Name ?? string.Empty;
					Theirs.ChaNum = targetChaNum;
					Theirs.Name = targetName ?? string.Empty;
					Active = true;
					ClearInvite();
					Opened?.Invoke();
					Changed?.Invoke();
					break;
				case AnsTooFar: Refuse(string.Format(Tr.T("อยู่ห่างจาก {0} เกินไป"), targetName)); break;
				case AnsBusy: Refuse(string.Format(Tr.T("{0} กำลังแลกเปลี่ยนกับผู้อื่นอยู่"), targetName)); break;
				case AnsDead: Refuse(string.Format(Tr.T("{0} เสียชีวิตอยู่"), targetName)); break;
				// AnsCancel and any unknown code land here.
				default: Refuse(RanItemCustom.Printf(RanGameText.Get("TRADE_FB_CANCEL"), RanCharName.Display(targetName))); break;
			}
		}

		private static Side SideOf(int chaNum)
		{
			// Returns null for a character on neither Side, so messages about any other trade are
			// ignored.
			return chaNum == Mine.ChaNum ? Mine : (chaNum == Theirs.ChaNum ? Theirs : null);
		}

		// NET_TRADE_ITEM_REGIST_TAR: chaNum:int + slot:byte + record.
		private static void HandleRegistTar(byte[] p)
		{
			int at = 0;
			if (!ReadInt(p, ref at, out int chaNum) || at + 1 > p.Length)
			{
				return;
			}
			int slot = p[at++];
			// The record is parsed before the side and slot are checked, so a cut-off record drops
			// the whole message.
			if (!WorldNet.TryReadItemRecord(p, ref at, -1, out GameSession.OwnedItem item))
			{
				return;
			}
			Side s = SideOf(chaNum);
			if (s == null || slot < 0 || slot >= Slots)
			{
				return;
			}
			s.Box[slot] = item;
			// Either side's offer changing un-agrees both of them, so no stale agreement shows
			// against a different set of items.
			Mine.Agree = false;
			Theirs.Agree = false;
			Changed?.Invoke();
		}

		private static void HandleRemoveTar(byte[] p)
		{
			int at = 0;
			if (!ReadInt(p, ref at, out int chaNum) || at + 1 > p.Length)
			{
				return;
			}
			int slot = p[at++];
			Side s = SideOf(chaNum);
			if (s == null || slot < 0 || slot >= Slots)
			{
				return;
			}
			s.Box[slot] = null;
			Mine.Agree = false;
			Theirs.Agree = false;
			Changed?.Invoke();
		}

		private static void HandleMoneyTar(byte[] p)
		{
			int at = 0;
			if (!ReadInt(p, ref at, out int chaNum) || !ReadLong(p, ref at, out long money))
			{
				return;
			}
			Side s = SideOf(chaNum);
			if (s == null)
			{
				return;
			}
			// The amount replaces the old one; it is not added to it.
			s.Money = money;
			Mine.Agree = false;
			Theirs.Agree = false;
			Changed?.Invoke();
		}

		private static void HandleLockTar(byte[] p)
		{
			int at = 0;
			if (!ReadInt(p, ref at, out int chaNum))
			{
				return;
			}
			Side s = SideOf(chaNum);
			if (s == null)
			{
				return;
			}
			// Locking leaves the agreement flags alone. A lock is lifted only by Reset, when the
			// trade ends or a new one opens.
			s.Lock = true;
			Changed?.Invoke();
		}

		private static void HandleAgreeTar(byte[] p)
		{
			int at = 0;
			if (!ReadInt(p, ref at, out int chaNum) || !ReadInt(p, ref at, out int result))
			{
				return;
			}
			// A timed-out agreement only shows a refusal: the trade stays open and no flag
			// changes. AgreeCancel and unknown codes are dropped silently.
			if (result == AgreeTime)
			{
				Refuse(RanGameText.Get("TRADE_AGREE_TIME"));
				return;
			}
			if (result != AgreeOk)
			{
				return;
			}
			Side s = SideOf(chaNum);
			if (s == null)
			{
				return;
			}
			s.Agree = true;
			Changed?.Invoke();
		}

		private static void HandleCompleteTar()
		{
			Print(RanGameText.Get("TRADE_COMPLETE"));
			End();
		}

		private static void HandleCancelTar(byte[] p)
		{
			int at = 0;
			// A missing type leaves 0, which shows the normal cancel text.
			ReadInt(p, ref at, out int type);
			switch (type)
			{
				case CancelOther: Refuse(RanGameText.Get("TRADE_CANCEL_OTHER")); break;
				case CancelMyInven:
					Refuse(RanGameText.Get("TRADE_CANCEL_MYINVEN") + "\n" + Tr.F("(ช่องที่เปิดใช้ได้ {0}/300 - ขยายด้วยบัตรเพิ่มความจุเป้)", GameSession.UsableCells));
					break;
				case CancelTarInven: Refuse(RanGameText.Get("TRADE_CANCEL_TARINVEN") + "\n" + Tr.T("(นับเฉพาะช่องที่อีกฝ่ายเปิดใช้แล้ว - หน้าที่ยังไม่ขยายไม่นับ)")); break;
				default: Refuse(RanGameText.Get("TRADE_CANCEL_NORMAL")); break;
			}
			End();
		}

		private static void End()
		{
			// Ended fires only if a trade was open, so End called while idle just resets both
			// Sides and raises Changed.
			bool was = Active;
			Active = false;
			Mine.Reset();
			Theirs.Reset();
			Changed?.Invoke();
			if (was)
			{
				Ended?.Invoke();
			}
		}

		// ----- the client talks first

		public static void Request(int targetChaNum)
		{
			// Does nothing during a trade, for a number of 0 or less, or for the player's own
			// character.
			if (Active || targetChaNum <= 0 || targetChaNum == GameSession.ChaNum)
			{
				return;
			}
			// Someone running a private shop cannot trade; say so here rather than send the request.
			if (!string.IsNullOrEmpty(RanMarketClient.StallTitleOf(targetChaNum)))
			{
				Refuse(Tr.T("อีกฝ่ายกำลังเปิดร้านส่วนตัว แลกเปลี่ยนไม่ได้"));
				return;
			}
			Send(NetMsgType.NET_MSG_TRADE_REQ, new RanStorageClient.Writer().Int(targetChaNum).ToArray());
		}

		public static void AnswerInvite(bool accept)
		{
			InviteInfo inv = PendingInvite;
			if (inv == null)
			{
				return;
			}
			SendAnswer(inv.MasterChaNum, accept);
			// The invite is cleared at once, without waiting for the server's reply.
			ClearInvite();
		}

		private static void SendAnswer(int masterChaNum, bool accept)
		{
			Send(NetMsgType.NET_MSG_TRADE_TAR_ANS, new RanStorageClient.Writer().Int(masterChaNum).Int(accept ? AnsOk : AnsCancel).ToArray());
		}

		/// <summary>
		/// Once Mine is locked, no offer change is sent. The Box changes only when the server sends
		/// back the registration.
		/// </summary>
		public static void RegistItem(long guid)
		{
			if (!Active || Mine.Lock)
			{
				return;
			}
			Send(NetMsgType.NET_MSG_TRADE_ITEM_REGIST, new RanStorageClient.Writer().Long(guid).ToArray());
		}

		public static void RemoveItem(long guid)
		{
			if (!Active || Mine.Lock)
			{
				return;
			}
			Send(NetMsgType.NET_MSG_TRADE_ITEM_REMOVE, new RanStorageClient.Writer().Long(guid).ToArray());
		}

		public static void SetMoney(long money)
		{
			if (!Active || Mine.Lock || money < 0)
			{
				return;
			}
			Send(NetMsgType.NET_MSG_TRADE_MONEY, new RanStorageClient.Writer().Long(money).ToArray());
		}

		public static void Lock()
		{
			if (!Active || Mine.Lock)
			{
				return;
			}
			Send(NetMsgType.NET_MSG_TRADE_LOCK, Array.Empty<byte>());
		}

		public static void Agree()
		{
			// Agreement is sent only after both sides are locked, and only once.
			if (!Active || !Mine.Lock || !Theirs.Lock || Mine.Agree)
			{
				return;
			}
			Send(NetMsgType.NET_MSG_TRADE_AGREE, Array.Empty<byte>());
		}

		public static void Cancel()
		{
			if (!Active)
			{
				return;
			}
			Send(NetMsgType.NET_MSG_TRADE_CANCEL, Array.Empty<byte>());
		}

		/// <summary>
		/// Must be polled, for example each frame. An expired invite is answered as a decline.
		/// </summary>
		public static void TickInvite()
		{
			if (PendingInvite != null && Time.realtimeSinceStartup >= PendingInvite.ExpiresAt)
			{
				AnswerInvite(false);
			}
		}

		private static void ClearInvite()
		{
			if (PendingInvite == null)
			{
				return;
			}
			PendingInvite = null;
			InviteCleared?.Invoke();
		}

		// Whether the inventory lock is up; says so when it is.
		public static bool InvenLocked()
		{
			if (!Ep7Net.IsLocked(1))
			{
				return false;
			}
			Refuse(Tr.F("{0} เปิดอยู่ - ปลดล็อกก่อนทำรายการ", Ep7Net.LockName(1)));
			return true;
		}

		// ----- plumbing

		private static void Send(NetMsgType type, byte[] body)
		{
			// Without a NetworkManager the message is dropped with no notice.
			if (NetworkManager.Instance == null)
			{
				return;
			}
			NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
		}

		/// <summary>A notice in the ordinary colour, in the chat and on the on-screen notice both.</summary>
		public static void Print(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			RanHudMobile.Instance?.AddChatLine(text, RanChatType.No);
			RanHudMobile.Instance?.ShowNotice(text);
		}

		/// <summary>A refusal: in the refusal colour in the chat, and on the on-screen notice.</summary>
		public static void Refuse(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			// Only the chat line carries the colour tag; the on-screen notice shows the plain
			// text.
			string c = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
			RanHudMobile.Instance?.AddChatLine("<color=#" + c + ">" + text + "</color>", RanChatType.No);
			RanHudMobile.Instance?.ShowNotice(text);
		}

		/// <summary>
		/// On failure v is 0 and at is unchanged.
		/// </summary>
		private static bool ReadInt(byte[] p, ref int at, out int v)
		{
			v = 0;
			if (p == null || at + 4 > p.Length)
			{
				return false;
			}
			v = BitConverter.ToInt32(p, at);
			at += 4;
			return true;
		}

		private static bool ReadLong(byte[] p, ref int at, out long v)
		{
			v = 0;
			if (p == null || at + 8 > p.Length)
			{
				return false;
			}
			v = BitConverter.ToInt64(p, at);
			at += 8;
			return true;
		}

		/// <summary>
		/// A zero length succeeds with an empty string. A length past the buffer fails, but at has
		/// already moved past the prefix.
		/// </summary>
		private static bool ReadStr(byte[] p, ref int at, out string v)
		{
			v = string.Empty;
			if (p == null || at + 2 > p.Length)
			{
				return false;
			}
			int len = BitConverter.ToUInt16(p, at);
			at += 2;
			if (at + len > p.Length)
			{
				return false;
			}
			if (len > 0)
			{
				v = System.Text.Encoding.UTF8.GetString(p, at, len);
				at += len;
			}
			return true;
		}
	}
}
