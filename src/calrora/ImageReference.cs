/*
 * Names a picture by Group and Item and draws it, or an Icon made from it, through an ImageLookup
 * service. FinishedSetup fetches that service and copies ImageIndex and ImageList from the
 * matching entry. The lookup fields aren't serialized, so a deserialized object draws nothing
 * until FinishedSetup runs again.
 */
#region Using directives

using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AlraNix.XAML;

#endregion

namespace calrora
{
    /// <summary>
    /// Summary description for ImageReference.
    /// </summary>
    /// 
    [Serializable]
    public class ImageReference : IXAMLItem
    {
        /// <summary>
        /// Encodes the first ImageList image to PNG in memory and discards it; throws if ImageList
        /// is null or empty.
        /// </summary>
        public void Ping()
        {
            MemoryStream mem = new MemoryStream();
            ImageList.Images[0].Save(mem, ImageFormat.Png);
            mem.Close();
        }

        /// <summary>
        /// Shallow copy into iref: ImageList and PicLookup are shared.
        /// </summary>
        internal void Copy(ImageReference iref)
        {
            iref.Group = Group;
            iref.ImageIndex = ImageIndex;
            iref.ImageList = ImageList;
            iref.Item = Item;
            iref.PicLookup = PicLookup;
            iref.Size = Size;
        }

        /// <summary>
        /// Deserialization leaves these null and ImageIndex 0, not -1.
        /// </summary>
        [NonSerialized] public ImageLookup PicLookup = null;
        [NonSerialized] public ImageList ImageList = null;
        [NonSerialized] public int ImageIndex = -1;

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Returns an icon that owns a copy of image; the image and its icon handle are released.
        /// </summary>
        protected static Icon CopyToIcon(Bitmap image)
        {
            IntPtr handle = image.GetHicon();
            Icon wrapper = Icon.FromHandle(handle);
            // FromHandle doesn't own the handle, so the clone is taken before the handle is
            // destroyed.
            Icon icon = (Icon)wrapper.Clone();
            wrapper.Dispose();
            DestroyIcon(handle);
            image.Dispose();
            return icon;
        }

        /// <summary>
        /// Size passed to every DrawWithAlphaTransparency call.
        /// </summary>
        public int Size = GxUtils.Instance.SmallIconSize.Width;

        public string Group = "";
        public string Item = "";

        public string ComID
        {
            get
            {
                return Group + ":" + Item;
            }
        }

        public virtual Icon GetIcon()
        {
            Bitmap image = new Bitmap(GxUtils.Instance.SmallIconSize.Width,
                GxUtils.Instance.SmallIconSize.Height);

            Graphics gx = Graphics.FromImage(image);
            gx.Clear(Color.Transparent);

            if (PicLookup != null)
                PicLookup.DrawWithAlphaTransparency(gx, 0, 0, Group, Item, Size, null);
            gx.Dispose();

            return CopyToIcon(image);
        }

        public void Draw(Graphics gx, int x, int y)
        {
            if (PicLookup != null)
                PicLookup.DrawWithAlphaTransparency(gx, x, y, Group, Item, Size, null);
        }

        /// <summary>
        /// cx and cy don't affect drawing.
        /// </summary>
        public void Draw(Graphics gx, int x, int y, int cx, int cy)
        {
            if (PicLookup != null)
                PicLookup.DrawWithAlphaTransparency(gx, x, y, Group, Item, Size, null);
        }

        public override string ToString()
        {
            return ComID;
        }

        #region IXAMLItem Members

        /// <summary>
        /// services must supply an ImageLookup; FindImage gets true unless this is a
        /// SmallImageReference, and a null result leaves ImageIndex and ImageList unchanged.
        /// </summary>
        public void FinishedSetup(IServiceProvider services)
        {
            PicLookup = (ImageLookup)services.GetService(typeof(ImageLookup));

            ImageReference info = PicLookup.FindImage(Group, Item, !(this is SmallImageReference));

            if (info != null)
            {
                ImageIndex = info.ImageIndex;
                ImageList = info.ImageList;
            }
        }
        #endregion
    }

    [Serializable]
    public class LargeImageReference : ImageReference
    {
        /// <summary>
        /// Copies from iref into this object.
        /// </summary>
        public void Initialize(ImageReference iref)
        {
            iref.Copy(this);
        }

        public override Icon GetIcon()
        {
            // Bitmap uses the system icon size, but the picture is still drawn at Size.
            Bitmap image = new Bitmap(SystemInformation.IconSize.Width,
                SystemInformation.IconSize.Height);

            Graphics gx = Graphics.FromImage(image);
            gx.Clear(Color.Transparent);

            if (PicLookup != null)
                PicLookup.DrawWithAlphaTransparency(gx, 0, 0, Group, Item, Size, null);
            gx.Dispose();

            return CopyToIcon(image);
        }
    }

    [Serializable]
    public class SmallImageReference : ImageReference
    {
        public void Initialize(ImageReference iref)
        {
            iref.Copy(this);
        }
    }
}
