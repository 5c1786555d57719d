// Stand-in for Syncfusion's tree grid (Syncfusion.UI.Xaml.TreeGrid): the properties, columns,
// events and method the plug-in's views use. It draws no grid.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeGrid")]

namespace Syncfusion.UI.Xaml.TreeGrid;

public class SfTreeGrid : Control
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SfTreeGrid));

    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(SfTreeGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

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

    public bool AllowEditing { get; set; }

    /// <summary>The property of each record that holds its child records.</summary>
    public string ChildPropertyName { get; set; } = string.Empty;

    public ObservableCollection<TreeGridColumn> Columns { get; } = new();

    public event EventHandler<TreeGridCurrentCellBeginEditEventArgs>? CurrentCellBeginEdit;

    public event EventHandler<TreeGridCurrentCellValueChangedEventArgs>? CurrentCellValueChanged;

    /// <summary>Nodes aren't drawn, so there is nothing to expand.</summary>
    public void ExpandAllNodes()
    {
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
