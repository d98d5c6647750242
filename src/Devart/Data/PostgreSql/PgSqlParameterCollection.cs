using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Devart.Common;

namespace Devart.Data.PostgreSql
{
  /// <summary>
  /// A collection of PgSqlParameters.
  /// </summary>
  [ComVisible(true)]
  [ListBindable(false)]
  public class PgSqlParameterCollection : DbParameterBaseCollection, System.Collections.IList
  {
    /// <summary>
    /// Constructs a new collection.
    /// </summary>
    internal PgSqlParameterCollection(PgSqlCommand command)
    {
      _Command = command;
    }

    /// <summary>
    /// Adds the specified PgSqlParameter object to the PgSqlParameterCollection.
    /// </summary>
    public PgSqlParameter Add(string parameterName, PgSqlType type)
    {
      return Add(new PgSqlParameter(parameterName, type));
    }
    
    /// <summary>
    /// Adds the specified PgSqlParameter object to the PgSqlParameterCollection.
    /// </summary>
    public PgSqlParameter Add(string parameterName, PgSqlType dbType, int size)
    {
      return Add(new PgSqlParameter(parameterName, dbType, size));
    }

    /// <summary>
    /// Adds the specified PgSqlParameter object to the PgSqlParameterCollection.
    /// </summary>
    public PgSqlParameter Add(string parameterName, PgSqlType dbType, int size, string sourceColumn)
    {
      return Add(new PgSqlParameter(parameterName, dbType, size, sourceColumn));
    }

    /// <summary>
    /// Adds the specified PgSqlParameter object to the PgSqlParameterCollection.
    /// </summary>
    public PgSqlParameter Add(string parameterName, object value)
    {
      return Add(new PgSqlParameter(parameterName, value));
    }

    /// <summary>
    /// Each add, insert and index replacement sets Parent to this collection, and each removal or
    /// Clear resets it to null.
    /// </summary>
    public PgSqlParameter Add(PgSqlParameter value)
    {
      base.Add(value);
      value.Parent = this;
      return value;
    }

    public override int Add(object value)
    {
      int index = base.Add(value);
      this[index].Parent = this;
      return index;
    }

    public override void AddRange(Array values)
    {
      base.AddRange(values);
      // AddRange appends, so the new items are the last values.Length entries. For example, adding
      // 2 items to give Count 5 updates indices 4 and 3.
      for (int i = Count - 1; i >= Count - values.Length; i--)
        this[i].Parent = this;
    }

    protected override void SetParameter(int index, DbParameter value)
    {
      // The base stores the item first, and Parent is set only after that succeeds.
      base.SetParameter(index, value);
      ((PgSqlParameter)value).Parent = this;
    }

    // validates that the value is assignable to our Parameter type
    override protected void ValidateType(object value)
    {
      // Rejects null, and any object that is not a PgSqlParameter, with ArgumentException.
      if (null == value)
        throw new ArgumentException(String.Format(ErrorMessages.GetString("ParameterNull"), typeof(PgSqlParameter).ToString()));
      else if (!(value is PgSqlParameter))
        throw new ArgumentException(String.Format(ErrorMessages.GetString("InvalidParameterType"), typeof(PgSqlParameter).ToString()));
    }

    public PgSqlParameter this[int index]
    {
      get
      {
        return (PgSqlParameter)base.GetParameter(index);
      }
            set
            {
                SetParameter(index, value);
            }
    }

    public PgSqlParameter this[string parameterName]
    {
      get { return (PgSqlParameter)GetParameter(parameterName); }
            set
            {
                SetParameter(parameterName, value);
            }
    }

    /// <summary>
    /// Inserts an element into the IList at the specified index
    /// </summary>
    /// <param name="index">The zero-based index at 
    /// which the element should be inserted.</param>
    /// <param name="value">The element to insert.</param>
    ///
    public override void Insert(int index, object value) //IList
    {
      base.Insert(index, value);
      this[index].Parent = this;
    }

    /// <summary>
    /// Removes the first occurrence of the specific Object from the ArrayList.
    /// </summary>
    /// <param name="value">The Object to remove from the ArrayList.</param>
    ///
    public override void Remove(object value) //IList
    {
      // Parent is cleared only after the base removal. A value of another type is passed to the
      // base and left untouched.
      base.Remove(value);

      PgSqlParameter parameter = value as PgSqlParameter;
      if (parameter != null)
        parameter.Parent = null;
    }

    /// <summary>
    /// Removes the element at the specified index of the ArrayList.
    /// </summary>
    /// <param name="index">The zero-based index of the element to remove.</param>
    ///
    public override void RemoveAt(int index) //IList
    {
      // Parent is cleared before removal, while the item can still be reached by index.
      this[index].Parent = null;

      base.RemoveAt(index);
    }

    public override void RemoveAt(string parameterName)
    {
      // The name is turned into an index by CheckName, then removed like any indexed item.
      RemoveAt(this.CheckName(parameterName));
    }

    public override void Clear()
    {
      // Parents are cleared while the items are still reachable, and then the list is emptied.
      for (int i = 0; i < Count; i++)
        this[i].Parent = null;

      base.Clear();
    }
    /// <summary>
    /// Add a parameter with a given value
    /// </summary>
    /// <param name="parameterName">The name of the parameter.</param>
    /// <param name="value">Value of the parameter.</param>
    /// <returns>A generated parameter.</returns>
    public PgSqlParameter AddWithValue(string parameterName, object value)
    {
      // Same as Add(string, object).
      return Add(new PgSqlParameter(parameterName, value));
    }

    /// <summary>
    /// The Type of elements stored in the collection.
    /// </summary>
    protected override Type ItemType
    {
        get { return typeof(PgSqlParameter); }
    }

    internal PgSqlCommand _Command;
    /// <summary>
    /// The parent command.
    /// </summary>
    protected override DbCommandBase Parent
    {
      get { return _Command; }
    }

    protected override void OnChange()
    {
      // Any change to the collection calls ReleaseStatement on the owning command. A collection
      // without a command skips this step.
      if (_Command != null)
        _Command.ReleaseStatement();
    }
  }

}
