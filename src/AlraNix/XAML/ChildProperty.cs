/*
 * Bundles a type, a value and the WasProperty flag as public fields, all assigned by the
 * constructor.
 */
namespace AlraNix.XAML
{
    using System;

    public class ChildProperty
    {
        public Type PropType;
        public object Value;
        public bool WasProperty;

        public ChildProperty(Type propType, object val, bool wasProp)
        {
            PropType = propType;
            Value = val;
            WasProperty = wasProp;
        }
    }
}
