/*
 * A dialog that lists the channels found on a device, each with a check box, ticked beforehand
 * where the probe found the channel available. On OK it turns the ticked rows back into channel
 * numbers through the list of probes. That works because the rows are added in the same order as
 * the channels. After Cancel, CheckedChannels stays null.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VideoConnect.Core.Devices;

namespace VideoConnect.App.Dialogs
{
    /// <summary>
    /// Каналы, найденные на устройстве, с их доступностью; пользователь отмечает те, что нужно
    /// показывать. Доступные каналы отмечены заранее.
    /// </summary>
    internal sealed class ProbeResultForm : Form
    {
        /// <summary>
        /// Kept so that OK can map a ticked row index back to its probe's channel number.
        /// </summary>
        private readonly IReadOnlyList<ChannelProbe> _channels;
        private readonly CheckedListBox _list;

        public ProbeResultForm(string deviceName, IReadOnlyList<ChannelProbe> channels)
        {
            _channels = channels;

            DialogStyle.Apply(this, "Найденные каналы — " + deviceName);
            ClientSize = new Size(380, 400);

            var caption = new Label
            {
                Text = "Отметьте каналы, которые нужно показывать:",
                Location = new Point(12, 12),
                Size = new Size(356, 20),
                UseMnemonic = false
            };
            _list = new CheckedListBox
            {
                IntegralHeight = false,
                CheckOnClick = true,
                Location = new Point(12, 36),
                Size = new Size(356, 308)
            };
            // Rows follow the channels one to one; the user sees channel + 1.
            foreach (ChannelProbe probe in channels)
            {
                // The second argument sets the starting check state, so available channels begin
                // ticked. Zero-based channel 0 is shown to the user as channel 1.
                _list.Items.Add("Канал " + (probe.Channel + 1) + " — " + (probe.Available ? "доступен" : "недоступен"),
                    probe.Available);
            }

            var ok = new Button { Text = "Добавить", Location = new Point(182, 358), Size = new Size(90, 28) };
            ok.Click += delegate
            {
                var ticked = new List<int>();
                // CheckedIndices are row indexes, and each one becomes the Channel of the probe at
                // that row. For example, rows 0 and 2 of probes for channels 4, 5 and 6 give 4 and
                // 6.
                foreach (int index in _list.CheckedIndices) ticked.Add(_channels[index].Channel);
                // Set before DialogResult, which closes the modal dialog, so a caller reading it
                // after OK finds it filled. An empty list means OK was pressed with nothing
                // ticked.
                CheckedChannels = ticked;
                DialogResult = DialogResult.OK;
            };
            var cancel = new Button
            {
                Text = "Отмена",
                DialogResult = DialogResult.Cancel,
                Location = new Point(278, 358),
                Size = new Size(90, 28)
            };

            Controls.AddRange(new Control[] { caption, _list, ok, cancel });
            // Enter presses Add and Esc presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>The ticked channels (zero-based); set only by OK.</summary>
        public IReadOnlyList<int> CheckedChannels { get; private set; }
    }
}
