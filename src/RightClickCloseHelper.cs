/*
 * Lets a WPF window close on right-click, controlled by a per-user registry DWORD that defaults to
 * enabled. Enabling reads the setting only when the handler is attached, so changing it affects
 * windows hooked afterward.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace ModManagerGUI
{
    public static class RightClickCloseHelper
    {
        private const string RegistryPath = @"Software\MeteorModManager";
        private const string ValueName = "RightClickCloseEnabled";
        private const int DefaultValue = 1;

        /// <summary>
        /// One shared delegate instance, so the removal in DisableRightClickClose detaches exactly
        /// what EnableRightClickClose attached.
        /// </summary>
        private static readonly MouseButtonEventHandler CloseOnRightClick = (sender, e) =>
        {
            if (e.RightButton == MouseButtonState.Pressed)
            {
                e.Handled = true;
                (sender as Window)?.Close();
            }
        };

        public static bool IsRightClickCloseEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // A missing key leaves value null, which falls through to writing the default.
                    object value = key?.GetValue(ValueName);
                    // Any stored number other than 1, such as 0 or 2, means disabled.
                    if (value != null)
                        return System.Convert.ToInt32(value) == 1;
                }
                // Save default value if not present
                SaveSetting(DefaultValue);
                return true;
            }
            catch
            {
                // Any failure, including a stored value that cannot convert to an integer, is
                // treated as enabled.
                return true;
            }
        }

        public static void SaveSetting(int value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key?.SetValue(ValueName, value, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        public static void EnableRightClickClose(Window window)
        {
            if (!IsRightClickCloseEnabled())
                return;
            window.MouseRightButtonDown += CloseOnRightClick;
        }

        public static void DisableRightClickClose(Window window)
        {
            window.MouseRightButtonDown -= CloseOnRightClick;
        }
    }
}
