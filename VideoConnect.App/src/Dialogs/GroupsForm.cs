/*
 * A dialog that edits the store groups in the AppSettings it is given, in place, so the caller
 * sees each add, rename or delete as soon as it happens. The list rows are rebuilt from Groups
 * after every change, so a row index is also an index into Groups, and SelectedGroup relies on
 * that. Add and rename take a name from TextPromptForm, where null means the prompt was cancelled.
 * Delete asks for confirmation and detaches the group's stores before removing it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VideoConnect.Core.Model;

namespace VideoConnect.App.Dialogs
{
    /// <summary>
    /// Группы магазинов: добавление, переименование и удаление. Изменения сразу вносятся в
    /// переданные рабочие настройки.
    /// </summary>
    internal sealed class GroupsForm : Form
    {
        /// <summary>
        /// The form edits these settings directly and keeps no copy, so closing the dialog does not
        /// undo anything.
        /// </summary>
        private readonly AppSettings _working;
        private readonly ListBox _list;
        private readonly Button _rename;
        private readonly Button _delete;

        public GroupsForm(AppSettings working)
        {
            _working = working;

            DialogStyle.Apply(this, "Группы магазинов");
            ClientSize = new Size(420, 300);

            _list = new ListBox { IntegralHeight = false, Location = new Point(12, 12), Size = new Size(280, 276) };
            _list.SelectedIndexChanged += delegate { UpdateButtons(); };
            _list.DoubleClick += OnRenameClick;

            Button add = CreateButton("Добавить", 0, OnAddClick);
            _rename = CreateButton("Переименовать", 1, OnRenameClick);
            _delete = CreateButton("Удалить", 2, OnDeleteClick);
            Button close = CreateButton("Закрыть", 0, null);
            // Close sits at the bottom edge rather than in the button column: its top is 300 minus
            // 12 minus its own height.
            close.Top = ClientSize.Height - 12 - close.Height;
            close.DialogResult = DialogResult.OK;

            Controls.Add(_list);
            Controls.AddRange(new Control[] { add, _rename, _delete, close });
            // Esc closes the dialog through the same button, which also returns OK.
            CancelButton = close;
            RefreshGroups(0);
        }

        private StoreGroup SelectedGroup
        {
            get
            {
                int index = _list.SelectedIndex;
                // Null when no row is selected (SelectedIndex is -1) or when the index falls
                // outside Groups.
                return index >= 0 && index < _working.Groups.Count ? _working.Groups[index] : null;
            }
        }

        private Button CreateButton(string text, int row, EventHandler onClick)
        {
            // Buttons stack in a column to the right of the list, 34 px apart, so row 2 sits at y
            // = 12 + 68 = 80. A null handler leaves the button with no Click, as with Close, which
            // ends the dialog through its DialogResult.
            var button = new Button { Text = text, Location = new Point(304, 12 + row * 34), Size = new Size(104, 28) };
            if (onClick != null) button.Click += onClick;
            return button;
        }

        /// <summary>The rows follow Groups one to one.</summary>
        private void RefreshGroups(int select)
        {
            // The requested row is clamped into range: after the last of three groups is deleted,
            // select 2 becomes 1. A null name shows as an empty row, so the rows stay in step with
            // Groups.
            _list.Items.Clear();
            foreach (StoreGroup group in _working.Groups) _list.Items.Add(group.Name ?? string.Empty);
            if (_list.Items.Count > 0) _list.SelectedIndex = Math.Max(0, Math.Min(select, _list.Items.Count - 1));
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            _rename.Enabled = SelectedGroup != null;
            _delete.Enabled = SelectedGroup != null;
        }

        private void OnAddClick(object sender, EventArgs e)
        {
            string name = TextPromptForm.Ask(this, "Новая группа", "Название группы:", null);
            if (name == null) return;

            // A new group goes to the bottom of the list.
            _working.Groups.Add(new StoreGroup { Id = Guid.NewGuid(), Name = name });
            RefreshGroups(_working.Groups.Count - 1);
        }

        private void OnRenameClick(object sender, EventArgs e)
        {
            StoreGroup group = SelectedGroup;
            if (group == null) return;

            string name = TextPromptForm.Ask(this, "Переименовать группу", "Название группы:", group.Name);
            if (name == null) return;

            group.Name = name;
            // Renaming keeps the group's position, so the same row stays selected after the
            // rebuild.
            RefreshGroups(_list.SelectedIndex);
        }

        private void OnDeleteClick(object sender, EventArgs e)
        {
            StoreGroup group = SelectedGroup;
            if (group == null) return;
            if (MessageBox.Show(this, "Удалить группу «" + group.Name + "»? Её магазины останутся без группы.", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // The stores are released first, so none is left pointing at a group that is gone.
            foreach (StoreConfig store in _working.Stores)
            {
                if (store.GroupId == group.Id) store.GroupId = null;
            }
            // The index is taken before removal, so the row that moves up into that place becomes
            // selected. Deleting the last row falls back to the new last row through the clamp in
            // RefreshGroups.
            int index = _list.SelectedIndex;
            _working.Groups.Remove(group);
            RefreshGroups(index);
        }
    }
}
