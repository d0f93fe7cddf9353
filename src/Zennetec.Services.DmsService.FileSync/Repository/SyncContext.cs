using Microsoft.EntityFrameworkCore;
using System.IO;
using Zennetec.Services.DmsService.FileSync.Helpers;

namespace Zennetec.Services.DmsService.FileSync.Repository
{
    /// <summary>
    /// The local SQLite store in the application's data folder; its schema is made on first use.
    /// </summary>
    public class SyncContext : DbContext
    {
        public DbSet<SyncSettings> Settings { get; set; }

        public DbSet<Folder> Folders { get; set; }

        public DbSet<Document> Documents { get; set; }

        public DbSet<ConflictedDocument> Conflicts { get; set; }

        public DbSet<Configuration> Configurations { get; set; }

        public SyncContext()
        {
            Database.EnsureCreated();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={Path.Combine(DataHelper.GetDataFolder(), "sync.db")}");
        }
    }
}
