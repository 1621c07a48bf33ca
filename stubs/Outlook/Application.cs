// Stands in for Outlook's application and session objects (Microsoft.Office.Interop.Outlook
// _Application, NameSpace, Explorer, Inspector, Selection): a plain in-memory Outlook that a caller
// fills with address lists, contact folders, contacts and Exchange users. Lookups by entry ID throw
// as Outlook does when nothing has that ID.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders
    {
        olFolderContacts
    }

    public interface _Application
    {
        NameSpace Session { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        object ActiveWindow();
    }

    public class Application : _Application
    {
        public NameSpace Session { get; } = new NameSpace();
        /// <summary>The main window; null when Outlook shows none.</summary>
        public Explorer Explorer { get; set; } = new Explorer();
        /// <summary>The open item's window, if any.</summary>
        public Inspector Inspector { get; set; }

        public Explorer ActiveExplorer()
        {
            return Explorer;
        }

        public Inspector ActiveInspector()
        {
            return Inspector;
        }

        public object ActiveWindow()
        {
            return (object)Inspector ?? Explorer;
        }
    }

    public class NameSpace
    {
        public AddressLists AddressLists { get; } = new AddressLists();
        public Dictionary<OlDefaultFolders, MAPIFolder> DefaultFolders { get; } = new Dictionary<OlDefaultFolders, MAPIFolder>();

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType)
        {
            MAPIFolder folder;
            if (!DefaultFolders.TryGetValue(folderType, out folder))
            {
                throw new COMException("No default folder " + folderType);
            }
            return folder;
        }

        /// <summary>The item with that entry ID in the default folders or the address lists' contact folders.</summary>
        public object GetItemFromID(string entryID)
        {
            IEnumerable<MAPIFolder> folders = DefaultFolders.Values.Concat(AddressLists.Select(list => list.GetContactsFolder()));
            foreach (MAPIFolder folder in folders.Where(folder => folder != null))
            {
                foreach (object item in folder.Items)
                {
                    ContactItem contact = item as ContactItem;
                    if (contact != null && contact.EntryID == entryID)
                    {
                        return contact;
                    }
                }
            }
            throw new COMException("No item with entry ID " + entryID);
        }

        public AddressEntry GetAddressEntryFromID(string id)
        {
            foreach (AddressList list in AddressLists)
            {
                foreach (AddressEntry entry in list.AddressEntries)
                {
                    if (entry.ID == id)
                    {
                        return entry;
                    }
                }
            }
            throw new COMException("No address entry with ID " + id);
        }
    }

    public class Explorer
    {
        public string Caption { get; set; } = "Inbox - Outlook";
        public Selection Selection { get; set; } = new Selection();
    }

    public class Inspector
    {
        public string Caption { get; set; } = "Outlook";
        public object CurrentItem { get; set; }
    }

    /// <summary>The items selected in a window: the context of the explorer's context menus.</summary>
    public class Selection : IEnumerable
    {
        private readonly List<object> items;

        public Selection(params object[] items)
        {
            this.items = new List<object>(items);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
