using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

public interface ISmsService
{
    /// <summary>
    /// Results are tuples, so check Success and read Error rather than relying on the Sent count.
    /// serviceName may be left empty.
    /// </summary>
    Task<(bool Success, int Sent, string Error)> SendAppointmentReminderSmsAsync(string mobile, string patientName, string praxisName, DateTime appointmentTime, string serviceName = "");
    Task<(bool Success, int Sent, string Error)> SendPasswordSmsAsync(string mobile, string patientName, string praxisName, string password);
    Task<(bool Success, int App, int Auto, int Quota, string Error)> GetSmsQuotaAsync();
}
