/*
 * Hosts the main workspace bound to MainViewModel. On load it restores the saved window size,
 * position, maximized and full-screen state, then loads the view model; on close it merges the
 * current bounds into freshly loaded preferences and saves them. A window-level wheel handler
 * sends scrolling to the innermost ScrollViewer that can actually move. The command palette is a
 * separate owned window, shown or hidden as the view model's IsCommandPaletteOpen changes and kept
 * sized over this window's client area as it moves or resizes. Full-screen mode stores the prior
 * state, style and resize mode in fields so leaving it can restore them.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GARNODOR.App.Helpers;
using GARNODOR.Services.Settings;
using GARNODOR.Core.Settings;
using GARNODOR.App.Services;
using GARNODOR.App.Views;
using GARNODOR.App.ViewModels;
using WpfButtonBase = System.Windows.Controls.Primitives.ButtonBase;
namespace GARNODOR.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel viewModel;
    private readonly IUserPreferencesService userPreferencesService;
    private readonly IApplicationDialogService applicationDialogService;
    /// <summary>
    /// Holds defaults until Loaded replaces it with the stored preferences; Closing loads its own
    /// fresh copy rather than saving this one.
    /// </summary>
    private UserPreferences preferences = new();
    /// <summary>
    /// True while in full-screen; the three fields below are written only on entering full-screen
    /// and read on leaving it or when saving on close.
    /// </summary>
    private bool isFullScreen;
    private WindowState stateBeforeFullScreen;
    private WindowStyle styleBeforeFullScreen;
    private ResizeMode resizeModeBeforeFullScreen;
    /// <summary>
    /// Created on first show and then reused; closing the palette only hides it.
    /// </summary>
    private CommandPaletteWindow? commandPaletteWindow;

    public MainWindow(
        MainViewModel viewModel,
        IUserPreferencesService userPreferencesService,
        IApplicationDialogService applicationDialogService)
    {
        InitializeComponent();

        this.viewModel = viewModel;
        this.userPreferencesService = userPreferencesService;
        this.applicationDialogService = applicationDialogService;
        DataContext = viewModel;
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        PreviewMouseWheel += MainWindow_PreviewMouseWheel;
        // Location, size and state changes share one handler, which repositions the palette only
        // while it is visible.
        LocationChanged += MainWindow_LocationOrSizeChanged;
        SizeChanged += MainWindow_LocationOrSizeChanged;
        StateChanged += MainWindow_LocationOrSizeChanged;
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        SidebarNavScrollViewer.ScrollChanged += SidebarNavScrollViewer_ScrollChanged;
    }

    // Scrolling happens on the nearest ancestor ScrollViewer. The ComboBox the cursor
    // is over takes priority, so the wheel changes the combo's selection. From anywhere
    // else, scroll the nearest ancestor ScrollViewer ourselves -- but only step up to
    // outer ScrollViewers when the innermost one couldn't scroll.
    private void MainWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        if (e.OriginalSource is DependencyObject omittingCombo &&
            FindAncestorOrSelf<ComboBox>(omittingCombo) != null)
        {
            return; // let the ComboBox use the wheel
        }

        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        DependencyObject? node = source;
        while (node != null)
        {
            ScrollViewer? scrollViewer = FindAncestorOrSelf<ScrollViewer>(node);
            if (scrollViewer == null)
            {
                return; // ran out of ScrollViewers -- let WPF handle it
            }

            double offsetBeforeScroll = scrollViewer.VerticalOffset;
            bool scrollUp = e.Delta > 0;
            // Delta comes in units of 120 per notch: 120 gives 1 step, 240 gives 2, and a
            // fine-grained 60 rounds to 0 (Math.Round rounds halves to even) and is lifted to 1,
            // so every event scrolls at least once.
            int wheelSteps = Math.Max(1, (int)Math.Round(Math.Abs(e.Delta) / 120.0));
            int linesPerStep = SystemParameters.WheelScrollLines;

            if (linesPerStep < 0)
            {
                // System reports "scroll by page" for WheelScrollLines.
                for (int i = 0; i < wheelSteps; i++)
                {
                    if (scrollUp)
                    {
                        scrollViewer.PageUp();
                    }
                    else
                    {
                        scrollViewer.PageDown();
                    }
                }
            }
            else
            {
                // With WheelScrollLines 3, one notch (Delta 120) issues 3 LineUp or LineDown
                // calls; a reported 0 is treated as 1 line per step.
                int lineCount = wheelSteps * Math.Max(1, linesPerStep);
                for (int i = 0; i < lineCount; i++)
                {
                    if (scrollUp)
                    {
                        scrollViewer.LineUp();
                    }
                    else
                    {
                        scrollViewer.LineDown();
                    }
                }
            }

            // Half a pixel of movement counts as scrolled and ends the search; at the top or
            // bottom the offset stays put and the loop tries the next outer viewer.
            if (Math.Abs(scrollViewer.VerticalOffset - offsetBeforeScroll) >= 0.5)
            {
                e.Handled = true;
                return;
            }

            // Starting from the viewer's parent makes the next FindAncestorOrSelf find an outer
            // ScrollViewer rather than the same one; a null parent ends the loop with the event
            // left unhandled.
            node = System.Windows.Media.VisualTreeHelper.GetParent(scrollViewer);
        }
    }

    /// <summary>
    /// Walks upward until a T is found and returns null if none is. Visual and Visual3D nodes use
    /// the visual parent; other nodes, such as a Run inside a TextBlock, are not visuals, so their
    /// logical parent is used instead.
    /// </summary>
    private static T? FindAncestorOrSelf<T>(DependencyObject node) where T : DependencyObject
    {
        while (node != null)
        {
            if (node is T match)
            {
                return match;
            }

            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return default;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        UserPreferences loaded = await userPreferencesService.LoadAsync();
        preferences = loaded;

        // Stored sizes below the minimum are raised: a saved 800 x 600 opens as 900 x 650. Left
        // and Top are applied only when a position was stored; otherwise the window keeps its
        // default placement.
        Width = Math.Max(900, preferences.WindowWidth);
        Height = Math.Max(650, preferences.WindowHeight);
        if (preferences.WindowLeft.HasValue)
        {
            Left = preferences.WindowLeft.Value;
        }

        if (preferences.WindowTop.HasValue)
        {
            Top = preferences.WindowTop.Value;
        }

        // The too-big check is taken before FitToScreen adjusts the window, so a window that
        // didn't fit its screen as stored opens maximized.
        bool wasTooBigForScreen = WindowFit.IsTooBigForScreen(this);
        WindowFit.FitToScreen(this);
        if (preferences.IsWindowMaximized || wasTooBigForScreen)
        {
            WindowState = WindowState.Maximized;
        }

        // Applied after maximizing, so ToggleFullScreen records Maximized as the state to return
        // to.
        if (preferences.IsWindowFullScreen)
        {
            ToggleFullScreen();
        }

        // A view-model load failure is reported in a dialog instead of escaping this async void
        // handler.
        try
        {
            await viewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            await applicationDialogService.ShowErrorAsync(
                GARNODOR.Core.Licensing.AppEditionInfo.ProductName + " Load Error",
                "The main workspace could not finish loading.",
                ex);
        }

        // Queued on the dispatcher rather than run inline; ScrollChanged keeps the arrows current
        // afterwards.
        Dispatcher.BeginInvoke(new Action(UpdateSidebarScrollArrowsVisibility));
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Read the window size/position live (RestoreBounds keeps the un-maximized size).
        Rect bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        // ToggleFullScreen maximizes the window, so while in full-screen the pre-full-screen state
        // decides what is saved as maximized.
        bool maximized = isFullScreen
            ? stateBeforeFullScreen == WindowState.Maximized
            : WindowState == WindowState.Maximized;
        // Bounds and flags are read here on the UI thread, because the window's properties can't
        // be read from the thread-pool task below.
        bool fullScreen = isFullScreen;

        // Merge onto a fresh load so we don't clobber preference changes made while
        // this window was open.
        try
        {
            // The save runs on the thread pool and the UI thread blocks on it for up to 5 seconds;
            // awaiting inside Task.Run keeps continuations off the blocked UI thread. If the wait
            // times out, closing goes on while the save may still finish in the background; a
            // failure inside the task surfaces from Wait and is logged below.
            Task.Run(async () =>
            {
                UserPreferences current = await userPreferencesService.LoadAsync();
                // Empty or zero-sized bounds leave the stored position and size as they were, but
                // the maximized and full-screen flags are written in every case.
                if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
                {
                    current.WindowLeft = bounds.Left;
                    current.WindowTop = bounds.Top;
                    current.WindowWidth = bounds.Width;
                    current.WindowHeight = bounds.Height;
                }

                current.IsWindowMaximized = maximized;
                current.IsWindowFullScreen = fullScreen;
                await userPreferencesService.SaveAsync(current);
            }).Wait(TimeSpan.FromSeconds(5)); // bounded -- never freeze the UI on close
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not save the window size and position on close.");
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsCommandPaletteOpen))
        {
            if (viewModel.IsCommandPaletteOpen)
            {
                ShowCommandPaletteWindow();
            }
            else
            {
                commandPaletteWindow?.Hide();
            }
        }

        // Collapsing or expanding the sidebar changes how much nav content overflows, so the arrow
        // check is run again, queued on the dispatcher.
        if (e.PropertyName == nameof(MainViewModel.IsSidebarCollapsed))
        {
            Dispatcher.BeginInvoke(new Action(UpdateSidebarScrollArrowsVisibility));
        }
    }

    private void UpdateSidebarScrollArrowsVisibility()
    {
        // The arrows show only when the nav list overflows by more than half a pixel, and both
        // always share one visibility.
        Visibility visibility = SidebarNavScrollViewer.ScrollableHeight > 0.5
            ? Visibility.Visible
            : Visibility.Collapsed;
        SidebarScrollUpButton.Visibility = visibility;
        SidebarScrollDownButton.Visibility = visibility;
    }

    private void SidebarNavScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateSidebarScrollArrowsVisibility();
    }

    private void MainWindow_LocationOrSizeChanged(object? sender, EventArgs e)
    {
        if (commandPaletteWindow?.IsVisible == true)
        {
            PositionCommandPaletteWindow();
        }
    }

    private void ShowCommandPaletteWindow()
    {
        // Owner = this keeps the palette above the main window and tied to it.
        commandPaletteWindow ??= new CommandPaletteWindow(viewModel)
        {
            Owner = this
        };
        PositionCommandPaletteWindow();
        commandPaletteWindow.Show();
        commandPaletteWindow.Activate();
        // Focus is deferred through the dispatcher so it happens after Show and Activate have been
        // processed.
        Dispatcher.BeginInvoke(() => commandPaletteWindow?.FocusSearchBox());
    }

    private void PositionCommandPaletteWindow()
    {
        if (commandPaletteWindow == null)
        {
            return;
        }

        // The client-area rectangle is in screen pixels; when none is returned the palette keeps
        // its last placement.
        System.Windows.Rect? clientRect = PopupInterop.GetClientAreaScreenRect(this);
        if (clientRect is not { } screenRect)
        {
            return;
        }

        // Dividing by the DPI scale turns device pixels into WPF units: at 150% scaling a client
        // area at X 1500 and 1200 wide gives Left 1000 and Width 800, so the palette exactly
        // covers the client area.
        DpiScale dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        commandPaletteWindow.Left = screenRect.X / dpi.DpiScaleX;
        commandPaletteWindow.Top = screenRect.Y / dpi.DpiScaleY;
        commandPaletteWindow.Width = screenRect.Width / dpi.DpiScaleX;
        commandPaletteWindow.Height = screenRect.Height / dpi.DpiScaleY;
    }

    private void SidebarScrollUpButton_Click(object sender, RoutedEventArgs e)
    {
        // Each arrow click moves the nav list three lines.
        for (int i = 0; i < 3; i++)
        {
            SidebarNavScrollViewer.LineUp();
        }
    }

    private void SidebarScrollDownButton_Click(object sender, RoutedEventArgs e)
    {
        for (int i = 0; i < 3; i++)
        {
            SidebarNavScrollViewer.LineDown();
        }
    }

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F11 toggles true full-screen / kiosk mode; Esc leaves it without closing.
        if (e.Key == Key.F11)
        {
            // Handled keeps the key from reaching the focused control.
            e.Handled = true;
            ToggleFullScreen();
            return;
        }

        // Esc outside full-screen is left for other handlers.
        if (e.Key == Key.Escape && isFullScreen)
        {
            e.Handled = true;
            ToggleFullScreen();
        }
    }

    private void ToggleFullScreen()
    {
        if (!isFullScreen)
        {
            // Saved only on entering, so leaving restores exactly what was there before.
            stateBeforeFullScreen = WindowState;
            styleBeforeFullScreen = WindowStyle;
            resizeModeBeforeFullScreen = ResizeMode;
            // Order matters: leave maximized (or WPF misbehaves) before removing chrome,
            // then re-maximize so the window covers the entire monitor.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            isFullScreen = true;
        }
        else
        {
            // Leaving mirrors entering: drop to Normal, restore chrome and resize mode, then the
            // saved state, so a window maximized before full-screen comes back maximized with its
            // border.
            WindowState = WindowState.Normal;
            WindowStyle = styleBeforeFullScreen;
            ResizeMode = resizeModeBeforeFullScreen;
            WindowState = stateBeforeFullScreen;
            isFullScreen = false;
        }
    }
}
