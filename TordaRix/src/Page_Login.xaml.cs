/*
 * Handles the login button. It looks up the typed user with one parameterised query and checks the
 * typed password against the stored Clave through LogicaDeNegocio.PasswordUtil.ValidatePass. On
 * success it fills Application.Current.Properties with the configured settings and the user's
 * company data, then navigates on. The public fields carry the query text, its parameters and its
 * result between the steps of that one handler. A user whose Comportamiento is ADMIN-RS goes to
 * Page_TakeCompany to choose a company. Every other user gets acpCuitSelEmp derived from the login
 * name and goes straight to Page_Principal.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace TordaRix
{
    /// <summary>
    /// Lógica de interacción para Page_Login.xaml
    /// </summary>
    public partial class Page_Login : Page
    {
        /// <summary>
        /// The user's row with the name of the user's company.
        /// </summary>
        public const string SqlUser = "SELECT A.Nombre, A.Clave, A.idEmpresa, A.Comportamiento, B.Nombre AS Empresa " +
                                      "FROM secUsuarios A JOIN secEmpresa B ON B.idEmpresa = A.idEmpresa " +
                                      "WHERE A.idUser = @idUser";

        /// <summary>
        /// Number of filled entries in Str_Param and Obj_Param, passed to dba_DataSet_Param with
        /// them; the login query sets it to 1.
        /// </summary>
        public int Cant_Param;
        public string strDB;
        public DataSet dsDB;
        /// <summary>
        /// Sixty slots for parameter names, paired by index with Obj_Param; the login query fills
        /// only slot 0.
        /// </summary>
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public cmDB_app cmd;

        public string acpConnStr;

        public Page_Login()
        {
            InitializeComponent();
        }

        private void buLogin_Click(object sender, RoutedEventArgs e)
        {
            lbLoginError.Content = "";
            acpConnStr = ConfigurationManager.AppSettings["acpConnStr"];

            strDB = SqlUser;
            cmd = new cmDB_app();
            Cant_Param = 1;
            // The typed login name is the @idUser value, so the lookup matches secUsuarios.idUser,
            // not the user's Nombre.
            Str_Param[0] = "@idUser"; Obj_Param[0] = txtUser.Text;
            try
            {
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            }
            catch (System.Exception ex)
            {
                // Any exception from the query ends the click here with a message box; the error
                // label stays empty and no session value is written.
                MessageBox.Show("No se pudo acceder a la base de datos. " + ex.Message
                              , "Control de Proceso CynoVo RS"
                              , MessageBoxButton.OK
                              , MessageBoxImage.Hand);
                return;
            }

            // When cmd.Cant is 0, the || stops before Rows[0] is read; otherwise the typed
            // password is checked against the Clave of the first row.
            if (cmd.Cant == 0 || !LogicaDeNegocio.PasswordUtil.ValidatePass(pbPassword.Password, dsDB.Tables[0].Rows[0]["Clave"].ToString()))
            {
                // The same message covers an unknown user and a wrong password.
                lbLoginError.Content = "Usuario o contraseña incorrectos";
                return;
            }

            DataRow row = dsDB.Tables[0].Rows[0];
            // Every page reads the session in its constructor, so it is stored before any page is built.
            Application.Current.Properties["acpConnStr"]             = acpConnStr;
            Application.Current.Properties["acpconnStr_root"]        = ConfigurationManager.AppSettings["acpconnStr_root"];
            // The database name is the Initial Catalog (or Database) value of the connection
            // string: "Data Source=srv;Initial Catalog=db1" gives "db1".
            Application.Current.Properties["acpDataBase"]            = new SqlConnectionStringBuilder(acpConnStr).InitialCatalog;
            Application.Current.Properties["acpSiteURL"]             = ConfigurationManager.AppSettings["acpSiteURL"];
            Application.Current.Properties["acpVersion"]             = ConfigurationManager.AppSettings["acpVersion"];
            Application.Current.Properties["acpLocalShareFolder"]    = ConfigurationManager.AppSettings["acpLocalShareFolder"];
            // Path.Combine puts the program's folder in front unless the setting is already
            // rooted: "data" becomes BaseDirectory plus "data", while "C:\data" is kept as it is.
            Application.Current.Properties["acpDataLocalHelper"]     = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["acpDataLocalHelper"]);
            Application.Current.Properties["acpLoginName"]           = txtUser.Text;
            Application.Current.Properties["acpLoginUserName"]       = row["Nombre"].ToString();
            // The same idEmpresa is stored twice: as an int under acpCompany and as text under
            // acpCompanyCodeSelected.
            Application.Current.Properties["acpCompany"]             = Convert.ToInt32(row["idEmpresa"]);
            Application.Current.Properties["acpCompanyCodeSelected"] = row["idEmpresa"].ToString();
            Application.Current.Properties["acpCompanyNameSelected"] = row["Empresa"].ToString();
            Application.Current.Properties["acpBehaivor"]            = row["Comportamiento"].ToString();
            // A new login may choose the company again.
            ApplicationContext.CompanyDefined = false;

            // This is an exact, case-sensitive comparison; any other value, including an empty
            // one, takes the non-admin branch.
            if (row["Comportamiento"].ToString() == "ADMIN-RS")
            {
                NavigationService.Navigate(new Page_TakeCompany());
            }
            else
            {
                // Non-admin users skip the company picker, so the value this page would otherwise
                // choose is derived here from the login name.
                Application.Current.Properties["acpCuitSelEmp"] = Page_TakeCompany.LongUserID(txtUser.Text);
                NavigationService.Navigate(new Page_Principal());
            }
        }
    }
}
