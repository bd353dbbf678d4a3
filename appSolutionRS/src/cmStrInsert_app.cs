/*
 * Builds a parameterized INSERT statement for a table from SQL Server's catalog views. strInsert
 * queries sys.columns for the table's user columns, leaving out identity, computed and system type
 * id 189 columns. It writes one bracket-quoted column name and one @-parameter per row, in
 * column_id order. ParameterName derives the parameter names, and cmInsertElement_app uses the
 * same function when binding values.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;

public class cmStrInsert_app
{

    public string[] Str_Param = new string[60];
    public object[] Obj_Param = new object[60];

    public int Cant_Param;
    public string strDB;
    public DataSet dsDB;
    public cmDB_app cmd;               

    public string strInsert(string ConnStr, string TableName)
    {

        // The table name is bound as @TableName rather than concatenated. The result keeps
        // column_id order, which is the order of both the column list and the VALUES list.
        strDB = "SELECT [Table Name] = OBJECT_NAME(c.object_id), " +
                                           "[Column Name] = c.name, " +
                                           "[Description] = ex.value, " +
                                           "[tipoDato] = c.system_type_id " +
                                           "FROM sys.columns c LEFT OUTER JOIN sys.extended_properties ex " +
                                           "ON ex.major_id = c.object_id AND ex.minor_id = c.column_id AND ex.name = 'MS_Description' " +
                                           "WHERE OBJECTPROPERTY(c.object_id, 'IsMsShipped')=0 " +
                                           "AND OBJECT_NAME(c.object_id) = @TableName " +
                                           "AND c.is_identity = 0 AND c.is_computed = 0 AND c.system_type_id <> 189 " +
                                           "ORDER BY OBJECT_NAME(c.object_id), c.column_id";

        cmd = new cmDB_app();
        Cant_Param = 1;
        Str_Param[0] = "@TableName";
        Obj_Param[0] = TableName;
        dsDB = cmd.dba_DataSet_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

        DataTable dtFields = dsDB.Tables[0];

        // cantFields is the last row index. For zero rows it is −1, the loops do not run, and the
        // text becomes "INSERT INTO [T] () VALUES ()".
        int cantFields = dtFields.Rows.Count - 1;
        StringBuilder sqlInsert = new StringBuilder();

        // Doubling "]" escapes it inside bracket-quoted identifiers, so a name such as a]b becomes
        // [a]]b].
        sqlInsert.Append("INSERT INTO [" + TableName.Replace("]", "]]") + "] (");

        for (int k = 0; k <= cantFields; k++)
        {
            // Every column but the last gets a trailing ", " separator.
            if (k < cantFields)
            {
                sqlInsert.Append("[" + dtFields.Rows[k]["Column Name"].ToString().Replace("]", "]]") + "], ");
            }
            else
            {
                sqlInsert.Append("[" + dtFields.Rows[k]["Column Name"].ToString().Replace("]", "]]") + "]");
            }
        }

        sqlInsert.Append(") VALUES (");

        for (int k = 0; k <= cantFields; k++)
        {
            if (k < cantFields)
            {
                sqlInsert.Append(ParameterName(dtFields.Rows[k]["Column Name"].ToString()) + ", ");
            }
            else
            {
                sqlInsert.Append(ParameterName(dtFields.Rows[k]["Column Name"].ToString()));
            }
        }

        // Example for table "Order Items" with columns "Item Code" and "Qty": INSERT INTO [Order
        // Items] ([Item Code], [Qty]) VALUES (@Item_Code, @Qty).
        sqlInsert.Append(")");

        return sqlInsert.ToString();

    }

    /// <summary>
    /// The parameter that stands for a column in the generated INSERT: characters not allowed in a
    /// parameter name, such as spaces, become underscores.
    /// </summary>
    public static string ParameterName(string columnName)
    {
        // \W matches any character that is not a letter, digit or underscore, so "Precio/Unidad"
        // becomes "@Precio_Unidad".
        return "@" + Regex.Replace(columnName, @"\W", "_");
    }
}
