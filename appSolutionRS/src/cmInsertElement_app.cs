/*
 * Inserts one row into a table whose columns are discovered at run time. Insert_Element gets the
 * INSERT text from cmStrInsert_app. It then reads the table's column list again to name one
 * parameter per column, pairs those names with set_Values by position, and runs the statement
 * through cmDB_app.
 */
using System;
using System.Data;

public class cmInsertElement_app
{

    public string[] Str_Param = new string[60];
    public object[] Obj_Param = new object[60];

    public int Cant_Param;
    public string strDB;
    public cmDB_app cmd;

    public void Insert_Element(string ConnStr, object[] set_Values, string TableName, int Cant_Element)
    {

        cmStrInsert_app cmStrInsert = new cmStrInsert_app();

        strDB = cmStrInsert.strInsert(ConnStr, TableName);

        // This query lists every user column in column_id order. It does not filter out the
        // identity, computed and type 189 columns that the INSERT built by strInsert leaves out.
        String strSelect = "SELECT [Table Name] = OBJECT_NAME(c.object_id), " +
                                           "[Column Name] = c.name, " +
                                           "[Description] = ex.value, " +
                                           "[tipoDato] = c.system_type_id " +
                                           "FROM sys.columns c LEFT OUTER JOIN sys.extended_properties ex " +
                                           "ON ex.major_id = c.object_id AND ex.minor_id = c.column_id AND ex.name = 'MS_Description' " +
                                           "WHERE OBJECTPROPERTY(c.object_id, 'IsMsShipped')=0 " +
                                           "AND OBJECT_NAME(c.object_id) = @TableName " +
                                           "ORDER BY OBJECT_NAME(c.object_id), c.column_id";

        cmd = new cmDB_app();
        Cant_Param = 1;
        Str_Param[0] = "@TableName";
        Obj_Param[0] = TableName;

        DataSet dsFields = cmd.dba_DataSet_Param(ConnStr, strSelect, Cant_Param, Str_Param, Obj_Param);

        // Slot k gets the parameter name of the k-th listed column and set_Values[k]. A table with
        // more than 60 columns, or a set_Values array shorter than the column list, makes the
        // indexing throw.
        for (int k = 0; k < dsFields.Tables[0].Rows.Count; k++)
        {
            Str_Param[k] = cmStrInsert_app.ParameterName(dsFields.Tables[0].Rows[k]["Column Name"].ToString());
            Obj_Param[k] = set_Values[k];
        }

        // Cant_Element alone decides how many of the filled pairs are bound. A parameter used in
        // the INSERT but not among the first Cant_Element pairs makes SQL Server reject the
        // statement.
        Cant_Param = Cant_Element;

        try
        {
            cmd.dba_NonQuery_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
        }
        catch(Exception)
        {
            // A bare throw rethrows with the original stack trace intact.
            throw;
        }
    }


}
