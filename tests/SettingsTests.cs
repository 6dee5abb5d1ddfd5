/*
 * Drives the settings dialog through its named controls across two Setting calls. The first call
 * changes three values and saves them, and the second reads them back and cancels. OnForm handlers
 * are registered before each Setting call because the dialog blocks the UI thread until it closes.
 * Stored reaches the plug-in's application settings by reflection, so the test can reload what was
 * saved and reset it afterwards.
 */
using System.Configuration;
using System.Windows.Forms;
using acad_mivovo;
using acad_mivovo.Localizations;
using acad_mivovo.Setting;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        private static ApplicationSettingsBase Stored()
        {
            // Reflection is used because the settings class is not reachable from the tests by
            // name.
            return (ApplicationSettingsBase)typeof(App).Assembly.GetType("acad_mivovo.Properties.Settings").GetProperty("Default").GetValue(null);
        }

        [Fact]
        public void Btnastav_SaveStoresChosenValuesAndNextDialogShowsThem()
        {
            Host.Run("", () =>
            {
                string saved = null;
                Host.OnForm(f => f is SettingForm, f =>
                {
                    Host.Find<ComboBox>(f, "cbbScale").SelectedItem = "1:100";
                    Host.Find<ComboBox>(f, "cbbWidthFactor").SelectedItem = 0.8;
                    Host.Find<CheckBox>(f, "chbRoomName").Checked = false;
                    // This handler is registered inside the first one, so it catches the message
                    // box that Save opens. Its title is then checked against Strings.Info.
                    Host.OnForm(m => m.GetType().Name.Contains("MessageBox"), m => { saved = m.Text; m.Close(); });
                    Host.Find<Button>(f, "btnSave").PerformClick();
                });
                new MainCommands().Setting();
                Assert.Equal(Strings.Info, saved);

                Stored().Reload();
                // Choosing 1:100 is stored as the number 100.
                Assert.Equal(100.0, Stored()["Scale"]);
                object scale = null, widthFactor = null;
                bool roomName = true;
                Host.OnForm(f => f is SettingForm, f =>
                {
                    scale = Host.Find<ComboBox>(f, "cbbScale").SelectedItem;
                    widthFactor = Host.Find<ComboBox>(f, "cbbWidthFactor").SelectedItem;
                    roomName = Host.Find<CheckBox>(f, "chbRoomName").Checked;
                    Host.Find<Button>(f, "btnCancel").PerformClick();
                });
                new MainCommands().Setting();
                // Reset runs before the assertions, so a failing check still leaves no chosen
                // values stored for later runs.
                Stored().Reset();
                Assert.Equal("1:100", scale);
                Assert.Equal(0.8, widthFactor);
                Assert.False(roomName);
            });
        }
    }
}
