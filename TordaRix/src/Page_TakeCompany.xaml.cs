/*
 * Company-selection page reached after login. Its constructor reads session values, shows the user
 * labels and logo, and loads the user's role and options. If the role contains FIRCPY, the
 * behaviour is "ADMIN-RS" and ApplicationContext.CompanyDefined is still false, it sets the flag
 * and fills a combo with the companies listed under parameter 900. Picking a company stores its
 * code, name and a zero-padded identifier in Application.Current.Properties, finds that company's
 * FIRCPY signer user, and navigates to Page_Principal, which reads those values in its
 * constructor. LongUserID pads identifiers to 11 digits and records in ZEROSLEFT whether leading
 * zeros were involved.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TordaRix
{
    /// <summary>
    /// Lógica de interacción para Page_TakeCompany.xaml
    /// </summary>
    public partial class Page_TakeCompany : Page
    {
        /// <summary>
        /// Query slots shared by every call to cmDB_app; Cant_Param says how many leading slots are
        /// in use.
        /// </summary>
        public int Cant_Param;
        public string strDB;
        public DataSet dsDB;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public cmDB_app cmd;

        public string       connStr_root;
        public string       acpconnStr_root;

        public string       wRole;

        public int          acpCompany;
        public string       acpCompanyCodeSelected;
        public string       acpCompanyNameSelected;

        /// <summary>
        /// Behaviour marker; "ADMIN-RS" is required to offer the company picker.
        /// </summary>
        public string       acpBehaivor;
        public string       pSiteFTPaddress;
        public string       pSiteFTPpath;
        public string       pSiteFTPuser;
        public string       pSiteFTPpassword;
        public string       acpSiteURL;
        public string       acpConnStr;
        public string       acpVersion;
        public string       acpMDATA;
        public string       acpDataLocalHelper;
        public string[]     dllsEnabled = new string[50];
        public DataTable    dt_dlls;
        public DataTable    dt_Functions;
        public DataTable    dt_Func;
        public Page         FuncPage;
        public string       UserCPY;
        public bool         CompanyOK;

        public string       acpCuitSelEmp;
        public string       acpLocalShareFolder;

        public Page_TakeCompany()
        {
            InitializeComponent();

            WindowHeight = SystemParameters.WorkArea.Height;
            WindowWidth = SystemParameters.WorkArea.Width;

            acpCompany = Convert.ToInt32(Application.Current.Properties["acpCompany"]);
            // E.g. company 42 gives "000042"; this is replaced below by the stored
            // acpCompanyCodeSelected.
            acpCompanyCodeSelected = acpCompany.ToString().PadLeft(6, '0');

            lbLoginName.Content     = (string)Application.Current.Properties["acpLoginName"     ];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName" ];
            lbdbAccess.Content      = (string)Application.Current.Properties["acpDataBase"      ];
            acpSiteURL              = (string)Application.Current.Properties["acpSiteURL"       ];
            acpVersion              = (string)Application.Current.Properties["acpVersion"       ];
            acpBehaivor             = (string)Application.Current.Properties["acpBehaivor"      ];

            BitmapImage bi3 = new BitmapImage();

            // Hides the picker controls first; the role check below is what reveals them.
            InitializeVariable();

            try
            {
                bi3.BeginInit();
                // Zero-padded logo name, with the LogoE000000.png fallback if building the image
                // throws.
                bi3.UriSource = new Uri(acpSiteURL + "/Contexto/Images/LogoE" + acpCompany.ToString().PadLeft(6, '0') + ".png", UriKind.Absolute);
                bi3.EndInit();
                ImageClient.Source = bi3;
            }
            catch (System.Exception)
            {
                bi3 = new BitmapImage();
                bi3.BeginInit();
                bi3.UriSource = new Uri(acpSiteURL + "/Contexto/Images/LogoE000000.png", UriKind.Absolute);
                bi3.EndInit();
                ImageClient.Source = bi3;
            }

            lbVersion.Content       = acpVersion;
            acpCompany = Convert.ToInt32(Application.Current.Properties["acpCompany"]);
            acpCompanyCodeSelected  =        (string)Application.Current.Properties["acpCompanyCodeSelected"    ];
            acpLocalShareFolder     =        (string)Application.Current.Properties["acpLocalShareFolder"       ];
            acpConnStr              =        (string)Application.Current.Properties["acpConnStr"                ];
            acpconnStr_root         =        (string)Application.Current.Properties["acpconnStr_root"           ];
            acpDataLocalHelper      =        (string)Application.Current.Properties["acpDataLocalHelper"        ];

            cAdviceText.Visibility = Visibility.Visible;

            //
            // Role del Usuario actual
            //
            strDB = "SELECT Rol FROM secRoles A JOIN secRolUsr B ON B.idRoles = A.idRoles WHERE B.idUser = @idUser";
            cmd = new cmDB_app();
            Cant_Param = 1;
            // The login name shown in the label doubles as the user id; the role lookup throws if
            // no role row exists.
            Str_Param[0] = "@idUser"; Obj_Param[0] = lbLoginName.Content.ToString();
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            wRole = dsDB.Tables[0].Rows[0]["Rol"].ToString();
            // Options come back as "P" plus the id, e.g. 15 gives "P15".
            strDB = @"SELECT CONCAT('P',CAST(idOpcion AS nvarchar(10))) AS Opcion, Nombre FROM secOpciones
            WHERE idOpcion IN (SELECT idOpcion FROM secRolApp A JOIN secRoles B ON B.idRoles = A.idRoles WHERE B.Rol = @Rol) 
             AND Sistema = 'RS'";
            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@Rol"; Obj_Param[0] = wRole;
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            dt_Functions = dsDB.Tables[0];

            //
            // Se muestra si tiene Role FIRCPY. El argumento para habilitar es si se trata de un Administrador de las aplicaciones
            //
            bool wCheck = ApplicationContext.CompanyDefined;
            // Contains matches FIRCPY anywhere in the role name. The flag is set before the query,
            // so later constructions skip this block even if the query fails.
            if (wRole.Contains("FIRCPY") & acpBehaivor == "ADMIN-RS" & wCheck == false)
            {
                ApplicationContext.CompanyDefined = true;
                // Each parameter-900 row of the current company holds a company id in Texto.
                // Joined to secEmpresa it yields e.g. "15 - X".
                strDB = @"SELECT concat(Texto, ' - ', B.Nombre) as CodName FROM secParam A JOIN secEmpresa B ON B.idEmpresa = cast(Texto as int)
                WHERE A.idEmpresa = @idEmpresa
                  AND idParam = @idParam
                ORDER BY CodName ASC";
                cmd = new cmDB_app();
                Cant_Param = 2;
                Str_Param[0] = "@idEmpresa"; Obj_Param[0] = Convert.ToInt32(acpCompanyCodeSelected);
                Str_Param[1] = "@idParam"; Obj_Param[1] = 900;
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                DataTable dTemp = dsDB.Tables[0];
                cbCompanyCode.DisplayMemberPath = "CodName";
                // Value and display are the same "code - name" text, parsed back at selection.
                cbCompanyCode.SelectedValuePath = "CodName";
                cbCompanyCode.ItemsSource = dTemp.DefaultView;
                lbCompanySelected.Visibility    = Visibility.Visible;
                cbCompanyCode.Visibility        = Visibility.Visible;
                buCompanyCancel.Visibility      = Visibility.Visible;
            }
        }

        private void InitializeVariable()
        {
            // Hidden rather than collapsed, so the layout keeps their space.
            lbCompanySelected.Visibility    = Visibility.Hidden;
            cbCompanyCode.Visibility        = Visibility.Hidden;
            buCompanyCancel.Visibility      = Visibility.Hidden;
        }

        //
        // Selección de la empresa elegida entre las habilitadas
        //
        private void cbCompanySelected(object sender, SelectionChangedEventArgs e)
        {
            //
            // Habilitar el ingreso
            //
            CompanyOK = true;
            // SelectionChanged also fires with no selection (index -1); nothing happens then.
            if (cbCompanyCode.SelectedIndex != -1)
            {
                // "15 - X" gives "15". The whole flow depends on the code part being numeric.
                acpCompanyCodeSelected = cbCompanyCode.SelectedValue.ToString().Split('-')[0].Trim();
                Application.Current.Properties["acpCompanyCodeSelected"] = acpCompanyCodeSelected;
                //
                // Datos de la empresa para los considerandos de los Reingresos
                //
                strDB = "SELECT Cuit, Nombre FROM secEmpresa WHERE idEmpresa = @idEmpresa";
                cmd = new cmDB_app();
                Cant_Param = 1;
                Str_Param[0] = "@idEmpresa"; Obj_Param[0] = Convert.ToInt32(acpCompanyCodeSelected);
                try
                {
                    dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                    string strCuit = dsDB.Tables[0].Rows[0]["Cuit"].ToString();
                    // Provisional; replaced at the end by the signer user when one is found.
                    Application.Current.Properties["acpCuitSelEmp"] = LongUserID(strCuit);
                    acpCompanyNameSelected = dsDB.Tables[0].Rows[0]["Nombre"].ToString();
                    Application.Current.Properties["acpCompanyNameSelected"] = acpCompanyNameSelected;
                }
                catch (System.Exception)
                {
                    MessageBox.Show("No se ha encontrado la empresa seleccionada. " + acpCompanyCodeSelected
                                  , "Control de Proceso CynoVo RS"
                                  , MessageBoxButton.OK
                                  , MessageBoxImage.Warning);
                    // A missing company still lets the signer lookup run, but CompanyOK now blocks
                    // navigation.
                    CompanyOK = false;
                }
                //
                // Se busca el Usuario Firmador de esa Empresa
                //
                strDB = @"SELECT TOP 1 A.idUser FROM secUsuarios A JOIN secRolUsr B ON B.idUser = A.idUser JOIN secRoles C ON C.idRoles = B.idRoles WHERE C.Rol LIKE '%FIRCPY%' and A.idEmpresa = @idEmpresa";
                cmd = new cmDB_app();
                Cant_Param = 1;
                Str_Param[0] = "@idEmpresa"; Obj_Param[0] = Convert.ToInt32(acpCompanyCodeSelected);
                try
                {
                    UserCPY = "";
                    UserCPY = (string)cmd.dba_Escalar_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                    // No matching user comes back as null here, which blocks entry.
                    if (UserCPY == null)
                    {
                        MessageBox.Show("No se ha encontrado un Usuario Firmador para la empresa seleccionada. " + acpCompanyCodeSelected
                                      , "Control de Proceso CynoVo RS"
                                      , MessageBoxButton.OK
                                      , MessageBoxImage.Warning);
                        CompanyOK = false;
                    }
                    //
                    // Ingreso a las aplicaciones
                    //
                    if (CompanyOK)
                    {
                        // The signer user id becomes the session CUIT; Page_Principal converts it
                        // to decimal for its paycheck query.
                        acpCuitSelEmp = UserCPY;
                        Application.Current.Properties["acpCuitSelEmp"] = LongUserID(UserCPY);
                        lbCompanySelected.Visibility    = Visibility.Hidden;
                        cbCompanyCode.Visibility        = Visibility.Hidden;
                        buCompanyCancel.Visibility      = Visibility.Hidden;
                        // Page_Principal reads the properties set above in its constructor, so
                        // they must be stored before this line.
                        Page_Principal npPage = new Page_Principal();
                        NavigationService.Navigate(npPage);
                    }
                }
                catch (Exception)
                {
                        MessageBox.Show("CATCH. Obj_Param[0] = " + acpCompanyCodeSelected
                                      , "Control de Proceso CynoVo RS"
                                      , MessageBoxButton.OK
                                      , MessageBoxImage.Warning);
                        CompanyOK = false;
                }
            }
        }

        /// <summary>
        /// Left-pads to 11 characters, e.g. "2012345678" gives "02012345678" with ZEROSLEFT "Y" and
        /// UserWithoutZeros "2012345678". "01234567890" stays as is but sets "Y" and
        /// UserWithoutZeros 1234567890m. "20123456789" leaves "N". Longer input is not cut, and
        /// null throws.
        /// </summary>
        internal static string LongUserID(string UserID)
        {
            //
            // Suponiendo que lo que llega es sin ZEROS a la izquierda (11)
            //
            Application.Current.Properties["ZEROSLEFT"] = "N";
            string wReturn = UserID;
            for (int i = UserID.Length; i < 11; i++)
            {
                wReturn = "0" + wReturn;
                Application.Current.Properties["ZEROSLEFT"] = "Y";
                Application.Current.Properties["UserWithoutZeros"] = UserID;
            }
            // Only reached with 11 or more characters, so Substring has a first character to read;
            // an empty input was already padded and marked "Y".
            if (Application.Current.Properties["ZEROSLEFT"].ToString() == "N" && UserID.Substring(0, 1) == "0")
            {
                Application.Current.Properties["ZEROSLEFT"] = "Y";
                decimal wAux = Convert.ToDecimal(UserID);
                Application.Current.Properties["UserWithoutZeros"] = wAux;
            }
            return wReturn;
        }

        /// <summary>
        /// Cancelling the company choice closes the application.
        /// </summary>
        private void buCompanyCancel_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
        public void gfOut(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
        public void gfUserChange(object sender, RoutedEventArgs e)
        {
            // Back to login to switch user.
            Uri nuri = new Uri("Page_Login.xaml", UriKind.Relative);
            NavigationService.Navigate(nuri);
        }

    }
}
