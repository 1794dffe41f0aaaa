namespace TortaTec.ManagedAddIns
{
	/// <summary>
	/// A command that is only registered when it is available.
	/// </summary>
	public interface IDynamicCommand
	{
		bool Available { get; }
	}
}
