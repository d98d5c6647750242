/*
 * Fields of HttpProxyStream: a host and port, a TcpClient, and a stream.
 */
using System.IO;
using System.Net.Sockets;

namespace Devart.Common
{
  internal partial class HttpProxyStream
  {
    private string host;
    private int port;
    private TcpClient tcpClient;
    private Stream stream;
  }
}
