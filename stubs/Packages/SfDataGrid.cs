// Stands in for Syncfusion.SfDataGrid.XForms (SfDataGrid, its filtered view, selection and events), Syncfusion.Licensing and the macOS renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;

using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    public enum SelectionMode
    {
        None,
        Single,
        Multiple,
        SingleDeselect
    }

    /// <summary>
    /// Carries no data in this stub, while Syncfusion's GridSelectionChangedEventArgs lists the
    /// rows added to and removed from the selection.
    /// </summary>
    public class GridSelectionChangedEventArgs : EventArgs
    {
    }

    public class GridLoadedEventArgs : EventArgs
    {
    }

    public class SfDataGrid : View
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfDataGrid), null,
                propertyChanged: (b, o, n) => ((SfDataGrid)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfDataGrid), null, BindingMode.TwoWay);

        bool loaded;
        object cellsRow;
        List<View> cells = new List<View>();

        public event EventHandler<GridSelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<GridLoadedEventArgs> GridLoaded;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();
        public Columns Columns { get; set; } = new Columns();
        public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;
        /// <summary>
        /// This is only stored: the stub never builds columns from the rows. When this is true, the
        /// real grid generates a column for each public property of the items.
        /// </summary>
        public bool AutoGenerateColumns { get; set; } = true;
        public bool AllowEditing { get; set; }
        /// <summary>
        /// This is only stored: nothing here sorts, so Records keep the source's order. When this
        /// is true, the real grid sorts a column when its header is tapped.
        /// </summary>
        public bool AllowSorting { get; set; }

        /// <summary>
        /// Null until ItemsSource is first set; then kept, following every later source.
        /// </summary>
        public GridView View { get; private set; }

        public IList<object> VisibleRows
        {
            get { return View == null ? new List<object>() : View.Records; }
        }

        /// <summary>
        /// The selected row's template and switch cells (GridTemplateColumn.CellTemplate, GridSwitchColumn's switch), bound
        /// to the row, for the console to show and work; the real grid builds the cells of every row it draws.
        /// </summary>
        public IList<View> SelectedCells
        {
            get
            {
                if (SelectedItem != cellsRow)
                {
                    cellsRow = SelectedItem;
                    cells = cellsRow == null ? new List<View>() : Columns.Select(c => c.CreateCell()).Where(c => c != null).ToList();
                    foreach (var cell in cells)
                    {
                        cell.Parent = this;
                        cell.BindingContext = cellsRow;
                    }
                }
                return cells;
            }
        }

        /// <summary>
        /// Selects the row at index (into VisibleRows) as a click would, and raises SelectionChanged.
        /// </summary>
        public void SelectRow(int index)
        {
            var row = VisibleRows[index];

            switch (SelectionMode)
            {
                case SelectionMode.None:
                    return;
                case SelectionMode.Multiple:
                    if (SelectedItems.Remove(row))
                        SelectedItem = SelectedItems.LastOrDefault();
                    else
                    {
                        SelectedItems.Add(row);
                        SelectedItem = row;
                    }
                    break;
                default:
                    SelectedItems.Clear();
                    if (SelectionMode == SelectionMode.SingleDeselect && row == SelectedItem)
                        SelectedItem = null;
                    else
                    {
                        SelectedItems.Add(row);
                        SelectedItem = row;
                    }
                    break;
            }
            SelectionChanged?.Invoke(this, new GridSelectionChangedEventArgs());
        }

        void OnItemsSourceChanged(IEnumerable oldSource, IEnumerable newSource)
        {
            if (oldSource is INotifyCollectionChanged oldNotify)
                oldNotify.CollectionChanged -= OnCollectionChanged;
            if (newSource is INotifyCollectionChanged newNotify)
                newNotify.CollectionChanged += OnCollectionChanged;

            if (newSource == null && View == null)
                return;
            if (View == null)
                View = new GridView();
            View.Source = newSource;
            View.RefreshFilter();

            if (!loaded)
            {
                // Loaded on the next turn of the UI thread, so that a handler attached later in
                // the page constructor still hears it.
                loaded = true;
                var context = SynchronizationContext.Current;
                if (context != null)
                    context.Post(_ => GridLoaded?.Invoke(this, new GridLoadedEventArgs()), null);
                else
                    GridLoaded?.Invoke(this, new GridLoadedEventArgs());
            }
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            View.RefreshFilter();
        }
    }

    public class GridView
    {
        public Predicate<object> Filter { get; set; }

        /// <summary>
        /// The rows that passed Filter at the last refresh.
        /// </summary>
        public IList<object> Records { get; private set; } = new List<object>();

        internal IEnumerable Source { get; set; }

        public void RefreshFilter()
        {
            var rows = Source == null ? Enumerable.Empty<object>() : Source.Cast<object>();
            Records = rows.Where(o => Filter == null || Filter(o)).ToList();
        }

        public void RefreshFilter(bool resetSelection)
        {
            // The flag changes nothing here: the selection is kept either way.
            RefreshFilter();
        }
    }
}

namespace Syncfusion.SfDataGrid.XForms.MacOS
{
    public class SfDataGridRenderer
    {
        /// <summary>
        /// The body is empty here, while the real Init registers the grid's macOS renderer so that
        /// the control can be drawn.
        /// </summary>
        public static void Init()
        {
        }
    }
}

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>
        /// The key is ignored here, while the real provider registers it for Syncfusion's licence
        /// check.
        /// </summary>
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
