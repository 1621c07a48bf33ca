/*
 * Declares observable collections of PhoneState and NewCallEvent items, adding no members beyond
 * ObservableCollection.
 */
using NLog;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace CSPhone.Model
{
    public class PhoneStates : System.Collections.ObjectModel.ObservableCollection<PhoneState>
    {
    }

    public class Calls : System.Collections.ObjectModel.ObservableCollection<NewCallEvent>
    {
    }
}
