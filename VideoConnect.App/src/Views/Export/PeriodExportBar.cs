/*
 * Shows a dark bottom bar with a single line of text and a Details button for period export tasks.
 * ShowTasks hands the whole snapshot list to PeriodExportRules, which picks the task the bar
 * features and builds the text. If no task is picked the bar hides; otherwise it sets the text,
 * colour and tooltip and shows itself. The Details button only raises DetailsClicked and passes no
 * task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VideoConnect.Core.Export.Period;

namespace VideoConnect.App.Views.Export
{
    /// <summary>
    /// Bottom bar summarizing period export tasks. It keeps no state of its own and is redrawn from
    /// each full snapshot list.
    /// </summary>
    internal sealed class PeriodExportBar : UserControl
    {
        /// <summary>
        /// With the panel's top padding of 4, a 24-pixel button leaves 4 pixels below it: 32 − 4 −
        /// 24 = 4.
        /// </summary>
        private const int BarHeight = 32;
        private const int ButtonHeight = 24;

        private static readonly Color BarBackColor = Color.FromArgb(32, 32, 32);
        private static readonly Color ButtonBackColor = Color.FromArgb(63, 63, 70);
        private static readonly Color TextColor = Color.White;
        private static readonly Color ErrorTextColor = Color.FromArgb(255, 150, 150);
        private static readonly Font BarFont = new Font("Segoe UI", 9.5f);

        private readonly Label _text;
        /// <summary>
        /// Repeats the label's text, so a line cut short by AutoEllipsis can still be read in full.
        /// </summary>
        private readonly ToolTip _toolTip = new ToolTip();

        public PeriodExportBar()
        {
            // The bar and its button never take focus, so clicking them leaves focus where it was.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Dock = DockStyle.Bottom;
            Height = BarHeight;
            BackColor = BarBackColor;
            // Stays hidden until ShowTasks finds a task to feature.
            Visible = false;

            // UseMnemonic is off, so an "&" in a store or camera name shows as typed instead of
            // underlining the next letter.
            _text = new Label
            {
                Dock = DockStyle.Fill,
                Font = BarFont,
                ForeColor = TextColor,
                BackColor = BarBackColor,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                AutoEllipsis = true,
                UseMnemonic = false
            };

            var details = CreateButton("Подробно");
            details.Click += (sender, e) =>
            {
                // The handler is copied to a local first, so an unsubscribe between the null check
                // and the call can't leave it null.
                var handler = DetailsClicked;
                if (handler != null) handler();
            };
            // GrowAndShrink with WrapContents off keeps the panel exactly one button wide, so the
            // label gets the rest of the width.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 4, 6, 0),
                BackColor = BarBackColor
            };
            buttons.Controls.Add(details);

            // The buttons are added last, so they take the right edge first and the label fills
            // the rest.
            Controls.Add(_text);
            Controls.Add(buttons);
        }

        public event Action DetailsClicked;

        public void ShowTasks(IReadOnlyList<PeriodTaskSnapshot> tasks)
        {
            if (tasks == null) throw new ArgumentNullException("tasks");
            // When no task is chosen for the bar, it hides. The text covers the whole list, while
            // the colour follows only the chosen task's status.
            var barTask = PeriodExportRules.BarTask(tasks);
            if (barTask == null)
            {
                Visible = false;
                return;
            }
            var text = PeriodExportRules.BarText(tasks);
            _text.Text = text;
            // Only Stopped turns the text red; every other status keeps it white.
            _text.ForeColor = barTask.Status == PeriodTaskStatus.Stopped ? ErrorTextColor : TextColor;
            _toolTip.SetToolTip(_text, text);
            Visible = true;
        }

        /// <summary>
        /// MinimumSize fixes only the height at 24; AutoSize still sets the width from the caption.
        /// </summary>
        private static NonFocusButton CreateButton(string text)
        {
            return new NonFocusButton
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, ButtonHeight),
                Margin = new Padding(4, 0, 0, 0),
                Padding = new Padding(6, 0, 6, 0),
                Font = BarFont,
                ForeColor = TextColor,
                BackColor = ButtonBackColor,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                UseMnemonic = false,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip isn't a child control, so it is disposed here.
            if (disposing) _toolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
