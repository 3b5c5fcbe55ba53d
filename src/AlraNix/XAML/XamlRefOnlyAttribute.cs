/*
 * Declares a marker attribute with no data and no usage restriction.
 */
using System;
using System.Reflection.Emit;

namespace AlraNix.XAML
{
    public class XamlRefOnlyAttribute : Attribute
    {
        public XamlRefOnlyAttribute()
        {
        }
    }

}
