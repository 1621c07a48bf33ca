/*
 * Edits a dial pad phone number and keeps it reformatted as the user types, pastes or drops text.
 * Keypad buttons, the clear button and direct typing all send the candidate text and a caret
 * position to changeTextAndSetCaret. That method keeps only dialable characters (digits, comma, p,
 * P, # and *), reformats them through PhoneManager and moves the caret so the same number of
 * dialable characters lies after it. It then rechecks validity and raises PropertyChanged. Text
 * that replaces the whole field is parsed like a drop and either called at once, passed to
 * ShowDropPad or rejected through ShowMessage.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CSPhone.Controller;

namespace CSPhoneControls
{
    /// <summary>
    /// Interaction logic for DialPadPage.xaml
    /// </summary>
    public partial class DialPadPage : UserControl, INotifyPropertyChanged
    {
        public event EventHandler CancelClick;

        public event Action<string> AddContact;
        public event Action<string> CallNumber;

        public event Action<string, bool> ShowDropPad;
        public event Action<string> ShowMessage;

        /// <summary>
        /// Matches runs of non-dialable characters: Replace strips them, and IsMatch on one
        /// character is true for formatting characters.
        /// </summary>
        private Regex digitsonly = new Regex(@"[^0-9,pP#*]+");
        #region property broadcasters
        private string _phoneNumber = "";
        private bool _IsPhoneNumberValid;
        
        public DialPadPage()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name) {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private void mClose_Click(object sender, EventArgs e) {
            if (CancelClick != null) {
                CancelClick(this, e);
            }
        }

        #endregion
        #region phone number handling
        public bool IsPhoneNumberValid {
            get {
                return _IsPhoneNumberValid;
            }
        }

        /// <summary>
        /// Treats the edit as a full replacement when text longer than one character lands in an
        /// empty field, or when one change adds more than one character while removing the whole
        /// previous number.
        /// </summary>
        private void mPhoneNumber_TextChanged(object sender, TextChangedEventArgs e) {
            bool fullReplace = false;
            if (String.IsNullOrEmpty(_phoneNumber)) {
                if (mPhoneNumber.Text.Length > 1) fullReplace = true;
            }
            else {
                if (!_phoneNumber.Equals(mPhoneNumber.Text)) {
                    foreach (TextChange tc in e.Changes) {
                        if (tc.AddedLength > 1 && tc.RemovedLength == _phoneNumber.Length) fullReplace = true;
                    }
                }
            }
            changeTextAndSetCaret(mPhoneNumber.CaretIndex,mPhoneNumber.Text,fullReplace);
        }

        public string PhoneNumber {
            get {
                return _phoneNumber;
            }
            set {
                if (_phoneNumber != value) {
                    // Stripped digits that PhoneManager cannot display clear the number here,
                    // unlike typed edits, which keep them.
                    _phoneNumber = digitsonly.Replace(value.Trim(), "");
                    string displayPhoneNumber = PhoneManager.DisplayPhoneNoException(_phoneNumber);
                    if (!String.IsNullOrEmpty(displayPhoneNumber)) {
                        _phoneNumber = displayPhoneNumber;
                    }
                    else { _phoneNumber = ""; }
                    // Setting Text raises TextChanged, but the text then equals _phoneNumber, so
                    // that pass is not a full replace.
                    mPhoneNumber.Text = _phoneNumber;
                    // Int32.MaxValue puts the caret after the last character.
                    mPhoneNumber.CaretIndex = Int32.MaxValue;
                    // Valid when the normalized number can still be displayed.
                    _IsPhoneNumberValid = !String.IsNullOrEmpty(
                        PhoneManager.DisplayPhoneNoException(
                        PhoneManager.NormalizePhoneNoException(this.PhoneNumber)));
                    OnPropertyChanged("PhoneNumber");
                    OnPropertyChanged("IsPhoneNumberValid");
                }
            }
        }

        /// <summary>
        /// ci is the caret position within oldText; characters at ci and after are counted as lying
        /// after the caret.
        /// </summary>
        private void changeTextAndSetCaret(int ci,string oldText, bool fullReplace = false ) {
            int dialableAfterCaret = 0;
            for (int i = oldText.Length - 1; i >= 0; i--) {
                if (!digitsonly.IsMatch(oldText[i].ToString()) && i >= ci) {
                    dialableAfterCaret++;
                }
            }
            if (fullReplace) {
                string totalText; string digits;string singleName;string firstLine;
                bool validNumberFound = PhoneManager.DaDParseDroppedObject(oldText, out totalText, out digits, out singleName, out firstLine);
                // A parsed number is set and called at once, other text alone opens the drop pane,
                // and otherwise the user gets a message.
                if (validNumberFound && (!String.IsNullOrEmpty(digits))) {
                    // Goes through the setter, which rewrites the text box before the call is
                    // placed.
                    PhoneNumber = digits;
                    CallNumber_Click(null, null);
                } else if (validNumberFound  && !String.IsNullOrEmpty(totalText)) {
                    // If nothing was parsed as digits, _phoneNumber keeps its old value, so the
                    // text box reverts to the previous number below.
                    if (ShowDropPad != null) ShowDropPad(totalText, false);
                } else if (ShowMessage != null) {
                    ShowMessage("The text you have dropped contains no valid phone number.");
                }
            }
            else {
                // Typed edits keep the stripped digits even when PhoneManager returns no display
                // form.
                _phoneNumber = digitsonly.Replace(oldText.Trim(), "");
                string displayPhoneNumber = PhoneManager.DisplayPhoneNoException(_phoneNumber);
                if (!String.IsNullOrEmpty(displayPhoneNumber)) {
                    _phoneNumber = displayPhoneNumber;
                }
            }
            //count relevant characters
            int dialableAfterNewCaret = 0;
            // Walks back from the end until as many dialable characters as before lie after
            // newCaret. Example: new text "12 3" with one dialable character after the old caret
            // stops at index 3, before the "3"; with none it stays at 4, the end; an empty number
            // leaves 0.
            int newCaret = _phoneNumber.Length;
            for (int i = _phoneNumber.Length - 1; i >= 0; i--) {
                newCaret = i + 1;
                if (dialableAfterNewCaret >= dialableAfterCaret) break;
                if (!digitsonly.IsMatch(_phoneNumber[i].ToString())) {
                    dialableAfterNewCaret++;
                }
                newCaret = i;
                if (dialableAfterNewCaret >= dialableAfterCaret) break;
            }
            mPhoneNumber.Text = _phoneNumber;
            mPhoneNumber.CaretIndex = newCaret;
            string displayNoExceptions = PhoneManager.DisplayPhoneNoException(
                            PhoneManager.NormalizePhoneNoException(this.PhoneNumber));
            _IsPhoneNumberValid = !String.IsNullOrEmpty(displayNoExceptions);
            OnPropertyChanged("PhoneNumber");
            OnPropertyChanged("IsPhoneNumberValid");
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            Button b = sender as Button;
            if (b != null) {
                int ci = mPhoneNumber.CaretIndex;
                // The caret goes after the inserted Tag character, so only the characters that
                // followed the old caret stay after it.
                changeTextAndSetCaret(ci + 1,
                    mPhoneNumber.Text.Substring(0, ci) + b.Tag + mPhoneNumber.Text.Substring(ci));
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e) {
            // A selection is deleted as a whole and the caret lands at its start.
            if (mPhoneNumber.SelectionLength > 0) {
                changeTextAndSetCaret(mPhoneNumber.SelectionStart,
                    mPhoneNumber.Text.Substring(0, mPhoneNumber.SelectionStart) +
                    mPhoneNumber.Text.Substring(mPhoneNumber.SelectionStart + mPhoneNumber.SelectionLength));
                return;
            }
            int ci = mPhoneNumber.CaretIndex;
            string beforeCaret = mPhoneNumber.Text.Substring(0, ci);
            // Deletes back to and including the nearest dialable character before the caret,
            // dropping formatting characters in between. Example: "12-3" with the caret at 3
            // becomes "13" with the caret at 1. With no dialable character before the caret,
            // nothing is removed.
            for (int i = beforeCaret.Length - 1; i >= 0; i--) {
                if (!digitsonly.IsMatch(beforeCaret[i].ToString())) {
                    beforeCaret = beforeCaret.Substring(0, i);
                    break;
                }
            }
            changeTextAndSetCaret(beforeCaret.Length, beforeCaret + mPhoneNumber.Text.Substring(ci));
        }

        internal void SetActiveFocus() {
            Keyboard.Focus(this.mPhoneNumber);
            // Selecting everything lets the next typed or pasted text replace the whole number.
            this.mPhoneNumber.SelectAll();
        }

        #endregion
        private void AddContact_Click(object sender, RoutedEventArgs e) {
            if (AddContact != null) {
                // Sends the formatted display text, not the normalized number.
                AddContact(_phoneNumber);
            }
        }

        /// <summary>
        /// Also called directly with null arguments after a parsed number is set.
        /// </summary>
        private void CallNumber_Click(object sender, RoutedEventArgs e) {
            if (CallNumber != null) {
                CallNumber(_phoneNumber);
            }
        }

        private void mPhoneNumber_Drop(object sender, DragEventArgs e) {
            string singleName;string digits;string totalText;string firstLine;
            bool validNumberFound = PhoneManager.DaDParseDroppedObject(e.Data, out totalText, out digits, out singleName, out firstLine);
            if (validNumberFound && (!String.IsNullOrEmpty(digits))) {
                PhoneNumber = digits;
                CallNumber_Click(null, null);
            } else if (validNumberFound && !String.IsNullOrEmpty(totalText)) {
                // Unlike text replaced in the box, which passes false, a drop passes true.
                if (ShowDropPad != null) ShowDropPad(totalText, true);
            } else if (ShowMessage != null) {
                ShowMessage("The text you have dropped contains no valid phone number.");
            }
            // Marks the drop handled so the TextBox does not also insert the dropped data itself.
            e.Handled = true;
        }

        private void mPhoneNumber_PreviewDragOver(object sender, DragEventArgs e) {
            // Marks drag-over handled so the TextBox's own drag-over handling does not run for it.
            e.Handled = true;
        }

    }
}
