namespace AlraNix.XAML {
	using System;
	using System.Data;
	using System.Collections;
	using System.Drawing;
	using System.Drawing.Design;
	using System.Reflection;
	using System.Reflection.Emit;
	using System.ComponentModel;
	using System.ComponentModel.Design.Serialization;
	using System.ComponentModel.Design;
	using System.IO;
	using System.Globalization;
	using System.Text;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	using Welvilor.Utilities;

	public class Compiler : IServiceProvider {

		// ------ Events

		//
		//	Derive events

		// used to derive objects
		public delegate void DeriveObjectHandler(object sender, DerivationFixUpItem fixUp);
		public event DeriveObjectHandler DeriveObject {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				DeriveObjectBroadcaster += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				DeriveObjectBroadcaster -= value;
			}
		}
		private DeriveObjectHandler DeriveObjectBroadcaster = null;

		public delegate void ErrorHandler(object sender, Exception ex);
		public event ErrorHandler ErrorNotify {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				ErrorBroadcaster += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				ErrorBroadcaster -= value;
			}
		}
		private ErrorHandler ErrorBroadcaster = null;

		public delegate void FindObjectDelegate(object obj, string path);


		// ------ Globals

		public static string KeyID = "_Key";
		public static string ValueKeyName = "Value";
		public static string ReferenceKeyName = "Reference";
		public static string SystemPrefix = "System.";
		public static string PathKeyName = "Path";
		public static string[] CloseTags = { "/", ">" };

		 private Hashtable CreatedItems = new Hashtable();						// keeps track of created items
		private ArrayList CreatedItemsInOrder = new ArrayList();				// objects in the order they where created
		private Tokenizer Tokens = null;										// tokenized xml
		private ArrayList Modules = null;										// modules where classes can be found
		private ArrayList Prefixes = new ArrayList();							// list of namespace prefixes
		private ArrayList FixUps = new ArrayList();								// list of references to resolve later
		private ArrayList DerivationFixUps = new ArrayList();					// list of derivations to notify

		// used when reloading
		private ArrayList OriginalFixUps = null;								// saved FixUps

		private Hashtable typesInModulesCache = new Hashtable();				//
		private Hashtable constructorsForTypeCache = new Hashtable();			//

		private object Root;
		private int Count = 0;													// counter for object instantiation
		public bool DelayedFixUp = false;

		public string IDField = "ID";											// field that holds the id of an object
		public string NameField = "Name";										// field that holds the name of an object

		private Hashtable Services = new Hashtable();							// services provided to this parser

		// used so not only case-significant tag names can be used
		private Hashtable typeCache = new Hashtable();							// cache for type info to speed up future access
		internal static readonly Hashtable converterCache = new Hashtable();	// for speed

		// ------ Internal Classes

		// item to resolve at end of parsing
		private class FixUpItem {
			public FieldOrPropertyInfo Field;
			public object Instance;
			public string Location;
			public object Path;
			public int ArrayPosition;
			public bool AddToArray = false;
			public object Key;
		}

		public class DerivationFixUpItem {
			public IXamlDerivable Object;		// to derive
			public object Parent;				// the parent of the object
			public string Field;				// field of that object

			public object Root;					// the root object that is usually passed with the deriveobject event
		}

		// special instantiation parameters that we can use for complex instantiations
		public class InstantiateParams {
			public Module[] modules = null;
			public object root = null;
			public byte[] buffer = null;
			public bool isBinary = false;
			public string originalText = null;
			public string[] prefixes;
		}

		// xml tag
		public class Tag {
			public string Class = "";												// Class="?"
			public string ID = "";													// ID="?"
			public string LiteralID = null;											// the tag object itself
			public Hashtable Properties = new Hashtable();							// properties of the class instance
			public bool IsClose = false;											// <someclass />
			public Hashtable ChildTags = new Hashtable();							// list of child tags
			public Tag Parent;														// the parent tag
			public string Key = null;												// _Key="?"
			public object Object = null;											// the actual class instance

		}

		private enum TagType {
			ttOpen,
			ttClose,
			ttOpenClose
		};

		// ----- Parser Functions

		// ResetFixUps - restores the fix-ups saved after the last instantiation
		public void ResetFixUps() {
			// Instantiate keeps the list object before FixUp runs. FixUp swaps in a new list and
			// does not empty the old one, so the saved list still holds every fix-up of the last
			// instantiation.
			FixUps = OriginalFixUps;
		}

		// GetField - gets a the given field or property from a type, another less
		// time-consuming member: returns null if the field isn't there
		private FieldOrPropertyInfo GetField(Type tp, string field) {
			// Members are cached per type name. Fields win over properties; lookups are
			// case-sensitive and public only; missing members are not cached and are looked up
			// again each time.
			if (tp == null) return null;
			string typeID = tp.ToString();

			// Check cache - if exists get info,
			// if not create new hashtable for fields
			Hashtable cache = (Hashtable)typeCache[typeID];
			if (cache == null) {
				cache = new Hashtable();
				typeCache[typeID] = cache;
			}

			// Check if exists - if it does, return it,
			// else check if we can get it
			FieldOrPropertyInfo tpi = (FieldOrPropertyInfo)cache[field];
			if (tpi == null) {
				// create a new one to store in the cache
				tpi = new FieldOrPropertyInfo();
				if (tp.GetField(field) != null) tpi.Member = tp.GetField(field);
				else if (tp.GetProperty(field) != null) tpi.Member = tp.GetProperty(field);
				else return null;	// just don't cache if the field is not there

				cache[field] = tpi;
			}

			return tpi;
		}

		// GetFields - gets both fields and properties as an array
		private ICollection GetFields(Type tp) {
			ArrayList all = new ArrayList();
			foreach (FieldInfo fi in tp.GetFields())
				all.Add(new FieldOrPropertyInfo(fi));

			foreach (PropertyInfo pi in tp.GetProperties())
				all.Add(new FieldOrPropertyInfo(pi));

			return (FieldOrPropertyInfo[])all.ToArray(typeof(FieldOrPropertyInfo));
		}

		// Resolve - a path in the current document view
		// <Column.Cells>
		//    <InputCell CellText="{Reference Value=Column41Name}"/>
		// </Column.Cells>
		//
		// path: Column41Name
		// root: Column.Cells
		private object Resolve(string path, object root, string appPath, bool reportErrors) {
			if (CreatedItems.Contains(path)) {
				return CreatedItems[path];
			} else if (!reportErrors) {
				return null;
			} else {
				// find out which ones were created and give alarm
				// might be multiple modules to resolve first
				string modField = "?";
				string built = "";
				// Reports the first dotted segment whose prefix path was never created. Example:
				// for "Form.Grid.Col" with only "Form" registered, "Grid" is named.
				foreach (string module in path.Split('.')) {
					built += module + ".";
					if (!CreatedItems.Contains(built.Substring(0, built.Length - 1))) {
						modField = module;
						break;
					}
				}
				throw new ApplicationException("Unable to resolve item " + modField + " of " + path);
			}
		}

		public static string RemoveQuotes(string val) {
			if (val.StartsWith("\"") && val.EndsWith("\"")) val = val.Substring(1, val.Length - 2);
			return val;
		}

		internal static TypeConverter GetConverterFromCache(Type tp) {
			TypeConverter tc;
			// The converter cache is static and shared by all compilers, hence the lock; the other
			// caches are per instance.
			lock (converterCache) {
				tc = (TypeConverter)converterCache[tp];
				if (tc == null) {
					tc = TypeDescriptor.GetConverter(tp);
					converterCache[tp] = tc;
				}

				return tc;
			}
		}

		// Coerce - attempts to coerce the input value to the target type and return the
		// new value (used when GetFields a numeric value
		public static object Coerce(object val, Type tp) {
			return Compiler.Coerce(val, tp, false);
		}

		public static object Coerce(object val, Type tp, bool invariantCulture) {
			CultureInfo info = CultureInfo.CurrentCulture;
			if (invariantCulture) info = CultureInfo.InvariantCulture;

			if (val is Welvilor.Utilities.ICelFileStream) return val;

			// find the converter for the field for special data types
			if (val is string) {
				val = RemoveQuotes(val.ToString());

				if (tp == typeof(Color)) {
					if (val.ToString().StartsWith("#")) {
						// The hex digits become a uint and are read as ARGB. "#FF0000FF" is opaque
						// blue, and a six-digit "#FF0000" has alpha 0, so it is a fully
						// transparent red.
						uint argb = System.Convert.ToUInt32(val.ToString().Substring(1), 16);
						val = Color.FromArgb((int)argb);
					} else {
						string colorName = val.ToString();
						if (colorName.IndexOf("=") > -1) {
							val = (Color)GetConverterFromCache(typeof(Color)).ConvertFromString(val.ToString());
						} else {
							// A bracketed form keeps only the text after the first '[' without the
							// closing ']'. Example: "Color [Red]" becomes "Red".
							if (colorName.EndsWith("]")) {
								colorName = colorName.Split('[')[1];
								colorName = colorName.Substring(0, colorName.Length - 1);
							}
							if (colorName.IndexOf(",") > -1) {
								return (Color)GetConverterFromCache(typeof(Color)).ConvertFromString(colorName);
							}
							// Color.FromName does not throw for an unknown name. This return and
							// the one above skip the final conversion below.
							return Color.FromName(colorName);
						}
					}
				} else if (tp == typeof(Rectangle)) {
					string rc = val.ToString();
					// Expects "{X=1,Y=2,Width=3,Height=4}". Keys are matched exactly and all four
					// must be present, so a space after a comma leaves e.g. " Y" unmatched.
					if (!rc.StartsWith("{")) throw new InvalidCastException("Rectangle data not in correct format");
					rc = rc.Substring(1, rc.Length - 2);
					Hashtable ht = new Hashtable();
					foreach (string p in rc.Split(',')) {
						ht.Add(p.Split('=')[0], int.Parse(p.Split('=')[1]));
					}
					return new Rectangle((int)ht["X"], (int)ht["Y"], (int)ht["Width"], (int)ht["Height"]);
				} else if (tp != typeof(string)) {

					if (tp == typeof(object)) {
						// don't coerce objects
						return val;
					} else if (tp == typeof(bool)) {
						// don't throw exception on empty fields
						if ((string)val == "") val = false;
						else val = (((string)val)[0] == 'T' || ((string)val)[0] == 't');

					} else if (tp == typeof(int)) {
						// don't throw exception on empty fields
						if ((string)val == "") val = 0;
						else val = Int32.Parse((string)val, info);

					} else if (tp == typeof(long)) {
						// Unlike int and double, an empty string is not mapped to zero and fails
						// to parse.
						val = Int64.Parse((string)val, info);

					} else if (tp == typeof(double)) {
						// don't throw exception on empty fields
						if ((string)val == "") val = 0;
						else val = Double.Parse((string)val, info);

					} else if (tp == typeof(DateTime)) {
						TypeConverter tc = GetConverterFromCache(tp);
						if (val.ToString() == "") val = Utility.NullDate;
						else if (invariantCulture) {
							val = tc.ConvertFromInvariantString(val.ToString());
						} else
							val = tc.ConvertFromString(val.ToString());

					} else if (tp.IsEnum) {
						val = Enum.Parse(tp, (string)val, true);
					} else {
						// use a general converter
						TypeConverter tc = GetConverterFromCache(tp);
						val = tc.ConvertFromString(null, info, val.ToString());
					}
				}
			}

			// Non-string input, e.g. a boxed int, is also mapped to the enum through its text.
			if (tp.IsEnum) {
				return Enum.Parse(tp, val.ToString(), true);
			} else if (val is System.Guid && tp == typeof(string)) {
				return val.ToString();
			} else if (val is Color && tp == typeof(string)) {
				TypeConverter tc = GetConverterFromCache(val.GetType());
				return tc.ConvertToString(val);
			} else if (tp == typeof(string) && val == null) return null;
			else {
				if (val == null) val = GetDefaultForType(tp);
				if (val.GetType() == tp) return val;
				if (val is string && (tp == typeof(DateTime) && string.IsNullOrEmpty((string)val))) val = Utility.NullDate;
				return Convert.ChangeType(val, tp, info);
			}
		}

		/// <summary>
		/// Returns source text rather than values: DateTime gives a member expression, and Object
		/// gives a quoted null.
		/// </summary>
		public static string GetDefaultStringForType(Type tp) {
			switch (Type.GetTypeCode(tp)) {
				case System.TypeCode.Boolean:
					return "false";
				case System.TypeCode.Byte:
					return "0";
				case System.TypeCode.Decimal:
					return "0";
				case System.TypeCode.Double:
					return "0";
				case System.TypeCode.Int16:
					return "0";
				case System.TypeCode.Int32:
					return "0";
				case System.TypeCode.Int64:
					return "0";
				case System.TypeCode.Single:
					return "0";
				case System.TypeCode.UInt16:
					return "0";
				case System.TypeCode.UInt32:
					return "0";
				case System.TypeCode.UInt64:
					return "0";
				case System.TypeCode.SByte:
					return "0";
				case System.TypeCode.Char:
					return "0";
				case System.TypeCode.DateTime:
					return "Welvilor.Utilities.Utility.NullDate";
				case System.TypeCode.Object:
					return "\"null\"";
				case System.TypeCode.String:
					return "\"\"";
				default:
					return "\"\"";
			}
		}

		/// <summary>
		/// Numeric types all get a boxed int 0, not a value of the target type; Coerce converts it
		/// afterwards.
		/// </summary>
		public static object GetDefaultForType(Type tp) {

			switch (Type.GetTypeCode(tp)) {
				case System.TypeCode.Boolean:
					return false;
				case System.TypeCode.Byte:
					return 0;
				case System.TypeCode.Decimal:
					return 0;
				case System.TypeCode.Double:
					return 0;
				case System.TypeCode.Int16:
					return 0;
				case System.TypeCode.Int32:
					return 0;
				case System.TypeCode.Int64:
					return 0;
				case System.TypeCode.Single:
					return 0;
				case System.TypeCode.UInt16:
					return 0;
				case System.TypeCode.UInt32:
					return 0;
				case System.TypeCode.UInt64:
					return 0;
				case System.TypeCode.SByte:
					return 0;
				case System.TypeCode.Char:
					return 0;
				case System.TypeCode.DateTime:
					return Welvilor.Utilities.Utility.NullDate;
				case System.TypeCode.Object:
					return null;
				case System.TypeCode.String:
					return null;
				default:
					return null;
			}
		}

		// UpperInit - Converts text like THIS_IS_IT to This_Is_It
		private string UpperInit(string str) {
			UpperInit(ref str);
			return str;
		}

		// UpperInit - Converts text like THIS_IS_IT to This_Is_It
		private void UpperInit(ref string str) {
			// Only the first letter of each segment is raised and the rest is kept, so
			// "column_cells" becomes "Column_Cells" and "THIS_IS_IT" is unchanged. The lower-case
			// ID field name is left as is.
			if (Char.IsLower(str[0]) && (str != IDField.ToLower()))
				str = Char.ToUpper(str[0]) + str.Substring(1);

			// If it has an underscore in it, must convert each segment
			if (str.IndexOf("_") > 0) {
				ArrayList segments = new ArrayList();
				foreach (string s in str.Split('_')) {
					if (s.Trim() != "") segments.Add(s.Trim());
				}

				string finalStr = "";
				foreach (string s in segments) {
					string tok = s;
					UpperInit(ref tok);
					finalStr += tok + "_";
				}
				if (finalStr.EndsWith("_")) finalStr = finalStr.Substring(0, finalStr.Length - 1);
				str = finalStr;
			}
		}

		// AddPath - used to build/locate a path in the text
		private string AddPath(string path, Tag tag) {
			string curr = "";

			// there are three ways to identify an object here
			string name;
			// A key wins, then the element name unless the parent object is a collection, then the
			// ID. An empty name falls back to the object's own name. Example: path "Form" and ID
			// "Grid" give "Form.Grid".
			if (tag.Key != null) name = tag.Key;
			else if (tag.LiteralID != null && tag.Parent != null && !(tag.Parent.Object is ICollection)) name = tag.LiteralID;
			else name = tag.ID;

			if (name.StartsWith("\"")) name = RemoveQuotes(name);
			if (name == "") name = SaveHelper.GetObjectName(tag.Object, true, true);

			if (path == "" || path == null) curr = name;
			else curr = path + "." + name;
			return curr;
		}

		// ScheduleResolve - fix up something that isn't created yet
		private void ScheduleResolve(FieldOrPropertyInfo fi, object instance, object reference, string currPath, object key, bool addToArray, int arrayPosition) {
			FixUpItem fu = new FixUpItem();
			fu.Field = fi;
			fu.Instance = instance;
			fu.Path = reference;
			fu.Location = currPath;
			fu.AddToArray = addToArray;
			// references scheduled before into the same collection are inserted ahead of this one
			if (addToArray) foreach (FixUpItem f in FixUps) if (f.AddToArray && f.Instance == instance && f.Field == fi) arrayPosition++;
			// The position starts as the collection's count when the reference was met, and each
			// pending insert into the same member adds one. Example: a reference met at count 2
			// gets position 2; a later one met at count 3, with that one still pending, gets 4.
			// FixUp inserts the first at 2, so the list has 4 entries and the second lands at 4,
			// after it.
			fu.ArrayPosition = arrayPosition;
			fu.Key = key;
			FixUps.Add(fu);
		}

		// FixUp - this is the last part of the parsing sequence to fix up references in case items
		// being reference aren't created when it's discovered
		// Programs may call FixUp again with a new root object
		public void FixUp(bool reportErrors, object root) {
			ArrayList noLuck = new ArrayList();
			foreach (FixUpItem fu in FixUps) {
				object item = null;
				// Path holds either a string to resolve or the object itself.
				if (fu.Path is string)
					item = Resolve((string)fu.Path, root, fu.Location, reportErrors);
				else item = fu.Path;

				if (item == null)
					noLuck.Add(fu);
				else {
					if (fu.AddToArray) {
						// The array is copied into a list, the item inserted, and a new array of
						// the element type assigned back to the field.
						if (fu.Field != null && fu.Field.MemberType.IsArray) {
							// modify an array with the object
							ArrayList all = new ArrayList(fu.Field.GetValue(fu.Instance) as ICollection);
							all.Insert(fu.ArrayPosition, item);
							Array arr = all.ToArray(fu.Field.MemberType.GetElementType());
							fu.Field.SetValue(fu.Instance, arr);
						} else if (fu.Instance is ArrayList)
							((ArrayList)fu.Instance).Insert(fu.ArrayPosition, item);
						else if (fu.Instance is Hashtable)
							((Hashtable)fu.Instance)[fu.Key] = item;
						else if (fu.Instance is System.Collections.Specialized.HybridDictionary)
							((System.Collections.Specialized.HybridDictionary)fu.Instance)[fu.Key] = item;
						else if (fu.Instance is ISupportsChildAdd)
							((ISupportsChildAdd)fu.Instance).Add(null, item);
						else if (fu.Instance.GetType().IsSubclassOf(item.GetType()))
							fu.Instance = item;
						else
							throw new ApplicationException("Unrecognized type as container for reference, must be array");
					} else
						fu.Field.SetValue(fu.Instance, item);
				}
			}
			// Only unresolved items are kept, so a later call retries just those.
			FixUps = noLuck;
		}

		// FixUp - this is the last part of the parsing sequence to fix up references in case items
		// being reference aren't created when it's discovered
		public void FixUp(bool reportErrors) {
			FixUp(reportErrors, Root);
		}

		// ConvertXmlEncoding - this function converts &&lt; to &lt; - part of double conversion bug fix
		private string ConvertXmlEncoding(string val) {
			// "&amp;" is decoded first, so doubly encoded text such as "&amp;lt;" ends as "<" and
			// not "&lt;".
			val = val.Replace("&amp;", "&");
			val = val.Replace("&lt;", "<");
			val = val.Replace("&gt;", ">");
			val = val.Replace("&apos;", "\'");
			val = val.Replace("&quot;", "\"");

			return val;
		}

		// GetNextToken - like the tokenizer GetNext but offers options
		// for dealing with namespaces
		private string GetNextToken() {
			string item = Tokens.GetNext();
			// Puts a prefixed name such as "ns:Name" back together as one token.
			if (Tokens.NextIs(":")) {
				item = item + Tokens.GetNext() + Tokens.GetNext();
			}
			return item;
		}

		// SetProperty - sets an object's field or property 
		private void SetProperty(Tag tag, string key, object val, string path) {
			// Only the first value for a key is applied; later ones for the same tag are ignored.
			if (tag.Properties.Contains(key)) return;

			Type tp = tag.Object.GetType();

			// find the field or property in the object
			FieldOrPropertyInfo fi = GetField(tp, key);

			// if a surrogate then schedule an object to be deserialized
			if (val is ISerializationSurrogate) {
				val = ((ISerializationSurrogate)val).DeserializeOriginalObject();
				ScheduleResolve(fi, tag.Object, val, path, null, false, -1);
			}

			if (val is string) {
				val = ConvertXmlEncoding((string)val);
			}


			// we have to do this, forget why now
			tag.Properties.Add(key, val);

			// Attribute names also match members with a leading underscore, so "Width" can set
			// "_Width".
			if (fi == null) fi = GetField(tp, "_" + key);
			if (fi != null) {
				bool isLocalizable = fi.GetCustomAttributes(typeof(XamlLocalizableAttribute), false).Length > 0;

				// A dotted string going to a class or interface member is taken as a path to
				// another created object and resolved at FixUp. Example: "Form.Grid" sets the
				// member to the object registered under that path. XamlLocalizable members keep
				// dotted text as plain text.
				if ((fi.MemberType.IsClass || fi.MemberType.IsInterface) &&
					 fi.MemberType != typeof(string) &&
					 val.GetType() == typeof(string) &&
					 (val.ToString().IndexOf(".") >= 0) &&
					 !isLocalizable)        // <-- if it's a string and not localizable, it's a string!
					// it's something.someplace (add /tag if <tag />
				{
					// remove quotes if there are any
					string path2 = RemoveQuotes(val.ToString());
					ScheduleResolve(fi, tag.Object, path2, path, null, false, -1);
				} else if (val is string && key == ValueKeyName && fi.MemberType.IsClass) {
					fi.SetValue(tag.Object, Coerce(val, fi.MemberType, true));
				} else
					// set the actual value, coerce it first
					fi.SetValue(tag.Object, Coerce(val, fi.MemberType, true));

			} else {
				PropertyInfo p = tp.GetProperty(key);
				if (p != null && p.CanWrite) p.SetValue(tag.Object, Coerce(val, p.PropertyType, true), new object[0]);
				else {
					// user may be part of the way through setting up
					// or attribute might have been missed
					// check for value
					if (tag.Object.GetType().GetCustomAttributes(typeof(IgnoreNotFoundsAttribute), true).Length == 0) {

						// With no Value member on the object, element text goes to the parent's
						// member named by this tag's ID. Example: text inside <Title> sets the
						// parent's Title.
						if (key == ValueKeyName) {
							FieldOrPropertyInfo vFi = GetField(tag.Parent.Object.GetType(), tag.ID);
							if (vFi != null) {
								object result = Coerce(val, vFi.MemberType, true);
								vFi.SetValue(tag.Parent.Object, result);
								return;
							}
						}

						throw new ApplicationException("Property not found: " + key + " in object " + tag.Class + "(" + AddPath(path, tag) + ")");
					}
				}
			}
		}

		// RemoveNamespace - why bother when you can just delimit with ':'
		private void RemoveNamespace(ref string item) {
			// remove the namespace ns: from the element if there is one
			if (item.IndexOf(":") >= 0) item = item.Substring(item.IndexOf(":") + 1);

			// fix up the dash
			if (item.IndexOf("-") >= 0) {
				item = item.Replace("-", "_");
			}
		}

		// GetBlockScope - an odd function that finds the bookmarks of a block of text
		// an open tag and close tag
		private void GetBlockScope(ref int bookmark1, ref int bookmark2) {

			TagType type = TagType.ttOpenClose;
			int tagCount = 0;

			bookmark1 = Tokens.Bookmark + 1;

			// find the close tag, looks for weird situations - can't c <column />
			do {
				if (Tokens.NextIs("<")) {
					type = TagType.ttOpen;
					Tokens.Skip();
					while (!Tokens.NextIs(">")) {
						// check for the close
						if (Tokens.NextIs("/")) type = TagType.ttClose;
						// Checked after "/", so "/>" counts as self-closing rather than as a close
						// tag.
						if (Tokens.NextAre(CloseTags)) type = TagType.ttOpenClose;

						Tokens.Skip();
					}

					Tokens.MustBe(">");
				} else
					Tokens.MustBe("<");
				bookmark2 = Tokens.Bookmark;

				switch (type) {
					case TagType.ttOpen:
						tagCount++;
						break;
					case TagType.ttClose:
						tagCount--;
						break;
					case TagType.ttOpenClose:
						break;
				}
			} while (tagCount > 0);
		}

		// GetContainingType - return attributes on a field
		private ContainsTypeAttribute GetContainingType(FieldOrPropertyInfo fi) {
			object[] objs = fi.GetCustomAttributes(typeof(ContainsTypeAttribute), false);
			if (objs.Length > 0) return (ContainsTypeAttribute)objs[0];
			else return null;
		}

		// VerifyTypes - verifies that the types are correct from the ContainsType Attribute
		private void VerifyTypes(string item, string path, Tag tag, FieldOrPropertyInfo fi, ICollection array) {
			ContainsTypeAttribute ct = GetContainingType(fi);
			if (ct != null) {
				foreach (object val in array) {
					// Exact type or subclass only, so an element that merely implements an
					// interface named by ContainsType does not pass.
					if (!val.GetType().IsSubclassOf(ct.ContainsType) && val.GetType() != ct.ContainsType)
						throw new ApplicationException("Entries in " + item + " must be of type " + ct.ContainsType.FullName + "(" + AddPath(path, tag) + ")");
				}
			}
		}

		// GetKey - gets the key of an object from the key field named in the ContainsType attribute
		private object GetKey(FieldOrPropertyInfo field, object obj) {
			ContainsTypeAttribute ct = GetContainingType(field);
			if (ct != null) {
				PropertyInfo pi = obj.GetType().GetProperty(ct.KeyField);
				if (pi != null) return pi.GetValue(obj, new object[0]);

				FieldOrPropertyInfo fi = GetField(obj.GetType(), ct.KeyField);
				if (fi != null) return fi.GetValue(obj);

				throw new ApplicationException("The attribute ContainsType has been applied with a key field specified but the containing object does not support that key field");
			}
			throw new ApplicationException("Hashtable properties must implement the ContainsType attribute");
		}

		// GetArrayType - get the expected type of an array stored in an object's field
		private Type GetArrayType(object parent, string path) {
			// The last dotted segment of the path names the collection's member on the parent. A
			// property's ContainsType replaces a field's, and ContainsType of object means no
			// expected type.
			string[] lparams = path.Split('.');

			if (lparams.Length < 2) return null;

			string field = lparams[lparams.Length - 1].Trim();
			FieldOrPropertyInfo parentInfo = GetField(parent.GetType(), field);

			object[] objs = null;
			if (parentInfo != null) objs = parentInfo.GetCustomAttributes(typeof(ContainsTypeAttribute), true);
			PropertyInfo pi = parent.GetType().GetProperty(field);
			if (pi != null) objs = pi.GetCustomAttributes(typeof(ContainsTypeAttribute), true);

			if (objs == null || objs.Length == 0) {
				if (parentInfo.MemberType.IsArray) return parentInfo.MemberType.GetElementType();
				else return null;
			} else {
				ContainsTypeAttribute attribute = (ContainsTypeAttribute)objs[0];
				if (attribute.ContainsType == typeof(object)) return null;
				else return attribute.ContainsType;
			}
		}

		// Validate - this verifies that the fields are all correct
		private void Validate(object obj, Hashtable fieldsSet, string path) {
			// may implement IHasMandatory (list of mandatories)
			if (obj is IHasMandatory) {
				CheckMandatory(obj, fieldsSet, path);

				// may implement IRequiresValidation (is the data correct)
				string difField = "";
				string tip = "Undefined error";
				IRequiresValidation iv = obj as IRequiresValidation;
				if (iv != null && !(iv.Validate(ref difField, ref tip)))
					throw new ApplicationException("field " + difField + ": " + tip + " at " + path);
			}
		}

		// AddToFieldsSet - keeps track of set fields - indexed by uppercase
		private void AddToFieldsSet(Hashtable fieldsSet, string key) {
			// Remove first, so setting a name twice does not fail on a duplicate key.
			fieldsSet.Remove(key.ToUpper());
			fieldsSet.Add(key.ToUpper(), key.ToUpper());
		}

		// CheckMandatory - checks for mandatory fields
		private void CheckMandatory(object tag, Hashtable fieldsSet, string path) {
			foreach (FieldOrPropertyInfo pi in GetFields(tag.GetType())) {
				if (pi.GetCustomAttributes(typeof(MandatoryAttribute), false).Length > 0) {
					if (!fieldsSet.Contains(pi.Name.ToUpper())) throw new ApplicationException("Mandatory field missing: " + pi.Name + " at " + path);
				}
			}
		}

		// RegisterCreatedItem - tells the parser that an item has been created so that it can be
		// resolved later on
		private void RegisterCreatedItem(string path, object obj) {
			// Registering a path again replaces its object and removes the incoming object from
			// the order list before adding it back, so the same object moves to the end instead of
			// appearing twice.
			if (CreatedItems.Contains(path)) {
				CreatedItems.Remove(path);
				CreatedItemsInOrder.Remove(obj);
			}
			CreatedItems.Add(path, obj);
			CreatedItemsInOrder.Add(obj);
		}

		// ScheduleDerivationFixUp - if a DerivedObj object has a Derived field, it must have
		// that deriVed field gotten right away so see Derived form * derived classes *
		private void ScheduleDerivationFixUp(IXamlDerivable der, object parent, string field) {
			DerivationFixUpItem dfu = new DerivationFixUpItem();
			dfu.Field = field;
			dfu.Parent = parent;
			dfu.Object = der;
			DerivationFixUps.Add(dfu);
		}

		// GetConstructor - gets a constructor for a type
		private ConstructorInfo GetConstructor(System.Type tp) {
			// use the parameterless constructor
			ConstructorInfo ctorInfo = tp.GetConstructor(System.Type.EmptyTypes);

			return ctorInfo;
		}

		// Parse - creates objects and sets values from tokenized XML file
		//
		private Tag GetTag(Tag parentTag, object parent, object parent2, string path, object root) {
			// start a new tag object to keep track of this tag being parsed
			Tag tag = new Tag();
			tag.Parent = parentTag;

			Type expectedType = null;
			if (parent is ArrayList || parent is Hashtable || parent is System.Collections.Specialized.HybridDictionary) expectedType = GetArrayType(parent2, path);

			// call no-tag functions (loop to get rid of no-tag repeats)
			while (Tokens.NextAre(new string[] { "<", "include", "href", "=" })) {
				Tokens.Skip(4);
				string loadPath = Tokens.GetNext();
				loadPath = RemoveQuotes(loadPath);
				Tag inst;
				Tokenizer savedTokens = Tokens;
				object savedRoot = Root;
				ArrayList savedModules = Modules, savedPrefixes = Prefixes;
				// the references still open are fixed up when the including document is finished
				bool savedDelayedFixUp = DelayedFixUp;
				DelayedFixUp = true;
				// The current parent becomes the root of the included document, so the included
				// top element is matched against the parent's members.
				inst = Instantiate(loadPath, (Module[])(Modules.ToArray(typeof(Module))), parent, (string[])Prefixes.ToArray(typeof(string)));
				DelayedFixUp = savedDelayedFixUp;
				Tokens = savedTokens;
				Root = savedRoot;
				Modules = savedModules;
				Prefixes = savedPrefixes;
				Tokens.MustBe("/");
				Tokens.MustBe(">");

				return inst;
			}

			// if there's a value next then interpret it as a value
			// for example:
			// <StringObject>Foo</StringObject>  
			// the foo is taken as the tag's ID field.
			if (!Tokens.NextIs("<")) {
				// Text up to the next '<' is stored under ValueKeyName on the enclosing tag.
				string val = "";
				int i = Tokens.Bookmark;
				Tokens.SkipToNext("<");
				Tokens.BackOne();
				int j = Tokens.Bookmark;
				val += Tokens.GetLiteralText(i, j + 1, true);
				SetProperty(parentTag, ValueKeyName, val, path);
			}

			Tokens.MustBe("<");
			// skip over metadata
			if (Tokens.NextIs("?")) {
				while (!Tokens.NextAre(new string[] { "?", ">" }))
					Tokens.Skip();
				Tokens.Skip(2);
				Tokens.MustBe("<");
			}

			// is this a close tag?
			if (Tokens.NextIs(new string[] { "/", "/*" })) {
				tag.IsClose = true;
				string s = Tokens.GetNext();
				if (s != "/*") {
					string closeTag = Tokens.GetNext();

					// must match
					if (closeTag.ToUpper() != parentTag.LiteralID.ToUpper()) // case-insensitive
						throw new ApplicationException("Expected '" + parentTag.ID + "(" + parentTag.Class + ")' close tag, found '" + closeTag + "' close tag");
				}
				Tokens.MustBe(">");

				if (tag.Object != null)
					RegisterCreatedItem(AddPath(path, tag), tag.Object);

				return tag;
			} else {
				// get tag object
				string item = GetNextToken();
				RemoveNamespace(ref item);
				UpperInit(ref item);
				tag.LiteralID = item;

				// find a parser for this type (if there is one)
				FieldOrPropertyInfo fi = null;
				if (parent != null) {
					fi = GetField(parent.GetType(), item);
					if (fi == null) fi = GetField(parent.GetType(), "_" + item);
				}

				bool constructed = false;
				Hashtable fieldsSet = new Hashtable();

				// Child elements named after a member of the parent reuse the member's current
				// value. Only a null member gets a new object: an ArrayList for arrays, a plain
				// object for interfaces and abstract types.
				if (fi != null) {
					// for sub items set the class to the base type (to allow storage as base type in the parent class)
					tag.Class = fi.MemberType.FullName;
					tag.ID = item;
					object value = fi.GetValue(parent);

					// if the field is empty create a new one
					if (value == null) {
						if (fi.MemberType.IsArray) {
							// create an array which will hold instances when they are declared
							tag.Object = new ArrayList();
						} else {
							// create an object of type that's in the field
							if (!fi.MemberType.IsInterface && !fi.MemberType.IsAbstract) {
								try {
									ConstructorInfo ctorInfo = GetConstructor(fi.MemberType);
									if (ctorInfo == null) throw new ApplicationException("The class '" + fi.MemberType.FullName + "' does not have a default constructor");
									tag.Object = ctorInfo.Invoke(new object[] { });
								} catch (System.Security.SecurityException e) {
									throw new ApplicationException("The class " + fi.MemberType.FullName + " could not be constructed because of a security error.\r\n" + e.Message, e);
								}
							} else
								tag.Object = new Object();
						}
					} else {
						// object already exists, just keep updating it
						tag.Object = value;
					}

					FieldOrPropertyInfo idfi = GetField(tag.Object.GetType(), IDField);

					if (tag.Object != null)
						RegisterCreatedItem(AddPath(path, tag), tag.Object);

					// set the item's ID if possible (id is special so we can do cross-references)
					if (idfi != null) {
						// The ID member receives the element name, which makes the object
						// reachable by path from references.
						idfi.SetValue(tag.Object, tag.ID);
						AddToFieldsSet(fieldsSet, IDField);
					}
					constructed = true;
				} else if (parent is ISupportsChildEdit) {
					// sub-objects might be contained within of its logical parent, ex: "ColumnPage" inside
					//                "ColumnPageList" This is really more of a superclass thing, because
					//                ColumnPage is a superClass of ColumnPageList
					ISupportsChildEdit c = parent as ISupportsChildEdit;
					tag.Object = c.FindObject(item);
					if (tag.Object == null) constructed = false;
					else constructed = true;
				}


				// if the instance is a class that can't be found in the parent, then it might
				// be a complete new instance.
				if (!constructed) {
					// set the tag's class to the name
					tag.Class = item;
					// a reference or a primitive entry may carry a key
					if ((tag.Class == ReferenceKeyName || SaveHelper.IsReallyPrimitive(tag.Class)) && Tokens.NextIs(KeyID)) {
						Tokens.Skip();
						Tokens.MustBe("=");
						tag.Key = Tokens.GetNextRemoveQuotes();
					}

					if (tag.Class == ReferenceKeyName) {
						// reference, get ref
						Tokens.MustBe(new string[] { PathKeyName, "=" });
						string refPath = Tokens.GetNextRemoveQuotes();

						// try to get a field out of the parent to see if it exists; the collection
						// being filled is parent, an array member itself is only set at its close tag
						fi = GetField(parentTag.Parent.Object.GetType(), parentTag.ID);
						// The position passed is the collection's count now, so the resolved
						// object is inserted where the Reference element stood among its siblings.
						// Returning null makes the child loop keep reading.
						ScheduleResolve(fi, fi.MemberType.IsArray ? parentTag.Parent.Object : parent, refPath, path, tag.Key, true, ((ICollection)parent).Count);

						Tokens.MustBe(CloseTags);
						return null;
					}

					if (SaveHelper.IsReallyPrimitive(tag.Class)) {
						Tokens.MustBe(new string[] { ValueKeyName, "=" });
						item = Tokens.GetNextRemoveQuotes();
						// The element name is taken as a System type, e.g. "Int32" gives
						// System.Int32. The value is converted with the current culture, while
						// attributes go through Coerce with the invariant culture.
						tag.Object = Convert.ChangeType(item, Type.GetType(SystemPrefix + tag.Class));
						Tokens.MustBe(CloseTags);
						return tag;
					}

					// try to find module of the tag
					Type tt = typesInModulesCache[tag.Class] as Type;
					if (tt == null) {
						foreach (Module m in Modules) {
							if (!(m is ModuleBuilder)) {
								try {
									foreach (string ns in Prefixes) {
										// Lookups ignore case. For each prefix the order is:
										// namespace type, nested type of the namespace, nested
										// type of parent's type, nested type of parent2's type.
										tt = m.GetType(ns + "." + tag.Class, false, true);
										if (tt != null) break;

										// also try nested classes
										tt = m.GetType(ns + "+" + tag.Class, false, true);
										if (tt != null) break;

										if (parent != null) tt = m.GetType(parent.GetType().FullName + "+" + tag.Class, false, true);
										if (tt != null) break;

										if (parent2 != null) tt = m.GetType(parent2.GetType().FullName + "+" + tag.Class, false, true);
										if (tt != null) break;
									}

									// break on first find
									if (tt != null) {
										typesInModulesCache[tag.Class] = tt;
										break;
									}
								} catch (Exception) {
								}
							}
						}
					}

					// search other assemblies
					if (tt == null) {
						try {
							foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
								// Assemblies are searched by the element name alone, so only a
								// full type name matches here.
								tt = assembly.GetType(tag.Class, false, true);
								if (tt != null) {
									break;
								}
							}
						} catch (Exception) { }
						// The expected element type of the collection is used only when no type by
						// that name exists. It is then cached under the element's name like any
						// other find.
						if (tt == null && expectedType != null) {
							tt = expectedType;
						}
					}

					if (tt == null) {
						throw new ApplicationException("Could not locate object " + tag.Class + "(" + AddPath(path, tag) + ")");
					}

					typesInModulesCache[tag.Class] = tt;

					// String has no parameterless constructor, so an empty string stands in.
					if (tt == typeof(string))
						// string - construct it
						tag.Object = "";
					else {
						ConstructorInfo ctorInfo = GetConstructor(tt);
						if (ctorInfo == null) {
							throw new ApplicationException("Class '" + tt.FullName + "' does not support parameterless constructor (" + AddPath(path, tag) + ")");
						}

						tag.Object = ctorInfo.Invoke(new object[] { });

						if (tag.Object != null) {
							string fullAdd = AddPath(path, tag);
							RegisterCreatedItem(fullAdd, tag.Object);
						}
					}
				}

				// fill the fields
				while (!Tokens.NextIs(">") && !Tokens.NextIs("/") && !Tokens.EOF()) {
					if (tag.IsClose) Tokens.MustBe(">");
					// this is the name of the field
					string itemField = GetNextToken();
					// The name is recorded before the prefix is removed, so a prefixed attribute
					// is stored with its prefix and does not satisfy a Mandatory member of the
					// bare name.
					AddToFieldsSet(fieldsSet, itemField.ToUpper());
					RemoveNamespace(ref itemField);
					UpperInit(ref itemField);
					Tokens.MustBe("=");

					// this is is the value of it
					// handle values (do coercian when there is a field)
					object propValue = GetNextToken();

					// actual type
					Type aType = (parent == null) ? null : parent.GetType();

					// attributes
					// look to see if the item has a valid interpretation
					if (itemField.ToLower() == IDField.ToLower() && GetField(aType, tag.Object.GetType().Name) == null && GetField(tag.Object.GetType(), IDField) != null) {
						// special case for objects that truly do need an ID to work

						tag.ID = Coerce(propValue, typeof(string), true).ToString();
						fi = GetField(tag.Object.GetType(), IDField);
						if (fi != null)
							fi.SetValue(tag.Object, tag.ID);
					} else if (itemField == KeyID) {
						tag.Key = RemoveQuotes(propValue.ToString());
						if (tag.ID == "") tag.ID = tag.Key;
					} else {
						// A Name attribute also becomes the tag's ID, which names the object's
						// path and its ChildTags entry.
						if (itemField.ToLower() == NameField.ToLower()) tag.ID = propValue.ToString();

						SetProperty(tag, itemField, propValue, path);
					}
				}

				// typically, we'd say that the tag.Class is the ID if there is no ID
				if (tag.ID == "") {
					Count++;
					tag.ID = tag.Class;
				}

				// handle child tags
				if (Tokens.NextIs("/")) {
					// there is either no subtags or only one lone close tag,
					// which is weird, but happens
					Tokens.MustBe("/");
					Tokens.MustBe(">");

					// verify and add the object
					Validate(tag.Object, fieldsSet, AddPath(path, tag));
					RegisterCreatedItem(AddPath(path, tag), tag.Object);

				} else {
					Tokens.MustBe(">");

					// if close tag, then return
					if (tag.IsClose) {
						RegisterCreatedItem(AddPath(path, tag), tag.Object);
						return tag;
					}

					// go until the tag count is zero
					Tag nt = null;

					// Children of a raw-config object are not built; the tokens of the block are
					// handed to it.
					if (tag.Object is IRawConfig) {
						// have to find the end tag manually
						int b1 = Tokens.Bookmark;
						int b2 = Tokens.Bookmark;

						// set the bookmarks
						GetBlockScope(ref b1, ref b2);

						// build a list of tokens
						ArrayList blockTokens = new ArrayList();
						for (int index = b1; index <= b2; index++)
							blockTokens.Add(Tokens.Tokens[index].Item);

						((IRawConfig)tag.Object).RawConfig(blockTokens);
						Tokens.MustBe(new string[] { "<", "/" });
						Tokens.Skip();
						Tokens.MustBe(">");
					} else {
						do {
							if (Tokens.EOF()) break;
							nt = GetTag(tag, tag.Object, parent, AddPath(path, tag), root);
							if (nt != null) {
								if (!nt.IsClose) {
									// keep the automatically allocated ID from overwriting the table
									if (!SaveHelper.IsReallyPrimitive(nt.Object.GetType())) AddToFieldsSet(fieldsSet, nt.LiteralID.ToUpper());

									// is the tag itself a sub-addable that can take sub-objects
									ISupportsChildAdd childAdd = tag.Object as ISupportsChildAdd;

									// if a array then use the key instead!
									if (tag.Object is Array)
										tag.Object = (tag.Object == null) ? new ArrayList() : new ArrayList(tag.Object as ICollection);

									if (tag.Object is ArrayList) {
										ArrayList arr = (ArrayList)tag.Object;

										// For lists only the first child per ID is kept in
										// ChildTags; every child object is still appended.
										if (!tag.ChildTags.Contains(nt.ID)) tag.ChildTags.Add(nt.ID, nt);
										arr.Add(nt.Object);

										// check the containing type
										fi = GetField(parent.GetType(), item);
										if (fi != null) VerifyTypes(item, path, tag, fi, arr);
									} else if (tag.Object is Hashtable) {
										// Dictionary children are stored by their _Key, so a child
										// without one is rejected.
										if (nt.Key == null) throw new ApplicationException("Child element must have " + KeyID + " specified");

										Hashtable arr = (Hashtable)tag.Object;
										tag.ChildTags[nt.ID] = nt;
										arr[nt.Key] = nt.Object;

										// check the containing type
										fi = GetField(parent.GetType(), item);
										if (fi != null) VerifyTypes(item, path, tag, fi, arr.Values);
									} else if (tag.Object is System.Collections.Specialized.HybridDictionary) {
										if (nt.Key == null) throw new ApplicationException("Child element must have " + KeyID + " specified");

										System.Collections.Specialized.HybridDictionary arr = (System.Collections.Specialized.HybridDictionary)tag.Object;
										tag.ChildTags[nt.ID] = nt;
										arr[nt.Key] = nt.Object;

										// check the containing type
										fi = GetField(parent.GetType(), item);
										if (fi != null) VerifyTypes(item, path, tag, fi, arr.Values);
									} else if (childAdd != null && !(tag.Object is IRawConfig)) {
										if (!SaveHelper.IsReallyPrimitive(nt.Object.GetType()))
											tag.ChildTags[nt.ID] = nt;

										childAdd.Add(nt.ID, nt.Object);
									} else {
										if (tag.Object is IRawConfig) continue;
										// not an array and not an addable so it must be a property in tag object - set it
										fi = GetField(tag.Object.GetType(), nt.ID);
										if (fi == null) fi = GetField(tag.Object.GetType(), "_" + nt.ID);
										if (fi == null) fi = GetField(tag.Object.GetType(), nt.LiteralID);
										object useObj = tag.Object;

										object setval = nt.Object;
										if (setval is ISerializationSurrogate) {
											setval = ((ISerializationSurrogate)setval).DeserializeOriginalObject();
										}

										// it could also be a field of the parent
										if (fi == null) {
											// try it again with the parent
											fi = GetField(parentTag.Object.GetType(), tag.ID);
											if (fi != null) {
												useObj = parentTag.Object;
												tag.Object = nt.Object;
											}
										}

										if (fi == null) {
											throw new ApplicationException("Unable to resolve item, or incompatible types: " + nt.ID + "(" + AddPath(path, tag) + ")");
										} else {
											fi.SetValue(useObj, setval);
										}
									}
								}
							}
						} while (nt == null || !nt.IsClose);
					}

					// Called once after all children are added, including any from fix-ups already
					// done.
					if (tag.Object is ISupportsChildAdd) {
						(tag.Object as ISupportsChildAdd).FinishedChildAdd();
					}

					// verify and register tag
					Validate(tag.Object, fieldsSet, AddPath(path, tag));
					// The second registration under the same path moves this object behind the
					// children registered while its body was parsed, so NotifyObjects calls
					// FinishedSetup on children before their parent.
					RegisterCreatedItem(AddPath(path, tag), tag.Object);
				}
				// check for special derived object types
				if (tag.Object is IXamlDerivable) {
					IXamlDerivable der = (IXamlDerivable)tag.Object;

					// must derive
					if (der.IsDerived) {
						ScheduleDerivationFixUp(der, null, null);
					}
				}
				return tag;
			}
		}

		// Get class - GetFields the root tag
		private Tag GetClass(object root) {
			// this is why root objects must be singular in the tags
			return GetTag(null, root, null, "", root);
		}

		// Compare - compares the XML output of two objects, printing where they first differ
		public static bool Compare(object obj1, object obj2) {
			SaveHelper helper = new SaveHelper();
			StringBuilder sb = new StringBuilder();
			helper.OutputToXml(null, obj1.GetType(), "", null, "test", 0, obj1, sb, obj1, "", false, new object[0]);
			string text1 = sb.ToString();

			sb = new StringBuilder();
			helper.OutputToXml(null, obj2.GetType(), "", null, "test", 0, obj2, sb, obj2, "", false, new object[0]);
			string text2 = sb.ToString();

			int pos = 0;
			foreach (char ch in text1) {
				// Prints up to 20 characters of each text from the first difference. If the first
				// text is a prefix of the second nothing is printed, but the result is still
				// false.
				if (pos >= text2.Length || text2[pos] != ch) {
					string part1 = text1.Substring(pos, Math.Min(20, text1.Length - pos));
					string part2 = text2.Substring(pos, Math.Min(20, text2.Length - pos));
					Console.WriteLine(part1 + " " + part2);
					break;
				}
				pos++;
			}

			return text1 == text2;
		}

		// ConvertFileToBinary - tokenizes a text file and saves it back in binary format
		public static void ConvertFileToBinary(string filename) {
			Tokenizer tok = SetUpNewTokenizer();
			StreamReader reader = new StreamReader(filename);
			string s = reader.ReadToEnd();
			reader.Close();
			tok.Read(s);
			// Overwrites the source file in place with its tokenized form.
			FileStream st = File.Create(filename);
			tok.Save(st);
			st.Close();
		}

		public static Tokenizer SetUpNewTokenizer() {
			Tokenizer tok = new Tokenizer();
			// Compile and Instantiate both use this setup, so compiled buffers and text input
			// split into the same tokens.
			tok.ProcessSingleQuotes = false;
			tok.SetSymbols("!@#$%^&*=+<>|\\?/`~");
			tok.SetTerminators(";,");
			tok.SeparateOpenCloseBrackets = true;
			tok.ProcessAngleBrackets = true;
			return tok;
		}

		// Compile - given a tokenized file, stores in tokenized and compressed format
		public byte[] Compile(string str) {
			MemoryStream m = new MemoryStream();
			Tokens = SetUpNewTokenizer();
			Tokens.Read(str);
			Tokens.Save(m);
			return m.ToArray();
		}

		// Compile - given a tokenized file, stores in tokenized and compressed format
		public byte[] Compile(ArrayList tokens) {
			MemoryStream m = new MemoryStream();
			Tokens = SetUpNewTokenizer();
			Tokens.Read(tokens);
			Tokens.Save(m);
			return m.ToArray();
		}

		// Instantiate routines

		// call this one for delayed file binaryization support
		public Tag Instantiate(bool isBinaryFile, string filename, Module[] modules, object root, string[] prefixes) {
			if (isBinaryFile) {
				FileStream f = File.OpenRead(filename);
				long l = f.Length;
				byte[] buffer = new byte[l];
				f.Read(buffer, 0, (int)l);
				f.Close();
				InstantiateParams inst = new InstantiateParams();
				inst.modules = modules;
				inst.prefixes = prefixes;
				inst.root = root;
				inst.buffer = buffer;
				inst.isBinary = true;

				return Instantiate(inst);
			} else {
				return Instantiate(filename, modules, root, prefixes);
			}
		}

		// Instantiate - with a text file
		public Tag Instantiate(string filename, Module[] modules, object root, string[] prefixes) {
			StreamReader fin = null;
			try {
				fin = new StreamReader(filename);
				string str = fin.ReadToEnd();
				fin.Close();

				InstantiateParams inst = new InstantiateParams();
				inst.modules = modules;
				// The text is tokenized into the buffer and also kept as original text for the
				// tokenizer.
				inst.buffer = Compile(str);
				inst.prefixes = prefixes;
				inst.root = root;
				inst.originalText = str;
				return Instantiate(inst);

			} catch (Exception ex) {
				throw ex;
			} finally {
				if (fin != null) fin.Close();
			}
		}

		// Instantiate - extra method with a text file
		public Tag Instantiate(string filename, Module[] modules, string[] prefixes) {
			StreamReader fin = null;
			try {
				fin = new StreamReader(filename);
				string str = fin.ReadToEnd();
				fin.Close();

				InstantiateParams inst = new InstantiateParams();
				inst.modules = modules;
				inst.prefixes = prefixes;
				inst.originalText = str;
				return Instantiate(inst);

			} finally {
				if (fin != null) fin.Close();
			}
		}

		// Instantiate - with a buffer
		// Accepts uninstantiated buffers both in tokenized and not tokenized
		// format
		public Tag Instantiate(byte[] buffer, Module[] modules, string[] prefixes) {
			InstantiateParams inst = new InstantiateParams();
			inst.modules = modules;
			inst.prefixes = prefixes;
			inst.buffer = buffer;

			return Instantiate(inst);
		}

		public Tag InstantiateFromStream(bool isBinary, byte[] stream, Module[] modules, object root, string[] prefixes) {
			if (!isBinary) {
				// Non-binary input is decoded as UTF-8.
				string str = new System.Text.UTF8Encoding().GetString(stream);

				InstantiateParams inst = new InstantiateParams();
				inst.root = root;
				inst.modules = modules;
				inst.originalText = str;
				inst.prefixes = prefixes;
				inst.isBinary = false;

				return Instantiate(inst);
			} else {
				InstantiateParams inst = new InstantiateParams();
				inst.root = root;
				inst.buffer = stream;
				inst.modules = modules;
				inst.prefixes = prefixes;
				inst.isBinary = true;

				return Instantiate(inst);
			}
		}

		// Instantiate - with a buffer
		public Tag InstantiateFromStream(byte[] stream, Module[] modules, object root, string[] prefixes) {
			return InstantiateFromStream(false, stream, modules, root, prefixes);
		}

		public string GetName(object obj) {
			FieldOrPropertyInfo fi = GetField(obj.GetType(), "Name");
			if (fi == null) return null;
			return (string)fi.GetValue(obj);
		}

		public static string GetObjectName(object obj) {
			FieldOrPropertyInfo fi = new FieldOrPropertyInfo();

			string fieldname = "Name";
			Type tp = obj.GetType();
			if (tp.GetField(fieldname) != null) fi.Member = tp.GetField(fieldname);
			else if (tp.GetProperty(fieldname) != null) fi.Member = tp.GetProperty(fieldname);
			else {
				fieldname = "ID";
				if (tp.GetField(fieldname) != null) fi.Member = tp.GetField(fieldname);
				else if (tp.GetProperty(fieldname) != null) fi.Member = tp.GetProperty(fieldname);
				else return null;
			}

			return (string)fi.GetValue(obj);
		}

		// NotifyObjects - when done, notify all created objects that they are set up
		private void NotifyObjects(object root, Hashtable doneObjects) {
			// doneObjects keeps an object that is registered under two paths from being set up
			// twice in one pass.
			foreach (object obj in CreatedItemsInOrder) {
				if (obj is IXAMLItem && !doneObjects.Contains(obj)) {
					doneObjects[obj] = obj;
					((IXAMLItem)obj).FinishedSetup(this);
				}
			}
		}

		// SetUpPrefixList - sets up namespace prefixes
		private void SetUpPrefixList(string[] prefixes) {
			Prefixes = new ArrayList(prefixes);
			// The library's namespaces come after the caller's prefixes. The Compiler prefix with
			// the "+" lookup finds types nested in this class.
			Prefixes.Add("AlraNix.XAML");
			Prefixes.Add("AlraNix.XAML.Compiler");
		}

		// SetUpModuleList - sets up the list of modules where we can search for types
		private void SetUpModuleList(Module[] modules) {
			Modules = new ArrayList(modules);
			// Added after the caller's modules, so their types win on a name clash.
			Modules.Add(this.GetType().Module);	// never hurts to check the current module
		}

		// Instantiate - executes the instantiation recursion
		//
		public Tag Instantiate(InstantiateParams inst) {
			byte[] buffer = inst.buffer;
			Module[] modules = inst.modules;
			object root = inst.root;
			string[] prefixes = inst.prefixes;

			Root = root;

			// otherwise create a new tokenizer
			Tokens = SetUpNewTokenizer();

			// tokenize
			if (buffer != null) {
				MemoryStream m = new MemoryStream(buffer);
				Tokens.Load(m);
			} else {
				Tokens.Read(inst.originalText);
			}

			Tokens.SetOriginalText(inst.originalText);

			Tokens.RemoveXMLComments();

			// these work like 'import' statements in C#
			SetUpModuleList(modules);
			SetUpPrefixList(prefixes);

			// parse
			Tag cl = GetClass(root);
			if (cl == null) {
				// make sure we got something back, otherwise
				// throw an exception
				throw new ApplicationException("The document you are loading is incomplete or corrupt");
			}
			// With no root given, the object built from the top element becomes the root for
			// fix-ups.
			if (Root == null) Root = cl.Object;
			// Saved before FixUp so ResetFixUps can bring back the full list, including references
			// FixUp resolves next.
			OriginalFixUps = FixUps;

			// With DelayedFixUp set, pending references stay in FixUps for the caller to resolve.
			if (!DelayedFixUp) FixUp(true);
			// Derivation handlers run after references are resolved, and FinishedSetup runs last.
			RaiseDerivationEvents(cl.Object);

			NotifyObjects(cl.Object, new Hashtable());
			return cl;
		}

		// RaiseDerivationEvents - notifies listeners of the objects that must be derived
		private void RaiseDerivationEvents(object root) {
			foreach (DerivationFixUpItem fixUp in DerivationFixUps) {
				fixUp.Root = root;

				try {
					// A handler exception goes to ErrorNotify and the next derivation is still
					// announced. With no ErrorNotify subscriber the exception is dropped.
					if (DeriveObjectBroadcaster != null) DeriveObjectBroadcaster(this, fixUp);
				} catch (Exception ex) {
					if (ErrorBroadcaster != null) ErrorBroadcaster(this, ex);
				}
			}
			// each derivation is announced once
			DerivationFixUps = new ArrayList();
		}

		// Save - saves to an XML-formatted file.  Usually
		// loaded with Analyzer class
		[DllImport("kernel32.dll")]
		static extern bool FlushFileBuffers(IntPtr hFile);

		public static Hashtable Save(object objectGraph, object referencesRoot, string pathRoot, string topLevelTag, string nameSpace, string filename, Hashtable surrogates, params object[] ignores) {
			// save to a temporary file first
			string str = Path.GetTempFileName();
			StreamWriter writer = new StreamWriter(str);

			// Save temporary file
			Hashtable items;
			try {
				items = Save(objectGraph, referencesRoot, pathRoot, topLevelTag, nameSpace, writer, surrogates, ignores);
			} catch {
				writer.Close();
				File.Delete(str);
				throw;
			}

			writer.Flush();
			FileStream f = (FileStream)writer.BaseStream;
			// Forces the written data to disk before it is copied over the target.
			FlushFileBuffers(f.Handle);

			writer.Close();

			// delete the final file if it's there, then copy from our temporary stash
			File.Delete(filename);
			File.Copy(str, filename);
			File.Delete(str);

			return items;
		}

		// Save - saves an object model to a stream
		public static Hashtable Save(object objectGraph, object referencesRoot, string pathRoot, string topLevelTag, string nameSpace, TextWriter writer, Hashtable surrogates, params object[] ignores) {
			return Save(objectGraph, referencesRoot, pathRoot, topLevelTag, nameSpace, writer, surrogates, true, ignores);
		}

		// Save - saves an object model to a stream
		public static Hashtable Save(object objectGraph, object referencesRoot, string pathRoot, string topLevelTag, string nameSpace, TextWriter writer, Hashtable surrogates, bool optimizeOutput, params object[] ignores) {
			return Save(new SaveHelper(), true, objectGraph, referencesRoot, pathRoot, topLevelTag, nameSpace, writer, surrogates, optimizeOutput, ignores);
		}

		// Save - actual function that
		// saves an object model to a stream
		public static Hashtable Save(SaveHelper helper, bool mustBeTrue, object objectGraph, object referencesRoot, string pathRoot, string topLevelTag, string nameSpace, TextWriter writer, Hashtable surrogates, bool optimizeOutput, params object[] ignores) {
			StringBuilder sb = new StringBuilder(64000);
			helper.OptimalOutput = optimizeOutput;
			helper.Surrogates = surrogates;
			helper.OutputToXml(null, objectGraph.GetType(), nameSpace, null, topLevelTag, 0, objectGraph, sb, referencesRoot, pathRoot, false, ignores);
			Hashtable itemsCreated = helper.ItemsCreated;
			// The whole document is built in memory first, so a failure in OutputToXml writes
			// nothing.
			writer.Write(sb.ToString());
			return itemsCreated;
		}


		// services

		public void AddService(Type serviceType, object service) {
			if (service == null) return;
			// Null services are ignored; adding a second service of one type throws.
			Services.Add(serviceType, service);
		}

		public object GetService(Type type) {
			// Unknown types give null.
			return Services[type];
		}
	}
}
