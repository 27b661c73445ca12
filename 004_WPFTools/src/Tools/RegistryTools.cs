using System;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace WPFTools.Tools
{
    /// <summary>
    /// Settings kept per application key in the current user's registry, under one root. Numbers,
    /// points and sizes are stored as invariant-culture text, flags as 0/1, colours as A,R,G,B bytes.
    /// Each getter gives its default when nothing is stored.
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

        private static bool GetBool(string key, string name, bool unset)
        {
            return GetValue(key, name) is int i ? i != 0 : unset;
        }

        private static void SetBool(string key, string name, bool value)
        {
            SetValue(key, name, value ? 1 : 0);
        }

        /// <summary>
        /// Whether pens are styled individually. False (one line style) when unset.
        /// </summary>
        public static bool GetPenOption(string key)
        {
            return GetBool(key, "PenOption", false);
        }

        public static void SetPenOption(bool value, string key)
        {
            SetBool(key, "PenOption", value);
        }

        /// <summary>
        /// Whether to warn before recorded data is dropped. True (warn) when unset.
        /// </summary>
        public static bool GetNag(string key)
        {
            return GetBool(key, "Nag", true);
        }

        public static void SetNag(bool value, string key)
        {
            SetBool(key, "Nag", value);
        }

        /// <summary>
        /// True for software-only rendering. True when unset, as the program's own field starts.
        /// </summary>
        public static bool GetGraphicsMode(string key)
        {
            return GetBool(key, "SoftwareGraphics", true);
        }

        public static void SetGraphicsMode(bool softwareOnly, string key)
        {
            SetBool(key, "SoftwareGraphics", softwareOnly);
        }

        /// <summary>
        /// The stored folder, or the user's Documents\key folder when none is stored.
        /// </summary>
        public static string GetPath(string key)
        {
            return GetValue(key, "Path") as string
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), key);
        }

        /// <summary>
        /// The colour stored under name as A, R, G, B bytes, or null when none is stored.
        /// </summary>
        public static byte[] GetColor(string name, string key)
        {
            return GetValue(key, name) as byte[];
        }

        public static void SetColor(string name, byte[] argb, string key)
        {
            SetValue(key, name, argb);
        }

        /// <summary>
        /// The stored font text, or null when none is stored.
        /// </summary>
        public static string GetFont(string key)
        {
            return GetValue(key, "Font") as string;
        }

        public static void SetFont(string font, string key)
        {
            SetValue(key, "Font", font);
        }

        /// <summary>
        /// The chart's time span in seconds; 60 when unset.
        /// </summary>
        public static double GetFavSpan(string key)
        {
            return GetValue(key, "FavSpan") is string s ? double.Parse(s, CultureInfo.InvariantCulture) : 60.0;
        }

        public static void SetFavSpan(double span, string key)
        {
            SetValue(key, "FavSpan", span.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Normal when unset.
        /// </summary>
        public static WindowState GetFavState(string key)
        {
            return GetValue(key, "FavState") is int i ? (WindowState)i : WindowState.Normal;
        }

        public static void SetFavState(string key, WindowState state)
        {
            SetValue(key, "FavState", (int)state);
        }

        /// <summary>
        /// The window's top left corner; (100, 100) when unset.
        /// </summary>
        public static Point GetFavLocation(string key)
        {
            return GetValue(key, "FavLocation") is string s ? Point.Parse(s) : new Point(100, 100);
        }

        public static void SetFavLocation(string key, Point p)
        {
            SetValue(key, "FavLocation", p.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The window's size; 1200 x 800 when unset.
        /// </summary>
        public static Size GetFavSize(string key)
        {
            return GetValue(key, "FavSize") is string s ? Size.Parse(s) : new Size(1200, 800);
        }

        public static void SetFavSize(string key, Size s)
        {
            SetValue(key, "FavSize", s.ToString(CultureInfo.InvariantCulture));
        }
    }
}
