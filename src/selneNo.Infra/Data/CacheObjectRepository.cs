/*
 * Reads and upserts CacheObject rows through CacheDbContext, one row per key, committing on each
 * Save.
 */
using System.Diagnostics.CodeAnalysis;
using selneNo.Domain.Entities;

namespace selneNo.Infra.Data;

[ExcludeFromCodeCoverage]
public class CacheObjectRepository
{
    #region Private fields

    private readonly CacheDbContext _context;

    #endregion

    #region Ctor

    public CacheObjectRepository(CacheDbContext context)
    {
        _context = context;
    }

    #endregion

    #region Public

    public CacheObject? Get(string key)
    {
        return _context.CacheObjects.Find(key);
    }

    /// <summary>
    /// Inserts the object, or replaces the stored one with the same key.
    /// </summary>
    public void Save(CacheObject cacheObject)
    {
        // An existing row is updated in place: SetValues copies the new answer onto the tracked
        // row. A second 200 GET for "/ping?x=1" therefore overwrites its status, content and
        // CreatedAt rather than adding a duplicate key.
        var stored = _context.CacheObjects.Find(cacheObject.Key);
        if (stored is null)
            _context.CacheObjects.Add(cacheObject);
        else
            _context.Entry(stored).CurrentValues.SetValues(cacheObject);

        _context.SaveChanges();
    }

    #endregion
}
