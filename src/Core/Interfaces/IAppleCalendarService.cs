/*
 * Contract for fetching Apple calendar events as appointment entities.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Core.Interfaces;

public interface IAppleCalendarService
{
    Task<List<AppointmentEntity>> FetchAppleEventsAsync();
}
