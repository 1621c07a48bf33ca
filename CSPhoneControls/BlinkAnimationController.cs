/*
 * Each instance captures the dispatcher of the thread that creates it and subscribes to the shared
 * BlinkAnimationControllerManager's opacity event. On each new value, it posts a step to that
 * dispatcher asynchronously that stores the opacity and raises PropertyChanged for BlinkOpacity.
 * This lets bindings on that thread update even when the manager raises the event from another
 * thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;

namespace CSPhoneControls
{
    public class BlinkAnimationController : INotifyPropertyChanged
    {
        private double _blinkOpacity;
        private Dispatcher _callingDispatcherThread = null;
        
        public double BlinkOpacity
        {
            get { return _blinkOpacity; }
            set { _blinkOpacity = value; }
        }

        private BlinkAnimationController()
        {
            if (_callingDispatcherThread == null)
            {
                _callingDispatcherThread = Dispatcher.CurrentDispatcher;
            }

            BlinkAnimationControllerManager.GetInstance().BlinkOpacityChangedEvent += BlinkAnimationControllerManager_BlinkOpacityChangedEvent;
        }

        /// <summary>
        /// Returns a new, separately subscribed instance on every call rather than a shared one.
        /// </summary>
        public static BlinkAnimationController GetInstance()
        {
            return new BlinkAnimationController();
        }

        private void BlinkAnimationControllerManager_BlinkOpacityChangedEvent(double blinkOpacityNewValue)
        {
            // When nothing listens to PropertyChanged, the value is not stored at all, so
            // BlinkOpacity keeps its previous value.
            if (PropertyChanged != null && _callingDispatcherThread != null)
            {
                _callingDispatcherThread.BeginInvoke(new ThreadStart(() =>
                {
                    try
                    {
                        _blinkOpacity = blinkOpacityNewValue;
                        PropertyChanged(this, new PropertyChangedEventArgs("BlinkOpacity"));
                    }
                    catch (Exception)
                    {

                    }
                }));

            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
