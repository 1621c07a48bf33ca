/*
 * Keeps one shared Animatable whose double property is driven by a repeating one-second keyframe
 * animation, and forwards each new value to subscribers of its event. GetInstance creates the
 * instance on first use, and building it starts the animation at once. Every animated change goes
 * through the static property-changed callback, which only raises the event for the stored
 * instance. After ResetBlinkAnimationControllerManager, the next GetInstance builds a new instance
 * with a fresh animation and no subscribers.
 */
namespace CSPhoneControls
{
    using System;
    using System.Windows;
    using System.Windows.Media.Animation;

    public class BlinkAnimationControllerManager : Animatable
    {
        public delegate void BlinkOpacityChangedHandler(double blinkOpacityNewValue);

        public event BlinkOpacityChangedHandler BlinkOpacityChangedEvent;

        private static BlinkAnimationControllerManager _blinkAnimationController = null;

        public static readonly DependencyProperty BlinkOpacityProperty = DependencyProperty.Register("BlinkOpacity", typeof(double), typeof(BlinkAnimationControllerManager), new UIPropertyMetadata(0d, new PropertyChangedCallback(ChangedCallBack)));

        private BlinkAnimationControllerManager()
        {
            try
            {
                DoubleAnimationUsingKeyFrames opacityAnimation = new DoubleAnimationUsingKeyFrames();
                // The animation repeats forever, so the value keeps cycling for as long as the
                // instance exists, including after a reset drops it.
                opacityAnimation.RepeatBehavior = RepeatBehavior.Forever;
                opacityAnimation.Duration = TimeSpan.FromSeconds(1);

                // Discrete frames hold a value until the next key time, so the value is 0.2 from 0
                // ms and jumps to 1.0 at 300 ms.
                DiscreteDoubleKeyFrame frame0 = new DiscreteDoubleKeyFrame(0.2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0)));
                DiscreteDoubleKeyFrame frame1 = new DiscreteDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300)));
                DiscreteDoubleKeyFrame frame2 = new DiscreteDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)));
                DiscreteDoubleKeyFrame frame3 = new DiscreteDoubleKeyFrame(0.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1000)));

                opacityAnimation.KeyFrames.Add(frame0);
                opacityAnimation.KeyFrames.Add(frame1);
                opacityAnimation.KeyFrames.Add(frame2);
                opacityAnimation.KeyFrames.Add(frame3);

                // Starting the animation here makes every clock tick that changes BlinkOpacity run
                // ChangedCallBack. If setup throws, the exception is swallowed and the value stays
                // at its default of 0.
                BeginAnimation(BlinkOpacityProperty, opacityAnimation);
            }
            catch (Exception)
            {
            }
        }

        public static BlinkAnimationControllerManager GetInstance()
        {
            // The instance is created lazily, so the animation starts on the first call and is not
            // running before that.
            if (_blinkAnimationController == null)
            {
                _blinkAnimationController = new BlinkAnimationControllerManager();
            }
            return _blinkAnimationController;
        }

        public static void ResetBlinkAnimationControllerManager()
        {
            // Handlers attached to the dropped instance are not moved to the next one, so callers
            // must subscribe again after GetInstance.
            _blinkAnimationController = null;
        }

        /// <summary>
        /// Raises only for the stored instance's own changes, so an instance dropped by a reset
        /// no longer reaches listeners.
        /// </summary>
        private static void ChangedCallBack(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o != _blinkAnimationController)
            {
                return;
            }

            // Both values are unboxed before comparing, so a tick that leaves the value the same
            // raises nothing.
            if ((double)e.OldValue != (double)e.NewValue)
            {
                _blinkAnimationController.RaiseBlinkOpacityChangedEvent((double)e.NewValue);
            }
        }

        private void RaiseBlinkOpacityChangedEvent(double blinkOpacityNewValue)
        {
            if (BlinkOpacityChangedEvent != null)
            {
                BlinkOpacityChangedEvent(blinkOpacityNewValue);
            }
        }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            // Returns the stored instance, creating it if there is none, rather than a separate
            // new object.
            if (_blinkAnimationController == null)
            {
                _blinkAnimationController = new BlinkAnimationControllerManager();
            }
            return _blinkAnimationController;
        }
    }
}
