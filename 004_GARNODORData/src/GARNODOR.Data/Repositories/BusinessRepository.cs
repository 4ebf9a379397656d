/*
 * Reads and writes Business rows in a SQLite database through an Entity Framework context, and
 * serves list, search, direct-mail, dashboard, import and delete requests. Most searches start
 * from an untracked query and stack filters on it, so the page method and the count method for the
 * same criteria share one query builder and agree on which rows match. Smart search first gets
 * matching ids from a full-text index over raw SQL, then narrows them with LINQ filters. Imports
 * run in chunks of 500 inside one transaction, and key dates are saved only after their businesses
 * have database ids.
 */
using GARNODOR.Core.Businesses;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Importing.Duplicates;
using GARNODOR.Core.Importing.Execution;
using GARNODOR.Core.Importing.Records;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Search;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// Each write goes through NormalizeForSave, so timestamps, default statuses and mirrored fields
/// are filled the same way whichever path saved the row.
/// </summary>
public class BusinessRepository : IBusinessRepository
{
    private readonly AppDbContext db;
    /// <summary>
    /// Turns user-entered terms into the form they are compared in, against columns that the
    /// queries lower-case before the Contains match.
    /// </summary>
    private readonly ISearchNormalizationService searchNormalizationService;

    public BusinessRepository(AppDbContext db, ISearchNormalizationService searchNormalizationService)
    {
        this.db = db;
        this.searchNormalizationService = searchNormalizationService;
    }

    public async Task<List<Business>> GetAllAsync()
    {
        return await db.Businesses.AsNoTracking().OrderBy(x => x.BusinessName).ToListAsync();
    }

    /// <summary>
    /// Businesses with a blank name get a "Business #id" label, so every id maps to a displayable
    /// string.
    /// </summary>
    public async Task<Dictionary<int, string>> GetBusinessNamesAsync()
    {
        return await db.Businesses
            .AsNoTracking()
            .Select(x => new { x.Id, x.BusinessName })
            .ToDictionaryAsync(
                x => x.Id,
                x => string.IsNullOrWhiteSpace(x.BusinessName) ? $"Business #{x.Id}" : x.BusinessName);
    }

    /// <summary>
    /// Projects only the fields used for duplicate matching. Address falls back to Street when it
    /// is blank, so rows saved with only a street still take part.
    /// </summary>
    public async Task<List<DuplicateCandidate>> GetDuplicateDetectionCandidatesAsync()
    {
        return await db.Businesses
            .AsNoTracking()
            .Select(x => new DuplicateCandidate
            {
                ExistingBusinessId = x.Id,
                BusinessName = x.BusinessName,
                CorporationNumber = x.CorporationNumber,
                Address = !string.IsNullOrWhiteSpace(x.Address) ? x.Address : x.Street,
                City = x.City,
                Province = x.Province,
                PostalCode = x.PostalCode,
                Phone = x.Phone,
                Email = x.Email,
                Website = x.Website,
                ContactPerson = x.ContactPerson,
                MobileNo = x.MobileNo,
                FaxNo = x.FaxNo,
                Other1 = x.Other1,
                Other2 = x.Other2,
                Other3 = x.Other3
            })
            .ToListAsync();
    }

    /// <summary>
    /// Newest first by CreatedAt. With count = 100, only the 100 most recently created rows are
    /// returned.
    /// </summary>
    public async Task<List<Business>> GetRecentAsync(int count = 100)
    {
        return await db.Businesses.AsNoTracking().OrderByDescending(x => x.CreatedAt).Take(count).ToListAsync();
    }

    /// <summary>
    /// Values are trimmed before Distinct, so "Retail" and " Retail" come back as a single entry.
    /// Blank and null categories are left out.
    /// </summary>
    public async Task<List<string>> GetDistinctCategoriesAsync()
    {
        return await db.Businesses
            .AsNoTracking()
            .Where(x => !string.IsNullOrWhiteSpace(x.Category))
            .Select(x => x.Category.Trim())
            .Distinct()
            .OrderBy(x => x)
            .ToListAsync();
    }

    public async Task<List<string>> GetDistinctIndustriesAsync()
    {
        return await db.Businesses
            .AsNoTracking()
            .Where(x => !string.IsNullOrWhiteSpace(x.Industry))
            .Select(x => x.Industry.Trim())
            .Distinct()
            .OrderBy(x => x)
            .ToListAsync();
    }

    /// <summary>
    /// Free-text search with no extra filters. It returns at most maxResults rows, 250 by default.
    /// </summary>
    public async Task<List<Business>> SearchAsync(string searchText, int maxResults = 250)
        => await SearchInternalAsync(searchText, "", "", "", maxResults);

    /// <summary>
    /// Same search with optional city, province and status filters. This overload always caps the
    /// result at 500 rows.
    /// </summary>
    public async Task<List<Business>> SearchAsync(
        string searchText,
        string city = "",
        string province = "",
        string statusOrCategory = "")
        => await SearchInternalAsync(searchText, city, province, statusOrCategory, 500);

