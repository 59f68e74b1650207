using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// A button that shrinks slightly while pressed and springs back when released.
    /// </summary>
    public class AnimationButton : Button
    {
        private readonly ScaleTransform scale = new();

        public AnimationButton()
        {
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = scale;
        }

        protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsPressedChanged(e);
            var animation = new DoubleAnimation(IsPressed ? 0.95 : 1, TimeSpan.FromMilliseconds(80));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }
    }
}
