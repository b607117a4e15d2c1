/*
 * Turns a serial byte stream into lines of space-separated tokens and runs Version 2
 * request/response exchanges over it. A subclass's Download sets Stream, calls Start to subscribe
 * DataReceivedComplete and send a command, then waits with WaitForLine or WaitForTimeout. The
 * received handler feeds bytes to DeviceComVersion2Tokens and pulses wait_object, which wakes the
 * waiting thread, as does setting Abort. Replies are parsed line by line, with problems collected
 * by AddError and raised together by CheckErrors. End unsubscribes the handler in a finally block.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using ZedGraph;

namespace TView
{
  /// <summary>
  /// Holds completed reply lines split into tokens, plus the unterminated tail of the last chunk.
  /// The handler thread writes the lines while the download thread reads them, so every access
  /// locks received.
  /// </summary>
  public class DeviceComVersion2Tokens
  {
    string next_received;
    List<string[]> received;

    public DeviceComVersion2Tokens()
    {
      next_received = "";
      received = new List<string[]>();
    }

    public int NumLines()
    {
      int num_lines;

      lock (received)
      {
	num_lines = received.Count();
      }

      return num_lines;
    }

    /// <summary>
    /// Returns 0 for a line that has not arrived yet. This lets the parsers test the token count
    /// before calling GetToken, which indexes the list directly and throws on a missing line or
    /// token.
    /// </summary>
    public int NumTokens(int line)
    {
      int num_tokens;

      lock (received)
      {
	if (received.Count() > line)
	  num_tokens = received[line].GetLength(0);
	else
	  num_tokens = 0;
      }

      return num_tokens;
    }

    public string GetToken(int line, int token)
    {
      string str;

      lock (received)
      {
	str = received[line][token].Trim();
      }

      return str;
    }

    public string GetLine(int line)
    {
      string str;

      lock (received)
      {
	str = "";

	for (int i = 0; i < received[line].GetLength(0); i++)
	{
	  if (i > 0) str += " ";
	  str += received[line][i].Trim();
	}
      }

      return str;
    }

    /// <summary>
    /// Appends each newline-terminated line to received, starting it with any tail kept from the
    /// previous call. For example, with an empty tail, "ab\ncd" adds ["ab"], keeps "cd" and returns
    /// 3, the number of bytes up to and including the last newline.
    /// </summary>
    public int Received(Byte[] data, int offset, int size)
    {
      int start = 0;
      int last_newline = -1;
      bool have_token = false;

      for (int i = 0; i < size; i++)
      {
	if (Convert.ToChar(data[i+offset]) == '\n')
	{
	  string  token_str = next_received;
	  next_received = "";
	  for (; start <= i; ++start)
	    token_str += Convert.ToChar(data[start+offset]);
	  // Splitting on single spaces keeps empty tokens: "10  ports" gives three tokens, so a
	  // two-token check on that line fails. Split always returns at least one element, so any
	  // newline sets have_token.
	  string[] tokens = token_str.Trim().Split(' ');
	  if (tokens.GetLength(0) > 0)
	    have_token = true;
	  lock (received)
	  {
	    received.Add(tokens);
	  }
	  last_newline = i;
	}
      }

      // Bytes after the last newline are kept in next_received and finish a line on a later call.
      for (; start < size; ++start)
	next_received += Convert.ToChar(data[start+offset]);

      if (have_token)
      {
	lock (received)
	{
	  Monitor.PulseAll(received);
	}
      }

      return (last_newline+1);
    }
  }

  public abstract class DeviceComVersion2Data
  {
    protected bool aborted;
    protected Object wait_object;
    DeviceComVersion2 device;
    TViewStream stream;

    public DeviceComVersion2Data(DeviceComVersion2 device)
    {
      aborted = false;
      wait_object = new Object();
      this.device = device;
      stream = null;
    }

    /// <summary>
    /// Setting Abort pulses wait_object, so a thread blocked in WaitForLine or WaitForTimeout wakes
    /// at once and throws instead of waiting out its timeout.
    /// </summary>
    public virtual bool Abort
    {
      get { return aborted;  }
      set
      {
        aborted = value;
	lock (wait_object)
	{
	  Monitor.PulseAll(wait_object);
	}
      }
    }

    public DeviceComVersion2 Device { get { return device; } }

    public TViewStream Stream
    {
      get { return stream; }
      protected set { stream = value; }
    }

    public abstract DeviceDownloadInfo Download(TViewStream stream, Cache<System.Type, DeviceDownloadInfo> cache);
  }

  public abstract class DeviceComVersion2Info : DeviceComVersion2Data
  {
    DeviceComVersion2Tokens tokens;
    TViewStreamDataReceivedEventHandler handler;
    bool data_arrived;
    List<string> errors;

    public DeviceComVersion2Info(DeviceComVersion2 device) : base(device)
    {
      handler = new TViewStreamDataReceivedEventHandler(DataReceivedComplete);
      errors = new List<string>();
    }

    /// <summary>
    /// Empty or null strings are ignored, so a parser can clear error_string to "" when a line
    /// checks out and always pass it here.
    /// </summary>
    protected void AddError(string e)
    {
      if (e != null && e.CompareTo("") != 0)
      {
	errors.Add(e);
      }
    }

    /// <summary>
    /// Joins all collected messages, each after a newline, into one DeviceComParseException.
    /// </summary>
    protected void CheckErrors()
    {
      if (errors.Count != 0)
      {
	string error_string = "";
	for (int i = 0; i < errors.Count; ++i)
	  error_string += "\n" + errors[i];
	Exception e = new DeviceComParseException(error_string);
	throw e;
      }
    }

    protected DeviceComVersion2Tokens Tokens
    {
      get { return tokens; }
    }

    /// <summary>
    /// Under the stream lock, this creates a fresh token buffer, discards bytes already waiting,
    /// and subscribes the handler before sending. A reply that arrives right after Send is
    /// therefore tokenized, and stale bytes cannot appear as reply lines.
    /// </summary>
    protected void Start(Byte[] data, int size)
    {
      tokens = new DeviceComVersion2Tokens();
      lock (Stream)
      {
	Stream.Consume(Stream.NumReceivable());
	Stream.ClearTextBoxes();
	Stream.DataReceived += handler;
	Stream.Send(data, size);
      }
    }

    // Waits for arrival of a line of data, if it hasn't alreadty arrived.
    // wait_object itself is monitored: when wait_object is pulsed, it will wake up.
    // Throws on abort or timeout.
    protected void WaitForLine(int line, int milliseconds)
    {
      if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");
      // line is zero-based, so WaitForLine(4, ...) waits until five lines exist. The timer counts
      // only time since the last new line, so a slow reply that keeps producing lines is not cut
      // off.
      int before_num_lines = tokens.NumLines();
      long cumulative_time = 0;
      while (line >= before_num_lines)
      {
	long start = DateTime.Now.Ticks;
	lock (wait_object)
	{
	  // Checked again under the lock so a line that arrived after the loop test is not followed by
	  // a full idle wait.
	  if (line >= tokens.NumLines())
	    Monitor.Wait(wait_object, milliseconds);
	}
	long end = DateTime.Now.Ticks;
	cumulative_time += (end - start)/TimeSpan.TicksPerMillisecond;
	int after_num_lines = tokens.NumLines();
	if (before_num_lines < after_num_lines)
	  cumulative_time = 0;
	before_num_lines = after_num_lines;
	if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");
	// Throws only once more than milliseconds have passed without a new line and the wanted line
	// is still missing.
	if (cumulative_time > milliseconds && after_num_lines <= line) throw new DeviceComTimeoutException("Timeout while waiting for download from device");
      }
    }

    // Waits for milliseconds with no data arriving.
    // wait_object itself is monitored: when wait_object is pulsed, it will wake up.
    // Throws on abort.
    protected void WaitForTimeout(int milliseconds)
    {
      // Returns only after a full milliseconds-long span in which no data arrives, because each
      // arrival resets the running total. This suits replies whose length is not known.
      if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");
      long cumulative_time = 0;
      do
      {
	lock (wait_object)
	{
	  data_arrived = false;
	}
	long start = DateTime.Now.Ticks;
	lock (wait_object)
	{
	  Monitor.Wait(wait_object, milliseconds);
	}
	long end = DateTime.Now.Ticks;
	cumulative_time += (end - start)/TimeSpan.TicksPerMillisecond;
	if (data_arrived)
	  cumulative_time = 0;
	if (Abort) throw new Exception("Abort signal while waiting for line of data from device.");
      } while (cumulative_time < milliseconds);
    }

    public void End()
    {
      lock (Stream)
      {
	Stream.DataReceived -= handler;
      }
    }

    /// <summary>
    /// Runs on the stream's receive thread. size bytes are passed to MoveReceivedToAscii, the bytes
    /// are tokenized, and waiters are woken. The return value of Received is not used.
    /// </summary>
    protected void DataReceivedComplete(object sender, byte[] data, int offset, int size)
    {
      lock (Stream)
      {
	Stream.MoveReceivedToAscii(size);
      }
      if (size > 0)
      {
	lock (wait_object)
	{
	  data_arrived = true;
	}
      }
      tokens.Received(data, offset, size);
      lock (wait_object)
      {
	Monitor.PulseAll(wait_object);
      }
    }
  }

  public class DeviceComVersion2RebootToBootloader : DeviceComVersion2Info
  {
    public DeviceComVersion2RebootToBootloader(DeviceComVersion2 device) : base(device)
    {
        
    }

    /// <summary>
    /// Reads the device info first, possibly from the cache, to check compatibility and get the
    /// serial number. It then sends 'R' followed by the serial number and waits for the line to go
    /// quiet. It returns null, so ExecuteDownload reports no completion for it.
    /// </summary>
    public override DeviceDownloadInfo Download(TViewStream stream, Cache<System.Type, DeviceDownloadInfo> cache)
    {
      DeviceInfo device_info = null;
      Stream = stream;
      try
      {
	DeviceComVersion2DeviceInfo dev = new DeviceComVersion2DeviceInfo(Device);
	device_info = (DeviceInfo)dev.Download(stream, cache);

	if (!DeviceTypeCompatible.Test(device_info.DeviceType, DeviceType.TV2a)) throw new Exception("This device does not the reboot command");

	int read_timeout = 3000;

	byte[] data = new byte[11];
	data[0] = Convert.ToByte('R');
	string serial;
	// The serial number must parse as a UInt32 and is zero-padded to ten digits: "1234" becomes
	// "0000001234". The length checks enforce the 11-byte frame of one command byte and ten
	// digits.
	try { serial = Convert.ToUInt32(device_info.SerialNumber).ToString().PadLeft(10, '0'); }
	catch (Exception e) { throw new Exception("Error parsing device serial number " + device_info.SerialNumber.ToString() + Environment.NewLine + e.Message); }
	UTF8Encoding encoding = new UTF8Encoding();
	byte[] encoded_serial = encoding.GetBytes(serial);
	if (encoded_serial.Length > 10) throw new Exception("Device serial number " + device_info.SerialNumber.ToString() + " doesn't fit into 10 digits.");
	if (encoded_serial.Length < 10) throw new Exception("Padding of device serial number " + device_info.SerialNumber.ToString() + " failed to produce 10 digits");
	for (int i = 0; i < encoded_serial.Length; ++i)
	  data[i+1] = encoded_serial[i];

	Start(data, 11);
	WaitForTimeout(read_timeout);
	CheckErrors();
      }
      catch (Exception e)
      {
	// Parse errors are swallowed here; any other exception is logged and rethrown.
	if (e.GetType() != typeof(DeviceComParseException))
	{
	  Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
	  throw;
	}
      }
      finally
      {
	try { End(); }
	catch (Exception e) { Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace); }
      }

      return null;
    }
  }

  public class DeviceComVersion2DeviceInfo : DeviceComVersion2Info
  {
    public DeviceComVersion2DeviceInfo(DeviceComVersion2 device) : base(device)
    {

    }

    /// <summary>
    /// A DeviceInfo already in the cache is returned without talking to the device. Otherwise 'I'
    /// is sent and five reply lines are checked in order: name and firmware, serial number, ports,
    /// channels, and memory size.
    /// </summary>
    public override DeviceDownloadInfo Download(TViewStream stream, Cache<System.Type, DeviceDownloadInfo> cache)
    {
      DeviceType device_type = DeviceType.Unknown;
      DeviceInfo device_info = null;
      Stream = stream;
      try
      {
	DeviceDownloadInfo cached;
	if (cache.TryGetValue(typeof(DeviceInfo), out cached))
	{
	  return (DeviceInfo)cached;
	}

	int read_timeout = 3000;

	device_info = new DeviceInfo();

	byte[] data = new byte[1];
	data[0] = Convert.ToByte('I');
	Start(data, 1);

	WaitForLine(4, read_timeout);
	int i = 0;
	string error_string = "Expected line " + i + " to contain \"ThermaViewer <firmware version>\"\n";
	// The first word picks the protocol family: "ThermaViewer" gives TV1 and "ThermaViewer2" gives
	// TV2a. Any other text leaves the type Unknown and records an error.
	if (Tokens.NumTokens(i) == 2)
	{
	  if (Tokens.GetToken(i,0).CompareTo("ThermaViewer") == 0)
	  {
	    device_type = DeviceType.TV1;
	    device_info.FirmwareVersion = Tokens.GetToken(i,1);
	    error_string = "";
	  }
	  else if (Tokens.GetToken(i,0).CompareTo("ThermaViewer2") == 0)
	  {
	    device_type = DeviceType.TV2a;
	    device_info.FirmwareVersion = Tokens.GetToken(i,1);
	    error_string = "";
	  }
	}
	AddError(error_string);
	i++;
	error_string = "Expected line " + i + " to contain \"Serial <serial number>\"\n";
	if (Tokens.NumTokens(i) == 2)
	{
	  if (Tokens.GetToken(i,0).CompareTo("Serial") == 0)
	  {
	    device_info.SerialNumber = Tokens.GetToken(i,1);
	    error_string = "";
	  }
	}
	AddError(error_string);
	i++;
	error_string = "Expected line " + i + " to contain \"<number> ports\"\n";
	if (Tokens.NumTokens(i) == 2)
	{
	  if (Tokens.GetToken(i,1).CompareTo("ports") == 0)
	  {
	    // A count that does not convert to an int leaves error_string set, so the bad line is
	    // reported by CheckErrors.
	    try
	    {
	      device_info.NumPorts = Convert.ToInt32(Tokens.GetToken(i,0));
	      error_string = "";
	    }
	    catch (Exception)
	    {
	    }
	  }
	}
	AddError(error_string);
	i++;
	error_string = "Expected line " + i + " to contain \"<number> channels\"\n";
	if (Tokens.NumTokens(i) == 2)
	{
	  if (Tokens.GetToken(i,1).CompareTo("channels") == 0)
	  {
	    try
	    {
	      device_info.NumChannels = Convert.ToInt32(Tokens.GetToken(i,0));
	      error_string = "";
	    }
	    catch (Exception)
	    {
	    }
	  }
	}
	AddError(error_string);
	i++;
	error_string = "Expected line " + i + " to contain \"<number> bytes memory\"\n";
	if (Tokens.NumTokens(i) == 3)
	{
	  if (Tokens.GetToken(i,1).CompareTo("bytes") == 0 && Tokens.GetToken(i,2).CompareTo("memory") == 0)
	  {
	    try
	    {
	      device_info.MemorySize = Convert.ToInt32(Tokens.GetToken(i,0));
	      error_string = "";
	    }
	    catch (Exception)
	    {
	    }
	  }
	}
	AddError(error_string);
	i++;

	CheckErrors();

	device_info.DeviceType = device_type;
	// Only a fully parsed DeviceInfo is cached.
	cache.Add(typeof(DeviceInfo), device_info);
      }
      catch (Exception e)
      {
	// A DeviceComParseException is swallowed, so the caller gets the partly filled, uncached
	// device_info. Other exceptions are logged with the port address and rethrown.
	if (e.GetType() != typeof(DeviceComParseException))
	{
	  Debug.log("Unexpected exception caught while downloading from " + Stream.DevicePort.Address + ": " + e.Message + Environment.NewLine + e.StackTrace);
	  throw;
	}
      }
      finally
      {
	try { End(); }
	catch (Exception e) { Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace); }
      }

      return device_info;
    }
  }
}
