/*
 * Finds a signing certificate in the Windows personal certificate store and checks it before
 * handing it back. Seek_Certificate picks one of four paths from whether a user identifier and an
 * issuer name are given. Without a user it shows the system selection dialog. With a user it scans
 * certificate subjects for a matching SERIALNUMBER part, and the ZEROSLEFT application property
 * chooses how that part is compared. Every path then runs RevokeAnalize, which downloads the
 * certificate's CRL, and requires a private key. The outcome leaves through pObjCert and pStatus
 * and also stays in the public fields.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;

public class SeekerCert
{

    /// <summary>
    /// Last certificate chosen or matched, kept even when it later fails the revocation or
    /// private-key check.
    /// </summary>
    public X509Certificate2 certSelected;

    /// <summary>
    /// Becomes true on a subject match in the user-search paths, before revocation and key checks.
    /// It can therefore be true while pObjCert is null; only pStatus "OK" means a usable
    /// certificate was returned.
    /// </summary>
    public bool CertificateFound;

    /// <summary>
    /// Index into collection of the matched certificate, set only by the user-only search path.
    /// </summary>
    public int kFound;
    /// <summary>
    /// One row per certificate in collection, holding its Subject string in column 0, in the same
    /// order as collection.
    /// </summary>
    public string[,] Data_Table;

    public X509Certificate2Collection collection;

    /// <summary>
    /// pStatus is "OK" exactly when pObjCert is set; otherwise it carries a Spanish message naming
    /// the failure. pStoreCert "Local" selects the machine store, and any other value selects the
    /// current user's store.
    /// </summary>
    public void Seek_Certificate(string pUser, string pIssuerName, string pStoreCert, bool seekRevoke,
                             out X509Certificate2 pObjCert, out string pStatus)
    {

        // Outputs and the found flag are reset first, so a path that finds nothing never leaves a
        // stale certificate behind.
        pObjCert = null;
        pStatus = "";
        CertificateFound = false;

        X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

        if (pStoreCert == "Local")
        {
            store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        }


        // The four conditions on pUser and pIssuerName are mutually exclusive, so exactly one
        // block below runs per call.
        if (pUser == "" & pIssuerName != "")
        {
            store.Open(OpenFlags.ReadOnly);

            // validOnly true keeps only certificates that pass chain validation, and the dialog
            // allows a single pick. Cancelling also yields an empty collection, which reports the
            // same "no certificates for that CA" message.
            X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(store.Certificates.Find(X509FindType.FindByIssuerName, pIssuerName, true), "Seleccionar el Certificado para Firmar",
                                                                                             "Pulse en Propiedades para ver el Titular", X509SelectionFlag.SingleSelection);

            if (scollection.Count > 0)
            {
                try
                {
                    X509Certificate2Enumerator enumerator = scollection.GetEnumerator();
                    // With SingleSelection the first enumerated item is the only one chosen.
                    enumerator.MoveNext();
                    certSelected = enumerator.Current;

                    // The non-short-circuit | evaluates RevokeAnalize, including its CRL download,
                    // even when seekRevoke is false; the revocation result only matters when
                    // seekRevoke is true.
                    if (!RevokeAnalize(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) | !seekRevoke)
                    {
                        if (certSelected.HasPrivateKey)
                        {
                            CertificateFound = true;
                            pObjCert = certSelected;
                            pStatus = "OK";
                        }
                        else
                        {
                            pStatus = "Certificado sin clave privada";
                        }
                    }
                    else
                    {
                        pStatus = "Certificado revocado";
                    }
                }
                catch (Exception)
                {
                    pStatus = "No pudo recuperarse el certificado";
                }
            }
            else
            {
                pStatus = "No hay certificados para esa AC";
            }
        }


        if (pUser != "" & pIssuerName != "")
        {
            store.Open(OpenFlags.ReadOnly);
            // Issuer-filtered and validOnly, the same filter as the dialog path but without user
            // interaction.
            collection = store.Certificates.Find(X509FindType.FindByIssuerName, pIssuerName, true);

            Data_Table = new string[collection.Count, 1];

            X509Certificate2Enumerator enumerator = collection.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 currentCertificate = enumerator.Current;
                // IndexOf places each subject on the row matching the certificate's position in
                // collection, so the loop below can map row k back to collection[k].
                Data_Table[collection.IndexOf(currentCertificate), 0] = currentCertificate.Subject;
            }

            int wstoreFound = 0;

            for (int k = 0; k < collection.Count; k++)
            {

                string[] words = Data_Table[k, 0].Split(',');

                for (int j = 0; j < words.Length; j++)
                {

                    // Only subject parts containing SERIALNUMBER are compared with pUser; the
                    // value in ZEROSLEFT picks the comparison rule.
                    if (words[j].Contains("SERIALNUMBER"))
                    {

                        // In Y mode the part must contain RUC. It is stripped of SERIALNUMBER, "="
                        // and RUC, then loses its last two characters. That result is compared
                        // with pUser minus its last character. Example: "
                        // SERIALNUMBER=RUC1234567890" becomes "1234567890", then "12345678"; pUser
                        // "123456789" trimmed by one also gives "12345678", a match.
                        if (System.Windows.Application.Current.Properties["ZEROSLEFT"].ToString() == "Y")
                        {

                            string wSn = "";

                            if (words[j].Contains("RUC"))
                            {
                                wSn = words[j].Replace("SERIALNUMBER", "").Trim();
                                wSn = wSn.Replace("=", "").Trim();
                                wSn = wSn.Replace("RUC", "").Trim();
                                wSn = wSn.Substring(0, wSn.Length - 2);
                                if (pUser.Substring(0, pUser.Length - 1).Trim() == wSn.Trim())
                                {
                                    CertificateFound = true;
                                    // Matching does not stop at the first hit, so when several
                                    // certificates match, the last one in collection wins.
                                    wstoreFound = k;
                                }
                            }
                        }

                        // In N mode any SERIALNUMBER part that merely contains the trimmed pUser
                        // as a substring counts as a match.
                        if (System.Windows.Application.Current.Properties["ZEROSLEFT"].ToString() == "N" && words[j].Contains(pUser.Trim()))
                        {
                            CertificateFound = true;
                            wstoreFound = k;
                        }
                    }
                }
            }


            if (CertificateFound)
            {
                // A new X509Certificate2 is built from the matched certificate's handle, and that
                // object is what is checked and returned.
                certSelected = new X509Certificate2(collection[wstoreFound].Handle);

                if (!RevokeAnalize(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) | !seekRevoke)
                {
                    if (certSelected.HasPrivateKey)
                    {
                        CertificateFound = true;
                        pObjCert = certSelected;
                        pStatus = "OK";
                    }
                    else
                    {
                        pStatus = "Certificado sin clave privada";
                    }
                }
                else
                {
                    pStatus = "Certificado revocado";
                }
            }
            else
            {
                pStatus = "No hay un certificado para ese usuario y esa AC";
            }
        }

        if (pUser == "" & pIssuerName == "")
        {
            store.Open(OpenFlags.ReadOnly);
            // With neither user nor issuer, the dialog lists every certificate valid at the
            // current time that also passes chain validation.
            collection = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);

            X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(collection, "Seleccionar el Certificado para Firmar",
                                                                                               "Pulse en Propiedades para ver el Titular", X509SelectionFlag.SingleSelection);

            if (scollection.Count > 0)
            {
                try
                {
                    X509Certificate2Enumerator enumerator = scollection.GetEnumerator();

                    enumerator.MoveNext();
                    certSelected = enumerator.Current;

                    if (!RevokeAnalize(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) | !seekRevoke)
                    {
                        if (certSelected.HasPrivateKey)
                        {
                            CertificateFound = true;
                            pObjCert = certSelected;
                            pStatus = "OK";
                        }
                        else
                        {
                            pStatus = "Certificado sin clave privada";
                        }
                    }
                    else
                    {
                        pStatus = "Certificado revocado";
                    }
                }
                catch (Exception)
                {
                    pStatus = "No pudo recuperarse el certificado";
                }
            }
            else
            {
                pStatus = "No hay certificados vigentes";
            }
        }

        if (pUser != "" & pIssuerName == "")
        {
            store.Open(OpenFlags.ReadOnly);

            // Same subject-matching search as the issuer path, but over all currently time-valid
            // certificates, with the match index stored in the kFound field.
            collection = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);

            Data_Table = new string[collection.Count, 1];

            X509Certificate2Enumerator enumerator = collection.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 currentCertificate = enumerator.Current;
                Data_Table[collection.IndexOf(currentCertificate), 0] = currentCertificate.Subject;
            }

            // kFound is reset per call, so with no match it stays 0 and is not used because
            // CertificateFound stays false.
            kFound = 0;
            for (int k = 0; k < collection.Count; k++)
            {

                string[] words = Data_Table[k, 0].Split(',');

                for (int j = 0; j < words.Length; j++)
                {

                    if (words[j].Contains("SERIALNUMBER"))
                    {

                        if (System.Windows.Application.Current.Properties["ZEROSLEFT"].ToString() == "Y")
                        {

                            string wSn = "";

                            if (words[j].Contains("RUC"))
                            {
                                wSn = words[j].Replace("SERIALNUMBER", "").Trim();
                                wSn = wSn.Replace("=", "").Trim();
                                wSn = wSn.Replace("RUC", "").Trim();
                                wSn = wSn.Substring(0, wSn.Length - 2);
                                if (pUser.Substring(0, pUser.Length - 1).Trim() == wSn.Trim())
                                {
                                    CertificateFound = true;
                                    kFound = k;
                                }
                            }
                        }

                        if (System.Windows.Application.Current.Properties["ZEROSLEFT"].ToString() == "N" && words[j].Contains(pUser.Trim()))
                        {
                            CertificateFound = true;
                            kFound = k;
                        }
                    }
                }
            }


            if (CertificateFound)
            {
                certSelected = new X509Certificate2(collection[kFound].Handle);

                if (!RevokeAnalize(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certSelected.GetRawCertData())) | !seekRevoke)
                {
                    if (certSelected.HasPrivateKey)
                    {
                        CertificateFound = true;
                        pObjCert = certSelected;
                        pStatus = "OK";
                    }
                    else
                    {
                        pStatus = "Certificado sin clave privada";
                    }
                }
                else
                {
                    pStatus = "Certificado revocado";
                }
            }
            else
            {
                pStatus = "No hay un certificado para ese usuario";
            }

        }

    }


    /// <summary>
    /// Returns true only when the certificate's own CRL lists it. Every failure counts as not
    /// revoked: a missing CRL distribution points extension, no http URL, a download error or an
    /// unparsable CRL.
    /// </summary>
    private static bool RevokeAnalize(Org.BouncyCastle.X509.X509Certificate certi)
    {
        bool wRevoked = false;

        try
        {
            Org.BouncyCastle.Asn1.DerObjectIdentifier oidCrlDistPoints = new Org.BouncyCastle.Asn1.DerObjectIdentifier("2.5.29.31");
            byte[] crlDistPointsDerEncodedBytes = certi.GetExtensionValue(oidCrlDistPoints).GetEncoded();
            // The DER bytes are decoded as text only to locate the URL embedded in them; the other
            // bytes are ignored.
            string urlCRL = System.Text.Encoding.UTF8.GetString(crlDistPointsDerEncodedBytes);
            int a = urlCRL.IndexOf("http");
            // The URL is cut from the first "http" through the end of ".crl". Example: with "http"
            // at index 10 and ".crl" at 40, the length is 40 − 10 + 4 = 34, covering indices
            // 10–43.
            int b = urlCRL.IndexOf(".crl") - a + 4;
            urlCRL = urlCRL.Substring(a, b);

            System.Net.WebClient client = new System.Net.WebClient();
            // The CRL is downloaded synchronously on every check, so each call waits on the
            // network.
            byte[] data = client.DownloadData(urlCRL);
            Org.BouncyCastle.X509.X509Crl crl1 = new Org.BouncyCastle.X509.X509CrlParser().ReadCrl(data);

            // IsRevoked looks up the certificate's serial number in the downloaded list.
            wRevoked = crl1.IsRevoked(certi);
        }
        catch (Exception)
        {
        }

        return wRevoked;

    }

}
