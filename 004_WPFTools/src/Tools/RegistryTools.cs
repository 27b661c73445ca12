using Microsoft.Win32;

namespace WPFTools.Tools
{
    /// <summary>
    /// Settings kept per application key in the current user's registry, under one root.
    /// </summary>
    public static class RegistryTools
    {
        private const string Root = @"Software\WPFTools\";

        private static object GetValue(string key, string name)
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Root + key))
            {
                return rk?.GetValue(name);
            }
        }

        private static void SetValue(string key, string name, object value)
        {
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(Root + key))
            {
                rk.SetValue(name, value);
            }
        }

        /// <summary>
        /// The favourite address stored under key, or null when none is stored.
        /// </summary>
        public static string GetFavIP(string key)
        {
            return GetValue(key, "FavIP") as string;
        }

        public static void SetFavIP(string ip, string key)
        {
            SetValue(key, "FavIP", ip);
        }
    }
}
