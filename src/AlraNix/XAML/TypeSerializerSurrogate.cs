/*
 * Stores a Type as three text fields (assembly name, namespace and type name) and turns them back
 * into a Type. InitializeSurrogate splits the wrapped Type into these fields, and
 * DeserializeOriginalObject joins them into an assembly-qualified name and resolves it.
 */
using System;
using System.ComponentModel;

namespace AlraNix.XAML
{
	[Serializable]
	public class TypeSerializerSurrogate: ISerializationSurrogate
	{
		private Type tp = null;
			
		/// <summary>
		/// These defaults together describe System.String, so fields left at them resolve to
		/// typeof(string).
		/// </summary>
		[DefaultValue("mscorlib")] public string AssemblyName = "mscorlib";
		[DefaultValue("System")] public string Namespace = "System";
		[DefaultValue("String")] public string TypeName = "String";		
	
		public void InitializeSurrogate(object obj)
		{
			this.tp = (Type)obj;
			this.AssemblyName = tp.Assembly.GetName().Name;
			this.Namespace = tp.Namespace;
			// a nested type keeps its declaring types, as in "Outer+Inner"
			this.TypeName = tp.Namespace == null ? tp.FullName : tp.FullName.Substring(tp.Namespace.Length + 1);
		}
		
		public object DeserializeOriginalObject()
		{
			// Four System types in mscorlib are returned directly, without a Type.GetType lookup.
			if (this.AssemblyName == "mscorlib" && this.Namespace == "System")
			{
				if (this.TypeName == "String") return typeof(string);
				if (this.TypeName == "Boolean") return typeof(Boolean);
				if (this.TypeName == "Double") return typeof(double);
				if (this.TypeName == "DateTime") return typeof(DateTime);
			}
			
			// Any other type is resolved by its namespace-qualified name in the stored assembly.
			tp = Type.GetType(this.Namespace + "." + this.TypeName + ", " + this.AssemblyName);
			if (tp == null) throw new ApplicationException("Type not found while processing surrogate");
			return tp;
		}
		
		public Type GetReplacesType()
		{
			return typeof(Type);
		}
		
		/// <summary>
		/// Null until InitializeSurrogate or DeserializeOriginalObject has set the type.
		/// </summary>
		public object GetOriginalObject()
		{
			return this.tp;
		}		
	}
}
