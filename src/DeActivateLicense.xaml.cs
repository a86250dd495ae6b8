/*
 * Manages the tool's licence entries under the current user's registry key. One active pair of
 * values, GUID (an encrypted request) and License, sits at the root, and further pairs are kept
 * per version as GUID_<version> in a Requests subkey and License_<version> in a Licenses subkey.
 * The constructor decodes the active GUID to show its type and version, moves any suffixed values
 * left at the root into the subkeys, and fills the combo box with the stored versions. The buttons
 * then copy the active pair into storage, delete it, or swap it with a stored version. Removing
 * and switching end by restarting the application, so the new window reads everything from the
 * registry again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using MSS65_Binary_Modification_Tool;
using Forms = System.Windows.Forms;

namespace MSS65_Binary_Modification_Tool
{
    public partial class DeActivateLicense

    {

        /// <summary>
        /// Set by the constructor: false when the root GUID value could not be read. Together with
        /// LicActFoundInReg it decides whether the status shows Licensed.
        /// </summary>
        public bool LicReqFoundInReg = true;
        /// <summary>
        /// Set by the constructor: false when the root License value could not be read.
        /// </summary>
        public bool LicActFoundInReg = true;

        public string[] decodedvals;

        public string tempdecode;

        public string heh;

        public string heh2;

        public string MachineIDReq;

        public string MachineIDAct;

        public string LicenseTypeReq;

        public string LicenseTypeAct;

        public string BinaryVerReq;

        public string BinaryVerAct;

        public string GUIDKey;

        public string CheckforReq;

        /// <summary>
        /// License value read at startup. It stays null when missing, which is how
        /// SwitchButton_Click tells whether there is an active licence to store away first.
        /// </summary>
        public string CheckforLic;

        public string GetRegKey;

        /// <summary>
        /// Encrypted GUID value read from the root at startup. It stays empty when the read fails,
        /// and it is the value that Backup and Switch write into Requests.
        /// </summary>
        public string CheckforGUID;

        public string CheckforExistingActivation;

        /// <summary>
        /// Number of stored requests, counted again each time the Requests subkey is read.
        /// </summary>
        public int tempcount;

        public string BackupLicense;

        public string BackupRequest;

        /// <summary>
        /// Copies the active pair into storage under the version shown in VersionBox; for example,
        /// version 2.0 gives License_2.0 and GUID_2.0. The root values stay in place, and an
        /// existing entry for the same version is overwritten. The constructor disables this button
        /// when either root value is missing.
        /// </summary>
        private void BackupButton_Click(object sender, RoutedEventArgs e)

        {

            // CreateSubKey also opens a subkey that already exists, so repeated backups work.
            RegistryKey licensesubkey = Registry.CurrentUser.CreateSubKey("Software\\DorteFen\\MSS65Tool\\Licenses");

            RegistryKey requestsubkey = Registry.CurrentUser.CreateSubKey("Software\\DorteFen\\MSS65Tool\\Requests");

            requestsubkey.SetValue("GUID_" + VersionBox.Text, CheckforGUID);

            licensesubkey.SetValue("License_" + VersionBox.Text, CheckforLic);

            licensesubkey.Close(); requestsubkey.Close();

            System.Windows.MessageBox.Show("Licenses backed up OK!");

        }

        /// <summary>
        /// Deletes only the active root pair; stored versions are kept.
        /// </summary>
        private void RemoveButton_Click(object sender, RoutedEventArgs e)

        {

            try

            {

                RegistryKey softwaresubkey = Registry.CurrentUser.OpenSubKey("Software\\DorteFen\\MSS65Tool\\", true);

                // DeleteValue throws when the value is absent, which lands in the catch below. If
                // GUID exists but License does not, GUID is already deleted by the time the
                // message shows.
                softwaresubkey.DeleteValue("GUID");

                softwaresubkey.DeleteValue("License");

                System.Windows.MessageBox.Show("Licenses deleted OK! The application will now restart!");

                // Restart starts a new instance and Shutdown closes this WPF one, so the new
                // window reads the registry afresh.
                Forms.Application.Restart();

                System.Windows.Application.Current.Shutdown();
            }

            catch

            {

                System.Windows.MessageBox.Show("Unable to remove license, perhaps you've already removed it?!");

            }

        }

        private void SwitchButton_Click(object sender, RoutedEventArgs e)

        {

            // The first stored license is selected when the window opens, so SelectedItem is null
            // only when no license is stored; the cast then gives null and the next line throws.
            MyComboClass selectedLicense = (MyComboClass)LicenseListCombo.SelectedItem;

            // The version text shown in the combo, which matches the suffix of the stored value
            // names.
            string selectedVersion = selectedLicense.MyDesc;

            // Set up the key to save values into the licenses and the requests spot in the registry

            Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\DorteFen\\MSS65Tool\\");

            RegistryKey licensesubkey = Registry.CurrentUser.CreateSubKey("Software\\DorteFen\\MSS65Tool\\Licenses");

            RegistryKey requestsubkey = Registry.CurrentUser.CreateSubKey("Software\\DorteFen\\MSS65Tool\\Requests");

            // Only an active licence read at startup is parked. It is saved under its own version
            // and the root pair is removed, so the selected pair can take its place without the
            // old one being lost.
            if (CheckforLic != null)

            {

                // Save license out to its proper spot first

                licensesubkey.SetValue("License_" + VersionBox.Text, CheckforLic);

                requestsubkey.SetValue("GUID_" + VersionBox.Text, CheckforGUID);

                licensesubkey.Close(); requestsubkey.Close();

                RegistryKey deletesubkey = Registry.CurrentUser.OpenSubKey("Software\\DorteFen\\MSS65Tool\\", true);

                deletesubkey.DeleteValue("GUID");

                deletesubkey.DeleteValue("License");

                deletesubkey.Close();

            }

            // Set up the key to transfer license into

            RegistryKey newsoftwaresubkey = Registry.CurrentUser.CreateSubKey("Software\\DorteFen\\MSS65Tool\\");

            // Each tuple holds the position, the version with its prefix stripped, and the stored
            // value.
            var licenses = new List<Tuple<int, string, string>>();

            var requests = new List<Tuple<int, string, string>>();

            // Get the values out of the reqeusts/licenses folder

            Dictionary<string, object> Licensekeyvalueset;

            try

            {

                using (RegistryKey Licensekey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DorteFen\MSS65Tool\Licenses"))

                {

                    // Substring(8) drops the "License_" prefix, so License_1.4 becomes key 1.4. A
                    // name shorter than eight characters, or two names with equal text after the
                    // eighth character, makes this throw, and the empty catch then leaves the list
                    // empty.
                    Licensekeyvalueset = Licensekey.GetValueNames().
                    ToDictionary(name => name.Substring(8), Licensekey.GetValue);

                }

                int i = 0;

                foreach (KeyValuePair<string, object> kvp in Licensekeyvalueset)

                {

                    licenses.Add(new Tuple<int, string, string>(i, kvp.Key.ToString(), kvp.Value.ToString()));

                    i++;

                }

            }

            catch

            {

            }

            try

            {

                using (RegistryKey requestkey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DorteFen\MSS65Tool\Requests"))

                {

                    // Substring(5) strips the "GUID_" prefix in the same way.
                    Licensekeyvalueset = requestkey.GetValueNames().

                    ToDictionary(name => name.Substring(5), requestkey.GetValue);

                    tempcount = Licensekeyvalueset.Count();
                }

                int i = 0;

                foreach (KeyValuePair<string, object> kvp in Licensekeyvalueset)

                {

                    requests.Add(new Tuple<int, string, string>(i, kvp.Key.ToString(), kvp.Value.ToString()));

                    i++;

                }
            }

            catch

            {

            }

            // The stores are read after the active pair was parked, so choosing the version that
            // was already active moves it straight back. For example, with 2.0 active and 1.0
            // selected, 2.0 is stored, GUID_1.0 becomes the root GUID and is deleted from
            // Requests.
            foreach (var item in requests)

            {

                if (item.Item2.Equals(selectedVersion))

                {

                    newsoftwaresubkey.SetValue("GUID", item.Item3);

                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\DorteFen\\MSS65Tool\\Requests", true).DeleteValue("GUID_" + item.Item2);

                }

            }

            // The matching licence becomes the root License value and its stored copy is removed.
            // If the selected version has a licence but no request, only License is written at the
            // root.
            foreach (var item in licenses)

            {

                if (item.Item2.Equals(selectedVersion))

                {

                    newsoftwaresubkey.SetValue("License", item.Item3);

                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\DorteFen\\MSS65Tool\\Licenses", true).DeleteValue("License_" + item.Item2);

                    VersionBox.Text = item.Item2;

                }
            }

            MessageBox.Show("License Switched OK, the application will now restart!");

            Forms.Application.Restart();

            System.Windows.Application.Current.Shutdown();
        }

        public class MyComboClass
        {
            /// <summary>
            /// Version text shown in the combo through DisplayMemberPath.
            /// </summary>
            public string MyDesc { get; set; }
            /// <summary>
            /// Position of the entry as a decimal string, used as the combo's SelectedValue.
            /// </summary>
            public string MyHex { get; set; }

            public MyComboClass(string desc, string hex)
            {
                MyDesc = desc;
                MyHex = hex;
            }
        }

        public class licenseswitcher
        {

        }
    }

    public partial class DeActivateLicense : System.Windows.Window
    {
        /// <summary>
        /// Passphrase given to HashingAlg.DecryptRijndael to decode the GUID value read at startup.
        /// </summary>
        public readonly string narp = "XTNDpdarsrJsuXAKtUgvQ5UgcGbNMtGnHBv8wVfemfYJN4Tp8P3nr9davHkfEmq5cjjtZFqwGyu6sqmpkGtKSaxNrkWHYvc6xZVByAqT9mmgRpPsfcEmQQaZrpbg4YgE7k6yJhd23tQ3VqSeBtKXXG4KqS2mFrnwyK3dB22EELk2PbBafdBJcn5QTHTF8wCP7y5EKUXcHv36BcB9Ljkc3FBMG4fuVGVx4TaUAmMTEYwqKd4eCYM7m7Lqgk9feYne";

        /// <summary>
        /// Fills the status boxes from the root pair, then tidies the stored entries and lists
        /// them. Each read that fails in a handled way leaves the N/A or Unlicensed text set before
        /// it.
        /// </summary>
        public DeActivateLicense()
        {

            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            List<Tuple<int, string, string>> licensecollection = new List<Tuple<int, string, string>>();

            List<Tuple<int, string, string>> requestcollection = new List<Tuple<int, string, string>>();

            //**************************************************************************************//
            // First read out in the license information                                            //
            //**************************************************************************************//
            // Set those textboxes that show license status to N/A
            StatusBox.Text = "N/A";

            GeneratedBox.Text = "N/A";

            TypeBox.Text = "N/A";

            VersionBox.Text = "N/A";
            // Registry Key   
            CheckforGUID = string.Empty;
            // Make sure we open the correct registry view based on the operating system (64 or 32 bit)
            RegistryKey regkey = null;
            // The view is chosen to match the OS bitness; the Licenses and Requests code further
            // down uses Registry.CurrentUser directly.
            if (Environment.Is64BitOperatingSystem)
            {
                regkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                regkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32);
            }
            try
            {
                // If the tool key is missing, regkey becomes null and the next line throws
                // NullReferenceException, handled below. A missing GUID value does the same,
                // because GetValue returns null.
                regkey = regkey.OpenSubKey(@"Software\\DorteFen\\MSS65Tool\\", true);
                CheckforGUID = regkey.GetValue("GUID").ToString();
                // The decrypted text is split on '/', and fields 2 and 4 give the licence type and
                // version, so it must hold at least five fields. Only NullReferenceException is
                // caught here.
                string[] requestdecoder = HashingAlg.DecryptRijndael(CheckforGUID, narp).Split('/');
                TypeBox.Text = requestdecoder[2];
                VersionBox.Text = requestdecoder[4];
                GeneratedBox.Text = "Yes";
                LicReqFoundInReg = true;
            }
            catch (NullReferenceException)
            {
                StatusBox.Text = "Unlicensed";
                GeneratedBox.Text = "Not generated";
                BackupButton.IsEnabled = false;
                RemoveButton.IsEnabled = false;
                LicReqFoundInReg = false;
            }
            try
            {
                // regkey can also be null here when the key was missing, which again goes to the
                // catch.
                CheckforLic = regkey.GetValue("License").ToString();
                LicActFoundInReg = true;

            }
            catch (NullReferenceException)
            {
                StatusBox.Text = "Unlicensed";
                BackupButton.IsEnabled = false;
                RemoveButton.IsEnabled = false;
                LicActFoundInReg = false;
            }
            // Licensed needs both values; if either is missing, the status stays Unlicensed and
            // Backup and Remove stay disabled.
            if (LicActFoundInReg && LicReqFoundInReg)
            {
                StatusBox.Text = "Licensed";
            }

            List<MyComboClass> mydata = new List<MyComboClass>();

            //**************************************************************************************//
            // Check for possible other licenses and requests and move them into the right registry //
            //**************************************************************************************//
            // Read out the requests/licensees key value pairs
            try
            {
                // Opening Licenses only checks that it exists. When it is missing, GetValueNames
                // on null throws, the loop is skipped, and the catch creates both subkeys, so
                // suffixed root values are moved on the next start.
                var Licensekey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DorteFen\MSS65Tool\Licenses").GetValueNames();
                // First read out the values in the MSS65Tool folder and remove any license/requests
                foreach (var temp in Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DorteFen\MSS65Tool\").GetValueNames())
                {


                    // A value such as GUID_1.0 left at the root is copied into Requests under the
                    // same name and deleted from the root. Plain GUID and License have no
                    // underscore and stay as the active pair.
                    if (temp.Contains("GUID_") == true)
                    {
                        string tempguid = string.Empty;

                        RegistryKey nukerequestkey = null;
                        if (Environment.Is64BitOperatingSystem)
                        {
                            nukerequestkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
                        }
                        else
                        {
                            nukerequestkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32);
                        }
                        nukerequestkey = nukerequestkey.OpenSubKey(@"Software\\DorteFen\\MSS65Tool\\");
                        tempguid = nukerequestkey.GetValue(temp).ToString();
                        RegistryKey requestsubkey = Registry.CurrentUser.CreateSubKey("Software\\DorteFen\\MSS65Tool\\Requests\\");
                        requestsubkey.SetValue(temp, tempguid);
                        Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\DorteFen\MSS65Tool\", true).DeleteValue(temp);
                    }
                    // License_<version> values are moved into Licenses the same way.
                    if (temp.Contains("License_") == true)
                    {
                        string templicense = string.Empty;

                        RegistryKey nukerequestkey = null;
                        if (Environment.Is64BitOperatingSystem)
                        {
                            nukerequestkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
                        }
                        else
                        {
                            nukerequestkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32);
                        }
                        nukerequestkey = nukerequestkey.OpenSubKey(@"Software\DorteFen\MSS65Tool\");
                        templicense = nukerequestkey.GetValue(temp).ToString();
                        RegistryKey licensesubkey = Registry.CurrentUser.CreateSubKey("Software\\DorteFen\\MSS65Tool\\Licenses");
                        licensesubkey.SetValue(temp, templicense);
                        Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\DorteFen\MSS65Tool\", true).DeleteValue(temp);
                    }

                }

            }
            catch
            {
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\\DorteFen\MSS65Tool\Licenses");
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\\DorteFen\MSS65Tool\Requests");
            }
            //**************************************************************************************//
            // Next read out the dict entries of the Entries and put them in List Tuple             //
            //**************************************************************************************//

            Dictionary<string, object> Licensekeyvalueset;

            try
            {
                using (RegistryKey Licensekey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DorteFen\MSS65Tool\Licenses"))
                {

                    Licensekeyvalueset = Licensekey.GetValueNames().
                    ToDictionary(name => name.Substring(8), Licensekey.GetValue);

                }

                int i = 0;

                foreach (KeyValuePair<string, object> kvp in Licensekeyvalueset)
                {
                    licensecollection.Add(new Tuple<int, string, string>(i, kvp.Key.ToString(), kvp.Value.ToString()));
                    // Each stored version becomes a combo entry. Setting the paths and ItemsSource
                    // inside the loop assigns the same list each time.
                    mydata.Add(new MyComboClass(kvp.Key.ToString(), i.ToString()));

                    LicenseListCombo.DisplayMemberPath = "MyDesc";

                    LicenseListCombo.SelectedValuePath = "MyHex";

                    LicenseListCombo.ItemsSource = mydata;

                    i++;

                }

                // Selecting the first entry gives SwitchButton_Click a SelectedItem whenever at
                // least one licence is stored.
                LicenseListCombo.SelectedIndex = 0;

            }

            catch

            {

            }

            try
            {
                using (RegistryKey requestkey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DorteFen\MSS65Tool\Requests"))
                {

                    // If this throws, for example on a name shorter than five characters, the
                    // empty catch leaves tempcount at zero.
                    Licensekeyvalueset = requestkey.GetValueNames().

                    ToDictionary(name => name.Substring(5), requestkey.GetValue);

                    tempcount = Licensekeyvalueset.Count();
                }

                int i = 0;

                foreach (KeyValuePair<string, object> kvp in Licensekeyvalueset)

                {
                    requestcollection.Add(new Tuple<int, string, string>(i, kvp.Key.ToString(), kvp.Value.ToString()));

                    i++;
                }
            }

            catch

            {

            }
        }
    }
}
