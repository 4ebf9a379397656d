/*
 * Describes one wizard step: a plain title and number, and active and complete flags that are
 * written through SetProperty.
 */
namespace GARNODOR.App.ViewModels.Import;

public class ImportStepViewModel : ViewModelBase
{
    public string Title { get; set; } = "";
    public int StepNumber { get; set; }

    private bool isActive;
    public bool IsActive { get => isActive; set => SetProperty(ref isActive, value); }

    private bool isComplete;
    public bool IsComplete { get => isComplete; set => SetProperty(ref isComplete, value); }
}
