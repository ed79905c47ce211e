// Compile stand-in for the Xceed WPF DataGrid (Xceed.Wpf.DataGrid, xmlns
// http://schemas.xceed.com/wpf/xaml/datagrid): the members 004's XAML and code-behind use, on top of
// the real WPF ListBox. Not Xceed's code; it draws no columns.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/datagrid", "Xceed.Wpf.DataGrid")]

namespace Xceed.Wpf.DataGrid
{
    /// <summary>The grid: ItemsSource, Items, SelectedIndex, SelectedItem and SelectionMode come from ListBox.</summary>
    public class DataGridControl : ListBox
    {
        public bool AutoCreateColumns { get; set; } = true;

        public ColumnCollection Columns { get; } = new ColumnCollection();

        /// <summary>True while a cell is being edited; the stand-in has no cell editing.</summary>
        public bool IsBeingEdited { get; private set; }

        /// <summary>Commits the cell being edited.</summary>
        public void EndEdit()
        {
            IsBeingEdited = false;
        }
    }

    public class ColumnCollection : ObservableCollection<Column>
    {
    }

    /// <summary>One column, showing the item property named by FieldName.</summary>
    public class Column
    {
        public string FieldName { get; set; }
        public object Title { get; set; }
        public bool ReadOnly { get; set; }
        public DataTemplate CellContentTemplate { get; set; }
    }
}
