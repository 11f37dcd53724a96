/*
 * Shows a settings window with ten editable quick-chat rows, one per preset slot. Open finds a
 * canvas, creates the window on first use and reuses it afterwards, then calls Load so the fields
 * show the saved presets before Show. BuildContent lays out the hint, rows and buttons from top to
 * bottom using the Design metrics for the current layout, and stores each row's InputField in
 * fields by slot. OK copies every field back through RanQuickChat.Set and saves. Reset only
 * refills the fields with defaults. Cancel just hides, so unsaved edits are replaced by the saved
 * values on the next Open.
 */
namespace RanUnityClient.UI.Hud;

using UnityEngine;
using UnityEngine.UI;

/// <summary>Settings for the quick-chat presets - pick the message shown
/// on each button / key. Ten rows, label + editable text. Reset restores
/// the built-in defaults.</summary>
public sealed class RanQuickChatEditWindow : RanAtlasWindow
{
    /// <summary>
    /// Kept after Hide, so later Open calls reuse this window and only reload its text.
    /// </summary>
    private static RanQuickChatEditWindow? instance;
	public RanQuickChatEditWindow()
	{
	}


    protected override string Title
    {
        get { return Tr.T("ตั้งข้อความแชทด่วน"); }
    }

    protected override Vector2 ClientSize
    {
        get { return new Vector2(Design.Width, Design.Height); }
    }

    // The rows are wide, so the window takes more of the screen on
    // both layouts than the base window's defaults.
    protected override float HeightFraction
    {
        get { return Pc ? 0.80f : 0.96f; }
    }

    protected override float MaxScreenFraction
    {
        get { return Pc ? 0.86f : 0.98f; }
    }

    // No drag for the same reason as the quick-chat menu / skill bar -
    // a move wouldn't survive the window's recreate-on-open lifecycle.
    protected override bool IsDraggable
    {
        get { return false; }
    }

    public static void Open()
    {
        // Without a canvas Open does nothing, and no window is created.
        Transform? canvas = FindCanvas();
        if (canvas == null)
        {
            return;
        }

        if (instance == null)
        {
            instance = Create<RanQuickChatEditWindow>(canvas);
        }

        // Create may still hand back null, so Open stops here instead of calling Load on nothing.
        if (instance == null)
        {
            return;
        }

        // Load must run before Show so the rows show the saved presets, overwriting anything typed
        // before a Cancel.
        instance.Load();
        instance.Show();
    }

    /// <summary>
    /// Once a window exists, its parent is reused. Otherwise the root canvas with the highest
    /// sortingOrder wins: with root canvases at 0 and 10, the one at 10 is chosen. On a tie, the
    /// first one met in the unsorted result is kept.
    /// </summary>
    private static Transform? FindCanvas()
    {
        if (instance != null)
        {
            return instance.transform.parent;
        }

        Canvas? found = null;
        foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            if (canvas == null || !canvas.isRootCanvas)
            {
                continue;
            }

            if (found == null || canvas.sortingOrder > found.sortingOrder)
            {
                found = canvas;
            }
        }

