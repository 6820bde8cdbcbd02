using System;

namespace Meltavex.DatabaseInstallation.Npgsql
{
	/// <summary>
	/// Used to communicate the progress made while performing an installation.
	/// </summary>
	public class ProgressionEventArgs2 : EventArgs
	{
		/// <summary>
		/// A description of the previous step, current step, or next step.
		/// </summary>
		public readonly String Message;

		/// <summary>
		/// Initializes a new instance of the <see cref="ProgressionEventArgs2"/> class.
		/// </summary>
		/// <param name="message">A description of the previous step, current step, or next step.</param>
		public ProgressionEventArgs2(String message)
		{
			// The message is stored exactly as given. Null is not rejected.
			this.Message = message;
		}
	}
}
