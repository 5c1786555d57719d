// Stand-in for Syncfusion's tree grid (Syncfusion.UI.Xaml.TreeGrid): the properties, columns,
// events and method the plug-in's views use. It hands the drawing on to WPF's own DataGrid, which
// shows every node of the tree as a row, depth first, with all nodes expanded.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeGrid")]

namespace Syncfusion.UI.Xaml.TreeGrid;

public class SfTreeGrid : ContentControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SfTreeGrid),
            new PropertyMetadata(null, (d, _) => ((SfTreeGrid)d).ExpandAllNodes()));

    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(SfTreeGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SfTreeGrid)d).ShowSelection()));

    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        IsReadOnly = true,
        SelectionMode = DataGridSelectionMode.Single,
    };

    private List<object> _rows = new();

    /// <summary>The type of the records the columns were last bound for.</summary>
    private Type? _recordType;

    /// <summary>Set while the grid's own selection is being changed from here, so it isn't sent back.</summary>
    private bool _syncingSelection;

    public SfTreeGrid()
    {
        Content = _grid;
        Columns.CollectionChanged += OnColumnsChanged;
        _grid.SelectionChanged += (_, _) =>
        {
            if (!_syncingSelection)
                SetCurrentValue(SelectedItemProperty, _grid.SelectedItem);
        };
        _grid.BeginningEdit += OnBeginningEdit;
        // The edit box takes the record's text once, so live updates of the record don't
        // overwrite what is being typed.
        _grid.PreparingCellForEdit += (_, e) =>
        {
            if (e.EditingElement is TextBox box)
                box.SetBinding(TextBox.TextProperty, new Binding(ColumnOf(e.Column).MappingName) { Mode = BindingMode.OneTime });
        };
        _grid.CellEditEnding += OnCellEditEnding;
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public bool AllowEditing
    {
        get => !_grid.IsReadOnly;
        set => _grid.IsReadOnly = !value;
    }

    /// <summary>The property of each record that holds its child records.</summary>
    public string ChildPropertyName { get; set; } = string.Empty;

    public ObservableCollection<TreeGridColumn> Columns { get; } = new();

    public event EventHandler<TreeGridCurrentCellBeginEditEventArgs>? CurrentCellBeginEdit;

    public event EventHandler<TreeGridCurrentCellValueChangedEventArgs>? CurrentCellValueChanged;

    /// <summary>
    /// Reads the rows again from ItemsSource. Nodes added or removed later show only after the
    /// next call, or after ItemsSource is set again.
    /// </summary>
    public void ExpandAllNodes()
    {
        _rows = new List<object>();
        foreach (var record in ItemsSource ?? Array.Empty<object>())
            AddRow(record);

        var recordType = _rows.FirstOrDefault()?.GetType();
        if (recordType != _recordType)
        {
            _recordType = recordType;
            BindColumns();
        }

        _syncingSelection = true;
        _grid.ItemsSource = _rows;
        _syncingSelection = false;
        ShowSelection();
    }

    private void AddRow(object record)
    {
        _rows.Add(record);
        if (record.GetType().GetProperty(ChildPropertyName)?.GetValue(record) is IEnumerable children)
        {
            foreach (var child in children)
                AddRow(child);
        }
    }

    /// <summary>
    /// A selected record that isn't among the rows yet, such as a node of a tree that is still being
    /// rebuilt, is shown once the rows are read again.
    /// </summary>
    private void ShowSelection()
    {
        _syncingSelection = true;
        _grid.SelectedItem = SelectedItem is not null && _rows.Contains(SelectedItem) ? SelectedItem : null;
        _syncingSelection = false;
    }

    private void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e) => BindColumns();

    private void BindColumns()
    {
        _grid.Columns.Clear();
        foreach (var column in Columns)
        {
            // A property with no public setter is bound one-way, so it shows without a binding error
            // and its column stays read-only; DataGrid edits only the others. A committed edit is
            // written to the record in OnCellEditEnding.
            var binding = new Binding(column.MappingName);
            if (_recordType?.GetProperty(column.MappingName)?.GetSetMethod() is null)
                binding.Mode = BindingMode.OneWay;
            _grid.Columns.Add(new DataGridTextColumn { Header = column.HeaderText, Binding = binding });
        }
    }

    private TreeGridColumn ColumnOf(DataGridColumn column) => Columns[_grid.Columns.IndexOf(column)];

    private void OnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        var args = new TreeGridCurrentCellBeginEditEventArgs { Column = ColumnOf(e.Column) };
        CurrentCellBeginEdit?.Invoke(this, args);
        e.Cancel = args.Cancel;
    }

    private void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.EditingElement is not TextBox box)
            return;

        var column = ColumnOf(e.Column);
        var record = e.Row.Item;
        var property = record.GetType().GetProperty(column.MappingName);
        if (property is not { CanWrite: true } || Equals(property.GetValue(record), box.Text))
            return;

        property.SetValue(record, box.Text);
        CurrentCellValueChanged?.Invoke(this, new TreeGridCurrentCellValueChangedEventArgs { Column = column, Record = record });
    }
}

public class TreeGridColumn
{
    /// <summary>The record property the column shows.</summary>
    public string MappingName { get; set; } = string.Empty;
    public string HeaderText { get; set; } = string.Empty;
}

public class TreeGridTextColumn : TreeGridColumn
{
}

public class TreeGridCurrentCellBeginEditEventArgs : EventArgs
{
    public bool Cancel { get; set; }
    public TreeGridColumn? Column { get; init; }
}

public class TreeGridCurrentCellValueChangedEventArgs : EventArgs
{
    public TreeGridColumn? Column { get; init; }
    public object? Record { get; init; }
}
