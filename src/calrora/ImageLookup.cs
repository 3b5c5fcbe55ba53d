/*
 * Reads an XML description of icon groups, cuts strip bitmaps into square ImageLists, and maps
 * "group:item" ids to cells for lookup, drawing and export. Load parses GROUPS/GROUP/IMAGE
 * elements into GroupLookup, then calls AddImageList once for each distinct ImageList name.
 * AddImageList takes the bitmap from the resource assembly when one is set, else from searchPath
 * plus the name plus ".png". Each list is stored by id in ImageLists, by pixel size in
 * ImageListsBySize, and its source bitmap in SourceImages, which the drawing methods read
 * directly. FindImage caches references by group, item and size, and falls back to a "Help" entry
 * when a lookup fails.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

namespace calrora
{
	public class ImageLookup
	{
		/// <summary>
		/// Load replaces only this table; the other tables keep their entries.
		/// </summary>
		public Hashtable ImageLists=new Hashtable();
		/// <summary>
		/// Holds one ImageList per pixel size; AddImageList throws when a second list of the same
		/// size arrives.
		/// </summary>
		private Hashtable ImageListsBySize=new Hashtable();
		/// <summary>
		/// Keeps the unsliced bitmaps by list id; drawing reads cells from these rather than from
		/// the ImageList.
		/// </summary>
		public Hashtable SourceImages=new Hashtable();
		/// <summary>
		/// The last group, entry and reference resolved by FindImage, checked as a shortcut before
		/// the tables.
		/// </summary>
		public GroupEntry LastGroup=null;
		public ImageEntry LastItem=null;
		public ImageReference LastImageReference=null;
		private Assembly ResourceAssembly;
		private string ResourceNamespace;
		public Hashtable GroupLookup=new Hashtable();
		
		/// <summary>
		/// FindImage results keyed "group.item.size", e.g. "Standard.Help.16".
		/// </summary>
		private Hashtable imageCache=new Hashtable();

		public ImageLookup()
		{
		}

		public ImageLookup(string filename, string searchPath)
		{
			// The finally block closes the file even when parsing throws.
			Stream ImageSource=File.OpenRead(filename);
			try
			{
				Load(ImageSource, searchPath);
			}
			finally
			{
				ImageSource.Close();
			}
		}

		public ImageLookup(Stream stream,  string searchPath)
		{
			Load(stream, searchPath);
		}

		/// <summary>
		/// Assembly and namespace are set before Load because AddImageList reads them while
		/// loading.
		/// </summary>
		public ImageLookup(Stream stream, Assembly resources, string nspace, string searchPath)
		{
			ResourceAssembly=resources;
			ResourceNamespace=nspace;
			Load(stream, searchPath);
		}


		/// <summary>
		/// searchPath is prefixed as is, so "img/" and list "icons" give "img/icons.png"; the group
		/// Width becomes the cell size.
		/// </summary>
		public void Load(Stream stream,  string searchPath)
		{
			ImageLists=new Hashtable();
			LoadFile(stream);

			// Collect Displaysize entries

			Hashtable DisplaySize=new Hashtable();
			foreach (DictionaryEntry d in GroupLookup)
			{
				GroupEntry ge=(GroupEntry)d.Value;
				// Several groups may share one image list; only the first group seen sets its cell
				// size.
				if (!DisplaySize.Contains(ge.ImageListName))
				{
					DisplaySize.Add(ge.ImageListName, ge);
					AddImageList(ge.ImageListName, searchPath+ge.ImageListName+".png", (int)ge.Width);
				}
			}
		}

		/// <summary>
		/// Registers the list only by id, not by size or in SourceImages, so the drawing methods
		/// cannot use it.
		/// </summary>
		public bool AddImageList(string id, ImageList il)
		{

			ImageLists.Add(id, il);
			return true;
		}

		public bool AddImageList(string id, string fileName, int size)
		{
			Image image=null;
			if (ResourceAssembly!=null)
			{
				// The resource name is namespace, a dot, then fileName, which already carries the
				// searchPath prefix.
				Stream s=ResourceAssembly.GetManifestResourceStream(ResourceNamespace+"."+fileName);
				if (s!=null)
				{
					image=Image.FromStream(s);
				}
			}
			if (null==image)
			{
				try
				{
					// Only FileNotFoundException is caught; other load failures propagate.
					image=Image.FromFile(fileName);
				}
				catch(FileNotFoundException)
				{
					// If we're here it's because when trying to load the image
					// from the resources it was not found, and this should be a fatal error.
					// The local file load is just for debugging purposes.  That is why I swallow
					// the exception.
					if (image==null) return false;
				}
			}
			bool ret=AddImageList(id, image, size);
			return ret;
		}


		public ImageList GetImageListForSize(bool largeSmall)
		{
return  GetImageListForSize(largeSmall ? SystemInformation.IconSize.Width : GxUtils.Instance.SmallIconSize.Height);
		}

		public ImageList GetImageListForSize(int size)
		{
			if (!ImageListsBySize.Contains(size)) return null;

			return (ImageList)ImageListsBySize[size];
		}

		public Hashtable GetGroupsForSize(int size)
		{
			Hashtable rt=new Hashtable();
			foreach(GroupEntry ge in GroupLookup.Values)
			if (ge.Height==size) rt.Add(ge.ID, ge);
			return rt;
		}

		/// <summary>
		/// Slices the image row by row into square cells. A 64x48 image with size 16 gives 4
		/// columns, 3 rows and 12 images; pixels beyond a multiple of size are ignored.
		/// </summary>
		public bool AddImageList(string id, Image image, int size)
		{
			ImageList l=new ImageList();
			// The check runs before anything is stored, so a rejected size leaves every table
			// unchanged.
			if (ImageListsBySize.Contains(size)) throw new ApplicationException("Only one imagelist filename per size is allowed");
			ImageListsBySize.Add(size, l);

			l.ImageSize=new Size(size, size);
			l.ColorDepth=ColorDepth.Depth24Bit;
			l.TransparentColor=Color.White;
			int rows=image.Height / size;
			int cols=image.Width / size;
			int stripwidth=cols * size;

			int i=size;
			for(int r=0;r<rows;r++)
			{
				Size size2=new Size(cols * size, size);
				Bitmap bmp=new Bitmap(size2.Width, size2.Height);
				Graphics g=Graphics.FromImage(bmp);
				// The fill shows wherever the source row is transparent.
				g.FillRectangle(Brushes.LightGoldenrodYellow, 0, 0, bmp.Width, bmp.Height);
				
				g.DrawImage(image,
					new Rectangle(0, 0, bmp.Width, bmp.Height),
					0, r * size,
					size * cols, size,
					GraphicsUnit.Pixel);
				// The list has one transparent colour, so the top-left pixel of the last row wins.
				l.TransparentColor=bmp.GetPixel(0,0);

				// AddStrip appends cols images per row, so index = row*cols+col, matching
				// ImageEntry.Index.
				l.Images.AddStrip(bmp);
				// the lock is released again, so the list can read the row when it builds its images
				bmp.UnlockBits(bmp.LockBits(new Rectangle(0,0,Math.Min(10,bmp.Width),Math.Min(10,bmp.Height)), System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat));
				g.Dispose();
			}

			
			// Add throws if this id was already registered.
			ImageLists.Add(id, l);
			SourceImages.Add(id, image);
			return true;
		}

		/// <summary>
		/// Returns the imageID for a combination of Group and item 
		/// </summary>
		/// <param name="group">Group </param>
		/// <param name="item">Item </param>
		/// <returns></returns>
		public static string Combine(string group, string item)
		{
			// Combine("Standard","Help") gives "Standard:Help".
			return group+":"+item;
		}
		/// <summary>
		/// Splits a combined imageID and returns the item Group
		/// </summary>
		/// <param name="id">combined Id</param>
		/// <returns></returns>
		public static string GetGroup(string id)
		{
			if (id==null) return "";
			// Only the text before the first colon counts: "a:b:c" gives "a".
			string [] parts=id.Split(':');
			return parts[0];
		}
		/// <summary>
		/// Splits a combined imageID and returns the item Id
		/// </summary>
		/// <param name="id">combined Id</param>
		/// <returns></returns>
		public static string GetItem(string id)
		{
			if (id==null) return "";
			string [] parts=id.Split(':');
			// With no colon the item is empty; "a:b:c" gives "b".
			if (parts.Length==1) return "";
			return parts[1];
		}


		public void ExportImage(string image, string file, bool largeSmall)
		{
			ExportImage(image, file, largeSmall, SystemColors.Window);
		}

		public void ExportImage(string image, string file, bool largeSmall, Color backColor)
		{
			ExportImage(image, file, largeSmall, backColor, ImageFormat.Jpeg);
		}

		public void ExportImage(string image, string file, bool largeSmall, Color backColor, ImageFormat format)
		{


			// True picks the system large icon width, false the small icon height, as in
			// GetImageListForSize.
			int size=largeSmall ? SystemInformation.IconSize.Width : GxUtils.Instance.SmallIconSize.Height;

			Bitmap jpg=new Bitmap(size, size);
			Graphics gx=Graphics.FromImage(jpg);

			string g=GetGroup(image);
			string i=GetItem(image);
	
			ImageReference iref=FindImage(g,i, largeSmall);
			// The clear gives formats without alpha, such as JPEG, a solid background; the file is
			// written only when the image is found.
			gx.Clear(backColor);
			if (iref!=null)
			{
				if (largeSmall)
				{
					DrawWithAlphaTransparency(gx, 0, 0, iref.Group, iref.Item, size, null);
				}
				else DrawWithAlphaTransparency(gx, 0, 0, iref.Group, iref.Item, size, null);
				jpg.Save(file, format);
			}
			jpg.Dispose();
			gx.Dispose();
		}


		public void DrawDropShadowText(string text, Graphics gx, Brush brush, Font font, int x, int y, int width, int height, Color shadowColor, StringFormat sf)
		{

			// A null format falls back to GenericTypographic.
			if(sf==null) sf=StringFormat.GenericTypographic;

			Rectangle mainRect=new Rectangle(x,y,width, height);
			Rectangle relRect=new Rectangle(0,0, width, height);

			// Text is drawn at one-third scale with alpha 150, then stretched back offset by 3
			// pixels, which blurs it into a shadow; width 90 and height 30 give a 30x10 bitmap.
			Bitmap bmp=new Bitmap(width/3, height/3);
			Graphics bmpGraphics=Graphics.FromImage(bmp);
			bmpGraphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAlias;
			Matrix scale=new Matrix(.33f,0,0,.33f,0,0);
			bmpGraphics.Transform=scale;				

			SolidBrush shadowBrush=new SolidBrush(Color.FromArgb(150, shadowColor));
			bmpGraphics.DrawString(text, font, shadowBrush, relRect, sf);
			shadowBrush.Dispose();
			bmpGraphics.Dispose();
			gx.InterpolationMode=InterpolationMode.HighQualityBicubic;
			
			gx.DrawImage(bmp, new Rectangle(x+3,y+3,width,height),0 ,0,bmp.Width, bmp.Height, GraphicsUnit.Pixel);

			// Sharp text goes on top of the blurred shadow.
			gx.DrawString(text, font, brush, mainRect, sf);

			bmp.Dispose();
		}

		public void DrawHaloText(string text, Graphics gx, Brush brush, Font font, int x, int y, int width, int height, Color shadowColor, StringFormat sf)
		{
			Rectangle mainRect=new Rectangle(x,y,width, height);
			Rectangle relRect=new Rectangle(0,0, width, height);

			// Same idea at quarter scale: the outline is stroked with a 3-pixel pen and filled,
			// then stretched over the text with no offset to form a halo.
			Bitmap bmp=new Bitmap(width/4, height/4);

			GraphicsPath path=new GraphicsPath();
			path.AddString(text, font.FontFamily, (int)font.Style,  font.Size, relRect, sf);

			Graphics bmpGraphics=Graphics.FromImage(bmp);
			Matrix scale=new Matrix(.25f,0,0,.25f,-.25f,-.25f);
			bmpGraphics.SmoothingMode=SmoothingMode.AntiAlias;
			bmpGraphics.Transform=scale;

			Pen shadowPen=new Pen(shadowColor, 3);

			bmpGraphics.DrawPath(shadowPen, path);
			shadowPen.Dispose();

			SolidBrush shadowBrush=new SolidBrush(shadowColor);

			bmpGraphics.FillPath(shadowBrush, path);

			shadowBrush.Dispose();
			bmpGraphics.Dispose();

			gx.SmoothingMode=SmoothingMode.AntiAlias;
			gx.InterpolationMode=InterpolationMode.HighQualityBicubic;
			gx.DrawImage(bmp, mainRect ,0 ,0,bmp.Width, bmp.Height, GraphicsUnit.Pixel);
			gx.DrawString(text, font, brush, mainRect, sf);
			// This clears any transform the caller had set on gx.
			gx.ResetTransform();
			path.Dispose();
		}

		public void Draw(Graphics gx, int destX, int destY, ImageReference iref, int size)
		{
			// iref must not be null.
			DrawWithAlphaTransparency(gx, destX, destY, iref.Group, iref.Item, size, null);
		}

		public void DrawWithAlphaTransparency(Graphics gx, int destX, int destY, string group, string item, int size, ImageAttributes attr)
		{
			// An empty group or item draws nothing.
			if (group == "" || item=="") return;
			
			GroupEntry ge=(GroupEntry)GroupLookup[group];
			
			int cellSize= size;
			// At the system large icon width, cells are read at 32 pixels; otherwise the cell
			// equals the destination size.
			if (size == SystemInformation.IconSize.Width) 
				cellSize=32;
			
			// An unknown group falls back to "Standard" or "View Icons", and an unknown item to
			// that group's "Help"; if neither exists it throws.
			if(ge==null)
				ge=(GroupEntry)GroupLookup[(size==GxUtils.Instance.SmallIconSize.Width) ? "Standard" : "View Icons"];
			
			ImageLookup.ImageEntry ie;
			
			ie=(ImageEntry)ge.Images[item];

			if(ie==null)
				ie=(ImageEntry)ge.Images["Help"];

			Image image;

			image=(Image)SourceImages[ge.ImageListName];

			if (ie==null) throw new ApplicationException("Image not found: "+ group+":"+item);
			
			// A 256-pixel-wide source with 16-pixel cells has 16 columns; index 35 gives column 3,
			// row 2, source (48,32).
			int cols=image.Width / cellSize;

			int x=ie.Index % cols;
			int y=ie.Index / cols;


			// attr lets callers apply ImageAttributes such as colour matrices.
			if (attr==null)
				gx.DrawImage(image,
					new Rectangle(destX, destY, size, size),
					x * cellSize, y * cellSize,
					cellSize, cellSize,
					GraphicsUnit.Pixel);
			else	
					gx.DrawImage(image,
					new Rectangle(destX, destY, size, size),
					x * cellSize, y * cellSize,
					cellSize, cellSize,
					GraphicsUnit.Pixel, 
					attr);
		}


		public ImageReference FindImage(string group, string item, bool largeSmall)
		{
			return FindImage(group, item, largeSmall ? 
SystemInformation.IconSize.Width : GxUtils.Instance.SmallIconSize.Height);
		}

		public ImageReference FindImage(
			string groupItem,
			bool largeSmall
			)
		{

			string group=GetGroup(groupItem);
			string item=GetItem(groupItem);


			return FindImage(group, item, largeSmall);
		}

		public ImageReference FindImage(
			string group,
			string item,
			int size)
		{
			string key= group+"."+item+"."+size;
			if (!imageCache.Contains(key))
			{
				ImageReference r=new ImageReference();
				r.Size=size;
				r.Group=group;
				r.Item=item;
				r.PicLookup=this;
				GroupEntry g=null;


				// Empty parts return null before caching, so they are looked up again on every
				// call.
				if (group == "" || item=="") return null;

				// The last reference is returned only when it was made for the same group, item and size.
				if (LastGroup!=null)
					if (LastGroup.ID==group)
					{
						g=LastGroup;
						if (LastImageReference.Group==group && LastImageReference.Item==item && LastImageReference.Size==size) return LastImageReference;
					}

				if(g==null)
					g=(GroupEntry)GroupLookup[group];

				// An unknown group maps to the "Help" item of "Standard" or "View Icons", chosen
				// by size.
				if(g==null)
				{
					if (size==GxUtils.Instance.SmallIconSize.Width) 
					{
						g=(GroupEntry)GroupLookup["Standard"];
						item="Help";
					}
					else 
					{
						g=(GroupEntry)GroupLookup["View Icons"];
						item="Help";
					}
				}
				
				ImageLookup.ImageEntry ie; 
				
				ie=(ImageEntry)g.Images[item];

				// An unknown item falls back to "Standard" Help whatever the size.
				if (ie==null)
				{
					g=(GroupEntry)GroupLookup["Standard"];
					ie=(ImageEntry)g.Images["Help"];
				}
				r.ImageIndex=ie.Index;
				
				
				string imageListID=g.ImageListName;
				// An empty list name returns null and is not cached.
				if (imageListID=="") return null;
				r.ImageList=(ImageList)ImageLists[imageListID];
				if (r.ImageList==null) throw new ApplicationException("ImageList '"+imageListID+"' not found");

				LastGroup=g;
				LastItem=ie;
				LastImageReference=r;
				// The reference keeps the requested group and item even when it points at a
				// fallback "Help" index.
				imageCache[key]=r;
				return r;


			}
			else
			{
				return (ImageReference)imageCache[key];
			}
		}

		public int SizeOfGroup(string group)
		{
			// The group must exist in GroupLookup.
			GroupEntry g=(GroupEntry)GroupLookup[group];
			return (int)g.Width;

		}

		/// <summary>
		/// An unknown group gives an empty list; order follows Hashtable enumeration, not Index.
		/// </summary>
		public ArrayList ItemsForGroup(string group)
		{
			GroupEntry g=(GroupEntry)GroupLookup[group];
			if (g==null) return new ArrayList();
			ArrayList a=new ArrayList();
			foreach(ImageEntry e in g.Images.Values)
			{
				ImageReference r=new ImageReference();
				r.Size=(int)g.Width;
				r.Group=g.ID;
				r.Item=e.ID;
				r.ImageIndex=e.Index;
				r.ImageList=(ImageList)ImageLists[g.ImageListName];
				a.Add(r);
			}
			return a;
		}

		private void LoadFile(Stream stream)
		{
			// A strict layout is expected: an optional declaration, a GROUPS root, then GROUP
			// elements holding only IMAGE elements. Whitespace is skipped so each Read lands on
			// the next node, and no external resources are resolved.
			XmlTextReader r=new XmlTextReader(stream);
			r.XmlResolver=null;
			r.WhitespaceHandling=WhitespaceHandling.None;


			r.Read();
			if (r.NodeType==XmlNodeType.XmlDeclaration) r.Read();
			if (r.NodeType!=XmlNodeType.Element) throw new ApplicationException("Bad XML file format");

			if (r.Name!="GROUPS") throw new ApplicationException("Bad XML file format, expected GROUPs");

			r.Read();
			while(r.NodeType==XmlNodeType.Element && r.Name=="GROUP")
			{
				GroupEntry group=new GroupEntry();
				group.ID=r.GetAttribute("ID");
				group.ImageListName=r.GetAttribute("ImageList");
				string size=r.GetAttribute("Size");
				// A missing Size gives 16, "large" in any case gives 32, anything else is parsed;
				// Width copies Height so cells are square.
				if (size==null) group.Height=16; 
				else if (size.ToUpper()=="LARGE") group.Height=32;
				else group.Height=Int64.Parse(size);
				group.Width=group.Height;
				if (group.ID=="") throw new ApplicationException("Group attribute ID expected");

				// A duplicate group ID throws here.
				GroupLookup.Add(group.ID, group);

				if (r.Name!="GROUP") throw new ApplicationException("Expected GROUP");
				r.Read();
				while(r.Name!="GROUP" && r.NodeType==XmlNodeType.Element && r.Name=="IMAGE")
				{
					ImageEntry image=new ImageEntry();
					image.Group=group.ID;
					image.ID=r.GetAttribute("ID");
					// A missing Index attribute converts to 0.
					image.Index=Convert.ToInt16(r.GetAttribute("Index"));

					if (image.ID=="") throw new ApplicationException("IMAGE attribute ID expected");

					// A duplicate image ID within one group throws here.
					group.Images.Add(image.ID, image);
					r.Read();
				}

				if (r.Name!="GROUP" && r.NodeType!=XmlNodeType.EndElement) throw new ApplicationException("Expected /GROUP");
				r.Read();


			}

			// After the last GROUP the reader must stand on </GROUPS>.
			if (r.NodeType!=XmlNodeType.EndElement || r.Name!="GROUPS")
			{
				throw new ApplicationException("Expected </GROUPS>");
			}
			r.Close();
		}


		/// <summary>
		/// Index is the cell's row-major position in its group's strip image.
		/// </summary>
		public class ImageEntry
		{
			public string ID="";
			public int Index=-1;
			public string Group="";
			public ImageEntry()
			{

			}
		}

		/// <summary>
		/// Width and Height are kept equal; Images is keyed by item ID.
		/// </summary>
		public class GroupEntry
		{
			public string ID="";
			public string ImageListName="";
			public long Width=-1;
			public long Height=-1;
			public Hashtable Images=new Hashtable();

			public GroupEntry()
			{
			}
		}
	}
}
