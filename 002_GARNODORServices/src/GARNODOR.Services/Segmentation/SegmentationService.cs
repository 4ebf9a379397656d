/*
 * Manages saved audience segments. It supplies the catalogue of fields and operators a rule may
 * use, checks criteria against that catalogue, stores criteria as JSON on a segment definition,
 * and forwards storage and execution to the segment repository. The field catalogue is cached and
 * rebuilt only when the three custom-field labels change, and Validate reads it for every rule.
 * SaveAsync and ExecuteAsync both run Validate first and throw with every message joined by new
 * lines, so criteria reach the repository only after passing it. DeserializeCriteria falls back to
 * a one-rule default for blank, null or malformed JSON.
 */
using System.Globalization;
using System.Text.Json;
using GARNODOR.Core.Entities;
using GARNODOR.Core.Segmentation;
using GARNODOR.Core.Settings;
using GARNODOR.Data.Repositories;

namespace GARNODOR.Services.Segmentation;

public sealed partial class SegmentationService : ISegmentationService
{
    /// <summary>
    /// Case-insensitive property names let JSON whose property names differ in case still bind when
    /// read back; output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly ISegmentRepository repository;

    //Built lazily and rebuilt only when the three custom-field LABELS change.
    private IReadOnlyList<SegmentFieldDefinition>? builtFields;
    /// <summary>
    /// Holds the label key the cached catalogue was built for; the fields getter compares it by
    /// value on every read.
    /// </summary>
    private string? builtFieldsLabels;

    /// <summary>
    /// Every read recomputes the label key, so a label edited elsewhere shows up on the next read:
    /// labels A, B, C give "A\nB\nC", and renaming C to D changes the key and triggers one
    /// BuildFields call.
    /// </summary>
    private IReadOnlyList<SegmentFieldDefinition> fields
    {
        get
        {
            var labels = CurrentCustomLabels();

            if (labels != builtFieldsLabels)
            {
                builtFields = BuildFields();
                builtFieldsLabels = labels;
            }

            return builtFields!;
        }
    }

    /// <summary>
    /// The newline separator keeps label sets such as "AB","C" and "A","BC" from producing the same
    /// key.
    /// </summary>
    private static string CurrentCustomLabels() =>
        string.Join("\n", CustomFieldLabels.Current.Other1, CustomFieldLabels.Current.Other2, CustomFieldLabels.Current.Other3);

    public SegmentationService(ISegmentRepository repository)
    {
        this.repository = repository;
        // The catalogue is built up front, so the first read of fields only compares keys.
        builtFieldsLabels = CurrentCustomLabels();
        builtFields = BuildFields();
    }

    public IReadOnlyList<SegmentFieldDefinition> GetFields() => fields;

    /// <summary>
    /// An unknown key gets an empty array rather than null, so callers can enumerate the result
    /// directly.
    /// </summary>
    public IReadOnlyList<SegmentOperator> GetOperators(string fieldKey)
    {
        foreach (var field in fields)
            if (field.Key == fieldKey)
                return field.Operators;

        return Array.Empty<SegmentOperator>();
    }

    public Task<List<SegmentDefinition>> GetAllAsync(CancellationToken cancellationToken = default) =>
        repository.GetAllAsync(cancellationToken);

    public Task<SegmentDefinition?> GetByIdAsync(int id, CancellationToken cancellationToken = default) =>
        repository.GetByIdAsync(id, cancellationToken);

    /// <summary>
    /// CriteriaJson is overwritten from criteria only after validation succeeds; the definition's
    /// other properties are saved as given.
    /// </summary>
    public async Task<SegmentDefinition> SaveAsync(
        SegmentDefinition definition,
        SegmentCriteria criteria,
        CancellationToken cancellationToken = default)
    {
        var errors = Validate(criteria);

        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        definition.CriteriaJson = SerializeCriteria(criteria);

        return await repository.SaveAsync(definition, cancellationToken);
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken = default) =>
        repository.DeleteAsync(id, cancellationToken);

