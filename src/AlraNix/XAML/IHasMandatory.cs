namespace AlraNix.XAML
{
	/// <summary>
	/// Marks an object whose members carrying [Mandatory] must all be set when it is loaded.
	/// </summary>
	public interface IHasMandatory
	{
	}
}
