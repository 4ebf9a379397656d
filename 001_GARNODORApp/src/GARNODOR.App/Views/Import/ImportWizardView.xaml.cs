using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GARNODOR.App.ViewModels.Import;
using GARNODOR.Core.Importing.Mapping;

namespace GARNODOR.App.Views.Import;

/// <summary>
/// The seven-step import wizard. The code-behind only does what bindings can't:
/// file drop, preview columns built from the file's columns, and mapping changes.
/// </summary>
public partial class ImportWizardView : UserControl
{
    private ImportWizardViewModel? viewModel;

    public ImportWizardView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (viewModel != null)
        {
            viewModel.PreviewColumns.CollectionChanged -= OnPreviewColumnsChanged;
        }

        viewModel = DataContext as ImportWizardViewModel;
        if (viewModel != null)
        {
            viewModel.PreviewColumns.CollectionChanged += OnPreviewColumnsChanged;
        }

        BuildPreviewColumns();
    }

    private void OnPreviewColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e) => BuildPreviewColumns();

    /// <summary>One grid column per file column, reading that cell of each preview row.</summary>
    private void BuildPreviewColumns()
    {
        PreviewGrid.Columns.Clear();
        if (viewModel == null)
        {
            return;
        }

        foreach (var column in viewModel.PreviewColumns)
        {
            PreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Name,
                Binding = new Binding($"Cells[{column.Index}]")
            });
        }
    }

    private void FileDropZone_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files &&
            viewModel != null &&
            viewModel.SelectDroppedFileCommand.CanExecute(files[0]))
        {
            viewModel.SelectDroppedFileCommand.Execute(files[0]);
        }
    }

    /// <summary>A field picked for a column goes through the view model; a cleared selection is not a choice.</summary>
    private void MappingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count == 0 ||
            sender is not ComboBox { DataContext: ColumnMappingResult mapping } comboBox ||
            viewModel == null)
        {
            return;
        }

        viewModel.UpdateMapping(mapping, comboBox.SelectedItem as ImportFieldDefinition);
    }
}
