using System;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
  /// <summary>
  /// This class is used by installation to check for component versions in the Package.
  /// </summary>
  [ComVisible(true)]
  public class ProductInfo
  {
    /// <summary>
    /// Version is used by installation to check for component versions in the Package.
    /// </summary>
    public const string VersionBase = "5.50.228";
    /// <summary>
    /// Version is used by installation to check for component versions in the Package.
    /// </summary>
    public const string Version = "5.50.228.0";
    /// <summary>
    /// Current product name (dotConnect for ...).
    /// </summary>
    public const string Product = "dotConnect for PostgreSQL";
  }
//class ProductInfo
}
//namespace Devart.Data.PostgreSql
