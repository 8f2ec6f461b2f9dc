/*
 * Records one synchronization as a row of the SynchronizationLogs table, keyed by a Guid that the
 * constructor assigns, with the user principal name and timestamp required.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MELSARIX.ExamApp.Mobile.Context.Models
{
    /// <summary>
    /// Enregistre date et utilisateur d'une synchronisation réussie
    /// </summary>
    public class SynchronizationLog
    {
        public SynchronizationLog()
        {
            SynchronizationLogId = Guid.NewGuid();
        }

        [Key]
        public Guid SynchronizationLogId { get; set; }

        [Required]
        public string UserPrincipalName { get; set; }

        [Required]
        public DateTime SynchronizationLogDateTime { get; set; }
    }
}
