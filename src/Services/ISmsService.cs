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
    /// Results are tuples, so check Success and read Message rather than relying on the Remaining count.
    /// serviceName may be left empty.
    /// </summary>
    Task<(bool Success, int Remaining, string Message)> SendAppointmentReminderSmsAsync(string mobile, string patientName, string praxisName, DateTime appointmentTime, string serviceName = "");
    Task<(bool Success, int Remaining, string Message)> SendPasswordSmsAsync(string mobile, string patientName, string praxisName, string password);
    Task<(bool Success, int Limit, int Used, int Remaining, string Message)> GetSmsQuotaAsync();
}
