using System;
using Microsoft.Win32;
using System.Windows.Forms;
using dalveLix;
using EQDB;
using WindowsFormsApplication1;
using Xunit;

namespace TReader.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowStartsWithNewHistoryFileAndPictures()
        {
            Registry.CurrentUser.DeleteSubKeyTree(APP.appName, false);
            Ui.Boxes.Clear();
            fUpload f = Ui.Start();
            try
            {
                Assert.Equal("TReader V1.02", Ui.Run(() => f.Text));
                Assert.True(System.IO.File.Exists(CMM.histDB), CMM.histDB);
                Assert.Equal(CMM.histDB, eqdb.setGetDefaultDB(null));
                Assert.Equal(new[] { "appInfo", "tags", "torx" }, Ui.Tables(CMM.histDB));
                Assert.Equal(CMM.histDB, Ui.Run(() => Ui.Field<Label>(f, "lbDbPath").Text));
                Assert.NotNull(Ui.Field<PictureBox>(f, "picDb").Image);
                Assert.NotNull(Ui.Field<PictureBox>(f, "picConfig").Image);
                Assert.Empty(Ui.Boxes);
            }
            finally { Ui.Run(() => f.Close()); }
        }
    }
}
