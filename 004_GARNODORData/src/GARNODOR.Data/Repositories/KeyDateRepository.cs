/*
 * Persists businesses' key dates and turns due ones into Keep in Touch follow-ups. SaveAsync trims
 * and checks the label, strips the time from Date and clamps RemindDaysBefore to 0–365. It then
 * detaches the saved entity, so later no-tracking reads never meet a second tracked copy.
 * CreateDueRemindersAsync loads the reminder-enabled dates and asks KeyDateReminderPlanner which
 * occurrence is due. It adds a follow-up for each due date whose business exists, stamps
 * LastReminderFor and saves everything in one call.
 */
using GARNODOR.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// EF Core implementation of <see cref="IKeyDateRepository"/>.
/// </summary>
public sealed class KeyDateRepository : IKeyDateRepository
{
    private readonly AppDbContext db;

    public KeyDateRepository(AppDbContext db)
    {
        this.db = db;
    }

    /// <inheritdoc />
    public Task<List<BusinessKeyDate>> GetForBusinessAsync(int businessId, CancellationToken cancellationToken = default)
    {
        // Sorting by month and then day ignores the year, so dates list in calendar order. Ties
        // fall back to Label.
        return db.BusinessKeyDates
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.Date.Month)
            .ThenBy(x => x.Date.Day)
            .ThenBy(x => x.Label)
            .ToListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<BusinessKeyDate> SaveAsync(BusinessKeyDate keyDate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keyDate);

        // A null or blank label becomes empty and is rejected before anything is written.
        var label = (keyDate.Label ?? "").Trim();
        if (label.Length == 0)
        {
            throw new InvalidOperationException("Enter a label for the key date, for example Birthday.");
        }

        if (keyDate.Id == 0)
        {
            // A fresh entity is built instead of adding the caller's object, so only the cleaned
            // fields listed here are stored.
            var added = new BusinessKeyDate
            {
                BusinessId = keyDate.BusinessId,
                Label = label,
                Date = keyDate.Date.Date,
                RepeatsYearly = keyDate.RepeatsYearly,
                RemindDaysBefore = Math.Clamp(keyDate.RemindDaysBefore, 0, 365),
                Notes = (keyDate.Notes ?? "").Trim(),
                CreatedAt = DateTime.UtcNow,
            };
            db.BusinessKeyDates.Add(added);
            await db.SaveChangesAsync(cancellationToken);
            // Detach: callers list these via AsNoTracking queries, and the shared
            // context must not keep the same entity tracked twice.
            db.Entry(added).State = EntityState.Detached;
            return added;
        }

        var existing = await db.BusinessKeyDates.FirstAsync(x => x.Id == keyDate.Id, cancellationToken);
        // Example: a yearly date moved from 3 May to 10 May clears LastReminderFor, so the new
        // occurrence can be reminded. Changing only RemindDaysBefore keeps the mark.
        if (existing.Date.Date != keyDate.Date.Date || existing.RepeatsYearly != keyDate.RepeatsYearly)
        {
            // Moving or re-scheduling the date re-arms its reminder.
            existing.LastReminderFor = null;
        }

        existing.Label = label;
        existing.Date = keyDate.Date.Date;
        existing.RepeatsYearly = keyDate.RepeatsYearly;
        existing.RemindDaysBefore = Math.Clamp(keyDate.RemindDaysBefore, 0, 365); // 0 = no reminder
        existing.Notes = (keyDate.Notes ?? "").Trim();
        await db.SaveChangesAsync(cancellationToken);
        db.Entry(existing).State = EntityState.Detached;
        return existing;
    }

    /// <inheritdoc />
    public async Task DeleteAsync(int keyDateId, CancellationToken cancellationToken = default)
    {
        var item = await db.BusinessKeyDates.FirstOrDefaultAsync(x => x.Id == keyDateId, cancellationToken);
        if (item is null)
        {
            return;
        }

        db.BusinessKeyDates.Remove(item);
        await db.SaveChangesAsync(cancellationToken);
        db.Entry(item).State = EntityState.Detached;
    }

    /// <inheritdoc />
    public async Task<List<BusinessFollowUp>> CreateDueRemindersAsync(DateTime today, CancellationToken cancellationToken = default)
    {
        // Dropping the time of day lets the planner's window checks work in whole days.
        today = today.Date;

        // Only dates that asked to be reminded need scanning.
        var candidates = (await db.BusinessKeyDates
                .Where(x => x.RemindDaysBefore > 0)
                .ToListAsync(cancellationToken))
            .Select(k => (KeyDate: k, Due: KeyDateReminderPlanner.DueOccurrence(k, today)))
            .Where(x => x.Due.HasValue)
            .ToList();

        // When nothing is due, no query or save follows.
        var created = new List<BusinessFollowUp>();
        if (candidates.Count == 0)
        {
            return created;
        }

        var businessIds = candidates.Select(x => x.KeyDate.BusinessId).Distinct().ToList();
        // One query fetches the names of every affected business. A key date whose business is
        // missing is skipped below and keeps its old LastReminderFor, so it is checked again on
        // the next run.
        var keepInTouchIds = await db.Businesses.AsNoTracking()
            .Where(b => businessIds.Contains(b.Id))
            .Select(b => new { b.Id, b.BusinessName })
            .ToDictionaryAsync(b => b.Id, b => b.BusinessName, cancellationToken);

        foreach (var (keyDate, due) in candidates)
        {
            if (!keepInTouchIds.TryGetValue(keyDate.BusinessId, out var name))
            {
                continue;
            }

            // The candidates were loaded with tracking, so the LastReminderFor change is written
            // by the same SaveChangesAsync as the new follow-up.
            var followUp = KeyDateReminderPlanner.BuildFollowUp(keyDate, due!.Value, name, today);
            db.BusinessFollowUps.Add(followUp);
            keyDate.LastReminderFor = due.Value; // never fire this occurrence twice
            created.Add(followUp);
        }

        await db.SaveChangesAsync(cancellationToken);
        // Clearing the tracker detaches the key dates and follow-ups, as SaveAsync does for single
        // entities.
        db.ChangeTracker.Clear();
        return created;
    }
}
