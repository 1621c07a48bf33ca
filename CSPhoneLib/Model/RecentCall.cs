/*
 * Builds a call-history entry for a contact list. The call's short date becomes the base's second
 * argument, which ContactGroup shows as "Today" when it matches the current date. A PhoneWrapper
 * of type Other is created for the number and passed this entry. Its reference is not kept here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CSPhoneLib;

namespace CSPhone.Model
{
    public class RecentCall : ContactWrapper
    {
		public bool IsIncoming { get; private set; }
		public DateTime DateAndTime { get; private set; }
		
		/// <summary>
		/// Both strings use the current culture's short formats.
		/// </summary>
		public string TimeString { get { return DateAndTime.ToShortTimeString(); } }
		public string DateTimeString { get { return DateAndTime.ToShortDateString () + " " + DateAndTime.ToShortTimeString (); } }

		public RecentCall(string name, DateTime dateTime, string number, bool isIncoming) : base(name, dateTime.ToShortDateString(),number)
		{
			IsIncoming = isIncoming;
			this.DateAndTime = dateTime;
			this.IsRecent = true;
			new CSPhoneLib.Model.PhoneWrapper (this, CSPhoneLib.Model.PhoneType.Other, number);
		}
    }
}
