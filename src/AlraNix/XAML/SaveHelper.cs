using System;
using System.Collections;
using System.Text;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Drawing;
using System.Reflection;
using System.Drawing.Design;
using System.Reflection.Emit;
using System.Collections.Specialized;

namespace AlraNix.XAML
{
	/// <summary>
	/// Helper class within Siamese that handles as many of the different save cases as possible
	/// </summary>
	public class SaveHelper
	{
		public void AddSurrogate(Type objectType, Type surrogateType)
		{
			Surrogates.Add(objectType, surrogateType);
		}

		private string Tabs(int tabs)
		{
			string str = "";
			for (int index=0;index<tabs;index++)
				str += "\t";
			return str;
		}

		#region IsReallyPrimitive checks for the type

		public static bool IsReallyPrimitive (object obj, Type tp) 
		{
			return instance.InstanceIsReallyPrimitive(obj, tp);
		}		
		
		public static bool IsReallyPrimitive (Type tp) 
		{
			return instance.InstanceIsReallyPrimitive(tp);
		}
		
		public static bool IsReallyPrimitive (string typeName) 
		{
			return instance.InstanceIsReallyPrimitive(typeName);
		}

		public bool InstanceIsReallyPrimitive(object obj, Type tp)
		{
			// Outside AllCultures, a localized value counts as primitive so it is written as a
			// single string attribute, even when it is null.
			return (LocalizableSaveAction != LocalizableSaveActionType.AllCultures && obj is Welvilor.Utilities.ICeliumLocalized) || // special case for always using string representations
				(obj != null) && InstanceIsReallyPrimitive(obj.GetType());
		}
		
		public bool InstanceIsReallyPrimitive(Type tp)
		{
			// IsValueType already covers every struct, so Rectangle and other structs also go
			// through Primitive as one attribute.
			if (tp.IsPrimitive ||
				tp == typeof(string) ||
				tp == typeof(decimal) ||
				tp == typeof(DateTime) ||
				tp == typeof(Guid) ||
				tp.IsEnum ||
				tp == typeof(Color) ||
				tp.IsValueType)
				return true;
			else
				return false;
		}

		public bool InstanceIsReallyPrimitive (string typeName)
		{
			// Only the names in primitiveTypes count here, case-insensitively; this is a narrower
			// set than the Type overload.
			return primitiveTypes.Contains(typeName);
		}
		#endregion

		private void CloseTag (StringBuilder builder)
		{
			builder.Append (">" + Environment.NewLine);
		}

		private string Primitive(object val)
		{
			if (val ==null)
				return null;
			else if (val is Color)
			{
				Color color =((Color)val);
				if (color.IsNamedColor)
					return color.Name;
				else return "#" + String.Format("{0:x2}",color.ToArgb());
			}
			else if (val is Rectangle)
			{
				Rectangle rect = (Rectangle)val;
				return "{X=" + rect.Left + ",Y=" + rect.Top + ",Width=" + rect.Width + ",Height=" + rect.Height + "}";
			}
			else if (val is DateTime)
			{
				return Compiler.GetConverterFromCache(val.GetType()).ConvertToInvariantString(null,val);
			}
			else
				return Compiler.GetConverterFromCache(val.GetType()).ConvertToInvariantString(null,val);
		}

		private static string XmlValue(string str)
		{
			if (str.IndexOf("&") > -1)
			{
				// An existing "&amp;" is kept as is, so text that was already escaped is not
				// escaped a second time.
				str = str.Replace("&amp;","__AMPERSAND__");
				str = str.Replace("&","&amp;");
				str = str.Replace("__AMPERSAND__","&amp;");
			}
			
			str = str.Replace("<","&lt;");
			str = str.Replace(">","&gt;");
			str = str.Replace("\"","&quot;");
			str = str.Replace("'","&apos;");

			return str;
		}

		private string PrepareData(string data)
		{
			// Backslashes are doubled first so the escapes added below stay distinguishable from
			// literal backslashes.
			data = data.Replace("\\","\\\\");
			// CRLF is replaced before a lone LF, so "\r\n" becomes one escape and not "\r" plus
			// "\n".
			data = data.Replace("\r\n","\\r\\n");
			data = data.Replace("\n","\\n");
			data = data.Replace("\t","\\t");
			data = data.Replace("\"","\\\"");

			data = XmlValue(data);
			return data;
		}
		
