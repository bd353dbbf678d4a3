/*
 * Applies a visible, detached CAdES digital signature to a PDF with iTextSharp and BouncyCastle,
 * using a certificate from the Windows store. SignHashed first reads a timestamp server address
 * from the secParam table through cmDB_app. It then opens the source PDF and streams the signed
 * copy to the target path. The visible text comes from the certificate's common name and the
 * caller's reason, location and legend, and its rectangle comes from the Place code. CRL, OCSP and
 * TSA clients are gathered before signing. The query, its parameter arrays and the status are
 * public fields that each call overwrites.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;

public class DeskTopSignerPDF
{

    /// <summary>
    /// Connection string copied from the WPF application's Properties under "acpConnStr" on every
    /// call to SignHashed.
    /// </summary>
    public string acpConnStr;

    /// <summary>
    /// Parallel name/value arrays handed to cmDB_app; only the first Cant_Param slots are bound, so
    /// 60 is the most parameters one query can carry.
    /// </summary>
    public string[] Str_Param = new string[60];
    public object[] Obj_Param = new object[60];

    /// <summary>
    /// "OK" unless SignDetached throws, in which case it holds "ERROR. " plus the exception
    /// message; it is also the return value.
    /// </summary>
    public string wStatus;

    public int Cant_Param;
    public string strDB;
    public DataSet dsDB;
    public cmDB_app cmd;

    /// <summary>
    /// Signs Source into a new file at Target. The TSA argument is replaced by the value read from
    /// the database, or by "S/TSA" when that read fails. PageSign 0 means the last page. The four
    /// pos values are used only for the A4BR or empty Place.
    /// </summary>
    public string SignHashed(string Source, string Target, System.Security.Cryptography.X509Certificates.X509Certificate2 CertSelected, string pathFilePFX,
                         string passwordFilePFX, string pReason, string pLocation,
                         string Place, string Leyenda, string TSA,
                         int PageSign, int posLeft, int posBottom, int posRight, int posTop)
    {

        //'*****************  PARAMETERS *****************
        //'*  pReason
        //'*  pLocation
        //'*  Place [A4BR, A4TR, A4TL, A4BL] -->> A4BR por defecto
        //'*  Leyenda
        //'*  TSA
        //'***********************************************

        strDB = "SELECT * FROM secParam WHERE idParam = @idParam AND idOrden = @idOrden";

        cmd = new cmDB_app();

        // The looked-up row is fixed at idParam 2002 and idOrden 1; its Texto column is later
        // passed to the timestamp client as the server address.
        Cant_Param = 2;

        Str_Param[0] = "@idParam";
        Obj_Param[0] = 2002;

        Str_Param[1] = "@idOrden";
        Obj_Param[1] = 1;

        try
        {

            // A missing property, a database error or an empty result at Rows[0] all land in the
            // catch. There, "S/TSA" is set, the marker that later skips the timestamp client.
            acpConnStr = System.Windows.Application.Current.Properties["acpConnStr"].ToString();
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            TSA = dsDB.Tables[0].Rows[0]["Texto"].ToString();

        }
        catch (Exception)
        {
            TSA = "S/TSA";
        }

        wStatus = "OK";

        // Lets PdfReader open documents protected by an owner password without enforcing their
        // permission restrictions.
        PdfReader.unethicalreading = true;

        PdfReader pdfReader = new PdfReader(Source);
        // FileMode.Create truncates any existing target. The stream must stay open until
        // SignDetached has written the signed bytes, and it is closed only afterwards.
        System.IO.FileStream fs = new System.IO.FileStream(Target, System.IO.FileMode.Create, System.IO.FileAccess.Write);
        // '\0' keeps the source PDF version, and a null temp file keeps the work in memory. Append
        // mode true writes the signature as an incremental update, so signatures already in the
        // document stay intact.
        iTextSharp.text.pdf.PdfSignatureAppearance signatureAppearance = iTextSharp.text.pdf.PdfStamper.CreateSignature(pdfReader, fs, '\0', null, true).SignatureAppearance;

        DateTime myDateTime = System.DateTime.Now;

        string pName = "Sin Datos";

        // The subject is split on commas, and the last part containing "CN=" wins, stripped of
        // that prefix. With no such part the name stays "Sin Datos".
        string[] words = CertSelected.Subject.Split(',');

        for (int k = 0; k < words.Length; k++)
        {
            if (words[k].Contains("CN="))
            {
                pName = words[k].Replace("CN=", "").Trim();
            }
        }

        signatureAppearance.Layer2Font = new iTextSharp.text.Font(iTextSharp.text.Font.FontFamily.HELVETICA, 10, iTextSharp.text.Font.NORMAL);

        // Five text lines: legend, signer, date and time, reason and location. The time is
        // zero-padded as dd/MM/yyyy HH:mm, so hour 9 and minute 7 print as 09:07.
        string pLeyenda = Leyenda.ToUpper() + "\n" + "Firmado por: " + pName.ToUpper() + "\n"
                        + "Fecha y Hora: " + myDateTime.Day.ToString().PadLeft(2, '0') + "/" + myDateTime.Month.ToString().PadLeft(2, '0') + "/" + myDateTime.Year.ToString()
                        + " " + myDateTime.Hour.ToString().PadLeft(2, '0') + ":" + myDateTime.Minute.ToString().PadLeft(2, '0') + "\n"
                        + "Razón: " + pReason.ToUpper() + "\n"
                        + "Lugar: " + pLocation.ToUpper();

        signatureAppearance.Layer2Text = pLeyenda;

        // 0 is a sentinel for the last page; on a 12-page document it becomes 12.
        if (PageSign == 0)
        {
            PageSign = pdfReader.NumberOfPages;
        }

        // A4BR is also the default when Place is empty. With all four positions zero the box spans
        // x 340–600 and y 5–150 in PDF points from the lower-left corner, i.e. 260 wide and 145
        // high. Any nonzero position makes the caller's rectangle be used as given.
        if (Place == "" | Place == "A4BR")
        {
            if (posLeft == 0 & posBottom == 0 & posRight == 0 & posTop == 0)
            {
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(340, 5, 600, 150), PageSign, null);
            }
            else
            {
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(posLeft, posBottom, posRight, posTop), PageSign, null);
            }
        }

        // The top placements use fixed rectangles. A Place value matching none of these checks
        // sets no visible rectangle at all.
        if (Place == "A4TL")
        {
            signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(50, 750, 300, 900), PageSign, null);
        }

        if (Place == "A4TR")
        {
            signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(350, 750, 600, 900), PageSign, null);
        }

        if (Place == "A4BL")
        {
            // A4BL lays signatures side by side along the bottom, choosing the slot from the
            // number of signatures already in the file. For example, p = 2 gives x 215–325. With
            // six or more existing signatures no branch matches and no rectangle is set.
            int p = pdfReader.AcroFields.GetSignatureNames().Count;
            if (p == 0)
            {
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(5, 5, 105, 170), PageSign, null);
            }
            if (p == 1)
            {
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(110, 5, 210, 170), PageSign, null);
            }
            if (p == 2)
            {
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(215, 5, 325, 170), PageSign, null);
            }
            if (p == 3)
            {
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(330, 5, 430, 170), PageSign, null);
            }
            if (p == 4)
            {
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(435, 5, 535, 170), PageSign, null);
            }
            if (p == 5)
            {
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(540, 5, 640, 170), PageSign, null);
            }
        }

        // Only the A4BR/default placement certifies the document with no further changes
        // permitted; the other placements leave it as an ordinary approval signature.
        if (Place == "" | Place == "A4BR")
        {
            signatureAppearance.CertificationLevel = iTextSharp.text.pdf.PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED;
        }

        signatureAppearance.Reason = pReason;
        signatureAppearance.Location = pLocation;

        // DESCRIPTION mode draws only Layer2Text in the box, with no graphic or signer-name image.
        signatureAppearance.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;

        iTextSharp.text.pdf.security.IExternalSignature signature = null;

        // First the private key is converted into a BouncyCastle key pair. If that conversion
        // throws, the certificate object itself signs through X509Certificate2Signature. Both
        // paths use SHA-256.
        try
        {
            signature = new iTextSharp.text.pdf.security.PrivateKeySignature(Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(CertSelected.PrivateKey).Private, "SHA-256");
        }
        catch (Exception)
        {
            signature = new iTextSharp.text.pdf.security.X509Certificate2Signature(CertSelected, "SHA-256");
        }

        Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
        // The chain passed to the signature holds only the signer's own certificate, without
        // issuing certificates.
        Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(CertSelected.RawData) };

        List<iTextSharp.text.pdf.security.ICrlClient> crlList = new List<iTextSharp.text.pdf.security.ICrlClient>();

        try
        {
            // Only the first of the five URL slots is filled; the rest stay null.
            var wurls = new string[5];

            Org.BouncyCastle.X509.X509Certificate certi = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(CertSelected.GetRawCertData());
            const string idCDPExtensionConst = "2.5.29.31";
            var crldpext = new Org.BouncyCastle.Asn1.DerObjectIdentifier(idCDPExtensionConst);

            // The value looked up is the CRL distribution points extension. If the certificate
            // lacks it, GetExtensionValue returns null and the call throws. The catch then sets
            // crlList to null, and signing goes ahead without CRL data.
            byte[] octs = certi.GetExtensionValue(crldpext).GetEncoded();
            string wurlsA = System.Text.Encoding.UTF8.GetString(octs);

            wurls[0] = wurlsA;
            crlList.Add(new iTextSharp.text.pdf.security.CrlClientOnline(wurls));
        }
        catch (Exception)
        {
            crlList = null;
        }

        //'******************  TSA ********************'

        iTextSharp.text.pdf.security.ITSAClient tsaClient = null;

        // A timestamp client is built only when an address was read. A constructor failure leaves
        // tsaClient null, and the signature is then made without a timestamp.
        if (TSA != "S/TSA")
        {
            try
            {
                tsaClient = new iTextSharp.text.pdf.security.TSAClientBouncyCastle(TSA);
            }
            catch (Exception)
            {
                tsaClient = null;
            }
        }

        // An OCSP client is always supplied, independent of whether CRL or TSA data is available.
        iTextSharp.text.pdf.security.IOcspClient ocspClient = new iTextSharp.text.pdf.security.OcspClientBouncyCastle();

        try
        {
            // An estimated size of 0 lets iText size the signature container itself. CADES selects
            // the CAdES detached format. Only this step's failure is turned into an ERROR status;
            // earlier exceptions reach the caller.
            iTextSharp.text.pdf.security.MakeSignature.SignDetached(signatureAppearance, signature, chain, crlList, ocspClient, tsaClient, 0, iTextSharp.text.pdf.security.CryptoStandard.CADES);
        }
        catch (Exception Ex)
        {
            wStatus = "ERROR. " + Ex.Message;
        }

        // Closing the output stream completes the signed file; the reader is released after it.
        fs.Close();
        pdfReader.Close();

        return wStatus;

    }

}
