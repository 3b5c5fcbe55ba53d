/*
 * Gives wizard pages a single Value property to read and write, whatever control they hold.
 */
namespace calrora {
	public interface IControlWithValue
	{
		object Value { get; set; }
	}
}