		private void OutputToXmlAttribute (string nspace, string name, string data, StringBuilder builder)
		{
			builder.Append(' ');
			string quote = "\"";
			if (nspace != null)
				builder.Append(nspace+":");
			// PrepareData escapes the XML characters, once
			builder.Append(name + " = " + quote + PrepareData(data) + quote);
		}

		public static string GetObjectName(object root, bool useTypeAsDefault, bool ignoreErrors)
		{
			PropertyInfo id = null;
			FieldInfo  idField = null;
			string oname = null;

			if (root == null)
				return "(null)";
			
			if (id == null) id = root.GetType().GetProperty("ID");
			if (id == null) id = root.GetType().GetProperty("Name");
			if (id == null) idField = root.GetType().GetField("ID");					 
			if (idField == null && id == null) idField = root.GetType().GetField("Name");

			if (id != null)
				oname = (id.GetValue(root, new object[0]) == null ? "" : id.GetValue(root, new object[0]).ToString());
				
			if (id == null && idField != null)
				oname = (idField.GetValue(root) == null ? "" : idField.GetValue(root).ToString());
				
			if (oname == null) 
			{
				if (useTypeAsDefault)
					oname = root.GetType().Name;
				else if (!ignoreErrors)
					throw new System.ApplicationException("Object " + root.GetType().Name + " does not support an ID or Name field");
			}
			// A name in surrounding quotes has them removed, for example "\"abc\"" gives "abc".
			if (oname != null && oname.Length > 1 && oname.StartsWith("\"") && oname.EndsWith("\""))
				oname = oname.Substring(1,oname.Length-2);

			return oname;
		}

		private string AddToPath(string path, string newItem)
		{
			if (path == null || path == "")
				return newItem;
			else return path + "." + newItem;
		}

		/// <summary>
		/// Iteration types
		///
		/// record mode
		///		record paths when nothing has touched them (make sure we check for Contains() first)
		///		set the output path to null always if not found
		///
		/// for all others
		///		if path was recorded, and is different from the current path, then we need to produce output
		///		otherwise just record it
		/// </summary>
		private bool FindReference (bool record, object root, object exclude, object item, string currPath, ref string path, ArrayList lookup)
		{
			// Surrogates, Types and primitives are always written inline and never shared.
			if (item is ISerializationSurrogate)
				return false;
			else if (item is Type)
				return false;
			else if (InstanceIsReallyPrimitive(item,item.GetType()))
				return false;
			else if (!ItemsCreated.Contains(item))
			{
				ItemsCreated.Add(item, currPath);
				return false;
			}
			else
			{
				path = ItemsCreated[item].ToString();
				// The same object met again at its recorded path is written in full, not as a
				// reference to itself.
				if (path == currPath)
					return false;
				else
					return true;
			}
		}
		
		private void OutputXmlReference (string nspace, string path, string keyValue, int tabs, StringBuilder builder)
		{
			// In OnlyCultureSpecificFields mode references are left out, so that output carries
			// only localizable values.
			if (LocalizableSaveAction == LocalizableSaveActionType.OnlyCultureSpecificFields)
				return;

			string refName = Compiler.ReferenceKeyName;
			if (refName != null)
			{
				builder.Append (Tabs(tabs) + "<" + ((nspace != null) ? nspace+":" : "") + refName);
			}
			if (keyValue != null)
				OutputToXmlAttribute (nspace, Compiler.KeyID, Primitive(keyValue), builder);
			OutputToXmlAttribute (nspace, Compiler.PathKeyName, path, builder);
			builder.Append (" />" + Environment.NewLine);
		}
		
		private object ExchangeForSurrogate (object data, ref bool exchanged, ref object proxy)
		{
			// switch out types if we are serializing one of them, encapsulate in a special surrogate
			Type tp = data.GetType();
			// A Type instance reports its runtime class rather than Type, so it is normalised to
			// typeof(Type) before the surrogate table is consulted.
			if (tp.Name == "RuntimeType")
				tp = typeof(Type);
			// allow surragates
			if (Surrogates != null && Surrogates.Contains(tp))
			{
				// A fresh surrogate is created on every encounter; the surrogate type needs a
				// public parameterless constructor.
				ISerializationSurrogate surrogate = Activator.CreateInstance((Type)Surrogates[tp]) as ISerializationSurrogate;
				if (surrogate == null)
					throw new InvalidCastException("The surrogate object does not support ISerializationSurrogate");
				surrogate.InitializeSurrogate(data);
				proxy = surrogate.GetOriginalObject();
				exchanged = true;
				return surrogate;
			}
			exchanged = false;
			return data;
		}

