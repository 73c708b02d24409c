/*
 * Checks the window's first start with no saved settings: its title, a new history database with
 * its three tables, the path label, the two pictures, and no message boxes.
 */
using System;
using System.Drawing;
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
        /// <summary>True when a picture has a visible pixel (the designer's placeholder has none).</summary>
        static bool Drawn(Image image)
        {
            // The images are taken as Bitmaps; a fully transparent one counts as not drawn.
            var bmp = (Bitmap)image;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).A > 0) return true;
            return false;
        }

        [Fact]
        public void WindowStartsWithNewHistoryFileAndPictures()
        {
            // The false argument keeps this from throwing when the key does not exist yet.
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
                Assert.True(Ui.Run(() => Drawn(Ui.Field<PictureBox>(f, "picDb").Image)));
                Assert.True(Ui.Run(() => Drawn(Ui.Field<PictureBox>(f, "picConfig").Image)));
                // Boxes was cleared before the start, so any message box raised during startup
                // would show here.
                Assert.Empty(Ui.Boxes);
            }
            finally { Ui.Run(() => f.Close()); }
        }
    }
}
