/*
 * Writes settings through GALMERIX_Settings and reads the current user's registry key directly,
 * and also the reverse. It checks how points, rectangles, enums and address lists are stored, and
 * what happens to a value of the wrong type.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BrineVex.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The registry key under HKEY_CURRENT_USER where the settings are expected.
        /// </summary>
        private const string SettingRegistryPath = "Software\\Drarovo\\GALMERIX Commander";

        [Fact]
        public void SettingsAreWrittenToTheRegistryAndReadBack()
        {
            GALMERIX_Settings.PointSet("SettingsTests", new Point(12, -34));
            GALMERIX_Settings.FileExplorerListViewView = View.List;

            RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingRegistryPath);
            // A point is stored as two integer values named with _X and _Y appended, and the View
            // enum is stored by its name.
            Assert.Equal(12, key.GetValue("SettingsTests_X"));
            Assert.Equal(-34, key.GetValue("SettingsTests_Y"));
            Assert.Equal("List", key.GetValue("FileExplorerListViewView"));
            // RectangleGet reads the same _X and _Y values and takes the width and height from the
            // default, since none were stored.
            Assert.Equal(new Rectangle(12, -34, 5, 6), GALMERIX_Settings.RectangleGet("SettingsTests", new Rectangle(0, 0, 5, 6)));

            // A shorter address list replaces the longer one, as the next start reads it.
            GALMERIX_Settings.DeviceHostAddresses = new[] { "10.0.0.1:1", "10.0.0.2:2", "10.0.0.3:3" };
            GALMERIX_Settings.DeviceHostAddresses = new[] { "10.0.0.4:4" };
            // Clearing the cached field sends the next read to the registry, as a new start would,
            // which shows that the earlier three-entry list left no extra entries behind.
            typeof(GALMERIX_Settings).GetField("_device_host_addresses", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Equal(new[] { "10.0.0.4:4" }, GALMERIX_Settings.DeviceHostAddresses);
        }

        [Fact]
        public void WronglyTypedValueFallsBackToItsDefaultAndIsRewritten()
        {
            // Keys are left open: under Mono, closing one marks the key the settings hold as gone.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingRegistryPath);
            key.SetValue("WrongType_Width", "wide");

            // The string stored where a number belongs is ignored, the default is returned, and
            // the default is written back as a number.
            Assert.Equal(new Size(640, 480), GALMERIX_Settings.SizeGet("WrongType", new Size(640, 480)));
            Assert.Equal(640, key.GetValue("WrongType_Width"));
        }
    }
}
