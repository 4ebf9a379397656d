using System.Windows.Input;
using GARNODOR.App.Commands;

namespace GARNODOR.App.ViewModels;

/// <summary>
/// Drives pagination for a paged list. It holds the current page and page size, exposes one
/// command per navigation control, and computes the display strings (range, page, and showing totals) bound to the
/// pager's text. Changing the page or the page size raises <see cref="Changed"/> so the paged collection re-slices
/// the data it shows.
/// </summary>
public class PagerViewModel : ViewModelBase
{
    /// <summary>The page-size choices for listings that may grow large — the business directory, and the saved
    /// searches / people pickers it shares a control with.</summary>
    public static readonly int[] PageSizeOptions = [5, 10, 25, 50, 100, 250, 500];

    /// <summary>The page-size choices for a list that is already filtered to a specific entity (a business's
    /// people or deals), where listing the complete set is what's wanted.</summary>
    public static readonly int[] ResultsPageSizeOptions = [10, 25, 50, 100, 250, 500];

    /// <summary>
    /// Fallback for a size that is not offered, and the starting size when the option set contains
    /// it.
    /// </summary>
    private const int DefaultPageSize = 10;

    private int totalItems;

    /// <summary>The sizes this pager offers — the shared site-wide set by default, or a caller-supplied set.</summary>
    private readonly int[] sizeOptions;

    private int pageSize = DefaultPageSize;
    private int currentPage = 1;
    private string goToPageInput = string.Empty;

    public PagerViewModel()
        : this(null)
    {
    }

    /// <summary>Creates a pager offering <paramref name="pageSizeOptions"/>, or <see cref="PageSizeOptions"/> when
    /// none are given.</summary>
    public PagerViewModel(int[]? pageSizeOptions)
    {
        // A null or empty option set falls back to the shared PageSizeOptions.
        sizeOptions = pageSizeOptions is { Length: > 0 } ? pageSizeOptions : PageSizeOptions;
        // When 10 is not offered, start on the first option; [25, 50] starts at 25.
        if (!sizeOptions.Contains(pageSize))
        {
            pageSize = sizeOptions[0];
        }

        // The can-execute checks are only re-read when RaiseDerived runs, so any path that moves
        // the page or total must call it.
        FirstPageCommand = new RelayCommand(_ => CurrentPage = 1, _ => CurrentPage > 1);
        PreviousPageCommand = new RelayCommand(_ => CurrentPage--, _ => CurrentPage > 1);
        NextPageCommand = new RelayCommand(_ => CurrentPage++, _ => CurrentPage < TotalPages);
        LastPageCommand = new RelayCommand(_ => CurrentPage = TotalPages, _ => CurrentPage < TotalPages);
        // Always enabled; text that does not parse is ignored in GoToPage.
        GoToPageCommand = new RelayCommand(_ => GoToPage(), null);
    }

    /// <summary>The page sizes offered by this pager.</summary>
    public IReadOnlyList<int> PageSizeOptionsList => sizeOptions;

    public int PageSize
    {
        get => pageSize;
        set
        {
            // Clamp to a valid choice (when the typed value isn't one, fall back to 10) so the pager stays sane.
            int clamped = sizeOptions.Contains(value)
                ? value
                : sizeOptions.Contains(DefaultPageSize) ? DefaultPageSize : sizeOptions[0];
            // SetProperty returns false for an unchanged size, so picking the current size again
            // keeps the page and raises nothing.
            if (!SetProperty(ref pageSize, clamped))
            {
                return;
            }

            // Switching the page size goes back to page 1.
            currentPage = 1;
            // Written to the field rather than through the setter, so a single Changed is raised
            // for the size change.
            OnPropertyChanged(nameof(CurrentPage));
            RaiseDerived();
            Changed?.Invoke();
        }
    }

    public int CurrentPage
    {
        get => currentPage;
        private set                      // changed only through the navigation commands
        {
            // TotalPages is never below 1, so the clamp range is always valid. Typing 99 with 36
            // pages lands on 36, and 0 or a negative number lands on 1.
            int clamped = Math.Clamp(value, 1, TotalPages);
            if (!SetProperty(ref currentPage, clamped))
            {
                return;
            }

            RaiseDerived();
            Changed?.Invoke();
        }
    }

