using System;
using System.ComponentModel;
using System.Collections;

namespace Devart.Common
{
  /// <summary>
  /// Collection of SelectItems
  /// </summary>
  [ListBindable(false)]
  sealed class SelectColumnCollection : CollectionBase, IList
  {
    /// <summary>
    /// Quote characters for AlWrap come from this statement.
    /// </summary>
    private SelectStatement FSelectStatement;
    private SelectStatementCollection FCollectionNode;
    readonly bool IsSelectList;

    internal SelectColumnCollection(SelectStatement selectStatement, string name, bool IsSelectList)
    {
      // Node that tracks deletions and the changed state for this list when the query is rebuilt.
      this.FCollectionNode = new SelectStatementCollection(this, name);
      this.IsSelectList = IsSelectList;
      this.FSelectStatement = selectStatement;
    }

    #region properties

    /// <summary>
    /// Provides access to members in native order
    /// </summary>
    public  SelectColumn this[int index]
    {
      get { return (SelectColumn)this.List[index]; }
      set
      {
        SelectColumn Previous = (SelectColumn)this.List[index];
        if ( Previous.StartPosition != -1)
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
    public SelectColumn Add(string name)
    {
      SelectColumn Item = new SelectColumn(name);
      this.Add(Item);
      return Item;
    }

    public SelectColumn Add(string name, bool quote)
    {
      // Only the name is quoted.
      SelectColumn Item = new SelectColumn(quote ? AlWrap(name) : name);
      this.Add(Item);
      return Item;
    }
    /// <summary>
    /// Adds a new SelectItem to end of SelectItems.
    /// </summary>
    /// <param name="schema">Schema of table</param>
    /// <param name="table">Table name</param>
    /// <param name="name">Name of SelectItem</param>
    /// <param name="alias">Alias of SelectItem</param>
    /// <returns></returns>
    public SelectColumn Add(string schema, string table, string name, string alias)
    {
      SelectColumn Item = new SelectColumn(schema, table, name, alias);
      this.Add(Item);
      return Item;
    }

    /// <summary>
    /// With quote set, every part is wrapped, including an empty alias.
    /// </summary>
    public SelectColumn Add(string schema, string table, string name, string alias, bool quote)
    {
      SelectColumn Item = new SelectColumn(
        quote ? AlWrap(schema) : schema,
        quote ? AlWrap(table) : table,
        quote ? AlWrap(name) : name,
        quote ? AlWrap(alias) : alias
      );
      this.Add(Item);
      return Item;
    }

    /// <summary>
    /// Adds a new SelectItem to end of SelectItems.
    /// </summary>
    /// <param name="database">Database of table</param>
    /// <param name="schema">Schema of table</param>
    /// <param name="table">Table name</param>
    /// <param name="name">Name of SelectItem</param>
    /// <param name="alias">Alias of SelectItem</param>
    /// <returns></returns>
    public SelectColumn Add(string database, string schema, string table, string name, string alias)
    {
      SelectColumn Item = new SelectColumn(database, schema, table, name, alias);
      this.Add(Item);
      return Item;
    }

    /// <summary>
    /// With quote set, all five parts are wrapped, whatever their value.
    /// </summary>
    public SelectColumn Add(string database, string schema, string table, string name, string alias, bool quote)
    {
      SelectColumn Item = new SelectColumn(
        quote ? AlWrap(database) : database,
        quote ? AlWrap(schema) : schema,
        quote ? AlWrap(table) : table,
        quote ? AlWrap(name) : name,
        quote ? AlWrap(alias) : alias
      );
      this.Add(Item);
      return Item;
    }

    /// <summary>
    /// Adds a new SelectItem to end of SelectItems.
    /// </summary>
    /// <param name="value">Ready SelectItem</param>
    /// <returns></returns>
    public int Add(SelectColumn value)
    {
      // Goes through List, so CollectionBase insert hooks run.
      return base.List.Add(value);
    }


    #endregion

    #region Insert

    /// <summary>
    /// Inserts a SelectItem into the SelectItems at the position specified by index.
    /// </summary>
    /// <param name="Index">Dependence on index inserts new member</param>
    /// <param name="value">Ready SelectItem</param>
    public void Insert(int index, SelectColumn value)
    {
      base.List.Insert(index, value);
    }

    #endregion

    #region IndexOf

    /// <summary>
    /// Returns the index indicating the position of SelectItem into the SelectItems.
    /// </summary>
    /// <param name="value">SelectItem that you need contains</param>
    /// <returns></returns>
    public int IndexOf(SelectColumn value)
    {
      // ArrayList.IndexOf matches by Equals, so a different instance with the same names and alias
      // is found.
      return base.List.IndexOf(value);
    }
    #endregion

    #region Contains

    /// <summary>
    /// Returns value that indicated who present SelectItem into the SelectItems.
    /// </summary>
    /// <param name="value">SelectItem that you need contains</param>
    /// <returns></returns>
    public bool Contains(SelectColumn value)
    {
      return base.List.Contains(value);
    }
    #endregion

    /// <summary>
    /// Serviceable floor for filling both parts of columns index in select collection
    /// </summary>
    /// <param name="AnyStructure">Select collection structure (one of elements)</param>
    /// <param name="FilledIndex">Filled indexes in this structure</param>
    /// <param name="Index">Working index in the structure</param>
    internal static void AddBoundaryNode(IList AnyStructure, IList FilledIndex, int Index)
    {

      // Builds a span around the item at Index that also covers the gap to one neighbour.
      SelectStatementNode TempNode = new SelectStatementNode();
      int LastNodeItemEnd;
      
      // With no Binded node, LastNodeItemEnd stays at Count.
      LastNodeItemEnd = AnyStructure.Count;

      // Searches from the end for the last Binded node.
      for (int i = AnyStructure.Count - 1; i > -1; i--)
        if (((SelectStatementNode)AnyStructure[i]).Binded)
        {
          LastNodeItemEnd = i;
          break;
        }

      // Example: spans 7-8, 10-11, 13-14, all Binded, so LastNodeItemEnd is 2. Index 0 gives 7-10,
      // Index 1 gives 8-11, Index 2 gives 11-14.
      if (Index + 1 < LastNodeItemEnd)
      {//fill begining from next item
        TempNode.StartPosition = ((SelectStatementNode)AnyStructure[Index]).StartPosition;
        TempNode.EndPosition = ((SelectStatementNode)AnyStructure[Index + 1]).StartPosition;
      }
      else if (Index > 0)
      {//fill beginig from prev item end

        TempNode.StartPosition = ((SelectStatementNode)AnyStructure[Index - 1]).EndPosition;
        TempNode.EndPosition = ((SelectStatementNode)AnyStructure[Index]).EndPosition;
      }
      else
      {//no working place 
        // A lone item gets just its own span.
        TempNode.StartPosition = ((SelectStatementNode)AnyStructure[Index]).StartPosition;
        TempNode.EndPosition = ((SelectStatementNode)AnyStructure[Index]).EndPosition;
      }

      FilledIndex.Add(TempNode);

    }

    #region Remove

    /// <summary>
    ///  Remove a SelectItem from SelectItems
    /// </summary>
    /// <param name="value">SelectItem that you need contains</param>
    public void Remove(SelectColumn value)
    {
      // Removes the first item equal by value. If none matches, RemoveAt(-1) throws
      // ArgumentOutOfRangeException.
      this.RemoveAt(this.IndexOf(value));
    }

    #endregion

    #region events
    /// <summary>
    ///  Event onremove
    /// </summary>
    protected override void OnRemove(int index, Object value)
    {
      // Called before removal, so Count == 1 means the list is about to become empty and the whole
      // node is marked changed.
      if (this.Count == 1)
        this.CollectionNode.Node.MarkChanged();
      this.CollectionNode.AddDeleted(index);
    }

    /// <summary>
    ///  Event onclear
    /// </summary>
    protected override void OnClear()
    {
      // Clears one item at a time so every removal is recorded through OnRemove before the base
      // clears the list.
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
    public void CopyTo(SelectColumn[] array, int index)
    {
      this.List.CopyTo(array, index);
    }
    #endregion

    #region AddRange
    /// <summary>
    /// Таким образом мы скрываем свой внутренний список от пользователя
    /// </summary>
    /// <param name="collection"></param>
    internal void AddRange(System.Collections.ICollection collection)
    {
      this.InnerList.AddRange(collection);
    }
    #endregion

    #region private methods

    private string AlWrap(string value)
    {
      // A null value still gets both quote characters.
      return FSelectStatement.QuoteStart + value + FSelectStatement.QuoteEnd;
    }

    #endregion

    #region internal properties
    internal SelectStatementCollection CollectionNode { get { return this.FCollectionNode; } }
    #endregion
  }

}
