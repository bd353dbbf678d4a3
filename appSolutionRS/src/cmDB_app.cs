/*
 * Thin SQL Server helpers used across the program. Each method opens its own connection, binds the
 * first Cant_Param name/value pairs from two parallel arrays as SqlParameters and runs the
 * command. The using block disposes the connection even when the command throws. No exception is
 * caught here, so database errors surface at the caller.
 */
using System;
using System.Data.SqlClient;
using System.Data;

public class cmDB_app
{
    /// <summary>
    /// Row count of the first table from the most recent dba_DataSet_Param call on this instance.
    /// </summary>
    public int Cant;

    public object dba_Escalar_Param(String ConnStr, String StrSql, Int32 Cant_Param,
                                    string[] Str_Param, Object[] Obj_Param)
    {
        using (SqlConnection connection = new SqlConnection(ConnStr))
        {
            connection.Open();
            SqlCommand command = new SqlCommand(StrSql, connection);

            // Cant_Param, not the array length, decides how many pairs are bound; it must not
            // exceed either array's length.
            for (int k = 0; k < Cant_Param; k++)
            {
                command.Parameters.Add(new SqlParameter(Str_Param[k], Obj_Param[k]));
            }

            // ExecuteScalar yields the first column of the first row, or null when the query
            // returns no rows.
            object dr = command.ExecuteScalar();
            connection.Close();
            return dr;

        }


    }

    public void dba_NonQuery_Param(String ConnStr, String StrSql, Int32 Cant_Param,
                                    string[] Str_Param, Object[] Obj_Param)
    {
        using (SqlConnection connection = new SqlConnection(ConnStr))
        {
            connection.Open();
            SqlCommand command = new SqlCommand(StrSql, connection);

            for (int k = 0; k < Cant_Param; k++)
            {
                command.Parameters.Add(new SqlParameter(Str_Param[k], Obj_Param[k]));
            }

            command.ExecuteNonQuery();
            connection.Close();
        }
    }    

    public DataSet dba_DataSet_Param(String ConnStr, String StrSql, Int32 Cant_Param,
                                    string[] Str_Param, Object[] Obj_Param)
    {
        using (SqlConnection connection = new SqlConnection(ConnStr))
        {
            connection.Open();
            SqlCommand command = new SqlCommand(StrSql, connection);

            for (int k = 0; k < Cant_Param; k++)
            {
                command.Parameters.Add(new SqlParameter(Str_Param[k], Obj_Param[k]));
            }

            SqlDataAdapter dataAdapter = new SqlDataAdapter(command);

            DataSet ds = new DataSet();

            // Fill opens no new connection here because the command's connection is already open.
            dataAdapter.Fill(ds);
            connection.Close();
            // Reading Tables[0] assumes the statement returned at least one result set.
            this.Cant = ds.Tables[0].Rows.Count;
            return ds;
        } 

    }

}
