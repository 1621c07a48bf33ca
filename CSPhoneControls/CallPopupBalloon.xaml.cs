/*
 * A WPF user control shown as a tray balloon by a TaskbarIcon to present a call or voicemail
 * notice. Each setter raises PropertyChanged for its own name and for any property computed from
 * the same field, so bindings to Caption, HasOutlookContact, HasPhoneType, GroupName and
 * IsHuntgroupCall stay current. Button handlers forward to the public Action callbacks set by the
 * host, skipping null ones. The balloon fades in when shown; UnpinBalloon starts a fade-out, and
 * FadeOut_Completed then closes the balloon. Dragging the header moves the parent Popup in
 * absolute screen coordinates.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Media.Animation;

using CSPhone.Model;
using CSPhone.Common;
using CSPhoneSettings;
using System.Windows.Interop;

namespace CSPhoneControls
{
	public partial class CallPopupBalloon : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Host-assigned callbacks; each click handler checks for null before invoking, so leaving
		/// one unset makes its button do nothing.
		/// </summary>
		public Action ShowRenvaBex;
		public Action ShowVoicemail;
		public Action AnswerClick;
		public Action ReleaseClick;
		public Action<NewCallEvent> ScreenPopClick;
		public Action<ContactWrapper> ShowOutlookClick;

		private Storyboard sbFadeOut, sbFadeIn;

		private ContactWrapper _contact = null;
		public bool _isVoicemail = false;
		private NewCallEvent _call = null;
		private bool _incoming = true;
		private bool _external = false;
		private bool _canOperate = true;

		public CallPopupBalloon()
		{
			InitializeComponent();

			// FindResource throws if either key is missing from the control's resources, so both
			// storyboards must be defined.
			sbFadeOut = (Storyboard)FindResource("FadeOut");
			sbFadeIn = (Storyboard)FindResource("FadeIn");
			// These attached routed events from TaskbarIcon drive the fades: showing starts the
			// fade-in and closing stops both storyboards.
			TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
			TaskbarIcon.AddBalloonShowingHandler(this, OnBalloonShowing);
		}

		public string Caption {
			get
			{
				// Voicemail takes priority over direction: with IsVoicemail true the caption is
				// the AppName label plus " Notification", whatever Incoming holds.
				if (!_isVoicemail)
				{
					if (!_incoming)
						return "Outgoing call";
					else
						return "Incoming call";
				}
				else
				{
					return SettingsMain.Label["AppName"] + " Notification";
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
			// Copying the delegate to a local keeps it from becoming null between the check and
			// the call if the last subscriber detaches.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		public bool HasOutlookContact
		{
			get
			{
				return _contact != null && _contact.IsOutlookContact;
			}
		}

		public ContactWrapper Contact 
		{ 
			get
			{ 
				return _contact; 
			}
			set
			{
				_contact = value;
				OnPropertyChanged("Contact");
				OnPropertyChanged("HasOutlookContact");
			}
		}

        /// <summary>
        /// The contact view counts as visible only when its setting has non-whitespace text; a
        /// value of spaces behaves like an empty one.
        /// </summary>
        public bool CanSeeViewContact { get { return !SettingsContainer.GetSetting(SettingType.WindowVisibility_ContactView, false).Trim().Equals(""); } }

        private string _name = "";
        public string RemoteName 
		{ 
			get 
			{ 
				return _name; 
			}
			set
			{
				_name = value;
				OnPropertyChanged("RemoteName");
			}
		}

		private string _number = "";
		public string RemoteNumber 
		{
			get{ return _number; }
			set
			{
				_number = value;
				OnPropertyChanged("RemoteNumber");
			}
		}

		private string _phoneType = "";
		public string PhoneType
		{
			get { return _phoneType; }
			set
			{
				_phoneType = value;
				OnPropertyChanged("PhoneType");
				OnPropertyChanged("HasPhoneType");
			}
		}

		public bool HasPhoneType
		{ 
			get 
			{
				return !string.IsNullOrEmpty(_phoneType);
			}
		}

		public bool IsVoicemail
		{
			get { return _isVoicemail; }
			set 
			{
				_isVoicemail = value;
				OnPropertyChanged("IsVoicemail");
				OnPropertyChanged("Caption");
			}
		}

		public string _voicemailText = "";
		public string VoicemailText
		{
			get { return _voicemailText; }
			set
			{
				_voicemailText = value; 
				OnPropertyChanged("VoicemailText");
			}
		}

		public NewCallEvent EventCall 
		{
			get { return _call; }
			set
			{
				_call = value;
				OnPropertyChanged("EventCall");
				// GroupName and IsHuntgroupCall are both computed from _call, so replacing the
				// call must notify them too.
				OnPropertyChanged("GroupName");
				OnPropertyChanged("IsHuntgroupCall");
			}
		}

		public bool Incoming 
		{
			get { return _incoming; }
			set
			{
				_incoming = value;
				OnPropertyChanged("Incoming");
				OnPropertyChanged("Caption");
			}
		}

		public bool ExternalIncoming
		{
			get 
			{ 
				return _external; 
			} 
			set 
			{
				_external = value;
				OnPropertyChanged("ExternalIncoming");
			}
		}

		public string GroupName
		{
			get 
			{
				// A null call gives an empty group name, which makes IsHuntgroupCall false.
				if (_call != null)
					return _call.GroupName;
				return "";
			}
		}

		public bool IsHuntgroupCall
		{
			get
			{
				return !String.IsNullOrWhiteSpace(GroupName);
			}
		}

		public bool CanOperate
		{
			get
			{
				return _canOperate;
			}
			set
			{
				_canOperate = value;
				OnPropertyChanged("CanOperate");
			}
		}

		/// <summary>
		/// Stopping both fades keeps a running fade-out from calling CloseBalloon again after the
		/// balloon has already closed.
		/// </summary>
		private void OnBalloonClosing(object sender, RoutedEventArgs e)
		{
			sbFadeOut.Stop();
			sbFadeIn.Stop();
		}

		private void OnBalloonShowing(object sender, RoutedEventArgs e)
		{
			//start the fade-in storyboard
			sbFadeIn.Begin();
		}

		void FadeIn_Completed(object sender, EventArgs e)
		{
			
		}

		void FadeOut_Completed(object sender, EventArgs e)
		{
			CloseBalloon();
		}

		public void UnpinBalloon()
		{
			// The fade-out runs only while the control is hosted by a tray icon; otherwise the
			// call has no effect.
			if (TaskbarIcon.GetParentTaskbarIcon(this) != null)
				sbFadeOut.Begin();
		}

		/// <summary>
		/// MousePoint is the screen position of the press and PlacePoint the popup origin at that
		/// moment; moveBalloon adds the mouse displacement to PlacePoint.
		/// </summary>
		private Point MousePoint;
		private Point PlacePoint;
		private bool isMoving;

		private void mHeader_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!isMoving)
			{
				if (e.ChangedButton == MouseButton.Left)
				{
					Popup pop = this.Parent as Popup;
					if (pop != null)
					{
						Point inP = Mouse.GetPosition(this);
						MousePoint = this.PointToScreen(inP);

						// Absolute placement makes the offsets screen coordinates. For example,
						// with the pointer at screen (500,300) and at (40,10) inside the control,
						// the origin becomes (460,290).
						pop.Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute;
						PlacePoint.X = MousePoint.X - inP.X;
						PlacePoint.Y = MousePoint.Y - inP.Y;
						pop.HorizontalOffset = PlacePoint.X;
						pop.VerticalOffset = PlacePoint.Y;

						// Capturing the mouse keeps move and up events coming to the header while
						// the pointer is outside it.
						mHeader.CaptureMouse();
					}
				}
			}
		}

		private void mHeader_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (mHeader.IsMouseCaptured)
			{
				if (e.ChangedButton == MouseButton.Left)
				{
					moveBalloon();

					isMoving = false;

					mHeader.ReleaseMouseCapture();
				}
			}
		}

		private void mHeader_MouseMove(object sender, MouseEventArgs e)
		{
			if (mHeader.IsMouseCaptured)
			{
				moveBalloon();
			}
		}

		private void moveBalloon()
		{
			Popup pop = this.Parent as Popup;
			if (pop != null)
			{
				Point outP = this.PointToScreen(Mouse.GetPosition(this));

				// Continuing the example, a pointer at (520,310) moves the origin to (480,300).
				Point p = new Point(outP.X - MousePoint.X + PlacePoint.X, outP.Y - MousePoint.Y + PlacePoint.Y);
				pop.HorizontalOffset = p.X;
				pop.VerticalOffset = p.Y;
			}
		}

		private void mHeader_MouseLeave(object sender, MouseEventArgs e)
		{
			// Releasing capture here ends the drag, because MouseMove moves the balloon only while
			// the header holds capture.
			if (mHeader.IsMouseCaptured)
			{
				mHeader.ReleaseMouseCapture();
			}
		}

		private void mHeader_MouseEnter(object sender, MouseEventArgs e)
		{
		}

		private void mClose_Click(object sender, RoutedEventArgs e)
		{
			CloseBalloon();
		}

		public void CloseBalloon()
		{
			// Does nothing when the control is not hosted by a tray icon.
			TaskbarIcon tray = TaskbarIcon.GetParentTaskbarIcon(this);
			if (tray != null)
				tray.CloseBalloon();
		}

		private void btnAnswer_Click(object sender, RoutedEventArgs e)
		{
			// Cleared before the callback runs; nothing in this control sets it back, so only the
			// host can re-enable it through the setter.
			CanOperate = false;
			if (AnswerClick != null)
				AnswerClick();
		}

		private void btnRelease_Click(object sender, RoutedEventArgs e)
		{
			CanOperate = false;
			if (ReleaseClick != null)
				ReleaseClick();
		}

		private void btnScreenPop_Click(object sender, RoutedEventArgs e)
		{
			if (ScreenPopClick != null)
				ScreenPopClick(EventCall);
		}

		private void Grid_PreviewMouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
		{
			// Only a double click acts. Marking it handled in the preview phase stops the second
			// click from reaching child elements.
			if (e.ClickCount == 2)
			{
				if (ShowRenvaBex != null)
					ShowRenvaBex();
				e.Handled = true;
			}
		}

		private void btnShowOutlookContact_Click(object sender, RoutedEventArgs e)
		{
			// The HasOutlookContact check ensures the callback never gets a null or non-Outlook
			// contact.
			if (ShowOutlookClick != null && HasOutlookContact)
				ShowOutlookClick(_contact);
		}

		private void btnVoicemail_Click(object sender, RoutedEventArgs e)
		{
			if (ShowVoicemail != null)
			{
				ShowVoicemail();
				CloseBalloon();
			}
		}
	}
}
