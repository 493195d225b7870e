/*
 * Drives MainForm through its private controls by reflection, setting a control's value and then
 * checking that the change lands in the form's RoomLayout, on the canvas and in the engine's own
 * layout. Field reads a non-public instance field by name, and Call invokes a non-public instance
 * method, such as the canvas's mouse handlers, so input is simulated without a real mouse. Each
 * test gets a form that has been shown and pumped once, and it is disposed afterwards. The Start
 * and Stop tests pump the message loop until a condition holds or ten seconds pass.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Seldenix.Dsp;
using Seldenix.Transport;
using Seldenix.Ui;
using Xunit;

namespace Seldenix.Tests;

/// <summary>The window's jobs, through MainForm as Program creates it (needs a display: xvfb-run).</summary>
[Collection("Senders")] // one at a time: a lone NDI sender of one test would be taken as another's source, and UPDATE_FEED_URL would reach a window's startup check
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test starts from a fresh
    /// form.
    /// </summary>
    readonly MainForm _form = new();

    public MainFormTests()
    {
        // Showing creates the window handle, and DoEvents then runs the messages queued by showing
        // before any control is touched.
        _form.Show();
        Application.DoEvents();
    }

    public void Dispose() => _form.Dispose();

    /// <summary>
    /// GetField searches only the object's runtime type. A renamed field makes it return null,
    /// which surfaces as a NullReferenceException from GetValue.
    /// </summary>
    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    T Field<T>(string name) => Field<T>(_form, name);

    RoomLayout Room => Field<RoomLayout>("_room");

    /// <summary>
    /// Reads the engine's private copy, so an assert on it shows that a change reached the engine
    /// and not just the form's room.
    /// </summary>
    RoomLayout EngineLayout => Field<RoomLayout>(Field<RoomEngine>("_engine"), "_layout");

    RoomCanvas Canvas => Field<RoomCanvas>("_canvas");

    /// <summary>
    /// Invokes protected handlers such as OnMouseDown directly; the params array becomes the
    /// handler's argument list.
    /// </summary>
    static void Call(object o, string method, params object[] args) =>
        o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);

    [Fact]
    public void APresetChoiceSetsTheRoomTheSizeBoxesAndTheFloorPlan()
    {
        // Besides the length, the width box and the surface index, Assert.Same checks that the
        // canvas holds the form's layout instance itself.
        Field<ComboBox>("_preset").SelectedItem = "hangar";
        Assert.Equal(110f, Room.LengthM);
        Assert.Equal(55m, Field<NumericUpDown>("_wid").Value);
        Assert.Equal(RoomSurface.Metal, (RoomSurface)Field<ComboBox>("_surface").SelectedIndex);
        Assert.Same(Room, Canvas.Room);
        Assert.Equal(110f, EngineLayout.LengthM);
    }

    [Fact]
    public void ShrinkingTheRoomPullsTheListenerAndSpeakersInside()
    {
        // With a width of 6 m the half width is 3, so every speaker must end up between -2.7 and
        // 2.7, which is 0.3 m inside each wall.
        Field<NumericUpDown>("_wid").Value = 6m;
        Assert.All(Room.Speakers, s => Assert.InRange(s.X, -2.7f, 2.7f));
        Assert.Equal(6f, EngineLayout.WidthM);
        Assert.All(EngineLayout.Speakers, s => Assert.InRange(s.X, -2.7f, 2.7f));
    }

    [Fact]
    public void ASoundSliderWritesItsRoomFieldAndReachesTheEngine()
    {
        // The slider's inner TrackBar is reached through a nested Field call. At 400 steps it must
        // give a predelay of 100 ms in both layouts.
        Field<TrackBar>(Field<LabeledSlider>("_predelay"), "_bar").Value = 400;
        Assert.Equal(100f, Room.PredelayMs, 3);
        Assert.Equal(100f, EngineLayout.PredelayMs, 3);
    }

    [Fact]
    public void ClickingASpeakerSelectsItDraggingMovesItAndTheSpeakerTabEditsIt()
    {
        // ToPx maps speaker 2's metres to canvas pixels, and rounding gives the point to press the
        // mouse on.
        var at = (PointF)Canvas.GetType().GetMethod("ToPx", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Canvas, new object[] { Room.Speakers[2].X, Room.Speakers[2].Y });
        var p = Point.Round(at);
        float x = Room.Speakers[2].X;
        // Press on the speaker, move 40 px right with the left button held, then release. The
        // selection, the "(FC)" label, an X gain of over 1 m and the X box showing that X to two
        // decimals are all checked.
        Call(Canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        Call(Canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, p.X + 40, p.Y, 0));
        Call(Canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, p.X + 40, p.Y, 0));

        Assert.Equal(2, Canvas.Selected);
        Assert.Contains("(FC)", Field<Label>("_selName").Text);
        Assert.True(Room.Speakers[2].X > x + 1f);
        Assert.Equal((decimal)Room.Speakers[2].X, Field<NumericUpDown>("_sx").Value, 2);

        Field<NumericUpDown>("_sy").Value = 5m;
        Field<CheckBox>("_mute").Checked = true;
        Assert.Equal(5f, Room.Speakers[2].Y);
        Assert.True(EngineLayout.Speakers[2].Mute);
        Assert.Equal(5f, EngineLayout.Speakers[2].Y);
    }

    [Fact]
    public void ResetSpeakerLayoutPlacesDefaultsForTheCurrentSize()
    {
        // The length is changed first so that the reset has to use the current size, and speaker 0
        // is disturbed so the reset has something to overwrite.
        Field<NumericUpDown>("_len").Value = 40m;
        Room.Speakers[0].X = 0f;
        // Finds the item by its text among every top-level menu's drop-down items; Single throws
        // if there is none or more than one.
        var reset = _form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripItem>())
            .Single(i => i.Text == "Reset speaker layout");
        reset.PerformClick();
        var expected = RoomLayout.DefaultSpeakers(40f, Room.WidthM, Room.HeightM);
        Assert.Equal(expected.Select(s => (s.X, s.Y)), Room.Speakers.Select(s => (s.X, s.Y)));
        Assert.Equal(expected[0].X, EngineLayout.Speakers[0].X);
    }

    [Fact]
    public void BypassReachesTheEngine()
    {
        Field<CheckBox>("_bypass").Checked = true;
        Assert.True(EngineLayout.Bypass);
    }

    /// <summary>
    /// Runs the message loop every 20 ms until the condition holds or 10 s pass. The final DoEvents
    /// runs whatever was queued as the condition turned true.
    /// </summary>
    void Pump(Func<bool> until)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!until() && DateTime.UtcNow < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Application.DoEvents();
    }

    [Fact]
    public void StartRunsTheProcessorUntilStop()
    {
        string source = "Form source " + Guid.NewGuid().ToString("N");
        using var sender = new TestSender(TransportKind.Omt, source, 48000);
        // Setting Text types the source name rather than picking it from the list.
        Field<ComboBox>("_source").Text = source;
        Field<Button>("_start").PerformClick();
        var status = Field<ToolStripStatusLabel>("_status");
        Pump(() => status.Text.StartsWith("Receiving OMT"));
        Assert.StartsWith("Receiving OMT " + source, status.Text);
        Assert.True(Field<Button>("_stop").Enabled);
        Assert.False(Field<Button>("_start").Enabled);

        Field<Button>("_stop").PerformClick();
        // Waits until the engine itself reports that it has stopped, before the button and status
        // asserts.
        Pump(() => !Field<RoomEngine>("_engine").Running);
        Assert.True(Field<Button>("_start").Enabled);
        Assert.StartsWith("Stopped", status.Text);
        Assert.False(Field<RoomEngine>("_engine").Running);
    }

    [Fact]
    public void AnEngineErrorStaysOnTheStatusBarAndTheButtonsGoBackToIdle()
    {
        // No sender has this NDI name, so Start must disable itself at once, then re-enable on the
        // error with Stop disabled and a status beginning "Error: ".
        Field<ComboBox>("_inKind").SelectedItem = "NDI";
        Field<ComboBox>("_source").Text = "Missing " + Guid.NewGuid().ToString("N");
        var start = Field<Button>("_start");
        start.PerformClick();
        Assert.False(start.Enabled);
        Pump(() => start.Enabled);
        Assert.True(start.Enabled);
        Assert.False(Field<Button>("_stop").Enabled);
        Assert.StartsWith("Error: ", Field<ToolStripStatusLabel>("_status").Text);
    }
}
