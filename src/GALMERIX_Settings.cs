/*
 * Keeps the program's user settings as values under one subkey of HKEY_CURRENT_USER, which is
 * opened or created when the class is first used. Each typed property reads its value on the first
 * get, caches it in a nullable static field and returns that cache afterward. Each setter writes
 * the registry first and then replaces the cache. All reads go through _GetSetting, which returns
 * the default when a value is absent and writes the default back when the stored value has the
 * wrong type. The Point, Size and Rectangle helpers store each component under its own suffixed
 * name and read the registry again on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;

namespace BrineVex
{
    public static class GALMERIX_Settings
    {
        public static string LanguageName
        {
            get { return _language_name ?? (_language_name = _GetSetting<string>("LanguageName", DefaultLanguage)); }
            // If RegistryKey.SetValue throws, for example on a null value, the cache line is never
            // reached, so the getter keeps returning the old value.
            set { _SetSetting<string>("LanguageName", value); _language_name = value; }
        }

        public static string DeviceConnectUsing
        {
            get { return _device_connect_using ?? (_device_connect_using = _GetSetting<string>("DeviceConnectUsing", DefaultDeviceConnectUsing)); }
            set { _SetSetting<string>("DeviceConnectUsing", value); _device_connect_using = value; }
        }

        public static int DeviceSerialPortBaudRate
        {
            // The nullable field separates "not yet read" from any real rate, so a stored 0 is
            // cached like any other value.
            get { if (_device_serial_port_baudrate == null) _device_serial_port_baudrate = _GetSetting<int>("DeviceSerialPortBaudRate", DefaultDeviceSerialPortBaudRate); return (int)_device_serial_port_baudrate; }
            set { _SetSetting<int>("DeviceSerialPortBaudRate", value); _device_serial_port_baudrate = value; }
        }

        public static IEnumerable<string> DeviceHostAddresses
        {
            // Reads at most 10 numbered entries. When none are stored, the result is an empty
            // sequence rather than DefaultDeviceHostAddress, which is only used for an entry whose
            // stored type can't be cast to string.
            get { return _device_host_addresses ?? (_device_host_addresses = _GetSettingArray<string>("DeviceHostAddresses", 10, DefaultDeviceHostAddress)); }
            // The cache holds the sequence object passed in, while the registry keeps only its
            // first 10 items. The property therefore returns the caller's sequence unchanged until
            // the process reads the registry again.
            set { _SetSettingArray<string>("DeviceHostAddresses", 10, value); _device_host_addresses = value; }
        }

        public static bool AutoConnectOnStartup
        {
            // Stored as a DWORD 0 or 1, and any non-zero integer reads as true, so 5 gives true. A
            // string stored under this name fails the int cast, and the default's 0 or 1 is
            // written over it.
            get { if (_auto_connect_on_startup == null) _auto_connect_on_startup = _GetSetting<int>("AutoConnectOnStartup", DefaultAutoConnectOnStartup ? 1 : 0) != 0; return (bool)_auto_connect_on_startup; }
            set { _SetSetting<int>("AutoConnectOnStartup", value ? 1 : 0); _auto_connect_on_startup = value; }
        }

        public static bool HideMainFormOnStartup
        {
            get { if (_hide_main_form_on_startup == null) _hide_main_form_on_startup = _GetSetting<int>("HideMainFormOnStartup", DefaultHideMainFormOnStartup ? 1 : 0) != 0; return (bool)_hide_main_form_on_startup; }
            set { _SetSetting<int>("HideMainFormOnStartup", value ? 1 : 0); _hide_main_form_on_startup = value; }
        }

        public static bool DenyDBGUAlternativeFunction
        {
            get { if (_deny_dbgu_alternative_function == null) _deny_dbgu_alternative_function = _GetSetting<int>("DenyDBGUAlternativeFunction", DefaultDenyDBGUAlternativeFunction ? 1 : 0) != 0; return (bool)_deny_dbgu_alternative_function; }
            set { _SetSetting<int>("DenyDBGUAlternativeFunction", value ? 1 : 0); _deny_dbgu_alternative_function = value; }
        }

        public static bool ShowRemoteControlOnStartup
        {
            get { if (_show_remote_control_on_startup == null) _show_remote_control_on_startup = _GetSetting<int>("ShowRemoteControlOnStartup", DefaultShowRemoteControlOnStartup ? 1 : 0) != 0; return (bool)_show_remote_control_on_startup; }
            set { _SetSetting<int>("ShowRemoteControlOnStartup", value ? 1 : 0); _show_remote_control_on_startup = value; }
        }

        public static bool ShowFileExplorerOnStartup
        {
            get { if (_show_file_explorer_on_startup == null) _show_file_explorer_on_startup = _GetSetting<int>("ShowFileExplorerOnStartup", DefaultShowFileExplorerOnStartup ? 1 : 0) != 0; return (bool)_show_file_explorer_on_startup; }
            set { _SetSetting<int>("ShowFileExplorerOnStartup", value ? 1 : 0); _show_file_explorer_on_startup = value; }
        }

        public static bool ShowDebugConsoleOnStartup
        {
            get { if (_show_debug_console_on_startup == null) _show_debug_console_on_startup = _GetSetting<int>("ShowDebugConsoleOnStartup", DefaultShowDebugConsoleOnStartup ? 1 : 0) != 0; return (bool)_show_debug_console_on_startup; }
            set { _SetSetting<int>("ShowDebugConsoleOnStartup", value ? 1 : 0); _show_debug_console_on_startup = value; }
        }

        public static Color RemoteControlBackColor
        {
            // Color.FromArgb(255, ...) forces full opacity on read, so a stored integer with alpha
            // byte 0 still yields an opaque color with the same red, green and blue.
            get { if (_remote_control_back_color == null) _remote_control_back_color = Color.FromArgb(255, Color.FromArgb(_GetSetting<int>("RemoteControlBackColor", DefaultRemoteControlBackColor.ToArgb()))); return (Color)_remote_control_back_color; }
            // The full ARGB value, alpha included, is written and cached. A translucent color set
            // here stays translucent in this process but reads back opaque after a fresh load.
            set { _SetSetting<int>("RemoteControlBackColor", value.ToArgb()); _remote_control_back_color = value; }
        }

        public static Color RemoteControlForeColor
        {
            get { if (_remote_control_fore_color == null) _remote_control_fore_color = Color.FromArgb(255, Color.FromArgb(_GetSetting<int>("RemoteControlForeColor", DefaultRemoteControlForeColor.ToArgb()))); return (Color)_remote_control_fore_color; }
            set { _SetSetting<int>("RemoteControlForeColor", value.ToArgb()); _remote_control_fore_color = value; }
        }

        public static View FileExplorerListViewView
        {
            // The name is stored as text and parsed case-insensitively, so "details" reads as
            // View.Details. An unknown name is replaced in the registry by the default's name.
            get { return (View)(_file_explorer_list_view_view ?? (_file_explorer_list_view_view = _GetSettingEnum<View>("FileExplorerListViewView", DefaultFileExplorerListViewView))); }
            // The enum name is written rather than its number because _GetSettingEnum casts the
            // stored value to string, and an int stored here would fail that cast.
            set { _SetSetting<string>("FileExplorerListViewView", value.ToString()); _file_explorer_list_view_view = value; }
        }

        public static string FileExplorerEditTool
        {
            get { return _file_explorer_edit_tool ?? (_file_explorer_edit_tool = _GetSetting<string>("FileExplorerEditTool", DefaultFileExplorerEditTool)); }
            set { _SetSetting<string>("FileExplorerEditTool", value); _file_explorer_edit_tool = value; }
        }

        public static Point PointGet(string name, Point pt_default)
        {
            // name_X and name_Y are read separately, so each one falls back to its own default
            // when absent.
            return new Point(_GetSetting<int>(name + "_X", pt_default.X), _GetSetting<int>(name + "_Y", pt_default.Y));
        }

        public static Size SizeGet(string name, Size sz_default)
        {
            return new Size(_GetSetting<int>(name + "_Width", sz_default.Width), _GetSetting<int>(name + "_Height", sz_default.Height));
        }

        public static Rectangle RectangleGet(string name, Rectangle rc_default)
        {
            // Location and size share the same name, so a rectangle saved under "Main" uses
            // Main_X, Main_Y, Main_Width and Main_Height, the same keys PointGet and SizeGet use
            // for that name.
            return new Rectangle(PointGet(name, rc_default.Location), SizeGet(name, rc_default.Size));
        }

        public static void PointSet(string name, Point pt)
        {
            _SetSetting<int>(name + "_X", pt.X);
            _SetSetting<int>(name + "_Y", pt.Y);
        }

        public static void SizeSet(string name, Size sz)
        {
            _SetSetting<int>(name + "_Width", sz.Width);
            _SetSetting<int>(name + "_Height", sz.Height);
        }

        public static void RectangleSet(string name, Rectangle rc)
        {
            // The four components are written one by one, so if a later write fails, the earlier
            // ones stay changed.
            PointSet(name, rc.Location);
            SizeSet(name, rc.Size);
        }

        /// <summary>
        /// Relative to HKEY_CURRENT_USER, so each Windows user account has separate settings.
        /// </summary>
        private static readonly string SettingRegistryPath = "Software\\Drarovo\\GALMERIX Commander";

        public static readonly string DefaultLanguage = "English";

        public static readonly string DefaultDeviceConnectUsing = "COM1";
        public static readonly string DeviceConnectUsing_TCPIP = "TCP/IP";
        public static readonly int DefaultDeviceSerialPortBaudRate = 115200;
        public static readonly string DefaultDeviceHostAddress = "127.0.0.1:1234";

        public static readonly bool DefaultAutoConnectOnStartup = false;
        public static readonly bool DefaultHideMainFormOnStartup = false;
        public static readonly bool DefaultDenyDBGUAlternativeFunction = true;
        public static readonly bool DefaultShowRemoteControlOnStartup = false;
        public static readonly bool DefaultShowFileExplorerOnStartup = false;
        public static readonly bool DefaultShowDebugConsoleOnStartup = true;

        /// <summary>
        /// unchecked is needed because the hex literal is larger than int.MaxValue; the cast keeps
        /// its bits as a negative int, which Color.FromArgb reads as ARGB.
        /// </summary>
        public static readonly Color DefaultRemoteControlBackColor = Color.FromArgb(unchecked((int)0xFFDEB887));
        public static readonly Color DefaultRemoteControlForeColor = Color.FromArgb(unchecked((int)0xFF404040));
        public static readonly View DefaultFileExplorerListViewView = View.Details;
        public static readonly string DefaultFileExplorerEditTool = "notepad.exe";

        /// <summary>
        /// Static initializers run in textual order, so SettingRegistryPath must stay declared
        /// above this field. CreateSubKey opens the key if it exists and creates it otherwise.
        /// </summary>
        private static RegistryKey _registry_key_software = Registry.CurrentUser.CreateSubKey(SettingRegistryPath);

        /// <summary>
        /// A null in any of these fields means the value hasn't been read yet, which is why the
        /// value types use nullable wrappers.
        /// </summary>
        private static string _language_name;
        private static string _device_connect_using;
        private static int? _device_serial_port_baudrate;
        private static IEnumerable<string> _device_host_addresses;
        private static bool? _auto_connect_on_startup;
        private static bool? _hide_main_form_on_startup;
        private static bool? _deny_dbgu_alternative_function;
        private static bool? _show_remote_control_on_startup;
        private static bool? _show_file_explorer_on_startup;
        private static bool? _show_debug_console_on_startup;
        private static Color? _remote_control_back_color;
        private static Color? _remote_control_fore_color;
        private static View? _file_explorer_list_view_view;
        private static string _file_explorer_edit_tool;
        
        private static IEnumerable<TItem> _GetSettingArray<TItem>(string setting_name, int max_items, TItem default_value)
        {
            return _GetSettingArray<TItem>(_registry_key_software, setting_name, max_items, default_value);
        }

        private static IEnumerable<TItem> _GetSettingArray<TItem>(RegistryKey _registry_key, string setting_name, int max_items, TItem default_value)
        {
            List<TItem> list = new List<TItem>();
            // CreateSubKey creates an empty array subkey on the first read, so reading alone can
            // add a key to the registry.
            RegistryKey registry_key_array = _registry_key.CreateSubKey(setting_name + "_Array");
            HashSet<string> value_names = new HashSet<string>(registry_key_array.GetValueNames());
            // Only the names "0" to max_items-1 are checked, and missing ones are skipped. With
            // "0", "2" and "12" stored and max_items 10, the result has two items, taken from "0"
            // and "2".
            for (int ii = 0; ii < max_items; ++ii)
            {
                string key = ii.ToString();
                if (value_names.Contains(key)) list.Add(_GetSetting<TItem>(registry_key_array, key, default_value));
            }
            // This closes only the array subkey; the parent key passed in stays open for later
            // calls.
            registry_key_array.Close();

            return list;
        }
        
        private static TEnum _GetSettingEnum<TEnum>(string setting_name, TEnum default_value)
        {
            return _GetSettingEnum<TEnum>(_registry_key_software, setting_name, default_value);
        }

        private static TEnum _GetSettingEnum<TEnum>(RegistryKey _registry_key, string setting_name, TEnum default_value)
        {
            try
            {
                // The stored value must be a string. A DWORD under this name makes the string cast
                // throw, as does a name Enum.Parse can't match, and both cases go to the catch
                // below.
                return (TEnum)Enum.Parse(typeof(TEnum), (string)_registry_key.GetValue(setting_name, default_value.ToString()), true);
            }
            catch (Exception)
            {
                // Repairs the stored value so the next read succeeds without an exception.
                _SetSetting<string>(_registry_key, setting_name, default_value.ToString());

                return default_value;
            }
        }
        
        private static TType _GetSetting<TType>(string setting_name, TType default_value)
        {
            return _GetSetting<TType>(_registry_key_software, setting_name, default_value);
        }

        private static TType _GetSetting<TType>(RegistryKey _registry_key, string setting_name, TType default_value)
        {
            try
            {
                // GetValue returns the stored object boxed as its registry kind, so the cast
                // succeeds only when that matches TType, such as a DWORD for int or REG_SZ for
                // string. A missing value yields default_value directly.
                return (TType)_registry_key.GetValue(setting_name, default_value);
            }
            catch (Exception)
            {
                // Overwrites the mismatched value with the default, whose registry kind then
                // matches TType for later reads.
                _SetSetting<TType>(_registry_key, setting_name, default_value);

                return default_value;
            }
        }

        private static void _SetSettingArray<TItem>(string setting_name, int max_items, IEnumerable<TItem> values)
        {
            _SetSettingArray<TItem>(_registry_key_software, setting_name, max_items, values);
        }

        private static void _SetSettingArray<TItem>(RegistryKey _registry_key, string setting_name, int max_items, IEnumerable<TItem> values)
        {
            RegistryKey registry_key_array = _registry_key.CreateSubKey(setting_name + "_Array");
            // Writing stops at max_items or when the sequence runs out, whichever comes first.
            // With max_items 10 and three addresses, only "0" to "2" are written, and "3" to "9"
            // are deleted.
            IEnumerator<TItem> enumerator = values.GetEnumerator();
            for (int ii = 0; ii < max_items; ++ii)
            {
                // Passing false to DeleteValue keeps it from throwing when the entry is already
                // missing.
                if (!enumerator.MoveNext()) { registry_key_array.DeleteValue(ii.ToString(), false); continue; }
                _SetSetting<TItem>(registry_key_array, ii.ToString(), enumerator.Current);
            }
            registry_key_array.Close();
        }

        private static void _SetSetting<TType>(string setting_name, TType value)
        {
            _SetSetting<TType>(_registry_key_software, setting_name, value);
        }

        private static void _SetSetting<TType>(RegistryKey _registry_key, string setting_name, TType value)
        {
            // SetValue picks the registry kind from the runtime type: int becomes a DWORD and
            // string becomes REG_SZ, which is what the casts in _GetSetting expect.
            _registry_key.SetValue(setting_name, value);
        }
    }
}
