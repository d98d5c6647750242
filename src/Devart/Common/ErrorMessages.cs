using System.Globalization;
using System.Resources;

namespace Devart.Common
{
  /// <summary>
  /// Message texts by key, read from the embedded ErrorMessages resources. A key with no entry
  /// is its own text (callers pass SQLSTATEs and whole sentences as keys). Provider message
  /// classes derive from it to add their key constants.
  /// </summary>
  internal class ErrorMessages
  {
    private static readonly ResourceManager resources =
      new ResourceManager("Devart.Common.ErrorMessages", typeof(ErrorMessages).Assembly);

    protected ErrorMessages()
    {
    }

    public static string GetString(string key, params object[] args)
    {
      string text = resources.GetString(key) ?? key;
      if (args.Length > 0)
        return string.Format(CultureInfo.CurrentCulture, text, args);
      return text;
    }
  }
}
