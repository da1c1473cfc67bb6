/*
 * The EF Core context for the gateway's cache. AddSQLiteDatabase creates its table from this
 * model, and making Key the primary key keeps at most one stored answer per path and query.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using selneNo.Domain.Entities;

namespace selneNo.Infra.Data;

[ExcludeFromCodeCoverage]
public class CacheDbContext(DbContextOptions<CacheDbContext> options) : DbContext(options)
{
    public DbSet<CacheObject> CacheObjects => Set<CacheObject>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CacheObject>().HasKey(cacheObject => cacheObject.Key);
    }
}
