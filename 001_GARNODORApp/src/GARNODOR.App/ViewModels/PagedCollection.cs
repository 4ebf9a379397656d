using System.Collections.ObjectModel;
using System.Collections.Specialized;
using GARNODOR.App.Collections;

namespace GARNODOR.App.ViewModels;

/// <summary>
/// A collection of items displayed one page at a time. The <see cref="Pager"/> controls which page is shown, and the
/// <see cref="Items"/> collection is kept in sync with just that page — so the view stays fast and responsive even
/// when the source holds thousands of records.
/// </summary>
public sealed class PagedCollection<T>
{
    /// <summary>
    /// Holds the full data set; only the current page of it is copied into Items.
    /// </summary>
    private readonly ObservableCollection<T> source;
    private bool refreshQueued;

    /// <summary>Set when the source collection is wholesale replaced (e.g. loaded from the database), so the next
    /// refresh drops back to the first page.</summary>
    private bool backToFirstPage;

    /// <summary>Creates a paged view over <paramref name="source"/>.</summary>
    /// <param name="source">The full, in-memory collection being paged.</param>
    /// <param name="pageSize">The number of items per page.</param>
    public PagedCollection(ObservableCollection<T> source, int pageSize = 10)
    {
        this.source = source;

        // The results size set has no 5, so a requested size outside it falls back to 10. Changed
        // is not subscribed yet, so this never slices.
        Pager = new PagerViewModel(PagerViewModel.ResultsPageSizeOptions) { PageSize = pageSize };
        Pager.Changed += Slice;

        source.CollectionChanged += OnSourceChanged;
        // Runs after Slice is subscribed, so the Changed it raises fills Items with page 1
        // straight away.
        Pager.Reset(source.Count);
    }

    /// <summary>The items on the current page — the control binds to this.</summary>
    public BulkObservableCollection<T> Items { get; } = new();

    /// <summary>The pager driving which page is shown.</summary>
    public PagerViewModel Pager { get; }

    /// <summary>
    /// Reacts to changes in the source collection. A wholesale replacement — which is how the data is reloaded —
    /// resets back to the first page; row-level edits and deletions just refresh the current page.
    /// </summary>
    private void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The reset flag is recorded even when a refresh is already queued, so a reload that
        // arrives after a row edit still returns to page 1.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            backToFirstPage = true;
        }

        if (refreshQueued)
        {
            return;
        }

        // The source is filled from a worker thread; applying the result (and resetting the pager) must happen on the
        // UI thread. Coalescing runs any number of notifications into one update.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application (for example under tests) the refresh runs at once on the
        // calling thread.
        if (dispatcher == null)
        {
            Refresh();
            return;
        }

        refreshQueued = true;
        dispatcher.BeginInvoke(Refresh);
    }

    private void Refresh()
    {
        // Cleared first so a notification raised during this refresh queues a new one.
        refreshQueued = false;

        if (backToFirstPage)
        {
            backToFirstPage = false;
            Pager.Reset(source.Count);
        }
        else
        {
            Pager.SetTotal(source.Count);
        }
    }

    private void Slice()
    {
        Items.Clear();
        // Page 3 at size 10 skips 20 and takes 10, giving records 21–30.
        Items.AddRange(source.Skip((Pager.CurrentPage - 1) * Pager.PageSize).Take(Pager.PageSize));
    }
}
