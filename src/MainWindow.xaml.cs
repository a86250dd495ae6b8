/*
 * The starting window copies the DME version, VIN and region text boxes, plus this PC's machine
 * GUID, into application-wide properties, then opens one of three license dialogs modally. Each
 * button calls SetGlobals before it creates its window, so the dialog reads the values as they
 * stand at the click.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace MSS65_Binary_Modification_Tool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the start, which opens the license windows
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        //Hand the loaded binary's details and this PC's machine GUID to the license windows
        private void SetGlobals()
        {
            Application.Current.Properties["GlobalDMEVersion"] = DMEVersionBox.Text;
            Application.Current.Properties["GlobalVIN"] = VINBox.Text;
            Application.Current.Properties["GlobalRegion"] = RegionBox.Text;
            // The registry view follows the operating system's bitness, so a 32-bit process on
            // 64-bit Windows reads the 64-bit hive rather than a redirected one.
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey cryptography = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"Software\Microsoft\Cryptography"))
            {
                // A missing key or value leaves an empty string here rather than null.
                Application.Current.Properties["GlobalMachineID"] = cryptography?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }
        }

        private void LicenseRequestButton_Click(object sender, RoutedEventArgs e)
        {
            SetGlobals();
            RegistrationWindow registration = new RegistrationWindow();
            try
            {
                registration.ShowDialog();
            }
            catch (InvalidOperationException)
            {
                //RegistrationWindow closed itself (Cancel or No to an existing license)
            }
        }

        private void RemapLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            SetGlobals();
            new RemapLicenseRequest().ShowDialog();
        }

        private void LicenseMaintenanceButton_Click(object sender, RoutedEventArgs e)
        {
            SetGlobals();
            new DeActivateLicense().ShowDialog();
        }
    }
}
