/*
 * Keeps property links in an array that is replaced, not resized, on each add or remove, and
 * raises events about the changes. Links are matched by SourcePath and PropertyName together.
 * GetLinks(string) picks links whose source path equals the object name or starts with it followed
 * by a dot.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace Welvilor.Utilities
{
	[Serializable]
	public class PropertyLink
	{
		public string SourcePath;
		public string TargetPath;
		public string PropertyName;

		public override string ToString()
		{
			// TargetPath is not part of the text.
			return SourcePath + "/" + PropertyName;
		}
	}

	[Serializable]
	public class PropertyLinkManager
	{
		public PropertyLink[] Links = new PropertyLink[0];

		/// <summary>
		/// Raised with null event arguments by UpdateLink and AddLink, but not by either remove
		/// method.
		/// </summary>
		public event EventHandler Changed;

		public PropertyLink[] GetLinks(string objectName)
		{
			ArrayList retVal = new ArrayList();
			foreach(PropertyLink link in Links)
			{
				// "A" matches "A" and "A.B" but not "AB".
				if (link.SourcePath.StartsWith(objectName + ".") || link.SourcePath == objectName)
					retVal.Add(link);
			}
			return (PropertyLink[])retVal.ToArray(typeof(PropertyLink));
		}

		public PropertyLink[] GetLinks()
		{
			return Links;
		}

		public void UpdateLink(string source, string prop, PropertyLink link)
		{
			int i = 0;
			foreach(PropertyLink l in Links)
			{
				if (l.SourcePath == source && l.PropertyName == prop)
				{
					// Only the first match is replaced, and Changed is raised even when nothing
					// matched.
					Links[i] = link;
					break;
				}
				i++;
			}

			if (Changed != null)
				Changed(this, null);
		}

		public delegate void LinkRemovedHandler(string source, string property);
		public event LinkRemovedHandler LinkRemoved;

		public void RemoveLink(PropertyLink link)
		{
			// Removes every entry with the same source and property, then reports those two keys.
			RemoveLinkNoEvent(link);
			if (LinkRemoved != null)
				LinkRemoved(link.SourcePath, link.PropertyName);
		}

		public void RemoveLinkNoEvent(PropertyLink link)
		{
			ArrayList links = new ArrayList();
			foreach(PropertyLink l in Links)
			{
				if (l.SourcePath == link.SourcePath && l.PropertyName == link.PropertyName)
					continue;
				links.Add(l);
			}
			Links = (PropertyLink[])links.ToArray(typeof(PropertyLink));
		}

		public void AddLink(PropertyLink link)
		{
			// No duplicate check is made, so the same source and property can appear twice.
			ArrayList links = new ArrayList(Links);
			links.Add(link);
			Links = (PropertyLink[])links.ToArray(typeof(PropertyLink));

			if (Changed != null)
				Changed(this, null);
		}

		// if true, then no need to update data elsewhere
		public bool ObjectLinkUpdating(object obj)
		{
			// Both methods return false for any object.
			return false;
		}

		public bool ObjectLinkRemoved(object obj)
		{
			return false;
		}
	}
}
