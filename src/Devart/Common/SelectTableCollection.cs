using System;
using System.ComponentModel;
using System.Collections;

namespace Devart.Common
{
	/// <summary>
	/// Collection of SelectTable
	/// </summary>
  
  [ListBindable(false)]
  sealed class SelectTableCollection : CollectionBase, IList
  {
    /// <summary>
    /// Node that tracks deletions and the changed state used when the query is rebuilt.
    /// </summary>
    private SelectStatementCollection FCollectionNode;
    private SelectStatement FSelectStatement;

    /// <summary>
    /// The statement supplies the quote characters for AlWrap.
    /// </summary>
    internal SelectTableCollection(SelectStatement selectStatement, string name)
    {
      this.FCollectionNode = new SelectStatementCollection(this, name);
      FSelectStatement = selectStatement;
    }

    #region properties

    /// <summary>
    /// Provides access to members in native order
    /// </summary>
    public SelectTable this[int index]
    {
      get { return (SelectTable)this.List[index]; }
      // If the replaced item came from parsed text (StartPosition != -1), the new item takes over
      // its span and is marked changed. Rebuilding then writes it over the old text.
      set
      {
        SelectTable Previous = (SelectTable)this.List[index];
        if (Previous.StartPosition != -1)
        {
          value.StartPosition = Previous.StartPosition;
          value.EndPosition = Previous.EndPosition;
          value.MarkChanged();
        }
        this.List[index] = value;
      }
    }

    #endregion

    #region Add

    /// <summary>
    /// Adds a new SelectItem to end of SelectItems.
    /// </summary>
    /// <param name="name">Name of SelectItem</param>
    /// <returns></returns>
    public SelectTable Add(string name)
    {
      // The other name parts are empty and the positions are -1, so the item has no span in the
      // text yet.
      SelectTable Item = new SelectTable(name);
      this.Add(Item);
      return Item;
    }

    public SelectTable Add(string name, bool quoted)
    {
      // Only the name is quoted.
      SelectTable Item = new SelectTable(quoted ? this.AlWrap(name) : name);
      this.Add(Item);
      return Item;
    }

    /// <summary>
    /// Adds a new SelectItem to end of SelectItems.
    /// </summary>
    /// <param name="schema">Schema of table</param>
    /// <param name="name">Name of table</param>
    /// <param name="alias">Alias of table</param>	
    /// <returns></returns>
    public SelectTable Add(string schema, string name, string alias)
    {
      SelectTable Item = new SelectTable(schema, name, alias);
      this.Add(Item);
      return Item;
    }

    /// <summary>
    /// With quote set, every part is wrapped, whatever its value.
    /// </summary>
    public SelectTable Add(string schema, string name, string alias, bool quote)
    {
      SelectTable Item = new SelectTable(
        quote ? this.AlWrap(schema) : schema,
        quote ? this.AlWrap(name) : name,
        quote ? this.AlWrap(alias) : alias
      );
      this.Add(Item);
      return Item;
    }

    /// <summary>
    /// Adds a new SelectItem to end of SelectItems.
    /// </summary>
    /// <param name="database">Database of table</param>	
    /// <param name="schema">Schema of table</param>
    /// <param name="name">Name of table</param>
    /// <param name="alias">Alias of table</param>	
    /// <returns></returns>
    public SelectTable Add(string database, string schema, string name, string alias)
    {
      SelectTable Item = new SelectTable(database, schema, name, alias);
      this.Add(Item);
      return Item;
    }

    /// <summary>
    /// With quote set, all four parts are wrapped, whatever their value.
    /// </summary>
    public SelectTable Add(string database, string schema, string name, string alias, bool quote)
    {
      SelectTable Item = new SelectTable(
        quote ? this.AlWrap(database) : database,
        quote ? this.AlWrap(schema) : schema,
        quote ? this.AlWrap(name) : name,
        quote ? this.AlWrap(alias) : alias
      );
      this.Add(Item);
      return Item;
    }

    /// <summary>
    /// Adds a new SelectItem to end of SelectItems.
    /// </summary>
    /// <param name="Value">A SelectItem that specify table</param>
    public int Add(SelectTable value)
    {
      // Goes through List, so CollectionBase insert hooks run.
      return base.List.Add(value);
    }


    #endregion

    #region Insert

    /// <summary>
    /// Inserts a SelectItem into the SelectItems at the position specified by index.
    /// </summary>
    /// <param name="index">Dependence on index inserts new member</param>
    /// <param name="value">SelectItem that specify table</param>
    public void Insert(int index, SelectTable value)
    {
      base.List.Insert(index, value);
    }

    #endregion

    #region IndexOf

    /// <summary>
    /// Returns the index indicating the position of SelectItem into the SelectItems.
    /// </summary>
    /// <param name="Value">SelectItem that specified table</param>
    /// <returns></returns>
    public int IndexOf(SelectTable value)
    {
      // Matches by Equals, comparing names and alias rather than reference.
      return base.List.IndexOf(value);
    }
    #endregion

    #region Contains

    /// <summary>
    /// Returns value that indicated who present SelectItem into the SelectItems.
    /// </summary>
    /// <param name="value">SelectItem that specified table</param>
    /// <returns></returns>
    public bool Contains(SelectTable value)
    {
      return base.List.Contains(value);
    }
    #endregion

    #region Remove

    /// <summary>
    ///  Remove a SelectItem from SelectItems
    /// </summary>
    /// <param name="value">SelectItem that specified table</param>
    public void Remove(SelectTable value)
    {
      // Removes the first item equal by value. If none matches, IndexOf gives -1 and RemoveAt
      // throws ArgumentOutOfRangeException.
      this.RemoveAt(this.IndexOf(value));
    }
    #endregion

    #region events

    /// <summary>
    ///  Event onremove
    /// </summary>
    protected override void OnRemove(int index, Object value)
    {
      // Runs before the item leaves the list, so Count == 1 means the list is about to become
      // empty. The whole node is then marked changed.
      if (this.Count == 1)
        this.CollectionNode.Node.MarkChanged();
      this.CollectionNode.AddDeleted(index);
    }

    /// <summary>
    ///  Event onclear
    /// </summary>
    protected override void OnClear()
    {
      // Clears one item at a time so each removal passes through OnRemove and is recorded. The
      // base Clear then finds nothing left.
      while (this.Count > 0)
      {
        this.RemoveAt(0);
      }
    }

    #endregion

    #region CopyTo

    /// <summary>
    /// Copy all items
    /// </summary>
    /// <param name="array">Array of SelectItem</param>
    /// <param name="index">Index where start copy</param>
    public void CopyTo(SelectTable[] array, int index)
    {
      this.List.CopyTo(array, index);
    }
    #endregion

    #region AddRange
    /// <summary>
    /// Addding a collection of items in statement
    /// </summary>
    /// <param name="collection">Collection</param>
    internal void AddRange(System.Collections.ICollection collection)
    {
      // Writes to InnerList directly, so no insert hooks run and nothing is marked changed.
      this.InnerList.AddRange(collection);
    }
    #endregion

    #region private methods

    /// <summary>
    /// A null value still gets both quote characters.
    /// </summary>
    private string AlWrap(string value)
    {
      return this.FSelectStatement.QuoteStart + value + this.FSelectStatement.QuoteEnd;
    }

    #endregion

    #region internal properties
    internal SelectStatementCollection CollectionNode { get { return this.FCollectionNode; } }
    #endregion
  }
}
