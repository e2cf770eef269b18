// Stands in for the maker's FBThirdPartyToolkit.BBColor: an editable colour that the editor binds to,
// kept as an opaque colour (Color) plus an alpha byte; AlphaColor is the two together.
using System.ComponentModel;
using System.Windows.Media;

namespace FBThirdPartyToolkit
{
    public class BBColor : INotifyPropertyChanged
    {
        private Color _AlphaColor = Colors.Black;

        public event PropertyChangedEventHandler PropertyChanged;

        public BBColor()
        {
        }

        public BBColor(Color color)
        {
            _AlphaColor = color;
        }

        public BBColor(BBColor color) : this(color.AlphaColor)
        {
        }

        /// <summary>The colour with its alpha channel, e.g. #80FF0000.</summary>
        public Color AlphaColor
        {
            get { return _AlphaColor; }
            set
            {
                if (_AlphaColor == value)
                    return;
                _AlphaColor = value;
                SignalProperties();
            }
        }

        /// <summary>The colour without transparency; setting it keeps the current alpha.</summary>
        public Color Color
        {
            get { return Color.FromRgb(_AlphaColor.R, _AlphaColor.G, _AlphaColor.B); }
            set { AlphaColor = Color.FromArgb(_AlphaColor.A, value.R, value.G, value.B); }
        }

        public byte Alpha
        {
            get { return _AlphaColor.A; }
        }

        /// <summary>The colour packed as 0xAARRGGBB.</summary>
        public uint ARGB
        {
            get { return ((uint)_AlphaColor.A << 24) | ((uint)_AlphaColor.R << 16) | ((uint)_AlphaColor.G << 8) | _AlphaColor.B; }
        }

        public Brush AlphaColorBrush
        {
            get
            {
                var brush = new SolidColorBrush(_AlphaColor);
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>Raises PropertyChanged for every property, so bindings read the colour again.</summary>
        public void SignalProperties()
        {
            OnPropertyChanged(nameof(AlphaColor));
            OnPropertyChanged(nameof(Color));
            OnPropertyChanged(nameof(Alpha));
            OnPropertyChanged(nameof(ARGB));
            OnPropertyChanged(nameof(AlphaColorBrush));
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Text form "#AARRGGBB", which ColorFromString reads back.</summary>
        public override string ToString()
        {
            return _AlphaColor.ToString();
        }

        /// <summary>Reads "#AARRGGBB", "#RRGGBB" or a colour name; an empty string gives black.</summary>
        public static BBColor ColorFromString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return new BBColor();
            return new BBColor((Color)ColorConverter.ConvertFromString(value));
        }

        /// <summary>Makes a colour from 0xAARRGGBB.</summary>
        public static BBColor ColorFromARGB(uint argb)
        {
            return new BBColor(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        }
    }

    public static class BBColorExtensions
    {
        /// <summary>value.ColorFromARGB() is BBColor.ColorFromARGB(value).</summary>
        public static BBColor ColorFromARGB(this uint argb)
        {
            return BBColor.ColorFromARGB(argb);
        }
    }
}
