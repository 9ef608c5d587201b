/*
 * Contract for sending an email with a subject, a body and attachment file paths.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PraxismanagerV2.Core.Interfaces;

public interface IEmailService
{
    Task SendEmailAsync(string toEmail, string subject, string body, List<string> attachmentPaths);
}
