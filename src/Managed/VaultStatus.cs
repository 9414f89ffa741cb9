/*
 * Formats vault status texts and exception messages and passes them to the client through a
 * function pointer held in an unmanaged callback structure. Status texts are looked up by numeric
 * id in a static table and filled with the caller's arguments. For an exception, its HResult is
 * kept for GetLastExceptionErrorCode. Nothing is sent until SetIATSClientAccess has supplied a
 * structure whose SendStatusText pointer is set.
 */
using System;
using System.Collections;
using vshadow2;

namespace WelnoVik
{
	/// <summary>
	/// Keeps the status of the vault session and the callback into the client.
	/// </summary>
	public partial class VaultStatus
	{
		#region Member Variables

		/// <summary>
		/// This is the client's buffer size in characters. Texts are cut to one less than this so
		/// that a terminating zero fits.
		/// </summary>
		private const int			mMaxBufferSize = 2048;
		private unsafe IATSClientAccess*	mpIATSClientAccess;
		/// <summary>
		/// The value stays -1 until the first exception is reported.
		/// </summary>
		private long				mLastErrorCode;

		// the status texts by id, with their arguments in the callers' order
		private static Hashtable	mStatusStrings = new Hashtable
		{
			{ 111, "{0} checked out to {1}" },
			{ 112, "{0} checked in to {1}" },
			{ 113, "{0} added to the vault as {1}" },
			{ 114, "Checkout of {0} undone" },
			{ 115, "Latest version of {0} copied to {1}" },
			{ 117, "No vault folder could be made for {0}" },
			{ 118, "{0} could not be added" },
			{ 119, "{0} could not be checked in to {1}" },
			{ 120, "{0} could not be checked out to {1}" },
			{ 122, "Local copy {0} of {1} could not be replaced" },
			{ 124, "Checkout of {0} could not be undone" },
			{ 125, "Latest version of {0} could not be had" },
			{ 127, "{0} could not be downloaded to {1}" },
			{ 129, "Version {0} of {1} downloaded to {2}" },
			{ 131, "{0} is unchanged: checkout of {1} undone" },
			{ 138, "{0} is already the latest version of {1}" },
			{ 285, "{0} already holds that version of {1}" },
			{ 286, "That version of {0} could not be had" },
			{ 287, "That version of {0} copied to {1}" },
			{ 291, "{0} is not in the working folder {1}" },
			{ 292, "{0} is unchanged: {1} stays checked out" },
		};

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

		#region Send Methods

		public void SendStatusMessage(int iID, string str1, bool bSend)
		{
			// The id must be a key of mStatusStrings. A missing id gives a null format, and
			// String.Format then throws.
			SendStatusText(String.Format((string)mStatusStrings[iID], str1), bSend);
		}

		public void SendStatusMessage(int iID, string str1, string str2, bool bSend)
		{
			SendStatusText(String.Format((string)mStatusStrings[iID], str1, str2), bSend);
		}

		public void SendStatusMessage(int iID, long i1, string str2, string str3, bool bSend)
		{
			// This overload serves text 129, where i1 fills the version number.
			SendStatusText(String.Format((string)mStatusStrings[iID], i1, str2, str3), bSend);
		}

		/// <summary>
		/// Keeps the exception's code as the last error code and hands its message to the client.
		/// </summary>
		public void SendExceptionMessage(Exception ex, bool bSend)
		{
			// The code is stored even when no callback is set, so it can still be read after a
			// failure that was not shown.
			mLastErrorCode = ex.HResult;
			SendStatusText(ex.Message, bSend);
		}

		private unsafe void SendStatusText(string strText, bool bSend)
		{
			if (mpIATSClientAccess == null || mpIATSClientAccess->SendStatusText == null)
				return;

			// leave room for the terminating zero
			if (strText.Length >= mMaxBufferSize)
				strText = strText.Substring(0, mMaxBufferSize - 1);

			// By this point the text has at most 2047 chars; a 3000-char message arrives as its
			// first 2047. The fixed block pins the string while the client reads it through the
			// pointer.
			fixed (char* pText = strText)
			{
				// The bool is passed as 1 or 0.
				mpIATSClientAccess->SendStatusText(pText, bSend ? 1 : 0);
			}
		}

		#endregion
	}
}
