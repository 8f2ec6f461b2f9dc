using System.IO;
using Microsoft.EntityFrameworkCore;

namespace MELSARIX.ExamApp.Mobile.Context
{
    /// <summary>
    /// Configuration de la base de données locale
    /// </summary>
    public class DbConfiguration
    {
        /// <summary>
        /// Building a configuration creates or upgrades the database file at once. A null folder
        /// makes Path.Combine throw before anything is opened.
        /// </summary>
        public DbConfiguration(string databaseDirectoryPath)
        {
            // Chemin de la base de données locale
            DatabasePath = Path.Combine(databaseDirectoryPath, DatabaseFileName);

            // Application des migrations
            using (var db = new DatabaseContext(this))
            {
                // DatabasePath must be set before this point, because OnConfiguring reads it when
                // Migrate opens the connection.
                db.Database.Migrate();
            }
        }

        /// <summary>
        /// Nom du fichier de la base de données locale
        /// </summary>
        public const string DatabaseFileName = "replay_db.db";

        /// <summary>
        /// Chemin complet de la base de données locale
        /// </summary>
        public string DatabasePath { get; }
    }
}
