/*
 * Wrappers over the host's command bars, so callers can count, read and delete controls without
 * touching its interop types.
 */
namespace TortaTec.ManagedAddIns.CommandBars
{
	public interface ICommandBar
	{
		ICommandBarControls Controls { get; }
	}

	public interface ICommandBarControls
	{
		int Count { get; }
		ICommandBarControl this[int index] { get; }
	}

	public interface ICommandBarControl
	{
		string Caption { get; }
		void Delete(bool temporary);
	}

	public interface ICommandBarButton : ICommandBarControl
	{
	}
}
