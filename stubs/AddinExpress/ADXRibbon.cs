// Stands in for Add-in Express's ribbon components (AddinExpress.MSO.ADXRibbon*): tabs, groups,
// buttons, edit boxes, menus and context menus that the add-in module declares. They hold what the
// module sets; a host raises a button's OnClick with Click and a dynamic menu's OnCreate with
// Create, as Office does when the user clicks the button or opens the menu.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);

    public delegate void ADXRibbonCreateMenu_EventHandler(object sender, ADXRibbonCreateMenuEventArgs e);

    public enum ADXRibbonXControlSize
    {
        Large
    }

    [Flags]
    public enum ADXRibbons
    {
        msrOutlookMailRead = 1 << 0,
        msrOutlookMailCompose = 1 << 1,
        msrOutlookMeetingRequestRead = 1 << 2,
        msrOutlookMeetingRequestSend = 1 << 3,
        msrOutlookAppointment = 1 << 4,
        msrOutlookContact = 1 << 5,
        msrOutlookJournal = 1 << 6,
        msrOutlookTask = 1 << 7,
        msrOutlookDistributionList = 1 << 8,
        msrOutlookReport = 1 << 9,
        msrOutlookResend = 1 << 10,
        msrOutlookResponseRead = 1 << 11,
        msrOutlookResponseCompose = 1 << 12,
        msrOutlookResponseCounterPropose = 1 << 13,
        msrOutlookRSS = 1 << 14,
        msrOutlookPostRead = 1 << 15,
        msrOutlookPostCompose = 1 << 16,
        msrOutlookSharingRequestRead = 1 << 17,
        msrOutlookSharingRequestCompose = 1 << 18,
        msrOutlookMMSRead = 1 << 19,
        msrOutlookMMSCompose = 1 << 20,
        msrOutlookSMSRead = 1 << 21,
        msrOutlookSMSCompose = 1 << 22,
        msrOutlookExplorer = 1 << 23
    }

    /// <summary>The control Office hands to a callback, with the context it was used in (a Selection, a contact card...).</summary>
    public interface IRibbonControl
    {
        object Context { get; }
    }

    /// <summary>What the ribbon controls have in common; containers keep their children in Controls.</summary>
    public class ADXRibbonControl : Component, IRibbonControl
    {
        public ADXRibbonControl()
        {
        }

        public ADXRibbonControl(IContainer container)
        {
            container.Add(this);
        }

        public string Id { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public Color ImageTransparentColor { get; set; }
        public bool Visible { get; set; } = true;
        public ADXRibbons Ribbons { get; set; }
        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
        /// <summary>The context of the host's latest call on this control.</summary>
        public object Context { get; private set; }

        protected IRibbonControl InContext(object context)
        {
            Context = context;
            return this;
        }
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container) { }
        public string IdMso { get; set; }
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }
    }

    public class ADXRibbonEditBox : ADXRibbonControl
    {
        public ADXRibbonEditBox(IContainer container) : base(container) { }
        public bool ShowCaption { get; set; } = true;
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton() { }
        public ADXRibbonButton(IContainer container) : base(container) { }
        public ADXRibbonXControlSize Size { get; set; }
        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>The user clicks the button in the given context.</summary>
        public void Click(object context)
        {
            OnClick?.Invoke(this, InContext(context), false);
        }
    }

    public class ADXRibbonMenu : ADXRibbonControl
    {
        public ADXRibbonMenu(IContainer container) : base(container) { }
        public bool Dynamic { get; set; }
        public event ADXRibbonCreateMenu_EventHandler OnCreate;

        /// <summary>The user opens the menu in the given context; a dynamic menu is built anew and its items returned.</summary>
        public List<ADXRibbonControl> Create(object context)
        {
            if (Dynamic)
            {
                OnCreate?.Invoke(this, new ADXRibbonCreateMenuEventArgs(this, InContext(context)));
            }
            return Controls;
        }
    }

    public class ADXRibbonContextMenu : ADXRibbonControl
    {
        public ADXRibbonContextMenu(IContainer container) : base(container) { }
        public List<string> ContextMenuNames { get; } = new List<string>();
    }

    public class ADXRibbonCreateMenuEventArgs : EventArgs
    {
        private readonly ADXRibbonMenu menu;

        public ADXRibbonCreateMenuEventArgs(ADXRibbonMenu menu, IRibbonControl control)
        {
            this.menu = menu;
            Control = control;
        }

        public IRibbonControl Control { get; private set; }

        public void Clear()
        {
            menu.Controls.Clear();
        }

        public void AddControl(ADXRibbonControl control)
        {
            menu.Controls.Add(control);
        }
    }
}
