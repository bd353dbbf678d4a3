// Replacement of the iTextSharp 5 API for this project (namespace iTextSharp.text.pdf.security): hands the signing on to
// iTextSharp.LGPLv2.Core and BouncyCastle. The port has no CAdES, so CryptoStandard.CADES signs as the port's CMS.
extern alias lgpl;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard
    {
        CADES
    }

    public interface IExternalSignature
    {
    }

    public interface ICrlClient
    {
    }

    public interface IOcspClient
    {
    }

    public interface ITSAClient
    {
    }

    /// <summary>
    /// Signs with a BouncyCastle private key: the digest name is normalised by the port, the key
    /// type gives the encryption algorithm.
    /// </summary>
    public class PrivateKeySignature : IExternalSignature
    {
        internal readonly lgpl::iTextSharp.text.pdf.security.IExternalSignature Inner;

        public PrivateKeySignature(ICipherParameters pk, string hashAlgorithm)
        {
            Inner = new KeySigner(pk, hashAlgorithm);
        }

        private class KeySigner : lgpl::iTextSharp.text.pdf.security.IExternalSignature
        {
            private readonly ICipherParameters key;
            private readonly string hash;
            private readonly string encryption;

            public KeySigner(ICipherParameters key, string hashAlgorithm)
            {
                this.key = key;
                hash = lgpl::iTextSharp.text.pdf.security.DigestAlgorithms.GetDigest(
                    lgpl::iTextSharp.text.pdf.security.DigestAlgorithms.GetAllowedDigests(hashAlgorithm));
                if (key is RsaKeyParameters)
                {
                    encryption = "RSA";
                }
                else if (key is DsaKeyParameters)
                {
                    encryption = "DSA";
                }
                else if (key is ECKeyParameters)
                {
                    encryption = "ECDSA";
                }
                else
                {
                    throw new ArgumentException("Clave privada no soportada: " + key.GetType().Name);
                }
            }

            public string GetHashAlgorithm() => hash;

            public string GetEncryptionAlgorithm() => encryption;

            public byte[] Sign(byte[] message)
            {
                ISigner signer = SignerUtilities.GetSigner(hash + "with" + encryption);
                signer.Init(true, key);
                signer.BlockUpdate(message, 0, message.Length);
                return signer.GenerateSignature();
            }
        }
    }

    public class X509Certificate2Signature : IExternalSignature
    {
        internal readonly lgpl::iTextSharp.text.pdf.security.IExternalSignature Inner;

        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            Inner = new lgpl::iTextSharp.text.pdf.security.X509Certificate2Signature(certificate, hashAlgorithm);
        }
    }

    /// <summary>
    /// Downloads each CRL when the signature is made; names that are not absolute URLs and
    /// downloads that fail are left out.
    /// </summary>
    public class CrlClientOnline : ICrlClient
    {
        internal readonly lgpl::iTextSharp.text.pdf.security.ICrlClient Inner;

        public CrlClientOnline(params string[] crls)
        {
            var urls = new List<Uri>();
            foreach (string crl in crls)
            {
                if (Uri.TryCreate(crl, UriKind.Absolute, out Uri url))
                {
                    urls.Add(url);
                }
            }
            Inner = new Downloader(urls);
        }

        private class Downloader : lgpl::iTextSharp.text.pdf.security.ICrlClient
        {
            private readonly List<Uri> urls;

            public Downloader(List<Uri> urls)
            {
                this.urls = urls;
            }

            /// <summary>
            /// Both arguments are ignored: only the URLs given to the constructor are fetched, so
            /// with none the list comes back empty, where iTextSharp 5 falls back to the url
            /// argument or to the certificate's CRL distribution point.
            /// </summary>
            public ICollection<byte[]> GetEncoded(Org.BouncyCastle.X509.X509Certificate checkCert, string url)
            {
                var crls = new List<byte[]>();
                using (var client = new WebClient())
                {
                    foreach (Uri crl in urls)
                    {
                        try
                        {
                            crls.Add(client.DownloadData(crl));
                        }
                        catch (WebException)
                        {
                        }
                    }
                }
                return crls;
            }
        }
    }

    /// <summary>
    /// Asks the OCSP responder named in the signer's certificate; it needs the issuer, so a chain
    /// of one certificate carries no OCSP answer.
    /// </summary>
    public class OcspClientBouncyCastle : IOcspClient
    {
        internal lgpl::iTextSharp.text.pdf.IOcspClient For(IList<Org.BouncyCastle.X509.X509Certificate> chain)
        {
            if (chain.Count < 2)
            {
                return null;
            }
            string url = lgpl::iTextSharp.text.pdf.PdfPkcs7.GetOcspurl(chain[0]);
            return url == null ? null : new lgpl::iTextSharp.text.pdf.OcspClientBouncyCastle(chain[0], chain[1], url);
        }
    }

    public class TSAClientBouncyCastle : ITSAClient
    {
        internal readonly lgpl::iTextSharp.text.pdf.ITsaClient Inner;

        public TSAClientBouncyCastle(string url)
        {
            Inner = new lgpl::iTextSharp.text.pdf.TsaClientBouncyCastle(url);
        }
    }

    public static class MakeSignature
    {
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature,
                                        ICollection<Org.BouncyCastle.X509.X509Certificate> chain, ICollection<ICrlClient> crlList,
                                        IOcspClient ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            // Only the PrivateKeySignature and X509Certificate2Signature classes of this file are
            // accepted, and only CrlClientOnline entries in crlList; any other implementation
            // throws InvalidCastException here, where iTextSharp 5 takes any class that implements
            // the interface.
            var signature = externalSignature is PrivateKeySignature key ? key.Inner : ((X509Certificate2Signature)externalSignature).Inner;
            var crls = crlList?.Select(crl => ((CrlClientOnline)crl).Inner).ToList();
            // An OCSP or TSA client of another class is passed on as null and so left out, where
            // iTextSharp 5 would use it.
            var ocsp = (ocspClient as OcspClientBouncyCastle)?.For(chain.ToList());
            var tsa = (tsaClient as TSAClientBouncyCastle)?.Inner;
            lgpl::iTextSharp.text.pdf.security.MakeSignature.SignDetached(sap.Inner, signature, chain, crls, ocsp, tsa, estimatedSize,
                                                                       lgpl::iTextSharp.text.pdf.security.CryptoStandard.Cms);
            sap.Output.Close();
        }
    }
}