    /// <summary>
    /// maximumResults is passed to the repository unchanged; 5000 is used when the caller gives
    /// none.
    /// </summary>
    public Task<SegmentExecutionResult> ExecuteAsync(
        SegmentCriteria criteria,
        int maximumResults = 5000,
        CancellationToken cancellationToken = default)
    {
        var errors = Validate(criteria);

        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        return repository.ExecuteAsync(criteria, maximumResults, cancellationToken);
    }

    /// <summary>
    /// The run time is stamped here in UTC, not supplied by the caller.
    /// </summary>
    public Task UpdateRunStatisticsAsync(int id, int resultCount, CancellationToken cancellationToken = default) =>
        repository.UpdateRunStatisticsAsync(id, resultCount, DateTime.UtcNow, cancellationToken);

    public string SerializeCriteria(SegmentCriteria criteria) =>
        JsonSerializer.Serialize(criteria, JsonOptions);

    /// <summary>
    /// A blank string, the JSON literal null and JSON that fails to parse all yield the default
    /// criteria instead of an error.
    /// </summary>
    public SegmentCriteria DeserializeCriteria(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return CreateDefaultCriteria();

        try
        {
            return JsonSerializer.Deserialize<SegmentCriteria>(json, JsonOptions)
                ?? CreateDefaultCriteria();
        }
        catch (JsonException)
        {
            return CreateDefaultCriteria();
        }
    }

    /// <summary>
    /// Returns every problem found, not just the first; an empty list means the criteria passed.
    /// With no groups it stops at once, a group without rules is reported and skipped, and a rule
    /// on an unknown field skips every further check for that rule.
    /// </summary>
    public IReadOnlyList<string> Validate(SegmentCriteria criteria)
    {
        var errors = new List<string>();

        if (criteria.Groups.Count == 0)
        {
            errors.Add("Add at least one rule group.");
            return errors;
        }

        foreach (var group in criteria.Groups)
        {
            if (group.Rules.Count == 0)
            {
                errors.Add($"Group {group.GroupNumber} has no rules.");
                continue;
            }

            foreach (var rule in group.Rules)
            {
                var field = fields.FirstOrDefault(x => x.Key == rule.Field);

                if (field is null)
                {
                    errors.Add($"Unknown field: {rule.Field}.");
                    continue;
                }

                // Operator fit, missing values and unreadable values are checked independently, so
                // one rule can add several messages.
                if (!field.Operators.Contains(rule.Operator))
                    errors.Add($"{rule.Operator} is not valid for {field.DisplayName}.");

                // IsEmpty and IsNotEmpty need no value; every other operator needs a non-blank
                // Value.
                if (rule.Operator != SegmentOperator.IsEmpty &&
                    rule.Operator != SegmentOperator.IsNotEmpty &&
                    string.IsNullOrWhiteSpace(rule.Value))
                {
                    errors.Add($"Enter a value for {field.DisplayName}.");
                }

                // SecondaryValue is required only for Between; other operators ignore it.
                if (rule.Operator == SegmentOperator.Between &&
                    string.IsNullOrWhiteSpace(rule.SecondaryValue))
                {
                    errors.Add($"Enter the second value for {field.DisplayName}.");
                }

                // Validate the value as the segmenter will read it.
                if (rule.Operator != SegmentOperator.IsEmpty &&
                    rule.Operator != SegmentOperator.IsNotEmpty &&
                    !string.IsNullOrWhiteSpace(rule.Value))
                {
                    var firstProblem = DescribeUnreadableValue(field, rule.Value);

                    if (firstProblem is not null)
                        errors.Add($"{field.DisplayName}: \"{rule.Value.Trim()}\" {firstProblem}");
                }

                // The reversed-range check runs only when both values read cleanly, so a bad value
                // produces a format message and not a misleading range message.
                if (rule.Operator == SegmentOperator.Between &&
                    !string.IsNullOrWhiteSpace(rule.SecondaryValue))
                {
                    var secondProblem = DescribeUnreadableValue(field, rule.SecondaryValue);

                    if (secondProblem is not null)
                        errors.Add($"{field.DisplayName}: second value \"{rule.SecondaryValue.Trim()}\" {secondProblem}");

                    // A reversed range is not a typing problem but it matches nobody:
                    // "between 2026-12-31 and 2026-01-01" segments nobody. Flag it at edit time.
                    else if (DescribeUnreadableValue(field, rule.Value) is null &&
                             IsRangeReversed(field, rule.Value, rule.SecondaryValue))
                    {
                        // For a number field, 500 then 100 is reversed; 100 and 100 is accepted,
                        // because equal bounds are not lower.
                        errors.Add($"{field.DisplayName}: the second value must not be lower than the first for Between.");
                    }
                }
            }
        }

        return errors;
    }

