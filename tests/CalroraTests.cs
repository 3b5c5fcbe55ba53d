/*
 * Exercises the calrora wizard, the image lookup, image references loaded through the XAML
 * compiler, the GxUtils drawing helpers and the color conversions. The wizard test drives a real
 * modal dialog by queuing actions on a WinForms timer, because Start does not return until the
 * dialog closes. The image tests build a throwaway folder of PNG strips and a groups file with
 * MakeLookup. Each cell in a strip is a single solid color, so reading one pixel shows which image
 * was drawn.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AlraNix.XAML;
using calrora;
using Welvilor.Utilities;
using Xunit;

namespace Tests
{
    public class CalroraTests
    {
        /// <summary>
        /// Searches the control tree depth first for the first Button whose Text matches exactly,
        /// including the mnemonic ampersand, and returns null when none matches.
        /// </summary>
        private static Button FindButton(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is Button && control.Text == text)
                    return (Button)control;
                Button inner = FindButton(control, text);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        // Starts the wizard and runs one step a timer tick inside its modal loop.
        private static DialogResult Run(WizardCtl wizard, params Action[] steps)
        {
            // Exceptions from a step, such as failed asserts, are caught inside the tick and kept
            // here so they can be thrown again after Start returns.
            Exception failure = null;
            int next = 0;
            Timer timer = new Timer();
            timer.Interval = 100;
            // Each tick runs a single step, 100 ms apart, so the dialog handles the messages from
            // one click before the next step checks the result.
            timer.Tick += delegate
            {
                try
                {
                    steps[next++]();
                }
                catch (Exception ex)
                {
                    failure = ex;
                    // Setting next to the step count stops the timer below and keeps later ticks
                    // from running steps. Closing the wizard lets Start return instead of waiting
                    // on steps that will never run.
                    next = steps.Length;
                    wizard.Close();
                }
                if (next == steps.Length)
                    timer.Stop();
            };
            timer.Start();
            // Start blocks in the dialog's modal loop while the timer's ticks drive the pages; its
            // argument is null here.
            DialogResult result = wizard.Start(null);
            timer.Dispose();
            if (failure != null)
                throw new Exception("wizard step failed", failure);
            return result;
        }

        [Fact]
        public void WizardWalksItsPagesAndGivesTheResults()
        {
            WizardCtl wizard = new WizardCtl();
            wizard.Init("Test", (ImageLookup)null, "Standard:New");
            wizard.AddPage("Welcome", "Welcome", "Hello<P>there", null, (string)null, false, null, -1);
            TextBox name = new TextBox();
            // The Name page binds the text box's Text property and starts it at "default". As step
            // two checks, it also sizes the box to 20 widths of an "X" in the wizard's font. The
            // other pages carry no control and pass -1.
            wizard.AddPage("Name", "Your name", "Type it", name, "Text", true, "default", 20);
            wizard.AddPage("Done", "Done", "Click Finish", null, (string)null, false, null, -1);
            ArrayList refused = new ArrayList();
            // Refuses the Name page while the box is empty and records each refusal, so the test
            // can check that exactly one Next was blocked.
            wizard.ValidatePage += (sender, page) =>
            {
                if (page.Name == "Name" && name.Text == "")
                {
                    refused.Add(page.Name);
                    return false;
                }
                return true;
            };
            int wizardChecks = 0;
            // Counts ValidateWizard calls; the test expects exactly one over the whole run.
            wizard.ValidateWizard += delegate { wizardChecks++; };
            // Back is found by its caption through the control tree.
            Button back = FindButton(wizard, "&Back");

            // Step trace: Next from Welcome. On Name, the box is emptied and Next is refused, so
            // the page stays at 1. "Ann" is typed and Back returns to 0. Next again shows the box
            // still holding "Ann" rather than the default. Next reaches Done, where the accept
            // button reads "&Finish", and clicking it closes the dialog with OK.
            DialogResult result = Run(wizard,
                () => { Assert.Equal(0, wizard.PageNumber); Assert.False(back.Enabled); wizard.AcceptButton.PerformClick(); },
                () =>
                {
                    Assert.Equal(1, wizard.PageNumber);
                    Assert.Equal("default", name.Text);
                    Assert.Equal(20 * Utility.GetTextWidth("X", wizard), name.Width);
                    name.Text = "";
                    wizard.AcceptButton.PerformClick();
                },
                () => { Assert.Equal(1, wizard.PageNumber); name.Text = "Ann"; back.PerformClick(); },
                () => { Assert.Equal(0, wizard.PageNumber); wizard.AcceptButton.PerformClick(); },
                () => { Assert.Equal("Ann", name.Text); wizard.AcceptButton.PerformClick(); },
                () => { Assert.Equal(2, wizard.PageNumber); Assert.Equal("&Finish", ((Button)wizard.AcceptButton).Text); wizard.AcceptButton.PerformClick(); });

            Assert.Equal(DialogResult.OK, result);
            Assert.Equal(new[] { "Name" }, refused.ToArray());
            Assert.Equal(1, wizardChecks);
            // GetResults is expected to hold only the Name page's final text, keyed by page name.
            Hashtable results = wizard.GetResults();
            Assert.Equal(1, results.Count);
            Assert.Equal("Ann", results["Name"]);
        }

        // A groups file with a 16 pixel strip (red, green, blue cells) and a 32 pixel one (yellow).
        internal static ImageLookup MakeLookup()
        {
            // Every call uses a new GUID-named temp folder, so tests share no files. The trailing
            // separator lets file names be appended with plain concatenation.
            string folder = Path.Combine(Path.GetTempPath(), "images-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            SaveStrip(folder + "small.png", 16, Color.Red, Color.Lime, Color.Blue);
            SaveStrip(folder + "large.png", 32, Color.Yellow);
            // Standard maps three IDs to the cells of the 16 pixel strip. View Icons takes its one
            // image from the 32 pixel strip and is marked Size Large.
            File.WriteAllText(folder + "groups.xml", @"<GROUPS>
  <GROUP ID=""Standard"" ImageList=""small""><IMAGE ID=""Save"" Index=""0"" /><IMAGE ID=""Open"" Index=""1"" /><IMAGE ID=""Help"" Index=""2"" /></GROUP>
  <GROUP ID=""View Icons"" ImageList=""large"" Size=""Large""><IMAGE ID=""Help"" Index=""0"" /></GROUP>
</GROUPS>");
            return new ImageLookup(folder + "groups.xml", folder);
        }

        /// <summary>
        /// Writes a horizontal strip of square cells, with cell i filled with cells[i] starting at
        /// x = i * size. For three 16 pixel cells the bitmap is 48 by 16.
        /// </summary>
        private static void SaveStrip(string path, int size, params Color[] cells)
        {
            using (Bitmap strip = new Bitmap(size * cells.Length, size))
            using (Graphics gx = Graphics.FromImage(strip))
            {
                for (int i = 0; i < cells.Length; i++)
                    using (SolidBrush brush = new SolidBrush(cells[i]))
                        gx.FillRectangle(brush, i * size, 0, size, size);
                strip.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Draws one image onto a blank size-by-size bitmap and returns its center pixel, which
        /// identifies the image because every cell is one solid color.
        /// </summary>
        private static Color Drawn(ImageLookup lookup, string group, string item, int size)
        {
            using (Bitmap bitmap = new Bitmap(size, size))
            using (Graphics gx = Graphics.FromImage(bitmap))
            {
                lookup.DrawWithAlphaTransparency(gx, 0, 0, group, item, size, null);
                return bitmap.GetPixel(size / 2, size / 2);
            }
        }

        [Fact]
        public void ImageLookupFindsDrawsAndExportsImages()
        {
            ImageLookup lookup = MakeLookup();
            // Image lists are grouped by pixel size, so the 16 pixel strip yields 3 images and the
            // 32 pixel strip yields 1. A 16 by 8 bitmap added at size 8 yields 2, one per 8 pixel
            // square.
            Assert.Equal(3, lookup.GetImageListForSize(16).Images.Count);
            Assert.Single(lookup.GetImageListForSize(32).Images);
            using (Bitmap tiny = new Bitmap(16, 8))
                Assert.True(lookup.AddImageList("tiny", tiny, 8));
            Assert.Equal(2, lookup.GetImageListForSize(8).Images.Count);

            ImageReference open = lookup.FindImage("Standard", "Open", 16);
            Assert.Equal(1, open.ImageIndex);
            Assert.Same(lookup.GetImageListForSize(16), open.ImageList);
            // Unknown items and unknown groups both resolve to index 2, the Help cell of the 16
            // pixel list. A request at 48 pixels gets the 32 pixel list, and an empty item name
            // yields null.
            Assert.Equal(2, lookup.FindImage("Standard", "Nope", 16).ImageIndex);
            Assert.Equal(2, lookup.FindImage("Other", "Save", 16).ImageIndex);
            Assert.Same(lookup.GetImageListForSize(32), lookup.FindImage("Other", "Save", 48).ImageList);
            Assert.Null(lookup.FindImage("Standard", "", 16));

            Assert.Equal(Color.Lime.ToArgb(), Drawn(lookup, "Standard", "Open", 16).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), Drawn(lookup, "Standard", "Nope", 16).ToArgb());
            // View Icons is drawn at the system icon size, and the yellow image from the 32 pixel
            // strip is expected for it.
            Assert.Equal(Color.Yellow.ToArgb(), Drawn(lookup, "View Icons", "Help", SystemInformation.IconSize.Width).ToArgb());

            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // "Standard:Save" gives group and item in one string, split by the colon. Pixel (8,8)
            // of the exported file lies inside the red cell.
            lookup.ExportImage("Standard:Save", file, false, Color.White, ImageFormat.Png);
            using (Bitmap exported = new Bitmap(file))
                Assert.Equal(Color.Red.ToArgb(), exported.GetPixel(8, 8).ToArgb());
        }

        [Fact]
        public void FindImageShortcutOnlyReturnsTheSameRequest()
        {
            ImageLookup lookup = MakeLookup();
            // After a lookup at 16, the same item asked for at 32 must report Size 32. After a
            // missed item, a different item must get its own ComID rather than the previous
            // request's fallback.
            lookup.FindImage("Standard", "Save", 16);
            Assert.Equal(32, lookup.FindImage("Standard", "Save", 32).Size);

            lookup.FindImage("Standard", "Nope", 16);
            Assert.Equal("Standard:Help", lookup.FindImage("Standard", "Help", 16).ComID);
        }

        // Loads an image reference through the compiler with the lookup as its service.
        private static ImageReference LoadImageReference(ImageLookup lookup, string text)
        {
            // The compiler gets the lookup as a service, the calrora module for resolving tag
            // names and "calrora" as the prefix. The loaded reference is expected to take
            // PicLookup from that service.
            Compiler compiler = new Compiler();
            compiler.AddService(typeof(ImageLookup), lookup);
            Compiler.InstantiateParams inst = new Compiler.InstantiateParams();
            inst.originalText = text;
            inst.modules = new Module[] { typeof(ImageReference).Module };
            inst.prefixes = new string[] { "calrora" };
            return (ImageReference)compiler.Instantiate(inst).Object;
        }

        [Fact]
        public void ImageReferenceLoadedByTheCompilerFindsItsImage()
        {
            ImageLookup lookup = MakeLookup();
            ImageReference image = LoadImageReference(lookup, @"<ImageReference Group=""Standard"" Item=""Open"" />");

            Assert.Same(lookup, image.PicLookup);
            Assert.Equal(1, image.ImageIndex);
            Assert.Same(lookup.GetImageListForSize(16), image.ImageList);
            using (Bitmap bitmap = new Bitmap(16, 16))
            using (Graphics gx = Graphics.FromImage(bitmap))
            {
                // Draw and GetIcon both render the Open cell, so the center pixel of each is lime.
                image.Draw(gx, 0, 0);
                Assert.Equal(Color.Lime.ToArgb(), bitmap.GetPixel(8, 8).ToArgb());
            }
            using (Icon icon = image.GetIcon())
            using (Bitmap drawn = icon.ToBitmap())
                Assert.Equal(Color.Lime.ToArgb(), drawn.GetPixel(8, 8).ToArgb());
        }

        [Fact]
        public void SmallImageReferenceAsksForTheSmallImage()
        {
            ImageLookup lookup = MakeLookup();
            // An unknown group and item still land on the 16 pixel list at index 2, the same
            // fallback FindImage gives.
            ImageReference image = LoadImageReference(lookup, @"<SmallImageReference Group=""Toolbar"" Item=""Zzz"" />");
            Assert.Same(lookup.GetImageListForSize(16), image.ImageList);
            Assert.Equal(2, image.ImageIndex);
        }

        [Fact]
        public void GxUtilsRoundsAndFills()
        {
            // The rounded path built with last argument 20 keeps the bounds of its rectangle: x
            // 10, y 20, width 100, height 50.
            using (GraphicsPath path = GxUtils.Instance.GetGraphicsPath(10, 20, 100, 50, 20))
                Assert.Equal(new RectangleF(10, 20, 100, 50), path.GetBounds());

            using (Bitmap rounded = RoundedRedSquare(20))
            {
                // With radius 20 the corner pixel (0,0) becomes fully transparent, while (20,20)
                // stays red.
                Assert.Equal(0, rounded.GetPixel(0, 0).A);
                Assert.Equal(Color.Red.ToArgb(), rounded.GetPixel(20, 20).ToArgb());
            }

            using (Bitmap bitmap = new Bitmap(100, 10))
            using (Graphics gx = Graphics.FromImage(bitmap))
            {
                Rectangle area = new Rectangle(0, 0, 100, 10);
                GxUtils.Instance.FillGradientHoriz(gx, Color.Red, Color.Blue, area, area);
                // The fill runs red to blue from left to right, so red dominates near x = 2 and
                // blue dominates near x = 97. The thresholds allow for interpolation.
                Assert.True(bitmap.GetPixel(2, 5).R > 200 && bitmap.GetPixel(2, 5).B < 50);
                Assert.True(bitmap.GetPixel(97, 5).B > 200 && bitmap.GetPixel(97, 5).R < 50);
            }
        }

        [Fact]
        public void AddCornersToImageUsesItsRadius()
        {
            // Pixel (2,2) is about 2.8 pixels from the center (4,4) of a radius 4 corner arc, so
            // it lies inside and stays red. With radius 20 it would be cut away.
            using (Bitmap rounded = RoundedRedSquare(4))
                Assert.Equal(Color.Red.ToArgb(), rounded.GetPixel(2, 2).ToArgb());
        }

        private static Bitmap RoundedRedSquare(int radius)
        {
            // red is disposed when this method returns, so the test relies on AddCornersToImage
            // returning a bitmap that does not depend on it.
            using (Bitmap red = new Bitmap(40, 40))
            {
                using (Graphics gx = Graphics.FromImage(red))
                    gx.Clear(Color.Red);
                return (Bitmap)GxUtils.Instance.AddCornersToImage(null, red, radius, true, true);
            }
        }

        [Fact]
        public void ColorsConvertBlendAndPack()
        {
            float r = 0, g = 0, b = 0, h = 0, s = 0, l = 0;
            // HSL uses a 0 to 240 scale. Hue 0 with saturation 240 and luminance 120 is pure red,
            // and hue 80, a third of 240, is pure green. Blue converts back to hue 160, two
            // thirds, and a gray has saturation 0.
            Colors.ColorUtil.HSLToRGB(0, 240, 120, ref r, ref g, ref b);
            Assert.Equal(new[] { 255f, 0f, 0f }, new[] { r, g, b });
            Colors.ColorUtil.HSLToRGB(80, 240, 120, ref r, ref g, ref b);
            Assert.Equal(new[] { 0f, 255f, 0f }, new[] { r, g, b });
            Colors.ColorUtil.RGBToHSL(0, 0, 255, ref h, ref s, ref l);
            Assert.Equal(new[] { 160f, 240f, 120f }, new[] { h, s, l });
            Colors.ColorUtil.RGBToHSL(128, 128, 128, ref h, ref s, ref l);
            Assert.Equal(0f, s);

            // The expected (255, 70, 0, 0) matches weighting red by 70/255 and black by the rest:
            // 255 * 70 / 255 = 70.
            Color blend = Colors.ColorUtil.CalculateColor(Color.Red, Color.Black, 70);
            Assert.Equal(Color.FromArgb(255, 70, 0, 0), blend);

            // COLORREF puts red in the low byte, so (1,2,3) packs to 0x030201, and the Get*Value
            // helpers unpack it in R, G, B order.
            uint colorRef = Colors.ColorUtil.GetCOLORREF(Color.FromArgb(1, 2, 3));
            Assert.Equal(0x030201u, colorRef);
            Assert.Equal(new byte[] { 1, 2, 3 }, new[] { Colors.ColorUtil.GetRValue(colorRef), Colors.ColorUtil.GetGValue(colorRef), Colors.ColorUtil.GetBValue(colorRef) });
        }
    }
}
