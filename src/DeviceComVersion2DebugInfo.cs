using System;

namespace TView
{
	/// <summary>
	/// Handles the get debug function for TView
	/// </summary>
	public class DeviceComVersion2DebugInfo : DeviceComVersion2Info
	{
		public DeviceComVersion2DebugInfo(DeviceComVersion2 device)
			: base(device)
		{
		}

		/// <summary>
		/// Download the debug data from the TView
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="cache">Deprecated.  Has no meaning any more.</param>
		/// <returns>A DeviceDebugInfo object</returns>
		public override DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
		{
			DeviceDebugInfo debug = null;
			Stream = stream;
			try
			{
				int timeout = 1000;
				debug = new DeviceDebugInfo();
				//Send the command
				byte[] command = new byte[1];
				// 'D' asks for a free-form debug dump. There is no end marker, so the code reads
				// until the timeout passes.
				command[0] = Convert.ToByte('D');
				Start(command, 1);
				// Waits the whole timeout rather than for a line count, because the length of the
				// dump is unknown.
				WaitForTimeout(timeout);
				debug.Info = "";
				for (int i = 0; i < Tokens.NumLines(); i++)
					debug.Info += Tokens.GetLine(i) + "\n";
				// Known is set only when at least one line arrived.
				if (debug.Info.CompareTo("") != 0)
					debug.Known = true;
			}
			catch (Exception e)
			{
				if (e.GetType() != typeof(DeviceComParseException))
				{
					Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
					throw;
				}
			}
			finally
			{
				try
				{
					End();
				}
				catch (Exception e)
				{
					Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
				}
			}
			return debug;
		}
	}
}
