/*
 * Opens a plain TCP connection and exposes it through the BlockingModeStream hooks. The
 * constructor only configures a TcpClient. SetBlockingMode then connects it through Start and
 * keeps the resulting network stream, which ReadRaw and Write both need and CloseSocket drops. A
 * read that fails because the socket receive timeout expired is rethrown as TimeoutException. The
 * timeout itself is the client's ReceiveTimeout, read and set through GetTimeout and SetTimeout.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Devart.Common
{
  internal partial class HttpProxyStream : BlockingModeStream
  {
    public HttpProxyStream(string host, int port)
      : this(host, port, 0)
    { }

    /// <summary>
    /// No connection is made here; it happens when SetBlockingMode calls Start. NoDelay turns off
    /// Nagle batching so small messages go out at once, and a size of zero or less keeps the
    /// socket's default receive buffer.
    /// </summary>
    public HttpProxyStream(string host, int port, int socketBufferSize)
      : base()
    {
      this.host = host;
      this.port = port;
      tcpClient = new TcpClient();
      tcpClient.NoDelay = true; 

      if (socketBufferSize > 0)
      {
        tcpClient.ReceiveBufferSize = socketBufferSize;
      }

      GC.SuppressFinalize(this);
      GC.SuppressFinalize(tcpClient.Client);
    }

    /// <summary>
    /// The reopening flag is not read; the stream always comes from connecting the TcpClient built
    /// in the constructor.
    /// </summary>
    protected override void SetBlockingMode(bool reopening)
    {
      stream = Start(host, port);

      GC.SuppressFinalize(stream);
    }

    /// <summary>
    /// Checks the first HTTP status line in the bytes. For "HTTP/1.1 200 Connection established",
    /// group 1 is 1.1 and group 2 is 200, so it passes. "HTTP/1.1 407 ..." throws HTTP error 407,
    /// and "HTTP/2 200" fails the version check.
    /// </summary>
    private void Negotiate(byte[] data)
    {
      string strData = Encoding.ASCII.GetString(data);

      Match match = Regex.Match(strData, @"HTTP/([0-9.]+)\s(\d+)");
      if (!match.Success || match.Groups.Count != 3)
        throw new InvalidOperationException("Invalid response received.");
      string httpVersion = match.Groups[1].Value;
      if (httpVersion != "1.1" && httpVersion != "1.0")
        throw new InvalidOperationException("Unknown HTTP version: " + httpVersion + ". Only HTTP 1.1 and 1.0 are supported.");
      string errorCode = match.Groups[2].Value;
      if (errorCode != "200")
        throw new InvalidOperationException("HTTP error " + errorCode);
    }

    /// <summary>
    /// An IP literal is parsed and connected to directly; any other host string goes to
    /// TcpClient.Connect(string, int), which resolves the name.
    /// </summary>
    private Stream Start(string host, int port)
    {
      if (Utils.IsIpAddress(host))
      {
        IPAddress address = System.Net.IPAddress.Parse(host);
        tcpClient.Connect(address, port);
      }
      else
      {
        tcpClient.Connect(host, port);
      }
      return tcpClient.GetStream();
    }

    /// <summary>
    /// Clearing stream makes ReadRaw and Write throw "Stream not opened." until SetBlockingMode
    /// connects again.
    /// </summary>
    protected override void CloseSocket()
    {
      tcpClient.Close();
      stream = null;
    }

    protected override int ReadRaw(byte[] buffer, int offset, int count)
    {
      if (stream == null)
        throw new InvalidOperationException("Stream not opened.");

      try
      {
        return stream.Read(buffer, offset, count);
      }
      catch (Exception e)
      {
        if (IsTimeoutException(e))
          throw new TimeoutException(ErrorMessages.GetString("Timeout_Exception"), e);
        else
          throw e;
      }
    }

    /// <summary>
    /// Only an IOException whose inner SocketException reports TimedOut counts; a bare
    /// SocketException or any other error returns false.
    /// </summary>
    protected override bool IsTimeoutException(Exception ex)
    {
      IOException ioException = ex as IOException;
      if (ioException != null)
      {
        SocketException socketException = ioException.InnerException as SocketException;
        if (socketException != null)
        {
          if (socketException.SocketErrorCode == SocketError.TimedOut)
            return true;
        }
      }
      return false;
    }

    protected override void Write(byte[] buffer, int offset, int count)
    {
      if (stream == null)
        throw new InvalidOperationException("Stream not opened.");

      stream.Write(buffer, offset, count);
    }

    /// <summary>
    /// Reports 0 when the client no longer has a socket, and SetTimeout then does nothing.
    /// </summary>
    public override int GetTimeout()
    {
      if (tcpClient.Client == null)
        return 0;
      else
        return tcpClient.ReceiveTimeout;
    }

    public override void SetTimeout(int value)
    {
      if (tcpClient.Client != null)
        tcpClient.ReceiveTimeout = value;
    }

    public int ReceiveBufferSize
    {
      get { return tcpClient.ReceiveBufferSize; }
      set { tcpClient.ReceiveBufferSize = value; }
    }

    public override bool IsConnected
    {
      get
      {
        bool connected = base.IsConnected;
        if (connected)
          return tcpClient.Connected;
        else
          return connected;
      }
    }

    public IPEndPoint RemoteEndPoint
    {
      get { return (IPEndPoint)tcpClient.Client.RemoteEndPoint; }
    }
  }
}
