/*
 * Main menu page shown after a company is chosen. Its constructor reads the session values that
 * earlier pages left in Application.Current.Properties, fills the header labels and the company
 * logo, and shows the latest signature period for the selected company's CUIT from
 * cynovo_PayCheck. A menu click (gfEvent) looks up the option in the table that
 * MainWindowViewModel builds from the user's role. It then splits that option's Procedimiento into
 * a DLL, a page type and an optional argument, loads the page from the local helper folder by
 * reflection, and navigates to it. MainWindowViewModel also groups those options into ListItem
 * headers holding ApplicationListItem entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TordaRix
{
    /// <summary>
    /// Lógica de interacción para Page_Principal.xaml
    /// </summary>
    public partial class Page_Principal : Page
    {
        /// <summary>
        /// Shared query plumbing: Cant_Param tells cmDB_app how many leading slots of
        /// Str_Param/Obj_Param hold parameter names and values. Each query refills slots from index
        /// 0, so a query must set all of its slots before its call.
        /// </summary>
        public int    Cant_Param;
        public string strDB;
        public DataSet dsDB;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public cmDB_app cmd;
        
        public string      connStr_root;
        public string      acpconnStr_root;
        public string      wRole;
        public int         acpCompany;
        public string      acpCompanyCodeSelected;
        public string      acpCompanyNameSelected;
        public string      pSiteFTPaddress;
        public string      pSiteFTPpath;
        public string     pSiteFTPuser;
        public string      pSiteFTPpassword;
        public string      acpSiteURL;
        public string      acpConnStr;
        public string      acpVersion;
        public string      acpMDATA;
        /// <summary>
        /// Folder from which gfEvent loads menu DLLs.
        /// </summary>
        public string      acpDataLocalHelper;
        public string[]    dllsEnabled = new string[50];
        public DataTable   dt_dlls;
        public DataTable   dt_Functions;
        public DataTable   dt_Func;
        public Page        FuncPage;
        public string      UserCPY;
        public bool        CompanyOK;
        /// <summary>
        /// Selected company's CUIT as a string, converted to decimal for the paycheck query.
        /// </summary>
        public string      acpCuitSelEmp;
        public string      acpLocalShareFolder;

        public Page_Principal()
        {
            InitializeComponent();

            // Sized to the desktop work area, which excludes the taskbar.
            WindowHeight = SystemParameters.WorkArea.Height;
            WindowWidth  = SystemParameters.WorkArea.Width ;

            // A missing property converts to 0, which gives the LogoE000000 name.
            acpCompany = Convert.ToInt32(Application.Current.Properties["acpCompany"]);

            lbLoginName.Content     = (string)Application.Current.Properties["acpLoginName"     ];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName" ];
            lbdbAccess.Content      = (string)Application.Current.Properties["acpDataBase"      ];
            acpSiteURL              = (string)Application.Current.Properties["acpSiteURL"      ];
            acpVersion              = (string)Application.Current.Properties["acpVersion" ];
            BitmapImage bi3         = new BitmapImage();

            try
            {
                bi3.BeginInit();
                // Company number is zero-padded to six digits, e.g. 42 gives
                // ".../Contexto/Images/LogoE000042.png".
                bi3.UriSource = new Uri(acpSiteURL + "/Contexto/Images/LogoE" + acpCompany.ToString().PadLeft(6, '0') + ".png", UriKind.Absolute);
                bi3.EndInit();
                ImageClient.Source = bi3;
            }
            catch (System.Exception)
            {
                // If building the company image throws, the shared LogoE000000.png is shown
                // instead.
                bi3 = new BitmapImage();
                bi3.BeginInit();
                bi3.UriSource = new Uri(acpSiteURL + "/Contexto/Images/LogoE000000.png", UriKind.Absolute);
                bi3.EndInit();
                ImageClient.Source = bi3;
            }

            lbVersion.Content = acpVersion;
            acpDataLocalHelper         = (string)Application.Current.Properties["acpDataLocalHelper"];
            acpCompany                 = Convert.ToInt32(Application.Current.Properties["acpCompany"                ]);
            // Code, name and CUIT are stored by the company-selection page before it navigates
            // here.
            acpCompanyCodeSelected     =        (string)Application.Current.Properties["acpCompanyCodeSelected"    ];
            acpCompanyNameSelected     =        (string)Application.Current.Properties["acpCompanyNameSelected"    ];
            acpCuitSelEmp              =        (string)Application.Current.Properties["acpCuitSelEmp"             ];
            lbCoWorkingCode.Content = acpCompanyCodeSelected;
            lbCoWorkingName.Content = acpCompanyNameSelected;
            acpLocalShareFolder        =        (string)Application.Current.Properties["acpLocalShareFolder"       ];
            acpConnStr                 =        (string)Application.Current.Properties["acpConnStr"                ];
            acpconnStr_root            =        (string)Application.Current.Properties["acpconnStr_root"           ];

            //
            // Se intenta emitir el aviso de que se abre un período de firma conjunta
            //
            try
            {
                // Errors anywhere in this block, such as a non-numeric CUIT or company code or a
                // failed query, only show the warning below and leave lbTimeOpen as it was.
                DataTable dt = new DataTable();
                //
                // Se determinaen los registros que tengan firma pendiente
                //
                strDB = "select reType, CAST(substring(cast(reDate as varchar(6)), 5, 2) + ' / ' + substring(cast(reDate as varchar(6)), 0, 5) AS varchar(9)) as DateFormat, reSequence, reSigned " +
                        "FROM cynovo_PayCheck " +
                        "WHERE reCompany = @reCompany" +
                        "  AND reNroCuit = @reNroCuit" +
                        "  AND reDate BETWEEN @wFrom AND @wUntil" +
                        " ORDER BY reDate";
                cmd = new cmDB_app();
                Cant_Param      = 4;
                Str_Param[0]    = "@reNroCuit";     Obj_Param[0] = Convert.ToDecimal(acpCuitSelEmp);
                // The yyyymm bounds 201001 to 207012 admit every period from January 2010 to
                // December 2070.
                Str_Param[1]    = "@wFrom";         Obj_Param[1] = 201001;
                Str_Param[2]    = "@wUntil";        Obj_Param[2] = 207012;
                Str_Param[3]    = "@reCompany";     Obj_Param[3] = Convert.ToInt32(acpCompanyCodeSelected);
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                //
                // Registros con firma pendiente
                //
                DataRow[] dRows = dsDB.Tables[0].Select("reSigned = 'N'");
                bool exito = false;
                if (dRows.Count() > 0)
                {
                    foreach (DataRow row in dRows)
                    {
                        //
                        // De los reingresos y los pendientes tomar el Mes - Año
                        //
                        if (row["reType"].ToString() == "L" & row["reSigned"].ToString() == "N")
                        {
                            exito = true;
                            //
                            // Tomar el período en firma mostrado como Mes - Año
                            //
                            string wDATE = row["DateFormat"].ToString();
                            string wSEQUE = row["reSequence"].ToString();
                            // Parameter 906, keyed by company and sequence, supplies the note text
                            // appended after the sequence number.
                            strDB = "SELECT Texto FROM secParam WHERE idEmpresa = @idEmpresa AND idParam = @idParam AND idOrden = @idOrden ORDER BY Texto";
                            cmd = new cmDB_app();
                            Cant_Param = 3;
                            Str_Param[0] = "@idEmpresa"; Obj_Param[0] = acpCompanyCodeSelected;
                            Str_Param[1] = "@idParam"; Obj_Param[1] = 906;
                            Str_Param[2] = "@idOrden"; Obj_Param[2] = wSEQUE;
                            var escalar = cmd.dba_Escalar_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                            string wNOTE = (string)escalar;
                            lbTimeOpen.Content = "Mes y Año: " + wDATE + "    Secuencia: " + wSEQUE + " - " + wNOTE;
                        }
                    }
                }
                // No pending type "L" row was found, so the period label reads "Sin datos".
                if (!exito)
                {
                    lbTimeOpen.Content = "Sin datos";
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Problemas para informar el período. " + ex.Message
                              , "Control de Proceso CynoVo RS"
                              , MessageBoxButton.OK
                              , MessageBoxImage.Warning);
            }
        }

        private void InitializeVariable()
        {
        }

        /// <summary>
        /// sender must be a TextBlock whose ToolTip holds the numeric idOpcion; the cast and
        /// conversion fail otherwise.
        /// </summary>
        public void gfEvent(object sender, RoutedEventArgs e)
        {
            //
            // Abrir la opción seleccionada en el grid izquierdo
            //
            bool blnPage = false;
            Type t = null;
            int opcion = Convert.ToInt32(((TextBlock)sender).ToolTip);
            // A fresh view model re-runs both role queries on every click to get the option table.
            MainWindowViewModel saveFunctions = new MainWindowViewModel();
            dt_Func = saveFunctions.dt_Functions;
            // Procedimiento has the form "Dll#Page[#Arg]", e.g. "Mod#PageX#P" gives DLL Mod, type
            // Mod.PageX and constructor argument "P". This lookup runs before the try, so an
            // unknown id or a value without '#' throws out of the handler.
            string[] wParam = dt_Func.Select("idOpcion = " + opcion)[0]["Procedimiento"].ToString().Split('#');
            string procedureDLL = wParam[0];
            string pageName = wParam[1];
            string wPreview = "";
            if (wParam.Length > 2)
            {
                if (wParam[2] != null)
                {
                    wPreview = wParam[2];
                }
            }
            try
            {
                // The DLL is loaded from acpDataLocalHelper\<Dll>.dll.
                var assembly = Assembly.LoadFrom(acpDataLocalHelper + @"\" + procedureDLL + ".dll");
                // A type that is not found gives null, so blnPage stays false and the "not
                // implemented" message follows.
                t = assembly.GetType(procedureDLL + "." + pageName);
                if (t != null)
                {
                    string wParamUniv = "";
                    // Parameter 905 holds a country code. Only its first row is read, and any
                    // failure falls back to "AR".
                    strDB = "SELECT Texto FROM secParam WHERE idParam = @idParam";
                    cmd = new cmDB_app();
                    Cant_Param = 1;
                    Str_Param[0] = "@idParam";
                    Obj_Param[0] = 905;
                    try
                    {
                        dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                        wParamUniv = dsDB.Tables[0].Rows[0]["Texto"].ToString();
                    }
                    catch (Exception)
                    {
                        //
                        // Si se produce un problema queda el país Argentina '{ "AR" }'
                        //
                        wParamUniv = "AR";
                    }
                    // Only "PY" changes ZEROSLEFT here, to "Y"; other codes keep the value
                    // LongUserID last stored.
                    if (wParamUniv == "PY") Application.Current.Properties["ZEROSLEFT"] = "Y";
                    // Set before the page is created, so a failing constructor shows only the DLL
                    // error box, not the "not implemented" one as well.
                    blnPage = true;
                    if (wPreview == "")
                    {
                        // The loaded type must derive from Page and have a public parameterless
                        // constructor, or one taking a single string when a third segment was
                        // given.
                        FuncPage = (Page)Activator.CreateInstance(t);
                    }
                    else
                    {
                        FuncPage = (Page)Activator.CreateInstance(t, new object[] { wPreview });
                    }
                    // NavigationService is the host frame's service; the handler depends on the
                    // page being hosted in one.
                    NavigationService.Navigate(FuncPage);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("ERROR en apertura de DLL. " + ex.Message
                              , "Control de Proceso CynoVo RS"
                              , MessageBoxButton.OK
                              , MessageBoxImage.Hand);
            }
            if (!blnPage)
            {
                MessageBox.Show("La función solicitada no está implementada"
                              , "Control de Proceso CynoVo RS"
                              , MessageBoxButton.OK
                              , MessageBoxImage.Exclamation);
            }
        }
        public void gfOut(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this page.
            Application.Current.Shutdown();
        }
        public void gfUserChange(object sender, RoutedEventArgs e)
        {
            // Returns to login so another user can sign in.
            Uri nuri = new Uri("Page_Login.xaml", UriKind.Relative);
            NavigationService.Navigate(nuri);
        }

    }
    /// <summary>
    /// One selectable menu entry: its option id, the id of its parent header, its display name and
    /// its Procedimiento string.
    /// </summary>
    public class ApplicationListItem
    {
        public ApplicationListItem(int option, int superior, string name, string process)
        {
            Option = option;
            Superior = superior;
            Name = name;
            Process = process;
        }

        public int Option { get; set; }
        public int Superior { get; set; }
        public string Name { get; set; }
        public string Process { get; set; }
    }

    /// <summary>
    /// One menu group: the header's name and the entries that belong to it.
    /// </summary>
    public class ListItem
    {
        public ListItem(string title)
        {
            this.Title = title;
        }

        public string Title { get; set; }

        /// <summary>
        /// Initialised here so AddListItem works on a new group without a null check.
        /// </summary>
        public List<ApplicationListItem> ListItems { get; set; } = new List<ApplicationListItem>();

        public void AddListItem(ApplicationListItem listItem)
        {
            this.ListItems.Add(listItem);
        }
    }

    /// <summary>
    /// Loads the current user's role and builds dt_Functions and the grouped Items from the options
    /// granted to that role.
    /// </summary>
    public class MainWindowViewModel
    {
        public int Cant_Param;
        public string strDB;
        public DataSet dsDB;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public cmDB_app cmd;
        public string acpConnStr;
        public DataTable dt_Functions;

        /// <summary>
        /// Throws if the login user has no role row; with several roles only the first is used.
        /// </summary>
        public MainWindowViewModel()
        {
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            ListItem li = new ListItem("");

            string wUser = (string)Application.Current.Properties["acpLoginName"];

            strDB = "SELECT Rol FROM secRoles A JOIN secRolUsr B ON B.idRoles = A.idRoles WHERE B.idUser = @idUser";
            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@idUser"; Obj_Param[0] = wUser;
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            string wRole = dsDB.Tables[0].Rows[0]["Rol"].ToString();

            // Options of system RS with visibility A for that role, sorted by idOpcion. The
            // grouping below relies on this order putting each header before its children.
            strDB = @"SELECT idOpcion, idOpcSuperior, Nombre, Procedimiento 
FROM secOpciones
WHERE idOpcion IN (SELECT idOpcion FROM secRolApp A JOIN secRoles B ON B.idRoles = A.idRoles
  WHERE B.Rol = @Rol) 
 AND Sistema = 'RS' 
 and Visibilidad = 'A'
order by idOpcion";

            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@Rol"; Obj_Param[0] = wRole;
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            dt_Functions = dsDB.Tables[0];
            int count = dt_Functions.Rows.Count;
            bool aux = true;
            // 999 acts as "no open group yet"; aux is true until the first group change, so the
            // initial placeholder ListItem is never added.
            int currentSuperior = 999;
            int idOption = 0;
            int idSuperior = 0;
            string name = "";
            string procedure = "";

            // Trace with rows (10,0,A), (11,10), (12,10), (20,0,B), (21,20): row 10 opens group A,
            // and 11 and 12 join it. Row 20 adds A to Items and opens B, and 21 joins B. The last
            // row adds B, giving [A(11,12), B(21)]. An empty table leaves Items empty.
            for (int i = 0; dt_Functions.Rows.Count > i; i++)
            {
                idOption = Convert.ToInt32(dt_Functions.Rows[i]["idOpcion"]);
                idSuperior = Convert.ToInt32(dt_Functions.Rows[i]["idOpcSuperior"]);
                name = dt_Functions.Rows[i]["Nombre"].ToString();
                procedure = dt_Functions.Rows[i]["Procedimiento"].ToString();
                if (idSuperior != currentSuperior)
                {
                    if (aux != true)
                    {
                        Items.Add(li);
                    }
                    aux = false;
                    // Only a row with parent 0 opens a new group; a row under some other parent
                    // still adds the open group but starts nothing new.
                    if (idSuperior == 0)
                    {
                        currentSuperior = idOption;
                        li = new ListItem(name);
                    }
                }
                else
                    if (idSuperior == currentSuperior)
                {
                    ApplicationListItem item = new ApplicationListItem(idOption, idSuperior, name, procedure);
                    li.AddListItem(item);
                }
                // On the final row the open group is added, since no later header will add it.
                if (i == count - 1)
                {
                    Items.Add(li);
                }
            }
        }

        public List<ListItem> Items { get; } = new List<ListItem>();
    }
}
