// Stand-in for the GALREVAN FileManagementService platform module (not the real one): its EF Core context on the shared database.
using System.Text.Json;
using GALREVAN.FileManagementService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.DB
{
    /// <summary>
    /// Nodes ([dbo].[VirtualFolders]), their metadata rows ([dbo].[MetadataEntities]), access lists
    /// ([dbo].[ACLItems]) and files ([dbo].[Files]). Registered without a provider; the host
    /// points it at the shared database.
    /// </summary>
    public class FileMngDataContext : DbContext
    {
        public FileMngDataContext(DbContextOptions<FileMngDataContext> options) : base(options) { }

        public DbSet<NodeEntity> NodeEntities => Set<NodeEntity>();
        public DbSet<MetadataEntity> MetadataEntities => Set<MetadataEntity>();
        public DbSet<ACLItemEntity> ACLItems => Set<ACLItemEntity>();
        public DbSet<FileEntity> Files => Set<FileEntity>();

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            PackJsonColumns();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            PackJsonColumns();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        /// <summary>Writes the object properties kept as JSON columns into those columns.</summary>
        private void PackJsonColumns()
        {
            foreach (var entry in ChangeTracker.Entries<NodeEntity>().Where(e => e.State is EntityState.Added or EntityState.Modified))
            {
                entry.Entity.LabelsJson = entry.Entity.LabelsObjs == null ? null : JsonSerializer.Serialize(entry.Entity.LabelsObjs);
                entry.Entity.FileMetadata = entry.Entity.FileMetadataObject == null ? null : JsonSerializer.Serialize(entry.Entity.FileMetadataObject);
            }
            foreach (var entry in ChangeTracker.Entries<FileEntity>().Where(e => e.State is EntityState.Added or EntityState.Modified))
                entry.Entity.FileMetadata = entry.Entity.FileMetadataObject == null ? null : JsonSerializer.Serialize(entry.Entity.FileMetadataObject);
        }

        /// <summary>Reads the JSON columns back into their object properties.</summary>
        public static void UnpackJsonColumns(NodeEntity node)
        {
            node.LabelsObjs = string.IsNullOrWhiteSpace(node.LabelsJson) ? null : JsonSerializer.Deserialize<List<string>>(node.LabelsJson);
            node.FileMetadataObject = string.IsNullOrWhiteSpace(node.FileMetadata) ? null : JsonSerializer.Deserialize<FileMetadata>(node.FileMetadata);
        }

        public static void UnpackJsonColumns(FileEntity file) =>
            file.FileMetadataObject = string.IsNullOrWhiteSpace(file.FileMetadata) ? null : JsonSerializer.Deserialize<FileMetadata>(file.FileMetadata);
    }
}
