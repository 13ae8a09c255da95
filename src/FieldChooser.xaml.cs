/*
 * A WPF window that lists a DataGrid's columns, sorted by header through SortedColumnsCollection,
 * with check boxes that show or hide each column. Its constructor makes the Visual Studio dialog
 * owner window its Owner, and Show rewrites the native window style once the window handle exists.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace AQtimeGutter
{
    /// <summary>
    /// Interaction logic for FieldChooser.xaml
    /// </summary>
    internal partial class FieldChooser : Window
    {
        /// <summary>
        /// The grid whose columns are listed; exposed as OwnedGrid.
        /// </summary>
        private DataGrid _grid;
        private SortedColumnsCollection _sortedColumns;
        /// <summary>
        /// Index of the window style value for SetWindowLongW.
        /// </summary>
        private const int GWL_STYLE = -16;

        [DllImport("user32")]
        static extern uint SetWindowLongW(System.IntPtr hwnd, int index, uint newValue);
        [DllImport("user32")]
        static extern System.IntPtr SetParent(System.IntPtr child, System.IntPtr newParent);

        public DataGrid OwnedGrid
        {
            get
            {
                return _grid;
            }
        }
        public SortedColumnsCollection SortedColumns
        {
            get
            {
                return _sortedColumns;
            }
        }


        public FieldChooser(DataGrid grid)
        {
            _grid = grid;
            // SortedColumnsCollection follows grid.Columns by itself, so columns added later also
            // appear.
            _sortedColumns = new SortedColumnsCollection(grid.Columns);
            IVsUIShell uiShell = Package.GetGlobalService(typeof(IVsUIShell)) as IVsUIShell;
            System.IntPtr hwnd;
            // Asks the shell for the window that dialogs should be owned by, then looks up its WPF
            // source.
            uiShell.GetDialogOwnerHwnd(out hwnd);
            HwndSource source = HwndSource.FromHwnd(hwnd);
            // The as cast leaves Owner null when the root visual is not a Window.
            Owner = source.RootVisual as Window;
            InitializeComponent();
        }

        /// <summary>
        /// Shows or hides the check box's column; a column is hidden as LoadView hides one, so
        /// SaveView stores it as not visible.
        /// </summary>
        private void OnColumnCheckBoxClick(object sender, RoutedEventArgs e)
        {
            // The check box's DataContext is the column; an indeterminate (null) state counts as
            // unchecked.
            var checkBox = (CheckBox)sender;
            ((DataGridColumn)checkBox.DataContext).Visibility = checkBox.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Hides Window.Show rather than overriding it, so the style change runs only when the call
        /// is made through a FieldChooser reference.
        /// </summary>
        new public void Show()
        {
            // The native handle exists only after the base Show, so the style is set afterwards;
            // the call replaces the whole style value rather than adding bits.
            base.Show();
            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            SetWindowLongW(source.Handle, GWL_STYLE, 0x96CC0000);
        }
    }
}
