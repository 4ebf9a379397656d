/*
 * Keeps the saved-segments card sized to the visible part of the enclosing page scroll viewer and
 * slides it down as the page scrolls, so it stays in view without leaving the body grid. On load
 * the view finds its nearest ancestor ScrollViewer and listens to its size and scroll changes, and
 * to size changes of the header card and body grid; unload detaches all of these. Every trigger
 * updates the height before the offset, because the offset calculation reads the card's explicit
 * Height. The view also lets the user resize the rules row and open a business from the results
 * grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GARNODOR.App.Helpers;
using GARNODOR.App.ViewModels.Segmentation;
using GARNODOR.Core.Entities;

namespace GARNODOR.App.Views.Segmentation;

/// <summary>
/// 세그먼테이션 뷰. 저장된 세그먼트 카드의 높이와 위치를 페이지 스크롤에 맞추고,
/// 결과 행에서 거래처를 연다.
/// </summary>
public partial class SegmentationView : UserControl
{
    private ScrollViewer? pageScrollViewer;
    /// <summary>
    /// Upper limit, in device-independent pixels, for dragging the rules row taller.
    /// </summary>
    private const double MaximumRulesHeight = 900;

    public SegmentationView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The search starts at the visual parent; if no ScrollViewer is found, both update methods
        // return early and the card keeps its layout size.
        pageScrollViewer = VisualTreeHelpers.FindAncestorOrSelf<ScrollViewer>(VisualTreeHelper.GetParent(this));

        if (pageScrollViewer is not null)
        {
            pageScrollViewer.SizeChanged += OnPageLayoutChanged;
            pageScrollViewer.ScrollChanged += OnPageScrollChanged;
        }

        HeaderCard.SizeChanged += OnPageLayoutChanged;
        BodyGrid.SizeChanged += OnPageLayoutChanged;

        UpdateSavedSegmentsCardHeight();
        UpdateSavedSegmentsCardOffset();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (pageScrollViewer is not null)
        {
            pageScrollViewer.SizeChanged -= OnPageLayoutChanged;
            pageScrollViewer.ScrollChanged -= OnPageScrollChanged;
        }

        HeaderCard.SizeChanged -= OnPageLayoutChanged;
        BodyGrid.SizeChanged -= OnPageLayoutChanged;

        pageScrollViewer = null;
        // Clears the translation so a reloaded view does not start with the card displaced.
        SavedSegmentsCardOffset.Y = 0;
    }

    private void OnPageLayoutChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateSavedSegmentsCardHeight();
        UpdateSavedSegmentsCardOffset();
    }

    private void OnPageScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Scroll events from nested scroll viewers, such as the results grid, bubble up here and
        // must not move the card.
        if (e.OriginalSource != pageScrollViewer)
        {
            return;
        }

        UpdateSavedSegmentsCardHeight();
        UpdateSavedSegmentsCardOffset();
    }

    private void UpdateSavedSegmentsCardOffset()
    {
        if (pageScrollViewer is null)
        {
            return;
        }

        var headerHeightWithMargin = HeaderCard.ActualHeight + HeaderCard.Margin.Bottom;
        var cardHeight = double.IsNaN(SavedSegmentsCard.Height)
            ? SavedSegmentsCard.ActualHeight
            : SavedSegmentsCard.Height;

        // With a header of 100 plus a bottom margin of 16 and a page offset of 300, the target is
        // 184. A body of 800 and a card of 500 cap it at 300, so 184 is used.
        var maximumOffset = Math.Max(0, BodyGrid.ActualHeight - cardHeight);
        var targetOffset = Math.Min(
            Math.Max(0, pageScrollViewer.VerticalOffset - headerHeightWithMargin),
            maximumOffset);

        if (double.IsNaN(targetOffset) ||
            double.IsInfinity(targetOffset))
        {
            targetOffset = 0;
        }

        SavedSegmentsCardOffset.Y = targetOffset;
    }

    private void UpdateSavedSegmentsCardHeight()
    {
        if (pageScrollViewer is null)
        {
            return;
        }

        // ViewportHeight can be 0 before the first layout pass, so ActualHeight is used instead.
        var viewportHeight = pageScrollViewer.ViewportHeight > 0
            ? pageScrollViewer.ViewportHeight
            : pageScrollViewer.ActualHeight;

        const double defaultBottomMargin = 24d;
        // The parent's top margin is reused as the bottom gap, and it is subtracted twice below.
        var bottomMargin = Parent is FrameworkElement parentFrameworkElement
            ? parentFrameworkElement.Margin.Top
            : defaultBottomMargin;

        var headerHeightWithMargin = HeaderCard.ActualHeight + HeaderCard.Margin.Bottom;
        var remainingHeaderHeight = Math.Max(
            0,
            headerHeightWithMargin - pageScrollViewer.VerticalOffset);

        // With a viewport of 900, a margin of 24 and the full header of 116 still visible, the
        // height is 900 - 48 - 116 = 736. After scrolling 200, the header is gone and the height
        // is 852.
        var targetHeight = viewportHeight
            - bottomMargin * 2
            - remainingHeaderHeight;

        if (double.IsNaN(targetHeight) ||
            double.IsInfinity(targetHeight))
        {
            return;
        }

        var clampedHeight = Math.Max(
            SavedSegmentsCard.MinHeight,
            Math.Round(targetHeight)
        );

        // NaN means Height was never set. Otherwise, differences under one pixel are skipped.
        if (Math.Abs(SavedSegmentsCard.Height - clampedHeight) >= 1 ||
            double.IsNaN(SavedSegmentsCard.Height))
        {
            SavedSegmentsCard.Height = clampedHeight;
        }
    }

    private void RulesResizeBar_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // A row of 200 dragged by +50 becomes 250, clamped between MinHeight and 900.
        var targetHeight = RulesRow.ActualHeight + e.VerticalChange;
        targetHeight = Math.Max(RulesRow.MinHeight, Math.Min(MaximumRulesHeight, targetHeight));
        RulesRow.Height = new GridLength(targetHeight);
    }

    private void RulesResizeBar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking returns the row to automatic sizing.
        RulesRow.Height = GridLength.Auto;
        e.Handled = true;
    }

    // 결과 행을 더블 클릭하면 해당 거래처를 엽니다.
    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (VisualTreeHelpers.FindAncestorOrSelf<DataGridRow>(e.OriginalSource as DependencyObject) is null)
            return; // 헤더가 아닌 행을 더블 클릭한 경우만 처리
        if (sender is DataGrid grid &&
            grid.SelectedItem is Business selected &&
            DataContext is SegmentationViewModel viewModel &&
            viewModel.OpenBusinessCommand.CanExecute(selected))
        {
            viewModel.OpenBusinessCommand.Execute(selected);
        }
    }

    // Enter 또는 F2를 누르면 선택된 거래처를 여는 명령을 실행하고 키 입력을 처리 완료로 표시한다.
    private void ResultsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key != Key.Enter && e.Key != Key.F2) ||
            sender is not DataGrid grid ||
            grid.SelectedItem is not Business selected)
            return;

        if (DataContext is SegmentationViewModel viewModel &&
            viewModel.OpenBusinessCommand.CanExecute(selected))
            viewModel.OpenBusinessCommand.Execute(selected);

        // The key is marked handled even when the command cannot run, so the grid's own Enter or
        // F2 handling does not follow.
        e.Handled = true;
    }
}
