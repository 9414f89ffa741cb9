using vshadow2;

namespace WelnoVik
{
	/// <summary>
	/// Keeps the status of the vault session and the callback into the client.
	/// </summary>
	public partial class VaultStatus
	{
		#region Member Variables

		private const int			mMaxBufferSize = 2048;
		private unsafe IATSClientAccess*	mpIATSClientAccess;
		private long				mLastErrorCode;

		#endregion

		#region Constructor

		public unsafe VaultStatus()
		{
			mpIATSClientAccess = null;
			mLastErrorCode = -1;
		}

		#endregion

		public unsafe void SetIATSClientAccess(IATSClientAccess* pCallback)
		{
			mpIATSClientAccess = pCallback;
		}

		public long GetLastExceptionErrorCode()
		{
			return mLastErrorCode;
		}
	}
}
