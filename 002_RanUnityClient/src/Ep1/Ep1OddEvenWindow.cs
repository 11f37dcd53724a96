/*
 * Runs a client-side odd-or-even gambling window opened beside an NPC, kept as one reused
 * instance. Player actions send request envelopes (id 4116) carrying the NPC id, an event code,
 * the chosen case and a bet. The server's feedback envelope (id 4117) comes through HandleEnvelope
 * into OnFb. A private Stage value drives which widgets Enter shows and what Update times: Bet,
 * then Select, Shuffle and Result, with Wait between each request and its reply, and Again
 * offering another round after a win. Payout rates, time limits and the bet cap come from a JSON
 * resource read once into static fields.
 */
using System;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
  public sealed class Ep1OddEvenWindow : RanAtlasWindow
  {
    /// <summary>
    /// Envelope ids. Send and HandleEnvelope use the same numbers as literals, so a change has to
    /// be made in both places.
    /// </summary>
    public const ushort MsgReq = (ushort) 4116;
    public const ushort MsgFb = (ushort) 4117;
    private static readonly Color PanelBack = Ep1Theme.Deep;
    private static readonly Color PanelEdge = Ep1Theme.Raised;
    private static readonly Color FieldBack = new(0.05f, 0.055f, 0.065f, 1f);
    private static readonly Color TextOn = Ep1Theme.Light;
    private static readonly Color Gold = Ep1Theme.Gold;
    private static readonly Color BarFill = new(0.95f, 0.55f, 0.2f, 1f);
    /// <summary>
    /// Event codes sent as the second request field. Send defaults to cancel (1), OnOk sends 0 or
    /// 3, OnSelect sends 2, and Update sends 4 after shuffling and 5 after a shown win.
    /// </summary>
    private const int EvOk = 0;
    private const int EvCancel = 1;
    private const int EvSelect = 2;
    private const int EvAgainOk = 3;
    private const int EvShuffle = 4;
    private const int EvFinish = 5;
    /// <summary>
    /// Feedback results that OnFb matches by the same numbers. Results 5 and 6 carry the drawn
    /// case, and 8 carries the round and dividend.
    /// </summary>
    private const int FbOk = 0;
    private const int FbFail = 1;
    private const int FbMoneyFail = 2;
    private const int FbMaxBatting = 3;
    private const int FbMaxRound = 4;
    private const int FbWin = 5;
    private const int FbLose = 6;
    private const int FbAgainOk = 7;
    private const int FbFinishOk = 8;
    /// <summary>
    /// OnSelect sends 1 for odd and 0 for even, and Enter shows the Odd label only when the
    /// reported case is 1.
    /// </summary>
    private const int CaseEven = 0;
    private const int CaseOdd = 1;
    private const float ResultSeconds = 3f;
    /// <summary>
    /// Set on the first LoadConsts call before the file is read, so a missing or bad file is not
    /// retried and the defaults below stay in force.
    /// </summary>
    private static bool constsLoaded;
    /// <summary>
    /// Payout multipliers indexed by round. The Bet preview uses entry 0, and the Again preview
    /// clamps the round into range. A JSON replacement needs at least five entries.
    /// </summary>
    private static float[] returnRate = new float[5]
    {
      1.5f,
      2f,
      3f,
      4f,
      5f
    };
    /// <summary>
    /// Seconds allowed in Bet, Select and Again before Update cancels, and seconds the shuffle
    /// animation runs before the outcome is requested.
    /// </summary>
    private static float timeLimit = 60f;
    private static float shuffleTime = 2f;
    /// <summary>
    /// Largest accepted bet, kept within uint range because the bet is sent as a 32-bit field.
    /// </summary>
    private static uint maxBatting = 1000000000;
    /// <summary>
    /// Single shared window. OpenFor creates it once and later calls reset and reuse it, and the
    /// static Send reads its NPC id from here.
    /// </summary>
    private static Ep1OddEvenWindow instance;
    private int npc;
    private Ep1OddEvenWindow.Stage stage;
    /// <summary>
    /// Seconds since the last Enter, advanced by Update with unscaled time.
    /// </summary>
    private float stageClock;
    private bool lastWin;
    private int lastCase;
    private int round;
    /// <summary>
    /// Winnings reported by the server, multiplied by a return rate for the Again preview.
    /// </summary>
    private ulong dividend;
    private Text info;
    private Text betLabel;
    private Text getLabel;
    private Text getValue;
    private Text result;
    private InputField betField;
    private RectTransform betRow;
    private RectTransform getRow;
    private RectTransform barBack;
    private Image barFill;
    private RectTransform okBtn;
    private RectTransform cancelBtn;
    private RectTransform clearBtn;
    private RectTransform oddBtn;
    private RectTransform evenBtn;

    /// <summary>
    /// Each setting replaces its default only when usable: rates need five or more entries, times
    /// must be positive, and a bet cap at or below zero keeps the default. For example,
    /// maxBattingMoney 5000000000 is clamped to 4294967295. A parse exception is logged as a
    /// warning and leaves the defaults.
    /// </summary>
    private static void LoadConsts()
    {
      if (Ep1OddEvenWindow.constsLoaded)
        return;
      Ep1OddEvenWindow.constsLoaded = true;
      TextAsset textAsset = Resources.Load<TextAsset>("Data/minigame_oddeven");
      if (textAsset == null)
        return;
      try
      {
        Ep1OddEvenWindow.ConstFile constFile = JsonUtility.FromJson<Ep1OddEvenWindow.ConstFile>(textAsset.text);
        if (constFile == null)
          return;
        if (constFile.returnRate != null && constFile.returnRate.Length >= 5)
          Ep1OddEvenWindow.returnRate = constFile.returnRate;
        if (constFile.timeLimit > 0f)
          Ep1OddEvenWindow.timeLimit = constFile.timeLimit;
        if (constFile.shuffleTime > 0f)
          Ep1OddEvenWindow.shuffleTime = constFile.shuffleTime;
        if (constFile.maxBattingMoney <= 0L)
          return;
        Ep1OddEvenWindow.maxBatting = (uint) Math.Min((long) uint.MaxValue, constFile.maxBattingMoney);
      }
      catch (Exception ex)
      {
        UnityEngine.Debug.LogWarning((object) ("[Ep1OddEven] minigame_oddeven.json: " + ex.Message));
      }
    }

    protected override string Title => RanGameWord.Get("GAMBLE_NAME_STATIC");

    protected override Vector2 ClientSize => new(400f, 300f);

    protected override float HeightFraction => 0.52f;

    protected override bool IsDraggable => true;

    /// <summary>
    /// Constants load even when canvas is null. Each open clears round and dividend and enters Bet
    /// before showing, so a reopened window starts a fresh game for the given NPC.
    /// </summary>
    public static void OpenFor(Transform canvas, int npcGaeaId)
    {
      Ep1OddEvenWindow.LoadConsts();
      if (canvas == null)
        return;
      if (Ep1OddEvenWindow.instance == null)
        Ep1OddEvenWindow.instance = RanAtlasWindow.Create<Ep1OddEvenWindow>(canvas);
      if (Ep1OddEvenWindow.instance == null)
        return;
      Ep1OddEvenWindow.instance.npc = npcGaeaId;
      Ep1OddEvenWindow.instance.round = 0;
      Ep1OddEvenWindow.instance.dividend = 0UL;
      Ep1OddEvenWindow.instance.Enter(Ep1OddEvenWindow.Stage.Bet);
      Ep1OddEvenWindow.instance.Show();
    }

    /// <summary>
    /// Returns false for other ids. For the feedback id it reads result, case and dividend, then a
    /// 64-bit value that is not used afterwards, then a 16-bit value that OnFb receives as the
    /// round. A negative dividend becomes 0 before the unsigned cast. Without a live window the
    /// payload is still consumed and true is returned.
    /// </summary>
    public static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
    {
      if ((int) id != 4117)
        return false;
      int res = r.I32();
      int cs = r.I32();
      long div = r.I64();
      int rnd = (int) r.I64();
      int num = (int) r.U16();
      Ep1OddEvenWindow.instance?.OnFb(res, cs, (ulong) Math.Max(0L, div), num);
      return true;
    }

    /// <summary>
    /// Request layout: NPC id as u32 with negatives clamped to 0, then event, case and bet. Case
    /// defaults to 1 and bet to 0 for events that carry neither.
    /// </summary>
    private static void Send(int ev, int cs = 1, uint bet = 0)
    {
      Ep1Wire.SendEnvelope((ushort) 4116, Ep1Wire.W().U32((uint) Math.Max(0, Ep1OddEvenWindow.instanceNpc)).I32(ev).I32(cs).U32(bet));
    }

    private static int instanceNpc
    {
      get
      {
        // Yields 0 when no window exists, so a request can still be built.
        return !(Ep1OddEvenWindow.instance != null) ? 0 : Ep1OddEvenWindow.instance.npc;
      }
    }

    /// <summary>
    /// Turns each feedback result into a message and a stage change. Results 1 and 4 close the
    /// window if it is open, 2 and 3 clear the bet and return to Bet, and 0 and 7 move to Select.
    /// </summary>
    private void OnFb(int res, int cs, ulong div, int rnd)
    {
      switch (res)
      {
        case 0:
          Ep1Protocol.Line(RanGameText.Get("EMMGAME_ODDEVEN_FB_OK"));
          this.Enter(Ep1OddEvenWindow.Stage.Select);
          break;
        case 1:
          if (!this.IsOpen)
            break;
          this.Hide();
          break;
        case 2:
          Ep1Protocol.Say(RanGameText.Get("EMMGAME_ODDEVEN_FB_MONEY_FAIL"));
          if (this.betField != null)
            this.betField.text = string.Empty;
          this.Enter(Ep1OddEvenWindow.Stage.Bet);
          break;
        case 3:
          Ep1Protocol.Say(RanItemCustom.Printf(RanGameText.Get("EMMGAME_ODDEVEN_FB_MAXBATTING"), (object) Ep1OddEvenWindow.maxBatting));
          if (this.betField != null)
            this.betField.text = string.Empty;
          this.Enter(Ep1OddEvenWindow.Stage.Bet);
          break;
        case 4:
          Ep1Protocol.Say(RanGameText.Get("EMMGAME_ODDEVEN_FB_MAXROUND"));
          if (!this.IsOpen)
            break;
          this.Hide();
          break;
        case 5:
        case 6:
          // Stores the drawn case for the Result display. The dividend is replaced only on a win,
          // so a loss keeps the earlier value.
          this.lastWin = res == 5;
          this.lastCase = cs;
          if (this.lastWin)
            this.dividend = div;
          RanSoundTable.PlayNamed(this.lastWin ? "GAMBLING_WIN" : "GAMBLING_LOSE");
          if (this.lastWin)
            Ep1Protocol.Line(RanItemCustom.Printf(RanGameText.Get("EMMGAME_ODDEVEN_FB_WIN"), (long) div));
          else
            Ep1Protocol.Say(RanGameText.Get("EMMGAME_ODDEVEN_FB_LOSE"));
          this.Enter(Ep1OddEvenWindow.Stage.Result);
          break;
        case 7:
          Ep1Protocol.Line(RanItemCustom.Printf(RanGameText.Get("EMMGAME_ODDEVEN_FB_AGAIN_OK"), rnd));
          this.Enter(Ep1OddEvenWindow.Stage.Select);
          break;
        case 8:
          // Finish feedback: while the round is 5 or less the player may play again, and otherwise
          // the window closes.
          this.round = rnd;
          this.dividend = div;
          if (this.round <= 5)
          {
            this.Enter(Ep1OddEvenWindow.Stage.Again);
            break;
          }
          if (!this.IsOpen)
            break;
          this.Hide();
          break;
      }
    }

    protected override void BuildContent()
    {
      // Rectangles are x, y, width, height in the 400x300 design space matching ClientSize. The
      // panel back ignores raycasts so clicks reach the widgets above it.
      RectTransform backRect = this.Place(this.Body, "Back", new Vector4(0.0f, 0.0f, 400f, 300f));
      Image back = backRect.gameObject.AddComponent<Image>();
      back.color = Ep1OddEvenWindow.PanelBack;
      back.raycastTarget = false;
      RanPartyWindowParts.Outline(backRect, Ep1OddEvenWindow.PanelEdge);
      float innerW = 372f;
      this.info = this.TextAt(this.Body, "Info", new Vector4(14f, 8f, innerW, 52f), string.Empty, TextAnchor.MiddleCenter, new Color?(Ep1OddEvenWindow.TextOn));
      this.info.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * this.Scale));
      this.info.horizontalOverflow = HorizontalWrapMode.Wrap;
      RanAtlasWindow.WrapInside(this.info, 1);
      this.betRow = this.Place(this.Body, "BetRow", new Vector4(14f, 66f, innerW, 40f));
      this.betLabel = this.TextAt(this.betRow, "L", new Vector4(0.0f, 0.0f, 90f, 40f), RanGameWord.Get("GAMBLE_BETGET"), TextAnchor.MiddleLeft, new Color?(Ep1OddEvenWindow.Gold));
      this.betLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * this.Scale));
      RectTransform fieldRect = this.Place(this.betRow, "Field", new Vector4(96f, 0.0f, innerW - 96f, 40f));
      Image fieldBack = fieldRect.gameObject.AddComponent<Image>();
      fieldBack.color = Ep1OddEvenWindow.FieldBack;
      fieldBack.raycastTarget = true;
      RanPartyWindowParts.Outline(fieldRect, Ep1OddEvenWindow.PanelEdge);
      Text text = this.TextAt(fieldRect, "Text", new Vector4(8f, 0.0f, innerW - 96f - 16f, 40f), string.Empty, TextAnchor.MiddleRight, new Color?(Ep1OddEvenWindow.TextOn));
      text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * this.Scale));
      text.supportRichText = false;
      // Up to 10 digits can exceed uint range, so RefreshGet clamps the value on every change.
      this.betField = fieldRect.gameObject.AddComponent<InputField>();
      this.betField.textComponent = text;
      this.betField.characterLimit = 10;
      this.betField.contentType = InputField.ContentType.IntegerNumber;
      this.betField.lineType = InputField.LineType.SingleLine;
      this.betField.onValueChanged.AddListener((UnityEngine.Events.UnityAction<string>) (_ => this.RefreshGet()));
      this.getRow = this.Place(this.Body, "GetRow", new Vector4(14f, 112f, innerW, 32f));
      this.getLabel = this.TextAt(this.getRow, "L", new Vector4(0.0f, 0.0f, 90f, 32f), RanGameWord.Get("GAMBLE_BETGET", 1), TextAnchor.MiddleLeft, new Color?(Ep1OddEvenWindow.Gold));
      this.getLabel.fontSize = this.betLabel.fontSize;
      this.getValue = this.TextAt(this.getRow, "V", new Vector4(96f, 0.0f, innerW - 104f, 32f), string.Empty, TextAnchor.MiddleRight, new Color?(Ep1OddEvenWindow.TextOn));
      this.getValue.fontSize = this.betLabel.fontSize;
      // The result text overlaps the bet and get rows. Enter never shows it in the same stage as
      // either row.
      this.result = this.TextAt(this.Body, "Result", new Vector4(14f, 66f, innerW, 90f), string.Empty, TextAnchor.MiddleCenter, new Color?(Ep1OddEvenWindow.Gold));
      this.result.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(44f * this.Scale));
      this.result.fontStyle = FontStyle.Bold;
      // The fill image grows left to right. Update sets its fillAmount from the stage clock.
      this.barBack = this.Place(this.Body, "Bar", new Vector4(14f, 154f, innerW, 10f));
      Image barBackImage = this.barBack.gameObject.AddComponent<Image>();
      barBackImage.color = Ep1OddEvenWindow.FieldBack;
      barBackImage.raycastTarget = false;
      RectTransform fillRect = this.Place(this.barBack, "Fill", new Vector4(0.0f, 0.0f, innerW, 10f));
      this.barFill = fillRect.gameObject.AddComponent<Image>();
      this.barFill.color = Ep1OddEvenWindow.BarFill;
      this.barFill.raycastTarget = false;
      this.barFill.sprite = RanHudSkin.RectButton;
      this.barFill.type = Image.Type.Filled;
      this.barFill.fillMethod = Image.FillMethod.Horizontal;
      this.barFill.fillOrigin = 0;
      float buttonY = 242f;
      float okRowW = 340f;
      // (400 - 340) / 2 = 30, so the three buttons start at x 30, 146 and 262 with 8-pixel gaps.
      float okRowX = (float) ((400.0 - (double) okRowW) * 0.5);
      this.okBtn = this.Button("Ok", RanGameWord.Get("GAMBLE_OKCANCEL"), new Vector4(okRowX, buttonY, 108f, 44f), new Action(this.OnOk));
      this.cancelBtn = this.Button("Cancel", RanGameWord.Get("GAMBLE_OKCANCEL", 1), new Vector4(okRowX + 108f + 8f, buttonY, 108f, 44f), new Action(this.OnCancel));
      this.clearBtn = this.Button("Clear", RanGameWord.Get("GAMBLE_OKCANCEL", 2), new Vector4(okRowX + 232f, buttonY, 108f, 44f), () =>
      {
        if (this.betField != null)
          this.betField.text = string.Empty;
      });
      float choiceRowW = 240f;
      // (400 - 240) / 2 = 80, which places Odd at 80 and Even at 212 with a 24-pixel gap.
      float choiceRowX = (float) ((400.0 - (double) choiceRowW) * 0.5);
      this.oddBtn = this.Button("Odd", Tr.Pick("คี่", "Odd"), new Vector4(choiceRowX, 96f, 108f, 56f), () => this.OnSelect(true));
      this.evenBtn = this.Button("Even", Tr.Pick("คู่", "Even"), new Vector4(choiceRowX + 108f + 24f, 96f, 108f, 56f), () => this.OnSelect(false));
      // Closing outside Wait tells the server the game is cancelled. While a reply is awaited, no
      // cancel is sent.
      this.Closed += () =>
      {
        if (this.stage != Ep1OddEvenWindow.Stage.Wait)
          Ep1OddEvenWindow.Send(1);
      };
    }

    /// <summary>
    /// Builds a white-captioned button on Body through the shared button helper, handing it this
    /// window's Place and TextAt as delegates.
    /// </summary>
    private RectTransform Button(string name, string caption, Vector4 win, Action onRelease)
    {
      return RanPartyWindowParts.RectButton((Func<RectTransform, string, Vector4, RectTransform>) ((p, n, w) => this.Place(p, n, w)), this.Scale, (Func<RectTransform, string, Vector4, string, Text>) ((pp, nn, ww, cc) => this.TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, new Color?())), this.Body, name, win, caption, Color.white, onRelease);
    }

    /// <summary>
    /// Resets the stage clock, then sets visibility. Bet shows the bet and get rows, bar, Ok,
    /// Cancel and Clear. Select shows the bar, Cancel and both choices. Again shows the get row,
    /// bar, Ok and Cancel. Shuffle and Result show only the large result text, and Wait shows none
    /// of these.
    /// </summary>
    private void Enter(Ep1OddEvenWindow.Stage s)
    {
      this.stage = s;
      this.stageClock = 0.0f;
      bool inBet = s == Ep1OddEvenWindow.Stage.Bet;
      bool inSelect = s == Ep1OddEvenWindow.Stage.Select;
      int again = s == Ep1OddEvenWindow.Stage.Again ? 1 : 0;
      this.betRow.gameObject.SetActive(inBet);
      this.getRow.gameObject.SetActive(inBet || again != 0);
      bool showBar = inBet || inSelect || again != 0;
      this.barBack.gameObject.SetActive(showBar);
      bool active = inBet || again != 0;
      this.okBtn.gameObject.SetActive(active);
      this.cancelBtn.gameObject.SetActive(showBar);
      this.clearBtn.gameObject.SetActive(inBet);
      this.oddBtn.gameObject.SetActive(inSelect);
      this.evenBtn.gameObject.SetActive(inSelect);
      this.result.gameObject.SetActive(s == Ep1OddEvenWindow.Stage.Shuffle || s == Ep1OddEvenWindow.Stage.Result);
      switch (s)
      {
        case Ep1OddEvenWindow.Stage.Bet:
          this.info.text = RanGameText.Get("GAMBLE_START_INFO_TEXT");
          if (this.betField != null)
          {
            this.betField.text = string.Empty;
            this.betField.ActivateInputField();
          }
          this.RefreshGet();
          break;
        case Ep1OddEvenWindow.Stage.Select:
          this.info.text = RanGameText.Get("GAMBLE_SELECT_INFO_TEXT");
          break;
        case Ep1OddEvenWindow.Stage.Shuffle:
          this.info.text = RanGameText.Get("MINIGAME_ODDEVEN_PROCESS_ROLLING");
          this.result.text = "...";
          this.result.color = Ep1OddEvenWindow.TextOn;
          break;
        case Ep1OddEvenWindow.Stage.Result:
          this.info.text = RanGameText.Get(this.lastWin ? "MINIGAME_ODDEVEN_PROCESS_RESULT_WIN" : "MINIGAME_ODDEVEN_PROCESS_RESULT_LOSE");
          this.result.text = this.lastCase == 1 ? Tr.Pick("คี่", "Odd") : Tr.Pick("คู่", "Even");
          this.result.color = this.lastWin ? Ep1OddEvenWindow.Gold : new Color(0.95f, 0.35f, 0.3f);
          break;
        case Ep1OddEvenWindow.Stage.Again:
          this.info.text = RanGameText.Get("GAMBLE_AGAIN_INFO_TEXT");
          // Previews the next payout as dividend times the rate for the current round, with the
          // index clamped. For example, dividend 3000 at round 2 with default rates gives 3000 × 3
          // = 9,000.
          this.getValue.text = ((ulong) ((double) this.dividend * (double) Ep1OddEvenWindow.returnRate[Mathf.Clamp(this.round, 0, Ep1OddEvenWindow.returnRate.Length - 1)])).ToString("N0");
          break;
      }
    }

    /// <summary>
    /// Returns 0 for empty, non-numeric or negative input, since none of these parse as ulong.
    /// </summary>
    private ulong BetMoney()
    {
      ulong result;
      return !ulong.TryParse(!(this.betField != null) ? string.Empty : this.betField.text.Trim(), out result) ? 0UL : result;
    }

    /// <summary>
    /// Acts only in Bet. A bet above the cap rewrites the field to the cap; that change runs
    /// RefreshGet once more, and the value then no longer exceeds the cap. With default rates a bet
    /// of 200 previews 300.
    /// </summary>
    private void RefreshGet()
    {
      if (this.stage != Ep1OddEvenWindow.Stage.Bet || this.getValue == null)
        return;
      ulong bet = this.BetMoney();
      if (bet >= (ulong) Ep1OddEvenWindow.maxBatting && this.betField != null && bet > (ulong) Ep1OddEvenWindow.maxBatting)
      {
        this.betField.text = Ep1OddEvenWindow.maxBatting.ToString();
        bet = (ulong) Ep1OddEvenWindow.maxBatting;
      }
      this.getValue.text = bet > 0UL ? ((ulong) ((double) bet * (double) Ep1OddEvenWindow.returnRate[0])).ToString("N0") : string.Empty;
    }

    /// <summary>
    /// In Bet, a zero bet is ignored, and a bet over the cap or above the player's money only shows
    /// a message. In Again, Ok asks for another round. Other stages ignore the button.
    /// </summary>
    private void OnOk()
    {
      if (this.stage == Ep1OddEvenWindow.Stage.Bet)
      {
        ulong num = this.BetMoney();
        if (num == 0UL)
          return;
        if (num > (ulong) Ep1OddEvenWindow.maxBatting)
          Ep1Protocol.Say(RanItemCustom.Printf(RanGameText.Get("EMMGAME_ODDEVEN_FB_MAXBATTING"), (object) Ep1OddEvenWindow.maxBatting));
        else if ((long) num > GameSession.Money)
          Ep1Protocol.Say(RanGameText.Get("EMMGAME_ODDEVEN_FB_MONEY_FAIL"));
        else
        {
          // The uint cast keeps every digit here because the bet is at most maxBatting.
          Ep1OddEvenWindow.Send(0, 1, (uint) num);
          this.Enter(Ep1OddEvenWindow.Stage.Wait);
        }
      }
      else
      {
        if (this.stage != Ep1OddEvenWindow.Stage.Again)
          return;
        Ep1OddEvenWindow.Send(3);
        this.Enter(Ep1OddEvenWindow.Stage.Wait);
      }
    }

    /// <summary>
    /// Also called by Update when a stage runs out of time.
    /// </summary>
    private void OnCancel()
    {
      Ep1OddEvenWindow.Send(1);
      this.Enter(Ep1OddEvenWindow.Stage.Wait);
    }

    /// <summary>
    /// Clicks outside Select are ignored, so a second click during the shuffle sends nothing.
    /// </summary>
    private void OnSelect(bool odd)
    {
      if (this.stage != Ep1OddEvenWindow.Stage.Select)
        return;
      Ep1OddEvenWindow.Send(2, odd ? 1 : 0);
      RanSoundTable.PlayNamed("GAMBLING_SHUFFLE");
      this.Enter(Ep1OddEvenWindow.Stage.Shuffle);
    }

    private void Update()
    {
      if (!this.IsOpen)
        return;
      // Unscaled time keeps the limits running even if Time.timeScale is changed.
      this.stageClock += Time.unscaledDeltaTime;
      switch (this.stage)
      {
        case Ep1OddEvenWindow.Stage.Bet:
        case Ep1OddEvenWindow.Stage.Select:
        case Ep1OddEvenWindow.Stage.Again:
          if (this.barFill != null)
            this.barFill.fillAmount = Mathf.Clamp01(this.stageClock / Mathf.Max(0.1f, Ep1OddEvenWindow.timeLimit));
          if (this.stageClock <= Ep1OddEvenWindow.timeLimit)
            break;
          this.OnCancel();
          break;
        case Ep1OddEvenWindow.Stage.Shuffle:
          // Alternates labels every tenth of a second: an even floor(clock × 10) shows Odd.
          this.result.text = Mathf.FloorToInt(this.stageClock * 10f) % 2 == 0 ? Tr.Pick("คี่", "Odd") : Tr.Pick("คู่", "Even");
          if (this.stageClock <= Ep1OddEvenWindow.shuffleTime)
            break;
          Ep1OddEvenWindow.Send(4);
          this.Enter(Ep1OddEvenWindow.Stage.Wait);
          // Enter(Wait) hides the result text, so it is shown again with an ellipsis while the
          // outcome is awaited.
          this.result.gameObject.SetActive(true);
          this.result.text = "...";
          break;
        case Ep1OddEvenWindow.Stage.Result:
          // After ResultSeconds a win asks the server to settle or offer doubling, while a loss
          // just closes.
          if (this.stageClock < ResultSeconds)
            break;
          if (this.lastWin)
          {
            Ep1OddEvenWindow.Send(5);
            this.Enter(Ep1OddEvenWindow.Stage.Wait);
            break;
          }
          // Set before hiding because the Closed handler sends a cancel unless the stage is Wait.
          this.stage = Ep1OddEvenWindow.Stage.Wait;
          this.Hide();
          break;
      }
    }

    /// <summary>
    /// Design-space measurements. The same numbers appear as literals in BuildContent and
    /// ClientSize.
    /// </summary>
    private static class Design
    {
      public const float Width = 400f;
      public const float Height = 300f;
      public const float Pad = 14f;
      public const float ButtonW = 108f;
      public const float ButtonH = 44f;
    }

    /// <summary>
    /// Wait follows every request and hides all input until feedback arrives.
    /// </summary>
    private enum Stage
    {
      Bet,
      Select,
      Shuffle,
      Result,
      Again,
      Wait,
    }

    /// <summary>
    /// Field names are the JSON keys JsonUtility matches. maxBattingMoney is a long so values
    /// beyond uint range can be read and then clamped.
    /// </summary>
    [Serializable]
    private sealed class ConstFile
    {
      public float[] returnRate;
      public float timeLimit;
      public float shuffleTime;
      public long maxBattingMoney;
    }
  }
}
