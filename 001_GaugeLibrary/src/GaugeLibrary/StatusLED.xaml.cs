/*
 * Draws a two-tone status light whose fill follows a boolean. Five dependency properties hold the
 * state and two colour pairs, one pair for true and one for false. Every property shares one
 * change callback, which calls Repaint. Repaint picks the pair for the current Status and builds a
 * new rotated gradient for the LEDLight element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GaugeLibrary
{
    /// <summary>
    /// Interaction logic for StatusLED.xaml
    /// </summary>
    public partial class StatusLED : UserControl
    {
        public StatusLED()
        {
            InitializeComponent();
            // Change callbacks do not fire for default values, so without this call LEDLight would
            // stay unfilled until some property changed. It must come after InitializeComponent,
            // which creates LEDLight.
            Repaint();
        }

        #region property TrueColorFirst
        public static readonly DependencyProperty TrueColorFirstProperty =
                DependencyProperty.Register("TrueColorFirst", typeof(Brush), typeof(StatusLED),
                new PropertyMetadata(new BrushConverter().ConvertFromString("#2eac20"), new PropertyChangedCallback(ValueChanged)));
        public Brush TrueColorFirst
        {
            get { return (Brush)GetValue(TrueColorFirstProperty); }
            set { SetValue(TrueColorFirstProperty, value); }
        }
        #endregion

        #region property TrueColorSecond
        public static readonly DependencyProperty TrueColorSecondProperty =
                DependencyProperty.Register("TrueColorSecond", typeof(Brush), typeof(StatusLED),
                new PropertyMetadata(new BrushConverter().ConvertFromString("#6fe162"), new PropertyChangedCallback(ValueChanged)));
        public Brush TrueColorSecond
        {
            get { return (Brush)GetValue(TrueColorSecondProperty); }
            set { SetValue(TrueColorSecondProperty, value); }
        }
        #endregion

        #region property FalseColorFirst
        public static readonly DependencyProperty FalseColorFirstProperty =
                DependencyProperty.Register("FalseColorFirst", typeof(Brush), typeof(StatusLED),
                new PropertyMetadata(new BrushConverter().ConvertFromString("#dc1701"), new PropertyChangedCallback(ValueChanged)));
        public Brush FalseColorFirst
        {
            get { return (Brush)GetValue(FalseColorFirstProperty); }
            set { SetValue(FalseColorFirstProperty, value); }
        }
        #endregion

        #region property FalseColorSecond
        public static readonly DependencyProperty FalseColorSecondProperty =
                DependencyProperty.Register("FalseColorSecond", typeof(Brush), typeof(StatusLED),
                new PropertyMetadata(new BrushConverter().ConvertFromString("#fe4834"), new PropertyChangedCallback(ValueChanged)));
        public Brush FalseColorSecond
        {
            get { return (Brush)GetValue(FalseColorSecondProperty); }
            set { SetValue(FalseColorSecondProperty, value); }
        }
        #endregion

        #region property Status
        /// <summary>
        /// Status selects which colour pair Repaint uses: true picks the TrueColor pair, false
        /// picks the FalseColor pair.
        /// </summary>
        public static readonly DependencyProperty StatusProperty =
                DependencyProperty.Register("Status", typeof(bool), typeof(StatusLED),
                new PropertyMetadata(false, new PropertyChangedCallback(ValueChanged)));
        public bool Status
        {
            get { return (bool)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }
        #endregion

        #region private functions
        /// <summary>
        /// One static transform is shared by every StatusLED instance. It turns the gradient axis
        /// 90 degrees about the point (12.5, 12.5).
        /// </summary>
        private static RotateTransform _rotateTransform = new RotateTransform() { CenterX = 12.5, CenterY = 12.5, Angle = 90 };

        /// <summary>
        /// This callback serves all five properties, so any change redraws the whole fill. The type
        /// check ignores any object that is not a StatusLED.
        /// </summary>
        private static void ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StatusLED led = d as StatusLED;

            if (led != null)
            {
                led.Repaint();
            }
        }

        private void Repaint()
        {
            // Only SolidColorBrush values are read. Any other brush, or null, leaves that colour
            // at default(Color), whose channels are all zero, so it draws as transparent.
            Color color1 = default, color2 = default;

            if (Status)
            {
                if (TrueColorFirst is SolidColorBrush brush1) color1 = brush1.Color;
                if (TrueColorSecond is SolidColorBrush brush2) color2 = brush2.Color;
            }
            else
            {
                if (FalseColorFirst is SolidColorBrush brush1) color1 = brush1.Color;
                if (FalseColorSecond is SolidColorBrush brush2) color2 = brush2.Color;
            }

            // With stops at 0.33 and 0.66, the first colour fills the first third of the axis. The
            // two colours then blend up to two thirds, and the second colour fills the rest.
            LinearGradientBrush linear = new LinearGradientBrush()
            {
                Transform = _rotateTransform,
                GradientStops = { new GradientStop(color1, 0.33), new GradientStop(color2, 0.66) }
            };

            // Each repaint assigns a fresh brush rather than editing the old one.
            LEDLight.Fill = linear;
        }
        #endregion
    }
}
