/*
 * A modal settings editor that works directly on the AppSettings object passed to it and returns
 * that object through Result only when the user saves. Three linked lists drive everything: the
 * store list, built in StoreListLayout.Ordered order, chooses whose devices and cameras fill the
 * other two lists. Every edit changes the working settings first and then rebuilds the affected
 * lists through the Refresh methods. The shared _refreshing flag silences selection and check
 * handlers while a list is refilled. A JSON snapshot taken in the constructor is compared with the
 * current settings on close to decide whether to ask about unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;
using VideoConnect.Core.Model;
using VideoConnect.Core.Security;
using VideoConnect.Core.Storage;
using VideoConnect.Core.Viewing;

namespace VideoConnect.App.Dialogs
{
    /// <summary>
    /// Настройки: управление магазинами, их устройствами и камерами, экспорт/импорт настроек и
    /// смена пароля. В диалог передаётся рабочая копия настроек — её изменения применятся только по
    /// кнопке «Сохранить».
    ///
    /// Магазины на этой вкладке показываются в порядке StoreListLayout.Ordered.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>Пункт выбора группы магазина, означающий «без группы» (элемент 0 списка).</summary>
        private const string NoGroupText = "— без группы —";

        /// <summary>Сообщение о лимите камер в магазине: одинаковое для операции и для переключения галочки.</summary>
        private static readonly string CameraLimitMessage =
            "В магазине можно включить не больше " + CameraMerge.MaxEnabledCameras + " камер";

        /// <summary>
        /// Passed through to the device editor and the config export, and used here to decrypt a
        /// device password before probing it.
        /// </summary>
        private readonly ISecretProtector _secrets;
        private readonly IDeviceClientFactory _devices;
        private readonly ILog _log;

        /// <summary>
        /// The store list, the group picker under it and the buttons that act on the store selected
        /// there.
        /// </summary>
        private readonly ListBox _storeList;
        private readonly Button _storeAdd;
        private readonly Button _storeRename;
        private readonly Button _storeDelete;
        private readonly Button _storeUp;
        private readonly Button _storeDown;
        private readonly Button _storeGroups;
        private readonly ComboBox _groupChoice;

        /// <summary>
        /// Rows in this list follow store.Devices of the selected store one to one, so a row index
        /// is also an index into Devices.
        /// </summary>
        private readonly ListBox _deviceList;
        private readonly Button _deviceAdd;
        private readonly Button _deviceEdit;
        private readonly Button _deviceDelete;
        private readonly Button _deviceFind;

        /// <summary>
        /// A checked list: the check mark of each row mirrors CameraConfig.Enabled and is written
        /// back in OnCameraItemCheck.
        /// </summary>
        private readonly CheckedListBox _cameraList;
        private readonly Button _cameraRename;
        private readonly Button _cameraUp;
        private readonly Button _cameraDown;

        /// <summary>
        /// Not readonly because import replaces the whole working object; every other edit changes
        /// it in place.
        /// </summary>
        private AppSettings _working;
        /// <summary>
        /// A JSON string rather than a reference, because the object it describes is edited in
        /// place and a reference would always compare equal to itself.
        /// </summary>
        private readonly string _initialSnapshot;

        /// <summary>Список во время программного заполнения не должен реагировать на выбор и галочки.</summary>
        private bool _refreshing;

        /// <summary>Порядок, в котором магазины показаны в списке — индексы совпадают с пунктами.</summary>
        private readonly List<StoreConfig> _shownStores = new List<StoreConfig>();

        /// <summary>Порядок, в котором камеры магазина показаны в списке — индексы совпадают с пунктами.</summary>
        private readonly List<CameraConfig> _shownCameras = new List<CameraConfig>();

        /// <summary>
        /// All four arguments are required. The snapshot is taken before any control is built, so
        /// it reflects the settings exactly as they were handed in.
        /// </summary>
        public SettingsForm(AppSettings working, ISecretProtector secrets, IDeviceClientFactory devices, ILog log)
        {
            if (working == null) throw new ArgumentNullException("working");
            if (secrets == null) throw new ArgumentNullException("secrets");
            if (devices == null) throw new ArgumentNullException("devices");
            if (log == null) throw new ArgumentNullException("log");

            _working = working;
            _initialSnapshot = Snapshot(working);

            _secrets = secrets;
            _devices = devices;
            _log = log;

            Text = "Настройки";
            AppIcon.Apply(this);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 680);
            MinimumSize = new Size(820, 560);

            _storeList = new ListBox { IntegralHeight = false };
            // Only the store list has its own selection handler, because a new store means new
            // devices, cameras and group choice; the device and camera lists just update the
            // buttons.
            _storeList.SelectedIndexChanged += OnStoreSelectionChanged;
            _storeAdd = CreateButton("Добавить", OnStoreAddClick);
            _storeRename = CreateButton("Переименовать", OnStoreRenameClick);
            _storeDelete = CreateButton("Удалить", OnStoreDeleteClick);
            _storeUp = CreateButton("▲", delegate { MoveStore(-1); });
            _storeDown = CreateButton("▼", delegate { MoveStore(1); });
            _storeGroups = CreateButton("Группы…", OnStoreGroupsClick);

            _groupChoice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // SelectionChangeCommitted fires only for a choice the user confirms, not for
            // SelectedIndex set in code, so ShowStoreGroup can move the picker without regrouping
            // the store.
            _groupChoice.SelectionChangeCommitted += OnGroupChoiceCommitted;
            // Browsing the drop-down without committing would otherwise leave a group shown that
            // the store does not belong to.
            _groupChoice.DropDownClosed += OnGroupChoiceDropDownClosed;

            _deviceList = new ListBox { IntegralHeight = false };
            _deviceList.SelectedIndexChanged += OnListSelectionChanged;
            // Double-clicking a device row opens the same editor as the Edit button.
            _deviceList.DoubleClick += OnDeviceEditClick;
            _deviceAdd = CreateButton("Добавить устройство", OnDeviceAddClick);
            _deviceEdit = CreateButton("Изменить", OnDeviceEditClick);
            _deviceDelete = CreateButton("Удалить устройство", OnDeviceDeleteClick);
            _deviceFind = CreateButton("Найти камеры", OnFindCamerasClick);

            // CheckOnClick toggles a row with a single click instead of needing a first click to
            // select it.
            _cameraList = new CheckedListBox { IntegralHeight = false, CheckOnClick = true };
            _cameraList.SelectedIndexChanged += OnListSelectionChanged;
            _cameraList.ItemCheck += OnCameraItemCheck;
            _cameraRename = CreateButton("Переименовать камеру", OnCameraRenameClick);
            _cameraUp = CreateButton("▲", delegate { MoveCamera(-1); });
            _cameraDown = CreateButton("▼", delegate { MoveCamera(1); });

            Button export = CreateButton("Экспорт…", OnExportClick);
            Button import = CreateButton("Импорт…", OnImportClick);
            Button changePassword = CreateButton("Сменить пароль администратора", OnChangePasswordClick);
            Button save = CreateButton("Сохранить", OnSaveClick);
            Button cancel = CreateButton("Отмена", null);
            // Closing through Cancel still goes through OnFormClosing, which asks about unsaved
            // changes because DialogResult is not OK.
            cancel.DialogResult = DialogResult.Cancel;
            save.Margin = new Padding(6, 0, 0, 0);
            cancel.Margin = new Padding(6, 0, 0, 0);

            BuildLayout(export, import, changePassword, save, cancel);

            // Makes Esc act as Cancel, with the same unsaved-changes prompt.
            CancelButton = cancel;
            // Fills all three lists at once; with no store to keep, the first shown store is
            // selected.
            RefreshStores(null, 0);
        }

        /// <summary>Результат редактирования; задаётся только кнопкой «Сохранить».</summary>
        public AppSettings Result { get; private set; }

        /// <summary>
        /// Maps a row to _shownStores, not to _working.Stores, because the shown order can differ
        /// from the stored one. Returns null when nothing is selected or the index is out of range.
        /// </summary>
        private StoreConfig SelectedStore
        {
            get
            {
                return _storeList.SelectedIndex >= 0 && _storeList.SelectedIndex < _shownStores.Count
                    ? _shownStores[_storeList.SelectedIndex]
                    : null;
            }
        }

        /// <summary>
        /// Depends on the device rows following store.Devices in the same order, as RefreshDevices
        /// builds them.
        /// </summary>
        private DeviceConfig SelectedDevice
        {
            get
            {
                StoreConfig store = SelectedStore;
                int index = _deviceList.SelectedIndex;
                return store != null && index >= 0 && index < store.Devices.Count ? store.Devices[index] : null;
            }
        }

        /// <summary>
        /// Goes through _shownCameras because rows skip cameras without a matching device, so a row
        /// index can differ from the position in store.Cameras.
        /// </summary>
        private CameraConfig SelectedCamera
        {
            get
            {
                return _cameraList.SelectedIndex >= 0 && _cameraList.SelectedIndex < _shownCameras.Count
                    ? _shownCameras[_cameraList.SelectedIndex]
                    : null;
            }
        }

        private static Button CreateButton(string text, EventHandler onClick)
        {
            // Текст в кнопках длинный («Переименовать камеру» и т. п.), поэтому кнопки
            // подстраиваются под размер текста.
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(32, 28),
                Margin = new Padding(0, 0, 6, 0)
            };
            // A null handler is allowed; Cancel is wired through DialogResult instead of a click
            // handler.
            if (onClick != null) button.Click += onClick;
            return button;
        }

        private static FlowLayoutPanel CreateButtonRow(bool wrap, params Button[] buttons)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = wrap,
                Margin = new Padding(0)
            };
            // Each row is auto-sized, so its height follows the wrapped button lines.
            row.Controls.AddRange(buttons);
            return row;
        }

        private static GroupBox CreateGroup(string title, Control list, params Button[] buttons)
        {
            FlowLayoutPanel row = CreateButtonRow(true, buttons);
            row.Dock = DockStyle.Bottom;
            row.Padding = new Padding(0, 6, 0, 0);

            list.Dock = DockStyle.Fill;

            // The list goes into Controls before the button row; WinForms docks the later control
            // first, so the row claims the bottom strip and the list fills the rest.
            return new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8), Controls = { list, row } };
        }

        /// <summary>Список магазинов с выбором группы выбранного магазина под ним.</summary>
        private Control CreateStoreListPanel()
        {
            var groupCaption = new Label
            {
                Text = "Группа:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 0, 6, 0)
            };
            // Anchored left and right inside the percent column, the picker stretches with the
            // panel while the caption keeps its natural width.
            _groupChoice.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _groupChoice.Margin = new Padding(0);

            var groupRow = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0, 6, 0, 0)
            };
            groupRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            groupRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            groupRow.Controls.Add(groupCaption, 0, 0);
            groupRow.Controls.Add(_groupChoice, 1, 0);

            _storeList.Dock = DockStyle.Fill;
            // As in CreateGroup, the store list is added first so the bottom-docked group row is
            // laid out before the list fills the remaining space.
            return new Panel { Margin = new Padding(0), Controls = { _storeList, groupRow } };
        }

        private void BuildLayout(Button export, Button import, Button changePassword, Button save, Button cancel)
        {
            var lists = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0)
            };
            // Stores take 38% of the width and devices 62%; the two lists together take 42% of the
            // height and cameras 58%, with the footer sized to its buttons.
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            lists.Controls.Add(
                CreateGroup("Магазины", CreateStoreListPanel(),
                    _storeAdd, _storeRename, _storeDelete, _storeUp, _storeDown, _storeGroups), 0, 0);
            lists.Controls.Add(
                CreateGroup("Устройства магазина", _deviceList, _deviceAdd, _deviceEdit, _deviceDelete, _deviceFind), 1, 0);

            GroupBox cameraBox = CreateGroup(
                "Камеры (галочка — показывать в магазине)", _cameraList,
                _cameraRename, _cameraUp, _cameraDown);

            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 8, 0, 0)
            };
            // Служебные действия отделены от подтверждения формы: Save/Cancel стоят в самом углу.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The first column takes all spare width, pushing the auto-sized Save and Cancel row
            // to the right edge.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.Controls.Add(CreateButtonRow(false, export, import, changePassword), 0, 0);
            footer.Controls.Add(CreateButtonRow(false, save, cancel), 1, 0);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(lists, 0, 0);
            root.Controls.Add(cameraBox, 0, 1);
            root.Controls.Add(footer, 0, 2);

            Controls.Add(root);
        }

        // --- Магазины -------------------------------------------------------------------------

        private void RefreshStores(StoreConfig select, int fallbackIndex)
        {
            // Setting SelectedIndex below would raise OnStoreSelectionChanged midway through the
            // rebuild; the flag mutes it, and the dependent lists are refreshed once after the try
            // block.
            _refreshing = true;
            try
            {
                _storeList.Items.Clear();
                _shownStores.Clear();
                // _shownStores and the list items are filled in the same loop from the same
                // sequence, which keeps row i and _shownStores[i] the same store.
                _shownStores.AddRange(StoreListLayout.Ordered(_working));
                foreach (StoreConfig store in _shownStores) _storeList.Items.Add(StoreText(store));

                if (_storeList.Items.Count > 0)
                {
                    // The requested store is looked up by reference; when it is null or no longer
                    // shown, fallbackIndex is used and then clamped. Example: deleting the third
                    // of three stores passes index 2, two stores remain, and Min(2, 1) selects the
                    // new last one.
                    int index = select == null ? -1 : _shownStores.IndexOf(select);
                    if (index < 0) index = fallbackIndex;
                    _storeList.SelectedIndex = Math.Max(0, Math.Min(index, _storeList.Items.Count - 1));
                }
            }
            finally { _refreshing = false; }

            // Runs after the flag is cleared so that the button states computed at the end of
            // these refreshes see the final selection.
            RefreshGroupChoice();
            RefreshDevices(0);
            RefreshCameras(null);
        }

        /// <summary>
        /// Row text is the store name, plus " — " and the group name when the store belongs to a
        /// group.
        /// </summary>
        private string StoreText(StoreConfig store)
        {
            StoreGroup group = StoreListLayout.GroupOf(_working, store);
            return (store.Name ?? string.Empty) + (group == null ? string.Empty : " — " + (group.Name ?? string.Empty));
        }

        /// <summary>Пункты выбора группы под текущий набор групп; пункты пересобираются, только когда группы изменились.</summary>
        private void RefreshGroupChoice()
        {
            // Item 0 is always the no-group entry, so item k stands for _working.Groups[k - 1].
            var items = new List<string> { NoGroupText };
            foreach (StoreGroup group in _working.Groups) items.Add(group.Name ?? string.Empty);

            // Names are compared one by one with ordinal comparison; only a different count or any
            // changed name causes the items to be rebuilt.
            bool changed = _groupChoice.Items.Count != items.Count;
            for (int i = 0; !changed && i < items.Count; i++)
                changed = !string.Equals((string)_groupChoice.Items[i], items[i], StringComparison.Ordinal);

            if (changed)
            {
                _groupChoice.BeginUpdate();
                try
                {
                    _groupChoice.Items.Clear();
                    _groupChoice.Items.AddRange(items.ToArray());
                }
                finally { _groupChoice.EndUpdate(); }
            }

            // Runs even when the items stay unchanged, because a different store may be selected
            // now.
            ShowStoreGroup();
        }

        /// <summary>Показывает в выборе группу выбранного магазина.</summary>
        private void ShowStoreGroup()
        {
            StoreConfig store = SelectedStore;
            StoreGroup group = store == null ? null : StoreListLayout.GroupOf(_working, store);
            // IndexOf returning -1 makes the index 0, so a group missing from Groups is shown as
            // the no-group entry. Example: a store in the second of three groups gives 1 + 1 = 2.
            int index = group == null ? 0 : 1 + _working.Groups.IndexOf(group);
            // Assigning only on a difference avoids redundant SelectedIndexChanged events from the
            // picker.
            if (_groupChoice.SelectedIndex != index) _groupChoice.SelectedIndex = index;
        }

        /// <summary>После закрытия списка без подтверждения выбор возвращается к группе магазина.</summary>
        private void OnGroupChoiceDropDownClosed(object sender, EventArgs e)
        {
            ShowStoreGroup();
        }

        private void RefreshDevices(int select)
        {
            StoreConfig store = SelectedStore;
            _refreshing = true;
            try
            {
                // The rows are rebuilt from the store's Devices in order, which is what
                // SelectedDevice relies on.
                _deviceList.Items.Clear();
                if (store != null)
                    foreach (DeviceConfig device in store.Devices)
                        _deviceList.Items.Add(device.Name + " — " + device.Host + ":" + device.Port);

                // The requested row is clamped to the list, so an index past the end, such as one
                // left over after a deletion, selects the last device.
                if (_deviceList.Items.Count > 0)
                    _deviceList.SelectedIndex = Math.Max(0, Math.Min(select, _deviceList.Items.Count - 1));
            }
            finally { _refreshing = false; }
            UpdateButtons();
        }

        private void RefreshCameras(CameraConfig select)
        {
            StoreConfig store = SelectedStore;
            _refreshing = true;
            try
            {
                _shownCameras.Clear();
                _cameraList.Items.Clear();

                if (store != null)
                {
                    // Device names keyed by Id; cameras whose DeviceId matches no device in this
                    // store are left out of the list entirely.
                    var deviceNames = new Dictionary<Guid, string>();
                    foreach (DeviceConfig device in store.Devices) deviceNames[device.Id] = device.Name;

                    foreach (CameraConfig camera in store.Cameras)
                    {
                        string deviceName;
                        if (!deviceNames.TryGetValue(camera.DeviceId, out deviceName)) continue;
                        _shownCameras.Add(camera);
                        // Channel numbers are shown one-based: a camera on channel 0 is listed as
                        // channel 1.
                        _cameraList.Items.Add(camera.Name + " — " + deviceName + ", канал " + (camera.Channel + 1),
                            camera.Enabled);
                    }
                }

                // The previously selected camera is kept by reference if it is still listed;
                // otherwise the first row is selected, or none when the list is empty.
                int index = select == null ? -1 : _shownCameras.IndexOf(select);
                if (index >= 0) _cameraList.SelectedIndex = index;
                else if (_cameraList.Items.Count > 0) _cameraList.SelectedIndex = 0;
            }
            finally { _refreshing = false; }
            UpdateButtons();
        }

        /// <summary>
        /// Called after every refresh and selection change, so button state always follows the
        /// current selection.
        /// </summary>
        private void UpdateButtons()
        {
            bool hasStore = SelectedStore != null;
            bool hasDevice = SelectedDevice != null;
            bool hasCamera = SelectedCamera != null;
            int cameraRow = _cameraList.SelectedIndex;

            _storeRename.Enabled = hasStore;
            _storeDelete.Enabled = hasStore;
            // Both arrows ask StoreGroupEditing with the same delta that MoveStore passes, so an
            // enabled arrow matches a move that MoveStore can perform.
            _storeUp.Enabled = hasStore && StoreGroupEditing.CanMoveWithinPart(_working, SelectedStore, -1);
            _storeDown.Enabled = hasStore && StoreGroupEditing.CanMoveWithinPart(_working, SelectedStore, 1);
            _groupChoice.Enabled = hasStore;
            _deviceAdd.Enabled = hasStore;
            _deviceEdit.Enabled = hasDevice;
            _deviceDelete.Enabled = hasDevice;
            _deviceFind.Enabled = hasDevice;
            _cameraRename.Enabled = hasCamera;
            // The camera arrows are limited by the row in the shown list, since that list is the
            // order the user moves within.
            _cameraUp.Enabled = hasCamera && cameraRow > 0;
            _cameraDown.Enabled = hasCamera && cameraRow < _shownCameras.Count - 1;
        }

        // --- Обработчики ----------------------------------------------------------------------

        private void OnStoreSelectionChanged(object sender, EventArgs e)
        {
            // Ignored during RefreshStores, which performs these same steps itself after it
            // finishes.
            if (_refreshing) return;
            RefreshGroupChoice();
            RefreshDevices(0);
            RefreshCameras(null);
        }

        private void OnListSelectionChanged(object sender, EventArgs e)
        {
            // Shared by the device and camera lists; changing the device does not re-filter
            // cameras, because the camera list always covers the whole store.
            if (!_refreshing) UpdateButtons();
        }

        private void OnStoreAddClick(object sender, EventArgs e)
        {
            string name = TextPromptForm.Ask(this, "Новый магазин", "Название магазина:", null);
            // Ask returns null when the prompt is cancelled, and nothing changes then.
            if (name == null) return;

            var store = new StoreConfig { Id = Guid.NewGuid(), Name = name };
            // The store is appended to Stores, but its row position comes from
            // StoreListLayout.Ordered; RefreshStores then finds it by reference and selects it.
            _working.Stores.Add(store);
            RefreshStores(store, 0);
        }

        private void OnStoreRenameClick(object sender, EventArgs e)
        {
            StoreConfig store = SelectedStore;
            if (store == null) return;

            string name = TextPromptForm.Ask(this, "Переименовать магазин", "Название магазина:", store.Name);
            if (name == null) return;

            store.Name = name;
            RefreshStores(store, 0);
        }

        private void OnStoreDeleteClick(object sender, EventArgs e)
        {
            StoreConfig store = SelectedStore;
            if (store == null) return;
            if (!Confirm("Удалить магазин «" + store.Name + "»?")) return;

            // The row index is read before removal so that the refresh selects the store that
            // moves into that row, or the new last one.
            int index = _storeList.SelectedIndex;
            _working.Stores.Remove(store);
            RefreshStores(null, index);
        }

        private void MoveStore(int delta)
        {
            StoreConfig store = SelectedStore;
            // The list is rebuilt only when MoveWithinPart reports that a move took place.
            if (store == null || !StoreGroupEditing.MoveWithinPart(_working, store, delta)) return;
            RefreshStores(store, 0);
        }

        private void OnGroupChoiceCommitted(object sender, EventArgs e)
        {
            StoreConfig store = SelectedStore;
            int item = _groupChoice.SelectedIndex;
            // Ignores a missing store and any index outside the items, which number Groups.Count +
            // 1. Example: with three groups, indices 0 to 3 are valid.
            if (store == null || item < 0 || item > _working.Groups.Count) return;

            StoreGroup target = item == 0 ? null : _working.Groups[item - 1];
            // Choosing the store's current group again changes nothing and does not rebuild the
            // list.
            if (target == StoreListLayout.GroupOf(_working, store)) return;

            // Пункты построены из групп по порядку (сверху вниз), поэтому выбор следует уже ему.
            StoreGroupEditing.SetGroup(_working, store, target == null ? (Guid?)null : target.Id);
            RefreshStores(store, 0);
        }

        private void OnStoreGroupsClick(object sender, EventArgs e)
        {
            // Remembered before the dialog so the same store stays selected afterwards; if none
            // was selected, the refresh falls back to the first row.
            StoreConfig store = SelectedStore;
            using (var form = new GroupsForm(_working))
            {
                // GroupsForm receives the working settings directly; its dialog result is not
                // checked, and the lists are rebuilt whichever way it closes.
                form.ShowDialog(this);
            }
            // Границы групп меняют и порядок списка, и набор групп в выборе этого же магазина.
            RefreshStores(store, 0);
        }

        private void OnDeviceAddClick(object sender, EventArgs e)
        {
            StoreConfig store = SelectedStore;
            if (store == null) return;

            // A null device asks the editor for a new device; the added device is selected by its
            // index, the last one.
            using (var form = new DeviceEditForm(null, _secrets))
            {
                if (form.ShowDialog(this) != DialogResult.OK || form.Result == null) return;
                store.Devices.Add(form.Result);
            }
            RefreshDevices(store.Devices.Count - 1);
        }

        private void OnDeviceEditClick(object sender, EventArgs e)
        {
            StoreConfig store = SelectedStore;
            DeviceConfig device = SelectedDevice;
            if (store == null || device == null) return;

            // The row is read before the dialog opens, and the edited copy from form.Result
            // replaces the device at that same position.
            int index = _deviceList.SelectedIndex;
            using (var form = new DeviceEditForm(device, _secrets))
            {
                if (form.ShowDialog(this) != DialogResult.OK || form.Result == null) return;
                store.Devices[index] = form.Result;
            }
            RefreshDevices(index);
            // Camera rows include the device name, so they are rebuilt as well, keeping the
            // selected camera when it is still listed.
            RefreshCameras(SelectedCamera);
        }

        private void OnDeviceDeleteClick(object sender, EventArgs e)
        {
            StoreConfig store = SelectedStore;
            DeviceConfig device = SelectedDevice;
            if (store == null || device == null) return;
            if (!Confirm("Удалить устройство «" + device.Name + "» и его камеры?")) return;

            int index = _deviceList.SelectedIndex;
            // Removal goes by device Id; the confirmation text tells the user that the device's
            // cameras are removed with it.
            store.RemoveDevice(device.Id);
            // The old index is clamped, so the device after the deleted one, or the new last one,
            // becomes selected.
            RefreshDevices(index);
            RefreshCameras(null);
        }

        /// <summary>
        /// Опрашивает устройство о каналах; отмеченные каналы объединяются с уже настроенными
        /// камерами магазина (CameraMerge).
        /// </summary>
        private void OnFindCamerasClick(object sender, EventArgs e)
        {
            StoreConfig store = SelectedStore;
            DeviceConfig device = SelectedDevice;
            if (store == null || device == null) return;

            // Used only in log lines, to identify the device being probed.
            string location = device.Host + ":" + device.Port;
            string password;
            try
            {
                // A device without a stored password probes with an empty password.
                password = device.PasswordProtected == null ? string.Empty : _secrets.Unprotect(device.PasswordProtected);
            }
            catch (SecretUnavailableException ex)
            {
                _log.Error("Поиск камер " + location + ": пароль не расшифровывается (настройки с другого ПК или пользователя), вход не выполняется", ex);
                // A password that cannot be decrypted is reported as wrong credentials, and no
                // login is attempted.
                ShowInfo(TileStatusText.For(TileStatus.WrongCredentials), "Поиск камер", MessageBoxIcon.Warning);
                return;
            }

            var endpoint = new DeviceEndpoint
            {
                Host = device.Host,
                Port = device.Port,
                User = device.User,
                Password = password
            };

            ProbeOutcome outcome;
            try
            {
                // The probe runs under BusyDialog; any exception it raises reaches the catch
                // below, which logs it and shows its message.
                outcome = BusyDialog.Run(this, "Поиск камер…", delegate { return DeviceProbe.Run(_devices, endpoint); });
            }
            catch (Exception ex)
            {
                _log.Error("Поиск камер " + location + ": сбой", ex);
                ShowInfo("Не удалось найти камеры: " + ex.Message, "Поиск камер", MessageBoxIcon.Error);
                return;
            }

            if (!outcome.LoggedIn)
            {
                // A failed login is turned into a status by RetryPolicy and shown with the same
                // wording as a tile status.
                ShowInfo(TileStatusText.For(RetryPolicy.LoginFailureStatus(outcome.Error, false)),
                    "Поиск камер", MessageBoxIcon.Warning);
                return;
            }
            if (outcome.Channels.Count == 0)
            {
                ShowInfo("Устройство не сообщило ни об одном канале", "Поиск камер", MessageBoxIcon.Warning);
                return;
            }

            IReadOnlyList<int> checkedChannels;
            using (var dialog = new ProbeResultForm(device.Name, outcome.Channels))
            {
                // Closing the channel dialog without OK leaves the store's cameras unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.CheckedChannels == null) return;
                checkedChannels = dialog.CheckedChannels;
            }

            // The channel count passed to the merge is the highest reported channel plus one.
            // Example: channels 0, 1 and 3 give 4, so a gap in numbering still counts.
            int found = outcome.Channels.Max(delegate (ChannelProbe c) { return c.Channel; }) + 1;
            // ApplyProbe returns true when some checked channels could not be enabled because of
            // the camera limit; the user is told after the list is refreshed.
            bool limited = CameraMerge.ApplyProbe(store, device, found, checkedChannels);

            _log.Info("Поиск камер " + location + ": каналов " + outcome.Channels.Count + ", отмечено " + checkedChannels.Count
                + (limited ? ", часть отметок отклонена из-за лимита " + CameraMerge.MaxEnabledCameras : string.Empty));

            RefreshCameras(SelectedCamera);
            if (limited) ShowInfo(CameraLimitMessage, "Поиск камер", MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Галочка камеры: если в магазине уже включено предельное число камер, новая отметка
        /// отклоняется и пункт возвращается в прежнее состояние.
        /// </summary>
        private void OnCameraItemCheck(object sender, ItemCheckEventArgs e)
        {
            StoreConfig store = SelectedStore;
            // ItemCheck is raised before the check state changes. During a refill the handler does
            // nothing, so states loaded from camera.Enabled are not written back or checked
            // against the limit.
            if (_refreshing || store == null || e.Index < 0 || e.Index >= _shownCameras.Count) return;

            CameraConfig camera = _shownCameras[e.Index];
            bool wantOn = e.NewValue == CheckState.Checked;
            // Only turning on a camera that is currently off is checked against the limit;
            // unchecking is always accepted.
            if (wantOn && !camera.Enabled && !CameraMerge.CanEnableAnother(store))
            {
                // Putting the current value back into NewValue cancels the change before the check
                // mark moves.
                e.NewValue = e.CurrentValue;
                ShowInfo(CameraLimitMessage, Text, MessageBoxIcon.Warning);
                return;
            }

            camera.Enabled = wantOn;
        }

        private void OnCameraRenameClick(object sender, EventArgs e)
        {
            CameraConfig camera = SelectedCamera;
            if (camera == null) return;

            string name = TextPromptForm.Ask(this, "Переименовать камеру", "Название камеры:", camera.Name);
            if (name == null) return;

            camera.Name = name;
            // Rebuilds the rows to show the new name and keeps this camera selected.
            RefreshCameras(camera);
        }

        /// <summary>Порядок камер — позиции в списке камер магазина в конфигурации.</summary>
        private void MoveCamera(int delta)
        {
            StoreConfig store = SelectedStore;
            int row = _cameraList.SelectedIndex;
            int target = row + delta;
            // Moves are bounded by the shown rows; the arrow buttons are disabled at the ends as
            // well, so this guard covers keyboard or stale clicks.
            if (store == null || SelectedCamera == null || target < 0 || target >= _shownCameras.Count) return;

            CameraConfig camera = _shownCameras[row];
            // The two cameras swap positions in store.Cameras, which can hold unlisted cameras
            // between them. Example: stored [A, B, C] with B unlisted shows [A, C]; moving C up
            // swaps positions 2 and 0, giving [C, B, A].
            Swap(store.Cameras, store.Cameras.IndexOf(camera), store.Cameras.IndexOf(_shownCameras[target]));
            RefreshCameras(camera);
        }

        // --- Файл настроек --------------------------------------------------------------------

        private void OnExportClick(object sender, EventArgs e)
        {
            // The file password is asked for before the file location, so cancelling it leaves no
            // dialog open; null means the user cancelled.
            string filePassword = PasswordPromptForm.AskTwice(this, "Пароль файла настроек", 6);
            if (filePassword == null) return;

            string path;
            using (var dialog = new SaveFileDialog
            {
                Title = "Экспорт настроек",
                Filter = "Файл настроек VideoConnect (*.vcfg)|*.vcfg",
                FileName = "магазины.vcfg",
                DefaultExt = "vcfg",
                AddExtension = true,
                OverwritePrompt = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = dialog.FileName;
            }

            try
            {
                BusyDialog.Run(this, "Сохранение файла настроек…",
                    delegate
                    {
                        // Exports the working settings, including edits not yet saved with the
                        // Save button.
                        File.WriteAllBytes(path, ConfigPackage.Export(_working, _secrets, filePassword));
                        return true;
                    });
            }
            catch (SecretUnavailableException ex)
            {
                _log.Error("Экспорт настроек: пароль устройства не расшифровывается", ex);
                ShowInfo("Не удаётся расшифровать пароль одного из устройств. "
                    + "Откройте устройства и введите пароли заново.",
                    "Экспорт настроек", MessageBoxIcon.Error);
                return;
            }
            catch (Exception ex)
            {
                _log.Error("Не удалось сохранить файл настроек: " + path, ex);
                ShowInfo("Не удалось сохранить файл: " + ex.Message, "Экспорт настроек", MessageBoxIcon.Error);
                return;
            }

            _log.Info("Настройки экспортированы в " + path);
            ShowInfo("Настройки сохранены в " + path, "Экспорт настроек", MessageBoxIcon.Information);
        }

        private void OnImportClick(object sender, EventArgs e)
        {
            // Asked before the file is chosen, because the imported settings replace the whole
            // working object.
            if (!Confirm("Импорт полностью заменит текущие настройки. Продолжить?")) return;

            // Null means the import was cancelled or failed, and the current settings stay in
            // place.
            AppSettings imported = ImportFlow.ImportFromFile(this, _secrets, _log);
            if (imported == null) return;
            AdminPasswordFlow.OfferNewAfterImport(this, imported);
            // Only the working object is replaced; it still goes out through Result only on save,
            // and the close prompt compares it with the original snapshot.
            _working = imported;
            RefreshStores(null, 0);
        }

        private void OnChangePasswordClick(object sender, EventArgs e)
        {
            PasswordHash password = AdminPasswordFlow.AskNew(this, "Новый пароль администратора");
            if (password == null) return;

            // Held only in the working settings until Save, as the message that follows says.
            _working.AdminPassword = password;
            ShowInfo("Новый пароль администратора будет сохранён вместе с остальными настройками.",
                Text, MessageBoxIcon.Information);
        }

        private void OnSaveClick(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it, and OnFormClosing skips the prompt
            // because the result is already OK.
            Result = _working;
            DialogResult = DialogResult.OK;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call runs first so that any FormClosing handler can cancel, in which case
            // no prompt is shown.
            base.OnFormClosing(e);
            // No prompt after Save, during a Windows shutdown, or when the settings match the
            // snapshot.
            if (e.Cancel || DialogResult == DialogResult.OK
                || e.CloseReason == CloseReason.WindowsShutDown || !HasUnsavedChanges()) return;

            DialogResult answer = MessageBox.Show(this, "Сохранить изменения?", Text,
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Yes saves as the Save button does; No closes with Result left null; Cancel or
            // closing the message box keeps the form open.
            if (answer == DialogResult.Yes)
            {
                Result = _working;
                DialogResult = DialogResult.OK;
            }
            else if (answer != DialogResult.No)
            {
                e.Cancel = true;
            }
        }

        private bool HasUnsavedChanges()
        {
            // Content comparison: renaming a store and then renaming it back gives the same JSON,
            // so no prompt is shown.
            return Snapshot(_working) != _initialSnapshot;
        }

        private static string Snapshot(AppSettings settings)
        {
            // Uses the shared JsonSetup settings, so the initial and current snapshots are
            // serialized the same way and can be compared as strings.
            return JsonConvert.SerializeObject(settings, JsonSetup.Settings);
        }

        // --- Диалоги ----------------------------------------------------------------------

        private bool Confirm(string question)
        {
            // The second button, No, is the default, so pressing Enter does not confirm a deletion
            // or an import.
            return MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private void ShowInfo(string message, string caption, MessageBoxIcon icon)
        {
            MessageBox.Show(this, message, caption, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// No bounds checks; MoveCamera passes positions found in the list with IndexOf for cameras
        /// taken from that same list.
        /// </summary>
        private static void Swap<T>(IList<T> list, int a, int b)
        {
            T item = list[a];
            list[a] = list[b];
            list[b] = item;
        }
    }
}
