/*
 * Splits a chosen PDF into numbered files in a destination folder. It then copies each of those
 * files into a per-company RecibosEmitidos folder, naming each copy from the period, the sequence
 * and a dashed 13-character code found in the file's text. The constructor and InitializeVariable
 * fill the sequence combo, the company name and a default period from the database and from
 * Application.Current.Properties. The split button starts worker0, whose DoWork calls
 * SplitAndSaveInterval once per chunk and fills cList, which becomes dt_dgv for the grid once the
 * worker completes. The rename button starts worker, whose DoWork hands the text of each file
 * directly in the destination folder to BuscaCUIL. Both workers read fields that the click
 * handlers copy from the text boxes beforehand, and they report failures through Errors0/StrError0
 * and Errors/StrError, which the completed handlers show.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

using System.IO;

using iTextSharp.text;
using iTextSharp.text.pdf;

using System.Data;
using System.Data.SqlClient;

using System.ComponentModel;

using Microsoft.Win32;

namespace appSolutionRS
{
    /// <summary>
    /// Lógica de interacción para Page_SplitPDF.xaml
    /// </summary>
    public partial class Page_SplitPDF : Page
    {
        #region Variables
        /// <summary>
        /// Shared parameter buffers: each query writes its names and values into the first
        /// Cant_Param slots, so later queries overwrite earlier ones and at most 60 parameters fit.
        /// </summary>
        public int Cant_Param;
        public string[] Str_Param = new string[60];
        public Object[] Obj_Param = new Object[60];
        public Hashtable hs = new Hashtable();

        /// <summary>
        /// Query text and result set, reassigned by each query in the constructor and
        /// InitializeVariable; cmd is recreated before each one.
        /// </summary>
        public string strDB;
        public DataSet dsDB;
        public cmDB_app cmd;

        public string connStr_root;

        //AccessPointConfiguration
        public string pSiteFTPaddress;
        public string pSiteFTPpath;
        public string pSiteFTPuser;
        public string pSiteFTPpassword;
        //End AccessPointConfiguration

        public string acpSiteURL;
        public string acpConnStr;
        public string acpVersion;
        public string acpLocalShareFolder;

        public string acpCompanyCodeSelected;
        public string acpconnStr_root;

        public decimal pDate;
        public int pSequence;
        public string WorkRecibosEmitidos;

        public BackgroundWorker worker = new BackgroundWorker();
        public BackgroundWorker worker0 = new BackgroundWorker();

        private Utilidades util = new Utilidades();

        public string[] arrayEmployee = new string[5000];
        public string[] arrayCUILSelected = new string[5000];
        public string[] arrayFileNameSelected = new string[5000];
        public string[] arrayFullFileSelected = new string[5000];
        public DataTable dt_errores_Total;
        public DataTable dt_uCert;
        /// <summary>
        /// SplitAndSaveInterval stores each output file name here at the index of that chunk's
        /// start page, and empty strings mark unused slots. worker0_DoWork copies the non-empty
        /// ones, in index order, into dt_dgv. The 5000 slots bound the start page numbers that can
        /// be recorded.
        /// </summary>
        public string[] cList = new string[5000];
        #endregion Variables

        #region Estado del proceso
        /// <summary>
        /// Progress counters shared by both workers: Cuenta counts processed items and porc is the
        /// percentage passed to ReportProgress.
        /// </summary>
        public int Cuenta;
        public int porc;
        public int kant;
        public int EmpNoReg;
        public int RecWrong;
        public int CopiesIncomplete;
        public int EmpWithoutRec;
        public int EmpTotal;
        /// <summary>
        /// Errors0/StrError0 carry failures of the split worker, Errors/StrError those of the
        /// rename worker; each click resets its flag and the matching completed handler shows the
        /// message.
        /// </summary>
        public Boolean Errors;
        public string StrError;
        public Boolean Errors0;
        public string StrError0;

        public int acpCompany;

        public OpenFileDialog openPicker = null;
        public string wNombre;
        public string wCarpetaDestinoPDF;
        public DataTable dt_dgv;
        public int idxArray = 0;
        /// <summary>
        /// Written by the scan in BuscaCUIL: left true after a matching window is found and false
        /// otherwise.
        /// </summary>
        public Boolean correcto;

        public String ficheroPDFIndexar;

        /// <summary>
        /// Copies of the period and sequence text boxes, taken on the UI thread in
        /// btIndexarPDF_Click because worker_DoWork runs on another thread and cannot read WPF
        /// controls.
        /// </summary>
        public string wMes;
        public string wAño;
        public string wSecuencia;

        /// <summary>
        /// Set in btSepararPaginasPDF_Click and read by worker0_DoWork, for the same thread reason.
        /// </summary>
        public string pdfFilePath;
        public string outputPath;
        public int interval;
        #endregion Estado del proceso

        #region Constructor Init variables
        public Page_SplitPDF()
        {
            InitializeComponent();

            // These keys come from Application.Current.Properties and must be set before this page
            // is created; a missing key cast to string yields null here.
            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];

            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            acpVersion = (string)Application.Current.Properties["acpVersion"];

            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            // The file name is appended directly to acpSiteURL, so that property must be an
            // absolute URL ending in a separator.
            logo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;

            lbVersion.Content = acpVersion;

            acpLocalShareFolder = (string)Application.Current.Properties["acpLocalShareFolder"];

            acpCompany = Convert.ToInt32(Application.Current.Properties["acpCompany"]);

            acpCompanyCodeSelected = (string)Application.Current.Properties["acpCompanyCodeSelected"];
            acpconnStr_root = (string)Application.Current.Properties["acpconnStr_root"];

            #region Secuencia
            // Loads the sequence choices for the selected company, ordered by their display text.
            strDB = "SELECT Numerico, Texto " +
                "FROM secParam " +
                "WHERE idEmpresa = @idEmpresa AND idParam = @idParam " +
                "ORDER BY Texto";

            cmd = new cmDB_app();
            Cant_Param = 2;
            Str_Param[0] = "@idEmpresa"; Obj_Param[0] = acpCompanyCodeSelected;
            Str_Param[1] = "@idParam"; Obj_Param[1] = 906;
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            DataTable dt_f = dsDB.Tables[0];
            // With rows, a "[Secuencias]" placeholder tagged 0 goes before the first row, followed
            // by one item per row showing Texto and tagged with Numerico as a string. The
            // placeholder is selected only in this branch; with no rows it is added alone and
            // nothing is selected.
            if (dt_f.Rows.Count > 0)
            {
                Boolean firstRecord = true;
                foreach (DataRow row in dt_f.Rows)
                {
                    if (firstRecord)
                    {
                        ComboBoxItem cboxitem00 = new ComboBoxItem();
                        cboxitem00.Content = "[Secuencias]";
                        cboxitem00.Tag = 0;
                        cbSequence.Items.Add(cboxitem00);
                        firstRecord = false;
                    }
                    ComboBoxItem cboxitem = new ComboBoxItem();
                    cboxitem.Content = row["Texto"].ToString();
                    cboxitem.Tag = row["Numerico"].ToString();
                    cbSequence.Items.Add(cboxitem);
                }
                cbSequence.SelectedItem = cbSequence.Items[0];
            }
            else
            {
                ComboBoxItem cboxitem0 = new ComboBoxItem();
                cboxitem0.Content = "[Secuencias]";
                cboxitem0.Tag = 0;
                cbSequence.Items.Add(cboxitem0);
            }
            #endregion Secuencia

            // Runs after the combo is filled, and sets txtSecuencia to "2" regardless of the
            // selection made above.
            InitializeVariable();
        }

        private void InitializeVariable()
        {
            // Any value of ZEROSLEFT other than "N" shows the PY label.
            if (Application.Current.Properties["ZEROSLEFT"].ToString() == "N")
            {
                lbCoWorkingCode.Content = acpCompanyCodeSelected + ". Entorno AR";
            }
            else
            {
                lbCoWorkingCode.Content = acpCompanyCodeSelected + ". Entorno PY";
            }

            lbProcessMessage.Content = "";

            // Default destination folder; the split empties and fills it, and the rename step
            // reads it back.
            txtCarpetaDestinoPDF.Text = acpLocalShareFolder + @"InDiSeRS\TEMP";

            #region Empresa
            var name = "";
            strDB = "SELECT nombre FROM secEmpresa WHERE idEmpresa = @idEmpresa";
            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@idEmpresa"; Obj_Param[0] = acpCompanyCodeSelected;
            // A failed lookup is swallowed, leaving the name empty so the box shows only the code
            // followed by " - ".
            try
            {
                name = (string)cmd.dba_Escalar_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            }
            catch (Exception) { }

            txtEmpresa.Text = acpCompanyCodeSelected + " - " + name;

            #endregion Empresa
            txtSecuencia.Text = "2";
            txtCopiasEmpleado.Text = "1";

            #region Período
            // Takes the period from the first unsigned type 'L' paycheck row of the company;
            // reDate is read as text whose first four characters are the year and next two the
            // month.
            strDB = "SELECT * FROM indise_PayCheck " +
                "WHERE reType = 'L' AND reSigned = 'N' AND reCompany = @reCompany";

            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@reCompany"; Obj_Param[0] = acpCompanyCodeSelected;
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            DataTable dt = dsDB.Tables[0];
            if (dt.Rows.Count > 0)
            {
                txtMes.Text = dt.Rows[0]["reDate"].ToString().Substring(4, 2);
                txtAño.Text = dt.Rows[0]["reDate"].ToString().Substring(0, 4);
            }
            else
            {
                // Without such a row the period defaults to the previous month, and AddMonths
                // rolls January back into the previous year. The month text is not zero-padded
                // here; BuscaCUIL pads it later with the D2 format.
                DateTime hoy = DateTime.Now.AddMonths(-1);
                txtMes.Text = Convert.ToString(hoy.Month);
                txtAño.Text = Convert.ToString(hoy.Year);
            }
            #endregion Período

            Canvas.SetLeft(buCancelEnd, 615);
            Canvas.SetTop(buCancelEnd, 341);
            // The split stays disabled until txtFicheroPDFOrigen_TextChanged opens the chosen
            // file, and the grid stays hidden until a split completes.
            btSepararPaginasPDF.IsEnabled = false;
            cGrid.Visibility = Visibility.Hidden;
        }
        #endregion Constructor Init

        #region Change Events
        #region Text
        /// <summary>
        /// Every edit of the path tries to open it as a PDF; success shows the page count and
        /// enables the split, while any failure, such as a partly typed path, is ignored and leaves
        /// the button as it was.
        /// </summary>
        private void txtFicheroPDFOrigen_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                PdfReader pdfReader = new PdfReader(txtFicheroPDFOrigen.Text);
                lInfoPDF.Text = pdfReader.NumberOfPages.ToString();
                pdfReader.Close();

                btSepararPaginasPDF.IsEnabled = true;
            }
            catch { }
        }
        #endregion Text

        #region ComboBox
        /// <summary>
        /// Copies the first character of the selected sequence item's tag into txtSecuencia, so a
        /// tag of "15" gives "1" and the placeholder's tag 0 gives "0". A null selection or an
        /// empty tag throws, and the catch falls back to "1".
        /// </summary>
        private void cbOffice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem item = (ComboBoxItem)cbSequence.SelectedItem;
            try
            {
                txtSecuencia.Text = item.Tag.ToString().Substring(0, 1);
            }
            catch (Exception)
            {
                txtSecuencia.Text = "1";
            }
        }
        #endregion ComboBox
        #endregion Change Events

        #region PDF Selection
        private void btInsertarDocPDFIndexar_Click(object sender, EventArgs e)
        {
            openPicker = new OpenFileDialog();
            openPicker.Filter = "Archivos PDF (*.pdf)|*.pdf|Todos los archivos (*.*)|*.*";
            openPicker.Title = "Seleccionar fichero PDF a dividir y separar páginas";

            if (openPicker.ShowDialog() == true)
            {
                // Setting the path text raises txtFicheroPDFOrigen_TextChanged, which opens the
                // file and enables the split; btSelPDFOrigen_Click below works the same way.
                txtFicheroPDFOrigen.Text = openPicker.FileName;
            }
        }
        #endregion PDF Selection

        private void btSelPDFOrigen_Click(object sender, RoutedEventArgs e)
        {
            openPicker = new OpenFileDialog();
            openPicker.Filter = "PDF Files|*.pdf;*.PDF";
            openPicker.Title = "Seleccionar archivo";

            bool? userClickedOK = openPicker.ShowDialog();
            if (userClickedOK == true)
            {
                txtFicheroPDFOrigen.Text = openPicker.FileName;
            }
        }

        /// <summary>
        /// The dialog result is ignored; the path only changes when SelectedPath is not blank, so
        /// cancelling a fresh dialog keeps the current folder.
        /// </summary>
        private void btSelCarpetaDestinoPDF_Click(object sender, EventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.ShowDialog();
            if (!string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                txtCarpetaDestinoPDF.Text = dlg.SelectedPath;
            }
        }

        #region Split PDF
        private void btSepararPaginasPDF_Click(object sender, EventArgs e)
        {
            // The grid table is rebuilt with a single CUIL column on every click, and the buffers
            // are cleared before validation, so a rejected click still empties them.
            dt_dgv = new DataTable();
            DataColumn colUno = new DataColumn("CUIL");
            dt_dgv.Columns.Add(colUno);

            dgv.Visibility = Visibility.Visible;

            for (int k = 0; k < cList.Length; k++)
            {
                cList[k] = "";
                arrayFileNameSelected[k] = "";
                arrayFullFileSelected[k] = "";
            }

            // The non-short-circuit | evaluates every test, and any empty field stops the split;
            // year and sequence are checked only for emptiness here.
            if (txtFicheroPDFOrigen.Text == "" | txtCarpetaDestinoPDF.Text == "" | txtCopiasEmpleado.Text == "" |
                txtMes.Text == "" | txtAño.Text == "" | txtSecuencia.Text == "")
            {
                MessageBox.Show("Faltan completar datos obligatorios", "Proceso de Separación", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (File.Exists(txtFicheroPDFOrigen.Text) == false)
            {
                MessageBox.Show("El archivo origen no existe", "Proceso de Separación", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // A non-numeric month is reported the same as one out of range.
            if (!int.TryParse(txtMes.Text, out int mes) || mes < 1 || mes > 12)
            {
                MessageBox.Show("Período mal formado", "Proceso de Separación", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // At least one page per employee file, else the split loop would never advance.
            if (!int.TryParse(txtCopiasEmpleado.Text, out int copias) || copias < 1)
            {
                MessageBox.Show("Copias por empleado mal formado", "Proceso de Separación", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            pdfFilePath = txtFicheroPDFOrigen.Text;


            // A missing destination is created. An existing one has every file directly in it
            // deleted first, because the rename step reads every file there and would otherwise
            // also pick up older output. Subfolders stay, and a file that cannot be deleted is
            // reported while the rest are still removed.
            if (!Directory.Exists(txtCarpetaDestinoPDF.Text))
            {
                Directory.CreateDirectory(txtCarpetaDestinoPDF.Text);
            }
            else //Limpiar todos los Archivos
            {
                DirectoryInfo di = new DirectoryInfo(txtCarpetaDestinoPDF.Text);
                foreach (FileInfo file in di.GetFiles("*.*"))
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("ERROR Limpiando directorio temporal. " + ex.Message, "Proceso de Separación", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }

            worker0.WorkerReportsProgress = true;
            // Handlers from an earlier click are removed first, so each click runs the split once.
            worker0.DoWork -= worker0_DoWork;
            worker0.RunWorkerCompleted -= worker0_RunWorkerCompleted;
            worker0.ProgressChanged -= worker0_ProgressChanged;
            worker0.DoWork += new DoWorkEventHandler(worker0_DoWork);
            worker0.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker0_RunWorkerCompleted);
            worker0.ProgressChanged += new ProgressChangedEventHandler(worker0_ProgressChanged);

            worker0.WorkerSupportsCancellation = true;

            wCarpetaDestinoPDF = txtCarpetaDestinoPDF.Text;
            outputPath = txtCarpetaDestinoPDF.Text;
            // Number of pages per employee file, checked above; the loop in worker0_DoWork steps
            // through the source by this amount.
            interval = copias;

            Canvas.SetTop(lbProcessMessage, 365);

            Errors0 = false; //Inicializar Error
            // Runs worker0_DoWork on a thread-pool thread; progress and completion come back on
            // the UI thread through the handlers wired above.
            worker0.RunWorkerAsync(); //starting the secondary thread
        }

        /// <summary>
        /// If DoWork threw, for example because PdfReader could not open the source, e.Error is
        /// folded into Errors0. On success the split button is disabled until the path text changes
        /// again. dt_dgv is bound to the grid only here, after the worker has finished filling it.
        /// </summary>
        public void worker0_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Errors0 = true;
                StrError0 = e.Error.Message;
            }
            if (Errors0)
            {
                MessageBox.Show("Error separando. " + StrError0, "Proceso de Separación", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            lbProcessMessage.Content = "El proceso de separación se ha completado correctamente";

            btSepararPaginasPDF.IsEnabled = false;
            dgv.DataContext = dt_dgv;
            cGrid.Visibility = Visibility.Visible;
            Canvas.SetLeft(buCancelEnd, 601);
            Canvas.SetTop(buCancelEnd, 742);
        }

        /// <summary>
        /// Shows the percentage followed by the status text passed as UserState.
        /// </summary>
        public void worker0_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            lbProcessMessage.Visibility = Visibility.Visible;
            lbProcessMessage.Content = "Completado " + e.ProgressPercentage.ToString() + "% " + e.UserState;
        }

        public void worker0_DoWork(object sender, DoWorkEventArgs e)
        {
            int p = 0;

            // Creating iTextSharp PdfReader instance to read input pdf file.
            PdfReader pdfReader = new PdfReader(pdfFilePath);

            //Creating prefix for output PDF file.
            FileInfo fileInfo = new FileInfo(pdfFilePath);
            // The output prefix is the source name without its extension plus "-", so
            // "recibos.pdf" yields files "recibos-1.pdf", "recibos-2.pdf" and so on.
            string pdfFile = fileInfo.Name.Substring(0, fileInfo.Name.LastIndexOf(".")) + "-";


            // max is the page count, not the chunk count. With 10 pages and interval 3, the chunks
            // start at pages 1, 4, 7 and 10, and the reported percentages are 10, 20, 30 and 40.
            Cuenta = 0;
            int max = pdfReader.NumberOfPages;
            for (int i = 1; i <= pdfReader.NumberOfPages; i += interval)
            {
                Cuenta++;
                porc = Cuenta * 100 / max;
                worker0.ReportProgress(porc, "Separando los PDFs ...");

                p = p + 1;
                string pdfFileName = String.Format(pdfFile + "{0}", p);
                // Each chunk opens its own reader of the source in SplitAndSaveInterval; its
                // exceptions are caught there, so one failed chunk does not stop the next.
                SplitAndSaveInterval(pdfFilePath, outputPath, i, interval, pdfFileName);
            }
            pdfReader.Close();

            //- Cargar Tabla Temporal
            try
            {
                // Because cList is filled by index, the grid lists file names in page order, and
                // the CUIL column holds names such as "recibos-1" rather than codes. A failure
                // here sets Errors0 with code "(00)".
                dt_dgv.Clear();
                for (int j = 0; j < cList.Count(); j++)
                {
                    if (cList[j] != "")
                    {
                        DataRow r = dt_dgv.NewRow();
                        r["CUIL"] = cList[j];
                        dt_dgv.Rows.Add(r);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("ERROR 00: " + ex.Message);

                Errors0 = true;
                StrError0 = "(00) " + ex.Message;
            }
        }

        /// <summary>
        /// Writes outputPath\pdfFileName.pdf, overwriting any file of that name, and records the
        /// name in cList at the start page index. Any exception is shown and stored in
        /// Errors0/StrError0 with code "(01)" rather than rethrown.
        /// </summary>
        private void SplitAndSaveInterval(string pdfFilePath, string outputPath, 
                                  int startPage, int interval, string pdfFileName)
        {
            @record cuilRecord = new @record();
            using (PdfReader reader = new PdfReader(pdfFilePath))
            {
                try
                {
                    Document document = new Document();

                    PdfCopy writer = new PdfCopy(document, new FileStream(outputPath + "\\" + pdfFileName + ".pdf", FileMode.Create));
                    document.Open();
                    for (int i = startPage; i < startPage + interval; i += interval)
                    {
                        if (reader.NumberOfPages < i)
                        {
                            break;
                        }

                        cuilRecord.CUIL = pdfFileName;
                        cList[i] = cuilRecord.CUIL;

                        writer.AddPage(writer.GetImportedPage(reader, i));
                    }
                    document.Close();
                }
                catch(Exception ex)
                {
                    MessageBox.Show("ERROR 01: " + ex.Message);

                    Errors0 = true;
                    StrError0 = "(01) " + ex.Message;
                }
            }
        }
        #endregion Split PDF

        #region Indexar PDF
        /// <summary>
        /// The rename reads the folder currently in txtCarpetaDestinoPDF, which differs from the
        /// one the split wrote to if the box was edited since.
        /// </summary>
        private void btIndexarPDF_Click(object sender, EventArgs e)
        {
            worker.WorkerReportsProgress = true;
            // Handlers from an earlier click are removed first, so each click renames once.
            worker.DoWork -= worker_DoWork;
            worker.RunWorkerCompleted -= worker_RunWorkerCompleted;
            worker.ProgressChanged -= worker_ProgressChanged;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);

            worker.WorkerSupportsCancellation = true;

            // Copied before the worker starts, for the thread reason given at the fields.
            wMes = txtMes.Text;
            wAño = txtAño.Text;
            wSecuencia = txtSecuencia.Text;

            wCarpetaDestinoPDF = txtCarpetaDestinoPDF.Text;

            Errors = false; //Inicializar Error
            Canvas.SetTop(lbProcessMessage, 771);
            worker.RunWorkerAsync(); //starting the secondary thread
        }

        /// <summary>
        /// Only Errors is checked: worker_DoWork and BuscaCUIL catch their own exceptions, so
        /// failures arrive through Errors/StrError rather than e.Error. On success the rename
        /// button is hidden.
        /// </summary>
        public void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (Errors)
            {
                MessageBox.Show("Error renombrando. " + StrError, "Proceso de Separación", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            lbProcessMessage.Content = "El proceso de renombrado se ha completado correctamente";

            btIndexarPDF.Visibility = Visibility.Hidden;
            Canvas.SetLeft(buCancelEnd, 426);
        }

        public void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            lbProcessMessage.Visibility = Visibility.Visible;
            lbProcessMessage.Content = "Completado " + e.ProgressPercentage.ToString() + "% " + e.UserState;
        }

        public void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            String archivoOrigen;
            String textoIndexadoPDFActual;

            try
            {
                // Every file directly in the folder is read, whatever its extension. An empty
                // folder gives max 0, but then the loop body, where the division happens, never
                // runs.
                DirectoryInfo dir = new DirectoryInfo(wCarpetaDestinoPDF);
                FileInfo[] files = dir.GetFiles("*.*");


                Cuenta = 0;
                int max = files.Count();
                foreach (FileInfo file in files)
                {
                    Cuenta++;
                    porc = Cuenta * 100 / max;
                    worker.ReportProgress(porc, "Renombrando los recibos con CUIL de empleado ...");

                    archivoOrigen = file.FullName;
                    ficheroPDFIndexar = archivoOrigen;
                    // BuscaCUIL scans the text returned by util.obtenerTextoFicheroPDF. An
                    // exception from that call or from the folder listing ends the whole pass with
                    // code "(1)", while BuscaCUIL handles its own errors per file.
                    textoIndexadoPDFActual = util.obtenerTextoFicheroPDF(file.FullName);

                    BuscaCUIL(archivoOrigen, textoIndexadoPDFActual);
                }
            }
            catch (Exception ex)
            {
                Errors = true;
                StrError = "(1) " + ex.Message;
            }
        }

        /// <summary>
        /// Scans the text one position at a time for a 13-character window that starts with "20-",
        /// "23-", "24-" or "27-", has "-" at offset 11 and is not one of the five excluded values.
        /// It then copies archivoOrigen into the company's RecibosEmitidos folder under a name
        /// built from that window. Only the first match is used.
        /// </summary>
        public void BuscaCUIL(string archivoOrigen, string textoIndexadoPDFActual)
        {
            try
            {
                int idx = -1;
                do
                {
                    // Inside this do/while, continue jumps to the condition, so an excluded window
                    // keeps the scan going, while a match (correcto true) ends it with idx left on
                    // the match.
                    idx++;

                    // The scan moves one character at a time and ends, with no match, where
                    // fewer than 13 characters are left.
                    if (idx + 13 > textoIndexadoPDFActual.Length)
                    {
                        correcto = false;
                        break;
                    }
                    if (textoIndexadoPDFActual.Substring(idx, 13) == "27-00000000-1")
                    {
                        correcto = false;
                        continue;
                    }

                    // Only the prefix and the two dash positions are tested; the characters
                    // between them are not checked.
                    if (textoIndexadoPDFActual.Substring(idx + 11, 1) == "-") //Si tiene "-"
                    {
                        if (textoIndexadoPDFActual.Substring(idx, 13) != "20-00000000-2" && 
                            textoIndexadoPDFActual.Substring(idx, 13) != "20-00000000-3" &&
                            textoIndexadoPDFActual.Substring(idx, 13) != "20-00000000-4" &&
                            textoIndexadoPDFActual.Substring(idx, 13) != "27-00000000-1" &&
                            textoIndexadoPDFActual.Substring(idx, 13) != "27-00000000-5")
                        {
                            if (textoIndexadoPDFActual.Substring(idx, 3) == "20-" ||
                                textoIndexadoPDFActual.Substring(idx, 3) == "23-" ||
                                textoIndexadoPDFActual.Substring(idx, 3) == "24-" ||
                                textoIndexadoPDFActual.Substring(idx, 3) == "27-")
                            {
                                correcto = true;
                                continue;
                            }
                        }
                        
                    }

                    correcto = false;
                } while (correcto == false);

                // With no match, the file is only reported and nothing is copied.
                if (correcto == false)
                {
                    MessageBox.Show("ERROR: " + ficheroPDFIndexar + " - No contiene datos del empleado", "Control de Proceso InDiSe RS", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    // The company code is left-padded with zeros to six characters, so "45"
                    // becomes "000045"; CreateDirectory below makes this folder when it is
                    // missing.
                    string folder = acpLocalShareFolder + @"InDiSeRS\" + acpCompanyCodeSelected.PadLeft(6, '0') + @"\RecibosEmitidos\";

                    textoIndexadoPDFActual = textoIndexadoPDFActual.Substring(idx, 13);

                    if (textoIndexadoPDFActual.Length == 13 && textoIndexadoPDFActual.Substring(2, 1) == "-")
                    {
                        try
                        {
                            // Removing the dashes leaves 11 characters. The name is the year (D4),
                            // month (D2) and sequence (D1), then "_", the 11 characters and
                            // "_E.pdf". For example, month "3" becomes "03" and sequence "2" stays
                            // "2"; D1 does not cut longer numbers, so "12" stays "12".
                            textoIndexadoPDFActual = textoIndexadoPDFActual.Replace("-", " ").Replace(" ", string.Empty);

                            string rutaRecibo = acpLocalShareFolder + @"InDiSeRS\" + acpCompanyCodeSelected.PadLeft(6, '0') + @"\RecibosEmitidos\" +
                            Convert.ToInt32(wAño).ToString("D4") + Convert.ToInt32(wMes).ToString("D2") + Convert.ToInt32(wSecuencia).ToString("D1") + "_" + textoIndexadoPDFActual + "_E.pdf";
                            Directory.CreateDirectory(folder);
                            // File.Copy does not overwrite, so an existing receipt of the same
                            // name throws. That error, like a non-numeric year, month or sequence,
                            // is shown for this file and the pass continues; the split file stays
                            // where it was.
                            File.Copy(archivoOrigen, rutaRecibo);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("ERROR: " + ficheroPDFIndexar + " - " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the scan itself are stored with code "(2)", and the caller still
                // moves on to the next file.
                Errors = true;
                StrError = "(2) " + textoIndexadoPDFActual + " " + ex.Message;
            }
        }

        #endregion Indexar PDF

        #region buCancel
        /// <summary>
        /// Ends the whole application, not only this page.
        /// </summary>
        private void buExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, as buExit_Click does.
            Application.Current.Shutdown();
        }

        private void buCancelImport_Click(object sender, RoutedEventArgs e)
        {
            // Returns to Page_Principal.xaml through the hosting NavigationService.
            Uri uri = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(uri);
        }

        #endregion buCancel

        /// <summary>
        /// Holder for one string; SplitAndSaveInterval stores the output file name in CUIL before
        /// copying it into cList.
        /// </summary>
        public class @record
        {
            public string CUIL { get; set; }
        }
    }
}
