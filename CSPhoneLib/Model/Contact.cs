/*
 * Holds a name and a phone number, both fixed once the constructor has run.
 */
namespace CSPhone.Model
{
	public class Contact
	{
		public readonly string name;
		public readonly string phone;
		
		public Contact (string name, string phone)
		{
			this.name = name;
			this.phone = phone;
		}
	}
}