    /// <summary>How many results there are in total (set from the result set, not typed by the user).</summary>
    public int TotalItems => totalItems;

    /// <summary>The number of pages there are at the current page size (always at least one).</summary>
    public int TotalPages => totalItems == 0
        ? 1
        : (int)Math.Ceiling(totalItems / (double)PageSize);

    /// <summary>The 1-based record index of the first row on the current page, or 0 when there are no results.</summary>
    public int StartIndex => totalItems == 0
        ? 0
        : ((CurrentPage - 1) * PageSize) + 1;

    /// <summary>The 1-based record index of the last row on the current page, or 0 when there are no results.</summary>
    public int EndIndex => Math.Min(CurrentPage * PageSize, totalItems);

    /// <summary>e.g. <c>67–80 of 2,149</c> — the first and last record on the page, and the overall total.</summary>
    public string RangeDisplay => totalItems == 0
        ? "No records"
        : $"{StartIndex:N0}–{EndIndex:N0} of {totalItems:N0}";

    /// <summary>e.g. <c>Page 10 of 36</c> — which page of how many.</summary>
    public string PageDisplay => $"Page {CurrentPage:N0} of {TotalPages:N0}";

    /// <summary>
    /// The same range as RangeDisplay, with a "Showing" prefix and its own empty text.
    /// </summary>
    public string ShowingDisplay => totalItems == 0
        ? "Nothing to show"
        : $"Showing {StartIndex:N0}–{EndIndex:N0} of {totalItems:N0}";

    public string GoToPageInput
    {
        get => goToPageInput;
        set => SetProperty(ref goToPageInput, value);
    }

    public ICommand FirstPageCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand LastPageCommand { get; }
    public ICommand GoToPageCommand { get; }

    /// <summary>
    /// Raised whenever the visible page or page size changes, so the consumer can re-slice its data. A new result
    /// set starts over at page 1 — it calls <see cref="Reset"/> rather than writing <see cref="CurrentPage"/>
    /// directly.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Rebuilds the pager for a new result set: new total, back to page 1 (a fresh search shouldn't inherit the page
    /// the previous one was left on). Page size is deliberately NOT changed — it's the site-wide preference.
    /// </summary>
    public void Reset(int newTotalItems)
    {
        // A negative total is treated as zero, which makes TotalPages 1 and StartIndex 0.
        totalItems = Math.Max(newTotalItems, 0);
        // Written to the field rather than through the setter, so Changed is raised once at the
        // end even when the page is already 1.
        currentPage = 1;
        OnPropertyChanged(nameof(TotalItems));
        OnPropertyChanged(nameof(CurrentPage));
        RaiseDerived();
        Changed?.Invoke();
    }

    /// <summary>
    /// Updates the total without moving from the current page — used when a row is added or removed while the
    /// user is mid-list, so the page they're on doesn't jump.
    /// </summary>
    public void SetTotal(int newTotalItems)
    {
        totalItems = Math.Max(newTotalItems, 0);
        // Keeps the page unless it no longer exists. On page 5 at size 10, dropping from 41 to 40
        // items moves to page 4.
        currentPage = Math.Clamp(currentPage, 1, TotalPages);
        OnPropertyChanged(nameof(TotalItems));
        OnPropertyChanged(nameof(CurrentPage));
        RaiseDerived();
        Changed?.Invoke();
    }

    /// <summary>Jumps to the page typed into <see cref="GoToPageInput"/> (clamped to a valid page), then clears the box.</summary>
    private void GoToPage()
    {
        // Non-numeric text stays in the box and the page does not move.
        if (!int.TryParse(GoToPageInput, out int page))
        {
            return;
        }

        // The setter clamps, and the box is cleared even when the clamped page equals the current
        // one.
        CurrentPage = page;
        GoToPageInput = string.Empty;
    }

    /// <summary>
    /// Every derived value and every can-execute depends on CurrentPage, PageSize or the total, so
    /// all are re-raised together.
    /// </summary>
    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(StartIndex));
        OnPropertyChanged(nameof(EndIndex));
        OnPropertyChanged(nameof(RangeDisplay));
        OnPropertyChanged(nameof(PageDisplay));
        OnPropertyChanged(nameof(ShowingDisplay));

        (FirstPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LastPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
