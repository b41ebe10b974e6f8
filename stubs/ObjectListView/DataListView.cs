// Stand-in for the ObjectListView package (BrightIdeasSoftware), which the registry does not
// serve: a plain ListView that shows the rows of a data source, with only the members that the
// emulator's forms and their designer code use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BrightIdeasSoftware
{
    /// <summary>
    /// A column that shows one property (its AspectName) of each row object.
    /// </summary>
    public class OLVColumn : ColumnHeader
    {
        public string AspectName { get; set; }
        public string AspectToStringFormat { get; set; }
        public string ImageAspectName { get; set; }

        internal string GetText(object row)
        {
            var value = GetAspect(row, AspectName);
            return string.IsNullOrEmpty(AspectToStringFormat) ? Convert.ToString(value) : string.Format(AspectToStringFormat, value);
        }

        internal static object GetAspect(object row, string name)
        {
            return string.IsNullOrEmpty(name) ? null : row.GetType().GetProperty(name)?.GetValue(row);
        }
    }

    /// <summary>
    /// Shows one item per object of DataSource and follows the changes of a bound list.
    /// </summary>
    public class DataListView : ListView, ISupportInitialize
    {
        object _dataSource;

        public DataListView()
        {
            SelectedIndexChanged += (sender, e) => SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler SelectionChanged;

        public List<OLVColumn> AllColumns { get; } = new List<OLVColumn>();
        public bool AutoGenerateColumns { get; set; }
        public bool CellEditUseWholeCell { get; set; }
        public Color HighlightBackgroundColor { get; set; }
        public Color HighlightForegroundColor { get; set; }
        public int RowHeight { get; set; }

        public object DataSource
        {
            get { return _dataSource; }
            set
            {
                if (_dataSource is IBindingList oldList)
                    oldList.ListChanged -= OnListChanged;

                _dataSource = value;

                if (_dataSource is IBindingList newList)
                    newList.ListChanged += OnListChanged;

                BuildList();
            }
        }

        public IList SelectedObjects => SelectedItems.Cast<ListViewItem>().Select(item => item.Tag).ToList();

        public object SelectedObject => SelectedItems.Count == 1 ? SelectedItems[0].Tag : null;

        void OnListChanged(object sender, ListChangedEventArgs e)
        {
            BuildList();
        }

        void BuildList()
        {
            BeginUpdate();
            Items.Clear();

            if (_dataSource is IEnumerable rows)
            {
                var columns = Columns.OfType<OLVColumn>().ToList();
                foreach (var row in rows)
                {
                    var item = new ListViewItem(columns.Count > 0 ? columns[0].GetText(row) : row.ToString()) { Tag = row };
                    foreach (var column in columns.Skip(1))
                        item.SubItems.Add(column.GetText(row));
                    if (columns.Count > 0)
                        item.ImageKey = Convert.ToString(OLVColumn.GetAspect(row, columns[0].ImageAspectName));
                    Items.Add(item);
                }
            }

            EndUpdate();
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
