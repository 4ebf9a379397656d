/*
 * Holds the editable state of one rule row and keeps its operator list in step with the chosen
 * field. Changing Field asks ISegmentationService for that field's operators and, if the current
 * operator is not among them, falls back to the first one. ToRule and Load convert between the row
 * and a SegmentRule. The group number and group operator stay on the row and are not part of the
 * rule.
 */
using System.Collections.Generic;
using System.Linq;
using GARNODOR.App.ViewModels;
using GARNODOR.Core.Segmentation;
using GARNODOR.Services.Segmentation;

namespace GARNODOR.App.ViewModels.Segmentation;

/// <summary>
/// One row of the Segments page's rule-builder grid. Each row edits one
/// individual <see cref="SegmentRule"/>, together with the group number and
/// the AND/OR <see cref="GroupOperator"/> of the group it belongs to.
/// </summary>
public sealed class SegmentRuleRowViewModel : ViewModelBase
{
    private readonly ISegmentationService service;

    private int groupNumber = 1;
    private SegmentLogicalOperator groupOperator;
    private string @field = "BusinessName";
    private SegmentOperator selectedOperator = SegmentOperator.Contains;
    private string value = "";
    private string secondaryValue = "";

    public SegmentRuleRowViewModel(ISegmentationService service)
    {
        this.service = service;
        // Fills AvailableOperators for the initial "BusinessName" field. Contains stays selected
        // only if that field offers it.
        RefreshOperators();
    }

    public int GroupNumber
    {
        get => groupNumber;
        // Clamped to at least 1: setting 0 or -3 stores 1.
        set => SetProperty(ref groupNumber, System.Math.Max(1, value));
    }

    public SegmentLogicalOperator GroupOperator
    {
        get => groupOperator;
        set => SetProperty(ref groupOperator, value);
    }

    public string Field
    {
        get => @field;
        set
        {
            if (!SetProperty(ref @field, value)) return;
            RefreshOperators();
        }
    }

    public IReadOnlyList<SegmentOperator> AvailableOperators { get; private set; } = System.Array.Empty<SegmentOperator>();

    public SegmentOperator SelectedOperator
    {
        get => selectedOperator;
        set
        {
            if (SetProperty(ref selectedOperator, value))
            {
                OnPropertyChanged(nameof(RequiresValue));
                OnPropertyChanged(nameof(RequiresSecondaryValue));
            }
        }
    }

    public string Value
    {
        get => value;
        // this.value names the field, because a bare value inside a setter is the incoming
        // argument.
        set => SetProperty(ref this.value, value);
    }

    public string SecondaryValue
    {
        get => secondaryValue;
        set => SetProperty(ref secondaryValue, value);
    }

    /// <summary>
    /// False only for IsEmpty and IsNotEmpty, which test a field without any comparison value.
    /// </summary>
    public bool RequiresValue =>
        SelectedOperator is not (SegmentOperator.IsEmpty or SegmentOperator.IsNotEmpty);

    public bool RequiresSecondaryValue => SelectedOperator == SegmentOperator.Between;

    /// <summary>
    /// Value and SecondaryValue are copied even when RequiresValue or RequiresSecondaryValue is
    /// false.
    /// </summary>
    public SegmentRule ToRule() => new()
    {
        Field = Field,
        Operator = SelectedOperator,
        Value = Value,
        SecondaryValue = SecondaryValue
    };

    public void Load(SegmentRule rule)
    {
        // Field is set before the operator because setting it runs RefreshOperators, which could
        // replace an operator assigned earlier. The loaded operator itself is not checked against
        // AvailableOperators.
        Field = rule.Field;
        SelectedOperator = rule.Operator;
        Value = rule.Value;
        SecondaryValue = rule.SecondaryValue;
    }

    private void RefreshOperators()
    {
        AvailableOperators = service.GetOperators(Field);
        OnPropertyChanged(nameof(AvailableOperators));
        // If the service returns an empty list, FirstOrDefault yields the enum's default value.
        if (!AvailableOperators.Contains(SelectedOperator))
            SelectedOperator = AvailableOperators.FirstOrDefault();
    }
}
