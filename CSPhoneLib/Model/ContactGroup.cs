/*
 * Builds a header row for a contact list. It raises a change notification only when IsExpanded,
 * GroupSize or ShowGroup actually changes value, and it derives its display labels from the group
 * name and size. The group name is passed to the base as both its first and third arguments. The
 * recentCalls flag, fixed at construction, chooses between "call" and "item" wording.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CSPhoneLib;

namespace CSPhone.Model
{
    public class ContactGroup : ContactWrapper
    {
        private bool isExpanded = true;
		private int _groupSize;
		private bool _showGroup;
		private bool _recentCalls;

        public bool IsExpanded
        {
            get { return this.isExpanded; }
            set
            {
                if (this.isExpanded != value)
                {
                    this.isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

		public int GroupSize
		{
			get { return this._groupSize; }
			set {
				if (_groupSize != value) {
					_groupSize = value;
					OnPropertyChanged ("GroupSize");
					// LabelNameItems is computed from GroupSize, so bindings to it must be told to
					// re-read whenever the size changes.
					OnPropertyChanged ("LabelNameItems");
				}
			}
		}

		public bool ShowGroup
		{
			get { return this._showGroup; }
			set {
				if (_showGroup != value) {
					_showGroup = value;
					OnPropertyChanged ("ShowGroup"); 
				}
			}
		}

		public override string LabelName
		{
			get{
				// The comparison uses today's short date in the current culture, so a group named
				// with today's date, as RecentCall produces, shows as "Today", while any other
				// name is shown unchanged.
				if (_name.Equals(DateTime.Now.ToShortDateString()))
				{
					return "Today";
				} else
				{
					return _name;
				}
			}
		}

		public override string LabelNameItems
		{
			get{
				// Zero wins over the wording choice: a size of 0 gives " empty", 1 with
				// recentCalls gives " 1 call", and 3 without it gives " 3 items". Each result
				// starts with a space.
				if (GroupSize == 0)
				{
					return " empty";
				}else if (_recentCalls)
				{
					return " "+GroupSize+(GroupSize == 1 ? " call" : " calls");
				}else{
					return " "+GroupSize+(GroupSize == 1 ? " item" : " items");
				}
			}
		}

		public ContactGroup(string groupName, bool recentCalls = false): base(groupName, "", groupName)
		{
			IsGroup = true;
			this._recentCalls = recentCalls;
		}
    }
}
