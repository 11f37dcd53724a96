using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The character's own bag as a side panel of another window (trade, locker, stall, market,
    /// mail): a <see cref="RanBagView"/> filled from <see cref="GameSession.Bag"/>, each item at
    /// its own bag cell, with the owner marking the items its job has already taken.
    /// </summary>
    public sealed class RanBagPanel
    {
        public RanBagView View { get; private set; }
        readonly GameSession.OwnedItem?[] rows = new GameSession.OwnedItem?[RanBagView.TotalCells];

        /// <summary>
        /// Builds the view at panel-local (x, y). The tab rail starts at railOrigin and runs down
        /// when it sits right of the grid, across otherwise. Items are not dragged out of a panel.
        /// </summary>
        public static RanBagPanel Create(RectTransform parent, float x, float y, int columns, int visibleRows,
            RanBagGrid.Style style, Vector2 railOrigin, Vector2 railButton, float railPitch, float scale, Font font, string idPrefix)
        {
            var options = new RanBagView.Options
            {
                Columns = columns,
                VisibleRows = visibleRows,
                Style = style,
                RailOrigin = railOrigin,
                RailButton = railButton,
                RailPitch = railPitch,
                RailVertical = railOrigin.x >= x + RanBagGrid.Width(columns, style),
                AllowDrag = false,
                IdPrefix = idPrefix,
            };
            return new RanBagPanel { View = RanBagView.Create(parent, x, y, options, scale, font) };
        }

        /// <summary>
        /// Refills the view from the bag. <paramref name="decorate"/> tells, per item, whether it
        /// is dimmed (already placed in the owner's job), the corner mark to show (null: none) and
        /// a back tint (null: none).
        /// </summary>
        public void Draw(Func<GameSession.OwnedItem, (bool, string, Color?)> decorate = null)
        {
            Array.Clear(rows, 0, rows.Length);
            View.ClearModel();
            View.SetUsable(GameSession.UsableCells);
            foreach (GameSession.OwnedItem row in GameSession.Bag)
            {
                int cell = row.Cell;
                if (cell < 0 || cell >= rows.Length) continue;
                rows[cell] = row;
                View.SetCell(cell, row);
                if (decorate == null) continue;
                (bool dim, string mark, Color? tint) = decorate(row);
                View.SetDim(cell, dim);
                View.SetMark(cell, mark != null, mark);
                View.SetTint(cell, tint);
            }
            View.Apply();
        }

        /// <summary>Copies the item drawn in each cell, so a tap on cell i finds rows[i].</summary>
        public void CopyRows(GameSession.OwnedItem?[] into)
        {
            if (into == null) return;
            Array.Clear(into, 0, into.Length);
            Array.Copy(rows, into, Math.Min(rows.Length, into.Length));
        }
    }
}
