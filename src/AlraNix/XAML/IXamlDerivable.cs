/*
 * Declares the contracts that objects implement to take part in XAML-style loading and saving.
 * They cover validation with mandatory fields, derivation with field overrides, serialization
 * surrogates and pre/post-serialize hooks, setup completion, child lookup and addition, and raw
 * configuration, plus a merge mode enum.
 */
using System;
using System.Collections;

namespace AlraNix.XAML
{
    public interface IRequiresValidation : IHasMandatory
    {
        /// <summary>
        /// Both arguments are passed by reference, so an implementation can hand back the offending
        /// field and an error message alongside a false result.
        /// </summary>
        bool Validate(ref string field, ref string errorMessage);
    }

	public interface IXamlDerivable
	{
		bool IsDerived { get; }
		string DerivedFrom { get; }
		FieldOverride[] FieldOverrides { get; set; }
	}

	public interface ISerializationSurrogate
	{
		void InitializeSurrogate(Object obj);
		Object DeserializeOriginalObject();	
		Type GetReplacesType();
		object GetOriginalObject();
	}

    public interface ISerializePrepare
    {
        void PreSerializePreparation(object parent);
        void PostSerialize(object parent);
    }

	public interface IXAMLItem
	{
		void FinishedSetup(IServiceProvider host);
	}

    public interface ISupportsChildEdit
    {
        object FindObject(string id);
        IEnumerator[] GetChildrenEnumerator();
    }

	public interface ISupportsChildAdd
	{
		void Add(string id, Object child);
		void FinishedChildAdd();
	}

	public interface IRawConfig
	{
		void RawConfig(object config);
	}

	public enum MergeTypes
	{
		Overwrite,
		Append
	}
}