		/// <summary>
		/// Outputs an item to a StringBuilder, creating a standard Xml representation
		/// </summary>
		public void OutputToXml (object parent, Type dataType, string nspace, string keyValue, string name, int tabs, object data, StringBuilder builder, object root, string pathRootName, bool forceUseName, params object[] ignores)
		{
			if (data == null) return;

			// Exchange if a type is encountered
			bool exchanged = false;
			object proxy=null;
			data = ExchangeForSurrogate(data, ref exchanged, ref proxy);

			// The original object is walked into a discarded builder with surrogates switched off,
			// so it is registered in ItemsCreated under this path without producing output or
			// recursing into another exchange.
			if (exchanged)
			{
				// right now this will cause duplicates to be created if the 
				// same type gets encountered twice. Always replace with the
				// same surrogate type to eliminate this problem.
				Hashtable oldSurrogates = Surrogates;
				// Surrogates is replaced, not cleared, so the caller's table survives and is
				// restored afterwards; an exception inside the nested call leaves the empty table
				// in place.
				Surrogates = new Hashtable();
				OutputToXml(parent, proxy.GetType(), nspace, keyValue, name, tabs, proxy, new StringBuilder(), root, pathRootName, forceUseName, ignores);
				Surrogates = oldSurrogates;
			}
		
			bool propertyType = (data is ICollection) || (data is IDictionary);
			// some classes we want to respect as As-Class properties, even though they are
			// list, dictionary, etc
			//
			// Else the most recent example is the Style Properties item.
			if (data.GetType().GetCustomAttributes(typeof(SerializeAsClassAttribute), true).Length > 0) 
				propertyType = false;

			string origPathRootName = pathRootName;
			string oname = GetObjectName(data, false, true);
			if (keyValue != null) oname = keyValue;
			// Naming order is the object's ID or Name, then the dictionary key, then the element
			// name; forceUseName skips the object's own ID or Name.
			if (oname == null || forceUseName) 
			{
				// in case of keys being null and being used as object names
				if (keyValue == null)
					oname = name;
				else oname = keyValue;
			}
			// pathRootName now includes this object and is handed to children, while
			// origPathRootName keeps the parent path for members of this object.
			pathRootName = AddToPath(pathRootName, oname);
			 
			// if this object was on the ignore list, it must be a reference to a control, don't bother processing it
			if (ignores != null && new ArrayList(ignores).Contains(data))
				return;

			bool containsChildren=false;

			// discard non-serialized items
			if (data.GetType().IsClass && !propertyType)
			{
				if (!IsSerializable (data.GetType()))
					return;
			}
			
			if (data is ISerializePrepare)
				((ISerializePrepare)data).PreSerializePreparation(parent);

			if (name != null)
				builder.Append (Tabs(tabs) + "<" + ((nspace != null) ? nspace+":" : "") + name);
			if (keyValue != null)
				OutputToXmlAttribute (nspace, Compiler.KeyID, Primitive(keyValue), builder);

			// output any primitive types
			if (data == null)
				{
					CloseTag(builder);				
					builder.Append(Environment.NewLine);
				}
			else if (InstanceIsReallyPrimitive(data, data.GetType()))
				{
					OutputToXmlAttribute (nspace, Compiler.ValueKeyName, Primitive(data), builder);
				}
			else if (dataType != data.GetType())
			{
				CloseTag(builder);				
				object item = data;
				string objname = GetObjectName(item, true, false);
				string refPath = "";
				// need to do this to load referenced styles correctly
				if (FindReference(true, root, item, item, AddToPath(origPathRootName, name), ref refPath, new ArrayList()))
				{
					OutputXmlReference(nspace, refPath,null, tabs+1, builder);
				}
				else
				{
					OutputToXml (parent, item.GetType(), nspace, null, item.GetType().Name, tabs+1, item, builder, root, pathRootName, forceUseName, ignores);
					containsChildren = true;
				}
			}
			else
			{
				// special handling routine for ISupportsChildEdit
				if (data is ISupportsChildEdit)
				{
					containsChildren = true;
					CloseTag(builder);				
					foreach (IEnumerator childEnum in ((ISupportsChildEdit)data).GetChildrenEnumerator())
					foreach (object item in new Enumerator(childEnum))
					{
						string objname = GetObjectName(item, true, false);
						string refPath = "";
						// need to do this to load referenced styles correctly
						if (FindReference(true, root, item, item, AddToPath(pathRootName, objname), ref refPath, new ArrayList()))
							OutputXmlReference(nspace, refPath,null, tabs+1, builder);
						else
						{
							OutputToXml (data, item.GetType(), nspace, null, item.GetType().Name, tabs+1, item, builder, root, pathRootName, false, ignores);
						}
					}
				}
					// handling for IDictionary, except in the case where it is a recognized 'property' type
				else if (data is IDictionary && propertyType)
				{
					CloseTag(builder);				
					ArrayList childDictionary = new ArrayList((data as IDictionary));
					// Entries are sorted by key so the output order does not depend on hash order;
					// the keys must be mutually comparable.
					childDictionary.Sort(new GenericComparer(typeof(DictionaryEntry), "Key"));

					containsChildren = true;
					foreach (DictionaryEntry obj in childDictionary) 
					{
						if (! InstanceIsReallyPrimitive (obj.Key, obj.Key.GetType()))
							throw new InvalidCastException("The serializer does not support objects as keys");
						string refPath = "";
						object item = obj.Value;
						if (item != null)
						{
							// need to do this to load referenced styles correctly
							if (FindReference(true, root, item, item, AddToPath(pathRootName, obj.Key.ToString()), ref refPath, new ArrayList()))
								OutputXmlReference(nspace, refPath,obj.Key.ToString(), tabs+1, builder);
							else
							{
								OutputToXml (data, item.GetType(), nspace, obj.Key.ToString(), obj.Value.GetType().Name, tabs+1, obj.Value, builder, root, pathRootName, false, ignores);
							}
						}
					}
				}
					// handling for ICollection, except in the case where it is a 'property' type instance
				else if (data is ICollection && propertyType)
				{
					// An empty collection gets no child tag, so it is closed as a self-closing
					// element.
					if (((ICollection)data).Count == 0)
						containsChildren = false;	// this is done so we do not output empty property tags
					// temporary solution, need a way to detect whether sub properties existed on the property
					else
					{
						CloseTag(builder);				
						containsChildren = true;
						foreach (object item in ((ICollection)data))
						{
							string objname = GetObjectName(item, true, false);
							string refPath = "";
							// need to do this to load referenced styles correctly
							if (FindReference(true, root, item, item, AddToPath(pathRootName, objname), ref refPath, new ArrayList()))
								OutputXmlReference(nspace, refPath,null, tabs+1, builder);
							else
							{
								OutputToXml (data, item.GetType(), nspace, null, item.GetType().Name, tabs+1, item, builder, root, pathRootName, false, ignores);
							}
						}
					}
				}
					// normal objects
				else
				{
					Type objType = data.GetType();
					bool flag = true;
					Hashtable props = new Hashtable();
					ArrayList completed = new ArrayList();
					Hashtable lookup = new Hashtable();
					
					bool ignoreLabel=false; // for Control: don't output Name= value with no mods
					Hashtable itemClaim = new Hashtable();

					// Do while loop for inherited members:
					//
					//	The idea is to process one type at a time,
					//	and all of its base members.  When we hit the
					//	Type that is one base type less than System.Object
					//	we are done
					do 
					{
						// Local values
						Hashtable props2 = new Hashtable();
						props = new Hashtable();

						foreach (System.Reflection.PropertyInfo prop in objType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
						{
							if (!InstanceShouldSerializeMember(AddToPath(origPathRootName,name), prop))
								continue;
							// A virtual property already taken from a more derived type in this
							// same pass is skipped.
							if (prop.GetGetMethod().IsVirtual && props2.Contains(prop.Name))
								continue;
							if (prop.GetIndexParameters().Length > 0)
							{
								continue;
							}
							object val = prop.GetValue(data,new object[0]);
							if (ShouldSerialize(data, ref val, prop, prop.PropertyType))
							{
								// itemClaim keeps across base types, so a member redeclared in a
								// derived type wins over the base declaration.
								if (!itemClaim.Contains(prop.Name))
								{
									props.Add (prop.Name, val);
									props2.Add (prop.Name, new ChildProperty(prop.PropertyType, val, true));
									itemClaim[prop.Name] = true;
								}
							}
						}

						foreach (System.Reflection.FieldInfo field in objType.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public))
						{
							if (!InstanceShouldSerializeMember(AddToPath(origPathRootName,name), field))
								continue;
							object val = field.GetValue(data);
							if (ShouldSerialize(data, ref val, field, field.FieldType))
							{
								if (!itemClaim.Contains(field.Name))
								{
									if (LocalizableSaveAction == LocalizableSaveActionType.OnlyCultureSpecificFields)
									{
										Welvilor.Utilities.XamlLocalizableAttribute[] locs = (Welvilor.Utilities.XamlLocalizableAttribute[])field.GetCustomAttributes(typeof(Welvilor.Utilities.XamlLocalizableAttribute), true);
										if (locs.Length > 0)
										{
											string def = "";
											string spec = "";
											if (val is Welvilor.Utilities.ICeliumLocalized)
											{
												Welvilor.Utilities.ICeliumLocalized loc = (Welvilor.Utilities.ICeliumLocalized)val;
												def = loc.StringValue;
												spec = loc.ToString();
											}
											else
											{
												def = val == null ? "" : val.ToString();
												spec = "";
											}
											if (def == null) def = "";
											if (spec == null) spec = "";
											
											// special support for readonly calculated fields that are not localized but have a different default source
											if (def == "" && locs[0].AlternativeField != null)
											{
												object val2 = objType.GetField(locs[0].AlternativeField).GetValue(data);
												def = val2 == null ? "" : val2.ToString();
											}

											// In OnlyCultureSpecificFields mode a localizable
											// field holds its default and culture-specific text
											// joined by "(*@*)", for example "Hello(*@*)Hallo".
											val = def + "(*@*)" + spec;
										}
									}
									else if (LocalizableSaveAction == LocalizableSaveActionType.DefaultCulture)
									{
										if (val is Welvilor.Utilities.ICeliumLocalized && val != null)
											val = val.ToString();
									}
						
									props.Add (field.Name, val);
									props2.Add (field.Name, new ChildProperty(field.FieldType, val, true));
									itemClaim[field.Name] = true;
								}
							}
						}

						// Handling for IXamlDerivable
						if (data is IXamlDerivable && OptimalOutput)
						{
							IXamlDerivable derObject = (IXamlDerivable)data;
							// For derived objects only the overridden fields and the
							// IXamlDerivable properties are kept; all other members are dropped.
							if (derObject.IsDerived)
							{
								Hashtable ok1 = new Hashtable();
								Hashtable ok2 = new Hashtable();
								if (derObject.FieldOverrides != null)
									foreach (FieldOverride fo in derObject.FieldOverrides)
									{
										if (props.Contains(fo.FieldName))
											ok1[fo.FieldName] = props[fo.FieldName];
										if (props2.Contains(fo.FieldName))
											ok2[fo.FieldName] = props2[fo.FieldName];
									}
								// always serialize the parent, FieldOverrides, and ID, once: on the pass of the object's own type
								if (objType == data.GetType())
								foreach (System.Reflection.PropertyInfo property in typeof(IXamlDerivable).GetProperties())
								{
									object val = property.GetValue(data, new object[0]);
									if (val != null)
									{
										if (InstanceIsReallyPrimitive(val, val.GetType()))
											ok1[property.Name] = val;
										else
										{
											ok2[property.Name] = new ChildProperty(property.PropertyType, val, true);
											containsChildren = true;
										}
									}
								}
								props2 = ok2;
								props = ok1;
							}
						}

						// Output primitives and primitive references in one fell swoop
						foreach (DictionaryEntry prop in props)
						{
							string out1 = Primitive(prop.Value);							
							if (out1 != null && InstanceIsReallyPrimitive(prop.Value, prop.Value.GetType()))
								OutputToXmlAttribute(nspace, (prop.Key).ToString(), out1, builder);
						}
	
						string primary = "ID";
						string primary2 = "Name";
						
						// Name is written even when it was filtered out, unless it is null, except after
						// moving to a Control's base types, so a Control's Name is written once.
						if (!props.Contains(primary) && !props.Contains(primary2) && !ignoreLabel && !itemClaim.Contains(primary2))
						{
							PropertyInfo info = objType.GetProperty(primary2);
							object nameValue = (info == null) ? null : info.GetValue(data, new object[0]);
							if (nameValue != null)
							{
								OutputToXmlAttribute(nspace, primary2, Primitive(nameValue), builder);
								itemClaim[primary2] = true;
							}
						}

						// Handle references to object (and the problem of circular references)
						foreach (DictionaryEntry prop in props)
							if (prop.Value != null && !InstanceIsReallyPrimitive(prop.Value, prop.Value.GetType()))
							{
								string refPath=null;
								// need to do this to load referenced styles correctly
								if (FindReference(false, root, prop.Value, prop.Value, AddToPath(pathRootName, prop.Key.ToString()), ref refPath, new ArrayList()))
								{
									// A member written as a reference attribute is removed from
									// the child list so it is not also written as an element.
									props2.Remove(prop.Key);
									if (!(LocalizableSaveAction == LocalizableSaveActionType.OnlyCultureSpecificFields))
										OutputToXmlAttribute(nspace, prop.Key.ToString(), refPath, builder);
								}
								else containsChildren = true;
							}						

						// Walks up to the first base type that is not serializable or is object,
						// one declared-member pass per type.
						if (!objType.IsEnum && objType.BaseType != typeof(object) && objType.BaseType != null && IsSerializable(objType.BaseType))
						{
							objType = objType.BaseType;
							if (data is System.Windows.Forms.Control)
								ignoreLabel = true;
						}
						else
							flag = false;
						foreach (DictionaryEntry de in props2)
							lookup[de.Key] = de.Value;
					} while (flag);

					if (containsChildren)
					{
						CloseTag(builder);				
						// Output Children properties and references
						foreach (DictionaryEntry prop in lookup)
						{
							ChildProperty chProp = (ChildProperty)prop.Value;
							object val = chProp.Value;
							if (val != null && !InstanceIsReallyPrimitive(val, val.GetType()) && !completed.Contains(val))
								OutputToXml (data, chProp.PropType, nspace, null, prop.Key.ToString(), tabs+1, val, builder, root, pathRootName, chProp.WasProperty, ignores);
						}	
					}
				}
			}

			if (name != null)
			{
				if (containsChildren)
				{
					if (OptimalOutput)
						builder.Append (Tabs(tabs) + "</*>" + Environment.NewLine);
					else
						builder.Append (Tabs(tabs) + "</" + ((nspace != null) ? nspace+":" : "") + name + ">" + Environment.NewLine);
				}
				else
					builder.Append (" />" + Environment.NewLine);
			}
			// PostSerialize is reached only when no early return happened above, so null, ignored
			// or non-serializable data never receives it.
			if (data is ISerializePrepare)
				((ISerializePrepare)data).PostSerialize(parent);
		}

