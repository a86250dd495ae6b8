/*
 * Keeps the app running when an unhandled exception is a COM error with one specific code.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;
namespace MSS65_Binary_Modification_Tool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            COMException com = e.Exception as COMException;
            // Only a COMException with this exact HRESULT is marked handled; every other exception
            // stays unhandled.
            if (com != null && com.ErrorCode == unchecked((int)0x800401D0))
                e.Handled = true;
        }
    }
}
