/*
 * Shows a scalable camera icon whose text container keeps a fixed proportion inside the control
 * and whose group label can be mirrored. Setting Color calls OnColorChanged, which calls
 * UpdateBgColor. With ModulateBgColor on, UpdateBgColor sets BgColor to a darker solid colour
 * worked out from Color. Otherwise it writes BgColor's own value back.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Prirorio.Controls
{
    /// <summary>
    /// Interaction logic for CameraIcon.xaml
    /// </summary>
    public partial class CameraIcon : FlipControl
    {
        /// <summary>
        /// Hides the inherited member of the same name. A change re-renders the control and runs
        /// OnColorChanged, so BgColor follows each new colour.
        /// </summary>
        public new static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            "Color", typeof(Brush), typeof(CameraIcon), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender, OnColorChanged));

        /// <summary>
        /// Defaults to null until UpdateBgColor fills it through SetCurrentValue. That call changes
        /// the effective value without replacing a binding or style that supplies it.
        /// </summary>
        public static readonly DependencyProperty BgColorProperty = DependencyProperty.Register(
            "BgColor", typeof(Brush), typeof(CameraIcon), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty GroupProperty = DependencyProperty.Register(
            "Group", typeof(string), typeof(CameraIcon), new PropertyMetadata(null));

        public string Group
        {
            get { return (string)GetValue(GroupProperty); }
            set { SetValue(GroupProperty, value); }
        }

        public Brush Color
        {
            get { return (Brush)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public Brush BgColor
        {
            get { return (Brush)GetValue(BgColorProperty); }
            set { SetValue(BgColorProperty, value); }
        }

        /// <summary>
        /// Read only inside UpdateBgColor, on a Color change. It is a plain property, so toggling
        /// it alone does not recompute BgColor.
        /// </summary>
        public bool ModulateBgColor { get; set; } = true;

        public CameraIcon()
        {
            InitializeComponent();
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Fits the text container into 90% of the new size while keeping the 50 by 24.87
        /// proportion. For a size of 100 by 24.87 the scale is min(2, 1) × 0.9 = 0.9, giving about
        /// 45 by 22.38.
        /// </summary>
        void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            double scale = Math.Min(e.NewSize.Width / 50.0, e.NewSize.Height / 24.87) * 0.9;
            TextContainer.Width = 50.0 * scale;
            TextContainer.Height = 24.87 * scale;
        }

        /// <summary>
        /// Both branches set the origin to the centre, so the scale mirrors the group text in place
        /// rather than about its top-left corner.
        /// </summary>
        protected override void FlipChanged()
        {
            if (GetFlipX(this))
            {
                GroupText.RenderTransformOrigin = new Point(0.5, 0.5);
                GroupText.RenderTransform = new ScaleTransform(-1.0, 1.0);
            }
            else
            {
                GroupText.RenderTransformOrigin = new Point(0.5, 0.5);
                GroupText.RenderTransform = new ScaleTransform(1.0, 1.0);
            }
        }


        /// <summary>
        /// A null Color leaves BgColor untouched. With modulation on, each channel is divided by
        /// 2.29 and truncated: (229, 114, 0) becomes (100, 49, 0), a darker shade of the same hue.
        /// </summary>
        void UpdateBgColor()
        {
            SolidColorBrush brush = (SolidColorBrush)Color;
            if (brush == null)
                return;
            if (!ModulateBgColor)
            {
                SetCurrentValue(BgColorProperty, BgColor);
            }
            else
            {
                double brightness = 2.29;
                Color newColor = System.Windows.Media.Color.FromRgb((byte)(brush.Color.R / brightness), (byte)(brush.Color.G / brightness),
                    (byte)(brush.Color.B / brightness));
                SetCurrentValue(BgColorProperty, new SolidColorBrush(newColor));
            }
        }

        /// <summary>
        /// Registered in ColorProperty's metadata, so it runs after each effective change of Color.
        /// </summary>
        static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CameraIcon)d).UpdateBgColor();
        }
    }
}
