using System;
using System.ComponentModel;

namespace Devart.Common
{
  /// <summary>
  /// Proxy server settings: host, port and login.
  /// </summary>
  [TypeConverter(typeof(ProxyOptionsConverter))]
  public class ProxyOptions
  {
    private string host = "";
    private int port;
    private string user = "";
    private string password = "";

    public ProxyOptions()
    {
    }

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
      set { host = value; }
    }

    public int Port
    {
      get { return port; }
      set { port = value; }
    }

    public string User
    {
      get { return user; }
      set { user = value; }
    }

    [PasswordPropertyText(true)]
    public string Password
    {
      get { return password; }
      set { password = value; }
    }
  }
}
