using System;
using System.Runtime.InteropServices;

namespace Devart.Data.PostgreSql
{
  /// <summary>
  ///  Represents PostgreSQL cursor.
  /// </summary>
  [ComVisible(true)]
  public class PgSqlCursor
  {
    #region Private members

    private PgSqlConnection _connection;
    private string _cursorName;
    private bool _fetchAll;
    private int _fetchSize;

    #endregion

    #region Constructor

    /// <summary>
    /// By default the cursor fetches all rows, with a fetch size of 0.
    /// </summary>
    internal PgSqlCursor(string cursorName, PgSqlConnection connection)
    {
      this._connection = connection;
      this._cursorName = cursorName;
      this._fetchAll = true;
      this._fetchSize = 0;
    }

    #endregion

    #region Methods


    /// <summary>
    ///  Returnes the PgSqlDataReader object.
    /// </summary>
    public PgSqlDataReader GetDataReader()
    {
      // Embedded double quotes are doubled so the name can go inside a quoted identifier.
      string cursorName = _cursorName == null ? null : _cursorName.Replace("\"", "\"\"");
      // Rewinds to the start so each call reads the whole cursor again. This needs a cursor that
      // can move backward, and an open transaction because cursors live within one.
      PgSqlCommand command = new PgSqlCommand(String.Format("MOVE ABSOLUTE 0 IN \"{0}\";", cursorName), _connection);
      command.ExecuteNonQuery();

      command = new PgSqlCommand(string.Format("FETCH ALL FROM \"{0}\";", cursorName), _connection);
      // The fetch options are copied when the reader is made; later changes do not affect it.
      command.FetchAll = FetchAll;
      command.FetchSize = FetchSize;
      return command.ExecuteReader();      
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the connection to which the cursor is opened.
    /// </summary>
    public PgSqlConnection Connection
    {
      get
      {
        return _connection;
      }
    }

    /// <summary>
    /// Gets the name of the cursor.
    /// </summary>
    public string CursorName
    {
      get
      {
        return _cursorName;
      }
    }

    /// <summary>
    /// Specifies number of records which must be retrieved from server.
    /// </summary>
    public int FetchSize
    {
      get
      {
        return _fetchSize;
      }
      set
      {
        this._fetchSize = value;
      }
    }

    /// <summary>
    /// Specifies whether fetch all records from the server.
    /// </summary>
    public bool FetchAll
    {
      get
      {
        return _fetchAll;
      }
      set
      {
        this._fetchAll = value;
      }
    }

    #endregion
  }
}
