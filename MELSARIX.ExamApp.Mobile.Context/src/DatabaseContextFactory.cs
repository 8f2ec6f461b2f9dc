/*
 * Builds a DatabaseContext for EF Core design-time tools through the options constructor, so
 * dbConfiguration stays null and OnConfiguring adds no file-based SQLite connection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace MELSARIX.ExamApp.Mobile.Context
{
    /// <summary>
    /// Factory de l'interface IDesignTimeDbContextFactory
    /// Pour plus d'info, voir https://github.com/aspnet/EntityFrameworkCore/issues/3722
    /// </summary>
    public class DatabaseContextFactory : IDesignTimeDbContextFactory<DatabaseContext>
    {
        public DatabaseContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<DatabaseContext>();
            // In-memory SQLite needs no database file for the tools to build the model.
            optionsBuilder.UseSqlite("Data Source=:memory:");
            return new DatabaseContext(optionsBuilder.Options);
        }
    }
}
