using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Interop.AQtime;

namespace AQtimeGutter
{
    /// <summary>
    /// A dialog for specifying how to display columns in the gutter.
    /// </summary>
    /// <remarks>
    /// This dialog shows the list of columns as it is defined by the GutterDataProvider,
    /// and allows user to specify how each column should be displayed. The column formats
    /// edited by this dialog can then be applied to the EditorGutterController.
    /// </remarks>
    internal partial class FormatColumnsDialog : Window
    {
        /// <summary>
        /// Wraps one column for the dialog: its name, its profiler type and a private copy of its
        /// format, so edits stay local until OK is accepted.
        /// </summary>
        internal class ColumnInfo: INotifyPropertyChanged
        {
            #region ColumnInfo implementation

            private ColumnFormatInfo _format;
            private String _name;
            private AQ_TABLE_COLUMN_TYPE _columnType;

            /// <summary>
            /// Initializes a new instance of the ColumnInfo class.
            /// </summary>
            public ColumnInfo(String name, AQ_TABLE_COLUMN_TYPE columnType, ColumnFormatInfo format)
            {
                _name = name;
                _format = format;
                _columnType = columnType;

                // Forwarding DisplayFormat changes lets the radio buttons and the enabled state of
                // the edit boxes follow the chosen display kind.
                _format.PropertyChanged += OnFormatPropertyChanged;
            }

            /// <summary>
            /// Handles PropertyChanged event on the ColumnFormatInfo object.
            /// </summary>
            private void OnFormatPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // One change of DisplayFormat can flip all four Displays* flags at once, so every
                // one of them is raised, not only the one that became true.
                if (e.PropertyName == "DisplayFormat" && PropertyChanged != null)
                {
                    // Some of dependent properties has changed, notify the XAML binding system.
                    PropertyChanged(this, new PropertyChangedEventArgs("DisplaysValue"));
                    PropertyChanged(this, new PropertyChangedEventArgs("DisplaysPercent"));
                    PropertyChanged(this, new PropertyChangedEventArgs("DisplaysBar"));
                    PropertyChanged(this, new PropertyChangedEventArgs("DisplaysColor"));
                }
            }

            #endregion

            #region ColumnInfo public interface

            public ColumnFormatInfo Format { get { return _format; } }
            public String Name { get { return _name; } }

            /// <summary>
            /// Gets a Boolean that specifies whether display kind for this column can be changed.
            /// </summary>
            /// <remarks>
            /// Boolean display kinds can't be changed.
            /// </remarks>
            public bool AllowChangeDisplayKind
            {
                get
                {
                    // Only integer and float columns may switch between value, percent, bar and
                    // colour; every other column type keeps the display kind it was given.
                    return _columnType == AQ_TABLE_COLUMN_TYPE.aqctInt ||
                            _columnType == AQ_TABLE_COLUMN_TYPE.aqctFloat;
                }
            }

            public AQ_TABLE_COLUMN_TYPE ColumnType { get { return _columnType; } }

            public bool DisplaysValue
            {
                get { return _format.DisplayFormat == DisplayKind.Normal; }
            }

            public bool DisplaysPercent
            {
                get { return _format.DisplayFormat == DisplayKind.Percent; }
            }

            public bool DisplaysBar
            {
                get { return _format.DisplayFormat == DisplayKind.Bar; }
            }

            public bool DisplaysColor
            {
                get { return _format.DisplayFormat == DisplayKind.Color; }
            }

            #endregion

            #region Implemenetation of INotifyPropertyChanged

            public event PropertyChangedEventHandler PropertyChanged;

            #endregion
        }

        // Maintains state of this dialog.
        private ComPointer<IaqBaseManager> _baseManager;
        /// <summary>
        /// Kept in the provider's column order so that on OK the entry at index i is copied back
        /// into columnFormats[i].
        /// </summary>
        private List<ColumnInfo> _columns = new List<ColumnInfo>();
        /// <summary>
        /// Holds the same ColumnInfo objects as _columns, ordered by name for the list box.
        /// </summary>
        private ObservableCollection<ColumnInfo> _sortedColumns = new ObservableCollection<ColumnInfo>();

        /// <summary>
        /// Gets the columns sorted by their names.
        /// </summary>
        public ObservableCollection<ColumnInfo> SortedColumns { get { return _sortedColumns; } }

