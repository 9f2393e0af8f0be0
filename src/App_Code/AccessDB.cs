/*
 * Gives data access to the database named by the dbLIMSConnString connection string. AccessDB only
 * holds a DBManager, and callers drive that manager in a fixed order: Open, CreateParameters, one
 * AddParameters per slot, one Execute call, then Close and Dispose. The parameter array built
 * beforehand is attached to the command only when an Execute call prepares it. Output values then
 * come back in the same SqlParameter objects.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

// ------------------PURPOSE------------------------------
//DATA ACCESS OVER THE dbLIMSConnString DATABASE
// -------------------------------------------------------
public class AccessDB
{
    /// <summary>
    /// Made together with the AccessDB, so every AccessDB owns its own manager, which has no
    /// connection until Open is called.
    /// </summary>
    public DBManager dbManager = new DBManager();
}

/// <summary>
/// One command at a time over System.Data.SqlClient. Each Open makes a new connection, so the same
/// object can be opened again after Close or Dispose. Output parameters are read from Parameters
/// after the call.
/// </summary>
public class DBManager : IDisposable
{
    /// <summary>
    /// Replaced by each Open, so Dispose only reaches the connection from the latest Open.
    /// </summary>
    SqlConnection connection;
    /// <summary>
    /// Holds the most recently prepared command so that Dispose can release it.
    /// </summary>
    SqlCommand command;
    /// <summary>
    /// Stays set after an Execute call, so output values can still be read from it afterwards.
    /// </summary>
    public SqlParameter[] Parameters;
    public SqlDataReader DataReader;

    public void Open()
    {
        // Closing first shuts any reader and the earlier connection before the field is replaced.
        Close();
        // The indexer gives null for a name that is not configured, so a missing entry throws
        // NullReferenceException here.
        connection = new SqlConnection(ConfigurationManager.ConnectionStrings["dbLIMSConnString"].ConnectionString);
        connection.Open();
    }

    public void CreateParameters(int count)
    {
        // Slots start null, so every index from 0 to count-1 needs its own AddParameters call.
        Parameters = new SqlParameter[count];
    }

    public void AddParameters(int index, string name, object value, ParameterDirection direction)
    {
        // An index past the array from CreateParameters throws IndexOutOfRangeException, and a
        // repeated index replaces the earlier parameter.
        Parameters[index] = new SqlParameter(name, value);
        Parameters[index].Direction = direction;
    }

    public void AddParameters(int index, string name, object value, ParameterDirection direction, int size)
    {
        // Size is applied after the base overload builds the parameter, which gives
        // variable-length outputs, such as the 150-character ones in Insert_AuditData, room for
        // the returned text.
        AddParameters(index, name, value, direction);
        Parameters[index].Size = size;
    }

    SqlCommand PrepareCommand(CommandType commandType, string commandText)
    {
        command = new SqlCommand(commandText, connection);
        command.CommandType = commandType;
        // Without a CreateParameters call, the command runs with no parameters.
        if (Parameters != null)
        {
            command.Parameters.AddRange(Parameters);
        }
        return command;
    }

    public int ExecuteNonQuery(CommandType commandType, string commandText)
    {
        return PrepareCommand(commandType, commandText).ExecuteNonQuery();
    }

    public object ExecuteScalar(CommandType commandType, string commandText)
    {
        return PrepareCommand(commandType, commandText).ExecuteScalar();
    }

    public DataSet ExecuteDataSet(CommandType commandType, string commandText)
    {
        DataSet ds = new DataSet();
        // Fill leaves an already open connection open, so the connection from Open stays usable
        // afterwards.
        new SqlDataAdapter(PrepareCommand(commandType, commandText)).Fill(ds);
        return ds;
    }

    public SqlDataReader ExecuteReader(CommandType commandType, string commandText)
    {
        // Kept in DataReader so that Close can shut it, since an open reader holds the connection.
        DataReader = PrepareCommand(commandType, commandText).ExecuteReader();
        return DataReader;
    }

    public void Close()
    {
        // The reader is closed before the connection it reads from.
        if (DataReader != null)
        {
            DataReader.Close();
            DataReader = null;
        }
        if (connection != null)
        {
            connection.Close();
        }
    }

    public void Dispose()
    {
        Close();
        // Runs after Close, so the objects it releases are already closed.
        if (command != null)
        {
            command.Dispose();
        }
        if (connection != null)
        {
            connection.Dispose();
        }
    }
}
