using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using MELSARIX.ExamApp.Mobile.Context.Models;

namespace MELSARIX.ExamApp.Mobile.Context
{
    /// <summary>
    /// Context de la base de données locale
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// Stays null when the context is built from DbContextOptions, so OnConfiguring then adds
        /// no provider of its own.
        /// </summary>
        private readonly DbConfiguration dbConfiguration;

        /// <summary>
        /// Table des examens
        /// </summary>
        public virtual DbSet<Exam> Exams { get; set; }

        /// <summary>
        /// Table des candidats
        /// </summary>
        public virtual DbSet<Attendee> Attendees { get; set; }

        /// <summary>
        /// Table des fichiers d'examen oral
        /// </summary>
        public virtual DbSet<OralExamFile> OralExamFiles { get; set; }

        /// <summary>
        /// Table du protocole
        /// </summary>
        public virtual DbSet<Protocol> Protocols { get; set; }

        /// <summary>
        /// Table des SynchronisationLog
        /// </summary>
        public virtual DbSet<SynchronizationLog> SynchronizationLogs { get; set; }

        /// <summary>
        /// Runtime constructor: the SQLite file path comes from the given configuration when the
        /// context is configured.
        /// </summary>
        public DatabaseContext(DbConfiguration dbConfiguration)
        {
            this.dbConfiguration = dbConfiguration;
        }

        /// <summary>
        /// Used by the design-time factory, where the options already carry the SQLite provider.
        /// </summary>
        public DatabaseContext(DbContextOptions<DatabaseContext> options) : base(options)
        {
        }

        /// <summary>
        /// Paramétrage de la connexion à la base de données
        /// </summary>
        /// <param name="optionsBuilder">Le contructeur d'options</param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Only skipped for the options-based constructor; calling UseSqlite here as well would
            // configure the provider twice.
            if (dbConfiguration != null)
            {
                optionsBuilder.UseSqlite($"Filename={dbConfiguration.DatabasePath}");
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Valeurs par défaut des propriétés à durée de vie très courte
            modelBuilder.Entity<Attendee>().Property(at => at.IsConfirmed).HasDefaultValue(false);
            // Database-side defaults, used when an insert leaves these columns out.
            modelBuilder.Entity<Attendee>().Property(at => at.PresenceStateID).HasDefaultValue(0);
            modelBuilder.Entity<Exam>().Property(ex => ex.ExamStateID).HasDefaultValue(0);
        }
    }
}
