/*
 * Two windows keep a PC's license requests and activations as values under one HKCU registry
 * subkey. RegistrationWindow builds a slash-separated request from the machine GUID, e-mail,
 * license type, VIN, DME version and full name. It encrypts the request with HashingAlg using the
 * narp key, stores it as GUID, and passes a URL-safe copy to a PayPal checkout link. On opening,
 * it can archive an existing GUID/License pair into Requests and Licenses subkeys.
 * RemapLicenseRequest stores an encrypted remap request as OptionX when paying, and accepts a
 * pasted activation whose decrypted fields must match the loaded vehicle before storing it as
 * OptionY. Both windows read GlobalVIN, GlobalDMEVersion and related entries from
 * Application.Current.Properties, which must already be set or ToString throws.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Net.Mail;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
namespace MSS65_Binary_Modification_Tool
{
    /// <summary>
    /// Interaction logic for RegistrationWindow.xaml
    /// </summary>
    public partial class RegistrationWindow : Window
    {
        /// <summary>
        /// GenerateButton_Click sets GlobalDMEVersion, PayPalURL, LicenseType, EncryptedRequest and
        /// urlsafestring. The pay, copy and save handlers read them later, so those handlers rely
        /// on generation having run first.
        /// </summary>
        public string GlobalDMEVersion, GlobalTransmission, MachineGUID, EncryptedRequest,  PayPalURL, ExistingActivation, GetRegKey, urlsafestring, LicenseType;

        //E-Mail validation
        public bool IsValidEmail(string email)
        {
            // MailAddress throws on malformed, empty or null input, so the catch below turns every
            // such case into false.
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Key for both EncryptRijndael in GenerateButton_Click and DecryptRijndael in the
        /// constructor. If it changes, requests already stored as GUID can no longer be decrypted
        /// for archiving.
        /// </summary>
        public readonly string narp = "XTNDpdarsrJsuXAKtUgvQ5UgcGbNMtGnHBv8wVfemfYJN4Tp8P3nr9davHkfEmq5cjjtZFqwGyu6sqmpkGtKSaxNrkWHYvc6xZVByAqT9mmgRpPsfcEmQQaZrpbg4YgE7k6yJhd23tQ3VqSeBtKXXG4KqS2mFrnwyK3dB22EELk2PbBafdBJcn5QTHTF8wCP7y5EKUXcHv36BcB9Ljkc3FBMG4fuVGVx4TaUAmMTEYwqKd4eCYM7m7Lqgk9feYne";
        public RegistrationWindow()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            string ExistingRequest = String.Empty;

            //Read if current PC already has a license request stored.
            RegistryKey sk1 = null;
            RegistryKey sk2 = null;
            // HKCU is opened in the registry view that matches the OS bitness, so reads and the
            // writes below use the same place.
            if (Environment.Is64BitOperatingSystem)
            {
                sk1 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                
            }
            else
            {
                sk1 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                
            }
            // OpenSubKey returns null when the subkey is absent, and GetValue returns null when
            // GUID is absent. Either case surfaces as a NullReferenceException on the next call.
            try
            {
                sk1 = sk1.OpenSubKey(@"Software\\DorteFen\\MSS65Tool\\");
                ExistingRequest = sk1.GetValue("GUID").ToString();
            }
            catch (System.NullReferenceException)
            {
                // A null sk1 now means "no stored request" and skips the prompt below, even when
                // the subkey exists without a GUID value.
                sk1 = null;
            }
            if (sk1 != null)
            {
                MessageBoxResult answer = MessageBox.Show("Do you want to backup your existing license and proceed with a new license request? If so, please click 'Yes'." +
                    Environment.NewLine + Environment.NewLine +
                    "If you just want to copy your existing license request key to the clipboard click 'No'." , "Existing license detected!", MessageBoxButton.YesNoCancel);
                {
                    // Yes archives the old request and license, No copies the old request to the
                    // clipboard, and Cancel closes the window.
                    switch (answer)
                    {
                        case MessageBoxResult.Cancel:
                            this.Close();
                            break;
                        case MessageBoxResult.Yes:
                            RegistryKey sk2RootKey = null;
                            if (Environment.Is64BitOperatingSystem)
                            {
                                sk2RootKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                            }
                            else
                            {
                                sk2RootKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                            }
                            try
                            {
                                sk1 = Registry.CurrentUser.CreateSubKey(@"Software\DorteFen\MSS65Tool\Licenses");
                                sk2 = Registry.CurrentUser.CreateSubKey(@"Software\DorteFen\MSS65Tool\Requests");

                                //Open Details (old guid and license)
                                sk2RootKey = sk2RootKey.OpenSubKey(@"Software\\DorteFen\\MSS65Tool\\");
                                // The request layout is MachineGUID/email/type/VIN/DME/name (see
                                // GenerateButton_Click), so values[4] is the DME version. The
                                // archive names are built from it, such as GUID_ plus that
                                // version. A second archive for the same DME version overwrites
                                // the first.
                                var values = HashingAlg.DecryptRijndael(ExistingRequest, narp).Split('/');

                                //Read the existing activation

                                ExistingActivation = sk2RootKey.GetValue("License").ToString();
                                sk2.SetValue("GUID_" + values[4], ExistingRequest);
                                sk1.SetValue("License_" + values[4], ExistingActivation); //Add new Key
                                
                                //Remove Registry Details
                                RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\DorteFen\MSS65Tool", true);
                                // The deletes come only after both copies succeed, so a failure
                                // before this point never loses the original values. Once GUID is
                                // gone, the next opening shows no prompt.
                                rk.DeleteValue("GUID");
                                rk.DeleteValue("License");
                            }
                            catch
                            { 
                            }

                            
                            break;

                        case MessageBoxResult.No:
                            try
                            {
                            // The confirmation appears before the copy is attempted.
                            MessageBox.Show("Your existing license request has been copied to your clipboard");
                            Clipboard.SetText(ExistingRequest);
                            this.Close();
                            }
                            catch
                            {
                            MessageBox.Show("Unable to access the clipboard, are you running as Administrator?");
                            Clipboard.SetText(ExistingRequest);
                            this.Close();
                            }
                            break;

                        default:
                            Console.WriteLine("Default case");
                            break;
                    }
                }
            }
            //Check GlobalDMEVersion is not empty!
            if (Application.Current.Properties["GlobalDMEVersion"].ToString() != "")
            {
                string GrabDMEVersion = Application.Current.Properties["GlobalDMEVersion"].ToString();
                string GrabVIN = Application.Current.Properties["GlobalVIN"].ToString();
                //Pull correct values stored from decoding function, 
                RegDMEVersionBox.Text = GrabDMEVersion;
                VINBox.Text = GrabVIN;
                LicenseTypeCombo.IsEnabled = true;
                //Ksuite Version Detected, Change licence options.
                if (GrabVIN == "Not Applicable")
                {
                    LicenseTypeCombo.SelectedIndex = 1;
                    LicenseTypeCombo.IsEnabled = false;
                }

            }
            else
            {
                RegDMEVersionBox.Text = "No binary loaded";
                GenerateButton.IsEnabled = false;
                LicenseTypeCombo.IsEnabled = false;
            }

            //Read the machine GUID used to tie the request to this PC.
            MachineGUID = string.Empty;
            RegistryKey MachineGuidRegKey = null;
            if (Environment.Is64BitOperatingSystem)
            {
                MachineGuidRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                
            }
            else
            {
                MachineGuidRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                
            }
            try
            {
                MachineGuidRegKey = MachineGuidRegKey.OpenSubKey(@"Software\\Microsoft\\Cryptography\\");
                MachineGUID = MachineGuidRegKey.GetValue("MachineGuid").ToString();
            }
            catch (System.NullReferenceException)
            {
            }
        }
        //Reg Generator; 
        public void GenerateButton_Click(object sender, RoutedEventArgs e)
        {



            // Checked again because other handlers can enable the button before the e-mail is
            // confirmed. Clearing the combo forces the user to pick the type again.
            if (!IsValidEmail(EmailAddressBox.Text))
            {
                MessageBox.Show("Please enter a valid e-mail address!");
                LicenseTypeCombo.Text = "";
                return;
            }
            //Create License String

            string license = "";

            CopySerialButton.IsEnabled = true;

            GlobalDMEVersion = Application.Current.Properties["GlobalDMEVersion"].ToString();
            string GlobalVIN = Application.Current.Properties["GlobalVIN"].ToString(); //Bring in from Binary VIN 
            // These are two independent checks. If the combo text matches neither, LicenseType and
            // PayPalURL keep their earlier values (null on first use, which concatenates as empty)
            // and BuyButton is not enabled.
            if (LicenseTypeCombo.Text == "Single Vehicle Version")
            {
                LicenseLabel.Content = "Single Vehicle License - £75";
                PayPalURL = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_SINGLE_VIN_BUTTON_ID"; //Get this from PayPal
                BuyButton.IsEnabled = true;
                LicenseType = "SingleVIN";
            }

            if (LicenseTypeCombo.Text == "Unlimited Vehicle Version")
            {
                LicenseLabel.Content = "Unlimited Vehicle License - £400";
                PayPalURL = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_MULTI_VIN_BUTTON_ID"; //Get this from PayPal
                BuyButton.IsEnabled = true; //Enable both buttons.
                LicenseType = "MultiVIN";
            }
            license = MachineGUID + "/" + EmailAddressBox.Text + "/" + LicenseType + "/" + GlobalVIN + "/" + GlobalDMEVersion + "/" + RegFullNameBox.Text; //Build License String

            // The encrypted text is later checked with IsBase64String on the remap path, which
            // implies the Base64 characters '+' and '/'.
            EncryptedRequest = HashingAlg.EncryptRijndael(license, narp); //Encrypt license string

            //Make the encrypted string safe for use in the PayPal URL
            urlsafestring = EncryptedRequest.Replace('+', '-').Replace('/', '_');

            // CreateSubKey opens the key or creates it. SetValue then replaces any earlier GUID,
            // which the constructor's Yes branch would otherwise have archived.
            RegistryKey srkGuid = Registry.CurrentUser.CreateSubKey(@"Software\DorteFen\MSS65Tool");

            //Write license string to machine's registry
            srkGuid.SetValue("GUID", EncryptedRequest);
            
            srkGuid.Close();
            // Disabling generation keeps the stored GUID and the displayed request in step until
            // the window is reopened.
            GenerateButton.IsEnabled = false; //Disable button after Generation
            SaveRequest.IsEnabled = true; //Enable Save Button for Saving Text File
        }
        //For copying license to clipboard
        private void CopyKeyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the unmodified encrypted request, the same text stored in the registry.
                Clipboard.SetText(EncryptedRequest);
                MessageBox.Show("Key copied to clipboard OK");
                GenerateButton.IsEnabled = false; //Disable button after copy
            }
            catch
            {
                MessageBox.Show("Unable to access clipboard, are you running as Administator?");
            }
        }

        //Button might have been enabled before E-Mail confirmation. Disable Button and disable generate in case mail field lost focus
        private void LicenseTypeCombo_TextChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs on each license type selection. An invalid e-mail disables both buttons. A
            // valid one enables generation but keeps copy disabled until a new request exists.
            if (!IsValidEmail(EmailAddressBox.Text))
            {
                MessageBox.Show("Please enter a valid e-mail address!");
                LicenseTypeCombo.Text = "";
                GenerateButton.IsEnabled = false;
                CopySerialButton.IsEnabled = false;
                return;
            }

            GenerateButton.IsEnabled = true;
            CopySerialButton.IsEnabled = false;
        }

        /// <summary>
        /// Uses PayPalURL and urlsafestring from GenerateButton_Click. The custom parameter carries
        /// the encrypted request and os0 carries the DME version.
        /// </summary>
        private void PayButton_Click(object sender, RoutedEventArgs e)
        {
            //Pass License String to Paypal as an order call.
            Process.Start(PayPalURL + "&custom=" + urlsafestring + "&os0=" + GlobalDMEVersion);
            MessageBox.Show("Your license activation key is generated automatically and e-mailed to the address you paid with, this process usually takes less than 15 minutes. \r\n\r\nIf you haven't received your key after this time, please check your junk / spam. \r\n\r\nIf you still haven't received your key, please drop me us an e-mail and we will re-forward your key.");
        }
        public void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clears the placeholder text on first focus, then detaches itself, so later focus
            // changes keep what the user typed.
            var emailtextbox = (TextBox)sender;
            emailtextbox.Text = string.Empty;
            emailtextbox.GotFocus -= new RoutedEventHandler(TextBox_GotFocus);

        }
        private void SaveRequest_Click(object sender, RoutedEventArgs e)
        {
            // Overwrites any existing LicenseRequest.txt on the Desktop. The button is enabled
            // only after generation, so EncryptedRequest is set by then.
            File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\LicenseRequest.txt", EncryptedRequest);
            MessageBox.Show(@"A text file called 'LicenseRequest.txt' containing your license request string has been saved to your Desktop, please e-mail this to 'licensing@tooling.example' if requested");

        }

        private void EmailAddressBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The result is computed once, so a single focus loss shows at most one message.
            var emailIsValid = IsValidEmail(EmailAddressBox.Text); //avoid double pop up if blah @ blah doesnt exist link
            if (!emailIsValid)
            {
                MessageBox.Show("Please enter a valid e-mail address!");
                LicenseTypeCombo.Text = "";
            }
            //Check if user has already selected a package, don't have an variable for type because we flipflop
            if (LicenseTypeCombo.Text == "Single Vehicle Version")
            {
                if (emailIsValid) //only execute once if copied correctly
                {
                    GenerateButton.IsEnabled = true;
                }
            }
            //Check if user has already selected a package, don't have an variable for type because we flipflop
            if (LicenseTypeCombo.Text == "Unlimited Vehicle Version")
            {
                if (emailIsValid) //only execute once if copied correctly
                {
                    GenerateButton.IsEnabled = true;
                }
            }

        }

    }



    /// <summary>
    /// Interaction logic for RemapLicenseRequest
    /// </summary>
    public partial class RemapLicenseRequest : Window
    {
        /// <summary>
        /// PayPal checkout link for remaps. The encrypted request and VIN are appended to it in
        /// RemapPayButton_Click.
        /// </summary>
        public string PayPalURL = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_REMAP_BUTTON_ID"; //Get this URL from PayPal
        public string OptionXKey, OptionYKey, CheckforOptionXKey, CheckforOptionYKey;
        public RemapLicenseRequest()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen; //So pops up window pops up in the middle of screen
            // Buying stays available no matter which stored values are found below.
            BuyButton.IsEnabled = true; //Enabling buy button here for remaps, if binary hasn't been encrypted, then this shouldn't be here.
            //First Check if Option X is already on machine with detected VIN.
            RegistryKey rkCheckForOptionX = null;
            if (Environment.Is64BitOperatingSystem)
            {
                rkCheckForOptionX = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            }
            else
            {
                rkCheckForOptionX = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }
            // Uses the same null-to-NullReferenceException pattern as RegistrationWindow: a
            // missing subkey or a missing OptionX value both leave CheckforOptionXKey null.
            try
            {
                rkCheckForOptionX = rkCheckForOptionX.OpenSubKey(@"Software\\DorteFen\\MSS65Tool\\");
                CheckforOptionXKey = rkCheckForOptionX.GetValue("OptionX").ToString();

            }
            catch (NullReferenceException)
            {
                CheckforOptionXKey = null;
            }
            //Option X has been detected on this system, check that remap is for same car
            if (CheckforOptionXKey != null)
            {
                // Decrypts with the same key RemapPayButton_Click uses to encrypt OptionX.
                string environtVIN = HashingAlg.DecryptRijndael(CheckforOptionXKey, "YOUR_REMAP_REQUEST_KEY");
                Regex.Replace(environtVIN, "-", "");
            }
            //Check if Option Y has already been added, and the full activation has been added the registry. Insert into Activation box.
            RegistryKey rkCheckforOptionY = null;
            if (Environment.Is64BitOperatingSystem)
            {
                rkCheckforOptionY = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            }
            else
            {
                rkCheckforOptionY = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }
            // If OptionY is missing, the catch opens the activation box for input. If it is
            // present, the block below shows the stored key read-only, so a PC activates a remap
            // once.
            try
            {
                rkCheckforOptionY = rkCheckforOptionY.OpenSubKey(@"Software\\DorteFen\\MSS65Tool\\");
                CheckforOptionYKey = rkCheckforOptionY.GetValue("OptionY").ToString();
            }
            catch (NullReferenceException)
            {
                CheckforOptionYKey = null;
                ActivationBox.IsReadOnly = false;
                ActivationButton.IsEnabled = true;
                ActivationBox.IsEnabled = true;
            }
            //Option Y has been detected on this system, check that option is for the same car
            if (CheckforOptionYKey != null)
            {
                ActivationBox.IsReadOnly = true;
                ActivationButton.IsEnabled = false;
                ActivationBox.IsEnabled = false;
                ActivationBox.Text = CheckforOptionYKey;
            }
        }
        private void RemapPayButton_Click(object sender, RoutedEventArgs e)
        {
            //Build license.
            var license = Application.Current.Properties["GlobalMachineID"].ToString() + "/" + Application.Current.Properties["GlobalVIN"].ToString() + "/" + Application.Current.Properties["GlobalDMEVersion"].ToString() + "/" + DateTime.Now.ToString("dddd-dd-MMMM-yyyy") + "/" + Application.Current.Properties["GlobalRegion"].ToString();
            // This local has the same name as the OptionXKey field and hides it, so the field is
            // not set here.
            var OptionXKey = HashingAlg.EncryptRijndael(license, "YOUR_REMAP_REQUEST_KEY");

            //Make the encrypted string safe for use in the PayPal URL
            string urlsafestring = OptionXKey.Replace('+', '-').Replace('/', '_');

            Process.Start(PayPalURL + "&custom=" + urlsafestring + "&os0=" + Application.Current.Properties["GlobalVIN"].ToString());

            //Write Option X to registry.
            RegistryKey rkOptionX = Registry.CurrentUser.CreateSubKey(@"Software\\DorteFen\\MSS65Tool\\");
            rkOptionX.SetValue("OptionX", OptionXKey);
            rkOptionX.Close();
        }
        public void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var ActivationEntry = (TextBox)sender;
            ActivationEntry.Text = string.Empty;
            ActivationEntry.GotFocus -= new RoutedEventHandler(TextBox_GotFocus);

        }

        private void ActivationButton_Click(object sender, RoutedEventArgs e)
        {
            // Only spaces are removed, so a key pasted with gaps still passes. Empty or non-Base64
            // input is rejected before any decryption.
            string TransactionKey = Regex.Replace(ActivationBox.Text, " ", ""); //Remove all spaces
            if (TransactionKey != "" && HashingAlg.IsBase64String(TransactionKey))
            {
                //Writes the registry key if details are correct
                var License = HashingAlg.DecryptRijndael(TransactionKey, "YOUR_REMAP_ACTIVATION_KEY");
                string[] catchThis = License.Split('/');
                var validForVin = catchThis[3];
                var decryptedGlobalValue = catchThis[0];
                var licenseForDMEVersion = catchThis[2];
                var licenseRegion = catchThis[4];
                // All four checks must pass. For example, a key with the right VIN but a different
                // region or DME version is refused.
                if (validForVin == Application.Current.Properties["GlobalVIN"].ToString() && decryptedGlobalValue == "RemapLicenseOK" && licenseRegion == Application.Current.Properties["GlobalRegion"].ToString() && licenseForDMEVersion == Application.Current.Properties["GlobalDMEVersion"].ToString())
                {
                    //valid for vehicle, write registry key.
                    RegistryKey rkOptionY = Registry.CurrentUser.CreateSubKey(@"Software\\DorteFen\\MSS65Tool\\");
                    // Stores the raw pasted key without spaces. On the next opening, the
                    // constructor finds OptionY and locks the activation box.
                    rkOptionY.SetValue("OptionY", TransactionKey);
                    rkOptionY.Close();
                    ActivationBox.IsReadOnly = true;
                    ActivationBox.IsEnabled = false;
                    ActivationButton.IsEnabled = false;
                    BuyButton.IsEnabled = false;
                    MessageBox.Show("Remap Licensed OK! The Application will now restart!");
                    // WinForms Restart starts a new instance, then the WPF shutdown ends this one
                    // so the new license state is read on start.
                    System.Windows.Forms.Application.Restart();
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    MessageBox.Show("Your activation key doesn't seem right! Are you sure it's for this Transaction ID and / or vehicle?");
                }
            }
            else
            {
                MessageBox.Show("Not a valid activation key");
            }
        }
    }
}