        // Use static FormatColumnsDialog::ShowFormatColumnsDialog to invoke the dialog.
        private FormatColumnsDialog(
                ComPointer<IaqBaseManager> baseManager,
                GutterDataProvider dataProvider,
                IList<ColumnFormatInfo> columnFormats,
                int selectedColumnIndex
            )
        {
            _baseManager = baseManager;

            ColumnInfo selectedColumn = null;

            // Create column descriptions.
            for (int index = 0; index < columnFormats.Count; ++index)
            {
                // Column index i here is assumed to match format i in columnFormats, which is why
                // both are read with the same index.
                var columnType = dataProvider.GetColumnType(index);
                var columnInfo = new ColumnInfo(dataProvider.GetColumnName(index),
                                                columnType, new ColumnFormatInfo(columnFormats[index]));
                if (index == selectedColumnIndex)
                {
                    selectedColumn = columnInfo;
                }

                _columns.Add(columnInfo);
                // Insertion sort: the new column goes before the first name that compares greater,
                // so equal names keep their arrival order.
                for (int index2 = 0; index2 < _sortedColumns.Count; ++index2)
                {
                    if (String.Compare(_sortedColumns[index2].Name, columnInfo.Name) > 0)
                    {
                        _sortedColumns.Insert(index2, columnInfo);
                        break;
                    }
                }
                // If no greater name was found, nothing was inserted and the counts differ by one,
                // so the column belongs at the end.
                if (_sortedColumns.Count != _columns.Count)
                {
                    _sortedColumns.Add(columnInfo);
                }
            }

            // Initialize the XAML interface.
            InitializeComponent();

            // With no valid selected index, the first column by name is selected; an empty list
            // leaves nothing selected.
            if (selectedColumn == null)
            {
                if (_sortedColumns.Count > 0)
                {
                    _columnsListBox.SelectedIndex = 0;
                }
            }
            else
            {
                // Selection is done after InitializeComponent, because _columnsListBox does not
                // exist before it.
                _columnsListBox.SelectedIndex = _sortedColumns.IndexOf(selectedColumn);
            }
        }

        /// <summary>
        /// Show the FormatColumnsDialog.
        /// </summary>
        /// <param name="baseManager">
        ///     An instance of AQtime's BaseManager; it is used to show error messages
        ///     following the validation error.
        /// </param>
        /// <param name="dataProvider">An instance of the GutterDataProvider.</param>
        /// <param name="columnFormats">An array of ColumnFormatInfo to edit.</param>
        /// <param name="selectedColumnIndex">Initially selected column.</param>
        public static Boolean ShowFormatColumnsDialog(
                ComPointer<IaqBaseManager> baseManager,
                GutterDataProvider dataProvider,
                IList<ColumnFormatInfo> columnFormats,
                int selectedColumnIndex = -1)
        {
            var dialog = new FormatColumnsDialog(baseManager, dataProvider, columnFormats, selectedColumnIndex);
            // A dialog closed without a result, for example by the window's close box, counts the
            // same as Cancel.
            bool result = dialog.ShowDialog() ?? false;

            if (result)
            {
                // Changes are written back only on OK, matched by position because _columns keeps
                // the provider's order.
                for (int index = 0; index < columnFormats.Count; ++index)
                {
                    columnFormats[index].Assign(dialog._columns[index].Format);
                }
            }

            return result;
        }

        /// <summary>
        /// Handles the `Click` event on the Cancel button.
        /// </summary>
        private void _cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Handles the `Checked` event on the display kind radio buttons: the selected column
        /// takes the kind of the checked one.
        /// </summary>
        private void _displayFormatRadio_Checked(object sender, RoutedEventArgs e)
        {
            var columnInfo = ((FrameworkElement)sender).DataContext as ColumnInfo;
            if (columnInfo == null)
                return;

            if (sender == _valueDisplayFormatRadio)
                columnInfo.Format.DisplayFormat = DisplayKind.Normal;
            else if (sender == _percentDisplayFormatRadio)
                columnInfo.Format.DisplayFormat = DisplayKind.Percent;
            else if (sender == _barDisplayFormatRadio)
                columnInfo.Format.DisplayFormat = DisplayKind.Bar;
            else
                columnInfo.Format.DisplayFormat = DisplayKind.Color;
        }

        /// <summary>
        /// Handles the `Click` event on the OK button.
        /// </summary>
        private void _okButton_Click(object sender, RoutedEventArgs e)
        {
            // Check format strings
            foreach (var columnInfo in _sortedColumns)
            {
                // Only value and percent displays use a format string; bar and colour columns are
                // not checked.
                if (columnInfo.DisplaysValue || columnInfo.DisplaysPercent)
                {
                    String formatString;
                    // Percent uses its own format string, and the same flag is passed to the check
                    // so the string is judged as a percent format.
                    if (columnInfo.DisplaysPercent)
                        formatString = columnInfo.Format.PercentFormatString;
                    else
                        formatString = columnInfo.Format.ValueFormatString;

                    if (columnInfo.DisplaysPercent || columnInfo.DisplaysValue)
                    {
                        String message;
                        if (!NativeServices.CheckFormatString(formatString, (int)columnInfo.ColumnType, columnInfo.DisplaysPercent, out message))
                        {
                            // Error in the format string
                            _columnsListBox.SelectedValue = columnInfo;
                            _tabControl.SelectedItem = _formatPage;

                            // The messenger obtained from the base manager is wrapped and released
                            // right after use, so no reference is held once the error is shown.
                            var messenger = new ComPointer<IaqMessenger>(
                                _baseManager.Intf.get_Managers(typeof(IaqMessenger).GUID) as IaqMessenger);
                            messenger.Intf.ShowSevereError(message, 0, "0");
                            messenger.Release();

                            // Returning without setting DialogResult keeps the dialog open, so the
                            // user can correct the string.
                            return;
                        }
                    }
                }
            }

            // This point is reached only after every value and percent string has passed the
            // check.
            DialogResult = true;
        }
    }
}
