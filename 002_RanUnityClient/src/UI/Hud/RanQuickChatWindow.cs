namespace RanUnityClient.UI.Hud;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Quick-chat menu - 10 configurable short messages the player
/// can fire off in one tap. Tap a row to send it in the current chat
/// channel. Edit button opens <see cref="RanQuickChatEditWindow"/> so the
/// player can rewrite the presets.</summary>
public sealed class RanQuickChatWindow : RanAtlasWindow
{
    /// <summary>
    /// Destroyed and recreated by every Open, so at most one menu exists and it always shows the
    /// latest saved presets.
    /// </summary>
    private static RanQuickChatWindow? instance;
	public RanQuickChatWindow()
	{
	}

    /// <summary>One row per filled preset; full sizing recomputed when
    /// the list grows / shrinks so unfilled slots collapse instead of
    /// rendering as gaps.</summary>
    private readonly List<GameObject> rows = new List<GameObject>();

    private RectTransform? list;

    private static bool Pc
    {
        get { return RanPcSkillBar.UsesPcLayout; }
    }

    protected override string Title
    {
        get { return Tr.T("แชทด่วน"); }
    }

    protected override Vector2 ClientSize
    {
        // Height is reassigned in Refresh after we know how many
        // rows are actually filled.
        get { return new Vector2(Design.Width, SizeFor(FilledCount())); }
    }

    // Slimmer than the default 0.9 on PC - the row list + Edit/Close
    // don't need a 90% tall panel.
    protected override float HeightFraction
    {
        get { return Pc ? 0.70f : 0.90f; }
    }

    // Drag clamp would fight the relayout each Refresh() once the row
    // count changes (collapsing unfilled slots).
    protected override bool IsDraggable
    {
        get { return false; }
    }

    /// <summary>
    /// Whitespace-only presets count as empty, the same test Refresh uses, so the initial size and
    /// the rows agree.
    /// </summary>
    private static int FilledCount()
    {
        int filled = 0;
        for (int i = 0; i < 10; i++)
        {
            if (!string.IsNullOrWhiteSpace(RanUnityClient.World.RanQuickChat.Get(i)))
            {
                filled++;
            }
        }

        return filled;
    }

    private static float SizeFor(int rowCount)
    {
        // Max(1, ...) keeps room for the single empty-hint row when nothing is filled. Example on
        // PC with 3 filled: 12 + 3 × (42 + 6) + 12 + 40 + 12 = 220.
        return Design.Pad
            + Mathf.Max(1, rowCount) * (Design.RowH + Design.Gap)
            + Design.Pad
            + Design.ButtonH
            + Design.Pad;
    }

    // A Toggle, so the button that opens it is also the one that gets you
    // out again - a tap-only button is a trap when you tap it by mistake.
    public static void Toggle()
    {
        if (instance != null && instance.IsOpen)
        {
            instance.Hide();
            return;
        }

        Open();
    }

    public static void Open()
    {
        // Looked up before the old instance is destroyed, so the new menu goes under the same
        // canvas as the previous one.
        Transform? canvas = FindCanvas();
        if (canvas == null)
        {
            return;
        }

        // Recreate on every open so the list reflects the latest saved
        // presets - the edit window writes the prefs, the next open
        // rebuilds.
        if (instance != null)
        {
            // Unity destroys the old object at the end of the frame. The field is cleared now so
            // nothing below touches it.
            Destroy(instance.gameObject);
            instance = null;
        }

        instance = Create<RanQuickChatWindow>(canvas);
        if (instance == null)
        {
            return;
        }

        instance.Refresh();
        instance.Show();
    }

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

    private static class Design
    {
        public const float Pad = 12f;

