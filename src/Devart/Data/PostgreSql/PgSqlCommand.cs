using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Text;

using Devart.Common;

namespace Devart.Data.PostgreSql
{

  /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/class[@name="PgSqlCommand"]/*'/>
  [ToolboxItem(true)]
  [Devart.Common.LocalizedDescription("DbCommand_Description")]
  [DesignTimeVisibleAttribute(true)]
#if !CLR2
  [System.Runtime.InteropServices.ComVisible(true)]
#endif 
  public class PgSqlCommand : DbCommandBase, ICloneable
  {
    private const string FunctionWithoutSchemaSql = "SELECT c.oid, t.typname as return_type\n  FROM pg_proc c INNER JOIN pg_namespace n on (c.pronamespace = n.oid)\n INNER JOIN pg_type t on (c.prorettype = t.oid)\n  WHERE c.proname LIKE {0} AND n.nspname = current_schema() ORDER BY 1";

    private PgSqlConnection connection;
    private PgSqlParameterCollection parameters;
    private ArrayList inputParameters;
    private ArrayList outputParameters;
    private int fetchSize = 0;
    private long insertOid = 0;
    private bool fetchAll = true;
    private bool unpreparedExecute = false;

    private bool timeoutSet;
    private bool unpreparedExecuteSet;
    private bool connectionSet;

    private bool HasConnection()
    {
      return this.connectionSet || (Connection != null);
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/class[@name="PgSqlCommand"]/Constructor[@name="ctor"]/*'/>
    public PgSqlCommand()
    {
      this.connectionSet = false;
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/class[@name="PgSqlCommand"]/Constructor[@name="ctor1"]/*'/>
    public PgSqlCommand(string commandText)
    {
      CommandText = commandText;
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/class[@name="PgSqlCommand"]/Constructor[@name="ctor2"]/*'/>
    public PgSqlCommand(string commandText, PgSqlConnection connection)
    {
      CommandText = commandText;
      Connection = connection;
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/class[@name="PgSqlCommand"]/Constructor[@name="ctor2"]/*'/>
    public PgSqlCommand(string commandText, PgSqlConnection connection, PgSqlTransaction transaction)
    {
      CommandText = commandText;
      Connection = connection;
      Transaction = transaction;
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/class[@name="PgSqlCommand"]/Constructor[@name="ctor3"]/*'/>
    public PgSqlCommand(string commandText, PgSqlTransaction transaction)
    {
      CommandText = commandText;
      Connection = transaction.Connection;
      Transaction = transaction;
    }

    /// <summary>
    /// Called to to release all resources that is used by prepared statement.
    /// </summary>
    public override void Unprepare()
    {
      this.ReleaseStatement();
    }

    internal void ReleaseStatement()
    {
      if (Stmt != null)
        ((ResultSet)Stmt).ReleaseResources();

      base.Unprepare();
      if (parameters != null)
        this.RefreshParameterLists();
    }

    internal void ResetParameters()
    {
      CreateParameters();
    }

    protected override void AddCommand()
    {
      Connection.AddCommand(this);
    }

    protected override void RemoveCommand()
    {
      Connection.RemoveCommand(this);
    }

    /// <summary>
    /// When called adds PgSqlDataReader to the list of this command's readers.
    /// </summary>
    /// <param name="reader">Data reader to add.</param>
    protected override void AddDataReader(DbDataReader reader)
    {
      Connection.AddDataReader(reader);
    }

    private int IndexOf(ArrayList parameters, string parameterName)
    {
      if (parameters == null)
        return -1;
      for (int i = 0; i < parameters.Count; i++)
      {
        PgSqlParameter param = (PgSqlParameter)parameters[i];
        if (param.ParameterName == parameterName)
          return i;
      }
      return -1;
    }

    /// <summary>
    /// Creates a prepared (or compiled) version of the command on the data source.
    /// </summary>
    public override void Prepare()
    {
      bool isParameterCheck = ParameterCheck;
      SetParameterCheck(true);
      base.Prepare();
      SetParameterCheck(isParameterCheck);
    }

    private PgSqlParameter GetParameter(ArrayList parameters, string parameterName)
    {
      for (int i = 0; i < parameters.Count; i++)
      {
        PgSqlParameter param = (PgSqlParameter)parameters[i];
        if (param.ParameterName == parameterName)
          return param;
      }
      throw new IndexOutOfRangeException();
    }

    /// <summary>
    /// Parse Sql and create parameters
    /// </summary>
    internal string RewriteParameterMarkers(string sqlStatement, bool replaceParameters)
    {
      StringBuilder sqlBuilder = new StringBuilder(sqlStatement);
      bool isRemark = false;
      bool inBlockRemark = false;
      bool inQuote1 = false;
      bool inQuote2 = false;
      int index = 0;
      int paramIndex = 0;
      int textLength = sqlStatement != null ? sqlStatement.Length : 0;
      PgSqlParameterCollection paramsCollection = null;
      int positionalParametersCount = 0;
      string paramName = "";
      int createdParamIndex = 0;
      // A text of several statements runs as a simple Query (ResultSet.SetSimpleQuery) and takes literals.
      bool severalStatements = replaceParameters && ResultSet.HasSeveralStatements(sqlStatement);
      while (index < textLength)
      {
        char ch = sqlBuilder[index];
        char chNext;
        switch (ch)
        {
          case ':':
          case '?':
          case '$':
          case '@':
          {
            if (!isRemark && !inBlockRemark && !inQuote1 && !inQuote2)
              if (ch != ':' || index <= 0 || sqlBuilder[index - 1] != ':')
              {
                paramIndex = ++index;
                if (ch != '?')
                  while (index < textLength)
                  {
                    chNext = sqlBuilder[index];
                    if ((chNext < '0' || chNext > '9') &&
                        (chNext < 'A' || chNext > 'Z') &&
                        (chNext < 'a' || chNext > 'z') && chNext != '_')
                      break;
                    ++index;
                  }

                if (index > paramIndex || ch == '$' || ch == '?')
                {

                  positionalParametersCount++;

                  if (replaceParameters)
                  {
                    bool ThrowParameterMissingException = false;
                    int arrayIndex = 0;
                    PgSqlParameter param = null;

                    switch (ch)
                    {
                      case ':':
                        paramName = sqlBuilder.ToString(paramIndex, index - paramIndex);
                        if (inputParameters != null)
                          arrayIndex = IndexOf(inputParameters, paramName);
                        else
                          arrayIndex = -1;

                        if (arrayIndex < 0)
                          ThrowParameterMissingException = true;
                        else
                          param = (PgSqlParameter)inputParameters[arrayIndex];

                        break;

                      case '?':
                        if (inputParameters == null || positionalParametersCount > inputParameters.Count)
                        {
                          paramName = "$" + positionalParametersCount;
                          ThrowParameterMissingException = true;
                        }
                        else
                        {
                          param = (PgSqlParameter)inputParameters[positionalParametersCount - 1];
                          paramName = param.ParameterName;
                        }
                        break;

                      case '$':
                        paramName = sqlBuilder.ToString(paramIndex, index - paramIndex);

                        if (!Utils.IsNumber(paramName))
                          continue;

                        int position = int.Parse(paramName);
                        if (inputParameters == null || position < 0 || position > inputParameters.Count)
                          continue;

                        param = (PgSqlParameter)inputParameters[position - 1];
                        paramName = param.ParameterName;
                        break;

                      case '@':
                        paramName = sqlBuilder.ToString(paramIndex - 1, index - paramIndex + 1);
                        arrayIndex = this.IndexOf(inputParameters, paramName);

                        if (arrayIndex < 0)
                          continue;
                        else
                          param = (PgSqlParameter)inputParameters[arrayIndex];

                        break;

                      default:
                        throw new PgSqlException(
                          ErrorMessages.GetString("ParameterNameMissing"));
                    }

                    if (ThrowParameterMissingException)
                      throw new PgSqlException(string.Format(ErrorMessages.GetString("ParameterMissing"), paramName));

                    param.GetCoercedValue();

                    string strParam = null;

                    if (Connection.ProtocolVersion == ProtocolVersion.Ver30 && !UnpreparedExecute && !severalStatements)
                      strParam = "$" + (this.IndexOf(inputParameters, paramName) + 1);
                    else
                    {
                      strParam = PgSqlConverter.FormatSqlLiteral(Connection.GetInnerConnection().Session.Encoding, param.PgSqlType, param.Value, true);
                      // The literal doubles backslashes; from server 08.01 only an E'' string reads them
                      // as escapes (standard_conforming_strings is on by default from 9.1).
                      if (strParam.StartsWith("'") && strParam.IndexOf('\\') >= 0 &&
                        string.Compare(Connection.InnerConnection.ServerVersionNormalized, "08.01") >= 0)
                        strParam = "E" + strParam;
                    }

                    sqlBuilder = sqlBuilder.Remove(paramIndex - 1, index - paramIndex + 1);
                    sqlBuilder = sqlBuilder.Insert(paramIndex - 1, strParam);
                    index = paramIndex - 1 + strParam.Length;
                    textLength = sqlBuilder.Length;
                  }
                  else
                  {
                    PgSqlParameter param;
                    switch (ch)
                    {
                      case '?':
                        paramName = "Param" + positionalParametersCount;
                        break;

                      case '$':
                        paramName = sqlBuilder.ToString(paramIndex, index - paramIndex);
                        
                        if (!Utils.IsNumber(paramName))
                          continue;

                        paramName = '$' + paramName;
                        break;

                      case '@':
                        paramName = sqlBuilder.ToString(paramIndex - 1, index - paramIndex + 1);
                        break;
                      case ':':
                        paramName = sqlBuilder.ToString(paramIndex, index - paramIndex);
                        break;

                      default:
                        throw new InvalidOperationException();
                    }

                    if (paramsCollection == null)
                      paramsCollection = new PgSqlParameterCollection(null);

                    int inputParameterIndex = IndexOf(inputParameters, paramName);

                    if (!ParameterCheck && inputParameterIndex != -1 && ch != '?' && ch != '$')
                      continue;

                    int parameterIndex = paramsCollection.IndexOf(paramName);

                    if (parameterIndex == -1 || ch == '?')
                    {
                      if (inputParameterIndex != -1)
                      {
                        param = (PgSqlParameter)((PgSqlParameter)inputParameters[inputParameterIndex]).Clone();
                        param.relatedItems.Add(paramIndex - 1);
                      }
                      else
                      {
                        if (!ParameterCheck && ch == '?' && inputParameters != null && createdParamIndex < inputParameters.Count)
                        {
                          param = (PgSqlParameter)((PgSqlParameter)inputParameters[createdParamIndex]).Clone();
                          if (param.ParameterName == "")
                            param.ParameterName = paramName;
                          createdParamIndex++;
                        }
                        else
                        {
                          param = CreateParameter();
                          param.ParameterName = paramName;
                        }
                        param.relatedItems.Add(paramIndex - 1);
                      }

                      while (paramsCollection.Contains(param.ParameterName))
                      {
                        param.ParameterName = "Param" + positionalParametersCount.ToString();
                        positionalParametersCount++;
                      }
                      paramsCollection.Add(param);
                    }
                    else
                    {
                      param = paramsCollection[parameterIndex];
                      param.relatedItems.Add(paramIndex - 1);
                    }
                  }
                }
              }

            break;
          }
          case '\t':
          case '\n':
            isRemark = false;
            break;
          case '"':
          case '`':
            if (!inQuote2)
              inQuote1 = !inQuote1;
            break;
          case '-':
            if (!(isRemark || inBlockRemark || inQuote1 || inQuote2) && index + 1 < textLength && sqlBuilder[index + 1] == '-')
              isRemark = true;
            break;
          case '/':
            if (!isRemark && !inQuote1 && !inQuote2 && index + 1 < textLength && sqlBuilder[index + 1] == '*')
              inBlockRemark = true;
            break;
          case '\'':
            if (!isRemark && !inBlockRemark && !inQuote1)
              inQuote2 = !inQuote2;
            break;
          case '*':
            if (!isRemark && !inQuote1 && !inQuote2 && inBlockRemark && index + 1 < textLength && sqlBuilder[index + 1] == '/')
              inBlockRemark = false;
            break;
        }

        ++index;
      }

      if (!replaceParameters)
      {
        ClearParameters();
        if (paramsCollection != null)
        {
          while (paramsCollection.Count > 0)
          {
            PgSqlParameter param = paramsCollection[0];
            paramsCollection.RemoveAt(0);
            Parameters.Add(param);
          }
        }
        this.RefreshParameterLists();
      }

      return sqlBuilder.ToString();
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="CreateStoredProcSql"]/*'/>
    protected override string CreateStoredProcSql(string name)
    {
      if (name == null || name.Length == 0)
        throw new ArgumentNullException("name");

      if (ParameterCheck)
      {
        PgSqlParameter[] oldParameters = null;

        if (parameters != null)
        {
          oldParameters = new PgSqlParameter[parameters.Count];
          parameters.CopyTo(oldParameters, 0);
        }

        DescribeProcedure(CommandText);

        if (oldParameters != null && parameters != null)
          for (int i = 0; i < oldParameters.Length; i++)
          {
            bool hasParam = false;
            for (int j = 0; j < parameters.Count; j++)
            {
              if (parameters[j].ParameterName == oldParameters[i].ParameterName)
              {
                hasParam = true;
                string name1 = oldParameters[i].ParameterName;
                object value = oldParameters[i].Value;
                parameters[j].CopyTo(oldParameters[i]);
                oldParameters[i].ParameterName = name1;
                oldParameters[i].Value = value;
                parameters[j] = oldParameters[i];
              }
            }

            if (!hasParam)
            {
              if (parameters.Count > i && parameters[i].isDirty)
              {
                string name1 = oldParameters[i].ParameterName;
                object value = oldParameters[i].Value;
                parameters[i].CopyTo(oldParameters[i]);
                oldParameters[i].ParameterName = name1;
                oldParameters[i].Value = value;
                parameters[i] = oldParameters[i];
              }
              else
                parameters.Add(oldParameters[i]);
            }
          }
      }

      bool isRecord = false;

      foreach (PgSqlParameter param in Parameters)
      {
        if (param.Direction == ParameterDirection.Output || param.Direction == ParameterDirection.InputOutput)
        {
          isRecord = false;
          break;
        }

        if (param.Direction == ParameterDirection.ReturnValue && param.PgSqlType == PgSqlType.Row)
          isRecord = true;
      }

      this.RefreshParameterLists();

      int callCounter;
      name = ProcessProcedureName(name, out callCounter);

      if (inputParameters != null && inputParameters.Count > 0)
      {
        StringBuilder callText = new StringBuilder("");
        if (isRecord)
          callText.Append("SELECT " + name + "(");
        else
          callText.Append("SELECT * from " + name + "(");

        for (int i = 0; i < inputParameters.Count; i++)
        {
          if (callCounter > 0 || Connection.ProtocolVersion == ProtocolVersion.Ver20)
          {
            PgSqlParameter param = (PgSqlParameter)inputParameters[i];
            if (param.PgSqlType != PgSqlType.Row)
            {
              string paramType = PgSqlConverter.GetSqlTypeName(param.PgSqlType);

              if ((param.DbType == DbType.AnsiStringFixedLength || param.DbType == DbType.StringFixedLength) && (param.Size > 0))
                paramType += string.Format("({0})", param.Size.ToString());

              callText.Append("$" + (i + 1) + "::" + paramType + ", ");
            }
            else if (!string.IsNullOrEmpty(param.RowTypeName))
              callText.Append("$" + (i + 1) + "::" + param.RowTypeName + ", ");
            else
              callText.Append("$" + (i + 1) + ", ");
          }
          else
            callText.Append("$" + (i + 1) + ", ");
        }

        int lastIndexOfComma = callText.ToString().LastIndexOf(',');
        if (lastIndexOfComma != -1)
          callText.Remove(lastIndexOfComma, 2);
        callText.Append(") AS return_value");

        name = callText.ToString();
      }
      else if (!Utils.IsEmpty(name))
      {
        if (isRecord)
          name = "SELECT " + name + "() AS return_value";
        else
          name = "SELECT * from " + name + "() AS return_value";
      }
      else
        name = string.Empty;

      return name;
    }

    private string ProcessProcedureName(string name, out int callCounter)
    {
      callCounter = 0;
      if (name == null || name.Length == 0)
        return name;

      string schemaName = "";
      string[] routineFullName = name.Split('.');

      if (routineFullName.Length > 1)
      {
        schemaName = routineFullName[0];
        name = routineFullName[1];
      }

      if (name.IndexOf("\"") == 0 && name.LastIndexOf("\"") != name.Length - 1)
      {
        schemaName = name.Substring(0, name.LastIndexOf("\"") + 1);
        string strCounter = name.Substring(name.LastIndexOf("\"") + 1).Trim();

        if (strCounter.IndexOf(":") != 0)
          throw new InvalidOperationException("Incorect function name");

        callCounter = int.Parse(strCounter.Substring(1));

        if (callCounter <= 0)
          throw new InvalidOperationException("Wrong overload index. The numeration is 1-based.");
      }
      else
      {
        int length = name.Length;
        if (length > 0 && name.IndexOf(":") != -1)
        {
          if (!(name[0] == '`' && name[length - 1] == '`'))
          {
            if (!(name[0] == '"' && name[length - 1] == '"'))
            {
              string[] tempArr = name.Split(':');
              if (tempArr.Length > 2)
                throw new InvalidOperationException("Incorect function name");

              schemaName = tempArr[0].Trim();

              if (tempArr.Length > 1)
              {
                callCounter = int.Parse(tempArr[1].Trim());

                if (callCounter <= 0)
                  throw new InvalidOperationException("Wrong overload index. The numeration is 1-based.");
              }
            }
            else
              schemaName = name;
          }
          else
            schemaName = name;
        }
        else
          schemaName = name;
      }

      if (routineFullName.Length > 1)
        name = routineFullName[0] + "." + schemaName;
      else
        name = schemaName;

      return name;
    }

    private void RemoveInputParameters()
    {
      if (inputParameters != null)
      {
        inputParameters.Clear();

        int remove = 0;
        while (remove < parameters.Count)
        {
          PgSqlParameter parameter = parameters[remove];
          if (parameter.Direction == ParameterDirection.Input)
            parameters.RemoveAt(remove);
          else
            remove++;
        }
      }
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="DescribeProcedure"]/*'/>
    protected override void DescribeProcedure(string name)
    {
      if (parameters == null)
        parameters = Parameters;
      else
        RemoveInputParameters();

      string schemaName = string.Empty;
      string[] routineFullName = name.Split('.');
      string functionName = routineFullName[routineFullName.Length - 1];
      if (routineFullName.Length > 1)
        schemaName = routineFullName[routineFullName.Length - 2];

      int callCounter = 0;
      functionName = ProcessProcedureName(functionName, out callCounter);

      int length = functionName.Length;
      if (length > 0)
      {
        if (functionName.StartsWith("\"") && functionName.EndsWith("\""))
          functionName = functionName.Substring(1, length - 2);
        else
          functionName = functionName.ToLower();
      }

      length = schemaName.Length;
      if (length > 0)
      {
        if (schemaName.StartsWith("\"") && schemaName.EndsWith("\""))
          schemaName = schemaName.Substring(1, length - 2);
        else
          schemaName = schemaName.ToLower();
      }

      PgSqlCommand cmd = Connection.CreateCommand();
      string[] restrictions = null;
      string returnType;
      using (cmd)
      {
        string functionLiteral = PgSqlConverter.FormatLikeLiteral(functionName, Connection);
        if (schemaName == null || schemaName == string.Empty)
          cmd.CommandText = string.Format(FunctionWithoutSchemaSql, functionLiteral);
        else
        {
          string query = "SELECT c.oid, t.typname as return_type, 2 as priority\n  FROM pg_proc c INNER JOIN pg_namespace n on (c.pronamespace = n.oid)\n INNER JOIN pg_type t on (c.prorettype = t.oid)\n  WHERE c.proname LIKE {0} AND n.nspname LIKE " + PgSqlConverter.FormatLikeLiteral("pg_catalog", Connection) + "\nUNION\nSELECT c.oid, t.typname as return_type, 0 as priority\n  FROM pg_proc c INNER JOIN pg_namespace n on (c.pronamespace = n.oid)\n INNER JOIN pg_type t on (c.prorettype = t.oid)\n  WHERE c.proname LIKE {0} AND n.nspname LIKE {1}\n order by priority, oid";
          cmd.CommandText = string.Format(query, functionLiteral, PgSqlConverter.FormatLikeLiteral(schemaName, Connection));
        }

        PgSqlDataReader dr = cmd.ExecuteReader();

        if (callCounter == 0)
          callCounter = 1;

        for (int i = 0; i < callCounter; i++)
          if (!dr.Read())
          {
            dr.Close();
            if (i == 0)
              throw new InvalidOperationException(string.Format(ErrorMessages.GetString("Fun_Not_Found"), functionName));
            else
              throw new InvalidOperationException(string.Format("Function {0} does not have overload number {1}.", functionName, callCounter));
          }

        returnType = dr.GetString(1);
        if (schemaName == null || schemaName == string.Empty)
        {
          restrictions = new string[5];

          restrictions[0] = "%";
          restrictions[1] = functionName;
          restrictions[2] = "%";
          restrictions[3] = "%";
          restrictions[4] = dr.GetInt32(0).ToString();
        }
        else
        {
          restrictions = new string[5];

          restrictions[0] = schemaName;
          restrictions[1] = functionName;
          restrictions[2] = "%";
          restrictions[3] = "%";
          restrictions[4] = dr.GetInt32(0).ToString();
        }
        dr.Close(); 
      }

      System.Data.DataTable table = Connection.GetSchema("arguments", restrictions);

      bool paramOutput = false;
      for (int i = 0; i < table.Rows.Count; i++)
      {
        bool eraseParamName = false;
        string paramName = table.Rows[i]["Name"] as string;
        if (paramName == null || paramName == string.Empty)
        {
          paramName = "$" + (i + 1);
          eraseParamName = true;
        }
        PgSqlType providerType = OidTypeMapper.GetSqlTypeForConnection((int)table.Rows[i]["DataTypeOID"], Connection);

        PgSqlParameter param = new PgSqlParameter(paramName, providerType);
        param.isDirty = eraseParamName;

        if (providerType == PgSqlType.Row)
          param.RowTypeName = table.Rows[i]["DataType"] as string;

        switch ((string)table.Rows[i]["Direction"])
        {
          case "IN":
            param.Direction = ParameterDirection.Input;
            break;
          case "INOUT":
            param.Direction = ParameterDirection.InputOutput;
            paramOutput = true;
            break;
          case "OUT":
            param.Direction = ParameterDirection.Output;
            paramOutput = true;
            break;
        }

        parameters.Insert(i, param);
      }

      if (returnType == "record" && !paramOutput)
      {
        bool hasRetunValueParam = true;
        foreach (PgSqlParameter param in parameters)
        {
          if (param.ParameterName == "return_value")
          {
            hasRetunValueParam = false;
            break;
          }
        }

        if (hasRetunValueParam)
        {
          PgSqlParameter param = new PgSqlParameter("return_value", PgSqlType.Row);
          param.Direction = ParameterDirection.ReturnValue;
          parameters.Add(param);
        }
      }
    }

    protected override void ParseSqlParameters(string sql)
    { 
      this.RefreshParameterLists();
      this.RewriteParameterMarkers(sql, false);
    }

    private string UpdateSQLForPaging(string sql, int startRecord, int maxRecords, CommandBehavior behavior)
    {
      if (maxRecords == 0 && startRecord == 0)
        return sql;

      StringBuilder sqlWithLimitBuilder = new StringBuilder(sql);

      if (maxRecords > 0 || behavior == CommandBehavior.SchemaOnly)
      {
        sqlWithLimitBuilder.Append("\r\n LIMIT ");
        sqlWithLimitBuilder.Append(maxRecords);
      }
      if (startRecord > 0)
      {
        sqlWithLimitBuilder.Append("\r\n OFFSET ");
        sqlWithLimitBuilder.Append(startRecord);
      }

      return sqlWithLimitBuilder.ToString();
    }

    internal string BuildSql()
    {
      return CreateSql();
    }

    /// <summary>
    /// Returns the SQL statement with its parameter markers rewritten.
    /// </summary>
    /// <returns>SQL with rewritten parameter markers</returns>
    protected override string CreateSql()
    {
      PgSqlConnectionInternal innerConnection = Connection.GetInnerConnection();
      string sql = base.CreateSql();

      if (CommandType == CommandType.Text &&
          innerConnection.NegotiatedVersion == ProtocolVersion.Ver30 &&
          !UnpreparedExecute && !ResultSet.HasSeveralStatements(sql))
        return this.RewriteParameterMarkers(sql, true);
      else
        return sql;
    }

    internal void RefreshParameterLists()
    {
      if (parameters == null)
        return;

      inputParameters.Clear();
      outputParameters.Clear();

      if (parameters.Count == 0)
        return;

      for (int i = 0; i < parameters.Count; i++)
      {
        PgSqlParameter param = parameters[i];

        ParameterDirection direction = param.Direction;
        switch (direction)
        {
          case ParameterDirection.Input:
            inputParameters.Add(param);
            continue;
          case ParameterDirection.InputOutput:
            string version = "";
            try
            {
              version = Connection.InnerConnection.ServerVersionNormalized;
            }
            catch (NotSupportedException)
            {
            }
            if (String.Compare(version, "08.01") >= 0)
            {
              inputParameters.Add(param);
              outputParameters.Add(param);
              continue;
            }
            else if (version != "")
              throw new NotSupportedException(string.Format("Parameter {0} direction {1} is not supported.", param.ParameterName, param.Direction.ToString()));
            continue;
          case ParameterDirection.Output:
          case ParameterDirection.ReturnValue:
            break;
          default:
            continue;
        }
        outputParameters.Add(param);
      }
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="InternalPrepare"]/*'/>
    protected override IDisposable InternalPrepare(bool implicitPrepare, int startRecord, int maxRecords)
    {
      PgSqlConnectionInternal innerConnection = Connection.GetInnerConnection();

      RefreshParameterLists();
      if (ParameterCheck && !IsPrepared)
        CreateSql();
      RefreshParameterLists();
      
      for (int i = 0; i < Parameters.Count; i++)
      {
        PgSqlParameter param = Parameters[i];
        if (!Utils.IsEmpty(param.RowTypeName) && param.RowType == null)
          param.RowType = PgSqlRowType.GetRowType(param.RowTypeName, Connection);
      }

      ResultSet stmt = new ResultSet(innerConnection.Protocol, UpdateSQLForPaging(Sql, startRecord, maxRecords, CommandBehavior.Default), fetchAll);
      stmt.SetSimpleQuery(UnpreparedExecute);
      stmt.IsReady = implicitPrepare;
      innerConnection.Protocol.SetCommandTimeout(CommandTimeout);
      if (!stmt.UseSimpleQuery())
      {
        try
        {
          stmt.AssignCursorName();
          if (inputParameters != null && inputParameters.Count > 0)
          {
            ColumnInfo[] dpArr = stmt.GetParameterFields();
            SetParametersProviderTypes(dpArr);
          }
        }
        catch (Exception ex)
        {
          PgSqlConnectionInternal _connInternal = Connection.GetInnerConnection();
          PgSqlException _pgex = ex as PgSqlException;
          _connInternal.HandleConnectionLoss(ex);
          if (_pgex != null && !Connection.LocalFailover)
            connection.RaiseError(this, _pgex.Error);
          throw;
        }
      }
      return stmt;
    }

    private void SetParametersProviderTypes(ColumnInfo[] dpArr)
    {
      if (dpArr == null)
        return;
      if (dpArr.Length != inputParameters.Count)
      {
        if (dpArr.Length > inputParameters.Count)
          throw new PgSqlException(ErrorMessages.GetString("ParameterValueMissing"));

        throw new PgSqlException(ErrorMessages.GetString("ParameterNameMissing"));
      }

      for (int i = 0; i < inputParameters.Count; i++)
      {
        PgSqlParameter param = (PgSqlParameter)inputParameters[i];
        if (OidTypeMapper.IsKnownType(dpArr[i].TypeOid))
          param.PgSqlType = (PgSqlType)dpArr[i].TypeOid;
        else if (OidTypeMapper.IsArrayType(dpArr[i].TypeOid))
          param.PgSqlType = PgSqlType.Array;
        else
          param.PgSqlType = PgSqlType.VarChar;
        param.TypeOid = dpArr[i].TypeOid;
      }
    }

    private static byte[][] CreateParamBufs(string serverVersion, System.Text.Encoding encoding, ArrayList arrParams, bool integerDatetimes)
    {
      if (arrParams != null)
      {
        byte[][] paramsBufs = new byte[arrParams.Count][];

        for (int i = 0; i < arrParams.Count; i++)
        {
          PgSqlParameter param = (PgSqlParameter)arrParams[i];
          paramsBufs[i] = PgSqlConverter.GetBinaryValue(serverVersion, encoding, param.PgSqlType, param.Value, param.TypeOid, integerDatetimes);
        }
        return paramsBufs;
      }
      return null;
    }

    private void CheckRowType(PgSqlDataReader dataReader, PgSqlParameter param)
    {
      string paramName = param.ParameterName;
      if (paramName[0] == '@')
        paramName = paramName.Substring(1, paramName.Length - 1);

      int index = -1;
      try
      {
        if (paramName != null && paramName != string.Empty && paramName.StartsWith("$"))
        {
          try
          {
            index = int.Parse(paramName.Substring(1));
            index--;
          }
          catch
          {
            index = dataReader.GetOrdinal(paramName);
          }
        }
        else
          index = dataReader.GetOrdinal(paramName);

        param.Value = dataReader.GetValue(index);
        param.PgSqlValue = dataReader.GetProviderSpecificValue(index);
        if (param.PgSqlValue is PgSqlCursor)
        {
          ((PgSqlCursor)param.PgSqlValue).FetchAll = FetchAll;
          ((PgSqlCursor)param.PgSqlValue).FetchSize = FetchSize;
        }

      }
      catch
      {
        throw new ArgumentOutOfRangeException(paramName, string.Format(ErrorMessages.GetString("ParameterNameMissing"), paramName));
      }
    }

    private void CheckRowType(PgSqlDataReader dataReader)
    {
      if (outputParameters == null || outputParameters.Count == 0)
        return;
      try
      {
        if (!dataReader.Read())
          return;

        for (int i = 0; i < outputParameters.Count; i++)
        {
          PgSqlParameter param = (PgSqlParameter)outputParameters[i];

          // If we here, dataReader.Read() get data. Call CheckRowType.
          CheckRowType(dataReader, param);
        }
      }
      finally
      {
        dataReader.ResetRowIndex();
      }
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="InternalExecute"]/*'/>
    protected override DbDataReader InternalExecute(CommandBehavior behavior, IDisposable stmt, int startRecord, int maxRecords)
    {
      if (Connection.GetInnerConnection().Transaction == null && Connection.GetInnerConnection().LastTransaction != null)
        throw new InvalidOperationException(ErrorMessages.GetString("TransactionNotDisposed"));

      PgSqlConnectionInternal innerConnection = Connection.GetInnerConnection();
      ResultSet pgStmt = (ResultSet)stmt;
      try
      {
        if (pgStmt.UseSimpleQuery())
          pgStmt.CommandText = RewriteParameterMarkers(UpdateSQLForPaging(Sql, startRecord, maxRecords, behavior), true);
        else
          pgStmt.BinaryValues = CreateParamBufs(innerConnection.ServerVersionNormalized, innerConnection.Session.Encoding, inputParameters, innerConnection.IntegerDatetimes);

        PgSqlDataReader dataReader = new PgSqlDataReader(this, pgStmt, behavior);
        dataReader.FetchRows(fetchSize);  // should be initialized before calling CheckRowType

        insertOid = pgStmt.InsertedId();

        CheckRowType(dataReader);

        if (pgStmt.Fields != null && pgStmt.Fields.Length == 1 &&
            pgStmt.Fields[0].ServerTypeOid == OidTypeMapper.CursorTypeId &&
            pgStmt.Fields[0].Name == "return_value" &&
            pgStmt.FieldSetCount() == 1 &&
            pgStmt.RowCount() == 1)
        {
          if (dataReader.Read())
          {
            string refCursorName = dataReader.GetString(0);
            dataReader.Close();

            PgSqlCursor cursor = new PgSqlCursor(refCursorName, connection);
            cursor.FetchAll = FetchAll;
            cursor.FetchSize = FetchSize;
            return cursor.GetDataReader();
          }
        }
        else
          // If all result sets are refcursors, move to first result set.
          if (dataReader.SetCursorFetchModeIfOnlyRefcursorsResultSet())
            dataReader.NextResult();

        return dataReader;

      }
      catch (Exception ex)
      {
        PgSqlConnectionInternal _connInternal = Connection.GetInnerConnection();
        PgSqlException _pgex = ex as PgSqlException;
        _connInternal.HandleConnectionLoss(ex);
        if (_pgex != null && !Connection.LocalFailover)
          connection.RaiseError(this, _pgex.Error);
        throw;
      }
    }

    /// <summary>
    /// Attempts to cancel the execution of PgSqlCommand.
    /// </summary>
    public override void Cancel()
    {
      PgSqlConnectionInternal _internalConnection = connection.GetInnerConnection();
      _internalConnection.Synchronize();
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="ExecuteReader"]/*'/>
    public new PgSqlDataReader ExecuteReader()
    {
      return (PgSqlDataReader)base.ExecuteReader(CommandBehavior.Default);
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="ExecuteReader1"]/*'/>
    public new PgSqlDataReader ExecuteReader(CommandBehavior behavior)
    {
      return (PgSqlDataReader)base.ExecuteReader(behavior);
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="ExecutePageReader"]/*'/>
    public new PgSqlDataReader ExecutePageReader(CommandBehavior behavior, int startRecord, int maxRecords)
    {
      return (PgSqlDataReader)base.ExecutePageReader(behavior, startRecord, maxRecords);
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="EndExecuteReader"]/*'/>
    public new PgSqlDataReader EndExecuteReader(IAsyncResult result)
    {
      return (PgSqlDataReader)base.EndExecuteReader(result);
    }

    /// <summary>
    /// Creates a new instance of a PgSqlParameter object.
    /// </summary>
    public PgSqlParameter CreateParameter()
    {
      return new PgSqlParameter();
    }

    #region DbProviderFactory
    /// <summary>
    /// Creates a new instance of a DbParameter object.
    /// </summary>
    protected override DbParameter CreateDbParameter()
    {
      DbParameter param = CreateParameter();
      this.SaveParameter(param);
      return param;
    }

    #endregion

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="Clone"]/*'/>
    public object Clone()
    {
      PgSqlCommand command = new PgSqlCommand();

      command.Connection = Connection;
      command.CommandType = CommandType;
      command.CommandText = CommandText;
      command.CommandTimeout = CommandTimeout;
      command.DesignTimeVisible = DesignTimeVisible;
      command.Transaction = Transaction;
      command.UpdatedRowSource = UpdatedRowSource;

      foreach (PgSqlParameter p in Parameters)
        command.Parameters.Add(p.Clone());

      command.ParameterCheck = ParameterCheck;
      command.UpdatedRowSource = UpdatedRowSource;
      return command;
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/method[@name="ClearParameters"]/*'/>
    protected override void ClearParameters()
    {
      if (parameters == null)
        return;

      parameters.Clear();
      inputParameters.Clear();
      outputParameters.Clear();
    }

    /// <summary>
    /// The oid of the row created
    /// </summary>
    [Browsable(false)]
    public long InsertOid
    {
      get { return insertOid; }
    }

    #region DbCommand Base Class Members
    protected override DbConnection DbConnection
    {
      get { return this.connection; }
      set { this.connection = (PgSqlConnection)value; }
    }

    protected override DbParameterCollection DbParameterCollection
    {
      get { return this.Parameters; }
    }

    protected override DbTransaction DbTransaction
    {
      get
      {
        if (connection == null)
          return null;
        return connection.Transaction;
      }
      set { }
    }

    private void ClearOutParameters()
    {
      if (parameters != null)
      {
        outputParameters.Clear();
        for (int i = 0; i < parameters.Count; i++)
        {
          if (parameters[i].Direction == ParameterDirection.ReturnValue || parameters[i].Direction == ParameterDirection.Output)
          {
            parameters.RemoveAt(i);
            i--;
          }
        }
      }
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/property[@name="CommandText"]/*'/>
    [Devart.Common.LocalizedDescription("DbCommand_CommandText")]
    [RefreshProperties(RefreshProperties.Repaint)]
    [CategoryAttribute("Data")]
    [DefaultValue("")]
    public override string CommandText
    {
      get { return base.CommandText; }
      set
      {
        if (ParameterCheck)
          ClearOutParameters();
        base.CommandText = value;
      }
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/property[@name="CommandTimeout"]/*'/>
    public override int CommandTimeout
    {
      get { return base.CommandTimeout; }
      set { base.CommandTimeout = value; this.timeoutSet = true; }
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/property[@name="CommandType"]/*'/>
    [DefaultValue(CommandType.Text)]
    [RefreshProperties(RefreshProperties.Repaint)]
    [Devart.Common.LocalizedDescription("DbCommand_CommandType")]
    [CategoryAttribute("Data")]
    public override CommandType CommandType
    {
      get { return base.CommandType; }
      set
      {
        if (ParameterCheck)
          ClearOutParameters();
        base.CommandType = value;
      }
    }

    /// <include file='Doc/Include/PgSqlCommand.xml' path='docs/property[@name="Connection"]/*'/>
    [Devart.Common.LocalizedDescription("DbCommand_Connection")]
    [CategoryAttribute("Behavior")]
    [MergableProperty(false)]
    public PgSqlConnection Connection
    {
      get { return connection; }
      set
      {
        if (this.connection != value)
        {
          PropertyChanging();
          this.connection = value;

          // Get connection options from connection
          if (connection != null && connection.ConnectionOptions != null && connection.ConnectionOptions is PgSqlConnectionOptions)
          {
            PgSqlConnectionOptions connOptions = (PgSqlConnectionOptions)connection.ConnectionOptions;
            if (!timeoutSet)
            {
              CommandTimeout = connOptions.DefaultCommandTimeout;
              timeoutSet = false;
            }
            if (!unpreparedExecuteSet)
            {
              UnpreparedExecute = connOptions.UnpreparedExecute;
              unpreparedExecuteSet = false;
            }
          }
        }
      }
    }

    [Devart.Common.LocalizedDescription("DbCommand_Parameters")]
    [MergableProperty(false)]
    [CategoryAttribute("Data")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public PgSqlParameterCollection Parameters
    {
      get
      {
        if (parameters == null)
        {
          parameters = new PgSqlParameterCollection(this);
          inputParameters = new ArrayList();
          outputParameters = new ArrayList();
        }
        return parameters;
      }
    }

    private bool IsCallStoredProcedure
    {
      get
      {
        return (parameters != null && parameters.Count > 0);
      }
    }

    private void ResetCommandText()
    {
      if (parameters != null)
      {
        parameters.Clear();
        inputParameters.Clear();
        outputParameters.Clear();
      }
    }
    #endregion

    [RefreshProperties(RefreshProperties.Repaint)]
    [Devart.Common.LocalizedDescription("PgSqlCommand_FetchSize")]
    [DefaultValue(0)]
    [CategoryAttribute("Behavior")]
    public int FetchSize
    {
      get { return fetchSize; }
      set { fetchSize = value; }
    }

    [CategoryAttribute("Behavior")]
    [Devart.Common.LocalizedDescription("PgSqlCommand_FetchAll")]
    [DefaultValue(true)]
    [RefreshProperties(RefreshProperties.Repaint)]
    public bool FetchAll
    {
      get { return fetchAll; }
      set { fetchAll = value; }
    }

    protected override Devart.Common.ILocalFailoverManager LocalFailoverManager
    {
      get
      {
        return connection.LocalFailoverManager;
      }
    }

    [CategoryAttribute("Behavior")]
    [RefreshProperties(RefreshProperties.Repaint)]
    [DefaultValue(false)]
    [Devart.Common.LocalizedDescription("PgSqlCommand_UnpreparedExecute")]
    public bool UnpreparedExecute
    {
      get { return unpreparedExecute; }
      set
      {
        unpreparedExecute = value;
        this.unpreparedExecuteSet = true;
      }
    }
  }
}
