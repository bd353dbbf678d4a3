/*
 * Utilidades gathers helpers for a PDF-indexing flow: it reads and writes appSettings entries in
 * the executable's config, pulls the Info dictionary and page text out of a PDF with iTextSharp,
 * lists the system and user ODBC data source names from the registry, and writes one row per PDF
 * through the shared conexionBDODBC. insertarRegistroBD calls existeRegistro on that same
 * connection to choose between update and insert, so the caller must open the connection before
 * either runs. Several helpers swallow errors and return "", null or false, while the database
 * methods report errors in a message box. PasswordUtil separately builds and checks salted SHA-512
 * strings, and ValidatePass recovers the salt from the stored value and reruns GetHash.
 */
using System;
using System.Security.Cryptography;
using System.Data;
using System.Data.Odbc;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Windows.Forms;

internal class Utilidades
{
    /// <summary>
    /// Shared by existeRegistro and insertarRegistroBD. Nothing here sets its connection string or
    /// opens it, so a caller must do both before those methods run, or every command fails into
    /// their catch blocks.
    /// </summary>
    public OdbcConnection conexionBDODBC = new OdbcConnection();

    /// <summary>
    /// Tags each name in the lists returned by the two registry readers with the hive it came from:
    /// System for HKEY_LOCAL_MACHINE, User for HKEY_CURRENT_USER.
    /// </summary>
    public enum DataSourceType : int
    {
        System = 0,
        User = 1,
    }

    public Utilidades() { }

