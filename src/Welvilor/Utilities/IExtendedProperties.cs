/*
 * Declares per-object extended property storage: setting and reading named values on an object,
 * checking whether an object is held, getting the selection, and a link manager.
 */
using System.Drawing.Design;
using System.Windows.Forms;

namespace Welvilor.Utilities
{
    public interface IExtendedProperties
    {
        void SetExtendedProperty(object obj, string propName, object val);

        object GetExtendedProperty(object obj, string propName);

        bool ContainsObject(object obj);
        object GetSelectedObject();

        PropertyLinkManager LinkManager 
        { 
            get; 
        }
	}

}
