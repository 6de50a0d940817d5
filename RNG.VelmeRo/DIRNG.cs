/*
 * Draws random integers from a networked RNG service over one shared TCP connection. Connect opens
 * the socket. Each draw registers a range with a REGISTERRNG message and then requests numbers
 * with GETRNGNUMBERS. Disconnect, or Dispose while connected, sends DEREGISTERRNG and closes the
 * socket. Each reply is read once and searched by ProcessParameter for one key, and the exclusion
 * and shuffle methods call Random repeatedly, so every step they take repeats the whole register,
 * pause and draw exchange.
 */
using RNG.Common.Interfaces;
using System;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace RNG.VelmeRo
{
  /// <summary>
  /// The connection and its flag are static, so every instance shares one socket. A second Connect
  /// stores its source and returns at once while that socket is still connected.
  /// </summary>
  public class DIRNG : IRNG, IDisposable
  {
    /// <summary>
    /// Set on every Connect call, even when the shared socket is reused; it fills the SRC and
    /// RNGNAME fields of each message, so instances with different sources register under different
    /// names on the same socket.
    /// </summary>
    private string _src = "";
    private static bool _isConnected = false;
    private static TcpClient _client;
    public bool Connect(bool websocket, string source, string ip, string port)
    {
      try
      {
        _src = source;
        // Reuse needs both the flag and the socket's own Connected state; after Disconnect clears
        // the flag, a new TcpClient is created.
        if (_isConnected && _client.Connected)
          return true;

        int iPort = 0;
        // A port such as "80a" throws a plain Exception here, which neither catch below handles,
        // so it reaches the caller without changing the flag.
        if(!int.TryParse(port, out iPort))
          throw new Exception("Failed to cast port for DI RNG");
        // This constructor connects before returning; a refused or unreachable host surfaces as a
        // SocketException, handled below.
        _client = new TcpClient(ip, iPort);
        // Reads waiting longer than 5000 ms fail instead of blocking, which bounds every reply
        // wait in the request methods.
        _client.ReceiveTimeout = 5000;
        _isConnected = true;
        return true;
      }
      catch (ArgumentNullException ane)
      {
        // Clearing the flag makes the next Connect build a fresh connection rather than reuse the
        // failed one.
        _isConnected = false;
        throw ane;
      }
      catch (SocketException se)
      {
        _isConnected = false;
        throw se;
      }
    }

    /// <summary>
    /// Tells the service which range later GETRNGNUMBERS requests draw from; for min 1 and max 6
    /// the RANGE field reads "1-6". Returns true only when the reply's STATUS value is OK in any
    /// letter case; any other value, or a missing STATUS, gives false.
    /// </summary>
    private bool RegisterRange(int min, int max)
    {
      try
      {
        const string QUOTE = "\"";
        const char STX = (char)2;
        const char ETX = (char)3;
        // Frame: STX, space-separated KEY="value" pairs, then ETX, all ASCII; replies are parsed
        // in the same KEY="value" shape.
        string request = STX.ToString();
        request += "SRC=" + QUOTE + "INCENTI5-" + _src + QUOTE;
        request += " DST=" + QUOTE + "DRRNG" + QUOTE;
        request += " EXC=" + QUOTE + "REGISTERRNG" + QUOTE;
        request += " RNGNAME=" + QUOTE + "INCENTI5-" + _src + QUOTE;
        request += " RANGE=" + QUOTE + min.ToString() + "-" + max.ToString() + QUOTE;
        request += ETX.ToString();

        //req reply
        NetworkStream stream = _client.GetStream();
        byte[] data = System.Text.Encoding.ASCII.GetBytes(request);
        stream.Write(data, 0, data.Length);
        byte[] inData = new byte[1024];
        string reply = String.Empty;
        // A single Read of at most 1024 bytes; only what arrived in that one read is parsed.
        int bytesRead = stream.Read(inData, 0, inData.Length);
        reply = System.Text.Encoding.ASCII.GetString(inData, 0, bytesRead);
        if (ProcessParameter("STATUS", reply).ToUpper() == "OK")
          return true;
        else
          return false;
      }
      catch (Exception e)
      {
        throw e;
      }
    }

    /// <summary>
    /// Same exchange as RegisterRange but drops the registration; it checks the socket first
    /// because Disconnect calls it unconditionally.
    /// </summary>
    bool DeregisterRange()
    {
      try
      {
        if(!_client.Connected)
          throw new Exception("Failed to de-register RNG. Connection is closed");

        const string QUOTE = "\"";
        const char STX = (char)2;
        const char ETX = (char)3;
        string request = STX.ToString();
        request += "SRC=" + QUOTE + "INCENTI5-" + _src + QUOTE;
        request += " DST=" + QUOTE + "DRRNG" + QUOTE;
        request += " EXC=" + QUOTE + "DEREGISTERRNG" + QUOTE;
        request += " RNGNAME=" + QUOTE + "INCENTI5-" + _src + QUOTE;
        request += ETX.ToString();

        //req reply
        NetworkStream stream = _client.GetStream();
        byte[] data = System.Text.Encoding.ASCII.GetBytes(request);
        stream.Write(data, 0, data.Length);
        byte[] inData = new byte[1024];
        string reply = String.Empty;
        int bytesRead = stream.Read(inData, 0, inData.Length);
        reply = System.Text.Encoding.ASCII.GetString(inData, 0, bytesRead);
        if (ProcessParameter("STATUS", reply).ToUpper() == "OK")
          return true;
        else
          return false;
      }
      catch (Exception e)
      {
        throw e;
      }
    }

    public bool Disconnect()
    {
      // The deregister result is ignored, so this always reports true unless the call throws.
      // The connection is then closed, so the next Connect opens a new one.
      DeregisterRange();
      _client.Close();
      _isConnected = false;
      return true;
    }

    /// <summary>
    /// Draws until the value is not in ExclusionList: with range 1-3 and exclusions {1,2}, draws
    /// repeat until 3 comes back.
    /// </summary>
    public int GetRandomWithExclusion(RandomizeWithExclusionRequest request)
    {
      if(!_client.Connected)
       throw new Exception("DI RNG Not connected. Call connect first");
      int randomIndex = -1;
      try
      {
        bool retryValue = true;
        while (retryValue)
        {
          randomIndex = Random(request.Start, request.End);
          retryValue = request.ExclusionList.Contains(randomIndex);
        }
        return randomIndex;
      }
      catch (System.TimeoutException toute)
      {
        throw toute;
      }
    }

    public int Random(int start, int end)
    {
      if(!_client.Connected)
       throw new Exception("DI RNG Not connected. Call connect first");
      // The range is registered again on every call, so consecutive calls with different bounds
      // each use their own range.
      if(!RegisterRange(start, end))
        throw new Exception("DI RNG Failed to register ranges for random selection");

      // Every single draw waits 250 ms after registering, so each call takes at least that long.
      Thread.Sleep(250);
      try{
        const string QUOTE = "\"";
        const char STX = (char)2;
        const char ETX = (char)3;
        string request = STX.ToString();
        request += "SRC=" + QUOTE + "INCENTI5-" + _src + QUOTE;
        request += " DST=" + QUOTE + "DRRNG" + QUOTE;
        request += " EXC=" + QUOTE + "GETRNGNUMBERS" + QUOTE;
        request += " RNGNAME=" + QUOTE + "INCENTI5-" + _src + QUOTE;
        request += " REPLACEMENT=" + QUOTE + "false" + QUOTE;
        request += " QUANTITY=" + QUOTE + "1" + QUOTE;
        request += ETX.ToString();

        //req reply
        NetworkStream stream = _client.GetStream();
        byte[] data = System.Text.Encoding.ASCII.GetBytes(request);
        stream.Write(data, 0, data.Length);
        byte[] inData = new byte[1024];
        string reply = String.Empty;
        int bytesRead = stream.Read(inData, 0, inData.Length);
        reply = System.Text.Encoding.ASCII.GetString(inData, 0, bytesRead);
        // A reply without NUMBERS yields an empty string, and Int32.Parse then throws a
        // FormatException.
        return Int32.Parse(ProcessParameter("NUMBERS", reply));
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Fetches count numbers in one request, without the pause Random uses. The NUMBERS value is
    /// split on commas, so "4,9,2" gives [4, 9, 2].
    /// </summary>
    public List<int> RandomFrequency(int count, int start, int end)
    {
      List<int> returnList = new List<int>();

      if(!_client.Connected)
       throw new Exception("DI RNG Not connected. Call connect first");
      if(!RegisterRange(start, end))
        throw new Exception("DI RNG Failed to register ranges for random selection");

      const string QUOTE = "\"";
      const char STX = (char)2;
      const char ETX = (char)3;
      string request = STX.ToString();
      request += "SRC=" + QUOTE + "INCENTI5-" + _src + QUOTE;
      request += " DST=" + QUOTE + "DRRNG" + QUOTE;
      request += " EXC=" + QUOTE + "GETRNGNUMBERS" + QUOTE;
      request += " RNGNAME=" + QUOTE + "INCENTI5-" + _src + QUOTE;
      request += " REPLACEMENT=" + QUOTE + "false" + QUOTE;
      request += " QUANTITY=" + QUOTE + count.ToString() + QUOTE;
      request += ETX.ToString();

      //req reply
      NetworkStream stream = _client.GetStream();
      byte[] data = System.Text.Encoding.ASCII.GetBytes(request);
      stream.Write(data, 0, data.Length);
      byte[] inData = new byte[1024];
      string reply = String.Empty;
      int bytesRead = stream.Read(inData, 0, inData.Length);
      reply = System.Text.Encoding.ASCII.GetString(inData, 0, bytesRead);

      string responseRange = ProcessParameter("NUMBERS", reply);
      // A single number has no comma, so only a count above 1 needs one.
      if(count > 1 && !responseRange.Contains(","))
        throw new Exception("DI RNG Failed to return a range of numbers in its response");
      foreach (var element in responseRange.Split(',').ToList())
      {
        returnList.Add(Int32.Parse(element));  
      }

      return returnList;
    }  



    public List<int> RandomizeList(RandomizeListRequest request)
    {
      if(!_client.Connected)
       throw new Exception("DI RNG Not connected. Call connect first");
      // returnList is the same object as request.RandomizeList, so the caller's list is rearranged
      // in place; the returned list is a copy taken at the end.
      List<int> returnList = request.RandomizeList;
      try
      {
        if (returnList == null) return returnList;
        int removeIndex = 0;
        // Each pass draws an index from 0 to listIndex, appends that element and removes its first
        // occurrence, moving it to the end. For [a,b,c] with draws 1, 0, 0: [a,c,b], then [c,b,a],
        // then [b,a,c]. removeIndex stays 0 throughout.
        for (int listIndex = returnList.Count - 1; listIndex > -1; listIndex--)
        {
          int randomIndex = Random(removeIndex, listIndex);
          returnList.Add(returnList[randomIndex]);
          returnList.Remove(returnList[randomIndex]);
        }
        return returnList.ToList();
      }
      catch (System.TimeoutException toute)
      {
        throw toute;
      }
      catch(Exception e)
      {
        throw e;
      }
    }
    public void Dispose()
    {
      if (_client == null)
        return;
      // Disposing after the socket has closed returns quietly.
      if(!_client.Connected)
       return;
      else
        Disconnect();
    }

    /// <summary>
    /// Returns the quoted value following " KEY=" in a message, or "" when the key is absent. For
    /// STATUS and a reply containing STATUS="OK", it finds " STATUS=", steps past the =" and takes
    /// the text up to the next quote: OK.
    /// </summary>
    string ProcessParameter(string strKey, string strMessage)
    {
      if (strKey.Length > 0)
      {
        strKey = strKey + "=";
        // The leading space stops a key matching the end of a longer name, so " NUMBERS=" does not
        // match inside "XNUMBERS=".
        strKey = strKey.Insert(0, " ");
      }

      string strValue = "";

      if (strMessage.Contains(strKey))
      {
        if (strMessage.Length > strMessage.IndexOf("=\"", strMessage.IndexOf(strKey)))
        {
          int start = strMessage.IndexOf("=\"", strMessage.IndexOf(strKey));
          start = start + 2;
          if (strMessage.Length > strMessage.IndexOf("\"", start))
          {
            int end = strMessage.IndexOf("\"", start);
            strValue = strMessage.Substring(start, end - start);
          }
        }
      }

      return strValue;
    }
  }
}
