/*
 * Local storage contract for attendees: lookup by id, add, update, and merging a given list into
 * what is stored.
 */
using MELSARIX.ExamApp.Mobile.Context.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Attendees
{
    public interface IAttendeeRepository
    {
        Task<Attendee> GetAttendeeById(Guid attendeeId);

        Task<bool> AddAttendee(Attendee attendee);

        Task<bool> UpdateAttendee(Attendee attendee);

        Task<bool> SynchronizeAttendees(IEnumerable<Attendee> attendeesFromApi);
    }
}
