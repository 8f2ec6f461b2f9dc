/*
 * Reads and writes attendees in the local database through Entity Framework Core. Each method
 * builds its own DatabaseContext from the shared DbConfiguration and disposes it on return, so
 * nothing stays tracked between calls. Failures inside the try are logged and turned into null or
 * false. Updates find the stored row by AttendeeID and copy the incoming values onto it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MELSARIX.ExamApp.Mobile.Context;
using MELSARIX.ExamApp.Mobile.Context.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELSARIX.ExamApp.Mobile.Core.DataAccess.Repositories.Attendees
{
    public class AttendeeRepository : IAttendeeRepository
    {
        private readonly ILogger logger;
        private readonly DbConfiguration dbConfiguration;

        public AttendeeRepository(ILogger logger, DbConfiguration dbConfiguration)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dbConfiguration = dbConfiguration ?? throw new ArgumentNullException(nameof(dbConfiguration));
        }

        public async Task<Attendee> GetAttendeeById(Guid attendeeId)
        {
            // The context is created before the try, so an exception from its constructor reaches
            // the caller unlogged. Every method here follows this pattern.
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // Null both for an unknown id and for a failed query, so callers cannot tell the
                // two apart.
                return await context.Attendees.FirstOrDefaultAsync(a => a.AttendeeID == attendeeId);
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to fetch attendee by attendeeId from local database.");
                return null;
            }
        }

        public async Task<bool> AddAttendee(Attendee attendee)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                context.Attendees.Add(attendee);
                // Nothing is written before this save. An error here is logged and gives false.
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to add attendee to local database.");
                return false;
            }
        }

        /// <summary>
        /// Overwrites all scalar values of the stored attendee. Returns false when no attendee with
        /// that id exists.
        /// </summary>
        public async Task<bool> UpdateAttendee(Attendee attendee)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                var attendeeFromDatabase = await context.Attendees.FirstOrDefaultAsync(a => a.AttendeeID == attendee.AttendeeID);

                if (attendeeFromDatabase == null)
                {
                    return false;
                }

                // SetValues copies each same-named property of the passed object onto the tracked
                // row. Navigation properties are not included, so related entities stay as stored.
                context.Entry(attendeeFromDatabase).CurrentValues.SetValues(attendee);
                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to update attendee in local database.");
                return false;
            }
        }

        /// <summary>
        /// Adds the attendees that are not stored yet and updates the known ones, then saves once.
        /// </summary>
        public async Task<bool> SynchronizeAttendees(IEnumerable<Attendee> attendeesFromApi)
        {
            using var context = new DatabaseContext(this.dbConfiguration);

            try
            {
                // A null list throws inside the try and ends in a logged false. Each attendee
                // costs one query, so 40 attendees give 40 lookups but one save.
                foreach (var attendeeFromApi in attendeesFromApi)
                {
                    // The query does not see attendees only added earlier in this loop. An
                    // unstored id that appears twice in the list is therefore added twice, EF
                    // rejects tracking the second instance, and the method returns false with
                    // nothing saved.
                    var attendeeFromDatabase = await context.Attendees.FirstOrDefaultAsync(a => a.AttendeeID == attendeeFromApi.AttendeeID);

                    if (attendeeFromDatabase != null)
                    {
                        context.Entry(attendeeFromDatabase).CurrentValues.SetValues(attendeeFromApi);
                    }
                    else
                    {
                        context.Attendees.Add(attendeeFromApi);
                    }
                }

                await context.SaveChangesAsync();

                return true;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to synchronize attendees in local database.");
                return false;
            }
        }
    }
}
