namespace Devart.Common
{
  /// <summary>
  /// Base of the provider connection string builders.
  /// </summary>
  public abstract class DbConnectionStringBuilder : System.Data.Common.DbConnectionStringBuilder
  {
    /// <summary>
    /// Compares with another builder: all settings, or only the login settings when loginOnly
    /// is set.
    /// </summary>
    public abstract bool EquivalentTo(DbConnectionStringBuilder connectionStringBuilder, bool loginOnly);
  }
}
