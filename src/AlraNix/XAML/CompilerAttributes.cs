/*
 * Declares marker attributes that a serializer reads from fields, properties and classes. It also
 * holds a wrapper that hands out one fixed enumerator as an IEnumerable, and FieldOrPropertyInfo,
 * which reads and writes either a field or a property through one interface. Before assigning,
 * FieldOrPropertyInfo.SetValue first unwraps ISerializationSurrogate values, then turns a string
 * bound for a Color member into a Color through Compiler.Coerce and an ArrayList bound for an
 * array member into a typed array. FieldOverride pairs a field name with a MergeTypes value.
 */
using System;

namespace AlraNix.XAML
{
	///<summary>
	///Used to declare collection objects that may not contain any objects
	///</summary>
	public class Enumerator : System.Collections.IEnumerable
	{
		/// <summary>
		/// The enumerator handed out on every call; it is never recreated or reset here.
		/// </summary>
		private System.Collections.IEnumerator E = null;

		///<summary>
		///Collection objects that may not contain any objects
		///</summary>
		///<param name="e">System.Collections.IEnumerator</param>
		public Enumerator(System.Collections.IEnumerator e)
		{
			this.E = e;
		}

		///<summary>
		///Gets into Enumeration
		///</summary>
		///<returns>System.Collections.IEnumerator</returns>
		public System.Collections.IEnumerator GetEnumerator()
		{
			// Returns the same instance each time, so a second enumeration starts wherever the
			// first one left the enumerator.
			return this.E;
		}
	}

	///<summary>
	///Attribute for setting Mandatory properties
	///</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class MandatoryAttribute : System.Attribute
	{
		///<summary>
		///Attribute constructor
		///</summary>
		public MandatoryAttribute()
		{
		}
	}

	///<summary>
	///Serialize as class
	///</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class SerializeAsClassAttribute : System.Attribute
	{
		public SerializeAsClassAttribute()
		{
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class PropertyNonSerialized : System.Attribute
	{
		/// <summary>
		/// Stays false unless the one-argument constructor is used.
		/// </summary>
		public bool StillBrowse = false;

		public PropertyNonSerialized()
		{
		}

		public PropertyNonSerialized(bool stillBrowse)
		{
			this.StillBrowse = stillBrowse;
		}
	}

	///<summary>
	///Use this attribute when declaring objects BasicCfg in Framework
	///</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class IgnoreNotFoundsAttribute : System.Attribute
	{
		public IgnoreNotFoundsAttribute()
		{
		}
	}


	///<summary>
	///Attribute for setting EditableHashtable properties.
	///</summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class EditableHashtableAttribute : System.Attribute
	{
		public System.Type ContainsType;
		/// <summary>
		/// Name of the member on the contained type that serves as the key; it may be passed as
		/// null.
		/// </summary>
		public string KeyField;

		public EditableHashtableAttribute(System.Type containsType, string keyField)
		{
			this.ContainsType = containsType;
			this.KeyField = keyField;
		}
	}

	///<summary>
	///define the properties of the contained in the type of collection
	///</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class ContainsTypeAttribute : System.Attribute
	{
		public System.Type ContainsType = null;
		/// <summary>
		/// Left null when the one-argument constructor is used.
		/// </summary>
		public string KeyField = null;

		public ContainsTypeAttribute(System.Type tp)
		{
			this.ContainsType = tp;
		}
		public ContainsTypeAttribute(System.Type tp, string keyField)
		{
			this.ContainsType = tp;
			this.KeyField = keyField;
		}
	}


	/// <summary>
	/// Wraps a MemberInfo; with the parameterless constructor Member stays null until assigned, and
	/// Name, GetCustomAttributes, SetValue and GetValue then fail on the null reference.
	/// </summary>
	public class FieldOrPropertyInfo
	{
		public System.Reflection.MemberInfo Member;

		public FieldOrPropertyInfo()
		{
		}

		public FieldOrPropertyInfo(System.Reflection.MemberInfo mi)
		{
			this.Member = mi;
		}

		public string Name
		{
			get
			{
				return this.Member.Name;
			}
		}

		public System.Type MemberType
		{
			get
			{
				// Returns null for any member that is neither a field nor a property, such as a
				// method.
				if (this.Member is System.Reflection.FieldInfo)
					return ((System.Reflection.FieldInfo)this.Member).FieldType;
				else if (this.Member is System.Reflection.PropertyInfo)
					return ((System.Reflection.PropertyInfo)this.Member).PropertyType;
				else return null;
			}
		}

		public object[] GetCustomAttributes(Type attType, bool derived)
		{
			return this.Member.GetCustomAttributes(attType, derived);
		}


		public void SetValue(object obj, object val)
		{
			System.Type onValue = null;

			// Unwrapping comes first so the Color and array conversions below see the real object,
			// not the surrogate.
			if (val is ISerializationSurrogate)
				val = ((ISerializationSurrogate)val).DeserializeOriginalObject();

			if (this.Member is System.Reflection.FieldInfo)
				onValue = ((System.Reflection.FieldInfo)this.Member).FieldType;
			if (this.Member is System.Reflection.PropertyInfo)
				onValue = ((System.Reflection.PropertyInfo)this.Member).PropertyType;

			// Coerces a string bound for a Color member into a Color; strings bound for members of
			// other types pass through unchanged.
			if (onValue == typeof(System.Drawing.Color) && val is string)
			{
				val = Compiler.Coerce(val, typeof(System.Drawing.Color), true);
			}

			if (onValue.IsArray)
			{
				// Copies an ArrayList into an array of the member's element type, for example into
				// a string[] for a string[] field, because an ArrayList cannot be assigned to an
				// array member.
				if (val is System.Collections.ArrayList)
					val = ((System.Collections.ArrayList)val).ToArray(onValue.GetElementType());
			}

			// Any exception from the setter is swallowed, so a value that fails to assign leaves
			// the member unchanged with no signal to the caller.
			try
			{

				if (this.Member is System.Reflection.FieldInfo)
					((System.Reflection.FieldInfo)this.Member).SetValue(obj, val);

				if (this.Member is System.Reflection.PropertyInfo)
					((System.Reflection.PropertyInfo)this.Member).SetValue(obj, val, new object[0]);
			}
			catch (Exception)
			{
				//unknown attributes
			}
		}

		public object GetValue(object obj)
		{
			if (this.Member is System.Reflection.FieldInfo)
				return ((System.Reflection.FieldInfo)this.Member).GetValue(obj);

			if (this.Member is System.Reflection.PropertyInfo)
				return ((System.Reflection.PropertyInfo)this.Member).GetValue(obj, new object[0]);

			// A null here cannot be told apart from a member whose value is null.
			return null;
		}
	}

	[Serializable]
	public class FieldOverride
	{
		public string FieldName = null;
		/// <summary>
		/// Which merge rule applies to the field named in FieldName.
		/// </summary>
		public MergeTypes Merge;
	}
}
