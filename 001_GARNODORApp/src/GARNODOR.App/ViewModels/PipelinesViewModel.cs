using GARNODOR.Services;

namespace GARNODOR.App.ViewModels;

/// <summary>Hide/show toggle for one stage's column on the pipeline board.</summary>
public sealed class StageNameRow : ViewModelBase
{
    private string label;
    /// <summary>
    /// Every stage column starts visible until the user hides it.
    /// </summary>
    private bool isShown = true;

    public StageNameRow(string stage)
    {
        Stage = stage;
        // Label starts as the stage key and can be renamed without changing Stage.
        label = stage;
    }

    /// <summary>The stage's system key — fixed.</summary>
    public string Stage { get; }

    /// <summary>Display label for the stage.</summary>
    public string Label
    {
        get => label;
        set => SetProperty(ref label, value);
    }

    public bool IsShown
    {
        get => isShown;
        set => SetProperty(ref isShown, value);
    }

    /// <summary>Help text explaining what hiding this stage does.</summary>
    public string Hint => Stage switch
    {
        "Won" => "Closes the deal as won. Hiding it only removes its column.",
        "Lost" => "Closes the deal as lost. Hiding it only removes its column.",
        _ => "Can be hidden when no opportunities are in it.",
    };
}
