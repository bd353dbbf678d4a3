// Example of the library: the "COPIA SIN VALIDEZ LEGAL" copy of a payslip, then its detached PKCS#7 signature.
// Usage: mono example.exe <payslip_E.PDF> <certificate.pfx> <password>
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

public static class Program
{
    public static int Main(string[] args)
    {
        string source = Path.GetFullPath(args[0]);
        string folder = Path.GetDirectoryName(source);
        string name = Path.GetFileName(source);

        new appSolutionRS.CreatePDF().ProcessPDF(folder, name, "X");
        string copy = Path.Combine(folder, name.Replace("_E.PDF", "") + "_X.PDF");
        Console.WriteLine(File.Exists(copy) ? "Copia: " + copy : "No se escribió la copia " + copy);

        var certificate = new X509Certificate2(args[1], args[2], X509KeyStorageFlags.Exportable);
        bool signed = new SignerDoc().SignNow7(certificate, copy, copy + ".p7s", out string msg);
        Console.WriteLine("Firma: " + copy + ".p7s " + signed + " " + msg);
        return signed ? 0 : 1;
    }
}
