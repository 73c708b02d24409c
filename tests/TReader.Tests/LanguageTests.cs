/*
 * Checks the language data from langsets.xlsx through ML.load and ML.tr, the language stored under
 * the TReader registry key by CMM.setDefLangUnit, and how a new upload window starts in that
 * language. The registry test resets the key first, then stores zh-TW before starting the window.
 * It clears the choice again in a finally block, so later tests start without a stored language.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using dalveLix;
using Microsoft.Win32;
using WindowsFormsApplication1;
using Xunit;

namespace TReader.Tests
{
    /// <summary>Job 8: the languages of langsets.xlsx, the stored choice and the language box.</summary>
    public class LanguageTests
    {
        /// <summary>
        /// Used to read the LANG value that CMM.setDefLangUnit writes.
        /// </summary>
        const string Key = "HKEY_CURRENT_USER\\TReader";

        [Fact]
        public void LangsetsGiveEveryLanguageAndTheChosenTexts()
        {
            ML.load("zh-TW");
            Assert.Equal(new Dictionary<string, string> { { "en-US", "English" }, { "zh-TW", "繁體中文" } }, ML._lang);
            // Text 2 comes back in the loaded language.
            Assert.Equal("無裝置", ML.tr(2, "No Device"));
            // Text 5 is expected to come back as the English text here.
            Assert.Equal("Torque Sheet", ML.tr(5, "Torque Sheet"));
            ML.load("en-US");
            // After switching back to en-US, text 3 comes from the table rather than the fallback
            // argument.
            Assert.Equal("Tester Connected", ML.tr(3, "?"));
        }

        [Fact]
        public void StoredLanguageStartsTheWindowInItAndTheCogShowsTheChoice()
        {
            Ui.Run(() => Ui.Start().Close());
            Registry.CurrentUser.DeleteSubKeyTree(APP.appName, false); // as on the first run
            // The value must be stored before the window starts, because the window reads it at
            // start.
            CMM.setDefLangUnit(true, "zh-TW");
            Assert.Equal("zh-TW", Registry.GetValue(Key, "LANG", null));
            fUpload f = Ui.Start();
            try
            {
                Ui.Run(() =>
                {
                    Assert.Equal("TReader V1.02", f.Text);
                    Assert.Equal("無裝置", Ui.Field<GroupBox>(f, "gbUpload").Text);
                    Assert.Equal("標籤:", Ui.Field<Label>(f, "lbTag").Text);
                    Assert.Equal("開始查詢", Ui.Field<Button>(f, "btnInquiry").Text);
                    Assert.Equal(new[] { "#", "日期時間", "標籤", "量測值", "單位", "結果" },
                        Ui.Field<DataGridView>(f, "dgvUpload").Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderCell.Value));

                    ComboBox lang = Ui.Field<ComboBox>(f, "cmbLang");
                    Assert.False(lang.Visible);
                    // Each click on the cog toggles the language box. The box lists "Auto" first
                    // and then each language key, and selects zh-TW at index 2.
                    Ui.Call(f, "picConfig_Click", null, null);
                    Assert.True(lang.Visible);
                    Assert.Equal(new[] { "Auto", "en-US", "zh-TW" }, lang.Items.Cast<KeyValuePair<string, string>>().Select(i => i.Key));
                    Assert.Equal("自動", ((KeyValuePair<string, string>)lang.Items[0]).Value);
                    Assert.Equal(2, lang.SelectedIndex);
                    Ui.Call(f, "picConfig_Click", null, null);
                    Assert.False(lang.Visible);
                });
            }
            finally
            {
                Ui.Run(() => f.Close());
                // Passing null removes the stored choice, which the final check confirms.
                CMM.setDefLangUnit(true, null);
            }
            Assert.Null(Registry.GetValue(Key, "LANG", null));
        }
    }
}
