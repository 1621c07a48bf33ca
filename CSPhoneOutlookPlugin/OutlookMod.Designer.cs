namespace CSPhone
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using AddinExpress.MSO;
    using AddinExpress.OL;
    using CSPhone.Common;
    using CSPhone.Controller;
    using CSPhoneLib.Model;
    using CSPhoneSettings;

    /// <summary>
    ///   Add-in Express Outlook Add-in
    /// </summary>
    [GuidAttribute("BCB2F667-6D6F-456E-90CC-1B7A562D9A2F"), ProgId("CSPhoneOutlookPlugin.AddinModule")]
    public class OutlookMod : AddinExpress.MSO.ADXAddinModule
    {
        private AddinExpress.MSO.ADXRibbonContextMenu adxRibbonContextMenu1;
        public System.Windows.Forms.ImageList imageList16;
        private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup3;
        private AddinExpress.MSO.ADXRibbonEditBox adxRibbonEditBox1;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton3;
        private AddinExpress.MSO.ADXRibbonTab adxRibbonTabDialTabMail;
        private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup2;
        private AddinExpress.MSO.ADXRibbonTab adxRibbonTabDialTabContacts;
        private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup4;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton6;
        private AddinExpress.MSO.ADXRibbonTab adxRibbonTabDialTabCalendar;
        private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup5;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton8;
        private AddinExpress.MSO.ADXRibbonTab adxRibbonTabDialTabtasks;
        private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup6;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton10;
        private AddinExpress.MSO.ADXRibbonTab adxRibbonTabDialTabNotes;
        private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup7;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton12;
        private AddinExpress.MSO.ADXRibbonMenu adxRibbonMenuCallContact;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton2;
        private AddinExpress.MSO.ADXRibbonEditBox adxRibbonEditBox7;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton14;
        private System.Windows.Forms.ImageList imageList32;
        private System.Windows.Forms.Timer UpdateCacheTimer;
        private AddinExpress.OL.ADXOlFormsManager adxOlFormsManager1;
        
        /// <summary>
        ///   Required by the ADX VSTO Designer.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        ///   The instance of this add-in.
        /// </summary>
        public static OutlookMod CurrentInstance
		{
			get { return ADXAddinModule.CurrentInstance as OutlookMod; }
		}

        /// <summary>
        /// Synchronization context used for UI access. 
        /// </summary>
        private System.Threading.SynchronizationContext synchronizationContext;
        public ContactCache contactsCache;
        private CSPhone.Controller.NMQClient client;
        private LoginStateType loginState = LoginStateType.Unavailable;
        /// <summary>
        /// Phones statuses got from server 
        /// </summary>
        private SortedDictionary<string, PhoneWrapper> enterprisePhonesStatuses = new SortedDictionary<string, PhoneWrapper>();
        /// <summary>
        /// Counter used to build unique ids of the context menu buttons
        /// </summary>
        private long ButtonContextMenuCallCounter = 0L;
        private DateTime contextCreated = DateTime.Now;

        /// <summary>
        ///   Constructor of the add-in. Must be public.
        /// </summary>
        public OutlookMod()
        {
            // NLog counts EnableLogging/DisableLogging calls (on at 0 and above), so only the off
            // switch is applied: the count stays 0 (on) or -1 (off) for SettingChanged to toggle.
            if (!SettingsContainer.GetSettingBool(SettingType.EnableLogging, true))
            {
                NLog.LogManager.DisableLogging();
            }
            logger.Info("Starting Outlook plug-in...");
            this.Description = SettingsMain.Label["AppName"] + " Add-In for Microsoft Outlook";
            System.Windows.Forms.Application.EnableVisualStyles();
            InitializeComponent();
        }

        /// <summary>
        ///   Required method for ADX VSTO Designer support.
        ///     Do not modify the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OutlookMod));
            this.imageList16 = new System.Windows.Forms.ImageList(this.components);
            this.imageList32 = new System.Windows.Forms.ImageList(this.components);
            this.adxRibbonContextMenu1 = new AddinExpress.MSO.ADXRibbonContextMenu(this.components);
            this.adxRibbonMenuCallContact = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.adxRibbonGroup3 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonEditBox1 = new AddinExpress.MSO.ADXRibbonEditBox(this.components);
            this.adxRibbonButton3 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonTabDialTabMail = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup2 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton14 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonTabDialTabContacts = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup4 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton6 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonTabDialTabCalendar = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup5 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton8 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonTabDialTabtasks = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup6 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton10 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonTabDialTabNotes = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup7 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton12 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButton2 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonEditBox7 = new AddinExpress.MSO.ADXRibbonEditBox(this.components);
            this.UpdateCacheTimer = new System.Windows.Forms.Timer(this.components);
            this.adxOlFormsManager1 = new AddinExpress.OL.ADXOlFormsManager(this.components);
            // 
            // imageList16
            // 
            this.imageList16.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList16.ImageStream")));
            this.imageList16.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList16.Images.SetKeyName(0, "hangup.ico");
            this.imageList16.Images.SetKeyName(1, "call_friend.png");
            this.imageList16.Images.SetKeyName(2, "phone.ico");
            this.imageList16.Images.SetKeyName(3, "phoneError.ico");
            this.imageList16.Images.SetKeyName(4, "phoneOffline.ico");
            this.imageList16.Images.SetKeyName(5, "AvailableIcon.png");
            this.imageList16.Images.SetKeyName(6, "BusyIcon.png");
            this.imageList16.Images.SetKeyName(7, "NoneIcon.png");
            this.imageList16.Images.SetKeyName(8, "NotRegisteredIcon.png");
            this.imageList16.Images.SetKeyName(9, "logo_16.png");
            this.imageList16.Images.SetKeyName(10, "AvailableIcon.png");
            this.imageList16.Images.SetKeyName(11, "BusyIcon.png");
            this.imageList16.Images.SetKeyName(12, "NotRegisteredIcon.png");
            this.imageList16.Images.SetKeyName(13, "Available.ico");
            this.imageList16.Images.SetKeyName(14, "Busy.ico");
            this.imageList16.Images.SetKeyName(15, "Offline.ico");
            this.imageList16.Images.SetKeyName(16, "Available.ico");
            this.imageList16.Images.SetKeyName(17, "Busy.ico");
            this.imageList16.Images.SetKeyName(18, "Offline.ico");
            // 
            // imageList32
            // 
            this.imageList32.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList32.ImageStream")));
            this.imageList32.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList32.Images.SetKeyName(0, "phonebig.ico");
            this.imageList32.Images.SetKeyName(1, "active.png");
            this.imageList32.Images.SetKeyName(2, "logged_out.png");
            this.imageList32.Images.SetKeyName(3, "unavailable.png");
            this.imageList32.Images.SetKeyName(4, "logo_32.png");
            this.imageList32.Images.SetKeyName(5, "logo_32_Error.png");
            this.imageList32.Images.SetKeyName(6, "logo_32_loggedOut.png");
            this.imageList32.Images.SetKeyName(7, "logo_32.png");
            this.imageList32.Images.SetKeyName(8, "logo_32_Error.png");
            this.imageList32.Images.SetKeyName(9, "logo_32_loggedOut.png");
            // 
            // adxRibbonContextMenu1
            // 
            this.adxRibbonContextMenu1.ContextMenuNames.AddRange(new string[] {
            "Office.IMLayerUI.ContextMenuContactCardRecipient",
            "Outlook.Explorer.ContextMenuContactItem"});
            this.adxRibbonContextMenu1.Controls.Add(this.adxRibbonMenuCallContact);
            this.adxRibbonContextMenu1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose
                | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestRead | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestSend
                | AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact
                | AddinExpress.MSO.ADXRibbons.msrOutlookJournal | AddinExpress.MSO.ADXRibbons.msrOutlookTask
                | AddinExpress.MSO.ADXRibbons.msrOutlookDistributionList | AddinExpress.MSO.ADXRibbons.msrOutlookReport
                | AddinExpress.MSO.ADXRibbons.msrOutlookResend | AddinExpress.MSO.ADXRibbons.msrOutlookResponseRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCompose | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCounterPropose
                | AddinExpress.MSO.ADXRibbons.msrOutlookRSS | AddinExpress.MSO.ADXRibbons.msrOutlookPostRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookPostCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestCompose | AddinExpress.MSO.ADXRibbons.msrOutlookMMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookMMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonMenuCallContact
            // 
            this.adxRibbonMenuCallContact.Caption = "Call via ";
            this.adxRibbonMenuCallContact.Dynamic = true;
            this.adxRibbonMenuCallContact.Id = "adxRibbonMenu_423c0dc6deca4936aa64caf709d26fbb";
            this.adxRibbonMenuCallContact.Image = 9;
            this.adxRibbonMenuCallContact.ImageList = this.imageList16;
            this.adxRibbonMenuCallContact.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonMenuCallContact.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose
                | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestRead | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestSend
                | AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact
                | AddinExpress.MSO.ADXRibbons.msrOutlookJournal | AddinExpress.MSO.ADXRibbons.msrOutlookTask
                | AddinExpress.MSO.ADXRibbons.msrOutlookDistributionList | AddinExpress.MSO.ADXRibbons.msrOutlookReport
                | AddinExpress.MSO.ADXRibbons.msrOutlookResend | AddinExpress.MSO.ADXRibbons.msrOutlookResponseRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCompose | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCounterPropose
                | AddinExpress.MSO.ADXRibbons.msrOutlookRSS | AddinExpress.MSO.ADXRibbons.msrOutlookPostRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookPostCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestCompose | AddinExpress.MSO.ADXRibbons.msrOutlookMMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookMMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonMenuCallContact.OnCreate += new AddinExpress.MSO.ADXRibbonCreateMenu_EventHandler(this.adxRibbonMenuCallContact_OnCreate);
            // 
            // adxRibbonGroup3
            // 
            this.adxRibbonGroup3.Controls.Add(this.adxRibbonEditBox1);
            this.adxRibbonGroup3.Controls.Add(this.adxRibbonButton3);
            this.adxRibbonGroup3.Id = "adxRibbonGroup_b0611a70d4f04ba28765821083f3433d";
            this.adxRibbonGroup3.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup3.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose
                | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestRead | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestSend
                | AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact
                | AddinExpress.MSO.ADXRibbons.msrOutlookJournal | AddinExpress.MSO.ADXRibbons.msrOutlookTask
                | AddinExpress.MSO.ADXRibbons.msrOutlookDistributionList | AddinExpress.MSO.ADXRibbons.msrOutlookReport
                | AddinExpress.MSO.ADXRibbons.msrOutlookResend | AddinExpress.MSO.ADXRibbons.msrOutlookResponseRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCompose | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCounterPropose
                | AddinExpress.MSO.ADXRibbons.msrOutlookRSS | AddinExpress.MSO.ADXRibbons.msrOutlookPostRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookPostCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestCompose | AddinExpress.MSO.ADXRibbons.msrOutlookMMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookMMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonEditBox1
            // 
            this.adxRibbonEditBox1.Id = "adxRibbonEditBox_c1fb2284035441ba85a69be21ce26316";
            this.adxRibbonEditBox1.Image = 1;
            this.adxRibbonEditBox1.ImageList = this.imageList16;
            this.adxRibbonEditBox1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonEditBox1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose
                | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestRead | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestSend
                | AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact
                | AddinExpress.MSO.ADXRibbons.msrOutlookJournal | AddinExpress.MSO.ADXRibbons.msrOutlookTask
                | AddinExpress.MSO.ADXRibbons.msrOutlookDistributionList | AddinExpress.MSO.ADXRibbons.msrOutlookReport
                | AddinExpress.MSO.ADXRibbons.msrOutlookResend | AddinExpress.MSO.ADXRibbons.msrOutlookResponseRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCompose | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCounterPropose
                | AddinExpress.MSO.ADXRibbons.msrOutlookRSS | AddinExpress.MSO.ADXRibbons.msrOutlookPostRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookPostCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestCompose | AddinExpress.MSO.ADXRibbons.msrOutlookMMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookMMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonEditBox1.ShowCaption = false;
            // 
            // adxRibbonButton3
            // 
            this.adxRibbonButton3.Caption = "Dial";
            this.adxRibbonButton3.Id = "adxRibbonButton_70b5c9e491a34c9cbeb8b9cab004a75d";
            this.adxRibbonButton3.Image = 0;
            this.adxRibbonButton3.ImageList = this.imageList32;
            this.adxRibbonButton3.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton3.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose
                | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestRead | AddinExpress.MSO.ADXRibbons.msrOutlookMeetingRequestSend
                | AddinExpress.MSO.ADXRibbons.msrOutlookAppointment | AddinExpress.MSO.ADXRibbons.msrOutlookContact
                | AddinExpress.MSO.ADXRibbons.msrOutlookJournal | AddinExpress.MSO.ADXRibbons.msrOutlookTask
                | AddinExpress.MSO.ADXRibbons.msrOutlookDistributionList | AddinExpress.MSO.ADXRibbons.msrOutlookReport
                | AddinExpress.MSO.ADXRibbons.msrOutlookResend | AddinExpress.MSO.ADXRibbons.msrOutlookResponseRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCompose | AddinExpress.MSO.ADXRibbons.msrOutlookResponseCounterPropose
                | AddinExpress.MSO.ADXRibbons.msrOutlookRSS | AddinExpress.MSO.ADXRibbons.msrOutlookPostRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookPostCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSharingRequestCompose | AddinExpress.MSO.ADXRibbons.msrOutlookMMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookMMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookSMSRead
                | AddinExpress.MSO.ADXRibbons.msrOutlookSMSCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton3.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            // 
            // adxRibbonTabDialTabMail
            // 
            this.adxRibbonTabDialTabMail.Controls.Add(this.adxRibbonGroup2);
            this.adxRibbonTabDialTabMail.Id = "adxRibbonTabDial_2_1";
            this.adxRibbonTabDialTabMail.IdMso = "TabMail";
            this.adxRibbonTabDialTabMail.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup2
            // 
            this.adxRibbonGroup2.Controls.Add(this.adxRibbonButton14);
            this.adxRibbonGroup2.Id = "adxRibbonTabDial_2_2";
            this.adxRibbonGroup2.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButton14
            // 
            this.adxRibbonButton14.Caption = "Dial Number";
            this.adxRibbonButton14.Id = "adxRibbonButton_abcd4989cbee412ab898b22469a714e4";
            this.adxRibbonButton14.Image = 5;
            this.adxRibbonButton14.ImageList = this.imageList32;
            this.adxRibbonButton14.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton14.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton14.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton14.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonMain_OnClick);
            // 
            // adxRibbonTabDialTabContacts
            // 
            this.adxRibbonTabDialTabContacts.Controls.Add(this.adxRibbonGroup4);
            this.adxRibbonTabDialTabContacts.Id = "adxRibbonTabDial_3_1";
            this.adxRibbonTabDialTabContacts.IdMso = "TabContacts";
            this.adxRibbonTabDialTabContacts.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup4
            // 
            this.adxRibbonGroup4.Controls.Add(this.adxRibbonButton6);
            this.adxRibbonGroup4.Id = "adxRibbonTabDial_3_2";
            this.adxRibbonGroup4.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup4.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButton6
            // 
            this.adxRibbonButton6.Caption = "Dial Number";
            this.adxRibbonButton6.Id = "adxRibbonTabDial_3_7";
            this.adxRibbonButton6.Image = 5;
            this.adxRibbonButton6.ImageList = this.imageList32;
            this.adxRibbonButton6.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton6.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton6.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton6.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonMain_OnClick);
            // 
            // adxRibbonTabDialTabCalendar
            // 
            this.adxRibbonTabDialTabCalendar.Controls.Add(this.adxRibbonGroup5);
            this.adxRibbonTabDialTabCalendar.Id = "adxRibbonTabDial_4_1";
            this.adxRibbonTabDialTabCalendar.IdMso = "TabCalendar";
            this.adxRibbonTabDialTabCalendar.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup5
            // 
            this.adxRibbonGroup5.Controls.Add(this.adxRibbonButton8);
            this.adxRibbonGroup5.Id = "adxRibbonTabDial_4_2";
            this.adxRibbonGroup5.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup5.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButton8
            // 
            this.adxRibbonButton8.Caption = "Dial Number";
            this.adxRibbonButton8.Id = "adxRibbonTabDial_4_7";
            this.adxRibbonButton8.Image = 5;
            this.adxRibbonButton8.ImageList = this.imageList32;
            this.adxRibbonButton8.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton8.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton8.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton8.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonMain_OnClick);
            // 
            // adxRibbonTabDialTabtasks
            // 
            this.adxRibbonTabDialTabtasks.Controls.Add(this.adxRibbonGroup6);
            this.adxRibbonTabDialTabtasks.Id = "adxRibbonTabDial_5_1";
            this.adxRibbonTabDialTabtasks.IdMso = "TabTasks";
            this.adxRibbonTabDialTabtasks.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup6
            // 
            this.adxRibbonGroup6.Controls.Add(this.adxRibbonButton10);
            this.adxRibbonGroup6.Id = "adxRibbonTabDial_5_2";
            this.adxRibbonGroup6.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup6.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButton10
            // 
            this.adxRibbonButton10.Caption = "Dial Number";
            this.adxRibbonButton10.Id = "adxRibbonTabDial_5_7";
            this.adxRibbonButton10.Image = 5;
            this.adxRibbonButton10.ImageList = this.imageList32;
            this.adxRibbonButton10.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton10.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton10.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton10.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonMain_OnClick);
            // 
            // adxRibbonTabDialTabNotes
            // 
            this.adxRibbonTabDialTabNotes.Controls.Add(this.adxRibbonGroup7);
            this.adxRibbonTabDialTabNotes.Id = "adxRibbonTabDial_6_1";
            this.adxRibbonTabDialTabNotes.IdMso = "TabNotes";
            this.adxRibbonTabDialTabNotes.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup7
            // 
            this.adxRibbonGroup7.Controls.Add(this.adxRibbonButton12);
            this.adxRibbonGroup7.Id = "adxRibbonTabDial_6_2";
            this.adxRibbonGroup7.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup7.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButton12
            // 
            this.adxRibbonButton12.Caption = "Dial Number";
            this.adxRibbonButton12.Id = "adxRibbonTabDial_6_7";
            this.adxRibbonButton12.Image = 5;
            this.adxRibbonButton12.ImageList = this.imageList32;
            this.adxRibbonButton12.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton12.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton12.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton12.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonMain_OnClick);
            // 
            // adxRibbonButton2
            // 
            this.adxRibbonButton2.Caption = "adxRibbonButton2";
            this.adxRibbonButton2.Id = "adxRibbonButton_e0b32915da154573915171a7883cdf83";
            this.adxRibbonButton2.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonEditBox7
            // 
            this.adxRibbonEditBox7.Id = "adxRibbonTabDial_3_4";
            this.adxRibbonEditBox7.Image = 1;
            this.adxRibbonEditBox7.ImageList = this.imageList16;
            this.adxRibbonEditBox7.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonEditBox7.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonEditBox7.ShowCaption = false;
            // 
            // UpdateCacheTimer
            // 
            this.UpdateCacheTimer.Interval = 1000;
            this.UpdateCacheTimer.Tick += new System.EventHandler(this.UpdateCacheTimer_Tick);
            // 
            // adxOlFormsManager1
            // 
            this.adxOlFormsManager1.SetOwner(this);
            // 
            // OutlookMod
            // 
            this.AddinName = "Tray Application Add-In for Microsoft Outlook";
            this.DisplayAlerts = false;
            this.HandleShortcuts = true;
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            this.AddinInitialize += new AddinExpress.MSO.ADXEvents_EventHandler(this.OutlookMod_AddinInitialize);
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinFinalize += new AddinExpress.MSO.ADXEvents_EventHandler(this.OutlookMod_AddinFinalize);
            this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);

        }

        #region Add-in Express automatic code

        //  Required by Add-in Express - do not modify
        //  the methods within this region

        public override System.ComponentModel.IContainer GetContainer()
        {
  		    if (components == null)
			    components = new System.ComponentModel.Container();
  		    return components;
	    }

        [ComRegisterFunction]
        public static void AddinRegister(Type t)
        {
            ADXAddinModule.ADXRegister(t);
        }

        [ComUnregisterFunction]
        public static void AddinUnregister(Type t)
        {
            ADXAddinModule.ADXUnregister(t);
        }

		public override void UninstallControls()
		{
			base.UninstallControls();
		}
        #endregion
        
        // Outlook object model (properties)
        public Microsoft.Office.Interop.Outlook._Application OutlookApp
        {
            get { return this.HostApplication as Microsoft.Office.Interop.Outlook._Application; }
        }

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        internal class OutlookWin32Window : System.Windows.Forms.IWin32Window
        {
            private IntPtr _windowHandle = IntPtr.Zero;

            public OutlookWin32Window(object windowObject)
            {
                String windowTitle = windowObject.GetType().InvokeMember("Caption", BindingFlags.GetProperty, null, windowObject, null).ToString();
                _windowHandle = FindWindow("rctrl_renwnd32\0", windowTitle);
            }

            public IntPtr Handle
            {
                get { return _windowHandle; }
            }

            [System.Runtime.InteropServices.DllImport("user32")]
            public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        }

        // Outlook event handler methods

        public string GetSubject(object ExplorerOrInspector)
        {
            Microsoft.Office.Interop.Outlook.Selection currentSelection = null;
            object mailObject = null;
            string subject = "The subject is empty";
            if (ExplorerOrInspector is Microsoft.Office.Interop.Outlook.Explorer)
            {
                try
                {
                    // Iterate the Explorer's Selection to only display certain selected items. 
                    currentSelection = (ExplorerOrInspector as Microsoft.Office.Interop.Outlook.Explorer).Selection;
                    foreach (object item in currentSelection)
                    {
                        if (item is Microsoft.Office.Interop.Outlook.MailItem)
                        { mailObject = item as Microsoft.Office.Interop.Outlook.MailItem; }
                    }
                }
                catch { }
                finally
                {
                    if (currentSelection != null)
                    {
                        Marshal.ReleaseComObject(currentSelection);
                    }
                }
            }
            else if (ExplorerOrInspector is Microsoft.Office.Interop.Outlook.Inspector)
            {
                try
                {
                    mailObject = (ExplorerOrInspector as Microsoft.Office.Interop.Outlook.Inspector).CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
                }
                catch { }
            }

            if (mailObject != null)
            {
                subject = "The subject is:'" + mailObject.GetType().InvokeMember(
                    "Subject",
                    BindingFlags.GetProperty,
                    null,
                    mailObject,
                    null).ToString() + "'";
                Marshal.ReleaseComObject(mailObject);
            }
            return subject;
        }

        public List<CSPhone.Model.Contact> GetContacts(object ExplorerOrInspector)
        {
            Microsoft.Office.Interop.Outlook.MailItem mailItem = null;

            if (ExplorerOrInspector is Microsoft.Office.Interop.Outlook.Explorer)
            {
                mailItem = GetMailItemByExplorer(ExplorerOrInspector as Microsoft.Office.Interop.Outlook.Explorer);
            }

            if (ExplorerOrInspector is Microsoft.Office.Interop.Outlook.Inspector)
            {
                mailItem = GetMailItemByInspector(ExplorerOrInspector as Microsoft.Office.Interop.Outlook.Inspector);
            }

            if (mailItem != null)
            {
                List<CSPhone.Model.Contact> result = GetMailContacts(mailItem);
                Marshal.ReleaseComObject(mailItem);
                return result;
            }

            return null;
        }

        private static Microsoft.Office.Interop.Outlook.MailItem GetMailItemByInspector(Microsoft.Office.Interop.Outlook.Inspector inspector)
        {
            Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
            try
            {
                mailItem = inspector.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
            }
            catch { }
            return mailItem;
        }

        private static Microsoft.Office.Interop.Outlook.MailItem GetMailItemByExplorer(Microsoft.Office.Interop.Outlook.Explorer explorer)
        {
            Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
            Microsoft.Office.Interop.Outlook.Selection currentSelection = null;
            try
            {
                // Iterate the Explorer's Selection to only display certain selected items. 
                currentSelection = explorer.Selection;
                foreach (dynamic item in currentSelection)
                {
                    if (item is Microsoft.Office.Interop.Outlook.MailItem)
                    { mailItem = item as Microsoft.Office.Interop.Outlook.MailItem; }
                }
            }
            catch { }

            finally
            {
                if (currentSelection != null)
                {
                    Marshal.ReleaseComObject(currentSelection);
                }
            }
            return mailItem;
        }

        /// <summary>
        /// Builds a contacts filter on the e-mail address with the value quoted
        /// </summary>
        private static string EmailFilter(string emailAddress)
        {
            return "[Email1Address] = \"" + (emailAddress ?? "").Replace("\"", "\"\"") + "\"";
        }

        private List<CSPhone.Model.Contact> GetMailContacts(Microsoft.Office.Interop.Outlook.MailItem mailItem)
        {
            Microsoft.Office.Interop.Outlook.MAPIFolder contactsFolder = OutlookApp.Session.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);
            List<CSPhone.Model.Contact> contacts = new List<CSPhone.Model.Contact>();

            // A mail being composed has no sender yet: only its recipients are looked up
            Microsoft.Office.Interop.Outlook.ContactItem contactItem = mailItem.Sender == null ? null : contactsFolder.Items.Find(EmailFilter(mailItem.Sender.Address)) as Microsoft.Office.Interop.Outlook.ContactItem;
            if (contactItem != null)
            {
                if (contactItem.FullName != null && contactItem.BusinessTelephoneNumber != null)
                {
                    contacts.Add(new CSPhone.Model.Contact(contactItem.FullName, contactItem.BusinessTelephoneNumber));
                }
                Marshal.ReleaseComObject(contactItem);
            }

            Microsoft.Office.Interop.Outlook.Recipients recipients = mailItem.Recipients;
            if (recipients.Count > 0)
            {
                for (int i = 1; i < recipients.Count + 1; i++)
                {
                    Microsoft.Office.Interop.Outlook.Recipient recipient = recipients[i];
                    if (!recipient.Resolved)
                    {
                        recipient.Resolve();
                    }

                    if (recipient.Resolved)
                    {
                        Microsoft.Office.Interop.Outlook.ContactItem recipientContact = contactsFolder.Items.Find(EmailFilter(recipient.Address)) as Microsoft.Office.Interop.Outlook.ContactItem;
                        if (recipientContact != null)
                        {
                            if (recipientContact.FullName != null && recipientContact.BusinessTelephoneNumber != null)
                            {
                                contacts.Add(new CSPhone.Model.Contact(recipientContact.FullName, recipientContact.BusinessTelephoneNumber));
                            }
                            Marshal.ReleaseComObject(recipientContact);
                        }
                    }

                    Marshal.ReleaseComObject(recipient);
                }
            }
            Marshal.ReleaseComObject(recipients);

            if (contactsFolder != null)
            {
                Marshal.ReleaseComObject(contactsFolder);
            }
            return contacts;
        }

        public static string GetContactPicturePath(Microsoft.Office.Interop.Outlook.ContactItem contact)
        {
            return GetContactPicturePath(contact, System.IO.Path.GetTempPath());
        }

        public static string GetContactPicturePath(Microsoft.Office.Interop.Outlook.ContactItem contact, string path)
        {
            string result = "";
            if (contact.HasPicture)
            {
                foreach (Microsoft.Office.Interop.Outlook.Attachment attachment in contact.Attachments)
                {
                    if (attachment.DisplayName == "ContactPicture.jpg")
                    {
                        try
                        {
                            result = System.IO.Path.GetDirectoryName(path) + "\\Contact_" + contact.EntryID + ".jpg";
                            if (!System.IO.File.Exists(result))
                            {
                                attachment.SaveAsFile(result);
                            }
                        }
                        catch
                        {
                            //silently ignore contact without image
                            result = "";
                        }
                    }
                }
            }
            return result;
        }

        private void ActionInExplorer(System.Object sender)
        {
            Microsoft.Office.Interop.Outlook.Explorer outlookExplorer = OutlookApp.ActiveExplorer();
            if (outlookExplorer != null)
            {
                MessageBox.Show("The subject is: \n" + this.GetSubject(outlookExplorer));
                Marshal.ReleaseComObject(outlookExplorer);
            }
        }

        private void ActionInInspector(System.Object sender)
        {
            Microsoft.Office.Interop.Outlook.Inspector outlookInspector = OutlookApp.ActiveInspector();
            if (outlookInspector != null)
            {
                MessageBox.Show("The subject is: \n" + this.GetSubject(outlookInspector));
                Marshal.ReleaseComObject(outlookInspector);
            }
        }
        
        /// <summary>
        ///   Called when the Microsoft Office host application is loaded.
        ///   You can use this, for example, to create add-in windows or
        ///   connect to other applications.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event data.</param>
        private void AddinModule_AddinStartupComplete(object sender, System.EventArgs e)
        {
            try
            {
                try
                {
                    System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Critical;
                }
                catch (NotImplementedException)
                {
                    // Mono's WindowsBase has no WPF trace sources; the add-in itself shows no WPF
                }
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                logger.Debug("Initializing Outlook plug-in...");

                //rename Menu elements
                string appName = CSPhoneSettings.SettingsMain.Label["AppName"];
                adxRibbonGroup2.Caption = adxRibbonGroup5.Caption = adxRibbonGroup6.Caption = adxRibbonGroup7.Caption = adxRibbonGroup4.Caption = appName;
                adxRibbonMenuCallContact.Caption = "Call via " + appName;

                SetStateIcon(6);

                if (System.Threading.SynchronizationContext.Current != null)
                {
                    synchronizationContext = System.Threading.SynchronizationContext.Current;
                }
                else
                {
                    logger.Warn("Unexpected error: new SynchronizationContext.Current is null");
                }
                if (synchronizationContext == null)
                {
                    logger.Error("Unexpected error: final SynchronizationContext.Current is null");
                }

                client = new CSPhone.Controller.NMQClient(System.Threading.SynchronizationContext.Current);
                client.OnReceiveNotification += OnClientReceiveNotification;
                client.OnStateChanged += OnClientStateChanged;

                contactsCache = new ContactCache(synchronizationContext, OutlookApp);
                contactsCache.OnUpdated += ContactCacheUpdated;
                contactsCache.OnContactsFound += ContactsFound;

                logger.Info("Outlook plug-in initialized");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Exception initializing Outlook plug-in");
            }
        }

        /// <summary>
        /// Finalize all in on in Outlook addin
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddinModule_AddinBeginShutdown(object sender, System.EventArgs e)
        {
            logger.Debug("Finalizing Outlook plug-in...");

            UpdateCacheTimer.Stop();
            contactsCache.OnUpdated -= ContactCacheUpdated;
            contactsCache.OnContactsFound -= ContactsFound;
            contactsCache.Dispose();

            client.OnReceiveNotification -= OnClientReceiveNotification;
            client.OnStateChanged -= OnClientStateChanged;
            client.Dispose();

            logger.Info("Outlook plug-in finalized");
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
        }

        private void OutlookMod_AddinInitialize(object sender, EventArgs e)
        {

        }

        private void OutlookMod_AddinFinalize(object sender, EventArgs e)
        {
            NLog.LogManager.Flush();
            logger.Info("Outlook plug-in closed");
            NLog.LogManager.Flush();
        }

        void OnClientStateChanged(string state)
        {
            logger.Info("Client to server connection state changed to: " + state);
            if (!state.Equals("Connected"))
            {
                LoginState = LoginStateType.Unavailable;
            }
        }

        void OnClientReceiveNotification(CSPhone.Model.ProtoNotification ntfy)
        {
            try
            {
                // SettingChanged comes with every saved option: logging is switched only when it changed.
                if (ntfy.HasSettingChanged && SettingsContainer.GetSettingBool(SettingType.EnableLogging, true) != NLog.LogManager.IsLoggingEnabled())
                {
                    if (SettingsContainer.GetSettingBool(SettingType.EnableLogging, true))
                    {
                        NLog.LogManager.EnableLogging();
                        logger.Info("Logging enabled");
                    }
                    else
                    {
                        NLog.LogManager.Flush();
                        logger.Info("Logging disabled");
                        NLog.LogManager.Flush();
                        NLog.LogManager.DisableLogging();
                    }
                }

                if (ntfy.HasConnectionStatus)
                {
                    LoginState = (CSPhone.Controller.LoginStateType)Enum.GetValues(typeof(CSPhone.Controller.LoginStateType)).GetValue(ntfy.ConnectionStatus);
                }

                if (ntfy.HasActionReplaceGroup && ntfy.ActionReplaceGroup)
                {
                    //clean up statuses
                    foreach (CSPhone.Model.ProtoGroupWrapper group in ntfy.GroupsList)
                    {
                        // group_name represents source enterprise phone book for phone
                        List<string> numbersToRemove = new List<string>();
                        foreach (PhoneWrapper eWrapper in enterprisePhonesStatuses.Values)
                        {
                            if (eWrapper.Contact.GroupName.Equals(group.Name))
                            {
                                numbersToRemove.Add(eWrapper.NormalizedNumber);
                            }
                        }
                        foreach (string number in numbersToRemove)
                        {
                            enterprisePhonesStatuses.Remove(number);
                        }

                        foreach (CSPhone.Model.ProtoContactWrapper protoContact in group.ContactsList)
                        {
                            CSPhone.Model.ContactWrapper contact = new CSPhone.Model.ContactWrapper(protoContact.Name, group.Name, protoContact.Uniqueid);
                            contact.IsOutlookContact = protoContact.IsOutlookContact;
                            contact.LyncAddress = (protoContact.HasLyncAddress) ? protoContact.LyncAddress : "";
                            foreach (CSPhone.Model.ProtoPhoneWrapper protoPhone in protoContact.PhonesList)
                            {
                                PhoneWrapper phone = new PhoneWrapper(contact, (PhoneType)Enum.GetValues(typeof(PhoneType)).GetValue(protoPhone.Phonetype), protoPhone.Number);
                                if (protoPhone.HasStatus)
                                {
                                    phone.PhoneStatus = (PhoneStatusType)Enum.GetValues(typeof(PhoneStatusType)).GetValue(protoPhone.Status);
                                }
                                enterprisePhonesStatuses[phone.NormalizedNumber] = phone;
                            }
                        }
                    }
                }

                if (ntfy.HasShowContactCard && ntfy.ShowContactCard)
                {
                    if (ntfy.HasEntryID)
                    {
                        DisplayContactCard(ntfy.EntryID);
                    }
                }

                if (ntfy.HasActionUpdatePhoneStatus && ntfy.ActionUpdatePhoneStatus)
                {
                    foreach (var phoneStatus in ntfy.PhonesList)
                    {
                        string normalizedNumber = CSPhone.Controller.PhoneManager.NormalizePhoneNoException(phoneStatus.Number);
                        PhoneWrapper phone;
                        if (enterprisePhonesStatuses.TryGetValue(normalizedNumber, out phone))
                        {
                            phone.PhoneStatus = (PhoneStatusType)Enum.GetValues(typeof(PhoneStatusType)).GetValue(phoneStatus.Status);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Cannot process NTFY message");
            }
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            logger.Fatal(e.ExceptionObject as Exception, "Unhandled exception: sender = " + (sender == null ? "null" : sender.ToString()));
        }

        /// <summary>
        /// Current login state. Used to change link icon for Outlook menu
        /// </summary>
        public LoginStateType LoginState
        {
            get
            {
                return loginState;
            }

            set
            {
                if (loginState != value)
                {
                    logger.Info("State changed from {0} to {1}", loginState.ToString(), value.ToString());

                    bool isFromOnline = loginState == LoginStateType.Active && !(value == LoginStateType.Active);
                    bool isToOnline = loginState != LoginStateType.Active && value == LoginStateType.Active;
                    loginState = value;

                    if (isFromOnline)
                    {
                        UpdateCacheTimer.Enabled = false;
                        enterprisePhonesStatuses.Clear();
                        contactsCache.Clean();
                    }
                    if (isToOnline)
                    {
                        UpdateCacheTimer.Enabled = false;
                        UpdateCacheTimer.Interval = SettingsContainer.GetSettingInt(SettingType.ReloadContactsInterval) * 1000;
                        UpdateCacheTimer.Enabled = true;
                        UpdateCacheTimer_Tick(null, null);
                    }
                    if (loginState == LoginStateType.Active)
                    {
                        SetStateIcon(4);
                    }
                    if (loginState == LoginStateType.Processing)
                    {
                        SetStateIcon(5);
                    }
                    if (loginState == LoginStateType.Unavailable)
                    {
                        SetStateIcon(6);
                    }
                    if (loginState == LoginStateType.NotLoggedIn)
                    {
                        SetStateIcon(6);
                    }
                }
            }
        }

        public void SetStateIcon(int icon)
        {
            // We have to change icon for the Ribbon with the next snippet:
            try
            {
                adxRibbonButton14.Visible = false;
                adxRibbonButton14.Image = icon;
                adxRibbonButton14.Visible = true;

                adxRibbonButton6.Visible = false;
                adxRibbonButton6.Image = icon;
                adxRibbonButton6.Visible = true;

                adxRibbonButton8.Visible = false;
                adxRibbonButton8.Image = icon;
                adxRibbonButton8.Visible = true;

                adxRibbonButton10.Visible = false;
                adxRibbonButton10.Image = icon;
                adxRibbonButton10.Visible = true;

                adxRibbonButton12.Visible = false;
                adxRibbonButton12.Image = icon;
                adxRibbonButton12.Visible = true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exception setting icon " + icon + " on a state change");
            }
        }

        /// <summary>
        /// Send new contacts details to other (tray) application
        /// </summary>
        private void ContactsFound(string searchString, System.Object searchParam, List<CSPhone.Model.ContactWrapper> contacts)
        {
            logger.Trace("New contacts are ready to be send...");
            if (client.Connected)
            {
                CSPhone.Model.ProtoNotification.Builder ntfy = CSPhone.Model.ProtoNotification.CreateBuilder();
                ntfy.SetActionReplaceGroup(true);
                CSPhone.Model.ProtoGroupWrapper.Builder gr = null;
                foreach (CSPhone.Model.ContactWrapper contact in contacts)
                {
                    if (gr != null && !gr.Uniqueid.Equals(contact.GroupName))
                    {
                        ntfy.AddGroups(gr);
                        gr = null;
                    }

                    if (gr == null)
                    {
                        gr = CSPhone.Model.ProtoGroupWrapper.CreateBuilder();
                        gr.SetUniqueid(contact.GroupName);
                        gr.SetName(contact.GroupName);
                    }
                    CSPhone.Model.ProtoContactWrapper.Builder con = CSPhone.Model.ProtoContactWrapper.CreateBuilder();
                    con.SetName(contact.Name);
                    con.SetUniqueid(contact.Id);
                    con.SetIsOutlookContact(contact.IsOutlookContact);
                    con.SetLyncAddress(contact.LyncAddress);

                    foreach (PhoneWrapper phone in contact.Phones.Values)
                    {
                        CSPhone.Model.ProtoPhoneWrapper.Builder ph = CSPhone.Model.ProtoPhoneWrapper.CreateBuilder();
                        ph.SetNumber(phone.Number);
                        ph.SetExt(phone.Ext);
                        ph.SetPhonetype((uint)phone.Type);
                        con.AddPhones(ph);
                    }

                    gr.AddContacts(con);
                }
                if (gr != null)
                {
                    ntfy.AddGroups(gr);
                }
                if (ntfy.GroupsCount > 0)
                {
                    client.SendNotification(ntfy.Build());
                }
            }
        }


        /// <summary>
        /// Returns the path of the folder
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        private string GetFolderPath(Microsoft.Office.Interop.Outlook.MAPIFolder folder)
        {
            string path = "";
            bool first = false;
            dynamic parent = null;
            while (folder != null)
            {
                path = "\\" + folder.Name + path;
                try
                {
                    parent = folder.Parent;
                }
                catch
                {
                    //cannot get access to folder: silently ignore
                    parent = null;
                }

                if (first)
                {
                    if (folder != null)
                        Marshal.ReleaseComObject(folder);
                }
                else
                {
                    first = true;
                }
                folder = parent as Microsoft.Office.Interop.Outlook.MAPIFolder;
            }
            if (parent != null)
                Marshal.ReleaseComObject(parent);
            if (!string.IsNullOrWhiteSpace(path))
                path = path.Remove(0, 1);
            return path;
        }

        private void adxKeyboardShortcut1_Action(object sender)
        {
        }

        public DateTime ContextCreated
        {
            get
            {
                return contextCreated;
            }

            set
            {
                contextCreated = value;
            }
        }

        private void CheckAndAdd(Dictionary<string, string> dict, string key, string value)
        {
            if (value != null && !(value.Trim().Equals("")))
            {
                dict.Add(key, value);
            }
        }

        private Dictionary<string, string> getPhonesByAddress(string address_hash)
        {
            Dictionary<string, string> phones = new Dictionary<string, string>();
            Microsoft.Office.Interop.Outlook.AddressEntry ae = null;
            //using direct access through EntryId
            //works fine with dynamic contact groups also
            try
            {
                ae = OutlookApp.Session.GetAddressEntryFromID(address_hash);
            }
            catch (Exception)
            {
                ResolvePhonesByEmail(phones, address_hash);
            }

            if (ae != null)
            {
                try
                {
                    Microsoft.Office.Interop.Outlook.ExchangeUser exchangeUser = ae.GetExchangeUser();
                    if (exchangeUser != null)
                    {
                        try
                        {
                            Dictionary<string, string> phones_user = getPhonesByUser(exchangeUser);
                            foreach (var key in phones_user.Keys)
                            {
                                phones.Add(key, phones_user[key]);
                            }
                            ResolvePhonesByEmail(phones, ae.Address);
                        }
                        catch (Exception)
                        {
                        }
                        Marshal.ReleaseComObject(exchangeUser);
                    }
                    else
                    {
                        {
                            Microsoft.Office.Interop.Outlook.ContactItem contact = ae.GetContact();
                            if (contact != null)
                            {
                                ResolvePhonesByContactItem(phones, contact);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                Marshal.ReleaseComObject(ae);
            }
            return phones;
        }

        private void ResolvePhonesByEmail(Dictionary<string, string> phones, string emailAddress)
        {
            Microsoft.Office.Interop.Outlook.MAPIFolder defaultContactsFolder = OutlookApp.Session.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);
            if (defaultContactsFolder != null)
            {
                try
                {
                    Microsoft.Office.Interop.Outlook.ContactItem contact = defaultContactsFolder.Items.Find(EmailFilter(emailAddress)) as Microsoft.Office.Interop.Outlook.ContactItem;
                    if (contact != null)
                    {
                        ResolvePhonesByContactItem(phones, contact);
                    }
                }
                catch (Exception)
                {
                }

                Marshal.ReleaseComObject(defaultContactsFolder);
            }
        }

        private void ResolvePhonesByContactItem(Dictionary<string, string> phones, Microsoft.Office.Interop.Outlook.ContactItem contact)
        {
            try
            {
                Dictionary<string, string> phones_contact = getPhonesByContact(contact);
                foreach (var key in phones_contact.Keys)
                {
                    phones.Add(key, phones_contact[key]);
                }
            }
            catch (Exception)
            {
            }
            Marshal.ReleaseComObject(contact);
        }

        /// <summary>
        /// Extract contact phones from an Exchange user object
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private Dictionary<string, string> getPhonesByUser(Microsoft.Office.Interop.Outlook.ExchangeUser user)
        {
            Dictionary<string, string> phones = new Dictionary<string, string>();
            CheckAndAdd(phones, "Business ", user.BusinessTelephoneNumber);
            CheckAndAdd(phones, "Mobile ", user.MobileTelephoneNumber);
            return phones;
        }

        /// <summary>
        /// Extract contact phones from a contact object
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        private Dictionary<string, string> getPhonesByContact(Microsoft.Office.Interop.Outlook.ContactItem contact)
        {
            Dictionary<string, string> phones = new Dictionary<string, string>();
            CheckAndAdd(phones, "Primary", contact.PrimaryTelephoneNumber);
            CheckAndAdd(phones, "Business", contact.BusinessTelephoneNumber);
            CheckAndAdd(phones, "Business2", contact.Business2TelephoneNumber);
            CheckAndAdd(phones, "Home", contact.HomeTelephoneNumber);
            CheckAndAdd(phones, "Home2", contact.Home2TelephoneNumber);
            CheckAndAdd(phones, "Mobile", contact.MobileTelephoneNumber);
            CheckAndAdd(phones, "Other", contact.OtherTelephoneNumber);
            CheckAndAdd(phones, "Callback", contact.CallbackTelephoneNumber);
            CheckAndAdd(phones, "Car", contact.CarTelephoneNumber);
            CheckAndAdd(phones, "CompanyMain", contact.CompanyMainTelephoneNumber);
            CheckAndAdd(phones, "Assistant", contact.AssistantTelephoneNumber);
            CheckAndAdd(phones, "Radio", contact.RadioTelephoneNumber);
            CheckAndAdd(phones, "TTY/DDT", contact.TTYTDDTelephoneNumber);
            CheckAndAdd(phones, "BusinessFax", contact.BusinessFaxNumber);
            CheckAndAdd(phones, "HomeFax", contact.HomeFaxNumber);
            CheckAndAdd(phones, "OtherFax", contact.OtherFaxNumber);
            return phones;
        }

        /// <summary>
        /// Call item inspector for a contact with specified entry id
        /// </summary>
        private void DisplayContactCard(string entryId)
        {
            Microsoft.Office.Interop.Outlook.NameSpace ns = OutlookApp.Session;
            if (ns != null)
            {
                try
                {
                    bool contactIdFound = false;
                    Microsoft.Office.Interop.Outlook.MAPIFolder defaultContactsFolder = ns.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);
                    try
                    {
                        Microsoft.Office.Interop.Outlook.ContactItem contact = ns.GetItemFromID(entryId) as Microsoft.Office.Interop.Outlook.ContactItem;
                        if (contact != null)
                        {
                            try
                            {
                                logger.Debug("Try to display contact item: " + entryId);
                                contact.Display(false);
                                contactIdFound = true;
                            }
                            catch (Exception ex1)
                            {
                                logger.Warn(ex1, "Exception dispaying contact item: " + entryId);
                                //silently ignore issues for that method
                            }
                            Marshal.ReleaseComObject(contact);
                        }
                    }
                    catch (Exception ex2)
                    {
                        logger.Warn(ex2, "Exception dispaying contact item: " + entryId);
                        //silently ignore issues for that method
                    }

                    if (!contactIdFound)
                    {

                        try
                        {
                            Microsoft.Office.Interop.Outlook.AddressEntry addressEntry = ns.GetAddressEntryFromID(entryId);
                            if (addressEntry != null)
                            {
                                try
                                {
                                    logger.Debug("Try to display address entry: " + entryId);
                                    addressEntry.Details();
                                }
                                catch (Exception ex3)
                                {
                                    logger.Warn(ex3, "Exception dispaying address entry: " + entryId);
                                    //silently ignore issues for that method
                                }

                                Marshal.ReleaseComObject(addressEntry);
                            }
                        }
                        catch (Exception ex4)
                        {
                            logger.Warn(ex4, "Exception dispaying address entry: " + entryId);
                            //silently ignore issues for that method
                        }
                    }

                    if (defaultContactsFolder != null)
                    {
                        Marshal.ReleaseComObject(defaultContactsFolder);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Exception dispaying contact: " + entryId);
                }
                Marshal.ReleaseComObject(ns);
            }
        }

        private void showWarningServiceUnavailable()
        {
            string appName = CSPhoneSettings.SettingsMain.Label["AppName"];
            if (DialogResult.Yes == MessageBox.Show(new OutlookWin32Window(this.OutlookApp.ActiveWindow()), "No connection to " + appName + " application. The connection could be blocked or no " + appName + " started.\n\nStart " + appName + " now?", appName + " Outlook plug-in", MessageBoxButtons.YesNo))
            {
                string path = System.IO.Path.Combine(SettingsContainer.GetSetting(SettingType.Path), "CSPhone.exe");
                try
                {
                    logger.Debug("Starting tray application: " + path);
                    System.Diagnostics.Process.Start(path);
                }
                catch (Exception ex)
                {
                    logger.Warn("Cannot start tray application <" + path + ">: " + ex.Message);
                    //silently ignore, no need to bother the end user
                }
            }
        }

        /// <summary>
        /// Click on on of "Dial" buttons handler: show Quick Search window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="control"></param>
        /// <param name="pressed"></param>
        private void adxRibbonButtonMain_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            try
            {
                if (LoginState != LoginStateType.Unavailable)
                {
                    client.SendNotification(CSPhone.Model.ProtoNotification.CreateBuilder().SetActionShowSearchWindow(true).Build());
                } else
                {
                    showWarningServiceUnavailable();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Exception handling click on a Ribbon button");
            }
        }

        private void ContactCacheUpdated(bool result)
        {
            logger.Trace("Contact cache updated");
            // background search by default (no serch string)
            contactsCache.FindContacts("");
            if (result)
            {
                UpdateCacheTimer.Interval = SettingsContainer.GetSettingInt(SettingType.ReloadContactsInterval) * 1000;
            }
            else
            {
                UpdateCacheTimer.Interval = SettingsContainer.GetSettingInt(SettingType.ReloadContactsFailureInterval) * 1000;
            }
        }

        private void UpdateCacheTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                logger.Trace("Time has come to begin update contacts cache sequence...");
                contactsCache.Update();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exeption staring update contacts cache sequence");
                UpdateCacheTimer.Interval = SettingsContainer.GetSettingInt(SettingType.ReloadContactsFailureInterval) * 1000;
            }
        }

        private void adxRibbonMenuCallContact_OnCreate(object sender, ADXRibbonCreateMenuEventArgs e)
        {
            e.Clear();

            int visibleElements = 0;

            try
            {
                Microsoft.Office.Interop.Outlook.Selection selectedObjects = e.Control.Context as Microsoft.Office.Interop.Outlook.Selection;
                if (selectedObjects != null && selectedObjects.Count == 1)
                {
                    foreach (object eachCtx in selectedObjects)
                    {
                        Microsoft.Office.Interop.Outlook.ContactItem contact = eachCtx as Microsoft.Office.Interop.Outlook.ContactItem;
                        if (contact != null)
                        {
                            Dictionary<string, string> phones = getPhonesByContact(contact);
                            AddPhonesSubmenu(e, phones);
                            visibleElements += phones.Count;
                        }
                    }
                }

                Microsoft.Office.Core.IMsoContactCard ContactCard = e.Control.Context as Microsoft.Office.Core.IMsoContactCard;
                if (ContactCard != null)
                {
                    if (ContactCard.AddressType == Microsoft.Office.Core.MsoContactCardAddressType.msoContactCardAddressTypeOutlook ||
                        ContactCard.AddressType == Microsoft.Office.Core.MsoContactCardAddressType.msoContactCardAddressTypeSMTP)
                    {
                        Dictionary<string, string> phones = getPhonesByAddress(ContactCard.Address);
                        AddPhonesSubmenu(e, phones);
                        visibleElements += phones.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exception on resolving phone numbers");
            }

            if (visibleElements == 0)
            {
                AddinExpress.MSO.ADXRibbonButton button = new ADXRibbonButton();
                button.Caption = "No phone numbers";
                button.Id = "ButtonContextMenuCall_" + ButtonContextMenuCallCounter++;
                e.AddControl(button);
            }
        }

        private void AddPhonesSubmenu(ADXRibbonCreateMenuEventArgs e, Dictionary<string, string> dict)
        {
            List<AddinExpress.MSO.ADXRibbonButton> elementsWithIcons = new List<ADXRibbonButton>();
            foreach (string key in dict.Keys)
            {
                AddinExpress.MSO.ADXRibbonButton button = new ADXRibbonButton();
                button.ImageList = imageList16;
                string normalizedNo = CSPhone.Controller.PhoneManager.NormalizePhoneNoException(dict[key]);
                button.Caption = key + ": " + (String.IsNullOrWhiteSpace(normalizedNo) ? dict[key] : CSPhone.Controller.PhoneManager.DisplayPhoneNoException(normalizedNo));
                button.Description = dict[key];

                button.Id = "ButtonContextMenuCall_" + ButtonContextMenuCallCounter++;
                button.ImageTransparentColor = Color.White;
                button.OnClick += ContextMenuCall_OnClick;
                button.Image = -1;
                //add status with color
                string number = CSPhone.Controller.PhoneManager.NormalizePhoneNoException(dict[key]);
                PhoneWrapper wrp;
                if (enterprisePhonesStatuses.TryGetValue(number, out wrp))
                {
                    if (wrp.PhoneStatus == PhoneStatusType.Available)
                    {
                        button.Image = 16;
                    }
                    if (wrp.PhoneStatus == PhoneStatusType.Busy)
                    {
                        button.Image = 17;
                    }
                    if (wrp.PhoneStatus == PhoneStatusType.NotRegistered)
                    {
                        button.Image = 18;
                    }
                }
                if (button.Image == -1)
                {
                    elementsWithIcons.Add(button);
                }
                else
                {
                    //move known-status-elements top
                    elementsWithIcons.Insert(0, button);
                }
            }
            //place elements with icons inside popup context menu
            foreach (var button in elementsWithIcons)
            {
                e.AddControl(button);
            }
        }

        private void ContextMenuCall_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            ADXRibbonButton button = sender as AddinExpress.MSO.ADXRibbonButton;
            if (button != null)
            {
                try
                {
                    if (LoginState != LoginStateType.Unavailable)
                    {
                        client.SendNotification(
                            CSPhone.Model.ProtoNotification.CreateBuilder().SetActionCallNumber(true).SetPhone(
                                CSPhone.Model.ProtoPhoneWrapper.CreateBuilder().SetNumber(button.Description).SetPhonetype((uint)PhoneType.Other))
                                .Build());
                    } else
                    {
                        showWarningServiceUnavailable();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Cannot send click-to-call request from context menu");
                }
            }

        }
    }
}
