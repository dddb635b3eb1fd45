using System;
using System.Timers;

namespace SM_NetworkCore
{
	/// <summary>
	/// Network exception - throws when SM_NetworkCore has an internal error.
	/// </summary>
	public class HostErrorExeption : Exception
	{
		/// <summary>
		/// The base Exception gets no message, so the text shown always comes from the Message
		/// override below.
		/// </summary>
		public HostErrorExeption(HostError error, string additionalInformation)
		{
			this.Error = error;
			this.AdditionalInformation = additionalInformation;
		}

		/// <summary>
		/// Builds the text from Error and AdditionalInformation, and a null AdditionalInformation
		/// shows up as empty.
		/// </summary>
		public override string Message
		{
			get { return string.Format("'HostErrorExeption. was thrown. Type of error is '{0}', subtype is {1}", this.Error, this.AdditionalInformation); }
		}

		/// <summary>
		/// Type of SM_NetworkCore internal error.
		/// </summary>
		public HostError Error { get; private set; }

		/// <summary>
		/// additional information - can contain detailed error information about current exception.
		/// </summary>
		public string AdditionalInformation { get; private set; }
	}
}
