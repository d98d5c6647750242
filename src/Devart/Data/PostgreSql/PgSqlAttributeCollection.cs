using System.Collections;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
  /// <summary>
  /// Represents the collection of attributes of a row type.
  /// </summary>
  [ComVisible(true)]
  public sealed class PgSqlAttributeCollection : CollectionBase
  {
    /// <summary>
    /// Instances are created only inside the library; attributes are added by
    /// PgSqlRowType.FillAttributes.
    /// </summary>
    internal PgSqlAttributeCollection()
    {
    }
    /// <summary>
    /// Case-insensitive linear search that returns the first match, or null when there is none.
    /// </summary>
    internal PgSqlAttribute FindByName(string name)
    {
      foreach (PgSqlAttribute field in InnerList)
      {
        if (string.Compare(field.Name, name, true) == 0)
          return field;
      }
      return null;		
    }

    internal void Add(PgSqlAttribute attribute)
    {
      InnerList.Add(attribute);
    }

    /// <summary>
    /// Retreives a PgSqlAttribute object with the given name.
    /// </summary>
    /// <param name="name">Name of the PgSqlAttribute object.</param>
    /// <returns>A PgSqlAttribute object with the given name.</returns>
    public PgSqlAttribute this[string name]
    {
      get
      {
        PgSqlAttribute attribute = FindByName(name);
        // The uppercase retry only matters if FindByName misses; an unknown name throws
        // InvalidOperationException.
        if (attribute == null)
          attribute = FindByName(name.ToUpper());
        if (attribute == null)
          throw new System.InvalidOperationException();
        return attribute;
      }
    }

    /// <summary>
    /// Retreives a PgSqlAttribute object.
    /// </summary>
    public PgSqlAttribute this[int i]
    {
      get { return (PgSqlAttribute)InnerList[i]; }
    }
  }
}