    /// <summary>
    /// Every filter given here is ANDed onto the query. Blank or whitespace arguments add nothing,
    /// so a call with all-blank input returns the first maxResults businesses by name.
    /// </summary>
    private async Task<List<Business>> SearchInternalAsync(
        string searchText,
        string city,
        string province,
        string statusOrCategory,
        int maxResults)
    {
        IQueryable<Business> query = db.Businesses.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The term is normalized once and matched as a substring against 15 lower-cased
            // columns. A row matches if any one of them contains it, and null columns count as
            // empty strings.
            string term = searchNormalizationService.Normalize(searchText);

            query = query.Where(x =>
                (x.BusinessName ?? "").ToLower().Contains(term) ||
                (x.BusinessNumber ?? "").ToLower().Contains(term) ||
                (x.CorporationNumber ?? "").ToLower().Contains(term) ||
                (x.BusinessType ?? "").ToLower().Contains(term) ||
                (x.City ?? "").ToLower().Contains(term) ||
                (x.Province ?? "").ToLower().Contains(term) ||
                (x.PostalCode ?? "").ToLower().Contains(term) ||
                (x.Phone ?? "").ToLower().Contains(term) ||
                (x.Email ?? "").ToLower().Contains(term) ||
                (x.Website ?? "").ToLower().Contains(term) ||
                (x.Category ?? "").ToLower().Contains(term) ||
                (x.Industry ?? "").ToLower().Contains(term) ||
                (x.NaicsCode ?? "").ToLower().Contains(term) ||
                (x.Status ?? "").ToLower().Contains(term) ||
                (x.CrmStatus ?? "").ToLower().Contains(term));
        }

        if (!string.IsNullOrWhiteSpace(city))
        {
            string cityTerm = searchNormalizationService.Normalize(city);
            query = query.Where(x => (x.City ?? "").ToLower().Contains(cityTerm));
        }

        if (!string.IsNullOrWhiteSpace(province))
        {
            string provinceTerm = searchNormalizationService.Normalize(province);
            query = query.Where(x => (x.Province ?? "").ToLower().Contains(provinceTerm));
        }

        // One value is checked against five classification columns, so "active" can match either a
        // Status or a CrmStatus.
        if (!string.IsNullOrWhiteSpace(statusOrCategory))
        {
            string filter = searchNormalizationService.Normalize(statusOrCategory);
            query = query.Where(x =>
                (x.Status ?? "").ToLower().Contains(filter) ||
                (x.CrmStatus ?? "").ToLower().Contains(filter) ||
                (x.Category ?? "").ToLower().Contains(filter) ||
                (x.Industry ?? "").ToLower().Contains(filter) ||
                (x.BusinessType ?? "").ToLower().Contains(filter));
        }

