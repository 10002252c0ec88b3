// Stands in for the column classes of Syncfusion.SfDataGrid.XForms.
using System.Collections.ObjectModel;

using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    public class Columns : ObservableCollection<GridColumn>
    {
    }

    public class GridColumn : BindableObject
    {
        public string MappingName { get; set; }
        public string HeaderText { get; set; }
        public double Width { get; set; } = double.NaN;
        public bool IsHidden { get; set; }
    }

    public class GridTextColumn : GridColumn
    {
    }

    public class GridNumericColumn : GridColumn
    {
    }

    public class GridDateTimeColumn : GridColumn
    {
    }

    public class GridSwitchColumn : GridColumn
    {
    }

    public class GridTemplateColumn : GridColumn
    {
        public DataTemplate CellTemplate { get; set; }
    }
}
