/*
 * Shows one serialized customer record. When the window loads, Data is deserialized into a
 * customer model, and its MVANr, Kontonr, name, address, phone, mobile, fax, email, comment and
 * contact name are copied into text boxes. Data must therefore be set before the window is shown.
 */
using System.Windows;
using System.Windows.Controls;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Import.Data;

namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Interaction logic for ImportCustomerDetailsWindow.xaml
    /// </summary>
    public partial class ImportCustomerDetailsWindow : Window
    {
        public string Data { get; set; }

        public ImportCustomerDetailsWindow()
        {
            InitializeComponent();
        }
      
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // There is no try/catch, so an exception while reading Data escapes the Loaded
            // handler. A missing address, phone, mobile, fax, email or contact object simply
            // leaves its boxes empty.
            CustomerModel oItem = StringsSerializationMethods.DeserializeFromString<CustomerModel>(Data);
            this.tbMvanr.Text = oItem.MVANr;
            this.tbKundeNr.Text = oItem.Kontonr.ToString();
            this.tbKundenavn.Text = oItem.Name;
            this.tbAddress1.Text = oItem.AddressObject?.Address;
            this.tbAddress2.Text = oItem.AddressObject?.Address2;
            this.tbPostalCode.Text = oItem.AddressObject?.Postal_code;
            this.tbCity.Text = oItem.AddressObject?.City;
            this.tbPhone.Text = oItem.PhoneObject?.Phone;
            this.tbMobil.Text = oItem.MobileObject?.Phone;
            this.tbFax.Text = oItem.FaxObject?.Phone;
            this.tbEmail.Text = oItem.Email?.mailadr;
            this.tbKommentar.Text = oItem.Kommentar;
            // Only the contact's name is shown in the Contact box.
            this.tbContact.Text = oItem.ContactObject?.Name;
        }
    }
}
