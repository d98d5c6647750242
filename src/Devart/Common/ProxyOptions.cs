/*
 * Holds proxy server settings as an immutable value: the constructor stores host, port, user and
 * password without any validation, and the read-only properties return them unchanged. The
 * TypeConverter attribute ties the type to ProxyOptionsConverter.
 */
using System.ComponentModel;

namespace Devart.Common
{
  /// <summary>
  /// Proxy server settings: host, port and login.
  /// </summary>
  [TypeConverter(typeof(ProxyOptionsConverter))]
  public class ProxyOptions
  {
    private readonly string host;
    private readonly int port;
    private readonly string user;
    private readonly string password;

    public ProxyOptions(string host, int port, string user, string password)
    {
      this.host = host;
      this.port = port;
      this.user = user;
      this.password = password;
    }

    public string Host
    {
      get { return host; }
    }

    public int Port
    {
      get { return port; }
    }

    public string User
    {
      get { return user; }
    }

    public string Password
    {
      get { return password; }
    }
  }
}
