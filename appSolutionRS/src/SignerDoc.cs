/*
 * Produces two kinds of signed output with a certificate that holds a private key. SignNow7 writes
 * a detached CMS/PKCS#7 signature over a file's bytes. SignNowXML embeds an enveloped XML-DSig
 * signature into an XML document. Both return true on success and pass a message through their out
 * parameter. Only CryptographicException is caught, so file and XML parse errors reach the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

public class SignerDoc
{

    public bool SignNow7(System.Security.Cryptography.X509Certificates.X509Certificate2 certSelected, string filePathTextBox, string FileSigned, out string msg)
    {
        bool wResult = false;
        string wMessage = "";

        try
        {

            // The whole file is read into memory, and true makes the SignedCms detached, so the
            // output holds only the signature, not the file's content.
            System.IO.BinaryReader fs = new System.IO.BinaryReader(new System.IO.FileStream(filePathTextBox, System.IO.FileMode.Open, System.IO.FileAccess.Read));
            long flength = new System.IO.FileInfo(filePathTextBox).Length;
            SignedCms signedCms = new SignedCms(new ContentInfo(fs.ReadBytes((int)flength)), true);
            fs.Close();

            CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certSelected);

            // A signed signing-time attribute records the local clock at the moment of signing.
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
            // silent false lets Windows prompt the user, for example for a smart-card PIN, when
            // the key needs it.
            signedCms.ComputeSignature(signer, false);

            byte[] encodedMessage = signedCms.Encode();
            // Success is set once the encoding has been produced; the file write that follows is
            // not covered by the catch.
            wResult = true;

            using (Stream stream = File.Create(FileSigned))
            {
                stream.Write(encodedMessage, 0, encodedMessage.Length);
                wMessage = "El componente resultó OK";
            }

        }
        catch (CryptographicException exc)
        {
            wMessage = exc.Message;
            wResult = false;
        }

        msg = wMessage;
        return wResult;

    }

    public bool SignNowXML(System.Security.Cryptography.X509Certificates.X509Certificate2 certSelected, string filePathTextBox, string FileSigned, out string mensaje)
    {

        bool wResult = false;

        XmlDocument xmlDocument = new XmlDocument();
        // Whitespace must be preserved on load so that the saved document keeps the exact text
        // that was digested.
        xmlDocument.PreserveWhitespace = true;
        // Loading happens outside the try, so a missing file or malformed XML throws to the
        // caller.
        xmlDocument.Load(filePathTextBox);

        try
        {

            System.Security.Cryptography.X509Certificates.X509Certificate2 certNoPrivate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certSelected);
            // certificatex is rebuilt from the raw certificate bytes, which carry no key, and the
            // original certificate's private key is then attached to it.
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificatex = new System.Security.Cryptography.X509Certificates.X509Certificate2(new System.Security.Cryptography.X509Certificates.X509Certificate2(certNoPrivate.RawData, "", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet));
            certificatex.PrivateKey = certNoPrivate.PrivateKey;

            SignedXml signedXml = new SignedXml(xmlDocument) { SigningKey = certificatex.PrivateKey };

            Reference reference = new Reference();
            // An empty Uri references the whole document. The enveloped transform leaves the
            // Signature element out of the digest, so appending it afterwards does not break
            // verification.
            reference.Uri = "";

            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();

            // Two X509Data clauses are written: one with the whole certificate chain, and one with
            // the certificate plus its subject name.
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificatex, X509IncludeOption.WholeChain));

            KeyInfoX509Data xData = new KeyInfoX509Data(certificatex);
            xData.AddSubjectName(certificatex.SubjectName.Name);
            signedXml.KeyInfo.AddClause(xData);
            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // The signature becomes the last child of the root element, and the document is saved
            // under FileSigned.
            xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(xmlDigitalSignature, true));
            xmlDocument.Save(FileSigned);

            wResult = true;
            mensaje = "El componente resultó OK";

        }
        catch (CryptographicException exc)
        {
            mensaje = exc.Message;
            wResult = false;
        }

        return wResult;

    }

}
