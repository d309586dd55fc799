/*
 * Builds the Rhino docked panel that holds the collaboration and motion-planning settings, shows
 * them as three grouped forms, and drives a websocket client. The constructor runs in a fixed
 * order: hard-coded defaults, then saved settings over them, then controls seeded from the result,
 * and only then the change handlers, which copy each control's value back into a private backing
 * field. Public getters and the two snapshot methods read those fields, not the controls. The
 * buttons hand selected Rhino objects to the client, connection events re-enable the buttons on
 * the UI thread, and disposal detaches every handler, saves settings and disposes the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CollabFab;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Color = System.Drawing.Color;

namespace CollabFabRH
{
    /// <summary>
    /// Carries the same GUID string as PanelId, so the attribute and the field name the same panel.
    /// </summary>
    [System.Runtime.InteropServices.Guid("68d27df5-6f47-4fc9-bc4c-112a54be5ea1")]
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "<Pending>")]
    public sealed class CollabFabPanel : Panel
    {
        /// <summary>
        /// Must stay equal to the Guid attribute above; both are written out as the same literal.
        /// </summary>
        public static readonly Guid PanelId = new("68d27df5-6f47-4fc9-bc4c-112a54be5ea1");
        /// <summary>
        /// Immutable copy of the designer and preview values, filled only by
        /// GetPreviewIdentitySnapshot, so a caller keeps a consistent set even if the user edits
        /// the panel afterwards.
        /// </summary>
        public sealed class PreviewIdentitySnapshot
        {
            public string DesignerName { get; init; }
            public Color DesignerColor { get; init; }
            public bool HasDesignerIdentity { get; init; }
            /// <summary>
            /// Holds width, depth and height in that order, in an array the snapshot owns.
            /// </summary>
            public double[] Dimensions { get; init; }
            public Plane Plane { get; init; }
        }

        /// <summary>
        /// Immutable copy of the planner settings, filled by GetCuroboSettingsSnapshot from the
        /// public getters.
        /// </summary>
        public sealed class CuroboSettingsSnapshot
        {
            public string CuroboUrl { get; init; }
            public string SecondCuroboUrl { get; init; }
            public bool Visualize { get; init; }
            /// <summary>
            /// A one-element list, copied from the panel, so changing it leaves the panel
            /// untouched.
            /// </summary>
            public List<double> Start { get; init; }
            public double CuroboScale { get; init; }
            public double VisualScale { get; init; }
            public bool BroadcastRobotSim { get; init; }
            public int SelectedRobotKey { get; init; }
            public double SelectedRobotOffset { get; init; }
            public double OtherRobotOffset { get; init; }
        }

        private readonly TextBox _urlTextBox;
        private readonly TextBox _curoboUrlTextBox;
        private readonly TextBox _secondCuroboUrlTextBox;
        private readonly TextBox _designerTextBox;
        private readonly ColorPicker _designerColorPicker;
        private readonly NumericStepper _previewWidthStepper;
        private readonly NumericStepper _previewDepthStepper;
        private readonly NumericStepper _previewHeightStepper;
        private readonly NumericStepper _previewOriginXStepper;
        private readonly NumericStepper _previewOriginYStepper;
        private readonly NumericStepper _previewOriginZStepper;
        private readonly CheckBox _visualizeCheckBox;
        private readonly CheckBox _broadcastRobotSimCheckBox;
        private readonly CheckBox _showRemovedCheckBox;
        private readonly NumericStepper _startStepper;
        private readonly NumericStepper _curoboScaleStepper;
        private readonly NumericStepper _visualScaleStepper;
        private readonly NumericStepper _selectedRobotOffsetStepper;
        private readonly NumericStepper _otherRobotOffsetStepper;
        private readonly Label _tagsLabel;
        private readonly DropDown _robotKeyDropDown;
        private readonly Button _connectButton;
        private readonly Button _submitButton;
        private readonly Button _deleteButton;
        private readonly Button _restoreButton;
        private readonly Label _statusLabel;
        /// <summary>
        /// Owned by this panel: created in the constructor and disposed in Dispose.
        /// </summary>
        private readonly CollabFabWebSocketClient _client;
        /// <summary>
        /// Loaded settings object that is kept and written back in SaveSettings, so values the
        /// panel never edits are saved as they were loaded.
        /// </summary>
        private readonly PanelSettings _settings;
        /// <summary>
        /// The backing fields below are the panel's state; handlers keep them in step with the
        /// controls, and every getter reads them.
        /// </summary>
        private string _curoboUrlValue;
        private string _secondCuroboUrlValue;
        private string _designerNameValue;
        private Color _designerColorValue;
        /// <summary>
        /// Always three entries (width, depth, height); each change assigns a new array, so arrays
        /// handed out earlier are not altered.
        /// </summary>
        private double[] _previewDimensionsValue;
        private Point3d _previewOriginValue;
        private bool _visualizeValue;
        /// <summary>
        /// One-element list; replaced, not edited, when the Start stepper changes.
        /// </summary>
        private List<double> _startValue;
        private double _curoboScaleValue;
        private double _visualScaleValue;
        private bool _broadcastRobotSimValue;
        private bool _showRemovedValue;
        /// <summary>
        /// The dropdown handler only writes 0 or 1, but at start-up the value comes straight from
        /// saved settings.
        /// </summary>
        private int _selectedRobotKeyValue;
        private double _selectedRobotOffsetValue;
        private double _otherRobotOffsetValue;
        public string CuroboUrl => _curoboUrlValue;
        public string SecondCuroboUrl => _secondCuroboUrlValue;
        public string DesignerName => _designerNameValue;
        /// <summary>
        /// Whitespace-only or null names count as no identity.
        /// </summary>
        public bool HasDesignerIdentity => !string.IsNullOrWhiteSpace(DesignerName);
        public Color DesignerColor => _designerColorValue;
        public bool Visualize => _visualizeValue;
        /// <summary>
        /// Returns a fresh copy each call, so callers cannot change the stored list through it.
        /// </summary>
        public List<double> Start => _startValue.ToList();
        public double CuroboScale => _curoboScaleValue;
        public double VisualScale => _visualScaleValue;
        public bool BroadcastRobotSim => _broadcastRobotSimValue;
        public bool ShowRemoved => _showRemovedValue;
        public int SelectedRobotKey => _selectedRobotKeyValue;
        public double SelectedRobotOffset => _selectedRobotOffsetValue;
        public double OtherRobotOffset => _otherRobotOffsetValue;
        public static Plane BaseTransformPlane => Plane.WorldXY;
        /// <summary>
        /// RhinoCommon's Plane.Flip swaps the X and Y axes and reverses Z, so this plane has its X
        /// along world Y and its normal pointing down world Z. Plane is a struct, so each get flips
        /// a new copy and WorldXY is not affected.
        /// </summary>
        public static Plane PreviewPlane
        {
            get
            {
                var plane = Plane.WorldXY;
                plane.Flip();
                return plane;
            }
        }
        /// <summary>
        /// Dimensions are copied with ToArray, and the plane is a struct copy with only its origin
        /// replaced. With defaults this gives dimensions [44, 122, 140] on the flipped plane at
        /// (650, -450, 900).
        /// </summary>
        public PreviewIdentitySnapshot GetPreviewIdentitySnapshot() => new()
        {
            DesignerName = DesignerName,
            DesignerColor = DesignerColor,
            HasDesignerIdentity = HasDesignerIdentity,
            Dimensions = _previewDimensionsValue.ToArray(),
            Plane = PreviewPlane with { Origin = _previewOriginValue }
        };
        /// <summary>
        /// Start is already a copy from its getter; the other values are immutable or value types.
        /// </summary>
        public CuroboSettingsSnapshot GetCuroboSettingsSnapshot() => new()
        {
            CuroboUrl = CuroboUrl,
            SecondCuroboUrl = SecondCuroboUrl,
            Visualize = Visualize,
            Start = Start,
            CuroboScale = CuroboScale,
            VisualScale = VisualScale,
            BroadcastRobotSim = BroadcastRobotSim,
            SelectedRobotKey = SelectedRobotKey,
            SelectedRobotOffset = SelectedRobotOffset,
            OtherRobotOffset = OtherRobotOffset
        };
        /// <summary>
        /// Created at the end of the constructor with the values current then; this class does not
        /// write its properties again when the controls change.
        /// </summary>
        public CuroboCommunicator CuroboCommunicator;
        /// <summary>
        /// Order matters: backing values must be final before the controls are seeded, and handlers
        /// are attached only after all controls exist, so seeding does not run them.
        /// </summary>
        public CollabFabPanel()
        {
            _client = new CollabFabWebSocketClient();
            // Defaults used when no saved settings exist or a saved value is null.
            _curoboUrlValue = "https://planner-b.example/generate";
            _secondCuroboUrlValue = "https://planner-a.example/generate";
            _designerNameValue = "designer";
            _designerColorValue = Color.Turquoise;
            _previewDimensionsValue = [44, 122, 140];
            _previewOriginValue = new(650, -450, 900);
            _startValue = [0];
            _curoboScaleValue = 0.001;
            _visualScaleValue = 1.0;
            _broadcastRobotSimValue = true;
            _selectedRobotKeyValue = 1;
            _selectedRobotOffsetValue = -273;
            _otherRobotOffsetValue = -155;
            // Saved settings replace each default they hold; a missing or unreadable file keeps them.
            _settings = PanelSettings.Load() ?? new PanelSettings();
            _curoboUrlValue = _settings.CuroboUrl ?? _curoboUrlValue;
            _secondCuroboUrlValue = _settings.SecondCuroboUrl ?? _secondCuroboUrlValue;
            _designerNameValue = _settings.DesignerName ?? _designerNameValue;
            // A null saved colour keeps Turquoise; a present value is read as a packed ARGB
            // integer.
            _designerColorValue = _settings.DesignerColorArgb is int argb ? Color.FromArgb(argb) : _designerColorValue;
            // Each dimension falls back on its own: a saved width of 60 with no depth or height
            // gives [60, 122, 140].
            _previewDimensionsValue = [_settings.PreviewWidth ?? _previewDimensionsValue[0], _settings.PreviewDepth ?? _previewDimensionsValue[1], _settings.PreviewHeight ?? _previewDimensionsValue[2]];
            _previewOriginValue = new(_settings.PreviewOriginX ?? _previewOriginValue.X, _settings.PreviewOriginY ?? _previewOriginValue.Y, _settings.PreviewOriginZ ?? _previewOriginValue.Z);
            // Only one Start value is stored, so the list is rebuilt with a single element.
            _startValue = [_settings.Start ?? _startValue[0]];
            _curoboScaleValue = _settings.CuroboScale ?? _curoboScaleValue;
            _visualScaleValue = _settings.VisualScale ?? _visualScaleValue;
            _visualizeValue = _settings.Visualize ?? _visualizeValue;
            _broadcastRobotSimValue = _settings.BroadcastRobotSim ?? _broadcastRobotSimValue;
            _showRemovedValue = _settings.ShowRemoved ?? _showRemovedValue;
            _selectedRobotKeyValue = _settings.SelectedRobotKey ?? _selectedRobotKeyValue;
            _selectedRobotOffsetValue = _settings.SelectedRobotOffset ?? _selectedRobotOffsetValue;
            _otherRobotOffsetValue = _settings.OtherRobotOffset ?? _otherRobotOffsetValue;
            // The websocket address has no backing field; it lives only in this text box and is
            // read on connect and on save.
            _urlTextBox = new TextBox { Text = _settings.WebSocketUrl ?? "wss://sync.example" };
            _curoboUrlTextBox = new TextBox { Text = _curoboUrlValue };
            _secondCuroboUrlTextBox = new TextBox { Text = _secondCuroboUrlValue };
            _designerTextBox = new TextBox { Text = _designerNameValue };
            // Starts from _designerColorValue; the picker's ValueChanged handler is not attached yet.
            _designerColorPicker = new ColorPicker { Value = Eto.Drawing.Color.FromArgb(_designerColorValue.ToArgb()) };
            // The preview steppers move in steps of 10 and show whole numbers.
            _previewWidthStepper = new NumericStepper { Value = _previewDimensionsValue[0], Increment = 10, DecimalPlaces = 0 };
            _previewDepthStepper = new NumericStepper { Value = _previewDimensionsValue[1], Increment = 10, DecimalPlaces = 0 };
            _previewHeightStepper = new NumericStepper { Value = _previewDimensionsValue[2], Increment = 10, DecimalPlaces = 0 };
            _previewOriginXStepper = new NumericStepper { Value = _previewOriginValue.X, Increment = 10, DecimalPlaces = 0 };
            _previewOriginYStepper = new NumericStepper { Value = _previewOriginValue.Y, Increment = 10, DecimalPlaces = 0 };
            _previewOriginZStepper = new NumericStepper { Value = _previewOriginValue.Z, Increment = 10, DecimalPlaces = 0 };
            _visualizeCheckBox = new CheckBox { Checked = _visualizeValue };
            // Start moves by 0.1 and shows two decimals.
            _startStepper = new NumericStepper { Value = _startValue[0], Increment = 0.1, DecimalPlaces = 2 };
            // Three decimals are needed to show the default of 0.001 and its 0.001 step.
            _curoboScaleStepper = new NumericStepper { Value = _curoboScaleValue, Increment = 0.001, DecimalPlaces = 3 };
            _visualScaleStepper = new NumericStepper { Value = _visualScaleValue, Increment = 0.1, DecimalPlaces = 2 };
            _selectedRobotOffsetStepper = new NumericStepper { Value = _selectedRobotOffsetValue, Increment = 10, DecimalPlaces = 0 };
            _otherRobotOffsetStepper = new NumericStepper { Value = _otherRobotOffsetValue, Increment = 10, DecimalPlaces = 0 };
            _broadcastRobotSimCheckBox = new CheckBox { Checked = _broadcastRobotSimValue };
            _showRemovedCheckBox = new CheckBox { Checked = _showRemovedValue };
            _connectButton = new Button { Text = "Connect" };
            // Submit, Delete and Restore start disabled; only OnConnectionChanged enables them.
            _submitButton = new Button { Text = "Submit", Enabled = false };
            _deleteButton = new Button { Text = "Delete", Enabled = false };
            _restoreButton = new Button { Text = "Restore", Enabled = false };
            _statusLabel = new Label { Text = "Disconnected" };
            _tagsLabel = new Label { Text = "[Lab A : 0] [Lab B : 1]" };
            // The dropdown's Tag values match the item indices, but OnRobotKeyChanged reads
            // SelectedIndex and ignores Tag.
            var robotOptionFirst = new ListItem { Text = "Lab A", Tag = 0 };
            var robotOptionSecond = new ListItem { Text = "Lab B", Tag = 1 };
            _robotKeyDropDown = new DropDown();
            _robotKeyDropDown.Items.Add(robotOptionFirst);
            _robotKeyDropDown.Items.Add(robotOptionSecond);
            // Set before the handler is attached, so _selectedRobotKeyValue keeps its initialised
            // value and does not come from this change.
            _robotKeyDropDown.SelectedIndex = _selectedRobotKeyValue;
            // From here on each control writes its value into its backing field on every change.
            _curoboUrlTextBox.TextChanged += OnCuroboUrlChanged;
            _secondCuroboUrlTextBox.TextChanged += OnSecondCuroboUrlChanged;
            _designerTextBox.TextChanged += OnDesignerTextChanged;
            _designerColorPicker.ValueChanged += OnDesignerColorChanged;
            // All six preview steppers share one handler, which rebuilds both the dimensions and
            // the origin from all six controls.
            _previewWidthStepper.ValueChanged += OnPreviewDefaultsChanged;
            _previewDepthStepper.ValueChanged += OnPreviewDefaultsChanged;
            _previewHeightStepper.ValueChanged += OnPreviewDefaultsChanged;
            _previewOriginXStepper.ValueChanged += OnPreviewDefaultsChanged;
            _previewOriginYStepper.ValueChanged += OnPreviewDefaultsChanged;
            _previewOriginZStepper.ValueChanged += OnPreviewDefaultsChanged;
            _visualizeCheckBox.CheckedChanged += OnVisualizeCheckedChanged;
            _startStepper.ValueChanged += OnStartValueChanged;
            _curoboScaleStepper.ValueChanged += OnCuroboScaleChanged;
            _visualScaleStepper.ValueChanged += OnVisualScaleChanged;
            _selectedRobotOffsetStepper.ValueChanged += OnSelectedRobotOffsetChanged;
            _otherRobotOffsetStepper.ValueChanged += OnOtherRobotOffsetChanged;
            _broadcastRobotSimCheckBox.CheckedChanged += OnBroadcastRobotSimCheckedChanged;
            _showRemovedCheckBox.CheckedChanged += OnShowRemovedCheckedChanged;
            _robotKeyDropDown.SelectedIndexChanged += OnRobotKeyChanged;
            // The client gets a back-reference to this panel before the connection event is
            // attached.
            _client.Panel = this;
            _client.ConnectionChanged += OnConnectionChanged;
            _connectButton.Click += OnConnectButtonClick;
            _submitButton.Click += OnSubmitButtonClick;
            _deleteButton.Click += OnDeleteButtonClick;
            _restoreButton.Click += OnRestoreButtonClick;
            // Each group is a titled box around a two-column table; rows with an empty label keep
            // their control in the second column.
            var connectionGroup = CreateGroup(
                "Connection",
                CreateFieldRows(
                    ("WebSocket URL", _urlTextBox),
                    ("Status", _statusLabel),
                    (string.Empty, _connectButton),
                    (string.Empty, _submitButton),
                    (string.Empty, _deleteButton),
                    (string.Empty, _restoreButton),
                    ("Show Removed", _showRemovedCheckBox)));
            var previewGroup = CreateGroup(
                "Preview",
                CreateFieldRows(
                    ("Designer", _designerTextBox),
                    ("Designer Color", _designerColorPicker),
                    ("Dimensions", new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items =
                        {
                            new StackLayoutItem(_previewWidthStepper, true),
                            new StackLayoutItem(_previewDepthStepper, true),
                            new StackLayoutItem(_previewHeightStepper, true)
                        }
                    }),
                    ("Origin", new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items =
                        {
                            new StackLayoutItem(_previewOriginXStepper, true),
                            new StackLayoutItem(_previewOriginYStepper, true),
                            new StackLayoutItem(_previewOriginZStepper, true)
                        }
                    })));
            var curoboGroup = CreateGroup(
                "Curobo",
                CreateFieldRows(
                    ("Robot Tags", _tagsLabel),
                    ("Curobo URL", _curoboUrlTextBox),
                    ("Second URL", _secondCuroboUrlTextBox),
                    ("Robot", _robotKeyDropDown),
                    ("Visualize / Broadcast", new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 16,
                        Items =
                        {
                            new StackLayoutItem(_visualizeCheckBox, false),
                            new StackLayoutItem(_broadcastRobotSimCheckBox, false)
                        }
                    }),
                    ("Selected Offset", _selectedRobotOffsetStepper),
                    ("Other Offset", _otherRobotOffsetStepper),
                    ("Start", _startStepper),
                    ("Curobo Scale", _curoboScaleStepper),
                    ("Visual Scale", _visualScaleStepper)));
            // The groups stack top to bottom and stretch to the panel width.
            Content = new StackLayout
            {
                Padding = 12,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    connectionGroup,
                    previewGroup,
                    curoboGroup,
                    new Label { Text = "Build: dev-rhino-sync-01" }
                }
            };
            // Built last so it receives the fully loaded values through the public getters.
            CuroboCommunicator = new CuroboCommunicator
            {
                URL = CuroboUrl,
                Panel = this,
                WebSocketClient = _client,
                Start = Start,
                Visualize = Visualize,
                CuroboScale = CuroboScale,
                VisualScale = VisualScale,
                BroadcastSimulation = BroadcastRobotSim,
                BroadcastRobotTag = SelectedRobotKey
            };
        }
        /// <summary>
        /// Teardown runs only for an explicit dispose: handlers first, then settings, then the
        /// client. SaveSettings reads _urlTextBox.Text, so it runs before base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _curoboUrlTextBox.TextChanged -= OnCuroboUrlChanged;
                _secondCuroboUrlTextBox.TextChanged -= OnSecondCuroboUrlChanged;
                _designerTextBox.TextChanged -= OnDesignerTextChanged;
                _designerColorPicker.ValueChanged -= OnDesignerColorChanged;
                _previewWidthStepper.ValueChanged -= OnPreviewDefaultsChanged;
                _previewDepthStepper.ValueChanged -= OnPreviewDefaultsChanged;
                _previewHeightStepper.ValueChanged -= OnPreviewDefaultsChanged;
                _previewOriginXStepper.ValueChanged -= OnPreviewDefaultsChanged;
                _previewOriginYStepper.ValueChanged -= OnPreviewDefaultsChanged;
                _previewOriginZStepper.ValueChanged -= OnPreviewDefaultsChanged;
                _visualizeCheckBox.CheckedChanged -= OnVisualizeCheckedChanged;
                _startStepper.ValueChanged -= OnStartValueChanged;
                _curoboScaleStepper.ValueChanged -= OnCuroboScaleChanged;
                _visualScaleStepper.ValueChanged -= OnVisualScaleChanged;
                _selectedRobotOffsetStepper.ValueChanged -= OnSelectedRobotOffsetChanged;
                _otherRobotOffsetStepper.ValueChanged -= OnOtherRobotOffsetChanged;
                _broadcastRobotSimCheckBox.CheckedChanged -= OnBroadcastRobotSimCheckedChanged;
                _showRemovedCheckBox.CheckedChanged -= OnShowRemovedCheckedChanged;
                _robotKeyDropDown.SelectedIndexChanged -= OnRobotKeyChanged;
                _connectButton.Click -= OnConnectButtonClick;
                _submitButton.Click -= OnSubmitButtonClick;
                _deleteButton.Click -= OnDeleteButtonClick;
                _restoreButton.Click -= OnRestoreButtonClick;
                // Detached before the client is disposed, so nothing the client raises while
                // closing reaches OnConnectionChanged.
                _client.ConnectionChanged -= OnConnectionChanged;
                SaveSettings();
                _client.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Writes the current values; those the panel has no control for go back as they were loaded.
        /// </summary>
        private void SaveSettings()
        {
            // Saved as typed, without trimming.
            _settings.WebSocketUrl = _urlTextBox.Text;
            _settings.DesignerName = DesignerName;
            _settings.DesignerColorArgb = DesignerColor.ToArgb();
            (_settings.PreviewWidth, _settings.PreviewDepth, _settings.PreviewHeight) = (_previewDimensionsValue[0], _previewDimensionsValue[1], _previewDimensionsValue[2]);
            (_settings.PreviewOriginX, _settings.PreviewOriginY, _settings.PreviewOriginZ) = (_previewOriginValue.X, _previewOriginValue.Y, _previewOriginValue.Z);
            _settings.CuroboUrl = CuroboUrl;
            _settings.SecondCuroboUrl = SecondCuroboUrl;
            _settings.SelectedRobotKey = SelectedRobotKey;
            _settings.Visualize = Visualize;
            _settings.BroadcastRobotSim = BroadcastRobotSim;
            _settings.ShowRemoved = ShowRemoved;
            _settings.SelectedRobotOffset = SelectedRobotOffset;
            _settings.OtherRobotOffset = OtherRobotOffset;
            // Only the first and only element of the Start list is stored.
            _settings.Start = _startValue[0];
            _settings.CuroboScale = CuroboScale;
            _settings.VisualScale = VisualScale;
            _settings.Save();
        }
        /// <summary>
        /// Sends one remove message for every tracked unit among the selected Rhino objects. Each
        /// entry carries only the unit's Guid and the removal fields, stamped with the current
        /// designer name and the UTC time.
        /// </summary>
        private void OnDeleteButtonClick(object sender, EventArgs e)
        {
            // RhinoCommon's GetSelectedObjects(false, false) leaves out lights and grips.
            var selectedIds = RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false)
                                       .Select(o => o.Id);
            var removals = new List<Unit>();
            foreach (var unit in _client.GetTrackedUnits(selectedIds, false))
            {
                var removal = new Unit
                {
                    Guid = unit.Guid,
                    Removed = true,
                    RemovalDate = DateTimeOffset.UtcNow,
                    Remover = DesignerName
                };
                removals.Add(removal);
            }
            // With nothing selected, or no selected object tracked by the client, no message is
            // sent.
            if (removals.Count == 0)
            {
                return;
            }
            var msg = new CollabFab.Message
            {
                Type = MessageType.remove,
                Units = removals
            };
            _client.Send(msg.ToJson(true));
        }
        /// <summary>
        /// Passes the selected object ids and the designer name to the client, which handles the
        /// restore.
        /// </summary>
        private void OnRestoreButtonClick(object sender, EventArgs e)
        {
            var selectedIds = RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false)
                                       .Select(o => o.Id);
            _client.RestoreSelected(selectedIds, DesignerName);
        }
        /// <summary>
        /// Hands over to the client; the button is only enabled while connected.
        /// </summary>
        private void OnSubmitButtonClick(object sender, EventArgs e)
        {
            _client.SubmitLastPreview();
        }
        /// <summary>
        /// Toggles on the client's own connection state. The "Connecting..." text is temporary;
        /// OnConnectionChanged sets the final text when the client reports the outcome.
        /// </summary>
        private void OnConnectButtonClick(object sender, EventArgs e)
        {
            if (_client.IsConnected)
            {
                _client.Disconnect();
            }
            else
            {
                _statusLabel.Text = "Connecting...";
                _client.Connect(_urlTextBox.Text);
            }
        }
        /// <summary>
        /// RhinoApp.InvokeOnUiThread runs the control updates on Rhino's UI thread, whichever
        /// thread raised the event. The three action buttons follow the connection state together.
        /// </summary>
        private void OnConnectionChanged(object sender, bool connected)
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                _connectButton.Text = connected ? "Disconnect" : "Connect";
                _statusLabel.Text = connected ? "Connected" : "Disconnected";
                _submitButton.Enabled = connected;
                _deleteButton.Enabled = connected;
                _restoreButton.Enabled = connected;
            });
        }
        private void OnCuroboUrlChanged(object sender, EventArgs e)
        {
            // Edited URLs are trimmed and a null text becomes an empty string; values loaded from
            // settings are used as stored.
            _curoboUrlValue = _curoboUrlTextBox.Text?.Trim() ?? string.Empty;
        }
        private void OnSecondCuroboUrlChanged(object sender, EventArgs e)
        {
            _secondCuroboUrlValue = _secondCuroboUrlTextBox.Text?.Trim() ?? string.Empty;
        }
        private void OnDesignerTextChanged(object sender, EventArgs e)
        {
            _designerNameValue = _designerTextBox.Text?.Trim() ?? string.Empty;
        }
        private void OnDesignerColorChanged(object sender, EventArgs e)
        {
            // Built only from the red, green and blue bytes, so the stored colour is always opaque
            // and any alpha set in the picker is dropped.
            _designerColorValue = Color.FromArgb(
                _designerColorPicker.Value.Rb,
                _designerColorPicker.Value.Gb,
                _designerColorPicker.Value.Bb);
        }
        private void OnPreviewDefaultsChanged(object sender, EventArgs e)
        {
            // Both values are rebuilt whichever stepper changed, giving new objects, not edits of
            // the old ones.
            _previewDimensionsValue =
            [
                _previewWidthStepper.Value,
                _previewDepthStepper.Value,
                _previewHeightStepper.Value
            ];
            _previewOriginValue = new Point3d(
                _previewOriginXStepper.Value,
                _previewOriginYStepper.Value,
                _previewOriginZStepper.Value);
        }
        private void OnVisualizeCheckedChanged(object sender, EventArgs e)
        {
            // An indeterminate (null) check state counts as false here.
            _visualizeValue = _visualizeCheckBox.Checked.GetValueOrDefault();
        }
        private void OnStartValueChanged(object sender, EventArgs e)
        {
            _startValue = [_startStepper.Value];
        }
        private void OnCuroboScaleChanged(object sender, EventArgs e)
        {
            _curoboScaleValue = _curoboScaleStepper.Value;
        }
        private void OnVisualScaleChanged(object sender, EventArgs e)
        {
            _visualScaleValue = _visualScaleStepper.Value;
        }
        private void OnSelectedRobotOffsetChanged(object sender, EventArgs e)
        {
            _selectedRobotOffsetValue = _selectedRobotOffsetStepper.Value;
        }
        private void OnOtherRobotOffsetChanged(object sender, EventArgs e)
        {
            _otherRobotOffsetValue = _otherRobotOffsetStepper.Value;
        }
        private void OnBroadcastRobotSimCheckedChanged(object sender, EventArgs e)
        {
            // Unlike the other check boxes, a null check state counts as true, because only an
            // explicit false turns broadcasting off.
            _broadcastRobotSimValue = _broadcastRobotSimCheckBox.Checked != false;
        }
        private void OnShowRemovedCheckedChanged(object sender, EventArgs e)
        {
            // Stored first, so ShowRemoved already returns the new value while RefreshUnitDisplay
            // runs.
            _showRemovedValue = _showRemovedCheckBox.Checked.GetValueOrDefault();
            _client.RefreshUnitDisplay();
        }
        private void OnRobotKeyChanged(object sender, EventArgs e)
        {
            // Index 0 maps to 0; any other index, including -1 for no selection, maps to 1.
            _selectedRobotKeyValue = _robotKeyDropDown.SelectedIndex == 0 ? 0 : 1;
        }
        /// <summary>
        /// Wraps a layout in a titled GroupBox with 8 pixels of padding.
        /// </summary>
        private static GroupBox CreateGroup(string title, Control content)
        {
            return new GroupBox
            {
                Text = title,
                Padding = 8,
                Content = content
            };
        }
        /// <summary>
        /// Each (label, control) pair becomes one two-cell row, in the order given. A null or empty
        /// label gets an empty Panel in the first cell, so ("", _connectButton) still puts the
        /// button in the second column.
        /// </summary>
        private static TableLayout CreateFieldRows(params (string Label, Control Control)[] fields)
        {
            var layout = new TableLayout
            {
                Spacing = new Size(8, 6),
                Padding = 0
            };
            foreach (var field in fields)
            {
                Control labelControl = string.IsNullOrEmpty(field.Label)
                    ? new Panel()
                    : new Label { Text = field.Label, VerticalAlignment = VerticalAlignment.Center };
                layout.Rows.Add(new TableRow(new TableCell(labelControl), new TableCell(field.Control)));
            }
            return layout;
        }
    }
}
