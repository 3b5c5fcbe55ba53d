/*
 * Declares three attributes that carry metadata in public fields. CodeSchemaField holds a member's
 * order, mandatory flag, titles, link and default value, and CodeSchemaCType holds a type's title
 * and sort settings. XamlLocalizableAttribute marks localizable properties or fields, with an
 * optional alternative field name.
 */
using System;
using System.ComponentModel;

namespace Welvilor.Utilities
{
	public class CodeSchemaField : Attribute
	{
		public string Title, Description;
		public string GroupTitle;
		public int Order;
		public string ForeignLink;
		public bool Mandatory;
		public string DefaultValue;

		/// <summary>
		/// The shorter constructors chain to the full one, leaving foreignLink and defaultValue
		/// null.
		/// </summary>
		public CodeSchemaField(int order, bool mandatory, string title, string description, string groupTitle) : this(order, mandatory, title, description, groupTitle, null, null)
		{
		}

		public CodeSchemaField(int order, bool mandatory, string title, string description, string groupTitle, string foreignLink) : this(order, mandatory, title, description, groupTitle, foreignLink, null)
		{
		}

		public CodeSchemaField(int order, bool mandatory, string title, string description, string groupTitle, string foreignLink, string defaultValue)
		{
			Title = title;
			Description = description;
			GroupTitle = groupTitle;
			Order = order;
			ForeignLink = foreignLink;
			Mandatory = mandatory;
			DefaultValue = defaultValue;
		}
	}

	public class CodeSchemaCType : Attribute
	{
		public string Title, SortField;
		/// <summary>
		/// Stays false, and SortField stays null, when the one-argument constructor is used.
		/// </summary>
		public bool SortAscDesc = false;
		
		public CodeSchemaCType(string title)
		{
			this.Title = title;
		}

		public CodeSchemaCType(string title, string sortField, bool ascDesc)
		{
			this.Title = title;
			this.SortField = sortField;
			this.SortAscDesc = ascDesc;
		}
	}

	/// <summary>
	/// Limited to properties and fields, while the two attributes above have no AttributeUsage and
	/// so take the C# defaults of any target and single use.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class XamlLocalizableAttribute : Attribute
	{
		public string AlternativeField;

		public XamlLocalizableAttribute()
		{
		}

		public XamlLocalizableAttribute(string alternativeField)
		{
			AlternativeField = alternativeField;
		}
	}
}