        return found == null ? null : found.transform;
    }

    /// <summary>
    /// Indexed by slot 0 to 9 and filled by BuildContent. Any entry still null is skipped by Load,
    /// OnOk and OnReset.
    /// </summary>
    private readonly InputField?[] fields = new InputField?[10];

    private static bool Pc
    {
        // Same decision as the rest of the HUD (RanPcSkillBar.UsesPcLayout).
        get { return RanPcSkillBar.UsesPcLayout; }
    }

    private static class Design
    {
        public const float Pad = 12f;

        // Two layouts: compact rows on PC, taller rows and a wider
        // panel on phone.
        public static float Width { get { return Pc ? 560f : 760f; } }
        public static float RowH { get { return Pc ? 38f : 62f; } }
        public static float Gap { get { return Pc ? 6f : 8f; } }
        public static float LabelW { get { return Pc ? 110f : 70f; } }
        public static float ButtonH { get { return Pc ? 40f : 60f; } }
        public static int Font { get { return Pc ? 15 : 24; } }

        // Header + ten rows + pad + button row + bottom pad.
        public static float Height
        {
            // Worked example on PC: 42 + 10 × (38 + 6) + 12 + 40 + 12 = 546. On phone: 42 + 10 ×
            // (62 + 8) + 12 + 60 + 12 = 826.
            get { return 42f + 10f * (RowH + Gap) + Pad + ButtonH + Pad; }
        }
    }

    // Monochrome dark, matching the quick-chat menu.
    private static readonly Color PanelBack = Ep1Theme.Deep;
    private static readonly Color PanelEdge = Ep1Theme.Raised;
    private static readonly Color RowEdge = Ep1Theme.Raised;
    private static readonly Color TextOn = Ep1Theme.Light;
    private static readonly Color TextDim = Ep1Theme.Muted;

    protected override void BuildContent()
    {
        RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
        Image backImage = back.gameObject.AddComponent<Image>();
        backImage.color = PanelBack;
        backImage.raycastTarget = false;
        RanPartyWindowParts.Outline(back, PanelEdge);

        // 24 is the padding on both sides (2 × Pad).
        float innerW = Design.Width - 24f;
        float y = Design.Pad;

        Text hintText = TextAt(Body, "Hint", new Vector4(Design.Pad, y, innerW, 26f),
            Pc ? Tr.T("ข้อความที่ใช้บ่อย - กด Alt + เลข หรือปุ่มแชทด่วน ส่งทันทีในช่องแชทที่เลือกอยู่")
               : Tr.T("ข้อความที่ใช้บ่อย - กดปุ่มแชทด่วน แล้วแตะข้อความ ส่งทันที"),
            TextAnchor.MiddleLeft, TextDim);
        // The hint font is scaled with the window but never drops below MinFont.
        hintText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt((Pc ? 12f : 18f) * Scale));
        // Allow the hint to wrap if the window is narrow on a small
        // screen.
        WrapInside(hintText, 1);
        // Rows start at a fixed 42 whatever the hint's height, matching the 42 header term in
        // Design.Height.
        y = 42f;

        // One row per preset: the key / slot label on the left, the
        // editable message on the right.
        for (int i = 0; i < 10; i++)
        {
            // Left slot label - the shortcut key label on PC
            // (RanQuickChat.KeyLabel), 1 - 0 on phone.
            TextAt(Body, "L" + i, new Vector4(Design.Pad, y, Design.LabelW, Design.RowH),
                Pc ? RanUnityClient.World.RanQuickChat.KeyLabel(i) : (i == 9 ? "0" : (i + 1).ToString()),
                TextAnchor.MiddleLeft, TextOn).fontSize
                = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * Scale));

            // The field starts right of the label column and runs to the right padding. On PC it
            // starts at 12 + 110 = 122 and is 560 − 12 − 122 = 426 wide.
            float fLeft = Design.Pad + Design.LabelW;
            RectTransform input = Place(Body, "F" + i,
                new Vector4(fLeft, y, Design.Width - Design.Pad - fLeft, Design.RowH));
            Image inputImage = input.gameObject.AddComponent<Image>();
            inputImage.color = new Color(0.30f, 0.31f, 0.33f, 1f);
            inputImage.raycastTarget = true;
            RanPartyWindowParts.Outline(input, RowEdge);

            // The text is inset 10 from each side of the field, hence the width minus 20.
            Text textField = TextAt(input, "Text", new Vector4(10f, 0f, Design.Width - Design.Pad - fLeft - 20f, Design.RowH),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            textField.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * Scale));
            // With rich text off, any markup the player types shows literally instead of styling
            // the label.
            textField.supportRichText = false;

            Text placeholder = TextAt(input, "Placeholder", new Vector4(10f, 0f, Design.Width - Design.Pad - fLeft - 20f, Design.RowH),
                Tr.T("(ว่าง)"), TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.35f));
            placeholder.fontSize = textField.fontSize;
            placeholder.fontStyle = FontStyle.Italic;

            InputField inputComponent = input.gameObject.AddComponent<InputField>();
            inputComponent.textComponent = textField;
            inputComponent.placeholder = placeholder;
            inputComponent.targetGraphic = inputImage;
            // Presets are capped at 60 characters on one line.
            inputComponent.characterLimit = 60;
            inputComponent.lineType = InputField.LineType.SingleLine;
            // Storing by i ties row i to preset i for Load, OnOk and OnReset.
            fields[i] = inputComponent;

            y += Design.RowH + Design.Gap;
        }

        // Buttons row - OK / Reset / Cancel, centred. PC keeps them
        // compact at 140 each; the phone gets 200 each.
        y += Design.Pad - Design.Gap;
        float buttonW = Pc ? 140f : 200f;
        // Three buttons plus two 12-wide gaps. On PC that is 3 × 140 + 24 = 444, so left = (560 −
        // 444) / 2 = 58. On phone it is 624, so left = 68.
        float totalButtons = buttonW * 3f + 24f;
        float left = (Design.Width - totalButtons) * 0.5f;

        RectTransform ok = RanPartyWindowParts.RectButton(
            Place, Scale,
            (parent, name, pos, text) => TextAt(parent, name, pos, text, TextAnchor.MiddleLeft), Body, "Ok",
            new Vector4(left, y, buttonW, Design.ButtonH),
            Tr.T("ตกลง"), Color.white, OnOk);

        RectTransform reset = RanPartyWindowParts.RectButton(
            Place, Scale,
            (parent, name, pos, text) => TextAt(parent, name, pos, text, TextAnchor.MiddleLeft), Body, "Reset",
            new Vector4(left + buttonW + 12f, y, buttonW, Design.ButtonH),
            Tr.T("ค่าเริ่มต้น"), new Color(0.95f, 0.85f, 0.7f), OnReset);

        // Cancel hides without writing anything back.
        RectTransform cancel = RanPartyWindowParts.RectButton(
            Place, Scale,
            (parent, name, pos, text) => TextAt(parent, name, pos, text, TextAnchor.MiddleLeft), Body, "Cancel",
            new Vector4(left + (buttonW + 12f) * 2f, y, buttonW, Design.ButtonH),
            Tr.T("ยกเลิก"), new Color(0.85f, 0.85f, 0.85f), Hide);

        // Slightly smaller labels for the buttons.
        foreach (RectTransform rt in new[] { ok, reset, cancel })
        {
            // Looks for a child named Label. A button without one keeps its default font size.
            Text? label = rt.Find("Label")?.GetComponent<Text>();
            if (label != null)
            {
                label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * 0.8f * Scale));
            }
        }
    }

    /// <summary>
    /// Copies the stored text of each slot into its field, discarding whatever the field held.
    /// </summary>
    private void Load()
    {
        for (int i = 0; i < 10; i++)
        {
            if (fields[i] != null)
            {
                fields[i]!.text = RanUnityClient.World.RanQuickChat.Get(i);
            }
        }
    }

    /// <summary>
    /// Every field is written back, even an unchanged or blank one, before a single Save. The
    /// notice is shown only when a RanHudMobile instance exists, and the window then hides.
    /// </summary>
    private void OnOk()
    {
        for (int i = 0; i < 10; i++)
        {
            if (fields[i] != null)
            {
                RanUnityClient.World.RanQuickChat.Set(i, fields[i]!.text);
            }
        }

        RanUnityClient.World.RanQuickChat.Save();
        RanHudMobile.Instance?.ShowNotice(Tr.T("บันทึกข้อความแชทด่วนแล้ว"));
        Hide();
    }

    /// <summary>
    /// Changes only what the fields show. Nothing is stored until OK, and Cancel drops the defaults
    /// as well.
    /// </summary>
    private void OnReset()
    {
        for (int i = 0; i < 10; i++)
        {
            if (fields[i] != null)
            {
                fields[i]!.text = RanUnityClient.World.RanQuickChat.DefaultOf(i);
            }
        }
    }
}
