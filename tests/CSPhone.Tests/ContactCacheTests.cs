using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CSPhone.Model;
using CSPhoneLib.Model;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace CSPhone.Tests
{
    /// <summary>The tray's contact cache, fed by the add-in's ReplaceGroup notifications and searched as MainWindow searches it.</summary>
    public class AContactCacheTests : IDisposable
    {
        /// <summary>
        /// Limits every TryTake. It has to cover a 20000-contact search on a slow machine.
        /// </summary>
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Handed to the cache as its context, and disposed only after the cache.
        /// </summary>
        private readonly UiThread context = new UiThread();
        private readonly AContactCache cache;
        /// <summary>
        /// Filled from the OnContactsFound handler. Find takes exactly one list for each
        /// FindContacts call it makes.
        /// </summary>
        private readonly BlockingCollection<List<ContactWrapper>> found = new BlockingCollection<List<ContactWrapper>>();

        public AContactCacheTests()
        {
            cache = new AContactCache(context);
            // xUnit creates a new instance for each test, so this handler only ever sees results
            // from the current test.
            cache.OnContactsFound += (search, param, contacts) => found.Add(contacts);
        }

        public void Dispose()
        {
            // Disposed in the reverse order of creation: the cache first, then the context it was
            // given.
            cache.Dispose();
            context.Dispose();
        }

        /// <summary>A group as OutlookMod sends it: Outlook contacts with a business number each.</summary>
        private static ProtoGroupWrapper Group(string name, params string[] nameAndNumber)
        {
            // Uniqueid and Name are both the group name. Because of this, the second "Contacts"
            // group in ReplacingAGroupKeepsTheOthers carries the same id as the first.
            ProtoGroupWrapper.Builder group = ProtoGroupWrapper.CreateBuilder().SetUniqueid(name).SetName(name);
            // nameAndNumber holds name/number pairs, so it is read in steps of two and needs an
            // even count.
            for (int i = 0; i < nameAndNumber.Length; i += 2)
            {
                // Each contact id is the group name plus the index where its pair starts, for
                // example "Contacts0" and "Contacts2". This keeps ids distinct within a group.
                group.AddContacts(ProtoContactWrapper.CreateBuilder().SetName(nameAndNumber[i]).SetUniqueid(name + i).SetIsOutlookContact(true)
                    .AddPhones(ProtoPhoneWrapper.CreateBuilder().SetNumber(nameAndNumber[i + 1]).SetPhonetype((uint)PhoneType.Business)));
            }
            return group.Build();
        }

        /// <summary>
        /// Returns the names in the order the cache delivered them. The assertions compare that
        /// order exactly.
        /// </summary>
        private List<string> Find(string search, List<ContactWrapper> enterprise, object param)
        {
            cache.FindContacts(search, enterprise, param);
            List<ContactWrapper> contacts;
            Assert.True(found.TryTake(out contacts, wait), "search did not finish");
            return contacts.Select(c => c.Name).ToList();
        }

        [Fact]
        public void ReplacingAGroupKeepsTheOthers()
        {
            // Carl is only in the first call. He must still appear after the second call, which
            // carries only the "Contacts" group.
            cache.ReplaceGroups(new[] { Group("Contacts", "Ann Old", "5550000001"), Group("Global Address List", "Carl", "5550000003") });
            cache.ReplaceGroups(new[] { Group("Contacts", "Ann New", "5550000002") });
            // The default view: an empty search.
            Assert.Equal(new[] { "Ann New", "Carl" }, Find("", new List<ContactWrapper>(), null));
        }

        [Fact]
        public void IncomingNumberIsNamedByTheFirstCategoryThatHasIt()
        {
            // Both numbers are stored with punctuation, while the searches below use bare digits.
            cache.ReplaceGroups(new[] { Group("Contacts", "Ann Outlook", "(555) 123-4567", "Bob Outlook", "555 765 4321") });
            // As MainWindow.GetEnterpriseContacts: a company phone, with its extension.
            ContactWrapper company = new ContactWrapper("Ann Company", "Company", "p1") { IsEnterprise = true };
            // The phone is not kept in a variable. The test expects the PhoneWrapper constructor
            // to attach it to company.
            new PhoneWrapper(company, PhoneType.Business, "5551234567").Ext = "101";
            var enterprise = new List<ContactWrapper> { company };

            // As MainWindow.ResolveCallNumber: the call's digits, the call as the parameter.
            Assert.Equal(new[] { "Ann Company" }, Find("5551234567", enterprise, new NewCallEvent()));
            // 5551234567 belongs both to the company contact and to Ann Outlook, and the company
            // contact is expected. Bob's number has no company match, so his Outlook entry names
            // it.
            Assert.Equal(new[] { "Bob Outlook" }, Find("5557654321", enterprise, new NewCallEvent()));
            // "101" matches only the extension set above.
            Assert.Equal(new[] { "Ann Company" }, Find("101", enterprise, new NewCallEvent()));
        }

        [Fact]
        public void OverlappingNumberSearchesShowTheirOwnNumber()
        {
            // Company contacts, each with its own business number.
            var enterprise = new List<ContactWrapper>();
            // Makes the broad search large, so it is still being handled when the narrow one is
            // started.
            for (int i = 0; i < 20000; i++)
            {
                ContactWrapper contact = new ContactWrapper("Person " + i, "Company", "p" + i) { IsEnterprise = true };
                // For i = 123 the number is "5550" + "00123" = "555000123", exactly the second
                // search. Every number starts with "5", so the first search matches all 20000.
                new PhoneWrapper(contact, PhoneType.Business, "5550" + i.ToString("D5"));
                enterprise.Add(contact);
            }
            // For each search as it is shown: the contacts that carry another search's number.
            var shown = new BlockingCollection<int>();
            // Counts the contacts whose OrderNumber differs from the search that produced the
            // list. If a list were shown under the wrong search, this count would be non-zero.
            cache.OnContactsFound += (search, param, contacts) => shown.Add(contacts.Count(c => c.OrderNumber != search));

            // Typed one key after the other: the first matches every contact, the second one.
            cache.FindContacts("5", enterprise, null);
            cache.FindContacts("555000123", enterprise, null);
            int last = -1;
            // Needs two results, and last keeps the second. If the two searches gave only one
            // result, the test fails on the time-out.
            Assert.True(shown.TryTake(out last, wait) && shown.TryTake(out last, wait), "searches did not finish");
            Assert.Equal(0, last);
        }
    }

    /// <summary>The add-in's Outlook contact cache over the stand-in Outlook, updated and searched as OutlookMod does.</summary>
    public class ContactCacheTests
    {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(20);

        [Fact]
        public void OutlookContactsAndExchangeUsersAreCollected()
        {
            // Each number ends with the index of the PhoneType its field must become.
            Outlook.ContactItem dana = new Outlook.ContactItem
            {
                FullName = "", Email1DisplayName = "Dana (dana@example.com)", IMAddress = " ", Email1Address = "Dana@Example.com",
                PrimaryTelephoneNumber = "555010000", BusinessTelephoneNumber = "555010001", MobileTelephoneNumber = "555010002",
                HomeTelephoneNumber = "555010003", Business2TelephoneNumber = "555010004", Home2TelephoneNumber = "555010005",
                OtherTelephoneNumber = "555010006", CallbackTelephoneNumber = "555010007", CarTelephoneNumber = "555010008",
                CompanyMainTelephoneNumber = "555010009", AssistantTelephoneNumber = "555010010", RadioTelephoneNumber = "555010011",
                TTYTDDTelephoneNumber = "555010012", BusinessFaxNumber = "555010013", HomeFaxNumber = "555010014", OtherFaxNumber = "555010015"
            };
            Outlook.MAPIFolder folder = new Outlook.MAPIFolder("Contacts");
            folder.Items.Add(dana);
            // A number made only of spaces is expected to give no phone at all.
            folder.Items.Add(new Outlook.ContactItem { FullName = "Bo Blank", MobileTelephoneNumber = "  " });
            folder.Items.Add(new Outlook.MailItem());   // not a contact
            Outlook.AddressList gal = new Outlook.AddressList("GAL", Outlook.OlAddressListType.olExchangeGlobalAddressList);
            Outlook.ExchangeUser carl = new Outlook.ExchangeUser { ID = "carl", Name = "Carl", PrimarySmtpAddress = "carl@example.com", BusinessTelephoneNumber = "5550100003" };
            gal.AddressEntries.Add(new Outlook.AddressEntry { ExchangeUser = carl });
            // The same user ID listed twice is expected only once among the results.
            gal.AddressEntries.Add(new Outlook.AddressEntry { ExchangeUser = carl });   // the same user twice
            // A remote user entry without a phone is still expected, as "GAL/Erin".
            gal.AddressEntries.Add(new Outlook.AddressEntry { AddressEntryUserType = Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry,
                ExchangeUser = new Outlook.ExchangeUser { ID = "erin", Name = "Erin" } });
            // Another kind of address list is not read.
            Outlook.AddressList other = new Outlook.AddressList("Other", Outlook.OlAddressListType.olExchangeContainer);
            other.AddressEntries.Add(new Outlook.AddressEntry { ExchangeUser = new Outlook.ExchangeUser { ID = "otto", Name = "Otto" } });
            Outlook.Application outlook = new Outlook.Application();
            // The Contacts list wraps folder. Only this list and the global list are expected to
            // be read.
            outlook.Session.AddressLists.Add(new Outlook.AddressList("Contacts", Outlook.OlAddressListType.olOutlookAddressList, folder));
            outlook.Session.AddressLists.Add(gal);
            outlook.Session.AddressLists.Add(other);

            using (UiThread ui = new UiThread())
            {
                var updated = new BlockingCollection<bool>();
                var found = new BlockingCollection<List<ContactWrapper>>();
                ContactCache cache = null;
                ui.Run(() =>
                {
                    // Created inside ui.Run. From here on, every call on cache goes through ui.Run
                    // as well.
                    cache = new ContactCache(ui, outlook);
                    // The empty search is started from OnUpdated, so it runs on contacts that have
                    // finished loading.
                    cache.OnUpdated += ok => { updated.Add(ok); cache.FindContacts(""); };
                    cache.OnContactsFound += (search, param, contacts) => found.Add(contacts);
                    cache.Update();
                });
                bool success;
                Assert.True(updated.TryTake(out success, wait), "no update");
                Assert.True(success);
                List<ContactWrapper> all;
                Assert.True(found.TryTake(out all, wait), "search did not finish");
                ui.Run(() => cache.Dispose());

                // Outlook folder contacts come before the GAL users, each part sorted by name.
                Assert.Equal(new[] { "Contacts/Bo Blank", "Contacts/Dana (dana@example.com)", "GAL/Carl", "GAL/Erin" }, all.Select(c => c.GroupName + "/" + c.Name));
                Assert.Empty(all[0].Phones);
                ContactWrapper d = all[1];
                // Dana has 16 numbered fields, and the test expects one phone for each of them.
                Assert.Equal(16, d.Phones.Count);
                // For example, "555010013".Substring(7) is "13", which must equal Dana's
                // BusinessFaxNumber type as an int.
                Assert.All(d.Phones.Values, phone => Assert.Equal((int)phone.Type, int.Parse(phone.Number.Substring(7))));
                Assert.Equal("dana@example.com", d.LyncAddress);
                Assert.Equal("carl@example.com", all[2].LyncAddress);
                // The Exchange users are expected to carry IsOutlookContact too.
                Assert.True(all.All(c => c.IsOutlookContact));
            }
        }

        [Fact]
        public void OverlappingNumberSearchesShowTheirOwnNumber()
        {
            Outlook.MAPIFolder folder = new Outlook.MAPIFolder("Contacts");
            for (int i = 0; i < 20000; i++)
            {
                folder.Items.Add(new Outlook.ContactItem { FullName = "Name " + i, BusinessTelephoneNumber = "5550" + i.ToString("D5") });
            }
            Outlook.Application outlook = new Outlook.Application();
            outlook.Session.AddressLists.Add(new Outlook.AddressList("Contacts", Outlook.OlAddressListType.olOutlookAddressList, folder));
            using (UiThread ui = new UiThread())
            {
                var updated = new BlockingCollection<bool>();
                // For each search as it is shown: the contacts that carry another search's number.
                var shown = new BlockingCollection<int>();
                ContactCache cache = null;
                ui.Run(() =>
                {
                    cache = new ContactCache(ui, outlook);
                    cache.OnUpdated += ok => updated.Add(ok);
                    cache.OnContactsFound += (search, param, contacts) => shown.Add(contacts.Count(c => c.OrderNumber != search));
                    cache.Update();
                });
                bool success;
                Assert.True(updated.TryTake(out success, wait), "no update");
                // Typed one key after the other: the first matches every contact, the second one.
                ui.Run(() => { cache.FindContacts("5"); cache.FindContacts("555000123"); });
                int last = -1;
                Assert.True(shown.TryTake(out last, wait) && shown.TryTake(out last, wait), "searches did not finish");
                ui.Run(() => cache.Dispose());
                // Checked after Dispose so the cache is released even if this assertion fails.
                Assert.Equal(0, last);
            }
        }
    }
}