    /// <summary>
    /// null when the value is readable for its type; otherwise a short reason that, together with the
    /// quoted value, forms a sentence naming the problem.
    /// </summary>
    private static string? DescribeUnreadableValue(SegmentFieldDefinition field, string value)
    {
        // Null becomes empty and surrounding spaces are dropped before parsing, so " 12 " reads as
        // 12.
        var text = (value ?? "").Trim();

        if (field.ValueType == SegmentValueType.Date)
        {
            if (!TryReadDate(text, out _))
                return "is not a date. Type it as year-month-day, for example 2026-09-30.";

            return null;
        }

        // The fields keyed ImportSessionId and KeyDateWithinDays reject decimals: "12.5" fails for
        // them but passes for other number fields.
        if (field.ValueType == SegmentValueType.Number)
        {
            // ImportSessionId and KeyDateWithinDays take whole numbers only.
            if (field.Key is "ImportSessionId" or "KeyDateWithinDays")
            {
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                    ? null
                    : "is not a whole number, for example 12.";
            }

            // NumberStyles.Number with the invariant culture accepts a sign, a dot for decimals
            // and commas between thousands, so "1,999.50" reads as 1999.50; "$25" fails because
            // currency symbols are not allowed.
            return TryReadNumber(text, out _)
                ? null
                : "is not a number. Type digits only, with a dot for decimals and no currency sign, for example 25000 or 1999.50.";
        }

        // An unknown record type normalizes to an empty string.
        if (field.Key == "RecordType" && Core.Entities.RecordTypes.Normalize(text, "").Length <= 0)
            return "is not a record type. Type Business or Person.";

        // Text fields other than RecordType accept any value.
        return null;
    }

    /// <summary>
    /// True when both bounds read cleanly as the same type but the range is reversed. Kept apart from
    /// the readability check because a reversed range is a logic error, not a format one, and wording
    /// it as "not a date" would send the user to the wrong fix.
    /// </summary>
    private static bool IsRangeReversed(SegmentFieldDefinition field, string first, string second)
    {
        // Dates are compared by their Date part, so two times on the same day never count as
        // reversed.
        if (field.ValueType == SegmentValueType.Date)
        {
            return TryReadDate((first ?? "").Trim(), out var from) &&
                   TryReadDate((second ?? "").Trim(), out var to) &&
                   to.Date < from.Date;
        }

        if (field.ValueType == SegmentValueType.Number)
        {
            return TryReadNumber((first ?? "").Trim(), out var from) &&
                   TryReadNumber((second ?? "").Trim(), out var to) &&
                   to < from;
        }

        // Text fields have no order here, so Between on a text field is never flagged as reversed.
        return false;
    }

    /// <summary>Reads a number with the invariant culture.</summary>
    private static bool TryReadNumber(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>Reads a date with the invariant culture.</summary>
    private static bool TryReadDate(string text, out DateTime value) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value);

    /// <summary>
    /// The fallback criteria: one group numbered 1 holding one rule, Province equals "ON".
    /// </summary>
    private static SegmentCriteria CreateDefaultCriteria() => new()
    {
        Groups =
        {
            new SegmentGroup
            {
                GroupNumber = 1,
                Rules =
                {
                    new SegmentRule
                    {
                        Field = "Province",
                        Operator = SegmentOperator.Equals,
                        Value = "ON"
                    }
                }
            }
        }
    };

    /// <summary>
    /// Builds a text-valued field definition from a key, a display name and the allowed operators.
    /// </summary>
    private static SegmentFieldDefinition Text(
        string key,
        string displayName,
        IReadOnlyList<SegmentOperator> operators) => new()
    {
        Key = key,
        DisplayName = displayName,
        ValueType = SegmentValueType.Text,
        Operators = operators
    };
}