        return await query.OrderBy(x => x.BusinessName).Take(maxResults).ToListAsync();
    }

    /// <summary>
    /// Returns one page of smart-search results. MaxResults is clamped to 1..25000 (0 becomes 1,
    /// 100000 becomes 25000), and a negative skip is treated as 0.
    /// </summary>
    public async Task<List<Business>> SearchSmartAsync(BusinessSearchCriteria criteria, int skip = 0)
    {
        IQueryable<Business> query = await BuildSmartSearchQueryAsync(criteria);
        int limit = Math.Clamp(criteria.MaxResults, 1, 25000);

        // When a duplicate key is active, the query already holds only rows whose key is shared.
        // Sorting by that key with ordinal comparison puts each duplicate group together, and name
        // and id break ties so paging stays stable. The ordering and paging run in memory because
        // the key is computed in C#.
        if (DuplicateKeys.IsActive(criteria.Duplicates))
        {
            // Duplicate detection depends on normalization plus post-ordering.
            var duplicateSourceList = await query.ToListAsync();
            return duplicateSourceList
                .OrderBy(x => DuplicateKeys.KeyFor(criteria.Duplicates, x), StringComparer.Ordinal)
                .ThenBy(x => x.BusinessName)
                .ThenBy(x => x.Id)
                .Skip(Math.Max(0, skip))
                .Take(limit)
                .ToList();
        }

        // Without duplicate mode, ordering and paging are translated to SQL. Id is the last
        // tie-breaker, so pages do not overlap between calls.
        return await query
            .OrderBy(x => x.BusinessName)
            .ThenBy(x => x.City)
            .ThenBy(x => x.Id)
            .Skip(Math.Max(0, skip))
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Uses the same builder as SearchSmartAsync, duplicate filtering included, so the total
    /// matches what paging can reach.
    /// </summary>
    public async Task<int> CountForSmartSearchAsync(BusinessSearchCriteria criteria)
    {
        IQueryable<Business> query = await BuildSmartSearchQueryAsync(criteria);
        return await query.CountAsync();
    }

    /// <summary>
    /// Builds the shared smart-search query. It does not order or page, so callers can either count
    /// it or fetch a page from it.
    /// </summary>
    private async Task<IQueryable<Business>> BuildSmartSearchQueryAsync(BusinessSearchCriteria criteria)
    {
        ArgumentNullException.ThrowIfNull(criteria);

        IQueryable<Business> query = db.Businesses.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(criteria.SearchText))
        {
            // Text search goes through the full-text index rather than LIKE. If nothing matches,
            // Where(x => false) returns zero rows instead of dropping the text condition and
            // returning everything.
            List<int> matchingIds = await GetFullTextMatchIdsAsync(criteria.SearchText);
            query = matchingIds.Count > 0
                ? query.Where(x => EF.Parameter(matchingIds).Contains(x.Id))
                : query.Where(x => false);
        }

        query = ApplyContainsFilter(query, criteria.City, x => x.City);
        query = ApplyContainsFilter(query, criteria.Province, x => x.Province);
        query = ApplyContainsFilter(query, criteria.Category, x => x.Category);
        query = ApplyContainsFilter(query, criteria.Source, x => x.Source);

        if (!string.IsNullOrWhiteSpace(criteria.RecordType))
        {
            // Record type is matched by exact equality after normalization, unlike the substring
            // filters around it.
            string recordType = RecordTypes.Normalize(criteria.RecordType);
            query = query.Where(x => x.RecordType == recordType);
        }

        if (!string.IsNullOrWhiteSpace(criteria.Status))
        {
            string status = searchNormalizationService.Normalize(criteria.Status);
            query = query.Where(x => (x.Status ?? "").ToLower().Contains(status) ||
                                     (x.CrmStatus ?? "").ToLower().Contains(status));
        }

        // DataQuality labels must match these strings exactly. Null or any other label leaves the
        // query unfiltered.
        query = criteria.DataQuality switch
        {
            "Complete contact" => query.Where(x => x.Email != "" && x.Phone != "" && x.Website != ""),
            "Missing email" => query.Where(x => x.Email == "" || x.Email == null),
            "Missing phone" => query.Where(x => x.Phone == "" || x.Phone == null),
            "Missing website" => query.Where(x => x.Website == "" || x.Website == null),
            "Missing any contact" => query.Where(x => x.Email == "" || x.Email == null || x.Phone == "" || x.Phone == null || x.Website == "" || x.Website == null),
            "Having email" => query.Where(x => x.Email != "" && x.Email != null),
            "Having phone" => query.Where(x => x.Phone != "" && x.Phone != null),
            "Having website" => query.Where(x => x.Website != "" && x.Website != null),
            "Missing city" => query.Where(x => (x.City ?? "").Trim() == ""),
            "Missing province" => query.Where(x => (x.Province ?? "").Trim() == ""),
            "Missing country" => query.Where(x => (x.Country ?? "").Trim() == ""),
            "Having city" => query.Where(x => (x.City ?? "").Trim() != ""),
            "Having province" => query.Where(x => (x.Province ?? "").Trim() != ""),
            "Having country" => query.Where(x => (x.Country ?? "").Trim() != ""),
            _ => query
        };

        // Loads a slim projection of every row that passed the earlier filters and groups it by
        // the chosen duplicate key. Groups with a null key, or with only one member, are dropped.
        // For example, three rows sharing one key and a fourth with a unique key leave only the
        // three ids.
        if (DuplicateKeys.IsActive(criteria.Duplicates))
        {
            List<Business> candidates = await query
                .Select(x => new Business
                {
                    Id = x.Id,
                    BusinessName = x.BusinessName,
                    Email = x.Email,
                    Phone = x.Phone,
                    Website = x.Website,
                    Address = x.Address,
                    Street = x.Street,
                    PostalCode = x.PostalCode
                })
                .ToListAsync();

            List<int> duplicateIds = candidates
                .GroupBy(x => DuplicateKeys.KeyFor(criteria.Duplicates, x))
                .Where(g => g.Key != null && g.Count() > 1)
                .SelectMany(g => g.Select(x => x.Id))
                .ToList();

            // The id list is sent back into SQL so that counting and paging downstream work on
            // duplicates only.
            query = query.Where(x => duplicateIds.Contains(x.Id));
        }

        return query;
    }

    /// <summary>
    /// Returns one page of direct-mail recipients ordered by name then id. The limit is clamped to
    /// 1..25000 and a negative skip becomes 0.
    /// </summary>
    public Task<List<Business>> SearchForDirectMailAsync(DirectMailFilterCriteria criteria, int skip = 0)
    {
        int limit = Math.Clamp(criteria.MaxResults, 1, 25000);
        return BuildDirectMailQuery(criteria)
            .OrderBy(x => x.BusinessName)
            .ThenBy(x => x.Id)
            .Skip(Math.Max(0, skip))
            .Take(limit)
            .ToListAsync();
    }

    public Task<int> CountForDirectMailAsync(DirectMailFilterCriteria criteria)
        => BuildDirectMailQuery(criteria).CountAsync();

    /// <summary>
    /// All filters are substring matches after normalization, except postal code, which is a prefix
    /// match, and the missing-postal-code flag. Blank criteria fields are ignored.
    /// </summary>
    private IQueryable<Business> BuildDirectMailQuery(DirectMailFilterCriteria criteria)
    {
        ArgumentNullException.ThrowIfNull(criteria);

        IQueryable<Business> query = db.Businesses.AsNoTracking().AsQueryable();
        query = ApplyContainsFilter(query, criteria.Province, x => x.Province);
        query = ApplyContainsFilter(query, criteria.City, x => x.City);
        query = ApplyContainsFilter(query, criteria.Status, x => x.Status);
        query = ApplyContainsFilter(query, criteria.CrmStatus, x => x.CrmStatus);
        query = ApplyContainsFilter(query, criteria.Industry, x => x.Industry);
        query = ApplyContainsFilter(query, criteria.Category, x => x.Category);
        query = ApplyPostalCodePrefixFilter(query, criteria.PostalCodePrefix);

        if (criteria.MissingPostalCodeOnly)
            query = query.Where(x => x.PostalCode == null || x.PostalCode == "");

        return query;
    }

    /// <summary>
    /// Returns the rowids matched in the BusinessSearchIndex full-text table, and the caller treats
    /// them as Business ids. An input with no usable tokens returns an empty list without touching
    /// the database.
    /// </summary>
    private async Task<List<int>> GetFullTextMatchIdsAsync(string searchText)
    {
        string matchQuery = BuildFts5MatchQuery(searchText);
        if (matchQuery.Length == 0)
            return new List<int>();

        var connection = (SqliteConnection)db.Database.GetDbConnection();
        // The connection is opened here only if EF has not already opened it, and then closed only
        // in that case. A connection EF is holding open, for example inside a transaction, is left
        // as it was.
        bool closeAfter = connection.State != System.Data.ConnectionState.Open;

        if (closeAfter)
            await connection.OpenAsync();

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT rowid FROM BusinessSearchIndex WHERE BusinessSearchIndex MATCH @match;";
            // The match expression is passed as a parameter, so only FTS5 query syntax, not SQL,
            // comes from user input.
            command.Parameters.AddWithValue("@match", matchQuery);

            var ids = new List<int>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                ids.Add((int)reader.GetInt64(0));

            return ids;
        }
        finally
        {
            if (closeAfter)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Splits on whitespace and doubles any quote inside a token. Each token becomes a quoted FTS5
    /// prefix term, and FTS5 ANDs space-separated terms. For example, acme "co becomes "acme"*
    /// """co"*.
    /// </summary>
    private static string BuildFts5MatchQuery(string searchText)
    {
        string[] tokens = searchText
            .Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Replace("\"", "\"\""))
            .Where(token => token.Length > 0)
            .ToArray();

        return string.Join(" ", tokens.Select(token => $"\"{token}\"*"));
    }

    /// <summary>
    /// Builds the expression (selector ?? "").ToLower().Contains(term) at runtime for any string
    /// property. This gives the same shape as the hand-written filters, so EF can translate it to
    /// SQL. A blank value returns the query unchanged.
    /// </summary>
    private IQueryable<Business> ApplyContainsFilter(
        IQueryable<Business> query,
        string value,
        System.Linq.Expressions.Expression<Func<Business, string>> selector)
    {
        if (string.IsNullOrWhiteSpace(value))
            return query;

        string term = searchNormalizationService.Normalize(value);
        // The new lambda reuses the selector's own parameter, so the property access in its body
        // stays bound to the row being filtered.
        var parameter = selector.Parameters[0];
        var accessor = selector.Body;

        var nonNull = System.Linq.Expressions.Expression.Coalesce(
            accessor,
            System.Linq.Expressions.Expression.Constant(""));
        // Type.EmptyTypes here means "no generic type arguments"; the method is found by name and
        // argument count on the string type.
        var lowered = System.Linq.Expressions.Expression.Call(nonNull, nameof(string.ToLower), Type.EmptyTypes);
        var contains = System.Linq.Expressions.Expression.Call(
            lowered,
            nameof(string.Contains),
            Type.EmptyTypes,
            System.Linq.Expressions.Expression.Constant(term));

        var lambda = System.Linq.Expressions.Expression.Lambda<Func<Business, bool>>(contains, parameter);
        return query.Where(lambda);
    }

    /// <summary>
    /// Both sides lose spaces and are upper-cased before StartsWith. A prefix of "m5v 2" becomes
    /// "M5V2", which matches a stored "M5V 2T6".
    /// </summary>
    private static IQueryable<Business> ApplyPostalCodePrefixFilter(IQueryable<Business> query, string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
            return query;

        string normalizedPrefix = NormalizePostalCode(prefix);
        return query.Where(x => (x.PostalCode ?? "").Replace(" ", "").ToUpper().StartsWith(normalizedPrefix));
    }

    private static string NormalizePostalCode(string value)
        => value.Replace(" ", "").Trim().ToUpperInvariant();

    /// <summary>
    /// Returns null when no row has the id, and the entity is not tracked.
    /// </summary>
    public async Task<Business?> GetByIdAsync(int id)
    {
        return await db.Businesses.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<int> CountAsync()
    {
        return await db.Businesses.CountAsync();
    }

    /// <summary>
    /// Computes all four dashboard totals in one SQL pass. NULLIF turns empty strings into NULL so
    /// COUNT DISTINCT skips them along with real nulls. Categories count the first non-empty value
    /// of Category, Industry or BusinessType per row. The connection is opened and closed the same
    /// way as in GetFullTextMatchIdsAsync.
    /// </summary>
    public async Task<DashboardStats> GetDashboardStatsAsync()
    {
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        bool closeAfter = connection.State != System.Data.ConnectionState.Open;

        if (closeAfter)
            await connection.OpenAsync();

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT
                    COUNT(*) AS TotalBusinesses,
                    COUNT(DISTINCT NULLIF(City, '')) AS TotalCities,
                    COUNT(DISTINCT NULLIF(Province, '')) AS TotalProvinces,
                    COUNT(DISTINCT NULLIF(
                        COALESCE(NULLIF(Category, ''), NULLIF(Industry, ''), NULLIF(BusinessType, '')),
                        ''
                    )) AS TotalCategories
                FROM Businesses;";

            await using var reader = await command.ExecuteReaderAsync();
            // An aggregate query without GROUP BY always returns exactly one row, so the single
            // read is enough.
            await reader.ReadAsync();

            return new DashboardStats
            {
                TotalBusinesses = (int)reader.GetInt64(0),
                TotalCities = (int)reader.GetInt64(1),
                TotalProvinces = (int)reader.GetInt64(2),
                TotalCategories = (int)reader.GetInt64(3)
            };
        }
        finally
        {
            if (closeAfter)
                await connection.CloseAsync();
        }
    }

    public async Task AddAsync(Business business)
    {
        NormalizeForSave(business);
        db.Businesses.Add(business);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Saves in batches of batchSize rows, 500 by default, with one SaveChanges per batch. For
    /// example, 1,200 rows are saved as 500, 500 and 200. Each batch is saved on its own, with no
    /// surrounding transaction.
    /// </summary>
    public async Task AddRangeAsync(IEnumerable<Business> businesses, int batchSize = 500)
    {
        var batch = new List<Business>(batchSize);

        foreach (Business business in businesses)
        {
            NormalizeForSave(business);
            batch.Add(business);

            if (batch.Count >= batchSize)
            {
                db.Businesses.AddRange(batch);
                await db.SaveChangesAsync();
                batch.Clear();
            }
        }

        if (batch.Count > 0)
        {
            db.Businesses.AddRange(batch);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Maps only rows without errors. Every imported row starts as Active/New, Industry fills both
    /// Category and Industry, and Address fills both Address and Street.
    /// </summary>
    public async Task ImportRecordsAsync(IEnumerable<BusinessRecord> records, string source, int? importSessionId = null)
    {
        List<Business> businesses = records
            .Where(x => !x.HasErrors)
            .Select(x => new Business
            {
                BusinessName = x.BusinessName,
                RecordType = RecordTypes.Normalize(x.RecordType),
                FirstName = x.FirstName,
                LastName = x.LastName,
                Address = x.Address,
                Street = x.Address,
                City = x.City,
                Province = x.Province,
                PostalCode = x.PostalCode,
                Phone = x.Phone,
                Email = x.Email,
                Website = x.Website,
                ContactPerson = x.ContactPerson,
                MobileNo = x.MobileNo,
                FaxNo = x.FaxNo,
                Other1 = x.Other1,
                Other2 = x.Other2,
                Other3 = x.Other3,
                YouTube = x.YouTube,
                Facebook = x.Facebook,
                WhatsApp = x.WhatsApp,
                Instagram = x.Instagram,
                XTwitter = x.XTwitter,
                LinkedIn = x.LinkedIn,
                TikTok = x.TikTok,
                WeChat = x.WeChat,
                Threads = x.Threads,
                Category = x.Industry,
                Industry = x.Industry,
                Country = x.Country,
                Source = source,
                ImportSessionId = importSessionId,
                Status = "Active",
                CrmStatus = "New"
            })
            .ToList();

        await AddRangeAsync(businesses, 500);
    }

    /// <summary>
    /// Applies create, update and skip instructions in chunks of 500 inside one transaction. Errors
    /// on a single row are counted and recorded, and the import goes on. An exception outside that
    /// per-row handling, such as a failing SaveChanges, rolls back every chunk, including ones
    /// already saved, and is rethrown.
    /// </summary>
    public async Task<ImportExecutionResult> ExecuteImportAsync(
        IEnumerable<ImportBusinessInstruction> instructions,
        string source,
        int? importSessionId = null,
        IProgress<int>? progress = null)
    {
        var result = new ImportExecutionResult();
        List<ImportBusinessInstruction> instructionList = instructions.ToList();
        await using var transaction = await db.Database.BeginTransactionAsync();

        try
        {
            int processedTotal = 0;
            for (int chunkStart = 0; chunkStart < instructionList.Count; chunkStart += 500)
            {
                List<ImportBusinessInstruction> chunk = instructionList
                    .Skip(chunkStart)
                    .Take(500)
                    .ToList();

                // All businesses this chunk will update are fetched in one tracked query, rather
                // than one lookup per row.
                List<int> neededIds = chunk
                    .Where(x => x.Action == ImportBusinessAction.UpdateExisting && x.ExistingBusinessId.HasValue)
                    .Select(x => x.ExistingBusinessId!.Value)
                    .Distinct()
                    .ToList();

                Dictionary<int, Business> existingById = neededIds.Count == 0
                    ? new Dictionary<int, Business>()
                    : (await db.Businesses
                            .Where(x => neededIds.Contains(x.Id))
                            .ToListAsync())
                        .ToDictionary(x => x.Id);

                // Rows that carry key dates are held until after the chunk is saved, because new
                // businesses only get their database ids at that point.
                var keyDateRows = new List<(Business Business, BusinessRecord Record)>();

                foreach (ImportBusinessInstruction instruction in chunk)
                {
                    try
                    {
                        // A row with errors is counted as skipped whatever its action says.
                        if (instruction.Record.HasErrors)
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        switch (instruction.Action)
                        {
                            case ImportBusinessAction.CreateNew:
                            {
                                Business business = MapImportedBusiness(instruction.Record, source, importSessionId);
                                NormalizeForSave(business);
                                db.Businesses.Add(business);
                                if (instruction.Record.KeyDates().Any())
                                    keyDateRows.Add((business, instruction.Record));

                                result.CreatedCount++;
                                break;
                            }

                            case ImportBusinessAction.UpdateExisting:
                            {
                                if (instruction.ExistingBusinessId is null)
                                {
                                    result.FailedCount++;
                                    result.Errors.Add($"Row {instruction.Record.SourceRowNumber}: " +
                                                      $"Update Existing had no business ID.");
                                    break;
                                }

                                // A failure is recorded when the id is missing from the database,
                                // and the rest of the chunk continues.
                                if (!existingById.TryGetValue(instruction.ExistingBusinessId.Value, out Business? existing))
                                {
                                    result.FailedCount++;
                                    result.Errors.Add($"Row {instruction.Record.SourceRowNumber}: " +
                                                      $"Business {instruction.ExistingBusinessId} was not found.");
                                    break;
                                }

                                ApplyImportedValues(existing, instruction.Record, source, importSessionId, instruction.UpdateMode);
                                NormalizeForSave(existing);
                                existing.UpdatedAt = DateTime.UtcNow;
                                if (instruction.Record.KeyDates().Any())
                                    keyDateRows.Add((existing, instruction.Record));
                                result.UpdatedCount++;
                                break;
                            }

                            // An action not listed in this switch is neither applied nor counted.
                            case ImportBusinessAction.Skip:
                                result.SkippedCount++;
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.FailedCount++;
                        result.Errors.Add($"Row {instruction.Record.SourceRowNumber}: {ex.Message}");
                    }
                }

                // First save assigns ids to the new businesses; the second save writes their key
                // dates. Clearing the tracker afterwards keeps memory flat across chunks and stops
                // these entities being saved again with the next chunk.
                await db.SaveChangesAsync();
                if (keyDateRows.Count > 0)
                {
                    await SaveImportedKeyDatesAsync(keyDateRows);
                    await db.SaveChangesAsync();
                }
                db.ChangeTracker.Clear();
                processedTotal += chunk.Count;
                // Reports a running total. For 1,200 instructions the calls are 500, 1000 and
                // 1200.
                progress?.Report(processedTotal);
            }

            await transaction.CommitAsync();
            return result;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Merges imported key dates into each business's existing dates. Labels match
    /// case-insensitively. A matching label has its date replaced, otherwise a new date is added
    /// with a yearly-repeat flag from the record and a 14-day reminder lead.
    /// </summary>
    private async Task SaveImportedKeyDatesAsync(
        List<(Business Business, BusinessRecord Record)> rows)
    {
        // Existing dates for every business in the chunk are loaded in one query and grouped per
        // business id.
        var ids = rows.Select(x => x.Business.Id).Distinct().ToList();
        var existing = (await db.BusinessKeyDates
            .Where(x => ids.Contains(x.BusinessId))
            .ToListAsync())
            .GroupBy(x => x.BusinessId)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach ((Business business, BusinessRecord rec) in rows)
        {
            if (!existing.TryGetValue(business.Id, out List<BusinessKeyDate>? current))
            {
                current = new List<BusinessKeyDate>();
                // Storing the list back, and adding new dates to it further down, means two rows
                // for the same business in one chunk update a single entry per label rather than
                // creating two.
                existing[business.Id] = current;
            }

            foreach ((string label, DateTime date, bool repeats) in rec.KeyDates())
            {
                BusinessKeyDate? found = current.FirstOrDefault(x =>
                    string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase));

                // Only the calendar day is compared. When the day changes, LastReminderFor is
                // reset to null.
                if (found is not null)
                {
                    // Spreadsheet date wins on import.
                    if (found.Date.Date != date.Date)
                    {
                        found.Date = date.Date;
                        found.LastReminderFor = null;
                    }
                    continue;
                }

                var created = new BusinessKeyDate
                {
                    BusinessId = business.Id,
                    Label = label,
                    Date = date.Date,
                    RepeatsYearly = repeats,
                    RemindDaysBefore = 14,
                    CreatedAt = DateTime.UtcNow
                };

                db.BusinessKeyDates.Add(created);
                current.Add(created);
            }
        }
    }

    /// <summary>
    /// Builds a new entity from a record. First and last names are kept only for person records.
    /// Status and CRM status come from their catalogs when recognized, otherwise from the defaults
    /// Active and New.
    /// </summary>
    private static Business MapImportedBusiness(BusinessRecord record, string source, int? importSessionId)
    {
        return new Business
        {
            BusinessName = record.BusinessName,
            RecordType = RecordTypes.Normalize(record.RecordType),
            FirstName = record.IsPerson ? record.FirstName : "",
            LastName = record.IsPerson ? record.LastName : "",
            Address = record.Address,
            Street = record.Address,
            City = record.City,
            Province = record.Province,
            PostalCode = record.PostalCode,
            Phone = record.Phone,
            Email = record.Email,
            Website = record.Website,
            ContactPerson = record.ContactPerson,
            MobileNo = record.MobileNo,
            FaxNo = record.FaxNo,
            Other1 = record.Other1,
            Other2 = record.Other2,
            Other3 = record.Other3,
            YouTube = record.YouTube,
            Facebook = record.Facebook,
            WhatsApp = record.WhatsApp,
            Instagram = record.Instagram,
            XTwitter = record.XTwitter,
            LinkedIn = record.LinkedIn,
            TikTok = record.TikTok,
            WeChat = record.WeChat,
            Threads = record.Threads,
            Category = record.Industry,
            Industry = record.Industry,
            BusinessNumber = record.BusinessNumber,
            CorporationNumber = record.CorporationNumber,
            Country = record.Country,
            Source = source,
            ImportSessionId = importSessionId,
            Status = BusinessStatusCatalog.TryNormalize(record.Status, out string? importedStatus)
                ? importedStatus!
                : "Active",
            CrmStatus = CrmStatusCatalog.TryNormalize(record.CrmStatus, out string? importedCrmStatus)
                ? importedCrmStatus!
                : "New",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates an existing entity field by field through ApplyValue, so blank incoming values never
    /// erase data. Source is filled only when it is blank, and the import session id is replaced
    /// only when one is supplied.
    /// </summary>
    private static void ApplyImportedValues(
        Business existing,
        BusinessRecord record,
        string source,
        int? importSessionId,
        ImportUpdateMode updateMode)
    {
        ApplyValue(record.BusinessName, existing.BusinessName, value => existing.BusinessName = value, updateMode);

        // For a person, the record type is forced and BusinessName is rebuilt from the names,
        // which replaces any name set on the line above whenever either name is present.
        if (record.IsPerson)
        {
            existing.RecordType = "Person";
            ApplyValue(record.FirstName, existing.FirstName, value => existing.FirstName = value, updateMode);
            ApplyValue(record.LastName, existing.LastName, value => existing.LastName = value, updateMode);
            if (!string.IsNullOrWhiteSpace(existing.FirstName) || !string.IsNullOrWhiteSpace(existing.LastName))
                existing.BusinessName = RecordTypes.ComposeName(existing.FirstName, existing.LastName);
        }

        ApplyValue(record.Address, existing.Address, value =>
        {
            existing.Address = value;
            existing.Street = value;
        }, updateMode);

        ApplyValue(record.City, existing.City, value => existing.City = value, updateMode);
        ApplyValue(record.Province, existing.Province, value => existing.Province = value, updateMode);
        ApplyValue(record.PostalCode, existing.PostalCode, value => existing.PostalCode = value, updateMode);
        ApplyValue(record.Phone, existing.Phone, value => existing.Phone = value, updateMode);
        ApplyValue(record.Email, existing.Email, value => existing.Email = value, updateMode);
        ApplyValue(record.Website, existing.Website, value => existing.Website = value, updateMode);
        ApplyValue(record.Industry, existing.Industry, value =>
        {
            existing.Category = value;
            existing.Industry = value;
        }, updateMode);
        ApplyValue(record.BusinessNumber, existing.BusinessNumber, value => existing.BusinessNumber = value, updateMode);
        ApplyValue(record.CorporationNumber, existing.CorporationNumber, value => existing.CorporationNumber = value, updateMode);
        ApplyValue(record.Country, existing.Country, value => existing.Country = value, updateMode);
        // An unrecognized status becomes "", which ApplyValue ignores, so the existing status
        // stays.
        ApplyValue(
            BusinessStatusCatalog.TryNormalize(record.Status, out string? importedStatus) ? importedStatus! : "",
            existing.Status,
            value => existing.Status = value,
            updateMode);
        ApplyValue(
            CrmStatusCatalog.TryNormalize(record.CrmStatus, out string? importedCrmStatus) ? importedCrmStatus! : "",
            existing.CrmStatus,
            value => existing.CrmStatus = value,
            updateMode);
        ApplyValue(record.ContactPerson, existing.ContactPerson, value => existing.ContactPerson = value, updateMode);
        ApplyValue(record.MobileNo, existing.MobileNo, value => existing.MobileNo = value, updateMode);
        ApplyValue(record.FaxNo, existing.FaxNo, value => existing.FaxNo = value, updateMode);
        ApplyValue(record.Other1, existing.Other1, value => existing.Other1 = value, updateMode);
        ApplyValue(record.Other2, existing.Other2, value => existing.Other2 = value, updateMode);
        ApplyValue(record.Other3, existing.Other3, value => existing.Other3 = value, updateMode);
        ApplyValue(record.YouTube, existing.YouTube, value => existing.YouTube = value, updateMode);
        ApplyValue(record.Facebook, existing.Facebook, value => existing.Facebook = value, updateMode);
        ApplyValue(record.WhatsApp, existing.WhatsApp, value => existing.WhatsApp = value, updateMode);
        ApplyValue(record.Instagram, existing.Instagram, value => existing.Instagram = value, updateMode);
        ApplyValue(record.XTwitter, existing.XTwitter, value => existing.XTwitter = value, updateMode);
        ApplyValue(record.LinkedIn, existing.LinkedIn, value => existing.LinkedIn = value, updateMode);
        ApplyValue(record.TikTok, existing.TikTok, value => existing.TikTok = value, updateMode);
        ApplyValue(record.WeChat, existing.WeChat, value => existing.WeChat = value, updateMode);
        ApplyValue(record.Threads, existing.Threads, value => existing.Threads = value, updateMode);
        existing.Source = string.IsNullOrWhiteSpace(existing.Source) ? source : existing.Source;
        existing.ImportSessionId = importSessionId ?? existing.ImportSessionId;
    }

    /// <summary>
    /// Blank incoming values are skipped. In fill-blank mode, non-blank existing values are kept,
    /// and in any other mode the trimmed incoming value overwrites. For example, with existing
    /// "555" and incoming " 777 ", fill-blank mode leaves "555" and the other modes store "777".
    /// </summary>
    private static void ApplyValue(
        string? incomingValue,
        string? existingValue,
        Action<string> assign,
        ImportUpdateMode updateMode)
    {
        if (string.IsNullOrWhiteSpace(incomingValue))
            return;

        if (updateMode == ImportUpdateMode.FillBlankExistingFieldsOnly && !string.IsNullOrWhiteSpace(existingValue))
            return;

        assign(incomingValue.Trim());
    }

    /// <summary>
    /// Requires a positive id. Category and Industry are not mirrored here, so an edit that clears
    /// one of them does not have it refilled from the other.
    /// </summary>
    public async Task UpdateAsync(Business business)
    {
        ArgumentNullException.ThrowIfNull(business);
        if (business.Id <= 0)
            throw new ArgumentException("An existing business must have a valid database ID.", nameof(business));

        NormalizeForSave(business, synchronizeClassificationFields: false);
        business.UpdatedAt = DateTime.UtcNow;

        // If the context already tracks another instance with this id, Attach would throw. Values
        // are copied onto the tracked instance instead.
        Business? tracked = db.Businesses.Local.FirstOrDefault(x => x.Id == business.Id);
        if (tracked is not null)
        {
            if (!ReferenceEquals(tracked, business))
                db.Entry(tracked).CurrentValues.SetValues(business);

            tracked.UpdatedAt = business.UpdatedAt;
        }
        else
        {
            // An untracked entity is attached and marked Modified, so every column is written
            // back, not only the changed ones.
            db.Businesses.Attach(business);
            db.Entry(business).State = EntityState.Modified;
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Ids of zero or less do nothing. A tracked entity is removed through the change tracker so
    /// the context stays consistent. Otherwise a set-based DELETE runs without loading the row.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        if (id <= 0)
            return;

        Business? tracked = db.Businesses.Local.FirstOrDefault(x => x.Id == id);
        if (tracked is not null)
        {
            db.Businesses.Remove(tracked);
            await db.SaveChangesAsync();
            return;
        }

        await db.Businesses
            .Where(x => x.Id == id)
            .ExecuteDeleteAsync();
    }

    /// <summary>
    /// Invalid and repeated ids are dropped first. Deletes then run 500 ids per statement inside
    /// one transaction, so either all batches take effect or none do.
    /// </summary>
    public async Task DeleteRangeAsync(IEnumerable<int> ids)
    {
        List<int> idList = ids.Where(id => id > 0).Distinct().ToList();
        if (idList.Count == 0)
            return;

        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            for (int offset = 0; offset < idList.Count; offset += 500)
            {
                List<int> idBatch = idList.Skip(offset).Take(500).ToList();
                await db.Businesses
                    .Where(x => idBatch.Contains(x.Id))
                    .ExecuteDeleteAsync();
            }

            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Matches Source "sample" ignoring case and surrounding spaces, and returns the number of rows
    /// deleted.
    /// </summary>
    public async Task<int> RemoveSampleDataAsync()
    {
        return await db.Businesses
            .Where(x => x.Source != null && x.Source.Trim().ToLower() == "sample")
            .ExecuteDeleteAsync();
    }

    /// <summary>
    /// Keeps an existing CreatedAt and always stamps UpdatedAt. It fills blank statuses with
    /// Active/New and copies Address into a blank Street. When synchronizing, a blank Category or
    /// Industry takes the other's value, so Category "Retail" with an empty Industry saves both as
    /// "Retail".
    /// </summary>
    private static void NormalizeForSave(Business business, bool synchronizeClassificationFields = true)
    {
        business.CreatedAt = business.CreatedAt == default ? DateTime.UtcNow : business.CreatedAt;
        business.UpdatedAt = DateTime.UtcNow;

        if (string.IsNullOrWhiteSpace(business.Status))
            business.Status = "Active";

        if (string.IsNullOrWhiteSpace(business.CrmStatus))
            business.CrmStatus = "New";

        if (synchronizeClassificationFields)
        {
            if (string.IsNullOrWhiteSpace(business.Industry) && !string.IsNullOrWhiteSpace(business.Category))
                business.Industry = business.Category;

            if (string.IsNullOrWhiteSpace(business.Category) && !string.IsNullOrWhiteSpace(business.Industry))
                business.Category = business.Industry;
        }

        if (string.IsNullOrWhiteSpace(business.Street) && !string.IsNullOrWhiteSpace(business.Address))
            business.Street = business.Address;
    }
}
