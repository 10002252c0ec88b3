// Stands in for the column classes of Syncfusion.SfDataGrid.XForms.
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Forms.Internals;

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

        /// <summary>
        /// The cell of this column for a selected row; null where the console has nothing to work.
        /// </summary>
        internal virtual View CreateCell()
        {
            return null;
        }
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
        // A switch bound both ways to the row's MappingName property, named so in its own name scope for the console.
        internal override View CreateCell()
        {
            var cell = new Switch();
            cell.SetBinding(Switch.IsToggledProperty, MappingName);
            INameScope scope = new NameScope();
            scope.RegisterName(MappingName, cell);
            NameScope.SetNameScope(cell, scope);
            return cell;
        }
    }

    public class GridTemplateColumn : GridColumn
    {
        public DataTemplate CellTemplate { get; set; }

        internal override View CreateCell()
        {
            return CellTemplate == null ? null : (View)CellTemplate.CreateContent();
        }
    }
}
