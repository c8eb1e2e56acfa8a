/*
 * Shows export progress in a strip docked at the bottom of its parent and turns user clicks into
 * events that carry a job id or a file path. Callers pass every job update to ShowState. Active
 * stages (Connecting, Downloading, Building) show text and a Cancel button, while a final stage
 * with nothing pending falls back to ShowIdle. Failed jobs collect in a list and are shown oldest
 * first, each with Retry and Close, before a remembered success is shown with Show in folder.
 * Dismiss and the Close button step through that backlog until the bar hides, and Queued updates
 * never replace an active job on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VideoConnect.Core.Export;

namespace VideoConnect.App.Views.Export
{
    internal sealed class ExportBar : UserControl
    {
        /// <summary>
        /// The buttons panel has 4 px of top padding, so a 24 px button leaves 4 px free at the
        /// bottom of the 32 px bar.
        /// </summary>
        private const int BarHeight = 32;
        private const int ButtonHeight = 24;

        private static readonly Color BarBackColor = Color.FromArgb(32, 32, 32);
        private static readonly Color ButtonBackColor = Color.FromArgb(63, 63, 70);
        private static readonly Color TextColor = Color.White;
        /// <summary>
        /// Light red that SetText uses for failure messages so they stand out on the dark bar.
        /// </summary>
        private static readonly Color ErrorTextColor = Color.FromArgb(255, 150, 150);
        private static readonly Font BarFont = new Font("Segoe UI", 9.5f);

        private readonly Label _text;
        private readonly FlowLayoutPanel _buttons;
        private readonly Button _cancel;
        private readonly Button _showInFolder;
        private readonly Button _retry;
        private readonly Button _close;
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// Failed jobs waiting for the user, in arrival order, with at most one entry per JobId.
        /// ShowIdle shows the first entry, and Dismiss and Retry remove entries by JobId.
        /// </summary>
        private readonly List<ExportJobState> _failures = new List<ExportJobState>();
        /// <summary>
        /// The last successful job, kept when it finished with nothing pending so it can reappear
        /// after the failures are dismissed. Any non-final update clears it.
        /// </summary>
        private ExportJobState _finalDone;
        /// <summary>
        /// True while a Connecting, Downloading or Building state is on screen. Queued updates and
        /// Dismiss are ignored then.
        /// </summary>
        private bool _showingActive;

        public ExportBar()
        {
            // The bar cannot take focus and is skipped by Tab, so when it appears mid-work it does
            // not pull focus from other controls.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Dock = DockStyle.Bottom;
            Height = BarHeight;
            BackColor = BarBackColor;
            // Hidden until the first ShowState call; ShowIdle hides it again once nothing is left
            // to show.
            Visible = false;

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

            _buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 4, 6, 0),
                BackColor = BarBackColor
            };

            _cancel = CreateButton("Отмена");
            _cancel.Click += (sender, e) =>
            {
                // CurrentState is read at click time, so the id is always the job now on screen.
                // Nothing is raised if no state has been shown yet.
                var state = CurrentState;
                if (state != null)
                {
                    var handler = CancelClicked;
                    if (handler != null) handler(state.JobId);
                }
            };
            _showInFolder = CreateButton("Показать в папке");
            _showInFolder.Click += (sender, e) =>
            {
                if (CurrentState != null && CurrentState.FilePath != null)
                {
                    var handler = ShowInFolderClicked;
                    if (handler != null) handler(CurrentState.FilePath);
                }
            };
            _retry = CreateButton("Повторить");
            _retry.Click += (sender, e) =>
            {
                var shown = CurrentState;
                if (shown == null || shown.Stage != ExportStage.Failed) return;
                // The job leaves the backlog at once, and a later Failed update with the same id
                // adds it again. Disabling the button blocks a second click until ShowFinal
                // enables it for the next failure shown.
                _failures.RemoveAll(failure => failure.JobId == shown.JobId);
                _retry.Enabled = false;
                var handler = RetryClicked;
                if (handler != null) handler(shown.JobId);
            };
            _close = CreateButton("×");
            _close.Click += (sender, e) =>
            {
                // Dismiss runs before CloseClicked, so handlers already see the next backlog
                // entry, or the hidden bar, in CurrentState and Visible.
                Dismiss();
                var handler = CloseClicked;
                if (handler != null) handler();
            };
            _toolTip.SetToolTip(_close, "Убрать это сообщение");

            _buttons.Controls.Add(_cancel);
            _buttons.Controls.Add(_showInFolder);
            _buttons.Controls.Add(_retry);
            _buttons.Controls.Add(_close);

            Controls.Add(_text);
            // _buttons is added last, so it docks first and takes its width on the right; the Fill
            // label gets the space that remains.
            Controls.Add(_buttons);
            // All buttons start hidden; ShowState and ShowFinal decide which ones appear.
            ShowButtons(false, false, false, false);
        }

        public event Action<int> CancelClicked;
        public event Action<int> RetryClicked;
        public event Action<string> ShowInFolderClicked;
        public event Action CloseClicked;
        /// <summary>
        /// The job the buttons act on. After ShowIdle hides the bar, it still holds the state that
        /// was passed in.
        /// </summary>
        public ExportJobState CurrentState { get; private set; }

        public void ShowState(ExportJobState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            // Each failure is recorded once per JobId, even while other jobs are pending and it is
            // only on screen briefly.
            if (state.Stage == ExportStage.Failed && _failures.TrueForAll(
                    failure => failure.JobId != state.JobId))
            {
                _failures.Add(state);
            }
            // The last job of a batch has finished. For example, Done with Pending 0 is
            // remembered, but ShowIdle still shows any older failures first.
            if (IsFinal(state.Stage) && state.Pending == 0)
            {
                _showingActive = false;
                // A Failed or Cancelled last job clears the remembered Done, so ShowIdle won't
                // bring back an older success.
                _finalDone = state.Stage == ExportStage.Done ? state : null;
                ShowIdle(state);
                return;
            }
            // A Queued update that arrives while a job is active is dropped, so the progress text
            // and Cancel stay on screen.
            if (state.Stage == ExportStage.Queued && _showingActive) return;

            // Reached for active and Queued stages, and for final stages while other jobs are
            // pending. Those final stages show briefly with no buttons; failed ones use the error
            // color and get no failure-count suffix.
            _finalDone = null;
            _showingActive = IsActive(state);
            CurrentState = state;
            var failed = state.Stage == ExportStage.Failed;
            SetText(failed ? TextFor(state) : WithFailures(TextFor(state)), failed);
            ShowButtons(_showingActive, false, false, false);
            Visible = true;
        }

        public void Dismiss()
        {
            if (_showingActive) return;
            var shown = CurrentState;
            // Dismissing a failure removes it so the next failure or the success can show.
            // Dismissing anything else drops the remembered success and leaves only failures.
            if (shown != null && shown.Stage == ExportStage.Failed)
                _failures.RemoveAll(failure => failure.JobId == shown.JobId);
            else
                _finalDone = null;
            ShowIdle(shown);
        }

        private void ShowIdle(ExportJobState last)
        {
            // The oldest failure comes first, then the last success, otherwise the bar hides. For
            // example, two failures and a success take three Dismiss calls before the bar hides.
            if (_failures.Count > 0)
            {
                ShowFinal(_failures[0]);
                return;
            }
            if (_finalDone != null)
            {
                ShowFinal(_finalDone);
                return;
            }
            CurrentState = last;
            Visible = false;
        }

        private void ShowFinal(ExportJobState state)
        {
            var failed = state.Stage == ExportStage.Failed;
            CurrentState = state;
            SetText(TextFor(state), failed);
            // Re-enables Retry after an earlier click disabled it.
            _retry.Enabled = true;
            // Done gets Show in folder and Failed gets Retry. Both get Close, and Cancel is never
            // shown here.
            ShowButtons(false, !failed, failed, true);
            Visible = true;
        }

        private string WithFailures(string text)
        {
            // For example, two stored failures append " · не удалось: 2" to the progress text.
            return _failures.Count == 0 ? text
                : text + " · не удалось: " + _failures.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Done yields only the file name, and Failed yields store, camera, an HH:mm range and the
        /// error. Other stages yield store, camera, a dd.MM HH:mm–HH:mm range and the phase, plus
        /// the pending count when it is above zero. Stages not listed, including Queued, read as
        /// queued.
        /// </summary>
        internal static string TextFor(ExportJobState state)
        {
            var request = state.Request;
            if (state.Stage == ExportStage.Done)
                return "Готово: " + (String.IsNullOrEmpty(state.FilePath)
                    ? String.Empty : System.IO.Path.GetFileName(state.FilePath));
            if (state.Stage == ExportStage.Failed)
                return "Не удалось выгрузить " + request.StoreName + " · " + request.CameraName
                       + " " + request.Start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                       + "–" + request.End.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                       + ": " + state.Error;

            string phase;
            switch (state.Stage)
            {
                case ExportStage.Connecting: phase = "Подключение…"; break;
                case ExportStage.Downloading:
                    // For example, 42 percent with 2 min 30 s left reads "Скачивание 42 %,
                    // осталось ~3 мин".
                    phase = "Скачивание " + state.Percent.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + " %" + RemainingText(state.Remaining);
                    break;
                case ExportStage.Building: phase = "Сборка файла…"; break;
                case ExportStage.Cancelled: phase = "Отменено"; break;
                default: phase = "В очереди…"; break;
            }
            var text = "Выгрузка: " + request.StoreName + " · " + request.CameraName + ", "
                       + request.Start.ToString("dd.MM HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                       + "–" + request.End.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " — " + phase;
            if (state.Pending > 0)
                text += " · ещё " + state.Pending.ToString(System.Globalization.CultureInfo.InvariantCulture) + " в очереди";
            return text;
        }

        private static string RemainingText(TimeSpan? remaining)
        {
            // Minutes round up, so 61 s shows as 2 min. Less than one minute gets its own phrase,
            // and an unknown remaining time adds nothing.
            if (remaining == null) return String.Empty;
            if (remaining.Value < TimeSpan.FromMinutes(1)) return ", осталось меньше минуты";
            var minutes = (int)Math.Ceiling(remaining.Value.TotalMinutes);
            return ", осталось ~" + minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " мин";
        }

        private static bool IsActive(ExportJobState state)
        {
            return state.Stage == ExportStage.Connecting
                   || state.Stage == ExportStage.Downloading || state.Stage == ExportStage.Building;
        }

        private static bool IsFinal(ExportStage stage)
        {
            return stage == ExportStage.Done || stage == ExportStage.Failed || stage == ExportStage.Cancelled;
        }

        private void SetText(string text, bool error)
        {
            _text.Text = text;
            _text.ForeColor = error ? ErrorTextColor : TextColor;
            _toolTip.SetToolTip(_text, text);
        }

        private void ShowButtons(bool cancel, bool showInFolder, bool retry, bool close)
        {
            _cancel.Visible = cancel;
            _showInFolder.Visible = showInFolder;
            _retry.Visible = retry;
            _close.Visible = close;
        }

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
            // The tooltip is not in Controls, so base disposal does not reach it.
            if (disposing) _toolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