        // Two layouts, one set of constants read as properties so we
        // don't sprinkle Pc conditionals everywhere. PC is compact;
        // the phone gets taller rows and a bigger font.
        public static float Width { get { return Pc ? 460f : 620f; } }
        public static float RowH { get { return Pc ? 42f : 70f; } }
        public static float Gap { get { return Pc ? 6f : 10f; } }
        public static float ButtonH { get { return Pc ? 40f : 60f; } }
        public static int Font { get { return Pc ? 15 : 24; } }
    }

    // Monochrome dark, matching the action bar / skill window.
    private static readonly Color PanelBack = Ep1Theme.Deep;
    private static readonly Color PanelEdge = Ep1Theme.Raised;
    private static readonly Color TextDim = Ep1Theme.Muted;

    protected override void BuildContent()
    {
        RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, SizeFor(FilledCount())));
        Image backImage = back.gameObject.AddComponent<Image>();
        backImage.color = PanelBack;
        backImage.raycastTarget = false;
        RanPartyWindowParts.Outline(back, PanelEdge);

        // Stretches the background over the whole Body so it follows later resizes instead of
        // keeping the height computed above.
        back.anchorMax = new Vector2(1f, 1f);
        back.anchorMin = new Vector2(0f, 0f);
        back.offsetMin = Vector2.zero;
        back.offsetMax = Vector2.zero;

        // Parent for every row and button Refresh adds. Refresh depends on BuildContent having set
        // it.
        list = Place(Body, "List", new Vector4(0f, 0f, Design.Width, SizeFor(FilledCount())));
    }

    private void Refresh()
    {
        // Tear down + rebuild any prior rows - cheaper than diffing
        // and the row count is small (10 max).
        foreach (GameObject existing in rows)
        {
            if (existing != null)
            {
                Destroy(existing);
            }
        }

        rows.Clear();

        // Holds slot indices, not positions, so a preset keeps its own slot and key label when
        // earlier slots are empty.
        List<int> filled = new List<int>(10);
        for (int i = 0; i < 10; i++)
        {
            if (!string.IsNullOrWhiteSpace(RanUnityClient.World.RanQuickChat.Get(i)))
            {
                filled.Add(i);
            }
        }

        float y = Design.Pad;
        float innerW = Design.Width - Design.Pad * 2f;

        // With nothing filled, the hint takes exactly one row's height, the row SizeFor reserves.
        if (filled.Count == 0)
        {
            Text emptyHint = TextAt(list!, "Empty",
                new Vector4(Design.Pad, y, innerW, Design.RowH),
                Tr.T("ยังไม่ได้ตั้งข้อความ - กด \"ตั้งข้อความ\" ข้างล่าง"),
                TextAnchor.MiddleCenter, TextDim);
            emptyHint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * 0.8f * Scale));
            rows.Add(emptyHint.gameObject);
            y += Design.RowH + Design.Gap;
        }
        else
        {
            foreach (int slot in filled)
            {
                int captured = slot;
                string label = RanUnityClient.World.RanQuickChat.Get(slot);

                RectTransform button = RanPartyWindowParts.RectButton(
                    Place, Scale,
                    (parent, name, pos, text) => TextAt(parent, name, pos, text, TextAnchor.MiddleLeft), list!,
                    "Q" + slot,
                    new Vector4(Design.Pad, y, innerW, Design.RowH),
                    label, Color.white, () =>
                    {
                        // The menu closes only when Send reports success. Otherwise it stays open.
                        if (RanUnityClient.World.RanQuickChat.Send(captured))
                        {
                            Hide();
                        }
                    });

                // RowH is tall (70 phone / 42 PC); re-anchor the label
                // dead-centre so the message sits in the middle of the
                // row, left-aligned with a slight nudge from the left
                // wall.
                Text? rowLabel = button.Find("Label")?.GetComponent<Text>();
                if (rowLabel != null)
                {
                    rowLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * Scale));
                    rowLabel.alignment = TextAnchor.MiddleLeft;
                    RectTransform labelRt = (RectTransform)rowLabel.transform;

                    // Reserve the right-hand strip for the key label
                    // on PC so long preset messages can't run
                    // underneath it, AND make the Text itself narrower
                    // so the line-wrapper has somewhere to break lines
                    // - without setting sizeDelta the Text inherits
                    // the button's full width and overflows on long
                    // text.
                    labelRt.anchoredPosition = new Vector2(14f * Scale, 0f);
                    // Set on the RectTransform directly, so Scale is applied by hand. Example: PC
                    // innerW is 460 - 24 = 436, giving 436 - 14 - 96 = 326 before Scale. Phone
                    // gives 596 - 28 = 568.
                    labelRt.sizeDelta = new Vector2((innerW - 14f - (Pc ? 96f : 14f)) * Scale, Design.RowH * Scale);
                    rowLabel.horizontalOverflow = HorizontalWrapMode.Wrap;

                    // Defensive auto-shrink - if a preset is longer
                    // than the row even at the wrapped width, the
                    // font steps down to keep all the text on screen.
                    rowLabel.resizeTextForBestFit = true;
                    // Best fit can only shrink the text, down to 60 % of Design.Font (PC 15 → 9,
                    // phone 24 → 14, times Scale, never under MinFont).
                    rowLabel.resizeTextMinSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * 0.6f * Scale));
                    rowLabel.resizeTextMaxSize = rowLabel.fontSize;
                }

                // PC also pins the matching shortcut key label
                // (RanQuickChat.KeyLabel) to the right edge of the row.
                // Phone rows don't carry the keycap since there's no
                // keyboard.
                if (Pc)
                {
                    // The key label is 80 wide and sits 6 in from the right, inside the 96 strip
                    // kept free of message text.
                    TextAt(button, "Key",
                        new Vector4(innerW - 86f, 0f, 80f, Design.RowH),
                        RanUnityClient.World.RanQuickChat.KeyLabel(slot),
                        TextAnchor.MiddleRight, TextDim).fontSize
                        = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                }

                rows.Add(button.gameObject);
                y += Design.RowH + Design.Gap;
            }
        }

        // Replaces the last row's trailing Gap with a Pad above the buttons.
        y += Design.Pad - Design.Gap;

        // Edit / Close buttons - anchored under whatever the row count
        // produced. 150 wide each on PC, 220 on phone.
        float buttonW = Pc ? 150f : 220f;

        RectTransform edit = RanPartyWindowParts.RectButton(
            Place, Scale,
            (parent, name, pos, text) => TextAt(parent, name, pos, text, TextAnchor.MiddleLeft), list!,
            "Edit",
            new Vector4(Design.Width * 0.5f - buttonW - 6f, y, buttonW, Design.ButtonH),
            Tr.T("ตั้งข้อความ"), new Color(0.85f, 0.92f, 1f), () =>
            {
                // The menu hides first. The next Open recreates it, which picks up whatever the
                // editor saved.
                Hide();
                RanQuickChatEditWindow.Open();
            });

        RectTransform close = RanPartyWindowParts.RectButton(
            Place, Scale,
            (parent, name, pos, text) => TextAt(parent, name, pos, text, TextAnchor.MiddleLeft), list!,
            "Close",
            new Vector4(Design.Width * 0.5f + 6f, y, buttonW, Design.ButtonH),
            Tr.T("ปิด"), new Color(0.85f, 0.85f, 0.85f), Hide);

        foreach (RectTransform button in new[] { edit, close })
        {
            Text? label = button.Find("Label")?.GetComponent<Text>();
            if (label != null)
            {
                label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * 0.8f * Scale));
            }

            // Buttons join rows too, so a later Refresh destroys them along with the preset rows.
            rows.Add(button.gameObject);
        }

        // Resize the window so it matches the actual filled-row count.
        // The width stays fixed; the panel just gets shorter when fewer
        // rows are filled.
        ResizeClient(new Vector2(Design.Width, y + Design.ButtonH + Design.Pad));
    }
}
