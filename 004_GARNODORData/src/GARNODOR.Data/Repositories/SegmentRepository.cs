/*
 * Stores saved segment definitions and runs their criteria against businesses. Definitions are
 * listed, loaded, saved and deleted through the shared context. ExecuteAsync first turns every
 * key-date rule into an in-memory set of matching business ids. It then builds a single expression
 * predicate over Business from the criteria's groups and rules, which embeds those sets and a
 * correlated open-opportunity subquery. EF counts the matches and loads one ordered page, and
 * open-pipeline totals are then set on the loaded businesses from a separate query. Unknown fields
 * drop their rule, and unknown operators match everything.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Globalization;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Segmentation;
using Microsoft.EntityFrameworkCore;

namespace GARNODOR.Data.Repositories;

/// <summary>
/// Every read and write goes through the single injected context, so an instance shares that
/// context's change tracking and lifetime.
/// </summary>
public sealed class SegmentRepository : ISegmentRepository
{
    /// <summary>
    /// Instance state is needed by BuildPipelineValueExpression, which captures db.Opportunities;
    /// every other builder is static.
    /// </summary>
    private readonly AppDbContext db;

    public SegmentRepository(AppDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// Pinned definitions come first, then the rest by name. Rows are read without tracking, so
    /// editing a returned object changes nothing until it is passed back to SaveAsync.
    /// </summary>
    public Task<List<SegmentDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return db.SegmentDefinitions.AsNoTracking()
            .OrderByDescending(x => x.IsPinned)
            .ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when no definition has this id.
    /// </summary>
    public Task<SegmentDefinition?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        return db.SegmentDefinitions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// An Id of 0 means insert and stamps both timestamps. Any other Id updates the stored row,
    /// copying only Name, Description, CriteriaJson and IsPinned. CreatedAt and the run statistics
    /// on the incoming object are ignored.
    /// </summary>
    public async Task<SegmentDefinition> SaveAsync(SegmentDefinition definition, CancellationToken cancellationToken = default)
    {
        if (definition.Id == 0)
        {
            definition.CreatedAt = DateTime.UtcNow;
            definition.UpdatedAt = DateTime.UtcNow;
            db.SegmentDefinitions.Add(definition);
        }
        else
        {
            // FirstAsync throws when the id no longer exists, so an update never silently turns
            // into an insert.
            var row = await db.SegmentDefinitions.FirstAsync(x => x.Id == definition.Id, cancellationToken);
            row.Name = definition.Name;
            row.Description = definition.Description;
            row.CriteriaJson = definition.CriteriaJson;
            row.IsPinned = definition.IsPinned;
            row.UpdatedAt = DateTime.UtcNow;
            // The tracked row is returned, so the caller sees stored values such as CreatedAt
            // rather than its own copy's.
            definition = row;
        }

        await db.SaveChangesAsync(cancellationToken);
        return definition;
    }

    /// <summary>
    /// Deleting an id that does not exist is a no-op.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        var row = await db.SegmentDefinitions.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (row is null)
        {
            return;
        }

        db.SegmentDefinitions.Remove(row);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The key-date sets must exist before the predicate is built, because the predicate embeds
    /// them. TotalCount counts every match before the page limit is applied. For example, 12,000
    /// matches with the default limit return 5,000 businesses and set WasTruncated. Duration covers
    /// all three database steps.
    /// </summary>
    public async Task<SegmentExecutionResult> ExecuteAsync(
        SegmentCriteria criteria,
        int maximumResults = 5000,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range limits are pulled into range, so 0 becomes 1 and 2,000,000 becomes
        // 1,000,000.
        maximumResults = Math.Clamp(maximumResults, 1, 1_000_000);
        var stopwatch = Stopwatch.StartNew();
        var keyDateMatches = await MatchKeyDateRulesAsync(criteria, cancellationToken);
        // The pipeline factory is passed as a delegate so the static rule builders can get a
        // db-bound subquery for the shared parameter.
        var predicate = BuildCriteriaPredicate(criteria, new RuleContext(BuildPipelineValueExpression, keyDateMatches));
        var query = db.Businesses
            .AsNoTracking()
            .Where(predicate);

        // Count and page are separate queries that run the same predicate.
        var totalCount = await query.CountAsync(cancellationToken);
        // Newest first; Id is the final tie-breaker so the cut made by Take is stable between
        // runs.
        var businesses = await query
            .OrderByDescending(x => x.CreatedAt)
            .ThenBy(x => x.BusinessName)
            .ThenBy(x => x.Id)
            .Take(maximumResults)
            .ToListAsync(cancellationToken);

        // PipelineValue on the loaded page is set in memory, not read from the page query.
        await FillPipelineValuesAsync(businesses, cancellationToken);

        stopwatch.Stop();
        return new SegmentExecutionResult
        {
            Businesses = businesses,
            TotalCount = totalCount,
            Duration = stopwatch.Elapsed,
            WasTruncated = totalCount > businesses.Count
        };
    }

    /// <summary>
    /// A missing id is a no-op. runAtUtc is stored as given, while UpdatedAt comes from the clock.
    /// </summary>
    public async Task UpdateRunStatisticsAsync(
        int id,
        int resultCount,
        DateTime runAtUtc,
        CancellationToken cancellationToken = default)
    {
        var row = await db.SegmentDefinitions.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (row is null)
        {
            return;
        }

        row.LastResultCount = resultCount;
        row.LastRunAt = runAtUtc;
        row.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Carries what rule building needs beyond the rule itself: a factory binding the pipeline sum
    /// to the lambda parameter, and the key-date id sets keyed by rule instance.
    /// </summary>
    private sealed record RuleContext(
        Func<ParameterExpression, Expression> PipelineValue,
        IReadOnlyDictionary<SegmentRule, HashSet<int>> KeyDateMatches);

    /// <summary>
    /// Rules from all groups with either key-date field are collected. Key-date rows are loaded
    /// only when at least one such rule exists, then each rule is evaluated in memory to a set of
    /// business ids.
    /// </summary>
    private async Task<IReadOnlyDictionary<SegmentRule, HashSet<int>>> MatchKeyDateRulesAsync(
        SegmentCriteria criteria, CancellationToken cancellationToken)
    {
        var rules = criteria.Groups
            .SelectMany(g => g.Rules)
            .Where(r => r.Field is "KeyDateWithinDays" or "KeyDateLabel")
            .ToList();
        // Keys compare by reference, so two rules with identical contents keep separate entries,
        // and BuildRuleExpression finds each by the same object.
        var result = new Dictionary<SegmentRule, HashSet<int>>(ReferenceEqualityComparer.Instance);
        if (rules.Count == 0)
        {
            return result;
        }

        // Every key-date row is loaded once and reused for all rules.
        var entries = await db.BusinessKeyDates.AsNoTracking()
            .Select(k => new { k.BusinessId, k.Label, k.Date, k.RepeatsYearly })
            .ToListAsync(cancellationToken);
        var today = DateTime.Today;
        foreach (var rule in rules)
        {
            IEnumerable<int> ids;
            if (rule.Field == "KeyDateWithinDays")
            {
                // A blank or unparsable value gives 0 days, and negatives are raised to 0. For
                // "30", an entry matches when its next occurrence falls on or before today plus 30
                // days. The rule's operator is not consulted for this field.
                var days = int.TryParse((rule.Value ?? "").Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var d) ? Math.Max(0, d) : 0;
                var last = today.AddDays(days);
                ids = entries
                    .Where(k =>
                    {
                        // Entries with no next occurrence never match.
                        var next = KeyDateLabels.NextOccurrence(k.Date, k.RepeatsYearly, today);
                        return next.HasValue && next.Value <= last;
                    })
                    .Select(k => k.BusinessId);
            }
            else
            {
                // Equals trims the stored label before comparing without case, while Contains
                // searches the untrimmed label. Any other operator, including IsEmpty, selects
                // every business with at least one key date. BuildRuleExpression negates that set
                // for IsEmpty, giving businesses with none.
                var value = (rule.Value ?? "").Trim();
                ids = rule.Operator switch
                {
                    SegmentOperator.Equals => entries
                        .Where(k => string.Equals(k.Label.Trim(), value, StringComparison.OrdinalIgnoreCase))
                        .Select(k => k.BusinessId),
                    SegmentOperator.Contains => entries
                        .Where(k => k.Label.Contains(value, StringComparison.OrdinalIgnoreCase))
                        .Select(k => k.BusinessId),
                    _ => entries.Select(k => k.BusinessId)
                };
            }

            // The set collapses a business with several matching key dates into one id.
            result[rule] = ids.ToHashSet();
        }

        return result;
    }

    /// <summary>
    /// Rewrites an expression body so it uses the predicate's parameter instead of its own lambda
    /// parameter. Without this, the final lambda would contain a parameter it does not declare.
    /// </summary>
    private sealed class ParameterSwap : ExpressionVisitor
    {
        private readonly ParameterExpression from;
        private readonly ParameterExpression to;

        public ParameterSwap(ParameterExpression from, ParameterExpression to)
        {
            this.from = from;
            this.to = to;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Parameters are matched by reference, so only the one given instance is replaced.
            return node == from ? to : base.VisitParameter(node);
        }
    }

    /// <summary>
    /// An empty set becomes constant false, or true when negated, so no empty list is embedded.
    /// Otherwise the test is List&lt;int&gt;.Contains on a constant list of the ids.
    /// </summary>
    private static Expression IdIn(ParameterExpression parameter, HashSet<int> ids, bool negate = false)
    {
        Expression expression = ids.Count == 0
            ? Expression.Constant(false)
            : Expression.Call(Expression.Constant(ids.ToList()),
                typeof(List<int>).GetMethod(nameof(List<int>.Contains))!,
                Expression.Property(parameter, nameof(Business.Id)));
        return negate ? Expression.Not(expression) : expression;
    }

    /// <summary>
    /// Groups without rules are skipped, and groups whose rules are all unknown drop out as null.
    /// The rest are combined left to right in GroupNumber order, so groups A, B, C under Or give (A
    /// || B) || C. Any operator other than And is treated as Or, and no usable group yields true,
    /// matching every business.
    /// </summary>
    private static Expression<Func<Business, bool>> BuildCriteriaPredicate(
        SegmentCriteria criteria,
        RuleContext context)
    {
        // All rule expressions must use this exact parameter instance, since it is the one the
        // final lambda declares.
        var parameter = Expression.Parameter(typeof(Business), "business");
        var groupExpressions = criteria.Groups
            .Where(x => x.Rules.Count > 0)
            .OrderBy(x => x.GroupNumber)
            .Select(group => BuildGroupExpression(group, parameter, context))
            .Where(x => x is not null)
            .Cast<Expression>()
            .ToList();

        Expression combined;
        if (groupExpressions.Count == 0)
        {
            combined = Expression.Constant(true);
        }
        else
        {
            combined = groupExpressions[0];
            foreach (var next in groupExpressions.Skip(1))
            {
                combined = criteria.GroupOperator == SegmentLogicalOperator.And
                    ? Expression.AndAlso(combined, next)
                    : Expression.OrElse(combined, next);
            }
        }

        return Expression.Lambda<Func<Business, bool>>(combined, parameter);
    }

    /// <summary>
    /// Combines rules left to right with the group's operator, where anything but And means Or.
    /// Returns null when no rule is usable, so the group is removed rather than becoming true or
    /// false.
    /// </summary>
    private static Expression? BuildGroupExpression(
        SegmentGroup group,
        ParameterExpression parameter,
        RuleContext context)
    {
        var ruleExpressions = group.Rules
            .Select(rule => BuildRuleExpression(rule, parameter, context))
            .Where(x => x is not null)
            .Cast<Expression>()
            .ToList();

        if (ruleExpressions.Count == 0)
        {
            return null;
        }

        var combined = ruleExpressions[0];
        foreach (var next in ruleExpressions.Skip(1))
        {
            combined = group.LogicalOperator == SegmentLogicalOperator.And
                ? Expression.AndAlso(combined, next)
                : Expression.OrElse(combined, next);
        }

        return combined;
    }

    private static Expression? BuildRuleExpression(
        SegmentRule rule,
        ParameterExpression parameter,
        RuleContext context)
    {
        // Fields are matched by exact, case-sensitive name, and unknown names return null so the
        // rule is ignored. A key-date rule missing from the precomputed sets is also ignored. The
        // field EstimatedOpportunityValue compares the computed open sum, while ManualEstimate
        // compares the stored property named EstimatedOpportunityValue.
        return rule.Field switch
        {
            "BusinessName" => BuildStringRule(parameter, nameof(Business.BusinessName), rule),
            "RecordType" => BuildRecordTypeRule(parameter, rule),
            "FirstName" => BuildStringRule(parameter, nameof(Business.FirstName), rule),
            "LastName" => BuildStringRule(parameter, nameof(Business.LastName), rule),
            "KeyDateWithinDays" => context.KeyDateMatches.TryGetValue(rule, out var matchedInDays)
                ? IdIn(parameter, matchedInDays)
                : null,
            "KeyDateLabel" => context.KeyDateMatches.TryGetValue(rule, out var matchedByLabel)
                ? IdIn(parameter, matchedByLabel, rule.Operator == SegmentOperator.IsEmpty)
                : null,
            "BusinessNumber" => BuildStringRule(parameter, nameof(Business.BusinessNumber), rule),
            "CorporationNumber" => BuildStringRule(parameter, nameof(Business.CorporationNumber), rule),
            "BusinessType" => BuildStringRule(parameter, nameof(Business.BusinessType), rule),
            "Address" => BuildStringRule(parameter, nameof(Business.Address), rule),
            "Street" => BuildStringRule(parameter, nameof(Business.Street), rule),
            "City" => BuildStringRule(parameter, nameof(Business.City), rule),
            "Province" => BuildStringRule(parameter, nameof(Business.Province), rule),
            "PostalCode" => BuildStringRule(parameter, nameof(Business.PostalCode), rule, normalizeSpaces: true),
            "Phone" => BuildStringRule(parameter, nameof(Business.Phone), rule),
            "Email" => BuildStringRule(parameter, nameof(Business.Email), rule),
            "Website" => BuildStringRule(parameter, nameof(Business.Website), rule),
            "YouTube" => BuildStringRule(parameter, nameof(Business.YouTube), rule),
            "Facebook" => BuildStringRule(parameter, nameof(Business.Facebook), rule),
            "WhatsApp" => BuildStringRule(parameter, nameof(Business.WhatsApp), rule),
            "Instagram" => BuildStringRule(parameter, nameof(Business.Instagram), rule),
            "XTwitter" => BuildStringRule(parameter, nameof(Business.XTwitter), rule),
            "LinkedIn" => BuildStringRule(parameter, nameof(Business.LinkedIn), rule),
            "TikTok" => BuildStringRule(parameter, nameof(Business.TikTok), rule),
            "WeChat" => BuildStringRule(parameter, nameof(Business.WeChat), rule),
            "Threads" => BuildStringRule(parameter, nameof(Business.Threads), rule),
            "Category" => BuildStringRule(parameter, nameof(Business.Category), rule),
            "Industry" => BuildStringRule(parameter, nameof(Business.Industry), rule),
            "NaicsCode" => BuildStringRule(parameter, nameof(Business.NaicsCode), rule),
            "Status" => BuildStringRule(parameter, nameof(Business.Status), rule),
            "CrmStatus" => BuildStringRule(parameter, nameof(Business.CrmStatus), rule),
            "Source" => BuildStringRule(parameter, nameof(Business.Source), rule),
            "Country" => BuildStringRule(parameter, nameof(Business.Country), rule),
            "ContactPerson" => BuildStringRule(parameter, nameof(Business.ContactPerson), rule),
            "MobileNo" => BuildStringRule(parameter, nameof(Business.MobileNo), rule),
            "FaxNo" => BuildStringRule(parameter, nameof(Business.FaxNo), rule),
            "Other1" => BuildStringRule(parameter, nameof(Business.Other1), rule),
            "Other2" => BuildStringRule(parameter, nameof(Business.Other2), rule),
            "Other3" => BuildStringRule(parameter, nameof(Business.Other3), rule),
            // Open pipeline: the sum is computed per business with a
            // correlated EF subquery (server side).
            "EstimatedOpportunityValue" => BuildPipelineValueRule(context.PipelineValue(parameter), rule),
            "ManualEstimate" => BuildDecimalRule(parameter, nameof(Business.EstimatedOpportunityValue), rule),
            "ImportSessionId" => BuildNullableIntRule(parameter, nameof(Business.ImportSessionId), rule),
            "CreatedAt" => BuildDateRule(parameter, nameof(Business.CreatedAt), rule),
            "UpdatedAt" => BuildDateRule(parameter, nameof(Business.UpdatedAt), rule),
            _ => null
        };
    }

    /// <summary>
    /// Expression over the per-business open-opportunity sum, via a
    /// correlated db.Opportunities subquery, bound to the given parameter.
    /// </summary>
    private Expression BuildPipelineValueExpression(ParameterExpression parameter)
    {
        // Capturing the queryable in the lambda lets the Opportunities query appear inside the
        // predicate instead of running on its own. The cast to double? makes Sum over no rows
        // yield null, which ?? turns into 0. Status must equal "Open" exactly as stored.
        IQueryable<Opportunity> opportunities = db.Opportunities;
        Expression<Func<Business, double>> total = business => opportunities
            .Where(o => o.BusinessId == business.Id && o.Status == "Open")
            .Sum(o => (double?)(double)o.EstimatedValue) ?? 0d;
        // Only the body is returned, rebound to the caller's parameter, so it can be nested in the
        // predicate's lambda.
        return new ParameterSwap(total.Parameters[0], parameter).Visit(total.Body);
    }

    /// <summary>
    /// Loads the open-opportunity sum onto the materialized
    /// businesses (zero for businesses with no open opportunities).
    /// </summary>
    private async Task FillPipelineValuesAsync(List<Business> businesses, CancellationToken cancellationToken)
    {
        // An empty page skips the opportunity query.
        if (businesses.Count == 0)
        {
            return;
        }

        // All open opportunities are loaded and summed in memory as decimals; the filter subquery
        // sums the same rows as double.
        var sums = await db.Opportunities.AsNoTracking()
            .Where(o => o.Status == "Open")
            .Select(o => new { o.BusinessId, o.EstimatedValue })
            .ToListAsync(cancellationToken);
        var totals = sums.GroupBy(o => o.BusinessId)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.EstimatedValue));
        foreach (var business in businesses)
        {
            // Businesses with no open opportunity get 0.
            business.PipelineValue = totals.TryGetValue(business.Id, out var total) ? total : 0m;
        }
    }

    /// <summary>
    /// NotEquals negates the equality test, and every other operator is treated as equality.
    /// </summary>
    private static Expression BuildRecordTypeRule(
        ParameterExpression parameter,
        SegmentRule rule)
    {
        var target = RecordTypes.Normalize(rule.Value, "Business");
        var equals = Expression.Equal(
            Expression.Property(parameter, nameof(Business.RecordType)),
            Expression.Constant(target));

        return rule.Operator == SegmentOperator.NotEquals
            ? Expression.Not(equals)
            : equals;
    }

    /// <summary>
    /// A null column is coalesced to empty, so it satisfies IsEmpty and Equals with an empty value.
    /// Both sides are lowercased, the column in the query and the value in memory, so matching
    /// ignores case. The value is trimmed, and with normalizeSpaces spaces are removed from both
    /// sides, so "K1A 0B1" equals "k1a0b1".
    /// </summary>
    private static Expression BuildStringRule(
        ParameterExpression parameter,
        string propertyName,
        SegmentRule rule,
        bool normalizeSpaces = false)
    {
        var property = Expression.Property(parameter, propertyName);
        Expression safe = Expression.Coalesce(property, Expression.Constant(string.Empty));
        if (normalizeSpaces)
        {
            // Spaces are removed before lowercasing, matching the order used on the value.
            safe = Expression.Call(safe, nameof(string.Replace), Type.EmptyTypes,
                Expression.Constant(" "), Expression.Constant(""));
        }

        var lowered = Expression.Call(safe, nameof(string.ToLower), Type.EmptyTypes);
        var value = (rule.Value ?? "").Trim();
        if (normalizeSpaces)
        {
            value = value.Replace(" ", "");
        }

        value = value.ToLowerInvariant();
        var constant = Expression.Constant(value);

        // An empty value makes Contains, StartsWith and EndsWith match every row. IsEmpty and
        // IsNotEmpty test the coalesced length, so a whitespace-only column counts as not empty.
        // Unknown operators return true.
        return rule.Operator switch
        {
            SegmentOperator.Equals =>
                Expression.Equal(lowered, constant),
            SegmentOperator.NotEquals =>
                Expression.NotEqual(lowered, constant),
            SegmentOperator.Contains =>
                Expression.Call(lowered, nameof(string.Contains), Type.EmptyTypes, constant),
            SegmentOperator.NotContains =>
                Expression.Not(Expression.Call(lowered, nameof(string.Contains), Type.EmptyTypes, constant)),
            SegmentOperator.StartsWith =>
                Expression.Call(lowered, nameof(string.StartsWith), Type.EmptyTypes, constant),
            SegmentOperator.EndsWith =>
                Expression.Call(lowered, nameof(string.EndsWith), Type.EmptyTypes, constant),
            SegmentOperator.IsEmpty =>
                Expression.Equal(Expression.Property(safe, nameof(string.Length)), Expression.Constant(0)),
            SegmentOperator.IsNotEmpty =>
                Expression.GreaterThan(Expression.Property(safe, nameof(string.Length)), Expression.Constant(0)),
            _ => Expression.Constant(true)
        };
    }

    /// <summary>
    /// The pipeline value is a double expression (correlated SUM); user
    /// values are compared with a tolerance window of half a cent.
    /// </summary>
    private static Expression BuildPipelineValueRule(
        Expression total,
        SegmentRule rule)
    {
        // Bounds are widened by half a cent on both sides. Equals 100 matches 99.995 through
        // 100.005, GreaterThan 100 needs more than 100.005, and LessThan 100 needs less than
        // 99.995. Unparsed values become 0, so Between 50 and a blank second value matches
        // nothing.
        Expression AtLeast(double value) =>
            Expression.GreaterThanOrEqual(total, Expression.Constant(value - 0.005));
        Expression AtMost(double value) =>
            Expression.LessThanOrEqual(total, Expression.Constant(value + 0.005));

        var first = (double)ParseDecimal(rule.Value);
        var second = (double)ParseDecimal(rule.SecondaryValue);
        return rule.Operator switch
        {
            SegmentOperator.Equals => Expression.AndAlso(AtLeast(first), AtMost(first)),
            SegmentOperator.NotEquals => Expression.Not(Expression.AndAlso(AtLeast(first), AtMost(first))),
            SegmentOperator.GreaterThan => Expression.GreaterThan(total, Expression.Constant(first + 0.005)),
            SegmentOperator.GreaterThanOrEqual => AtLeast(first),
            SegmentOperator.LessThan => Expression.LessThan(total, Expression.Constant(first - 0.005)),
            SegmentOperator.LessThanOrEqual => AtMost(first),
            SegmentOperator.Between => Expression.AndAlso(AtLeast(first), AtMost(second)),
            _ => Expression.Constant(true)
        };
    }

    /// <summary>
    /// Comparisons are exact, with no tolerance. Expression.Equal and the other comparisons need
    /// the property's type to match the decimal constants. Unparsed values compare as 0, and
    /// Between includes both ends.
    /// </summary>
    private static Expression BuildDecimalRule(
        ParameterExpression parameter,
        string propertyName,
        SegmentRule rule)
    {
        var property = Expression.Property(parameter, propertyName);
        var first = ParseDecimal(rule.Value);
        var second = ParseDecimal(rule.SecondaryValue);
        var firstConstant = Expression.Constant(first);
        var secondConstant = Expression.Constant(second);

        return rule.Operator switch
        {
            SegmentOperator.Equals =>
                Expression.Equal(property, firstConstant),
            SegmentOperator.NotEquals =>
                Expression.NotEqual(property, firstConstant),
            SegmentOperator.GreaterThan =>
                Expression.GreaterThan(property, firstConstant),
            SegmentOperator.GreaterThanOrEqual =>
                Expression.GreaterThanOrEqual(property, firstConstant),
            SegmentOperator.LessThan =>
                Expression.LessThan(property, firstConstant),
            SegmentOperator.LessThanOrEqual =>
                Expression.LessThanOrEqual(property, firstConstant),
            SegmentOperator.Between =>
                Expression.AndAlso(
                    Expression.GreaterThanOrEqual(property, firstConstant),
                    Expression.LessThanOrEqual(property, secondConstant)),
            _ => Expression.Constant(true)
        };
    }

    /// <summary>
    /// A null column fails every comparison except NotEquals, which includes it. With a null
    /// ImportSessionId, Equals 5 is false and NotEquals 5 is true. An unparsed value compares as 0,
    /// and operators not listed, such as Between, match everything.
    /// </summary>
    private static Expression BuildNullableIntRule(
        ParameterExpression parameter,
        string propertyName,
        SegmentRule rule)
    {
        var property = Expression.Property(parameter, propertyName);
        var hasValue = Expression.Property(property, nameof(Nullable<int>.HasValue));
        var value = Expression.Property(property, nameof(Nullable<int>.Value));
        var number = Expression.Constant(ParseInt(rule.Value));

        return rule.Operator switch
        {
            SegmentOperator.IsEmpty =>
                Expression.Not(hasValue),
            SegmentOperator.IsNotEmpty =>
                hasValue,
            SegmentOperator.Equals =>
                Expression.AndAlso(hasValue, Expression.Equal(value, number)),
            SegmentOperator.NotEquals =>
                Expression.OrElse(Expression.Not(hasValue), Expression.NotEqual(value, number)),
            SegmentOperator.GreaterThan =>
                Expression.AndAlso(hasValue, Expression.GreaterThan(value, number)),
            SegmentOperator.GreaterThanOrEqual =>
                Expression.AndAlso(hasValue, Expression.GreaterThanOrEqual(value, number)),
            SegmentOperator.LessThan =>
                Expression.AndAlso(hasValue, Expression.LessThan(value, number)),
            SegmentOperator.LessThanOrEqual =>
                Expression.AndAlso(hasValue, Expression.LessThanOrEqual(value, number)),
            _ => Expression.Constant(true)
        };
    }

    /// <summary>
    /// Equals covers a whole calendar day, as day 00:00 up to but not including the next midnight.
    /// OnOrBefore includes the whole given day, and Between runs from the first day's midnight to
    /// the end of the second day. OnOrAfter keeps the parsed time, so a value with a time excludes
    /// earlier hours of that day.
    /// </summary>
    private static Expression BuildDateRule(
        ParameterExpression parameter,
        string propertyName,
        SegmentRule rule)
    {
        var property = Expression.Property(parameter, propertyName);
        var first = ParseDate(rule.Value);
        var second = ParseDate(rule.SecondaryValue);
        var firstConstant = Expression.Constant(first);
        // Computed for every operator but used only by Between.
        var exclusiveEnd = Expression.Constant(second.Date.AddDays(1));

        return rule.Operator switch
        {
            SegmentOperator.Equals =>
                Expression.AndAlso(
                    Expression.GreaterThanOrEqual(property, Expression.Constant(first.Date)),
                    Expression.LessThan(property, Expression.Constant(first.Date.AddDays(1)))),
            SegmentOperator.OnOrAfter =>
                Expression.GreaterThanOrEqual(property, firstConstant),
            SegmentOperator.OnOrBefore =>
                Expression.LessThan(property, Expression.Constant(first.Date.AddDays(1))),
            SegmentOperator.Between =>
                Expression.AndAlso(
                    Expression.GreaterThanOrEqual(property, Expression.Constant(first.Date)),
                    Expression.LessThan(property, exclusiveEnd)),
            _ => Expression.Constant(true)
        };
    }

    /// <summary>
    /// NumberStyles.Number with invariant culture accepts a comma group separator and a dot decimal
    /// point, so "1,234.50" gives 1234.50. Null or invalid input gives 0.
    /// </summary>
    private static decimal ParseDecimal(string? value)
    {
        return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }

    /// <summary>
    /// Null, invalid or overflowing input gives 0.
    /// </summary>
    private static int ParseInt(string? value)
    {
        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }

    /// <summary>
    /// Null or unparsable input falls back to today's local date, so a blank date value filters
    /// around today.
    /// </summary>
    private static DateTime ParseDate(string? value)
    {
        return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var result)
            ? result
            : DateTime.Today;
    }
}
