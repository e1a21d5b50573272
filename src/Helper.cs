/*
 * Reads string settings from the registry in a fixed fallback order, converts pixel counts using
 * the display's horizontal DPI, and parses setting strings as booleans. ReadSetting tries three
 * keys in turn through ReadRegistry, which builds the subkey path with GetLocation. ReadRegistry
 * yields null when a value is absent or any error occurs, so null is the signal to try the next
 * key. The DPI is kept in a static field shared by every call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Versioning;
using System.Windows;

namespace EyefinityPro
{
    public static class Helper
    {
        /// <summary>
        /// Zero means the DPI has not been obtained yet; PixelsToPoints repeats the native query on
        /// each call until it gets a nonzero value.
        /// </summary>
        private static int Dpi_ = 0;

        private enum HKEYTYPE : int
        {
            Unknown = -1,
            ClassesRoot = 0,
            CurrentConfig = 1,
            CurrentUser = 2,
            DynData = 3,
            LocalMachine = 4,
            PerformanceData = 5,
            Users = 6
        }

        #region Registry API's
        // API's For Reading Registry

        private const string RegistryACE = @"Software\ATI\ACE";

        private static string ReadRegistryFromSystem(string location, string[] Prefixes, string Name)
        {
            return ReadRegistry(Helper.HKEYTYPE.LocalMachine, location, Prefixes, Name);
        }

        private static string ReadRegistryFromUser(string location, string[] Prefixes, string Name)
        {
            return ReadRegistry(Helper.HKEYTYPE.CurrentUser, location, Prefixes, Name);
        }

        private static string ReadRegistry(Helper.HKEYTYPE keyType, string location, string[] Prefixes, string Name)
        {
            string Value = null;
            Microsoft.Win32.RegistryKey Key = null;
            try
            {
                switch (keyType)
                {
                    case Helper.HKEYTYPE.LocalMachine:
                        // Convert to 64-bit Registry
                        if (IntPtr.Size == 8)
                        {
                            // In a 64-bit process, the path is lowercased and its software segment
                            // is redirected to the 32-bit view, so Software\ATI\ACE\Settings
                            // becomes software\wow6432node\ati\ace\settings; registry names ignore
                            // case, so lowercasing alone does not change the key.
                            location = location.ToLower(CultureInfo.InvariantCulture);
                            if (!location.Contains(Software_Wow6432Node_Name))
                            {
                                location = location.Replace(Software_Name.ToLower(CultureInfo.InvariantCulture), Software_Wow6432Node_Name.ToLower(CultureInfo.InvariantCulture));
                            }
                        }
                        Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GetLocation(location, Prefixes));
                        break;
                    case Helper.HKEYTYPE.CurrentUser:
                        Key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(GetLocation(location, Prefixes));
                        break;
                    // Any other key type lands here, and the catch below swallows this like every
                    // other error, so the result is null.
                    default:
                        throw new ApplicationException("Invalid HKEY Type");
                }
                if (Key != null)
                {
                    Object o = Key.GetValue(Name);
                    if (o != null)
                    {
                        Value = System.Convert.ToString(o);
                    }
                    // An empty name asks for the key's default value; if the key exists but has
                    // none, an empty string is returned instead of null, which stops ReadSetting's
                    // fallback at that key.
                    if (Value == null && string.Equals(Name, string.Empty))
                    {
                        Value = string.Empty;
                    }
                }
            }
            catch
            {
                // File doesn't exist, value is '' and no error handling desired silently handle
            }
            finally
            {
                // Ensure if the Registry Key is not null that we close it
                if (Key != null)
                {
                    Key.Close();
                }
            }
            return Value;
        }

        private static readonly string Settings_Name = "\\" + "Settings";
        private static readonly string Backup_Name = "\\" + "Backup";
        private static readonly string Software_Wow6432Node_Name = "software\\wow6432node";
        private static readonly string Software_Name = "software";

        private static string GetLocation(string location, string[] Prefixes)
        {
            // Each non-null prefix becomes a further subkey, so a location with prefixes A, null,
            // B ends in \A\B; a null array throws here, which ReadRegistry's catch turns into a
            // null result.
            for (int i = 0, l = Prefixes.Length; i < l; i++)
            {
                String Value = Prefixes[i];
                if (Value != null)
                {
                    location = location + "\\" + Value;
                }
            }
            return location;
        }
        #endregion

        #region Display API's

        public static double PixelsToPoints(int pixels)
        {
            double points = 0;

            // Query the display DPI once
            if (Dpi_ == 0)
            {
                try
                {
                    DLLImports.DEVMODE DetailsEx = new DLLImports.DEVMODE();
                    // A zeroed DEVMODE is passed, and the DISPLAY driver name opens a context for
                    // the screen; if that fails, the DPI stays zero and the query runs again on
                    // the next call.
                    IntPtr DeviceContext = DLLImports.CreateDC("DISPLAY", null, null, ref DetailsEx);
                    if (DeviceContext != System.IntPtr.Zero)
                    {
                        Dpi_ = DLLImports.GetDeviceCaps(DeviceContext, DLLImports.LOGPIXELSX);
                        DLLImports.DeleteDC(DeviceContext);
                    }
                }
                catch (Exception)
                {
                }
            }
            // Could Not Find DPI Fallback
            if (Dpi_ != 0)
            {
                // Scales to 96 per inch: at 120 DPI, 150 pixels gives 150 * 96 / 120 = 120; while
                // the DPI is unknown the result stays 0.
                points = pixels * 96.0 / Dpi_;
            }
            return points;
        }
        #endregion

        #region Settings API's

        // Reads a setting from the registry
        public static string ReadSetting(string[] Prefixes, string Name)
        {
            // Lookups Are Done In System, User, Backup From Least Destructive To Most Destructive
            string Value = ReadRegistryFromSystem(Helper.RegistryACE + Helper.Settings_Name, Prefixes, Name);
            if (Value == null)
            {
                Value = ReadRegistryFromUser(RegistryACE + Settings_Name, Prefixes, Name);
                if (Value == null)
                {
                    Value = ReadRegistryFromSystem(RegistryACE + Backup_Name + Settings_Name, Prefixes, Name);
                }
            }
            return Value;
        }

        // Because Using A Boolean Cast Requires String Compare Everywhere, Or Ternary, Ternary Is Ugly In WPF Code
        public static bool TRUE(string s)
        {
            // Whitespace is trimmed and case ignored, so " TRUE " is true; null or any other text
            // makes both TRUE and FALSE return false, which tells an unset value from an explicit
            // false.
            return ((s != null) && string.Equals(s.Trim(), bool.TrueString, StringComparison.InvariantCultureIgnoreCase));
        }

        public static bool FALSE(string s)
        {
            return ((s != null) && string.Equals(s.Trim(), bool.FalseString, StringComparison.InvariantCultureIgnoreCase));
        }
        #endregion
    }
}
