// Stands in for Add-in Express's AddinExpress.OL.ADXOlFormsManager, the manager of forms embedded in
// Outlook's windows; the add-in declares one and gives it no forms, so there is nothing to manage.
using System.ComponentModel;
using AddinExpress.MSO;

namespace AddinExpress.OL
{
    public class ADXOlFormsManager : Component
    {
        public ADXOlFormsManager(IContainer container)
        {
            container.Add(this);
        }

        public void SetOwner(ADXAddinModule owner)
        {
        }
    }
}
