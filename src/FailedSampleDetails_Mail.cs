/*
 * Sends an HTML notice that samples failed, with the failed-samples file attached and the
 * configured logo embedded inline, through SMTP on port 587 with SSL. Its settings come from the
 * inherited configuration properties, and it returns without sending when the host, sender,
 * receiver or password is missing. GetBody builds the HTML and fills the static inline resource
 * that the HTML view then links. Sending is tried up to three times, and the status lines
 * collected along the way are printed at the end.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace OneStep
{
    class FailedSampleDetails_Mail : Base_Properties
    {
        #region Public Methods
        /// <summary>
        /// failedSamplesFile must name an existing file, since the Attachment constructor opens it.
        /// </summary>
        public void SendFailedSamplesMail(string failedSamplesFile)
        {

            if (Host == null || Sender == null || Receiver == null || Password == null ) return;
            IPHostEntry host;
            string hostName = Dns.GetHostName();
            host = Dns.GetHostEntry(hostName);
            // Uses the machine's first IPv4 address in the body; First throws if the host has
            // none.
            IPAddress ipaddress = host.AddressList.Where(n => n.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).First();
            System.Collections.Generic.List<string> lstLogs = new System.Collections.Generic.List<string>();
            // GetBody must run before the view is built because it creates the shared inline logo
            // resource that the HTML view attaches.
            string bodyContent = GetBody(ipaddress);
            AlternateView htmlView = AlternateView.CreateAlternateViewFromString(bodyContent, null, MediaTypeNames.Text.Html);
            htmlView.LinkedResources.Add(inline);
            MailMessage mailMessage = new MailMessage();
            mailMessage.AlternateViews.Add(htmlView);
            mailMessage.IsBodyHtml = true;
            // The same HTML is set as the body and as the alternate view, and the view carries the
            // linked logo.
            mailMessage.Body = bodyContent;
            mailMessage.From = new MailAddress(Sender);
            mailMessage.To.Add(new MailAddress(Receiver));
            mailMessage.Priority = MailPriority.High;
            mailMessage.Subject = string.Format("Sample failed in this project " + ProjectName);
            // Create  the file attachment for this e-mail message.  
            Attachment data = new Attachment(failedSamplesFile);
            // Add the file attachment to this e-mail message.  
            mailMessage.Attachments.Add(data);
            SmtpClient smtp = new SmtpClient(Host, 587);
            smtp.EnableSsl = true;
            smtp.UseDefaultCredentials = false;
            // The password is copied character by character into a SecureString for the
            // credential.
            SecureString passwordSecure = new SecureString();
            foreach (char c in Password)
            {
                passwordSecure.AppendChar(c);
            }
            smtp.Credentials = new NetworkCredential(Sender, passwordSecure);
            // At most three attempts: success sets attempt to 3 to leave the loop, and each
            // failure logs its zero-based attempt number and waits ten seconds, the last failure
            // included.
            int attempt = 0;
            while (attempt < 3)
            {
                try
                {
                    smtp.Send(mailMessage);
                    lstLogs.Add("Automation status has been sent...");
                    attempt = 3;
                }
                catch (Exception ex)
                {
                    lstLogs.Add(ex.Message);
                    lstLogs.Add(string.Format("Sending Mail Attemp - {0}", attempt));
                    Thread.Sleep(10000);
                    attempt++;
                }
            }
            lstLogs.ForEach(Console.WriteLine);
            mailMessage.Dispose();
            smtp.Dispose();
        }
        #endregion

        #region Body for the Mail
        /// <summary>
        /// Static, so it is shared by all instances and replaced on each GetBody call.
        /// </summary>
        private static LinkedResource inline;
        private string GetBody(IPAddress ip)
        {
            StringBuilder newBody = new StringBuilder();
            // Logo must be a readable file path; the img tag refers to it by a new GUID content id
            // that matches this resource, so mail clients show it inline.
            inline = new LinkedResource(Logo, "image/jpeg");
            inline.ContentId = Guid.NewGuid().ToString();
            newBody.Append("<html bgcolor='#F6F6F6'><p>Hi Team,<br> The " + ProjectName + " project samples are failed, please refer the attached file for sample location.</p><br><table width=500%><tr bgcolor='#E4E4E4'><td width=100%><img src='cid:" + inline.ContentId + "'></img></td></table>");
            newBody.Append("<tr><td><table width='500%' bgcolor='#4BACC6'><thead bgcolor='#4BACC6' color='White' align='left'><tr width='100%'><td><b>Machine Details</b></td></tr></thead></table></td></tr><tr><td><table width='100%' bgcolor='#D2EAF1'><tbody  align='left'>");
            newBody.Append("<tr  bgcolor='#E4E4E4'><td width='100%'>Machine Name:" + System.Environment.MachineName + "(" + ip + ") </td>");
            newBody.Append("<tr  bgcolor='#E4E4E4'><td width='100%'>Project Name: " + ProjectName + " </td>");
            newBody.Append("</table></td></tr></table></td></tr></table><br>");
            newBody.Append("</table></td></tr></table></td></tr></table><br>");
            newBody.Append("Thanks,<br><br>");
            newBody.Append("Grid Testing Team<br>Northwind Software.</html>");
            return newBody.ToString();
        }
        #endregion
    }
}
