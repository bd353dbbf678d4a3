/*
 * Tests SignerDoc.SignNow7 by signing a temporary file with a certificate loaded from a PFX beside
 * the test binaries, then decoding and verifying the written signature with SignedCms.
 */
using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class SignerTests
{
    /// <summary>
    /// Each call loads a fresh certificate instance with its private key marked exportable.
    /// </summary>
    internal static X509Certificate2 Signer()
    {
        return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "signer.pfx"), "prueba", X509KeyStorageFlags.Exportable);
    }

    [Fact]
    public void SignNow7_WritesADetachedSignatureOfTheFile()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "Recibo 2024032_20123456789");
        // Prefilling the output with 100000 bytes lets the length check show SignNow7 replaced or
        // truncated the existing file rather than writing over its start.
        File.WriteAllBytes(file + ".p7s", new byte[100000]);

        bool signed = new SignerDoc().SignNow7(Signer(), file, file + ".p7s", out string msg);

        Assert.True(signed);
        Assert.Equal("El componente resultó OK", msg);
        Assert.True(new FileInfo(file + ".p7s").Length < 100000);
        // Detached mode: the content comes from the original file and the .p7s holds only the
        // signature; CheckSignature(true) checks the signature without validating the certificate
        // chain.
        var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(file)), true);
        cms.Decode(File.ReadAllBytes(file + ".p7s"));
        cms.CheckSignature(true);
        File.Delete(file);
        File.Delete(file + ".p7s");
    }

    [Fact]
    public void SignNow7_WithoutPrivateKey_GivesFalseAndTheMessage()
    {
        string file = Path.GetTempFileName();

        // Rebuilding from RawData keeps only the public certificate, dropping the private key.
        bool signed = new SignerDoc().SignNow7(new X509Certificate2(Signer().RawData), file, file + ".p7s", out string msg);

        Assert.False(signed);
        Assert.NotEqual("", msg);
        File.Delete(file);
    }
}
