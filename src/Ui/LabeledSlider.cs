/*
 * A user control that stacks a title, a right-aligned value readout and a track bar. The bar moves
 * in integer steps from 0 to 1000, which are mapped linearly onto a float range. The readout is
 * reformatted whenever the value, range, unit or format changes. ValueChanged is raised when the
 * bar moves, but not when Value is assigned in code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Seldenix.Ui
{
    /// <summary>Slider with a title and live value readout.</summary>
    public sealed class LabeledSlider : UserControl
    {
        private float _min, _max;
        /// <summary>
        /// Set while Value is written in code, so the bar's ValueChanged handler neither updates
        /// the readout twice nor raises the public event.
        /// </summary>
        private bool _lock;
        private readonly Label _title = new();
        private readonly Label _value = new();
        private readonly TrackBar _bar = new();
        private string _unit = "";
        private string _format = "0.00";

        public LabeledSlider()
        {
            Height = 52;
            Dock = DockStyle.Top;
            Padding = new Padding(8, 2, 8, 0);

            _title.AutoSize = false; _title.SetBounds(8, 2, 220, 18);
            _value.AutoSize = false; _value.TextAlign = ContentAlignment.MiddleRight;
            _value.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            _bar.TickStyle = TickStyle.None; _bar.AutoSize = false; _bar.Height = 28;
            _bar.Minimum = 0; _bar.Maximum = 1000;
            _bar.ValueChanged += (_, _) => { if (!_lock) { _value.Text = Format(Value); ValueChanged?.Invoke(this, EventArgs.Empty); } };

            Controls.Add(_title);
            Controls.Add(_value);
            Controls.Add(_bar);
            Resize += (_, _) => LayoutParts();
            LayoutParts();
        }

        public event EventHandler? ValueChanged;

        public string Title { get => _title.Text; set => _title.Text = value; }
        public string Unit { get => _unit; set { _unit = value; _value.Text = Format(Value); } }
        public string FormatString { get => _format; set { _format = value; _value.Text = Format(Value); } }
        public float Minimum { get => _min; set { _min = value; _value.Text = Format(Value); } }
        public float Maximum { get => _max; set { _max = value; _value.Text = Format(Value); } }

        public float Value
        {
            // Linear map of the bar position: with a range of 10 to 20 and the bar at 250, Value
            // is 10 + 0.25 * 10 = 12.5.
            get => _min + (_bar.Value / 1000f) * (_max - _min);
            set
            {
                _lock = true;
                // The floor on the range avoids dividing by zero when Maximum equals Minimum; if
                // Maximum is below Minimum, every value lands at one end of the bar.
                var range = Math.Max(0.0001f, _max - _min);
                // Truncates to a bar step and clamps it: 12.57 in the range 10 to 20 gives 257,
                // and 25 gives 1000.
                int p = (int)Math.Clamp((value - _min) / range * 1000f, 0f, 1000f);
                _bar.Value = p;
                _value.Text = Format(Value);
                _lock = false;
            }
        }

        public void Setup(string title, float min, float max, float value, string unit = "", string format = "0.00")
        {
            // Fields are assigned directly so that the readout is formatted only once, when Value
            // is set last.
            Title = title; _min = min; _max = max; _unit = unit; _format = format; Value = value;
        }

        private void LayoutParts()
        {
            _title.SetBounds(8, 2, Width - 100, 18);
            _value.SetBounds(Width - 92, 2, 84, 18);
            _bar.SetBounds(4, 20, Width - 12, 28);
        }

        /// <summary>
        /// With unit "ms" and format "0.00", 3.5 shows as 3.50 ms in the current culture; an empty
        /// unit drops the suffix.
        /// </summary>
        private string Format(float v) => string.IsNullOrEmpty(_unit) ? v.ToString(_format) : $"{v.ToString(_format)} {_unit}";
    }
}