    /// <summary>
    /// Returns the appSettings value for clave, or "" when the key is absent, because the indexer
    /// then yields null and the ToString call throws into the catch.
    /// </summary>
    public string leerValorConfiguracion(string clave)
    {
        try
        {
            return ConfigurationManager.AppSettings[clave].ToString();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Rewrites one appSettings entry in the running executable's own .config file. Remove before
    /// Add leaves the stored value exactly equal to valor, whether or not the key existed. Failures
    /// such as a read-only config file are swallowed silently, and ConfigurationManager.AppSettings
    /// keeps serving its cached values until the section is refreshed.
    /// </summary>
    public void guardarValorConfiguracion(string clave, string valor)
    {
        try
        {
            Configuration configuracion = ConfigurationManager.OpenExeConfiguration(Application.ExecutablePath);
            configuracion.AppSettings.Settings.Remove(clave);
            configuracion.AppSettings.Settings.Add(clave, valor);
            configuracion.Save(ConfigurationSaveMode.Modified);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds one line per entry of the PDF's Info dictionary in the form Key ===&gt; Value, joined
    /// by newlines; for example, two entries Title and Producer give "Title ===&gt; x", a newline,
    /// then "Producer ===&gt; y". It returns "" for a PDF with no Info entries and null when the
    /// file cannot be opened or parsed.
    /// </summary>
    public string obtenerMetaDatosFicheroPDF(string ficheroPDFIndexar)
    {
        string metadatos = "";

        try
        {
            PdfReader lector = new PdfReader(ficheroPDFIndexar);
            foreach (KeyValuePair<string, string> dato in lector.Info)
            {
                // The first entry starts the string, so no leading newline is produced.
                if (metadatos != "")
                {
                    metadatos = metadatos + Environment.NewLine + dato.Key + " ===> " + dato.Value;
                }
                else
                {
                    metadatos = dato.Key + " ===> " + dato.Value;
                }
            }
            lector.Close();
            return metadatos;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Concatenates the extracted text of every page with no separator between pages. A path that
    /// does not exist returns "" without opening anything, while a file that exists but fails to
    /// parse returns null, so callers can tell the two apart.
    /// </summary>
    public string obtenerTextoFicheroPDF(string ficheroPDF)
    {
        StringBuilder texto = new StringBuilder();

        try
        {
            if (File.Exists(ficheroPDF))
            {
                PdfReader lectorPDF = new PdfReader(ficheroPDF);

                // iTextSharp numbers pages from 1, so the loop runs from 1 to NumberOfPages
                // inclusive. A fresh strategy per page keeps one page's accumulated text out of
                // the next.
                for (int pagina = 1; pagina <= lectorPDF.NumberOfPages; pagina++)
                {
                    ITextExtractionStrategy estrategia = new SimpleTextExtractionStrategy();
                    string textoPagina = PdfTextExtractor.GetTextFromPage(lectorPDF, pagina, estrategia);
                    // Round-trips the page text through the system default code page. Characters
                    // that code page can represent come back unchanged, and others come back as
                    // its fallback character.
                    textoPagina = Encoding.UTF8.GetString(Encoding.Convert(Encoding.Default, Encoding.UTF8, Encoding.Default.GetBytes(textoPagina)));
                    texto.Append(textoPagina);
                }

                lectorPDF.Close();
            }
            return texto.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lists the value names under HKEY_LOCAL_MACHINE\Software\ODBC\ODBC.INI\ODBC Data Sources,
    /// each mapped to DataSourceType.System and kept sorted by name by the SortedList. A missing
    /// key anywhere along the path gives an empty list rather than an error.
    /// </summary>
    public SortedList obtenerDataSourcesSistema()
    {
        SortedList listaDataSources = new SortedList();
        RegistryKey claveRegistro = Registry.LocalMachine.OpenSubKey("Software");

        if (claveRegistro != null)
        {
            claveRegistro = claveRegistro.OpenSubKey("ODBC");
            if (claveRegistro != null)
            {
                claveRegistro = claveRegistro.OpenSubKey("ODBC.INI");
                if (claveRegistro != null)
                {
                    claveRegistro = claveRegistro.OpenSubKey("ODBC Data Sources");
                    if (claveRegistro != null)
                    {
                        // Value names within one registry key are unique, so SortedList.Add cannot
                        // hit a duplicate here.
                        foreach (string nombreDataSource in claveRegistro.GetValueNames())
                        {
                            listaDataSources.Add(nombreDataSource, DataSourceType.System);
                        }
                    }
                    // When the last subkey is missing, claveRegistro is null at this point, and
                    // the empty catch absorbs the resulting exception so the empty list is still
                    // returned.
                    try
                    {
                        claveRegistro.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }
        return listaDataSources;
    }

    /// <summary>
    /// Same walk as obtenerDataSourcesSistema, but under HKEY_CURRENT_USER and tagged
    /// DataSourceType.User. The two lists are separate, so a name defined in both hives appears
    /// once in each.
    /// </summary>
    public SortedList obtenerDataSourcesUsuario()
    {
        SortedList listaDataSources = new SortedList();
        RegistryKey claveRegistro = Registry.CurrentUser.OpenSubKey("Software");

        if (claveRegistro != null)
        {
            claveRegistro = claveRegistro.OpenSubKey("ODBC");
            if (claveRegistro != null)
            {
                claveRegistro = claveRegistro.OpenSubKey("ODBC.INI");
                if (claveRegistro != null)
                {
                    claveRegistro = claveRegistro.OpenSubKey("ODBC Data Sources");
                    if (claveRegistro != null)
                    {
                        foreach (string nombreDataSource in claveRegistro.GetValueNames())
                        {
                            listaDataSources.Add(nombreDataSource, DataSourceType.User);
                        }
                    }
                    try
                    {
                        claveRegistro.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }
        return listaDataSources;
    }

    /// <summary>
    /// Table and column names cannot be bound as ? parameters and are concatenated into the SQL
    /// text, so each must consist only of letters, digits, underscores, dots and square brackets.
    /// For example, dbo.[Documentos] passes, while a name containing a space, quote or semicolon
    /// throws ArgumentException.
    /// </summary>
    private static void validarIdentificador(string nombre)
    {
        if (string.IsNullOrEmpty(nombre) || !Regex.IsMatch(nombre, @"^[\w\.\[\]]+$"))
        {
            throw new ArgumentException("Nombre de tabla o campo no válido: " + nombre);
        }
    }

    /// <summary>
    /// Counts the rows of nombreTabla whose campoFicheroPDF equals ficheroPDF and reports whether
    /// there is at least one. An invalid identifier or any database error shows a message box and
    /// returns false, which insertarRegistroBD then treats as a missing row and inserts.
    /// </summary>
    public bool existeRegistro(string ficheroPDF, string campoFicheroPDF, string nombreTabla)
    {
        try
        {
            validarIdentificador(campoFicheroPDF);
            validarIdentificador(nombreTabla);

            OdbcCommand comando = conexionBDODBC.CreateCommand();
            // ODBC parameters are positional, so the single ? is filled by the one parameter added
            // below.
            comando.CommandText = "select count(*) from " + nombreTabla + " where " + campoFicheroPDF + " = ?";

            OdbcParameter parametro = new OdbcParameter();
            parametro.DbType = DbType.String;
            parametro.Value = ficheroPDF;
            comando.Parameters.Add(parametro);

            // The reader is closed before returning and the shared connection stays open for the
            // update or insert that follows.
            using (OdbcDataReader lector = comando.ExecuteReader())
            {
                lector.Read();
                return lector.GetInt32(0) > 0;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error de base de datos: " + Environment.NewLine + Environment.NewLine + ex.GetType().ToString() + Environment.NewLine + ex.Message, "Error al crear PDF", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return false;
        }
    }

    /// <summary>
    /// Stores one PDF's path, text and metadata with the current time. With reemplazar true it
    /// first asks existeRegistro, then updates the matching rows if any exist and inserts
    /// otherwise; with reemplazar false the lookup is skipped and a new row is always inserted. All
    /// five identifiers are checked before any SQL is built.
    /// </summary>
    public void insertarRegistroBD(string ficheroPDF, string textoPDF, string metadatosPDF, string campoFichero, string campoTexto, string campoMetaDatos, string nombreTabla, string campoFecha, bool reemplazar)
    {
        try
        {
            validarIdentificador(campoFichero);
            validarIdentificador(campoTexto);
            validarIdentificador(campoMetaDatos);
            validarIdentificador(nombreTabla);
            validarIdentificador(campoFecha);

            bool insertar = true;

            if (reemplazar)
            {
                insertar = !existeRegistro(ficheroPDF, campoFichero, nombreTabla);
            }

            // insertar and !insertar are exclusive, so exactly one of the two commands runs.
            if (!insertar)
            {
                OdbcCommand comandoUpdate = conexionBDODBC.CreateCommand();
                // Parameters must be added in the order of the ? marks: text, metadata and date
                // for the SET list, then the file name for the WHERE clause.
                comandoUpdate.CommandText = "update " + nombreTabla + " set " + campoTexto + " = ?, " + campoMetaDatos + " = ?, " + campoFecha + " = ? where " + campoFichero + " = ?";

                OdbcParameter parametro = new OdbcParameter();
                parametro.DbType = DbType.String;
                parametro.Value = textoPDF;
                comandoUpdate.Parameters.Add(parametro);

                parametro = new OdbcParameter();
                parametro.DbType = DbType.String;
                parametro.Value = metadatosPDF;
                comandoUpdate.Parameters.Add(parametro);

                parametro = new OdbcParameter();
                parametro.DbType = DbType.Date;
                parametro.Value = DateTime.Now;
                comandoUpdate.Parameters.Add(parametro);

                parametro = new OdbcParameter();
                parametro.DbType = DbType.String;
                parametro.Value = ficheroPDF;
                comandoUpdate.Parameters.Add(parametro);

                comandoUpdate.ExecuteNonQuery();
            }

            if (insertar)
            {
                OdbcCommand comandoInsert = conexionBDODBC.CreateCommand();
                // Here the file name comes first to match the column list, followed by text,
                // metadata and date.
                comandoInsert.CommandText = "insert into " + nombreTabla + " (" + campoFichero + "," + campoTexto + "," + campoMetaDatos + ", " + campoFecha + ") values (?, ?, ?, ?)";

                OdbcParameter parametro = new OdbcParameter();
                parametro.DbType = DbType.String;
                parametro.Value = ficheroPDF;
                comandoInsert.Parameters.Add(parametro);

                parametro = new OdbcParameter();
                parametro.DbType = DbType.String;
                parametro.Value = textoPDF;
                comandoInsert.Parameters.Add(parametro);

                parametro = new OdbcParameter();
                parametro.DbType = DbType.String;
                parametro.Value = metadatosPDF;
                comandoInsert.Parameters.Add(parametro);

                parametro = new OdbcParameter();
                parametro.DbType = DbType.Date;
                parametro.Value = DateTime.Now;
                comandoInsert.Parameters.Add(parametro);

                comandoInsert.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // Errors are reported but not rethrown, so the caller cannot tell from this void
            // method whether the row was written.
            MessageBox.Show("Error de base de datos: " + Environment.NewLine + Environment.NewLine + ex.GetType().ToString() + Environment.NewLine + ex.Message, "Error al crear PDF", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }
}

namespace LogicaDeNegocio
{
    /// <summary>
    /// Produces and checks strings of the form Base64(SHA512(UTF-8 text + salt) + salt). The salt
    /// sits after the fixed 64-byte hash, so ValidatePass can split it back out.
    /// </summary>
    public class PasswordUtil
    {
        /// <summary>
        /// Only picks the salt length; the salt bytes themselves come from
        /// RNGCryptoServiceProvider.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// For a given salt the output is deterministic, which is what ValidatePass relies on. For
        /// example, a 6-byte salt gives 64 + 6 = 70 bytes, encoded as 96 Base64 characters ending
        /// in "==".
        /// </summary>
        public static string GetHash(string plainText, byte[] saltBytes = null)
        {
            // If salt is not specified, generate it.

            if (saltBytes == null)
            {
                // Define min and max salt sizes.
                int minSaltSize = 4;
                // Random.Next excludes its upper bound, so generated salts are 4 to 7 bytes long.
                int maxSaltSize = 8;

                // Generate a random number for the size of the salt.
                saltBytes = new byte[random.Next(minSaltSize, maxSaltSize)];

                // GetNonZeroBytes excludes zero, so every generated salt byte lies in 1..255.
                System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();

                // Fill the salt with cryptographically strong byte values.

                rng.GetNonZeroBytes(saltBytes);
            }

            // Convert plain text into a byte array.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // Allocate array, which will hold plain text and salt.
            byte[] plainTextWithSaltBytes =

                    new byte[plainTextBytes.Length + saltBytes.Length];

            // Copy plain text bytes into resulting array.

            for (int i = 0; i < plainTextBytes.Length; i++)
                plainTextWithSaltBytes[i] = plainTextBytes[i];

            // Append salt bytes to the resulting array.

            for (int i = 0; i < saltBytes.Length; i++)

                plainTextWithSaltBytes[plainTextBytes.Length + i] = saltBytes[i];

            System.Security.Cryptography.SHA512Managed hash = new System.Security.Cryptography.SHA512Managed();

            // Compute hash value of our plain text with appended salt.
            byte[] hashBytes = hash.ComputeHash(plainTextWithSaltBytes);

            // Create array which will hold hash and original salt bytes.
            byte[] hashWithSaltBytes = new byte[hashBytes.Length + saltBytes.Length];

            // Copy hash bytes into resulting array.
            for (int i = 0; i < hashBytes.Length; i++)
                hashWithSaltBytes[i] = hashBytes[i];

            // Append salt bytes to the result.
            for (int i = 0; i < saltBytes.Length; i++)
                hashWithSaltBytes[hashBytes.Length + i] = saltBytes[i];
            string hashValue = Convert.ToBase64String(hashWithSaltBytes);

            return hashValue;
        }

        /// <summary>
        /// Expects a string produced by GetHash. Surrounding whitespace is trimmed and inner spaces
        /// are turned back into '+' before decoding. A null hash throws, and text that is still not
        /// valid Base64 makes FromBase64String throw FormatException rather than return false.
        /// </summary>
        public static bool ValidatePass(string pass, string hash)
        {
            // Convert base64-encoded hash value into a byte array.

            string hash64 = hash.Trim().Replace(" ", "+");
            // Pads to a multiple of four; for example, a 94-character value has remainder 2 and
            // gets two '=' to reach 96. The padded string is also what gets compared at the end.
            if (hash64.Length % 4 > 0)
            {
                hash64 = hash64.PadRight(hash64.Length + 4 - hash64.Length % 4, '=');
            }

            byte[] hashWithSaltBytes = Convert.FromBase64String(hash64);

            // We must know size of hash (without salt).

            int hashSizeInBits = 512;

            // 512 bits is 64 bytes, the fixed SHA-512 size, so everything after byte 64 is salt. A
            // value of exactly 64 bytes gives an empty salt, and the password is then hashed
            // without one.
            int hashSizeInBytes = hashSizeInBits / 8;

            // Make sure that the specified hash value is long enough.
            if (hashWithSaltBytes.Length < hashSizeInBytes)
                return false;

            // Allocate array to hold original salt bytes retrieved from hash.
            byte[] saltBytes = new byte[hashWithSaltBytes.Length - hashSizeInBytes];

            // Copy salt from the end of the hash to the new array.
            for (int i = 0; i < saltBytes.Length; i++)
                saltBytes[i] = hashWithSaltBytes[hashSizeInBytes + i];

            // Compute a new hash string.
            string expectedHashString = GetHash(pass, saltBytes);

            // If the computed hash matches the specified hash,

            // the plain text value must be correct.

            return (hash64 == expectedHashString);

        }

    }

}
