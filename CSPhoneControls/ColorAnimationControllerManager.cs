/*
 * Keeps one shared Animatable whose nullable int property, registered as "ColorState", is driven
 * by a repeating object keyframe animation. It passes each new value to subscribers of its event.
 * Instances are created lazily by GetInstance, and ResetColorAnimationControllerManager clears the
 * stored reference so the next call builds a new one.
 */
namespace CSPhoneControls
{
    using System;
    using System.Windows;
    using System.Windows.Media.Animation;

    public class ColorAnimationControllerManager : Animatable
    {
        public delegate void ColorChangedHandler(object colorNewValue);

        public event ColorChangedHandler ColorChangedEvent;

        private static ColorAnimationControllerManager _colorAnimationController = null;

        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("ColorState", typeof(int?), typeof(ColorAnimationControllerManager), new UIPropertyMetadata((int?)0, new PropertyChangedCallback(ChangedCallBack)));

        private ColorAnimationControllerManager()
        {
            try
            {
                ObjectAnimationUsingKeyFrames colorAnimation = new ObjectAnimationUsingKeyFrames();
                colorAnimation.RepeatBehavior = RepeatBehavior.Forever;
                colorAnimation.Duration = TimeSpan.FromSeconds(1);

                // The value is 0 from 0 ms and switches to 1 at 300 ms. Each repeat starts again
                // from the 0 frame, so the state alternates 0 and 1 every second.
                DiscreteObjectKeyFrame frame0 = new DiscreteObjectKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0)));
                DiscreteObjectKeyFrame frame1 = new DiscreteObjectKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300)));

                colorAnimation.KeyFrames.Add(frame0);
                colorAnimation.KeyFrames.Add(frame1);

                // If setting up or starting the animation throws, the exception is swallowed and
                // the property keeps its default of 0.
                BeginAnimation(ColorProperty, colorAnimation);
            }
            catch (Exception)
            {
            }
        }

        public static ColorAnimationControllerManager GetInstance()
        {
            if (_colorAnimationController == null)
            {
                _colorAnimationController = new ColorAnimationControllerManager();
            }
            return _colorAnimationController;
        }

        public static void ResetColorAnimationControllerManager()
        {
            _colorAnimationController = null;
        }

        private static void ChangedCallBack(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Only checks that an instance is stored, not which object changed, so the event is
            // raised on the current stored instance.
            if (_colorAnimationController == null)
            {
                return;
            }

            if (e.OldValue != e.NewValue)
            {
                // The new value is passed as a boxed object, so handlers must cast it to int?
                // themselves.
                _colorAnimationController.RaiseColorChangedEvent(e.NewValue);
            }
        }

        private void RaiseColorChangedEvent(object colorNewValue)
        {
            if (ColorChangedEvent != null)
            {
                ColorChangedEvent(colorNewValue);
            }
        }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            // Returns the stored instance, creating it if there is none, rather than a separate
            // new object.
            if (_colorAnimationController == null)
            {
                _colorAnimationController = new ColorAnimationControllerManager();
            }
            return _colorAnimationController;
        }
    }
}
