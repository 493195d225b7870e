/*
 * Builds the main window of a 5.1 room processor and keeps one shared RoomLayout, _room, in sync
 * with three things: the floor-plan canvas, the Room/Sound/Speaker tab controls, and the
 * RoomEngine that does the audio work. Each edit from a control, the canvas, a preset or an opened
 * file is written into _room first. PushDsp then hands the engine a clone of it. When code writes
 * values back into the controls, the _uiLock flag keeps their change handlers from feeding those
 * values back into _room. A 50 ms UI timer samples process CPU/RAM and engine peaks and repaints
 * the canvas, meters and resource gauge. Engine status events arrive through BeginInvoke and drive
 * the Start/Stop button state.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Seldenix.Dsp;
using Seldenix.Transport;
using Seldenix.Update;

namespace Seldenix.Ui;

public sealed class MainForm : Form
{
    /// <summary>
    /// The audio engine. It receives configuration only through PushDsp and is stopped and disposed
    /// when the form closes.
    /// </summary>
    readonly RoomEngine _engine = new();
    /// <summary>
    /// The single live room model that every control and the canvas edit. LoadRoom copies other
    /// layouts into this instance instead of replacing it, so the canvas and the handlers keep
    /// pointing at the same object.
    /// </summary>
    readonly RoomLayout _room = RoomLayout.Preset("warehouse");
    readonly RoomCanvas _canvas = new();
    readonly StatusStrip _statusBar = new();
    readonly ToolStripStatusLabel _status = new() { Text = "Idle — pick an NDI or OMT source and press Start." };
    readonly ToolStripStatusLabel _io = new() { Text = "Output: Warehouse 5.1" };

    // Input / output
    readonly ComboBox _inKind = new();
    readonly ComboBox _outKind = new();
    readonly ComboBox _source = new();
    readonly ComboBox _surface = new();
    readonly ComboBox _preset = new();
    readonly TextBox _outName = new() { Text = "Warehouse 5.1" };

    // Room controls (bind to _room)
    readonly NumericUpDown _len = new();
    readonly NumericUpDown _wid = new();
    readonly NumericUpDown _hei = new();
    readonly NumericUpDown _sx = new();
    readonly NumericUpDown _sy = new();
    readonly NumericUpDown _sz = new();
    readonly NumericUpDown _sgain = new();
    readonly NumericUpDown _swet = new();
    readonly CheckBox _bypass = new();
    readonly CheckBox _mute = new();
    readonly Label _selName = new();

    readonly LabeledSlider _wet = new();
    readonly LabeledSlider _decay = new();
    readonly LabeledSlider _air = new();
    readonly LabeledSlider _grit = new();
    readonly LabeledSlider _arrayGain = new();
    readonly LabeledSlider _predelay = new();
    readonly LabeledSlider _early = new();
    readonly LabeledSlider _tail = new();
    readonly LabeledSlider _centerLvl = new();
    readonly LabeledSlider _lfeLvl = new();
    readonly LabeledSlider _surrLvl = new();
    readonly LabeledSlider _surrMs = new();
    readonly LabeledSlider _hiCut = new();
    readonly LabeledSlider _loCut = new();
    readonly LabeledSlider _diff = new();
    readonly LabeledSlider _flutter = new();

    readonly Button _start = new();
    readonly Button _stop = new();
    readonly PictureBox _meters = new();
    readonly PictureBox _resources = new();
    readonly System.Windows.Forms.Timer _ui = new();

    /// <summary>
    /// Holds one peak level per output channel. Both TryCopyPeaks and OnStatus refresh it, and it
    /// is shared by reference with the canvas and the meter painter.
    /// </summary>
    float[] _peaks = new float[RoomLayout.ChannelCount];
    bool _running;
    /// <summary>
    /// Set while code writes values into controls. Handlers that check it return early, so a
    /// programmatic update does not write back into _room or trigger an extra PushDsp.
    /// </summary>
    bool _uiLock;
    /// <summary>
    /// Processor time at the last CPU sample. It starts at zero, so the first sample counts all CPU
    /// time used so far, and the clamp in SampleResources caps that reading at 100.
    /// </summary>
    TimeSpan _lastCpu;
    float _cpuPct;
    float _ramMb;
    DateTime _lastRes = DateTime.UtcNow;

    public MainForm()
    {
        Text = "Warehouse 5.1 Room — ARC processor";
        Width = 1280;
        Height = 820;
        MinimumSize = new Size(1000, 680);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9f);
        BackColor = SystemColors.Control;

        var menu = new MenuStrip();
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add("&Open room…", null, (_, _) => OpenRoom());
        file.DropDownItems.Add("&Save room…", null, (_, _) => SaveRoom());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("E&xit", null, (_, _) => Close());

        var roomMenu = new ToolStripMenuItem("&Room");
        roomMenu.DropDownItems.Add("Warehouse (72×38×14)", null, (_, _) => LoadPreset("warehouse"));
        roomMenu.DropDownItems.Add("Hangar (110×55×22)", null, (_, _) => LoadPreset("hangar"));
        roomMenu.DropDownItems.Add("Loading dock (42×22×8)", null, (_, _) => LoadPreset("dock"));
        roomMenu.DropDownItems.Add("Bunker (24×12×5.5)", null, (_, _) => LoadPreset("bunker"));
        roomMenu.DropDownItems.Add(new ToolStripSeparator());
        roomMenu.DropDownItems.Add("Reset speaker layout", null, (_, _) => ResetSpeakers());

        var helpMenu = new ToolStripMenuItem("&Help");
        helpMenu.DropDownItems.Add("How this feeds OBS / VRChat ARC", null, (_, _) => ShowHelp());
        // The handler is async, so the menu click returns while the update check runs, and the
        // interactive flag makes every outcome show a message box.
        helpMenu.DropDownItems.Add("Check for updates", null, async (_, _) => await CheckUpdatesAsync(interactive: true));
        helpMenu.DropDownItems.Add("About", null, (_, _) => MessageBox.Show(this,
            "Warehouse 5.1  v" + UpdateClient.Current +
            "\nUpdates: https://updates.example/seldenix/version.json",
            "About Warehouse 5.1",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information));

        menu.Items.Add(file);
        menu.Items.Add(roomMenu);
        menu.Items.Add(helpMenu);
        MainMenuStrip = menu;

        var bar = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            Padding = new Padding(6, 4, 6, 4),
            Height = 40,
        };
        _start.Text = "Start processor";
        _start.Size = new Size(130, 28);
        _start.BackColor = Color.FromArgb(46, 125, 50);
        _start.ForeColor = Color.White;
        _start.FlatStyle = FlatStyle.Flat;
        _start.Click += (_, _) => StartProcessor();

        _stop.Text = "Stop processor";
        _stop.Size = new Size(130, 28);
        _stop.BackColor = Color.FromArgb(160, 50, 40);
        _stop.ForeColor = Color.White;
        _stop.FlatStyle = FlatStyle.Flat;
        _stop.Enabled = false;
        _stop.Click += (_, _) => StopProcessor();

        bar.Items.Add(new ToolStripControlHost(_start) { Margin = new Padding(0, 0, 8, 0) });
        bar.Items.Add(new ToolStripControlHost(_stop) { Margin = new Padding(0, 0, 16, 0) });

        _resources.Size = new Size(220, 28);
        _resources.Paint += PaintResources;
        bar.Items.Add(new ToolStripControlHost(_resources) { Margin = new Padding(0, 0, 16, 0) });
        bar.Items.Add(new ToolStripLabel("Preset"));
        _preset.DropDownStyle = ComboBoxStyle.DropDownList;
        _preset.Items.AddRange(["warehouse", "hangar", "dock", "bunker"]);
        _preset.SelectedIndex = 0;
        _preset.Width = 120;
        // _uiLock blocks the reload when the selection changes while a sync is in progress.
        _preset.SelectedIndexChanged += (_, _) => { if (!_uiLock) LoadPreset(_preset.Text); };
        bar.Items.Add(new ToolStripControlHost(_preset));

        _statusBar.Items.Add(_status);
        _statusBar.Items.Add(new ToolStripStatusLabel { Spring = true });
        _statusBar.Items.Add(_io);

        var ioStrip = BuildIoStrip();
        ioStrip.Dock = DockStyle.Top;
        ioStrip.Height = 92;

        // The 1000 px width exists only so that the minimum panel sizes can be assigned; docking
        // resizes the container afterwards.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            // Wide enough for both minimum sizes, which are checked against the width when set.
            Width = 1000,
            SplitterWidth = 8,
            Panel1MinSize = 360,
            Panel2MinSize = 400,
        };
        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        var legend = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            Text = "Blue bars = line arrays (the source). Other cabinets = warehouse echo only. Drag to place them.",
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _canvas.Dock = DockStyle.Fill;
        _canvas.Room = _room;
        // A drag on the canvas has already changed _room, so this handler only refreshes the
        // speaker fields under the lock and then sends the new layout to the engine.
        _canvas.LayoutChanged += (_, _) => { PullCanvas(); PushDsp(); };
        _canvas.SelectionChanged += (_, i) => LoadSpeaker(i);
        _meters.Dock = DockStyle.Bottom;
        _meters.Height = 72;
        _meters.BackColor = Color.FromArgb(20, 20, 22);
        _meters.Paint += PaintMeters;
        // Docked controls added later claim their edges first, so the legend and meters take the
        // top and bottom before the canvas fills what is left.
        left.Controls.Add(_canvas);
        left.Controls.Add(_meters);
        left.Controls.Add(legend);
        split.Panel1.Controls.Add(left);

        var right = BuildRight();
        split.Panel2.Controls.Add(right);

        // The same docking rule applies here: the menu, added last, sits at the very top, then
        // come the status bar at the bottom, the toolbar and the I/O strip, and the split
        // container fills the rest.
        Controls.Add(split);
        Controls.Add(ioStrip);
        Controls.Add(bar);
        Controls.Add(_statusBar);
        Controls.Add(menu);

        // The splitter is placed after the window is shown, when the container has its real width,
        // and only when that width fits both minimums plus a 32 px margin.
        Shown += (_, _) =>
        {
            try
            {
                // With the current settings this is 360 + 400 + 8 + 32 = 800 px.
                int min = split.Panel1MinSize + split.Panel2MinSize + split.SplitterWidth + 32;
                if (split.Width >= min)
                    split.SplitterDistance = Math.Max(split.Panel1MinSize, split.Width - 448 - split.SplitterWidth);
            }
            catch
            {
                // Window may be minimized or DPI still settling — keep default split.
            }
        };

        // The engine raises status events that OnStatus marshals onto the UI thread.
        _engine.Status += OnStatus;
        // At 50 ms per tick the repaint rate is about 20 frames per second, while SampleResources
        // measures CPU only when more than 80 ms have passed, which is about every other tick.
        _ui.Interval = 50;
        _ui.Tick += (_, _) =>
        {
            SampleResources();
            _canvas.Invalidate();
            _meters.Invalidate();
            _resources.Invalidate();
        };
        _ui.Start();

        // The source listing and the silent update check run after the window is visible. Each has
        // its own try, so a failed source scan still lets the update check run.
        Shown += async (_, _) =>
        {
            try { RefreshSources(); }
            catch (Exception ex) { _status.Text = "Source list failed: " + ex.Message; }
            try { await CheckUpdatesAsync(interactive: false); }
            catch { /* Offline or version.json not published yet. */ }
        };
        // Stop comes before Dispose so that the engine shuts down its running transport before it
        // releases resources.
        FormClosing += (_, _) =>
        {
            _engine.Stop();
            _engine.Dispose();
        };

        // Fills the Speaker tab from channel 0 and sends the starting configuration to the engine,
        // so the engine holds settings before Start is pressed.
        LoadSpeaker(0);
        PushDsp();
    }

    Control BuildIoStrip()
    {
        var host = new Panel { BackColor = Color.FromArgb(245, 246, 248), Padding = new Padding(10, 8, 10, 8) };
        LabelAt(host, "Capture", 10, 6);
        Combo(_inKind, host, 10, 26, 90, "OMT", "NDI");
        Combo(_source, host, 106, 26, 280);
        _source.DropDownStyle = ComboBoxStyle.DropDown;
        Btn(host, "Refresh", 392, 24, 80).Click += (_, _) => RefreshSources();
        // This handler is attached after Combo has selected the first entry, so building the form
        // does not scan for sources. Only later user changes do.
        _inKind.SelectedIndexChanged += (_, _) => RefreshSources();

        LabelAt(host, "Publish as", 490, 6);
        Combo(_outKind, host, 490, 26, 90, "OMT", "NDI");
        _outName.SetBounds(586, 26, 200, 24);
        host.Controls.Add(_outName);

        _bypass.Text = "Bypass room (arrays only)";
        _bypass.SetBounds(800, 28, 200, 24);
        // This handler does not check _uiLock, so a bypass value set by SyncRoomControls is also
        // pushed to the engine.
        _bypass.CheckedChanged += (_, _) => { _room.Bypass = _bypass.Checked; PushDsp(); };
        host.Controls.Add(_bypass);
        return host;
    }

    Control BuildRight()
    {
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildRoomTab());
        tabs.TabPages.Add(BuildSoundTab());
        tabs.TabPages.Add(BuildSpeakerTab());
        return tabs;
    }

    TabPage BuildRoomTab()
    {
        var page = new TabPage("Room");
        page.AutoScroll = true;

        var size = new GroupBox { Text = "Room size (meters)", Location = new Point(12, 12), Size = new Size(400, 110) };
        LabelAt(size, "Length (front–back)", 12, 24);
        // Each initial value comes from the preset loaded into _room. Num clamps it into the
        // control's range so that an out-of-range preset value cannot throw.
        Num(_len, size, 12, 44, 120, 8, 200, (decimal)_room.LengthM);
        LabelAt(size, "Width", 150, 24);
        Num(_wid, size, 150, 44, 120, 6, 120, (decimal)_room.WidthM);
        LabelAt(size, "Height", 288, 24);
        Num(_hei, size, 288, 44, 100, 2.5m, 40, (decimal)_room.HeightM);
        _len.ValueChanged += (_, _) => OnRoomSizeEdit();
        _wid.ValueChanged += (_, _) => OnRoomSizeEdit();
        _hei.ValueChanged += (_, _) => OnRoomSizeEdit();

        var surf = new GroupBox { Text = "Walls", Location = new Point(12, 132), Size = new Size(400, 80) };
        LabelAt(surf, "Surface", 12, 24);
        Combo(_surface, surf, 12, 44, 200, "Concrete", "Metal", "Wood", "Brick");
        // The combo order must match the RoomSurface enum values, because the selected index is
        // cast to the enum directly and converted back in SyncRoomControls.
        _surface.SelectedIndexChanged += (_, _) => { _room.Surface = (RoomSurface)_surface.SelectedIndex; PushDsp(); };

        var hint = new Label
        {
            Location = new Point(12, 224),
            Size = new Size(400, 80),
            Text = "Blue bars on the map are the line arrays (dry source).\r\n" +
                   "Circles are echo cabinets only.\r\n" +
                   "Open the Sound tab for wet/decay/echo controls.",
        };

        page.Controls.Add(size);
        page.Controls.Add(surf);
        page.Controls.Add(hint);
        return page;
    }

    TabPage BuildSoundTab()
    {
        var page = new TabPage("Sound");
        var host = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = false,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(8),
        };

        // Sets up one slider and its write-back. apply stores the value in _room, and PushDsp
        // follows unless the change comes from a locked sync.
        void Slider(LabeledSlider s, string title, float min, float max, float val, string unit, string fmt, Action<float> apply)
        {
            s.Setup(title, min, max, val, unit, fmt);
            s.Margin = new Padding(0, 0, 0, 4);
            s.Width = 400;
            s.ValueChanged += (_, _) =>
            {
                if (_uiLock) return;
                apply(s.Value);
                PushDsp();
            };
            host.Controls.Add(s);
        }

        Slider(_arrayGain, "Line array dry level", 0, 2, _room.ArrayGain, "", "0.00", v => _room.ArrayGain = v);
        Slider(_wet, "Room wet (echo amount)", 0, 2, _room.MasterWet, "", "0.00", v => _room.MasterWet = v);
        Slider(_decay, "Decay / how long it rings", 0.05f, 0.95f, _room.Decay, "", "0.00", v => _room.Decay = v);
        Slider(_air, "Air (darker with distance)", 0, 1, _room.AirAbsorb, "", "0.00", v => _room.AirAbsorb = v);
        Slider(_predelay, "Predelay", 0, 250, _room.PredelayMs, "ms", "0", v => _room.PredelayMs = v);
        Slider(_early, "Early reflections", 0, 2, _room.EarlyLevel, "", "0.00", v => _room.EarlyLevel = v);
        Slider(_tail, "Late tail", 0, 2, _room.TailLevel, "", "0.00", v => _room.TailLevel = v);
        Slider(_centerLvl, "Center slap level", 0, 2, _room.CenterLevel, "", "0.00", v => _room.CenterLevel = v);
        Slider(_lfeLvl, "LFE rumble level", 0, 2.5f, _room.LfeLevel, "", "0.00", v => _room.LfeLevel = v);
        Slider(_surrLvl, "Surround echo level", 0, 2.5f, _room.SurroundLevel, "", "0.00", v => _room.SurroundLevel = v);
        Slider(_surrMs, "Surround extra delay", 0, 400, _room.SurroundExtraMs, "ms", "0", v => _room.SurroundExtraMs = v);
        Slider(_hiCut, "Echo high cut", 400, 12000, _room.HighCutHz, "Hz", "0", v => _room.HighCutHz = v);
        Slider(_loCut, "Echo low cut", 20, 400, _room.LowCutHz, "Hz", "0", v => _room.LowCutHz = v);
        Slider(_diff, "Diffusion (scatter)", 0, 1, _room.Diffusion, "", "0.00", v => _room.Diffusion = v);
        // Grit is an integer level, so the slider value is rounded. For example, 2.6 becomes 3 and
        // 0.4 becomes 0.
        Slider(_grit, "Grit / distortion", 0, 3, _room.Grit, "", "0", v => _room.Grit = (int)Math.Round(v));
        Slider(_flutter, "Metal flutter", 0, 1, _room.Flutter, "", "0.00", v => _room.Flutter = v);

        // Every slider stretches to the pane width minus 24 px, but never below 280 px.
        host.Resize += (_, _) =>
        {
            foreach (Control c in host.Controls)
                c.Width = Math.Max(280, host.ClientSize.Width - 24);
        };

        page.Controls.Add(host);
        return page;
    }

    TabPage BuildSpeakerTab()
    {
        var page = new TabPage("Speaker");
        _selName.SetBounds(16, 16, 400, 24);
        _selName.Font = new Font("Segoe UI Semibold", 12f);
        _selName.Text = "Center";
        page.Controls.Add(_selName);

        var pos = new GroupBox { Text = "Position in the room (meters)", Location = new Point(12, 48), Size = new Size(430, 120) };
        LabelAt(pos, "X (left − / right +)", 12, 24);
        Num(_sx, pos, 12, 44, 120, -60, 60, 0);
        LabelAt(pos, "Y (back − / front +)", 150, 24);
        Num(_sy, pos, 150, 44, 120, -100, 100, 0);
        LabelAt(pos, "Height Z", 288, 24);
        Num(_sz, pos, 288, 44, 120, 0.2m, 40, 2.4m);
        _sx.ValueChanged += (_, _) => SpeakerMoved();
        _sy.ValueChanged += (_, _) => SpeakerMoved();
        _sz.ValueChanged += (_, _) => SpeakerMoved();

        var tone = new GroupBox { Text = "This cabinet", Location = new Point(12, 180), Size = new Size(430, 140) };
        LabelAt(tone, "Gain (dB)", 12, 24);
        Num(_sgain, tone, 12, 44, 120, -18, 12, 0);
        LabelAt(tone, "Local wet", 150, 24);
        // The local wet control steps by 0.05 instead of the default 0.1 used by Num.
        Num(_swet, tone, 150, 44, 120, 0, 2, 1, 0.05m);
        _mute.Text = "Mute this speaker";
        _mute.SetBounds(288, 46, 130, 24);
        tone.Controls.Add(_mute);
        _sgain.ValueChanged += (_, _) => SpeakerMoved();
        _swet.ValueChanged += (_, _) => SpeakerMoved();
        _mute.CheckedChanged += (_, _) => SpeakerMoved();

        var ping = Btn(page, "Test this speaker", 12, 340, 160);
        // The ping targets whichever channel is currently selected on the canvas.
        ping.Click += (_, _) => _engine.Ping(_canvas.Selected);

        var help = new Label
        {
            Location = new Point(12, 380),
            Size = new Size(430, 70),
            Text = "ARC order is fixed: FL, FR, Center, LFE, Surround L, Surround R.\r\n" +
                   "Moving a speaker changes its delay and how much warehouse slap it gets.",
        };

        page.Controls.Add(pos);
        page.Controls.Add(tone);
        page.Controls.Add(ping);
        page.Controls.Add(help);
        return page;
    }

    static void LabelAt(Control parent, string t, int x, int y)
    {
        parent.Controls.Add(new Label { Text = t, Location = new Point(x, y), AutoSize = true });
    }

    /// <summary>
    /// An empty item list means free text, as with the source box. A fixed list becomes a
    /// drop-down-only combo with its first entry selected.
    /// </summary>
    static void Combo(ComboBox c, Control parent, int x, int y, int w, params string[] items)
    {
        c.DropDownStyle = items.Length == 0 ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
        c.SetBounds(x, y, w, 24);
        if (items.Length > 0)
        {
            c.Items.AddRange(items);
            c.SelectedIndex = 0;
        }
        parent.Controls.Add(c);
    }

    /// <summary>
    /// All numeric fields show two decimals and step by 0.1 unless inc is given.
    /// </summary>
    static void Num(NumericUpDown n, Control parent, int x, int y, int w,
        decimal min, decimal max, decimal val, decimal? inc = null)
    {
        n.SetBounds(x, y, w, 24);
        n.DecimalPlaces = 2;
        n.Minimum = min;
        n.Maximum = max;
        n.Increment = inc ?? 0.1m;
        // NumericUpDown throws if Value falls outside Minimum–Maximum, so the starting value is
        // clamped first. For example, 250 with a maximum of 200 becomes 200.
        n.Value = Math.Clamp(val, min, max);
        parent.Controls.Add(n);
    }

    static Button Btn(Control parent, string t, int x, int y, int w)
    {
        var b = new Button { Text = t, Location = new Point(x, y), Size = new Size(w, 28) };
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Copies all three dimensions from the spinners into _room, even when only one has changed.
    /// </summary>
    void OnRoomSizeEdit()
    {
        if (_uiLock) return;
        _room.LengthM = (float)_len.Value;
        _room.WidthM = (float)_wid.Value;
        _room.HeightM = (float)_hei.Value;
        // ClampAll runs after the new size is set, so speaker positions and other values are
        // brought back within the changed room before drawing and before the engine sees them.
        _room.ClampAll();
        _canvas.Invalidate();
        PushDsp();
    }

    /// <summary>
    /// Writes all six fields on the Speaker tab into the selected speaker, not only the field that
    /// changed, so the spinners must already hold that speaker's values, which LoadSpeaker
    /// guarantees.
    /// </summary>
    void SpeakerMoved()
    {
        if (_uiLock) return;
        var i = _canvas.Selected;
        var spot = _room[i];
        spot.X = (float)_sx.Value;
        spot.Y = (float)_sy.Value;
        spot.Z = (float)_sz.Value;
        spot.GainDb = (float)_sgain.Value;
        spot.Wet = (float)_swet.Value;
        spot.Mute = _mute.Checked;
        _room.ClampAll();
        _canvas.Invalidate();
        PushDsp();
    }

    /// <summary>
    /// This wraps LoadSpeaker in the lock. LoadSpeaker also clears the lock itself before it
    /// returns.
    /// </summary>
    void PullCanvas()
    {
        _uiLock = true;
        LoadSpeaker(_canvas.Selected);
        _uiLock = false;
    }

    /// <summary>
    /// Fills the Speaker tab from speaker i while the lock is held, so each SetNum does not fire
    /// SpeakerMoved back into _room.
    /// </summary>
    void LoadSpeaker(int i)
    {
        _uiLock = true;
        var s = _room[i];
        _selName.Text = s.Name + "  (" + s.Id + ")";
        SetNum(_sx, (decimal)s.X);
        SetNum(_sy, (decimal)s.Y);
        SetNum(_sz, (decimal)s.Z);
        SetNum(_sgain, (decimal)s.GainDb);
        SetNum(_swet, (decimal)s.Wet);
        _mute.Checked = s.Mute;
        _uiLock = false;
        // The lock is released before the canvas selection is updated, so only the field writes
        // are guarded.
        _canvas.Selected = i;
        _canvas.Invalidate();
    }

    /// <summary>
    /// Clamps into the spinner's own range before assigning, because a speaker or room value
    /// outside that range would otherwise throw.
    /// </summary>
    static void SetNum(NumericUpDown n, decimal v)
    {
        n.Value = Math.Clamp(v, n.Minimum, n.Maximum);
    }

    /// <summary>
    /// A preset takes the same copy path as an opened file, but unlike OpenRoom it keeps the
    /// current Bypass state.
    /// </summary>
    void LoadPreset(string name) => LoadRoom(RoomLayout.Preset(name));

    // Copies a preset or an opened room into _room, the instance the canvas and the sliders use.
    void LoadRoom(RoomLayout p)
    {
        _room.Name = p.Name;
        _room.LengthM = p.LengthM;
        _room.WidthM = p.WidthM;
        _room.HeightM = p.HeightM;
        _room.ListenerX = p.ListenerX;
        _room.ListenerY = p.ListenerY;
        _room.ListenerZ = p.ListenerZ;
        _room.MasterWet = p.MasterWet;
        _room.Decay = p.Decay;
        _room.AirAbsorb = p.AirAbsorb;
        _room.Grit = p.Grit;
        _room.ArrayGain = p.ArrayGain;
        _room.PredelayMs = p.PredelayMs;
        _room.EarlyLevel = p.EarlyLevel;
        _room.TailLevel = p.TailLevel;
        _room.CenterLevel = p.CenterLevel;
        _room.LfeLevel = p.LfeLevel;
        _room.SurroundLevel = p.SurroundLevel;
        _room.SurroundExtraMs = p.SurroundExtraMs;
        _room.HighCutHz = p.HighCutHz;
        _room.LowCutHz = p.LowCutHz;
        _room.Diffusion = p.Diffusion;
        _room.Flutter = p.Flutter;
        _room.Surface = p.Surface;
        _room.Speakers = p.Speakers;
        SyncRoomControls();
        _canvas.Invalidate();
        PushDsp();
    }

    /// <summary>
    /// Rebuilds the speaker list from the current room size. It then reloads the selected speaker's
    /// fields and sends the new layout to the engine.
    /// </summary>
    void ResetSpeakers()
    {
        _room.Speakers = RoomLayout.DefaultSpeakers(_room.LengthM, _room.WidthM, _room.HeightM);
        LoadSpeaker(_canvas.Selected);
        _canvas.Invalidate();
        PushDsp();
    }

    /// <summary>
    /// Writes every room value back into the controls under the lock, so that the slider and
    /// spinner handlers skip their write-back and PushDsp.
    /// </summary>
    void SyncRoomControls()
    {
        _uiLock = true;
        SetNum(_len, (decimal)_room.LengthM);
        SetNum(_wid, (decimal)_room.WidthM);
        SetNum(_hei, (decimal)_room.HeightM);
        _wet.Value = _room.MasterWet;
        _decay.Value = _room.Decay;
        _air.Value = _room.AirAbsorb;
        _grit.Value = _room.Grit;
        _arrayGain.Value = _room.ArrayGain;
        _predelay.Value = _room.PredelayMs;
        _early.Value = _room.EarlyLevel;
        _tail.Value = _room.TailLevel;
        _centerLvl.Value = _room.CenterLevel;
        _lfeLvl.Value = _room.LfeLevel;
        _surrLvl.Value = _room.SurroundLevel;
        _surrMs.Value = _room.SurroundExtraMs;
        _hiCut.Value = _room.HighCutHz;
        _loCut.Value = _room.LowCutHz;
        _diff.Value = _room.Diffusion;
        _flutter.Value = _room.Flutter;
        // The surface and bypass handlers do not check _uiLock, so these two assignments can each
        // cause a PushDsp during the sync.
        _surface.SelectedIndex = (int)_room.Surface;
        _bypass.Checked = _room.Bypass;
        // LoadSpeaker clears the lock when it finishes, so the two assignments above are the last
        // ones in this method that run while the lock is held.
        LoadSpeaker(_canvas.Selected);
        _uiLock = false;
    }

    /// <summary>
    /// Gives the engine a clone of _room instead of the live instance that later UI edits keep
    /// changing, and refreshes the output name shown in the status bar.
    /// </summary>
    void PushDsp()
    {
        _canvas.Room = _room;
        _engine.Configure(_room.Clone());
        _io.Text = "Output: " + _outName.Text;
    }

    /// <summary>
    /// A second Start while the processor is running does nothing. Start needs a non-blank source
    /// name.
    /// </summary>
    void StartProcessor()
    {
        if (_running) return;
        if (string.IsNullOrWhiteSpace(_source.Text))
        {
            MessageBox.Show(this, "Pick an OMT input on the Input / Output tab.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The latest settings are pushed before Start, so the engine begins with the current room.
        // Both the source name and the output name are trimmed of surrounding spaces.
        PushDsp();
        _engine.Start(Kind(_inKind), _source.Text.Trim(), Kind(_outKind), _outName.Text.Trim());
        _running = true;
        _start.Enabled = false;
        _stop.Enabled = true;
        _status.Text = "Processor running";
    }

    void StopProcessor()
    {
        _engine.Stop();
        SetStopped();
    }

    /// <summary>
    /// Only resets the UI state. It does not stop the engine, so OnStatus can call it when the
    /// engine itself reports that it has stopped.
    /// </summary>
    void SetStopped()
    {
        _running = false;
        _start.Enabled = true;
        _stop.Enabled = false;
        _status.Text = "Stopped";
    }

    /// <summary>
    /// Runs on every timer tick. CPU is averaged over at least 80 ms, while RAM and peaks are read
    /// on every call.
    /// </summary>
    void SampleResources()
    {
        using var proc = Process.GetCurrentProcess();
        proc.Refresh();
        var now = DateTime.UtcNow;
        double elapsed = (now - _lastRes).TotalMilliseconds;
        if (elapsed > 80)
        {
            TimeSpan cpu = proc.TotalProcessorTime;
            // CPU time used since the last sample, divided by wall time and core count. For
            // example, 40 ms of CPU over 100 ms on 4 cores is 40 / 100 / 4 × 100 = 10%.
            _cpuPct = (float)((cpu - _lastCpu).TotalMilliseconds / elapsed / Environment.ProcessorCount * 100.0);
            _cpuPct = Math.Clamp(_cpuPct, 0, 100);
            _lastCpu = cpu;
            _lastRes = now;
        }
        // The working set is converted from bytes to mebibytes.
        _ramMb = proc.WorkingSet64 / (1024f * 1024f);
        // The canvas gets the new peaks only when the engine had peaks to copy.
        if (_engine.TryCopyPeaks(_peaks)) _canvas.Peaks = _peaks;
    }

    void PaintResources(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(SystemColors.Control);
        using var font = new Font("Segoe UI", 8f);
        using var text = new SolidBrush(Color.FromArgb(40, 40, 40));
        // The CPU bar turns red above 70%.
        using var cpuFill = new SolidBrush(_cpuPct > 70 ? Color.IndianRed : Color.SeaGreen);
        using var ramFill = new SolidBrush(Color.SteelBlue);
        using var track = new SolidBrush(Color.FromArgb(220, 220, 220));

        g.DrawString($"CPU {_cpuPct:0}%", font, text, 0, 0);
        g.FillRectangle(track, 70, 3, 50, 8);
        g.FillRectangle(cpuFill, 70, 3, 50 * (_cpuPct / 100f), 8);

        g.DrawString($"RAM {_ramMb:0} MB", font, text, 126, 0);
        g.FillRectangle(track, 70, 16, 140, 8);
        // The RAM bar is full at 800 MB. For example, 400 MB fills half of its 140 px, which is 70
        // px.
        float ramFrac = Math.Clamp(_ramMb / 800f, 0, 1);
        g.FillRectangle(ramFill, 70, 16, 140f * ramFrac, 8);
    }

    /// <summary>
    /// Asks the engine for sources of the selected transport kind and rebuilds the list. Any text
    /// already typed or chosen is kept, and the first entry is selected only when the box was
    /// empty.
    /// </summary>
    void RefreshSources()
    {
        var names = _engine.RefreshSources(Kind(_inKind));
        var cur = _source.Text;
        _source.Items.Clear();
        _source.Items.AddRange(names);
        if (!string.IsNullOrEmpty(cur))
            _source.Text = cur;
        else if (_source.Items.Count > 0)
            _source.SelectedIndex = 0;
        _status.Text = names.Length == 0 ? "No sources found." : $"{names.Length} source(s) on the network";
    }

    /// <summary>
    /// Engine status can arrive off the UI thread, so all control updates are posted back with
    /// BeginInvoke.
    /// </summary>
    void OnStatus(object? sender, RoomStatusEventArgs e)
    {
        // If the form is already disposed, the event is dropped instead of being posted to it.
        if (IsDisposed) return;
        BeginInvoke(() =>
        {
            if (e.Peaks.Length == RoomLayout.ChannelCount)
            {
                // The array is cloned so that the engine can reuse its own buffer. A peaks array
                // of any other length is ignored.
                _peaks = (float[])e.Peaks.Clone();
                _canvas.Peaks = _peaks;
            }
            // The buttons switch back to idle only once, when the engine reports it is no longer
            // running while the form still thinks it is. The message is written after, so an
            // error stays on the status bar.
            if (!e.Running && _running) SetStopped();
            var v = e.VideoW > 0 ? $"  {e.VideoW}×{e.VideoH}" : "";
            _status.Text = e.Message + v;
            _meters.Invalidate();
        });
    }

    /// <summary>
    /// Draws one bar per channel, in the order given by RoomLayout.Ids, each scaled by its peak
    /// held to the range 0–1.
    /// </summary>
    void PaintMeters(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_meters.BackColor);
        var ids = RoomLayout.Ids;
        // For example, a 620 px panel gives (620 − 20) / 6 = 100 px per slot, and each bar is 90
        // px wide.
        int barW = (_meters.Width - 20) / RoomLayout.ChannelCount;
        using var bg = new SolidBrush(Color.FromArgb(40, 40, 44));
        using var fg = new SolidBrush(Color.FromArgb(220, 170, 60));
        using var label = new SolidBrush(Color.Silver);
        using var small = new Font("Segoe UI", 8f);
        for (int i = 0; i < RoomLayout.ChannelCount; i++)
        {
            int x = 8 + i * barW;
            var rect = new Rectangle(x, 6, barW - 10, _meters.Height - 24);
            g.FillRectangle(bg, rect);
            // With a height of 72 px the bar area is 48 px, so a peak of 0.5 fills (int)(0.5 × 46)
            // = 23 px.
            int h = (int)(Math.Clamp(_peaks[i], 0, 1) * (rect.Height - 2));
            g.FillRectangle(fg, x + 1, rect.Bottom - h, rect.Width - 2, h);
            g.DrawString(ids[i], small, label, x + 4, _meters.Height - 16);
        }
    }

    /// <summary>
    /// Parsing runs inside the try, so a bad file only shows a warning and leaves _room unchanged.
    /// </summary>
    void OpenRoom()
    {
        using var dlg = new OpenFileDialog { Filter = "Warehouse room (*.json)|*.json" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        RoomLayout p;
        try { p = RoomLayout.FromJson(File.ReadAllText(dlg.FileName)); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the room:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A preset leaves Bypass as it is; a room file brings its own.
        _room.Bypass = p.Bypass;
        LoadRoom(p);
    }

    /// <summary>
    /// Writes _room as JSON. A write failure is not caught here.
    /// </summary>
    void SaveRoom()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "Warehouse room (*.json)|*.json",
            FileName = "warehouse-room.json",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // File.WriteAllText overwrites any existing file with the same name.
        File.WriteAllText(dlg.FileName, _room.ToJson());
    }

    /// <summary>Check version.json for a newer release and offer to install it.</summary>
    async Task CheckUpdatesAsync(bool interactive)
    {
        try
        {
            // A null manifest means no newer release was found.
            var manifest = await UpdateClient.CheckAsync();
            if (manifest is null)
            {
                if (interactive)
                    MessageBox.Show(this, "You are on " + UpdateClient.Current +
                                          " — that's current.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var go = MessageBox.Show(this,
                $"Warehouse 5.1 {manifest.Version} is available (you have {UpdateClient.Current}).\n\n" +
                $"{manifest.Notes}\n\nDownload and install now?",
                "Update available",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (go != DialogResult.Yes) return;

            // Progress<T> posts each report to the context it was created on, so status text from
            // ApplyAsync reaches the status label on the UI thread.
            var progress = new Progress<string>(s => _status.Text = s);
            await UpdateClient.ApplyAsync(manifest, progress);
            // The app exits only after ApplyAsync has finished without throwing.
            Application.Exit();
        }
        catch (Exception ex)
        {
            // Failures stay silent for the startup check and are shown only when the user asked
            // for the check.
            if (interactive)
                MessageBox.Show(this, "Update check failed:\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    static void ShowHelp()
    {
        MessageBox.Show(
            "1. Send your program as NDI or OMT (OBS DistroAV output, Resolume, etc.).\n" +
            "2. Start this app, pick that source, publish as Warehouse 5.1.\n" +
            "3. In OBS add that source. Audio channels must be 5.1.\n" +
            "4. Stream to VRChat. On the video player choose the ARC audio profile.\n\n" +
            "FL and FR are the line arrays — that is the only dry source, matching the L/R arrays in VR.\n" +
            "Center, LFE, and surrounds play warehouse echo, slap, rumble, and metal. No dry mix on those.\n" +
            "Drag the arrays and room cabinets on the floor plan. Distance is delay.",
            "Warehouse 5.1",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// The match is case-insensitive: any text other than "OMT", including empty text, selects NDI.
    /// </summary>
    static TransportKind Kind(ComboBox c) =>
        string.Equals(c.Text, "OMT", StringComparison.OrdinalIgnoreCase) ? TransportKind.Omt : TransportKind.Ndi;

}
