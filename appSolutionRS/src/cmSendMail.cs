/*
 * Sends an HTML email over an authenticated, SSL-encrypted SMTP connection and reads parameter
 * rows from the secParam table. Send takes every setting from its arguments and turns a send
 * failure into an "ERROR. " status string. SelectNumericoDeParam fills the shared
 * Str_Param/Obj_Param arrays and runs its query through cmDB_app, using the connection string held
 * in the WPF application's Properties.
 */
using System;
using System.Linq;
using System.Windows;
using System.Net;
using System.Net.Mail;
using System.Data;

public class cmSendMail
{

    public string mailTo;
    public string mailFrom;
    public string mailSubject;
    public string mailBody;
    public string mailAuthentication;
    public string mailPassword;
    public string mailSmtpServer;

    public string acpConnStr;
    public string wStatus;

    public int Cant_Param;
    public string strDB;
    public DataSet dsDB;
    public cmDB_app cmd;

    /// <summary>
    /// Returns "OK" or "ERROR. " plus the exception message from sending. Only the Send call itself
    /// is guarded.
    /// </summary>
    public string Send(string mailTo,
                         string mailFromAddress,
                         string mailFromName,
                         string mailSubject,
                         string mailBody,
                         string mailAuthentication,
                         string mailPassword,
                         string mailSmtpServer,
                         int mailPort)
    {


        string msg = "OK";

        System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage();
        // MailAddress throws FormatException for a malformed sender or recipient address. That
        // happens before the try block, so it reaches the caller instead of becoming a status
        // string.
        System.Net.Mail.MailAddress from = new System.Net.Mail.MailAddress(mailFromAddress, mailFromName);

        message.From = from;
        message.To.Add(new System.Net.Mail.MailAddress(mailTo));

        message.Subject = mailSubject;
        message.Body = mailBody;
        // The body is sent as HTML, so markup in mailBody is rendered by the mail client.
        message.IsBodyHtml = true;

        System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient();
        client.Host = mailSmtpServer;
        client.Port = mailPort;
        client.UseDefaultCredentials = false;
        client.Credentials = new NetworkCredential(mailAuthentication, mailPassword);
        // SSL is always enabled, and the credentials are the explicit login and password passed
        // in.
        client.EnableSsl = true;
        client.DeliveryMethod = SmtpDeliveryMethod.Network;

        try
        {
            client.Send(message);
        }
        catch (Exception Ex)
        {
            msg = "ERROR. " + Ex.Message;
        }

        // Client and message are disposed on both the success and failure paths, since the catch
        // above does not return.
        client.Dispose();
        message.Dispose();

        return msg;

    }

    /// <summary>
    /// Returns the rows of secParam matching all three keys; the table may be empty. Errors from
    /// the property lookup or the database are rethrown.
    /// </summary>
    public DataTable SelectNumericoDeParam(int idEmpresa, int idParam, int idOrden)
    {

        try
        {

            strDB = "SELECT * FROM secParam WHERE idEmpresa = @idEmpresa AND idParam = @idParam AND idOrden = @idOrden";

            cmd = new cmDB_app();

            Cant_Param = 3;

            Str_Param[0] = "@idEmpresa";
            Obj_Param[0] = idEmpresa;

            Str_Param[1] = "@idParam";
            Obj_Param[1] = idParam;

            Str_Param[2] = "@idOrden";
            Obj_Param[2] = idOrden;

            acpConnStr = System.Windows.Application.Current.Properties["acpConnStr"].ToString();
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            // Only the first table of the DataSet is returned; the DataSet stays in dsDB.
            return dsDB.Tables[0];

        }
        catch (Exception)
        {
            throw;
        }

    }

    /// <summary>
    /// Field initializers run at construction, so these arrays exist before SelectNumericoDeParam
    /// fills them despite being declared last.
    /// </summary>
    public string[] Str_Param = new string[60];
    public object[] Obj_Param = new object[60];

}
