// Stand-in for the native side (C++, not rebuilt here): the native provider's and the
// asset-tracking client's types that the managed code holds pointers to.
namespace vshadow2
{
	/// <summary>
	/// The target of a module handle.
	/// </summary>
	public struct HINSTANCE__
	{
	}

	/// <summary>
	/// The native provider; opaque to the managed side.
	/// </summary>
	public struct GALVEFENProvider
	{
	}

	/// <summary>
	/// The client's callback: the zero-terminated UTF-16 text and the send flag as an int.
	/// </summary>
	public unsafe struct IATSClientAccess
	{
		public delegate* unmanaged<char*, int, void>	SendStatusText;
	}
}
