// Stands in for Outlook's folders and their items (Microsoft.Office.Interop.Outlook MAPIFolder,
// Items, Store, ContactItem, Attachment, MailItem, Recipient): plain objects a caller fills.
// ContactItem.Display records that it was called.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public class Store
    {
        public string DisplayName { get; set; }
    }

    public class MAPIFolder
    {
        public MAPIFolder(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public object Parent { get; set; }
        public Store Store { get; set; } = new Store { DisplayName = "Outlook Data File" };
        public Items Items { get; } = new Items();
    }

    public class Items : IEnumerable
    {
        private readonly List<object> items = new List<object>();

        public int Count
        {
            get { return items.Count; }
        }

        public void Add(object item)
        {
            items.Add(item);
        }

        /// <summary>The first item matching a filter of the form [Property] = "value" ("" inside the quotes is a quote); null if none does.</summary>
        public object Find(string filter)
        {
            // Only a single [Property] = "value" equality is understood here, and anything else
            // throws ArgumentException; Outlook's Find also accepts other operators, And/Or, and
            // date or number comparisons.
            Match match = Regex.Match(filter, "^\\[(\\w+)\\] = \"((?:[^\"]|\"\")*)\"$");
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported filter: " + filter);
            }
            string value = match.Groups[2].Value.Replace("\"\"", "\"");
            foreach (object item in items)
            {
                var property = item.GetType().GetProperty(match.Groups[1].Value);
                if (property != null && string.Equals(property.GetValue(item) as string, value, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ContactItem
    {
        public string EntryID { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
        public string FullName { get; set; }
        public string Email1DisplayName { get; set; }
        public string IMAddress { get; set; }
        public string Email1Address { get; set; }
        public string Email2Address { get; set; }
        public string Email3Address { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }
        public string CallbackTelephoneNumber { get; set; }
        public string CarTelephoneNumber { get; set; }
        public string CompanyMainTelephoneNumber { get; set; }
        public string AssistantTelephoneNumber { get; set; }
        public string RadioTelephoneNumber { get; set; }
        public string TTYTDDTelephoneNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string HomeFaxNumber { get; set; }
        public string OtherFaxNumber { get; set; }
        public bool HasPicture { get; set; }
        public List<Attachment> Attachments { get; } = new List<Attachment>();

        /// <summary>How many times the contact's window was opened.</summary>
        public int DisplayCount { get; private set; }

        public void Display(object Modal)
        {
            DisplayCount++;
        }
    }

    public class Attachment
    {
        public string DisplayName { get; set; }
        public byte[] Content { get; set; }

        public void SaveAsFile(string path)
        {
            File.WriteAllBytes(path, Content);
        }
    }

    public class MailItem
    {
        public string Subject { get; set; }
        public AddressEntry Sender { get; set; }
        public Recipients Recipients { get; } = new Recipients();
    }

    /// <summary>A mail's recipients, numbered from 1 as in Outlook.</summary>
    public class Recipients
    {
        private readonly List<Recipient> recipients = new List<Recipient>();

        public int Count
        {
            get { return recipients.Count; }
        }

        public Recipient this[int index]
        {
            get { return recipients[index - 1]; }
        }
    }

    public class Recipient
    {
        public string Address { get; set; }
        public bool Resolved { get; private set; }

        public bool Resolve()
        {
            // Any non-empty Address counts as resolved here, whereas Outlook resolves a recipient
            // by looking it up in the address book and can fail for a name it cannot match.
            Resolved = !string.IsNullOrEmpty(Address);
            return Resolved;
        }
    }
}
