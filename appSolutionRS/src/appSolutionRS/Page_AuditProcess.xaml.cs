/*
 * Shows the audit log for the selected company from a chosen date onwards and saves it as an Excel
 * workbook. The constructor copies session values from Application.Current.Properties and loads
 * the client logo from the site URL. After the user picks a date, buAccept_Click queries
 * cynovo_AuditRSlog through cmDB_app, copies the rows into dt_Audit, builds the grid columns and
 * calls CreateExcel, which writes the same table to the shared folder. buEndCancel returns to the
 * main page, and gfOut closes the application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.IO;
using Ionic.Zip;                                  //NECESARIO PARA TRABAJAR CON zip
using System.Data;

using System.Data.Odbc;
using System.Data.SqlClient;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using IOPath = System.IO.Path;

namespace appSolutionRS
{
    /// <summary>
    /// Lógica de interacción para Page_AuditProcess.xaml
    /// </summary>
    /// 
    public partial class Page_AuditProcess : Page
    {
        #region propiedades
        /// <summary>
        /// Cant_Param counts the filled leading slots of Str_Param and Obj_Param. The arrays are
        /// filled pairwise by parameter name and value and handed to dba_DataSet_Param together.
        /// </summary>
        public int Cant_Param;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];

        public string strDB;
        public DataSet dsDB;

        /***************************************/
        public cmDB_app cmd; // Clase para conectarse a la base de datos
        public string connStr_root;
        public string acpSiteURL;
        public string acpConnStr;
        public string acpVersion;

        public string acpServer;
        public string acpSiteFTPuser;
        public string acpSiteFTPpassword;
        public string acpSiteFTPaddress;
        public string acpSiteFTPpath;
        public string acpLocalShareFolder;

        /// <summary>
        /// acpCompanyCodeSelected, not acpCompany, filters the audit query and names the Excel
        /// file.
        /// </summary>
        public string acpCompanyCodeSelected;
        public decimal acpCompany;
        public System.Data.DataTable dt_Audit;  //Datatable para Grilla ucdgv Usuario
        public bool Flag_ucdgv;             // indica que hay filas agregadas a la grilla para mostrar
        #endregion
        public Page_AuditProcess()
        {
            InitializeComponent();

            // A key that was never stored in Application.Current.Properties yields null. The
            // string casts pass that null through, and Convert.ToDecimal turns it into 0.
            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];
            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            acpVersion = (string)Application.Current.Properties["acpVersion"];

            //****************************
            //*ACCESO A WEBSITE PARA PNG-S
            //****************************
            BitmapImage objBitmap = new BitmapImage();
            objBitmap.BeginInit();
            // The file name is appended directly, so acpSiteURL needs its trailing slash. A
            // relative, null or empty value makes the Uri constructor throw, and the page is not
            // created.
            objBitmap.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            objBitmap.EndInit();
            ImageClient.Source = objBitmap;


            lbVersion.Content = acpVersion;

            acpServer = (string)Application.Current.Properties["acpServer"];
            acpSiteFTPuser = (string)Application.Current.Properties["acpSiteFTPuser"];
            acpSiteFTPpassword = (string)Application.Current.Properties["acpSiteFTPpassword"];
            acpSiteFTPaddress = (string)Application.Current.Properties["acpSiteFTPaddress"];
            acpSiteFTPpath = (string)Application.Current.Properties["acpSiteFTPpath"];
            acpLocalShareFolder = (string)Application.Current.Properties["acpLocalShareFolder"];

            acpCompany = Convert.ToDecimal(Application.Current.Properties["acpCompany"]);
            acpCompanyCodeSelected = (string)Application.Current.Properties["acpCompanyCodeSelected"];

            lbVersion.Content = acpVersion;

            // Runs last so the grid, the end button and both labels start hidden until a query has
            // been made.
            InitializeVariable();
        }

        private void InitializeVariable()
        {
            ucdgv.Visibility = Visibility.Hidden;
            buEndCancel.Visibility = Visibility.Hidden;
            lbErrorPeriodo.Visibility = Visibility.Hidden;
            lbFinalMsg.Visibility = Visibility.Hidden;
        }

        private void DateChanged(object sender, SelectionChangedEventArgs e)
        {
            lbErrorPeriodo.Visibility = Visibility.Hidden;
            // SelectedDate is nullable; when it is cleared, ToString gives "", which
            // buAccept_Click treats as no date chosen.
            tbDate.Text = Calendar1.SelectedDate.ToString();
            // Releases the mouse capture the calendar keeps after a selection, so the next click
            // reaches other controls such as buAccept.
            System.Windows.Input.Mouse.Capture(null);
        }

        private void buAccept_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The only check is on tbDate's text; the query below reads Calendar1.SelectedDate
            // directly.
            if (tbDate.Text == "")
            {
                lbErrorPeriodo.Visibility = Visibility.Visible;
                lbErrorPeriodo.Content = "Debe seleccionar una fecha desde";
                return;
            }

            lbErrorPeriodo.Visibility = Visibility.Hidden;
            Calendar1.Visibility = Visibility.Hidden;
            buAccept.Visibility = Visibility.Hidden;

            DateTime dateSelection;

            // The table and its four columns are created only once, and rows from later runs are
            // appended to it.
            if (dt_Audit == null)
            {
                // defining the audit data table

                dt_Audit = new System.Data.DataTable();

                DataColumn dc01 = new DataColumn("Fecha");
                dt_Audit.Columns.Add(dc01);

                DataColumn dc02 = new DataColumn("Usuario");
                dt_Audit.Columns.Add(dc02);

                DataColumn dc03 = new DataColumn("Proceso");
                dt_Audit.Columns.Add(dc03);

                DataColumn dc04 = new DataColumn("Función");
                dt_Audit.Columns.Add(dc04);
            }

            // .Date drops the time of day, so the query returns every record from midnight of the
            // chosen day onwards, newest first.
            dateSelection = Calendar1.SelectedDate.Value.Date;

            strDB = "SELECT * FROM cynovo_AuditRSlog WHERE auDateTime >= @auDateTime AND auCompany = @auCompany ORDER BY auDateTime DESC";
            cmd = new cmDB_app();
            Cant_Param = 2;
            {
                Str_Param[0] = "@auDateTime";
                Obj_Param[0] = dateSelection;

                Str_Param[1] = "@auCompany";
                // The company code string is converted to decimal, and a non-numeric code throws
                // FormatException here.
                Obj_Param[1] = Convert.ToDecimal(acpCompanyCodeSelected);
            }
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            // Copies each audit row into dt_Audit under the grid's column names: auDateTime to
            // Fecha, auUser to Usuario, auProcess to Proceso and auFunction to Función.
            foreach (DataRow dr_0 in dsDB.Tables[0].Rows)
            {
                DataRow drAudit = dt_Audit.NewRow();
                {
                    drAudit["Fecha"] = dr_0["auDateTime"];
                    drAudit["Usuario"] = dr_0["auUser"];
                    drAudit["Proceso"] = dr_0["auProcess"];
                    drAudit["Función"] = dr_0["auFunction"];
                }
                dt_Audit.Rows.Add(drAudit);
            }

            // Each column binds by name to a dt_Audit column, so these binding paths must match
            // the names given to the DataColumns above.
            DataGridTextColumn c01_Fecha = new DataGridTextColumn();
            c01_Fecha.Header = "Fecha";
            c01_Fecha.Binding = new Binding("Fecha");
            c01_Fecha.Width = 150;
            ucdgv.Columns.Add(c01_Fecha);

            DataGridTextColumn c01_Usuario = new DataGridTextColumn();
            c01_Usuario.Header = "Usuario";
            c01_Usuario.Binding = new Binding("Usuario");
            c01_Usuario.Width = 100;
            ucdgv.Columns.Add(c01_Usuario);

            DataGridTextColumn c01_Proceso = new DataGridTextColumn();
            c01_Proceso.Header = "Proceso";
            c01_Proceso.Binding = new Binding("Proceso");
            c01_Proceso.Width = 200;
            ucdgv.Columns.Add(c01_Proceso);

            DataGridTextColumn c01_Funcion = new DataGridTextColumn();
            c01_Funcion.Header = "Función";
            c01_Funcion.Binding = new Binding("Función");
            c01_Funcion.Width = 250;
            ucdgv.Columns.Add(c01_Funcion);

            ucdgv.DataContext = dt_Audit;
            ucdgv.Visibility = Visibility.Visible;

            buEndCancel.Visibility = Visibility.Visible;
            buAccept.Visibility = Visibility.Hidden;
            buProcessCancel.Visibility = Visibility.Hidden;

            // Runs after the grid is shown. Any Excel failure propagates out of this handler, and
            // lbFinalMsg then stays hidden.
            CreateExcel();

            lbFinalMsg.Visibility = Visibility.Visible;
            lbFinalMsg.Foreground = Brushes.Green;

        }

        /// <summary>
        /// Writes the grid's table to a workbook in the shared folder, named after the company and
        /// the date chosen: a header row with the column names, then one row per record.
        /// </summary>
        private void CreateExcel()
        {
            Excel.Application xlApp = new Excel.Application();
            Excel.Workbook xlWorkBook = xlApp.Workbooks.Add();
            Excel.Worksheet xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets[1];

            // Interop cells are 1-based: headers go to row 1 and table row i goes to row i + 2, so
            // the first record lands in row 2.
            for (int j = 0; j < dt_Audit.Columns.Count; j++)
            {
                xlWorkSheet.Cells[1, j + 1] = dt_Audit.Columns[j].ColumnName;
            }

            for (int i = 0; i < dt_Audit.Rows.Count; i++)
            {
                for (int j = 0; j < dt_Audit.Columns.Count; j++)
                {
                    xlWorkSheet.Cells[i + 2, j + 1] = dt_Audit.Rows[i][j].ToString();
                }
            }

            // The name follows AuditRS_<company code>_<yyyyMMdd>.xlsx, built from the calendar
            // date, so another run for the same company and day targets the same file.
            string fileExcel = IOPath.Combine(acpLocalShareFolder, "AuditRS_" + acpCompanyCodeSelected + "_" + Calendar1.SelectedDate.Value.ToString("yyyyMMdd") + ".xlsx");
            xlWorkBook.SaveAs(fileExcel);
            xlWorkBook.Close();
            xlApp.Quit();

            // Releases the COM wrappers innermost first, after Quit, so this code holds no
            // remaining references to the Excel objects.
            releaseObject(xlWorkSheet);
            releaseObject(xlWorkBook);
            releaseObject(xlApp);
        }

        /// <summary>
        /// Releases one COM wrapper. A failure is shown as a warning rather than thrown, and
        /// GC.Collect runs in both cases.
        /// </summary>
        private void releaseObject(object obj)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                obj = null;
                MessageBox.Show("Exception Occured while releasing object. " + ex.ToString(), "Control de Proceso CynoVo RS", MessageBoxButton.OK, MessageBoxImage.Warning);

            }
            finally
            {
                GC.Collect();
            }
        }

        #region ManejoPanelesLateral
        public void gfOut(object sender, RoutedEventArgs e)
        {
           // Ends the whole WPF application, not just this page.
           System.Windows.Application.Current.Shutdown();
        }
        #endregion ManejoPanelesLateral

        private void buEndCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation container, so
            // this handler depends on the page being shown in one.
            Uri myUri = new Uri("Page_Principal.xaml", UriKind.Relative);
            NavigationService.Navigate(myUri);
        }

    }
}
