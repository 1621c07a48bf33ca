using System.Xml.Serialization;

namespace CSPhoneLib.Model
{
    /// <summary>
    /// Order sets the numeric values, and the XML serializer writes member names, so renaming a
    /// member changes serialized data.
    /// </summary>
    public enum PhoneType
    {
        //http://msdn.microsoft.com/en-us/library/office/aa563301(v=exchg.80).aspx
        Primary,        //a primary phone number. This phone number should be listed first in the item's phone numbers.
        Business,       //a business phone number.
        Mobile,         //a mobile phone number.
        Home,           //a home phone number.
        Business2,      //a second business phone number.
        Home2,          //a second home phone number.
        Other,          //a phone number that is not one of the predefined types.
        Callback,       //a callback phone number.
        Car,            //a car phone number.
        CompanyMain,    //a company's main phone number.
        Assistant,      //an assistant phone number.
        Radio,          //a radio phone number.
        //http://msdn.microsoft.com/en-us/library/exchange/ff564704%28v=exchg.140%29.aspx
        TTY_DDT,        //A telecommunications device for the hearing-impaired
        //http://msdn.microsoft.com/en-us/library/office/aa566743(v=exchg.80).aspx
        BusinessFax,    //a business fax phone number.
        HomeFax,        //a home fax phone number.
        OtherFax        //an other fax phone number.
    }
}