		/// <summary>
		/// Determines whether a given type can be serialized
		/// </summary>
		/// <param name="type">Type to evaluate</param>
		/// <returns>True/False</returns>
		private bool IsSerializable(Type type)
		{
			if (type.IsArray ||
				type.IsSerializable ||
				type.IsSubclassOf(typeof(System.Windows.Forms.UserControl)))
				return true;
			else return false;
		}

		public bool InstanceShouldSerializeMember (string path, MemberInfo mi)
		{
			if (mi is FieldInfo && ((FieldInfo)mi).IsStatic)
			{
				// Only mutable static fields are written, and each one only if its path-and-name
				// key is absent from staticFieldRecords; const and readonly statics never are.
				if (!((FieldInfo)mi).IsLiteral && !((FieldInfo)mi).IsInitOnly)
				{
					string fieldName = path + "_" + mi.Name;
					if (staticFieldRecords.Contains(fieldName))
						return false;
					else
						return true;
				}
				else return false;
			}
			else return ShouldSerializeMember(mi);
		}

		public static bool ShouldSerializeMember (MemberInfo mi)
		{
			// Members are skipped when they are NonSerialized fields, properties lacking a getter
			// or setter, marked PropertyNonSerialized, or Obsolete.
			if (mi is FieldInfo && ((FieldInfo)mi).IsNotSerialized)
				return false;
			else if (mi is PropertyInfo && ! ((PropertyInfo)mi).CanWrite)
				return false;
			else if (mi is PropertyInfo && ! ((PropertyInfo)mi).CanRead)
				return false;
			else if (mi.GetCustomAttributes(typeof(PropertyNonSerialized),true).Length > 0)
				return false;
			else if (mi.GetCustomAttributes(typeof(System.ObsoleteAttribute),true).Length > 0)
				return false;
			else 
				return true;
		}
		private bool ShouldSerialize (object obj, ref object data, MemberInfo mi, Type tp)
		{
			if (! ShouldSerializeMember(mi))
				return false;

			if (LocalizableSaveAction == LocalizableSaveActionType.OnlyCultureSpecificFields)
			{
				if ((tp == typeof(object) || InstanceIsReallyPrimitive(data, tp)))
				{
					Welvilor.Utilities.XamlLocalizableAttribute[] locs = (Welvilor.Utilities.XamlLocalizableAttribute[])mi.GetCustomAttributes(typeof(Welvilor.Utilities.XamlLocalizableAttribute), true);
					bool shouldShow = locs.Length > 0 || mi.Name == "ID" || mi.Name == "Name";
					if (shouldShow)
					{
						// Localizable, ID and Name members are always written in this mode, and
						// blank values are normalised to an empty string.
						if (data == null || data.ToString() == null || data.ToString().Trim() == "") 
						{
							data = "";
						}
						return true;
					}
					// we only want to show CreateByReflection fields from here (they contain G_Press references for example)
					// in this case the type will be 'object' anyway, from above code
					else if (tp != typeof(object))
						return false;
				}
			}

			if (data != null && ! IsSerializable(data.GetType()))
				return false;
			DefaultValueAttribute[] values = (DefaultValueAttribute[])mi.GetCustomAttributes(typeof(DefaultValueAttribute), true);
			DefaultValueAttribute attrib = (values.Length == 0 ? null : values[0]);
			
			// okay not to serialized with attribute and is off by default
			if (attrib != null && data != null)
			{
				// Values equal to their DefaultValue are left out, so a reader must apply the same
				// defaults to rebuild the object.
				if (data.Equals(attrib.Value))
					return false;
			}
			return true;
		}
		
