/*
 * Runs cmDB_app, cmStrInsert_app, cmInsertElement_app and the Page_Login user query against a live
 * SQL Server database. The tests share that database and write to it without cleaning up, so they
 * hold only on one freshly built from the schema: the audit count of 1 and the CREATE TABLE would
 * both fail on a second run.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;

/// <summary>Against the SQL Server stand-in that tests/run.sh starts with sql/schema.sql.</summary>
public class DatabaseTests
{
    private const string ConnStr = "Data Source=127.0.0.1,14330;Initial Catalog=TordaRix;User ID=sa;Password=TordaRix;Encrypt=False";

    [Fact]
    public void cmDB_app_InsertsThenReadsBackWithParameters()
    {
        var cmd = new cmDB_app();
        var when = new DateTime(2024, 3, 5, 14, 30, 15);

        // The count argument equals the length of the name and value arrays, and names and values
        // are paired by position.
        cmd.dba_NonQuery_Param(ConnStr, "INSERT INTO cynovo_AuditRSlog (auDateTime, auCompany, auUser, auProcess, auFunction) VALUES (@auDateTime, @auCompany, @auUser, @auProcess, @auFunction)",
                               5, new[] { "@auDateTime", "@auCompany", "@auUser", "@auProcess", "@auFunction" },
                               new object[] { when, 41, "20123456789", "Separar", "Renombrar" });
        // The lower bound is midnight of the same day, so the row stamped 14:30:15 matches; the
        // company goes in as decimal 41m here but as int 41 in the insert and the count, and all
        // three reach the same row.
        DataSet ds = cmd.dba_DataSet_Param(ConnStr, "SELECT * FROM cynovo_AuditRSlog WHERE auDateTime >= @auDateTime AND auCompany = @auCompany ORDER BY auDateTime DESC",
                                           2, new[] { "@auDateTime", "@auCompany" }, new object[] { new DateTime(2024, 3, 5), 41m });
        object count = cmd.dba_Escalar_Param(ConnStr, "SELECT COUNT(*) FROM cynovo_AuditRSlog WHERE auUser = @auUser AND auCompany = @auCompany",
                                             2, new[] { "@auUser", "@auCompany" }, new object[] { "20123456789", 41 });

        Assert.Equal(1, cmd.Cant);
        // The value read back equals the DateTime to the second, so the column keeps the 15
        // seconds.
        Assert.Equal(when, ds.Tables[0].Rows[0]["auDateTime"]);
        Assert.Equal("Renombrar", ds.Tables[0].Rows[0]["auFunction"]);
        Assert.Equal(1, Convert.ToInt32(count));
    }

    [Fact]
    public void cmDB_app_MissingTable_ThrowsSqlException()
    {
        Assert.Throws<SqlException>(() => new cmDB_app().dba_DataSet_Param(ConnStr, "SELECT * FROM noExiste WHERE id = @id", 1, new[] { "@id" }, new object[] { 1 }));
    }

    [Fact]
    public void strInsert_NamesTheTableColumnsInOrder()
    {
        // The columns come from the table itself, in declared order, each bracketed and paired
        // with an @ parameter of the same name; case is ignored in the comparison.
        string sql = new cmStrInsert_app().strInsert(ConnStr, "secParam");

        Assert.Equal("INSERT INTO [secParam] ([idEmpresa], [idParam], [idOrden], [Numerico], [Texto]) VALUES (@idEmpresa, @idParam, @idOrden, @Numerico, @Texto)",
                     sql, ignoreCase: true);
    }

    [Fact]
    public void Insert_Element_StoresTheRow()
    {
        new cmInsertElement_app().Insert_Element(ConnStr, new object[] { 42, 906, 3, 2.5m, "Secuencia tres" }, "secParam", 5);

        // idEmpresa is passed as the string "42" and still finds the row stored from the int 42.
        DataSet ds = new cmDB_app().dba_DataSet_Param(ConnStr, "SELECT Numerico, Texto FROM secParam WHERE idEmpresa = @idEmpresa AND idParam = @idParam",
                                                      2, new[] { "@idEmpresa", "@idParam" }, new object[] { "42", 906 });
        Assert.Equal(2.5m, ds.Tables[0].Rows[0]["Numerico"]);
        Assert.Equal("Secuencia tres", ds.Tables[0].Rows[0]["Texto"]);
        // A value that cannot become the idEmpresa column's type makes the server raise a
        // SqlException, which Insert_Element lets through.
        Assert.Throws<SqlException>(() => new cmInsertElement_app().Insert_Element(ConnStr, new object[] { "cuarenta", 906, 4, 1m, "Mal" }, "secParam", 5));
    }

    [Fact]
    public void Insert_Element_LeavesOutTheIdentity_AndQuotesTheColumnNames()
    {
        var cmd = new cmDB_app();
        // Both column names need brackets, one holding a space and one a reserved word, and id is
        // an identity starting at 1.
        cmd.dba_NonQuery_Param(ConnStr, "CREATE TABLE pruebaAlta (id int IDENTITY(1,1) NOT NULL, [Fecha Alta] datetime NULL, [order] int NULL)", 0, new string[0], new object[0]);

        new cmInsertElement_app().Insert_Element(ConnStr, new object[] { 0, new DateTime(2024, 3, 5), 7 }, "pruebaAlta", 3);

        DataSet ds = cmd.dba_DataSet_Param(ConnStr, "SELECT id, [Fecha Alta] FROM pruebaAlta WHERE [order] = @order", 1, new[] { "@order" }, new object[] { 7 });
        // The 0 given first, for id, was not stored: the row got the identity value 1.
        Assert.Equal(1, ds.Tables[0].Rows[0]["id"]);
        Assert.Equal(new DateTime(2024, 3, 5), ds.Tables[0].Rows[0]["Fecha Alta"]);
    }

    [Fact]
    public void Login_FindsTheFirstUserAndItsPassword()
    {
        var cmd = new cmDB_app();
        DataSet ds = cmd.dba_DataSet_Param(ConnStr, TordaRix.Page_Login.SqlUser, 1, new[] { "@idUser" }, new object[] { "20123456789" });

        Assert.Equal(1, cmd.Cant);
        Assert.Equal("ADMIN-RS", ds.Tables[0].Rows[0]["Comportamiento"]);
        Assert.Equal("Empresa Inicial", ds.Tables[0].Rows[0]["Empresa"]);
        // Clave holds a hash, which ValidatePass checks against the plain password.
        Assert.True(LogicaDeNegocio.PasswordUtil.ValidatePass("Torda2026", ds.Tables[0].Rows[0]["Clave"].ToString()));
    }
}
