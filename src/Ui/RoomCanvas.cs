/*
 * Draws a top-down room plan and lets the user drag the listener and speakers around it with the
 * mouse. Room positions are in metres with the room centred on the origin; FloorRect fits the room
 * into the control, keeping its aspect ratio, and ToPx and ToMeters convert between metres and
 * pixels through that rectangle. Mouse down picks a target with Hit, mouse move writes the new
 * position into Room, clamps it and raises LayoutChanged, and mouse up ends the drag. Painting
 * reads Room, Peaks and Selected, so callers that change them from outside must call Invalidate to
 * see the result.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Seldenix.Dsp;

namespace Seldenix.Ui;

/// <summary>Overhead view of the room: drag the speaker dots around the floor, drag the listener dot.
/// Moving something raises LayoutChanged so the engine can re-aim.</summary>
public sealed class RoomCanvas : Control
{
    /// <summary>
    /// Set by OnMouseDown from Hit and reset by OnMouseUp; OnMouseMove moves something only while
    /// it is -1 or higher.
    /// </summary>
    private int _drag = -2;          // -2 = none, -1 = listener, >=0 = speaker index.
    public RoomLayout Room { get; set; } = new();
    /// <summary>
    /// Live levels per speaker index, expected between 0 and 1; they only scale the drawn dot size.
    /// </summary>
    public float[] Peaks { get; set; } = new float[RoomLayout.ChannelCount];
    public int Selected { get; set; }
    public event EventHandler? LayoutChanged;
    public event EventHandler<int>? SelectionChanged;

    public RoomCanvas()
    {
        DoubleBuffered = true; BackColor = Color.FromArgb(24, 26, 30);
        TabStop = true; Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);

        var floor = FloorRect();
        using var floorBrush = new SolidBrush(Color.FromArgb(36, 38, 44));
        using var gridPen = new Pen(Color.FromArgb(55, 58, 66));
        using var wallPen = new Pen(Color.FromArgb(140, 130, 90), 3);
        using var labelBrush = new SolidBrush(Color.FromArgb(200, 200, 190));
        using var dimBrush = new SolidBrush(Color.FromArgb(140, 140, 150));
        using var tagFont = new Font("Segoe UI", 8.5f);
        using var nameFont = new Font("Segoe UI Semibold", 9f);

        g.FillRectangle(floorBrush, floor);
        // 8 x 8 grid over the floor
        for (int i = 1; i < 8; i++)
        {
            // Divides by 8f so fractional grid positions are kept instead of being truncated by
            // integer division.
            float x = floor.Left + floor.Width * i / 8f, y = floor.Top + floor.Height * i / 8f;
            g.DrawLine(gridPen, x, floor.Top, x, floor.Bottom);
            g.DrawLine(gridPen, floor.Left, y, floor.Right, y);
        }
        g.DrawRectangle(wallPen, floor);
        g.DrawString("FRONT", nameFont, labelBrush, floor.Left + floor.Width / 2 - 22, floor.Top + 6);
        g.DrawString("BACK", nameFont, labelBrush, floor.Left + floor.Width / 2 - 18, floor.Bottom - 18);
        g.DrawString("L", nameFont, labelBrush, floor.Left + 8, floor.Top + floor.Height / 2 - 8);
        g.DrawString("R", nameFont, labelBrush, floor.Right - 18, floor.Top + floor.Height / 2 - 8);
        g.DrawString($"{Room.LengthM:0} m deep  ×  {Room.WidthM:0} m wide  ×  {Room.HeightM:0.#} m high",
            tagFont, dimBrush, floor.Left + 8, floor.Bottom + 8);

        // Listener
        var pl = ToPx(Room.ListenerX, Room.ListenerY);
        using (var lb = new SolidBrush(Color.FromArgb(230, 90, 70))) using (var lp = new Pen(Color.White, 2))
        {
            g.FillEllipse(lb, pl.X - 10, pl.Y - 10, 20, 20);
            g.DrawEllipse(lp, pl.X - 10, pl.Y - 10, 20, 20);
        }
        g.DrawString("LISTENER", tagFont, labelBrush, pl.X + 12, pl.Y - 8);

        for (int i = 0; i < Room.Speakers.Length; i++)
        {
            var s = Room.Speakers[i];
            var p = ToPx(s.X, s.Y);
            var color = s.Mute ? Color.Gray : Colors[i];
            // Indices without a peak value, and values outside 0 to 1, are treated as silent or
            // clamped, so rad stays between 16 and 26 pixels; a peak of 0.5 gives 21.
            float live = i < Peaks.Length ? Math.Clamp(Peaks[i], 0f, 1f) : 0f;
            int rad = (int)(16 + live * 10);
            using var b = new SolidBrush(Color.FromArgb(Selected == i ? 255 : 200, color));
            using var ring = new Pen(Selected == i ? Color.White : Color.FromArgb(40, 40, 40), Selected == i ? 3 : 1);
            // Speakers 0 and 1 are drawn as tall bars whose length grows with level, and the rest
            // as circles.
            if (i is 0 or 1)                                   // the two arrays — rectangles
            {
                var r = new RectangleF(p.X - 8, p.Y - rad - 18, 16, rad * 2 + 36);
                g.FillRectangle(b, r); g.DrawRectangle(ring, r.X, r.Y, r.Width, r.Height);
            }
            else
            {
                g.FillEllipse(b, p.X - rad, p.Y - rad, rad * 2, rad * 2);
                g.DrawEllipse(ring, p.X - rad, p.Y - rad, rad * 2, rad * 2);
            }
            string tag = i <= 1 ? $"{s.Id} ARRAY\n{DelayMs(s):0} ms" : $"{s.Id} echo\n{DelayMs(s):0} ms";
            var tagSize = g.MeasureString(tag, tagFont);
            g.DrawString(tag, tagFont, labelBrush, p.X - tagSize.Width / 2, p.Y + rad + 2);
            // a faint ray from listener to speaker shows where the sound lands
            using var ray = new Pen(Color.FromArgb(50, color), 1);
            // The ray is drawn after the dot, so it appears on top of the speaker it points to.
            g.DrawLine(ray, pl, p);
        }
    }

    private float DelayMs(SpeakerSpot s)
    {
        float dx = s.X - Room.ListenerX, dy = s.Y - Room.ListenerY, dz = s.Z - Room.ListenerZ;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz) / 0.343f;
    }

    // ---- coordinate mapping: room metres <-> canvas pixels (Y up in metres becomes up on screen) -----
    private RectangleF FloorRect()
    {
        // The 36-pixel margin sits on all sides, and 12 more pixels are kept below for the size
        // caption. Room widths below 1 m on length are guarded by Math.Max so the aspect never
        // divides by a tiny length.
        float margin = 36, avail = Width - margin * 2, availH = Height - margin * 2 - 12;
        float aspect = Room.WidthM / Math.Max(1, Room.LengthM);
        float w = avail, h = w / aspect;
        // The width-first fit is replaced by a height-limited one when the space is relatively
        // wider than the room. For a 600 x 400 control and a room 10 m wide by 20 m long, avail is
        // 528 and availH 316, aspect 0.5; 528/316 exceeds 0.5, so h = 316, w = 158, and the rect
        // starts at x = 221.
        if (avail / availH > aspect) { h = availH; w = h * aspect; }
        return new RectangleF((Width - w) / 2f, margin, w, h);
    }
    private PointF ToPx(float xM, float yM)
    {
        var f = FloorRect();
        // X runs across the width from -WidthM/2 at the left edge; in a 10 m wide room, x = 2.5 m
        // maps to 0.75 of the floor width.
        float px = (xM + Room.WidthM / 2f) / Room.WidthM;
        // Y is flipped so +LengthM/2, the front, lands at the top of the floor rectangle.
        float py = 1 - (yM + Room.LengthM / 2f) / Room.LengthM;
        return new PointF(f.Left + px * f.Width, f.Top + py * f.Height);
    }
    /// <summary>
    /// Exact inverse of ToPx through the same FloorRect; points outside the floor map to metres
    /// outside the room until ClampAll runs.
    /// </summary>
    private void ToMeters(Point p, out float xM, out float yM)
    {
        var f = FloorRect();
        float px = (p.X - f.Left) / f.Width, py = (p.Y - f.Top) / f.Height;
        xM = px * Room.WidthM - Room.WidthM / 2f;
        yM = (1 - py) * Room.LengthM - Room.LengthM / 2f;
    }
    /// <summary>
    /// The listener is tested first, so it wins when it overlaps a speaker; among speakers the
    /// lowest index wins. Returns -2 when nothing is within reach.
    /// </summary>
    private int Hit(Point m)      // which dot is under the cursor
    {
        var pl = ToPx(Room.ListenerX, Room.ListenerY);
        if (Dist(m, pl) < 16) return -1;
        for (int i = 0; i < Room.Speakers.Length; i++)
        {
            var p = ToPx(Room.Speakers[i].X, Room.Speakers[i].Y);
            if (Dist(m, p) < 18) return i;
        }
        return -2;
    }
    private static float Dist(Point a, PointF b) { float dx = a.X - b.X, dy = a.Y - b.Y; return MathF.Sqrt(dx * dx + dy * dy); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e); Focus();
        _drag = Hit(e.Location);
        // Only a speaker hit changes Selected and raises SelectionChanged; grabbing the listener
        // or empty floor keeps the previous selection.
        if (_drag >= 0) { Selected = _drag; SelectionChanged?.Invoke(this, Selected); }
        Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Ignores hover and other buttons, and any drag that did not start on a dot.
        if (e.Button != MouseButtons.Left || _drag < -1) return;
        ToMeters(e.Location, out float xM, out float yM);
        if (_drag == -1) { Room.ListenerX = xM; Room.ListenerY = yM; }
        else { Room.Speakers[_drag].X = xM; Room.Speakers[_drag].Y = yM; }
        // ClampAll runs before LayoutChanged is raised, so handlers see the layout after clamping.
        Room.ClampAll();
        LayoutChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _drag = -2; }

    /// <summary>
    /// One colour per speaker index, with the two arrays sharing a colour and the last pair sharing
    /// another; muted speakers are drawn grey instead.
    /// </summary>
    private static readonly Color[] Colors = new Color[]
    {
        Color.FromArgb(80, 160, 255), Color.FromArgb(80, 160, 255),
        Color.FromArgb(255, 210, 80),
        Color.FromArgb(180, 100, 255),
        Color.FromArgb(80, 220, 160), Color.FromArgb(80, 220, 160),
    };
}
