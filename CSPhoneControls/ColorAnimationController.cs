/*
 * Exposes a pair of blinking brushes that follow a shared colour state and tells WPF bindings when
 * they change. Each instance records the dispatcher of the thread that creates it and subscribes
 * to ColorAnimationControllerManager's ColorChangedEvent. When that event fires, the handler
 * marshals onto the recorded dispatcher, stores an integer payload as the blink state, and raises
 * PropertyChanged for both brush properties so bound elements re-read them.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;
using CSPhone.Controller;

namespace CSPhoneControls {
    public class ColorAnimationController : INotifyPropertyChanged {
        /// <summary>
        /// Index into the first half of blinkingColors; only 0 or 1 give a brush from both halves
        /// of the four-entry array.
        /// </summary>
        private int _blinkstate;
        public Brush LightBlinkingBrush {
            get {
                return blinkingColors[_blinkstate];
            }
        }
        /// <summary>
        /// Reads the second half of the array: with state 1 this returns index 1 + 4 / 2 = 3.
        /// </summary>
        public Brush DarkBlinkingBrush {
            get {
                return blinkingColors[_blinkstate + blinkingColors.Length / 2];
            }
        }
        private Brush[] blinkingColors = new Brush[] {
            new SolidColorBrush(Color.FromRgb(0xA6, 0xDB, 0xF2)),
            new SolidColorBrush(Color.FromRgb(0xD4, 0xEE, 0xF6)),
            new SolidColorBrush(Color.FromRgb(0x00, 0x98, 0xDB)),
            new SolidColorBrush(Color.FromRgb(0x7F, 0xCB, 0xED)),
        };

        /// <summary>
        /// Handlers run on the thread that raised the manager's event, so property changes are
        /// posted here.
        /// </summary>
        private Dispatcher _callingDispatcherThread;
        private ColorAnimationController() {
            _callingDispatcherThread = Dispatcher.CurrentDispatcher;
            ColorAnimationControllerManager.GetInstance().ColorChangedEvent +=
                new ColorAnimationControllerManager.ColorChangedHandler(ColorAnimationControllerManager_ColorChangedEvent);
        }
        /// <summary>
        /// Returns a new controller on each call, each bound to the calling thread's dispatcher.
        /// </summary>
        public static ColorAnimationController GetInstance() {
            return new ColorAnimationController();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Payloads that are not an int are ignored, and any exception inside the posted work is
        /// swallowed.
        /// </summary>
        void ColorAnimationControllerManager_ColorChangedEvent(object colorNewValue) {
            if ((PropertyChanged != null) && (_callingDispatcherThread != null)) {
                _callingDispatcherThread.BeginInvoke(new ThreadStart(() => {
                    try {
                        int? intColor = colorNewValue as int?;
                        if (intColor.HasValue) {
                            _blinkstate = intColor.Value;
                            PropertyChanged(this, new PropertyChangedEventArgs("LightBlinkingBrush"));
                            PropertyChanged(this, new PropertyChangedEventArgs("DarkBlinkingBrush"));
                        }

                    } catch (Exception) { }
                }));
            }
        }
    }
}