		public Hashtable ItemsCreated = new Hashtable();
		public Hashtable Surrogates = new Hashtable();
		public bool OptimalOutput = true;
		public LocalizableSaveActionType LocalizableSaveAction = LocalizableSaveActionType.DefaultCulture;

		public enum LocalizableSaveActionType { DefaultCulture, AllCultures, OnlyCultureSpecificFields };

		public HybridDictionary staticFieldRecords = new HybridDictionary();

		
		// to allow the IsReallyPrimitive(type) overloads to function in a 
		// shared mode (standard overloads in C# bad)
		internal static readonly SaveHelper instance = new SaveHelper();
		
		internal static readonly StringLookup primitiveTypes = new StringLookup("String",
			"Int16",
			"Int32",
			"DateTime",
			"Decimal",
			"Guid",
			"Boolean",
			"Byte",
			"SByte",
			"Char",
			"Double",
			"Single",
			"Int64",
			"UInt16",
			"UInt32",
			"UInt64");

		#region StringLookup subclass
		internal class StringLookup
		{
			public Hashtable lookup;
			
			public StringLookup(params string[] items)
			{
				// Keys are upper-cased as well as hashed case-insensitively, so lookup ignores
				// case.
				Hashtable lookup = new Hashtable(new CaseInsensitiveHashCodeProvider(), null);
				foreach(string item in items)
					lookup[item.ToUpper()] = true;
				this.lookup = lookup;
			}
			
			public bool Contains (string val)
			{
				return lookup.Contains(val.ToUpper());
			}
		}
		#endregion

		#region GenericComparer class
		public class GenericComparer: IComparer 
		{
			private MemberInfo field;
			
			public GenericComparer(Type type, string propertyName)
			{
				field = type.GetProperty(propertyName);
			}
			
			private object GetValue (object obj)
			{
				return((PropertyInfo)field).GetValue(obj, null);
			}
			
			int IComparer.Compare (object obj1, object obj2)
			{
				// Both key values must implement IComparable and be comparable with each other, or
				// the sort throws.
				IComparable i1 = (IComparable)GetValue(obj1);
				IComparable i2 = (IComparable)GetValue(obj2);

				int ret = i1.CompareTo(i2);
				return ret;
			}
		}
		#endregion
	}
}
