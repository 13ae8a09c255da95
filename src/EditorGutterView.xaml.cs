/*
 * Shows per-line profiling data in a WPF DataGrid placed beside a Visual Studio text editor, with
 * one grid row kept level with each visible text line. The constructor builds the columns from the
 * gutter controller's data provider and applies stored settings through LoadView. It also puts a
 * nested command filter into the text view's chain, so commands aimed at the caret reach
 * ShowRoutineSummary and ChangeCurrentDataObject. Layout changes in the text view call
 * SynchronizeWithTextView, which resizes the rows tracked in _gridRows and scrolls the grid to
 * match the editor. Mouse handlers hit-test grid cells to set the cursor, show a summary or a
 * delayed hint, or open a context menu whose commands come back through this control's own
 * IOleCommandTarget, and SaveView writes column settings back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Editor;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Interop.AQtime;

namespace AQtimeGutter
{
    /// <summary>
    /// Interaction logic for EditorGutterView.xaml
    /// </summary>
    partial class EditorGutterView : UserControl, IDisposable, IOleCommandTarget
    {
        /// <summary>
        /// handler for top-level Visual Studio commands
        /// </summary>
        private class EditorCommandsHandler : IOleCommandTarget
        {
            /// <summary>
            /// Initialize the instance of the object
            /// </summary>
            /// <param name="owner">The user control that is the owner of the command handler</param>
            /// <param name="nextHandler">The next handler in the command chain</param>
            public void Initialize(EditorGutterView owner, IOleCommandTarget nextHandler)
            {
                // Initialize runs after AddCommandFilter in the owner's constructor, because the
                // next handler in the chain is known only once this filter has been added; until
                // then both fields are null.
                _gutterView = owner;
                _nextHandler = nextHandler;
            }

            #region IOleCommandTarget Members

            public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
            {
                // Starts as S_OK, so a query for another group that finds no next handler reports
                // success and leaves prgCmds untouched.
                int result = VSConstants.S_OK;
                uint flags = 0;

                // This filter answers only this package's command set; queries for any other group
                // go down the editor's filter chain unchanged.
                if (pguidCmdGroup == AQtimeGutterPackage.guidAQtimeVSCmdSet)
                {
                    // Only the first entry of prgCmds is looked at, whatever cCmds says.
                    switch (prgCmds[0].cmdID)
                    {
                        case AQtimeGutterPackage.cmdAQtimeGutter_ShowRoutineSummary:
                            // The caret command is reported as supported and enabled without
                            // checking the caret line; ShowRoutineSummary reports a missing result
                            // itself through a message when it runs.
                            flags |= (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                            prgCmds[0].cmdf = flags;
                            break;
                        case AQtimeGutterPackage.cmdAQtimeGutter_ChangeCurrentDataObject:
                            flags |= (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                            prgCmds[0].cmdf = flags;
                            break;
                        default:
                            // Other command IDs of this package's own group are refused here and
                            // are not passed on, so the next handler never sees them.
                            return (int)(Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED);
                    }
                }
                else
                {
                    if (_nextHandler != null)
                    {
                        result = _nextHandler.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
                    }
                }

                return result;
            }

            /// <summary>
            /// This function is called when a command in the command group has been invoked
            /// </summary>
            /// <param name="pguidCmdGroup">The GUID of the command group that the command to be invoked belongs to</param>
            /// <param name="nCmdID">The command ID to be invoked</param>
            /// <param name="nCmdexecopt">Specifies actions to be performed if the command being executed is not available.</param>
            /// <param name="pvaIn">In parameter</param>
            /// <param name="pvaOut">Out parameter</param>
            /// <returns>OLE constant S_OK, OLECMDERR_E_UNKNOWNGROUP, or OLECMDERR_E_NOTSUPPORTED</returns>
            public int Exec(
                ref Guid pguidCmdGroup,
                uint nCmdID,
                uint nCmdexecopt,
                IntPtr pvaIn,
                IntPtr pvaOut)
            {
                // UNKNOWNGROUP is what comes back for a foreign group when no next handler is
                // there to take it.
                int result = (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_UNKNOWNGROUP;

                if (pguidCmdGroup == AQtimeGutterPackage.guidAQtimeVSCmdSet)
                {
                    switch (nCmdID)
                    {
                        case AQtimeGutterPackage.cmdAQtimeGutter_ShowRoutineSummary:
                            int line;
                            int column;
                            // The caret line from GetCaretPos is used directly as the index into
                            // the data provider; a failing HRESULT is returned as it is and
                            // nothing is shown.
                            result = _gutterView.VsTextView.GetCaretPos(out line, out column);
                            if (result != VSConstants.S_OK)
                                return result;

                            // The nested class can reach the owner's private members, so the
                            // routine summary goes through the same path as a left click in the
                            // grid.
                            _gutterView.ShowRoutineSummary(_gutterView._gutter.DataProvider[line]);
                            break;
                        case AQtimeGutterPackage.cmdAQtimeGutter_ChangeCurrentDataObject:
                            result = _gutterView.VsTextView.GetCaretPos(out line, out column);
                            if (result != VSConstants.S_OK)
                                return result;

                            // ChangeCurrentDataObject looks up the line itself and shows the
                            // no-results message when the line has no browse object.
                            _gutterView.ChangeCurrentDataObject(line);
                            break;
                        default:
                            return (int)(Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED);
                    }


                }
                else
                {
                    if (_nextHandler != null)
                    {
                        result = _nextHandler.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
                    }
                }

                return result;
            }
            #endregion


            #region private fields
            /// <summary>
            /// Both fields are set once by Initialize and used by every later QueryStatus and Exec
            /// call on this filter.
            /// </summary>
            private EditorGutterView    _gutterView;
            private IOleCommandTarget   _nextHandler;
            #endregion
        }


        #region interface section

        /// <summary>
        /// get the gutter object
        /// </summary>
        public EditorGutterController Gutter { get { return _gutter; } }

        /// <summary>
        /// get the IVsTextView object
        /// </summary>
        public IVsTextView VsTextView { get { return _vsTextView; } }

        /// <summary>
        /// get the GutterMargin object
        /// </summary>
        public GutterMargin GutterMargin { get { return _margin; } }
        #endregion

        #region constructor and destructor

        /// <summary>
        /// the constructor of the object
        /// </summary>
        /// <param name="margin">the parent margin</param>
        /// <param name="vsTextView">the Visual Studio 'View'</param>
        /// <param name="gutter">the parent gutter controller</param>
        /// <param name="package">the Visual Studio package object</param>
        /// <param name="baseManager">the interface of the AQtime manager of managers</param>
        public EditorGutterView(GutterMargin margin, IVsTextView vsTextView, EditorGutterController gutter, AQtimeGutterPackage package, ComPointer<IaqBaseManager> baseManager)
        {
            // initialize
            InitializeComponent();

            // The converters and formatters that the cell templates refer to by key are added to
            // the application's resources only when TryFindResource finds nothing. Later views
            // reuse the instances added by the first view, and Add is never reached with a key
            // that already exists at application level.
            if (TryFindResource("AQtime.CellDataFormatter") as CellDataFormatter == null)
                Application.Current.Resources.Add("AQtime.CellDataFormatter", new CellDataFormatter(false));

            if (TryFindResource("AQtime.CellPercentDataFormatter") as CellDataFormatter == null)
                Application.Current.Resources.Add("AQtime.CellPercentDataFormatter", new CellDataFormatter(true));

            if (TryFindResource("AQtime.PercentToColorConverter") as PercentToColorConverter == null)
                Application.Current.Resources.Add("AQtime.PercentToColorConverter", new PercentToColorConverter());

            if (TryFindResource("AQtime.NullEliminator") as NullEliminator == null)
                Application.Current.Resources.Add("AQtime.NullEliminator", new NullEliminator());

            if (TryFindResource("AQtime.VisibilityConverter") as VisibilityConverter == null)
                Application.Current.Resources.Add("AQtime.VisibilityConverter", new VisibilityConverter());

            // Index i of this list is the grid row at visible position i; a slot stays null until
            // OnLoadingGridRow stores the row that WPF created for it.
            _gridRows = new List<DataGridRow>();
            _margin = margin;
            _wpfTextView = margin.TextView;
            _baseManager = baseManager;
            // This AddRef is matched by the Release at the end of Dispose, which keeps the manager
            // alive for as long as this view is.
            _baseManager.AddRef();
            _package = package;
            _vsTextView = vsTextView;
            _gutter = gutter;
            // GetCurrentFontSize reads _package and _wpfTextView, so it has to run after both are
            // assigned above.
            _gutterFontSize = GetCurrentFontSize();

            // The adapter becomes the grid's ItemsSource in OnDataProviderChanged, so it must
            // exist before that call.
            _dataProviderAdapter = new GutterDataProviderAdapter(_gutter.DataProvider, _wpfTextView, this);
            
            // Passing true rebuilds every column and then applies the stored view settings through
            // LoadView.
            OnDataProviderChanged(true);

            _wpfTextView.LayoutChanged += TextView_LayoutChanged;

            _editorCommandsHandler = new EditorCommandsHandler();
            IOleCommandTarget nextHandler;
            // AddCommandFilter returns the handler that was next in the chain, and Initialize
            // needs it so that unhandled commands can be forwarded.
            _vsTextView.AddCommandFilter(_editorCommandsHandler, out nextHandler);
            _editorCommandsHandler.Initialize(this, nextHandler);
            
            // The timer fires once per Start, and MouseMove restarts it. Its Elapsed event is
            // raised off the UI thread, which is why OnHintTimerElapsed goes through the
            // Dispatcher.
            _hintTimer.Enabled = false;
            _hintTimer.AutoReset = false;
            _hintTimer.Elapsed += OnHintTimerElapsed;
            
            // The first sync is deferred to idle priority. SynchronizeWithTextView returns early
            // while the grid's template isn't applied yet, so this gives it a later chance once
            // layout has run.
            Dispatcher.BeginInvoke(new Procedure(SynchronizeWithTextView), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Synchronize with text view on layout change
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">the event data</param>
        void TextView_LayoutChanged(object sender, Microsoft.VisualStudio.Text.Editor.TextViewLayoutChangedEventArgs e)
        {
            // Each layout pass of the editor, such as a scroll, zoom or edit, re-aligns the grid
            // rows and scroll offset with the text lines.
            SynchronizeWithTextView();
        }

        /// <summary>
        /// Synchronize the view

        /// </summary>
        private void SynchronizeWithTextView()
        {
            // The adapter is told first, so the grid's items already match the new visible lines
            // when the row heights are set below.
            _dataProviderAdapter.OnLayoutChanged();

            // get the area related to the grid's data
            ScrollViewer gridScrollViewer = _grid.Template.FindName("DG_ScrollViewer", _grid) as ScrollViewer;
            // FindName returns null when the grid's template hasn't been applied yet; nothing can
            // be aligned until it has.
            if (gridScrollViewer == null)
                return;

            // get the area related to the grid columns' headers control
            FrameworkElement columnHeadersControl = gridScrollViewer.Template.FindName("PART_ColumnHeadersPresenter", gridScrollViewer) as FrameworkElement;

            // calculate grid rows' heights
            int topLineIndex = _wpfTextView.TextViewLines.GetIndexOfTextLine(_wpfTextView.TextViewLines.FirstVisibleLine);
            int bottomLineIndex = _wpfTextView.TextViewLines.GetIndexOfTextLine(_wpfTextView.TextViewLines.LastVisibleLine);
            // Both indexes are positions in TextViewLines. For example, first visible index 3 and
            // last 42 give 40 visible lines, and rows 0 to 39 are sized.
            int visibleLineCount = bottomLineIndex - topLineIndex + 1;
            for (int i=0; i<visibleLineCount; ++i)
            {
                // Pads the list one slot at a time, so the index below is always valid even before
                // WPF has created the row.
                if (i == _gridRows.Count)
                    _gridRows.Add(null);

                // Each row takes the height of its text line scaled by the zoom. For example, a
                // 16-pixel line at zoom 150 gives 16 * 150 / 100 = 24.
                if (_gridRows[i] != null)
                    _gridRows[i].Height = _wpfTextView.TextViewLines[i + topLineIndex].Height * _wpfTextView.ZoomLevel / 100;
            }

            // Makes sure a slot exists just past the last visible line for the trailing row.
            if (_gridRows.Count == visibleLineCount)
                _gridRows.Add(null);

            // The row after the last visible line gets a full viewport height, so the grid has
            // content below the last text line to scroll into.
            if (_gridRows[visibleLineCount] != null)
                _gridRows[visibleLineCount].Height = _wpfTextView.ViewportHeight;

            // correct the vertical scroll
            double gridShift = (gridScrollViewer.TranslatePoint(new Point(0, 0), this)).Y;
            gridScrollViewer.ScrollToVerticalOffset((_wpfTextView.ViewportTop - _wpfTextView.TextViewLines.FirstVisibleLine.Top) * _wpfTextView.ZoomLevel / 100 + gridShift + columnHeadersControl.ActualHeight);
            
            // update font size
            double fontSize = GetCurrentFontSize();

            // Cell templates depend on the font size, so they are rebuilt only when the editor's
            // font size or zoom has changed since the last time.
            if (fontSize != _gutterFontSize)
            {
                _gutterFontSize = fontSize;

                for (int columnIndex = 0; columnIndex < _grid.Columns.Count; columnIndex++)
                {
                    // The routine-info column has its own template that takes no font size; every
                    // other column gets a template built for the current size.
                    if (_gutter.DataProvider.GetColumnKey(columnIndex).Equals(GutterDataProvider.cRoutineInfoColumnKey))
                    {
                        ((DataGridTemplateColumn)(_grid.Columns[columnIndex])).CellTemplate = _columnsFormats[columnIndex].GetRoutineInfoCellTemplate();
                    }
                    else
                    {
                        ((DataGridTemplateColumn)(_grid.Columns[columnIndex])).CellTemplate = _columnsFormats[columnIndex].GetCellTemplate(_gutterFontSize);
                    }
                }
            }
        }

        /// <summary>
        /// the destructor of the object
        /// </summary>
        public void Dispose()
        {
            // signal everyone about finalization
            if (_isDisposed)
                return;

            // Closing the field chooser first keeps its window from outliving the grid it edits.
            if (_fieldChooser != null)
            {
                _fieldChooser.Close();
                _fieldChooser = null;
            }

            // Without unsubscribing, the text view would keep calling SynchronizeWithTextView on
            // this disposed control and its nulled fields.
            _wpfTextView.LayoutChanged -= TextView_LayoutChanged;
            // A pending hint must not reach the disposed view.
            _hintTimer.Dispose();

            // Taking the filter out of the text view's chain stops caret commands from reaching
            // this view after it is gone.
            if (_editorCommandsHandler != null)
            {
                _vsTextView.RemoveCommandFilter(_editorCommandsHandler);
                _editorCommandsHandler = null;
            }

            // free memory and resources
            _gridRows.Clear();
            // OnLoadingGridRow checks _isDisposed before it touches _gridRows, so rows that load
            // late don't hit the nulled list.
            _gridRows = null;
            _wpfTextView = null;
            _vsTextView = null;
            _dataProviderAdapter = null;
            _margin = null;
            _gutter = null;

            // Setting the flag before Release makes a second Dispose call return at the top
            // without releasing the manager twice.
            _isDisposed = true;
            // Matches the AddRef in the constructor.
            _baseManager.Release();
        }
        #endregion
        /// <summary>
        /// process data-provider 'changed' event
        /// </summary>
        public void OnDataProviderChanged(bool updateSchema)
        {
            // With false the grid and its column formats are left as they are.
            if (!updateSchema)
                return;

            // Columns and _columnsFormats are cleared and refilled together, so index i in one
            // always matches index i in the other. The rest of this class relies on that.
            _grid.Columns.Clear();
            _columnsFormats.Clear();
 
            // adjust grid data source
            _grid.ItemsSource = _dataProviderAdapter;
 
            // build columns
            for (int i = 0; i < _gutter.DataProvider.ColumnCount; i++)
            {
                // create new column
                DataGridTemplateColumn newColumn = new DataGridTemplateColumn();
                newColumn.Header = _gutter.DataProvider.GetColumnName(i);
                // Every new column starts at 40 star units, so they share the width equally until
                // LoadView applies stored widths.
                newColumn.Width = new DataGridLength(40, DataGridLengthUnitType.Star);

                _grid.Columns.Add(newColumn);

                // The format info keeps the provider's binding paths, type and name, from which
                // the cell templates are built later.
                ColumnFormatInfo columnFormatInfo = new ColumnFormatInfo(_gutter.DataProvider.GetBindingPath(i),
                                                                         _gutter.DataProvider.GetPercentBindingPath(i),
                                                                         _gutter.DataProvider.GetColumnType(i),
                                                                         _gutter.DataProvider.GetColumnName(i)  );

                _columnsFormats.Add(columnFormatInfo);
            }
            // Stored settings are applied before the templates are built, so the loaded colours,
            // formats and alignment appear in the first templates.
            LoadView();

            // The font size is read again here because the templates built below depend on it.
            _gutterFontSize = GetCurrentFontSize();
            // adjust template data
            for (int i = 0; i < _grid.Columns.Count; i++)
            {
                DataGridTemplateColumn templateColumn = (DataGridTemplateColumn)(_grid.Columns[i]);
                // As in SynchronizeWithTextView, the routine-info column gets its own template and
                // the rest get a template for the current font size.
                if (_gutter.DataProvider.GetColumnKey(i).Equals(GutterDataProvider.cRoutineInfoColumnKey))
                {
                    templateColumn.CellTemplate = _columnsFormats[i].GetRoutineInfoCellTemplate();
                }
                else
                {
                    templateColumn.CellTemplate = _columnsFormats[i].GetCellTemplate(_gutterFontSize);
                }
            }

        }

        /// <summary>
        /// process 'LoadingRow' event
        /// </summary>
        /// <param name="sender">the message sender</param>
        /// <param name="e">the event parameters</param>
        private void OnLoadingGridRow(object sender, DataGridRowEventArgs e)
        {
            // The grid can still raise LoadingRow after Dispose, when _gridRows and _wpfTextView
            // are already null.
            if (_isDisposed)
                return;

            // update the row link
            int i = e.Row.GetIndex();

            // Pads with null slots up to the row's index, so the assignment below works whatever
            // order the rows load in.
            for (int ir = _gridRows.Count; ir <= i; ir++)
                _gridRows.Add(null);

            // Storing the row here lets SynchronizeWithTextView resize it later and lets
            // GetLineInfoByPoint map it back to an index.
            _gridRows[i] = e.Row;

            // calculate the text line index related to the current grid row
            int topExtLineIndex;
            int bottomExtLineIndex;
            int topLineIndex;
            Microsoft.VisualStudio.Text.SnapshotPoint firstLineStart = _wpfTextView.TextViewLines.FirstVisibleLine.Start;
            // These are snapshot line numbers of the first and last visible lines; their
            // difference is the last row index that is given a text-line height below.
            topExtLineIndex = firstLineStart.GetContainingLine().LineNumber;
            bottomExtLineIndex = _wpfTextView.TextViewLines.LastVisibleLine.Start.GetContainingLine().LineNumber;
            topLineIndex = _wpfTextView.TextViewLines.GetIndexOfTextLine(_wpfTextView.TextViewLines.FirstVisibleLine);

            if (i <= (bottomExtLineIndex - topExtLineIndex))
            {
                // Same scaling as in SynchronizeWithTextView: the text line's height times the
                // zoom percentage divided by 100.
                e.Row.Height = _wpfTextView.TextViewLines[i + topLineIndex].Height * _wpfTextView.ZoomLevel / 100;
            }
            else
            {
                // A row past the visible lines takes a full viewport height, as the trailing row
                // does in SynchronizeWithTextView.
                e.Row.Height = _wpfTextView.ViewportHeight;
            }
        }
        #region private methods
        /// <summary>
        /// obtain index of a column by specified point
        /// </summary>
        /// <param name="pointRelativeView">point relative view</param>
        private int GetColumnIndexByPoint(Point pointRelativeView)
        {
            DependencyObject obj = null;
            // The hit is usually a text block or border inside a cell, so the loop walks up the
            // visual tree to the cell that contains it.
            HitTestResult htr = VisualTreeHelper.HitTest(this, pointRelativeView);
            if (htr != null && htr.VisualHit != null)
            {
                // find the hit column
                obj = htr.VisualHit;
                while (obj != null && !(obj is DataGridCell))
                    obj = VisualTreeHelper.GetParent(obj);

                if (obj != null)
                {
                    DataGridColumn column = ((DataGridCell)obj).Column;
                    if (column != null)
                        return _grid.Columns.IndexOf(column);
                }                
            }
            // -1 means the point is outside any cell, for example on a column header or empty
            // space; callers treat a negative index as no column.
            return -1;
        }

        /// <summary>
        /// obtain grid cell object by specified point
        /// </summary>
        /// <param name="pointRelativeView">point relative view</param>
        /// <returns>the DataGridCell object</returns>
        private DataGridCell GetGridCellByPoint(Point pointRelativeView)
        {
            DependencyObject obj = null;
            // Same walk as in GetColumnIndexByPoint, but the cell itself is returned so a hint can
            // be placed on it.
            HitTestResult htr = VisualTreeHelper.HitTest(this, pointRelativeView);
            if (htr != null && htr.VisualHit != null)
            {
                // find the hit column
                obj = htr.VisualHit;
                while (obj != null && !(obj is DataGridCell))
                    obj = VisualTreeHelper.GetParent(obj);

                if (obj != null)
                    return obj as DataGridCell;
            }
            return null;
        }

        /// <summary>
        /// obtain LineInfo object by specified point
        /// </summary>
        /// <param name="pointRelativeView">point relative view</param>
        /// <returns>a LineInfo object</returns>
        private GutterDataProvider.LineInfo GetLineInfoByPoint(Point pointRelativeView)
        {
            DependencyObject obj = null;
            HitTestResult htr = VisualTreeHelper.HitTest(this, pointRelativeView);
            if (htr != null && htr.VisualHit != null)
            {
                // find the hit column
                obj = htr.VisualHit;
                // This walk stops at the row rather than the cell, because the line info belongs
                // to the row.
                while (obj != null && !(obj is DataGridRow))
                    obj = VisualTreeHelper.GetParent(obj);

                if (obj != null)
                {
                    DataGridRow row = (DataGridRow)obj;
                    // The row's position in _gridRows is its visible-row index, and the adapter
                    // maps that index to the line info of the matching text line.
                    int rowIndex = _gridRows.IndexOf(row);
                    return _dataProviderAdapter[rowIndex];
                }
            }
            return null;
        }

        /// <summary>
        /// process the 'QueryCursor' event
        /// </summary>
        /// <param name="sender">the event sender</param>
        /// <param name="args">the event parameters</param>
        private void OnQueryCursor(object sender, System.Windows.Input.QueryCursorEventArgs args)
        {
            // The arrow is the fallback for every point that isn't a routine-info cell of a line
            // with a routine.
            Cursor newCursor = System.Windows.Input.Cursors.Arrow;

            int hitColumnIndex = GetColumnIndexByPoint(args.GetPosition(this));
            if (hitColumnIndex >= 0)
            {
                // if the hit column is the 'Routine Info' column then we should find the line info
                if (_gutter.DataProvider.GetColumnKey(hitColumnIndex).Equals(GutterDataProvider.cRoutineInfoColumnKey))
                {
                    GutterDataProvider.LineInfo hitLine = GetLineInfoByPoint(args.GetPosition(this));
                    if (hitLine != null)
                    {
                        // the hit line corresponds to a routine, so the cursor should
                        // be transform to a hand
                        if (hitLine.Routine != null)
                        {
                            newCursor = Cursors.Hand;
                        }
                    }
                }
            }

            // update arguments
            args.Cursor = newCursor; 
            // Marking the event handled keeps the grid's own cursor handling from replacing the
            // cursor chosen here.
            args.Handled = true;
        }
        
        /// <summary>
        /// process the 'MouseLeftButtonUp' event
        /// </summary>
        /// <param name="sender">the event sender</param>
        /// <param name="args">the event parameters</param>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs args)
        {
            // A click shows a summary only when it lands in the routine-info column on a line that
            // has a routine, the same test OnQueryCursor uses for the hand cursor.
            int hitColumnIndex = GetColumnIndexByPoint(args.GetPosition(this));
            if (hitColumnIndex >= 0)
            {
                // if the hit column is the 'Routine Info' column then we should find the line info
                if (_gutter.DataProvider.GetColumnKey(hitColumnIndex).Equals(GutterDataProvider.cRoutineInfoColumnKey))
                {
                    GutterDataProvider.LineInfo hitLine = GetLineInfoByPoint(args.GetPosition(this));
                    if (hitLine != null)
                    {
                        // the hit line corresponds to a routine, so its summary
                        // should be shown
                        if (hitLine.Routine != null)
                        {
                            ShowRoutineSummary(hitLine);
                        }
                    }
                }
            }
        }

        //====================================================================================================
        // ShowRoutineSummary(GutterDataProvider.LineInfo)
        // Displays functions/methods/routines summary information.
        //====================================================================================================
        private void ShowRoutineSummary(GutterDataProvider.LineInfo lineInfo)
        {
            // The summary needs a routine with a non-negative comments row and a browse object for
            // it; if any of these is missing, control falls through to the no-results message at
            // the end.
            if (lineInfo.Routine != null)
            {
                int commentsRow = lineInfo.Routine.CommentsProviderRowIndex;
                if (commentsRow >= 0)
                {
                    // The browse object is looked up only to check that it exists for this
                    // comments row; it is released at once and not used further.
                    IaqBrowseObject browseObject = _gutter.DataProvider.FindBrowseObjectByCommentsRowIndex(commentsRow);
                    if (browseObject != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(browseObject);
                        IaqSourceFileProvider dataProvider = _gutter.DataProvider.CommentsProvider;
                        IaqDataSchema schema = dataProvider.GetSchema();
                        IaqTableDataSchema tableSchema = schema as IaqTableDataSchema;
                        // The native summary is driven by the comments provider's table schema and
                        // the routine's row index in it.
                        NativeServices.ShowRoutineSummary(_baseManager.Intf, tableSchema, dataProvider, commentsRow);
                        // The schema obtained above is released right after use; the method then
                        // returns so the no-results message is skipped.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(schema);
                        return;
                    }
                }
            }
            // Reached for a null routine, a negative comments row or a row without a browse
            // object.
            IaqMessenger msg = _baseManager.Intf.get_Managers(typeof(IaqMessenger).GUID) as IaqMessenger;
            msg.ShowInformation(GutterMessages.SNoResultsAtThisLocation, 4060, "0");
            System.Runtime.InteropServices.Marshal.ReleaseComObject(msg);
        }

        //====================================================================================================
        // ChangeCurrentDataObject(int)
        // Display profiling data for a specific line of code.
        //====================================================================================================
        private void ChangeCurrentDataObject(int lineNo)
        {
            // lineNo comes from the caret position in the command filter and indexes the data
            // provider directly.
            GutterDataProvider.LineInfo lineInfo = _gutter.DataProvider[lineNo];
            IaqBrowseObject browseObject = null;
            
            if (lineInfo.Routine != null)
            {
                int commentsRow = lineInfo.Routine.CommentsProviderRowIndex;
                if (commentsRow >= 0)
                {
                    browseObject = Gutter.DataProvider.FindBrowseObjectByCommentsRowIndex(commentsRow);
                }
            }

            // Without a browse object there is nothing to select, so the same no-results message
            // as in ShowRoutineSummary is shown.
            if (browseObject == null)
            {
                IaqMessenger msg = _baseManager.Intf.get_Managers(typeof(IaqMessenger).GUID) as IaqMessenger;
                msg.ShowInformation(GutterMessages.SNoResultsAtThisLocation, 4060, "0");
                System.Runtime.InteropServices.Marshal.ReleaseComObject(msg);
                return;
            }

            // The current profiler is only checked for null here; its presence decides whether the
            // browse object is set as current.
            IaqProfilersManager profMgr = _baseManager.Intf.get_Managers(typeof(IaqProfilersManager).GUID) as IaqProfilersManager;
            IaqBaseProfiler aqProfiler = profMgr.Current;

            if (aqProfiler != null)
            {
                IaqMetaProvider metaProvider = _gutter.DataProvider.MetaProvider;
                Guid guidEventID = Guid.Empty;
                // actShowCurrentObjectOnly is passed with an empty event GUID by reference.
                metaProvider.SetCurrentBrowseObject(browseObject,
                                                    AQ_BROWSE_OBJECT_ACTION_TYPE.actShowCurrentObjectOnly,
                                                    ref guidEventID);

                System.Runtime.InteropServices.Marshal.ReleaseComObject(metaProvider);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(aqProfiler);
            }
            // The profilers manager and the browse object are released on both paths, whether or
            // not a current profiler existed.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(profMgr);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(browseObject);
        }

        //====================================================================================================
        // OnMouseRightButtonUp(object, MouseButtonEventArgs)
        // Displays the popup/context menu.
        // Processes the 'MouseRightButtonUp' event.
        // The 'sender' of the event.
        // The event parameters.
        //====================================================================================================
        private void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            IVsUIShell shell = _package.GetService(typeof(IVsUIShell)) as IVsUIShell;
            // The click point is kept while the menu is open, so IOleCommandTarget.Exec can tell
            // which column FormatColumns refers to.
            _contextMenuPoint = e.GetPosition(this);
            Point screenPoint = PointToScreen(_contextMenuPoint.Value);
            POINTS[] location = new POINTS[1];
            // POINTS holds 16-bit coordinates, so the screen position is cast down to short.
            location[0].x = (short)screenPoint.X;
            location[0].y = (short)screenPoint.Y;
            Guid guidAQtimeVSGrp = AQtimeGutterPackage.guidAQtimeVSGrp;
            // Passing this control as the command target sends the menu's commands to its own
            // IOleCommandTarget.QueryStatus and Exec.
            shell.ShowContextMenu(0, ref guidAQtimeVSGrp, AQtimeGutterPackage.menuAQtimeGutterContext, location, this);
            // Cleared after ShowContextMenu returns, so a FormatColumns command from anywhere else
            // sees no point and gets column -1.
            _contextMenuPoint = null;
        }

        //====================================================================================================
        // OnMouseMove(object, MouseEventArgs)
        // Shows a summary hint when the mouse cursor is placed over a line of code.
        // Processes the 'MouseMove' event.
        // The 'sender' of the event.
        // The event parameters.
        //====================================================================================================
        private void OnMouseMove(object sender, MouseEventArgs args)
        {
            // Every move cancels a pending hint and closes an open one; a new countdown starts
            // only below, when the pointer is over a routine-info cell with line info.
            _hintTimer.Stop();
            _summaryHint.IsOpen = false;
            _summaryHint.PlacementTarget = null;
            _hitLine = null;
            int hitColumnIndex = GetColumnIndexByPoint(args.GetPosition(this));
            if (hitColumnIndex >= 0)
            {
                // if the hit column is the 'Routine Info' column then we should find the line info
                if (_gutter.DataProvider.GetColumnKey(hitColumnIndex).Equals(GutterDataProvider.cRoutineInfoColumnKey))
                {
                    // Unlike a click, a hint is prepared for any line with line info, even one
                    // without a routine; GetHintText decides whether there is anything to show.
                    GutterDataProvider.LineInfo hitLine = GetLineInfoByPoint(args.GetPosition(this));
                    if (hitLine != null)
                    {
                        _hitLine = hitLine;
                        // The cell is kept so that, when the timer fires, OnSummaryHintComing can
                        // check the pointer is still over the same cell.
                        _hitCell = GetGridCellByPoint(args.GetPosition(this));
                        _hintTimer.Start();
                    }
                }
            }
        }

        //====================================================================================================
        // OnHintTimerElapsed(object, ElapsedEventArgs)
        // Invokes a tooltip with a line summary.
        // Processes the 'Elapsed' event the hint timer.
        // The 'sender' of the event.
        // The event parameters.
        //====================================================================================================
        private void OnHintTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The delegate is bound by the method's name through reflection, so renaming
            // OnSummaryHintComing breaks this call at run time, not at compile time.
            Dispatcher.BeginInvoke(Delegate.CreateDelegate(typeof(SimpleDelegate), this, "OnSummaryHintComing"), null);
        }

        //====================================================================================================
        // OnSummaryHintComing()
        // Invokes a tooltip with a line summary.
        //====================================================================================================
        private void OnSummaryHintComing()
        {
            // OnMouseLeave and OnMouseMove clear _hitLine, so a countdown that fires after the
            // pointer has left finds it null and shows nothing.
            if (_hitLine != null && _hitCell != null)
            {
                string hintText = GetHintText(_hitLine);
                // A null or empty text means the line has nothing to show, and no hint is opened.
                if (!String.IsNullOrEmpty(hintText))
                {
                    // check for current cell under the mouse is still the cell we want to show a hint for
                    if (Object.ReferenceEquals(_hitCell, GetGridCellByPoint(Mouse.GetPosition(this))))
                    {
                        // Placing the tooltip on the cell puts the hint next to the hovered line.
                        _summaryHint.Content = hintText;
                        _summaryHint.PlacementTarget = _hitCell;
                        _summaryHint.IsOpen = true;
                    }
                }
            }
        }

        //====================================================================================================
        // OnMouseLeave(object, MouseEventArgs)
        // Cancel the hint timer postponing.
        // Processes the 'MouseLeave' event.
        // The 'sender' of the event.
        // The event parameters.
        //====================================================================================================
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the control drops the pending hint and closes any open one; _hitCell is
            // kept, but the null _hitLine stops a late timer from using it.
            _hintTimer.Stop();
            _summaryHint.IsOpen = false;
            _summaryHint.PlacementTarget = null;
            _hitLine = null;
        }

        //====================================================================================================
        // GetHintText(GutterDataProvider.LineInfo)
        // Composes the hint text for the specified line info
        //====================================================================================================
        private string GetHintText(GutterDataProvider.LineInfo lineInfo)
        {
            // The line's owner decides which of the two formats below is used; a line without an
            // owner has no hint.
            GutterDataProvider gutterData = lineInfo.Owner;
            if (gutterData == null)
                return null;

            string hintSummaryText = "";

            // With data by lines, the values come from the line's own columns; otherwise they come
            // from the routine's row in the comments provider.
            if (gutterData.DataByLines)
            {
                // Stays true only if every column that is not ignored is null or DBNull, in which
                // case the whole hint is dropped.
                bool allFieldsAreBlank = true;
                for (int columnIndex = 0; columnIndex < gutterData.DataColumnCount; columnIndex++)
                {
                    AQ_TABLE_COLUMN_TYPE columnType = gutterData.GetColumnType(columnIndex);
                    // Percent columns are left out of the hint text in both branches.
                    if (columnType != AQ_TABLE_COLUMN_TYPE.ctPercent)
                    {
                        string columnName = gutterData.GetColumnName(columnIndex);

                        bool ignoreColumn = false;
                        // Columns that name the location of the code, listed in cIgnoredColumns,
                        // are compared by exact, case-sensitive name.
                        for (int i = 0; i < cIgnoredColumns.Length; i++)
                        {
                            if (String.Equals(cIgnoredColumns[i], columnName))
                            {
                                ignoreColumn = true;
                                break;
                            }
                        }

                        if (!ignoreColumn)
                        {
                            // A blank value is still written into the text in this branch; only
                            // the all-blank check below removes the hint.
                            object rowValue = lineInfo[columnIndex, false];
                            if ((rowValue != null) && (!(rowValue is DBNull)))
                            {
                                allFieldsAreBlank = false;
                            }

                            // Each entry is written as name, colon, value and a closing semicolon,
                            // with the value formatted by the native default format for that
                            // column's type and name.
                            hintSummaryText = hintSummaryText + columnName + @": ";
                            string strFormat;
                            NativeServices.GetDefaultColumnFormat(columnType, columnName, false, out strFormat);
                            string displayedValue;
                            NativeServices.FormatTableValue((int)columnType, false, strFormat, rowValue, out displayedValue);
                            hintSummaryText = hintSummaryText + displayedValue + @"; ";
                        }
                    }
                }
                // A line whose columns are all blank gives null, and OnSummaryHintComing then
                // shows no hint.
                if (allFieldsAreBlank)
                    hintSummaryText = null;

                // Cuts off the final "; ". For example, "Hits: 5; Time: 2; " becomes "Hits: 5;
                // Time: 2".
                if (!String.IsNullOrEmpty(hintSummaryText))
                    hintSummaryText = hintSummaryText.Substring(0, hintSummaryText.Length - 2);
            }
            else
            {
                // The routine branch needs a routine with a non-negative comments row; otherwise
                // the empty string is returned and no hint is shown.
                if ((lineInfo.Routine != null) && (lineInfo.Routine.CommentsProviderRowIndex >= 0))
                {
                    IaqBrowseObject browseObject = gutterData.FindBrowseObjectByCommentsRowIndex(lineInfo.Routine.CommentsProviderRowIndex);
                    if (browseObject != null)
                    {
                        // As in ShowRoutineSummary, the browse object only confirms that the row
                        // exists and is released at once.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(browseObject);
                        // The comments provider is cast to the _Fix interfaces, whose GetColumns
                        // gives a raw pointer to column info.
                        IaqTableDataProvider_Fix tableProvider = gutterData.CommentsProvider as IaqTableDataProvider_Fix;
                        IaqTableDataSchema_Fix tableSchema = tableProvider.GetSchema() as IaqTableDataSchema_Fix;
                        try
                        {
                            int columnCount = tableSchema.GetColumnCount();
                            for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                            {
                                IntPtr pColumnInfo = tableSchema.GetColumns(columnIndex);
                                // PtrToStructure copies the native column info into a managed
                                // struct, from which the type and caption are read.
                                AQ_TABLE_COLUMN_INFO columnInfo = (AQ_TABLE_COLUMN_INFO)Marshal.PtrToStructure(pColumnInfo, typeof(AQ_TABLE_COLUMN_INFO));

                                if (columnInfo.ColumnType != AQ_TABLE_COLUMN_TYPE.ctPercent)
                                {
                                    string columnName = columnInfo.Caption;

                                    bool ignoreColumn = false;
                                    for (int i = 0; i < cIgnoredColumns.Length; i++)
                                    {
                                        if (String.Equals(cIgnoredColumns[i], columnName))
                                        {
                                            ignoreColumn = true;
                                            break;
                                        }
                                    }

                                    if (!ignoreColumn)
                                    {
                                        // This branch writes only columns that have a value, so
                                        // unlike the by-lines branch it has no all-blank check,
                                        // and an empty result stays an empty string.
                                        object columnValue = tableProvider.GetValue(lineInfo.Routine.CommentsProviderRowIndex, columnIndex);
                                        if ((columnValue != null)&&(!(columnValue is DBNull)))
                                        {
                                            hintSummaryText = hintSummaryText + columnName + @": ";
                                            string strFormat;
                                            NativeServices.GetDefaultColumnFormat(columnInfo.ColumnType, columnName, false, out strFormat);
                                            string displayedValue;
                                            NativeServices.FormatTableValue((int)columnInfo.ColumnType, false, strFormat, columnValue, out displayedValue);
                                            hintSummaryText = hintSummaryText + displayedValue + @"; ";
                                        }
                                    }
                                }
                            }

                            // Trims the final "; " as above; an empty string is left as it is.
                            if (!String.IsNullOrEmpty(hintSummaryText))
                                hintSummaryText = hintSummaryText.Substring(0, hintSummaryText.Length - 2);
                        }
                        finally
                        {
                            // The schema is released in finally, so it is freed even when reading
                            // a column throws.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(tableSchema);
                        }
                    }
                }
            }

            return hintSummaryText;
        }

        /// <summary>
        /// get the status of specified commands
        /// </summary>
        /// <param name="pguidCmdGroup">GUID of the command group</param>
        /// <param name="cCmds">number of commands to retrieve formation on</param>
        /// <param name="prgCmds">A caller-allocated array of OLECMD structures that indicate the commands for which the caller needs status information.
        /// This method fills the cmdf member of each structure with values taken from the OLECMDF enumeration.</param>
        /// <param name="pCmdText">A pointer to an OLECMDTEXT structure in which to return name and/or status information of a single command. Can be null to indicate that the caller does not need this information.</param>
        /// <returns>OLE constant S_OK or OLECMDERR_E_NOTSUPPORTED</returns>
        int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            // Answers queries routed through this control as the context menu's command target,
            // separately from the caret commands handled by EditorCommandsHandler.
            int result = VSConstants.S_OK;
            uint flags = 0;

            if (pguidCmdGroup == AQtimeGutterPackage.guidAQtimeVSCmdSet)
            {
                // As in the nested handler, only the first command in prgCmds is examined.
                switch (prgCmds[0].cmdID)
                {
                    case AQtimeGutterPackage.cmdAQtimeGutter_ConfigureView:
                    case AQtimeGutterPackage.cmdAQtimeGutter_RevertToDefaultView:
                    case AQtimeGutterPackage.cmdAQtimeGutter_CloseView:
                    case AQtimeGutterPackage.cmdAQtimeGutter_FormatColumns:
                        flags |= (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                        break;
                    case AQtimeGutterPackage.cmdAQtimeGutter_ChooseFields:
                        flags |= (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                        // Field chooser is shown as latched while its window is visible, so the
                        // menu item acts as a toggle.
                        if ((_fieldChooser != null) && (_fieldChooser.IsVisible))
                        {
                            flags |= (uint)OLECMDF.OLECMDF_LATCHED;
                        }
                        break;
                    default:
                        result = (int)(Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED);
                        break;
                }
            }

            // cmdf is written for every group, so an unsupported or foreign command gets zero
            // flags.
            prgCmds[0].cmdf = flags;

            return result;
        }

        //====================================================================================================
        // IOleCommandTarget.Exec(ref Guid, uint, uint, IntPtr, IntPtr)
        // Executes the specified command.
        //====================================================================================================
        int IOleCommandTarget.Exec(
            ref Guid pguidCmdGroup,
            uint nCmdID,
            uint nCmdexecopt,
            IntPtr pvaIn,
            IntPtr pvaOut)
        {
            // Commands of any other group return UNKNOWNGROUP here; this target has no next
            // handler to forward to.
            int result = (int)(Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_UNKNOWNGROUP);

            if (pguidCmdGroup == AQtimeGutterPackage.guidAQtimeVSCmdSet)
            {
                switch (nCmdID)
                {
                    case AQtimeGutterPackage.cmdAQtimeGutter_FormatColumns:
                        int columnIndex;
                        // The column is found from the point where the context menu was opened;
                        // without that point the dialog gets -1.
                        if (_contextMenuPoint != null)
                        {
                            columnIndex = GetColumnIndexByPoint(_contextMenuPoint.Value);
                        }
                        else
                        {
                            columnIndex = -1;
                        }
                        // The dialog edits the ColumnFormatInfo objects in _columnsFormats; the
                        // templates are rebuilt only when it returns true.
                        if (FormatColumnsDialog.ShowFormatColumnsDialog(_baseManager, _gutter.DataProvider, _columnsFormats, columnIndex))
                        {
                            // New templates are needed because the formats are read when a
                            // template is built, so changing the formats alone doesn't change the
                            // cells already shown.
                            for (int i = 0; i < _columnsFormats.Count; i++)
                            {
                                DataGridTemplateColumn templateColumn = (DataGridTemplateColumn)(_grid.Columns[i]);
                                if (_gutter.DataProvider.GetColumnKey(i).Equals(GutterDataProvider.cRoutineInfoColumnKey))
                                {
                                    templateColumn.CellTemplate = _columnsFormats[i].GetRoutineInfoCellTemplate();
                                }
                                else
                                {
                                    templateColumn.CellTemplate = _columnsFormats[i].GetCellTemplate(_gutterFontSize);
                                }
                            }
                        }
                        break;
                    // The controller closes this view; any disposal follows from that call.
                    case AQtimeGutterPackage.cmdAQtimeGutter_CloseView:
                        _gutter.CloseView(this);
                        break;
                    case AQtimeGutterPackage.cmdAQtimeGutter_ChooseFields:
                        // Toggles: a missing or hidden chooser is replaced by a new one bound to
                        // the grid, while a visible one is closed and dropped.
                        if ((_fieldChooser == null) || (!_fieldChooser.IsVisible))
                        {
                            _fieldChooser = new FieldChooser(_grid);
                            _fieldChooser.Show();
                        }
                        else
                        {
                            _fieldChooser.Close();
                            _fieldChooser = null;
                        }

                        break;
                    case AQtimeGutterPackage.cmdAQtimeGutter_RevertToDefaultView:
                        // Rebuilds all columns from the data provider with default widths and
                        // formats, then reapplies whatever LoadView finds stored.
                        OnDataProviderChanged(true);
                        break;
                    case AQtimeGutterPackage.cmdAQtimeGutter_ConfigureView:
                        // Writes the current column layout and formats to the view options, where
                        // LoadView reads them back.
                        SaveView();
                        break;
                    default:
                        result = (int)(Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// the object about the main application
        /// </summary>
        AQtimeGutterPackage            _package;
        /// <summary>
        /// The editor's gutter controller object
        /// </summary>
        EditorGutterController          _gutter;
        /// <summary>
        /// the VSTextView interface
        /// </summary>
        IVsTextView                     _vsTextView;
        /// <summary>
        /// the IWpfTextView object that manages the text code window
        /// </summary>
        IWpfTextView                   _wpfTextView;
        /// <summary>
        /// link to the parent margin object
        /// </summary>
        GutterMargin                     _margin;
        /// <summary>
        /// formats for columns displayed
        /// </summary>
        List<ColumnFormatInfo>          _columnsFormats = new List<ColumnFormatInfo>();
        /// <summary>
        /// the flag that indicates that the object is disposed
        /// </summary>
        bool                            _isDisposed = false;
        /// <summary>
        /// the collection of the grid row objects
        /// </summary>
        List<DataGridRow>               _gridRows;
        /// <summary>
        /// gutter data provider adapter
        /// </summary>
        GutterDataProviderAdapter       _dataProviderAdapter;
        #endregion

        /// <summary>
        /// array of dataTemplates made from DataGridTemplateColumn instances.
        /// </summary>
        private static List<System.Windows.DataTemplate[]> _cellTemplatesCache = new List<DataTemplate[]>();

        /// <summary>
        /// the point where the context menu was invoked; used to find the column
        /// the context menu commands refer to.
        /// </summary>
        private Point? _contextMenuPoint = null; 

        /// <summary>
        /// The most current font size.
        /// </summary>
        private double _gutterFontSize;

        /// <summary>
        /// AQtime's main manager
        /// </summary>
        private ComPointer<IaqBaseManager> _baseManager;

        /// <summary>
        /// Field columns chooser
        /// </summary>
        private FieldChooser _fieldChooser;

        /// <summary>
        /// the line the summary hint is to be shown for
        /// </summary>
        private GutterDataProvider.LineInfo _hitLine;

        /// <summary>
        /// the grid cell the summary hint is to be shown for
        /// </summary>
        private DataGridCell _hitCell;

        /// <summary>
        /// the summary hint tooltip
        /// </summary>
        private ToolTip _summaryHint = new ToolTip();

        /// <summary>
        /// the timer that postpones showing the summary hint
        /// </summary>
        private System.Timers.Timer _hintTimer = new System.Timers.Timer(500);

        /// <summary>
        /// Section names are built from these formats and then passed through CorrectSectionName,
        /// which upper-cases them and turns any character outside A to Z and 0 to 9 into an
        /// underscore.
        /// </summary>
        private const string SRootSectionName = "VIEW_{0}";
        private const string SColumnSectionName = "COL__{0}_";
        /// <summary>
        /// LoadView ignores a stored section whose version string differs from this value; SaveView
        /// writes it every time.
        /// </summary>
        private const string SViewsVersion = "1.0";

        /// <summary>
        /// Option names under a provider's section and under each column's node; LoadView and
        /// SaveView must use the same names for a setting to round-trip.
        /// </summary>
        private const string SViewVersion_OptionName = "ViewVersion";

        private const string SColumns_SectionName = "Columns";

        /// <summary>
        /// Name stores the corrected column node name, which LoadView compares when matching a
        /// stored node to a grid column.
        /// </summary>
        private const string SName_OptionName = "Name";
        private const string SVisible_OptionName = "Visible";
        private const string SColIndex_OptionName = "ColIndex";
        private const string SWidth_OptionName = "Width";

        /// <summary>
        /// The colour options hold colours packed by ColorToInt; the UseDef options are booleans
        /// written from the format info's Default flags.
        /// </summary>
        private const string SFormatString_OptionName = "FormatStr";
        private const string SPercentFormatString_OptionName = "PercentFormatStr";
        private const string SFontColor_OptionName = "FontColor";
        private const string SBarColor_OptionName = "BarColor";
        private const string SBkColor_OptionName = "BkColor";
        private const string SDisplayKind_OptionName = "DisplayKind";
        private const string SUseDefFontColor_OptionName = "UseDefFontColor";
        private const string SUseDefBkColor_OptionName = "UseDefBkColor";
        private const string SUseDefBarColor_OptionName = "UseDefBarColor";
        private const string SUseDefColorModeColors_OptionName = "UseDefPartColors";
        private const string SZeroColor_OptionName = "ZeroColor";
        private const string SMaxColor_OptionName = "MaxColor";
        private const string SAlignment_OptionName = "Alignment";

        /// <summary>
        /// The gutter width is kept at the root of the view options, outside the per-provider
        /// sections.
        /// </summary>
        private const string SGutterWidth_OptionName = "GutterWidth";

        /// <summary>
        /// Added to the text view's command chain in the constructor and taken out again in
        /// Dispose.
        /// </summary>
        private EditorCommandsHandler _editorCommandsHandler;

        /// <summary>
        /// Reads stored settings into the existing columns and formats: the gutter width, then per
        /// column the visibility, display order, width, alignment, format strings, colours and
        /// default flags. It must run after the columns and _columnsFormats have been built, and
        /// OnDataProviderChanged calls it for that reason.
        /// </summary>
        public void LoadView()
        {
            // This pointer is released in finally on every path, including the early return on a
            // version mismatch.
            ComPointer<IaqOptionsNode> viewOptionsNode = _gutter.ViewOptions;
            IaqOptionsNode dataProviderNode = null;
            IaqProperties viewProperties = null;
            IaqOptionsNode columnsNode = null;
            IaqOptionsNodeIterator iter = null;
            IaqOptionsNode columnOptionsNode = null;
            IaqProperties columnOptionsProps = null;

            try
            {
                viewOptionsNode.Intf.GetProperties(ref viewProperties);
                // A missing width option gives 100.
                this.GutterMargin.Width = viewProperties.GetInteger(SGutterWidth_OptionName, 100);

                // The properties are released here because the same variable is reused below for
                // the provider's section.
                Marshal.ReleaseComObject(viewProperties);
                // For example, a schema name of "Hits.Data" gives "VIEW_HITS.DATA", which
                // CorrectSectionName turns into "VIEW_HITS_DATA".
                string dataProviderSectionName = string.Format(SRootSectionName, _gutter.DataProvider.SchemaName.ToUpper());
                dataProviderSectionName = CorrectSectionName(dataProviderSectionName);


                viewOptionsNode.Intf.GetChild(dataProviderSectionName, ref dataProviderNode);

                dataProviderNode.GetProperties(ref viewProperties);

                // A missing version gives an empty string, which doesn't match, so the section is
                // skipped.
                string versionString = viewProperties.GetString(SViewVersion_OptionName, "");
                if (!string.Equals(versionString, SViewsVersion))
                {
                    // stored view is not compatible with the current version
                    // do nothing.
                    return;
                }
                
                // Each child of the Columns section holds the settings of one column.
                dataProviderNode.GetChild(SColumns_SectionName, ref columnsNode);

                // scan columns
                columnsNode.EnumChilds(ref iter);
                // The node and properties of each stored column are released at the end of each
                // pass and nulled, so finally releases only what a thrown exception leaves behind.
                while (iter.HasNext())
                {
                    iter.Next(ref columnOptionsNode);
                    columnOptionsNode.GetProperties(ref columnOptionsProps);
                    // The stored Name is matched against the names built from the provider's
                    // column keys, not against header text.
                    string theColumnNodeName = columnOptionsProps.GetString(SName_OptionName, "");
                    DataGridColumn theGridColumn = null;
                    ColumnFormatInfo theColumnFormat = null;

                    // looking for the column we need to configure
                    for (int i = 0; i < _grid.Columns.Count; i++)
                    {
                        // For example, a column key whose ToString gives "7" is named "COL__7_",
                        // the same name SaveView writes into Name.
                        string columnNodeName = string.Format(SColumnSectionName,
                            _gutter.DataProvider.GetColumnKey(i).ToString());
                        columnNodeName = CorrectSectionName(columnNodeName);

                        if (string.Equals(columnNodeName, theColumnNodeName))
                        {
                            theGridColumn = _grid.Columns[i];
                            theColumnFormat = _columnsFormats[i];
                            break;
                        }
                    }

                    // A stored column whose name matches no current column is skipped, so settings
                    // for columns the provider no longer has do no harm.
                    if (theGridColumn != null)
                    {
                        // Stored visibility maps to Visible or Hidden, never Collapsed; when the
                        // option is missing, a visible column stays visible.
                        theGridColumn.Visibility = columnOptionsProps.GetBoolean(SVisible_OptionName, theGridColumn.Visibility == Visibility.Visible)
                            ? Visibility.Visible : Visibility.Hidden;
                        theGridColumn.DisplayIndex = columnOptionsProps.GetInteger(SColIndex_OptionName, theGridColumn.DisplayIndex);
                        // SaveView stores widths in pixels, and here they become star weights,
                        // which keeps the proportions. For example, stored 120 and 60 split the
                        // grid 2:1. A missing width gives 80.
                        theGridColumn.Width = new DataGridLength(columnOptionsProps.GetInteger(SWidth_OptionName, 80), DataGridLengthUnitType.Star);

                        // load column attributes
                        int alignOptionValue = columnOptionsProps.GetInteger(SAlignment_OptionName, 0);
                        // Only 0, 1 and 2 are mapped; any other stored value leaves the alignment
                        // as it was.
                        switch (alignOptionValue)
                        {
                            case 0 /*alLeft*/:
                                theColumnFormat.Alignment = HorizontalAlignment.Left;
                                break;
                            case 1 /*alRight*/:
                                theColumnFormat.Alignment = HorizontalAlignment.Right;
                                break;
                            case 2 /*alCenter*/:
                                theColumnFormat.Alignment = HorizontalAlignment.Center;
                                break;
                        }

                        // Missing format strings leave the format info's current strings in place.
                        theColumnFormat.ValueFormatString = columnOptionsProps.GetString(SFormatString_OptionName, theColumnFormat.ValueFormatString);
                        theColumnFormat.PercentFormatString = columnOptionsProps.GetString(SPercentFormatString_OptionName, theColumnFormat.PercentFormatString);
                        // A missing colour, or one with a high byte set, falls back to the default
                        // given here; see GetColorOption.
                        theColumnFormat.FontColor = this.GetColorOption(columnOptionsProps, SFontColor_OptionName, System.Windows.Media.Colors.Black);
                        theColumnFormat.BackColor = this.GetColorOption(columnOptionsProps, SBkColor_OptionName, System.Windows.Media.Colors.White);
                        theColumnFormat.BarColor = this.GetColorOption(columnOptionsProps, SBarColor_OptionName, System.Windows.Media.Colors.Red);
                        theColumnFormat.ZeroColor = this.GetColorOption(columnOptionsProps, SZeroColor_OptionName, System.Windows.Media.Colors.White);
                        theColumnFormat.MaxColor = this.GetColorOption(columnOptionsProps, SMaxColor_OptionName, System.Windows.Media.Colors.Red);

                        // The stored integer is cast straight to DisplayKind, with Both as the
                        // default.
                        theColumnFormat.DisplayFormat = (DisplayKind)columnOptionsProps.GetInteger(SDisplayKind_OptionName, (int)DisplayKind.Both);

                        theColumnFormat.DefaultBackColor = columnOptionsProps.GetBoolean(SUseDefBkColor_OptionName, true);
                        theColumnFormat.DefaultBarColor = columnOptionsProps.GetBoolean(SUseDefBarColor_OptionName, true);
                        theColumnFormat.DefaultFontColor = columnOptionsProps.GetBoolean(SUseDefFontColor_OptionName, true);
                        theColumnFormat.DefaultColorModeColors = columnOptionsProps.GetBoolean(SUseDefColorModeColors_OptionName, true);

                    }
                    // Released per pass, so the next Next call can refill both variables.
                    Marshal.ReleaseComObject(columnOptionsNode);
                    columnOptionsNode = null;
                    Marshal.ReleaseComObject(columnOptionsProps);
                    columnOptionsProps = null;
                }

            }
            finally
            {
                // Runs even on the version-mismatch return and releases whatever COM objects were
                // obtained before an exception.
                viewOptionsNode.Release();
                if (dataProviderNode != null)
                    Marshal.ReleaseComObject(dataProviderNode);
                if (viewProperties != null)
                    Marshal.ReleaseComObject(viewProperties);
                if (columnsNode != null)
                    Marshal.ReleaseComObject(columnsNode);
                if (columnOptionsNode != null)
                    Marshal.ReleaseComObject(columnOptionsNode);
                if (iter != null)
                    Marshal.ReleaseComObject(iter);
                if (columnOptionsProps != null)
                    Marshal.ReleaseComObject(columnOptionsProps);
            }
        }
        
        public void SaveView()
        {
            // Writes the same settings that LoadView reads, under the same section and option
            // names.
            ComPointer<IaqOptionsNode> viewOptionsNode = _gutter.ViewOptions;
            IaqOptionsNode dataProviderNode = null;
            IaqProperties viewProperties = null;
            IaqOptionsNode columnsNode = null;
            IaqOptionsNode columnOptionsNode = null;
            IaqProperties columnOptionsProps = null;

            try
            {
                viewOptionsNode.Intf.GetProperties(ref viewProperties);
                // The margin's actual pixel width is stored and later read back as the margin
                // width.
                viewProperties.SetInteger(SGutterWidth_OptionName,(int)this.GutterMargin.ActualWidth);

                Marshal.ReleaseComObject(viewProperties);
                string dataProviderSectionName = string.Format(SRootSectionName, _gutter.DataProvider.SchemaName.ToUpper());
                dataProviderSectionName = CorrectSectionName(dataProviderSectionName);


                viewOptionsNode.Intf.GetChild(dataProviderSectionName, ref dataProviderNode);
                // Clear runs on the provider's section before the version and column entries are
                // written.
                dataProviderNode.Clear();
                dataProviderNode.GetProperties(ref viewProperties);
                // Stamping the version lets LoadView accept this section later.
                viewProperties.SetString(SViewVersion_OptionName, SViewsVersion);

                dataProviderNode.GetChild(SColumns_SectionName, ref columnsNode);

                // Every grid column is written, visible or not, so a hidden column keeps its
                // settings.
                for (int i = 0; i < _grid.Columns.Count; i++)
                {
                    string columnNodeName = string.Format(SColumnSectionName, 
                        _gutter.DataProvider.GetColumnKey(i).ToString());
                    columnNodeName = CorrectSectionName(columnNodeName);

                    columnsNode.GetChild(columnNodeName, ref columnOptionsNode);
                    columnOptionsNode.GetProperties(ref columnOptionsProps);

                    // The corrected node name is also stored as Name, because LoadView matches
                    // stored columns through this property, not through the node's name.
                    columnOptionsProps.SetString(SName_OptionName, columnNodeName);

                    var column = _grid.Columns[i];
                    var formatInfo = _columnsFormats[i];

                    columnOptionsProps.SetBoolean(SVisible_OptionName, column.Visibility == Visibility.Visible);
                    columnOptionsProps.SetInteger(SColIndex_OptionName, column.DisplayIndex);
                    // The width is saved in pixels; LoadView turns it back into star units.
                    columnOptionsProps.SetInteger(SWidth_OptionName, (int)column.ActualWidth);

                    // Stretch or any other alignment writes no alignment option, so LoadView then
                    // uses 0, left.
                    switch (formatInfo.Alignment)
                    {
                        case HorizontalAlignment.Left:
                            columnOptionsProps.SetInteger(SAlignment_OptionName, 0); /*alLeft*/
                            break;
                        case HorizontalAlignment.Right:
                            columnOptionsProps.SetInteger(SAlignment_OptionName, 1); /*alRight*/
                            break;
                        case HorizontalAlignment.Center:
                            columnOptionsProps.SetInteger(SAlignment_OptionName, 2); /*alCenter*/
                            break;
                    }

                    columnOptionsProps.SetString(SFormatString_OptionName, formatInfo.ValueFormatString);
                    columnOptionsProps.SetString(SPercentFormatString_OptionName, formatInfo.PercentFormatString);

                    // Colours are packed with ColorToInt, and alpha is dropped.
                    columnOptionsProps.SetInteger(SFontColor_OptionName, ColorToInt(formatInfo.FontColor));
                    columnOptionsProps.SetInteger(SBkColor_OptionName, ColorToInt(formatInfo.BackColor));
                    columnOptionsProps.SetInteger(SBarColor_OptionName, ColorToInt(formatInfo.BarColor));
                    columnOptionsProps.SetInteger(SZeroColor_OptionName, ColorToInt(formatInfo.ZeroColor));
                    columnOptionsProps.SetInteger(SMaxColor_OptionName, ColorToInt(formatInfo.MaxColor));
                    columnOptionsProps.SetInteger(SDisplayKind_OptionName, (int)formatInfo.DisplayFormat);

                    columnOptionsProps.SetBoolean(SUseDefBkColor_OptionName, formatInfo.DefaultBackColor);
                    columnOptionsProps.SetBoolean(SUseDefBarColor_OptionName, formatInfo.DefaultBarColor);
                    columnOptionsProps.SetBoolean(SUseDefFontColor_OptionName, formatInfo.DefaultFontColor);
                    columnOptionsProps.SetBoolean(SUseDefColorModeColors_OptionName, formatInfo.DefaultColorModeColors);

                    // Released per column, so finally releases only what an exception leaves
                    // behind.
                    Marshal.ReleaseComObject(columnOptionsNode);
                    columnOptionsNode = null;
                    Marshal.ReleaseComObject(columnOptionsProps);
                    columnOptionsProps = null;
                }

            }
            finally
            {
                // Releases the options pointer and any objects still held, as in LoadView.
                viewOptionsNode.Release();
                if (dataProviderNode != null)
                    Marshal.ReleaseComObject(dataProviderNode);
                if (viewProperties != null)
                    Marshal.ReleaseComObject(viewProperties);
                if (columnsNode != null)
                    Marshal.ReleaseComObject(columnsNode);
                if (columnOptionsNode != null)
                    Marshal.ReleaseComObject(columnOptionsNode);
                if (columnOptionsProps != null)
                    Marshal.ReleaseComObject(columnOptionsProps);
            }
        }
        
        /// <summary>
        /// Get the current font size value specified in a text editor's properties
        /// </summary>
        /// <returns>the current font size</returns>
        private double GetCurrentFontSize()
        {
            // The editor's font size comes from the Text Editor page of the Fonts and Colors
            // properties through DTE.
            DTE dte = _package.GetService(typeof(DTE)) as DTE;
            Properties props = dte.get_Properties("FontsAndColors", "TextEditor");
            Property fontSizeProp = props.Item("FontSize");
            object fontSizeObject = fontSizeProp.Value;

            // The size is scaled by the editor zoom; for example, 10 at zoom 150 gives 10 * 150 /
            // 100 = 15.
            return (System.Convert.ToDouble(fontSizeObject)) * _wpfTextView.ZoomLevel / 100; 
        }

        /// <summary>
        /// correct the specified section name
        /// </summary>
        /// <param name="sn">the name to correct</param>
        /// <returns>the corrected name</returns>
        string CorrectSectionName(string sn)
        {
            // Upper-casing happens first, so lower-case letters survive as capitals, while spaces,
            // dots, brackets and other symbols become underscores.
            sn = sn.ToUpper();
            int strLen = sn.Length;

            string result = "";
            for (int i = 0; i < strLen; i++)
            {
                // For example, "COL__Time (ms)_" becomes "COL__TIME__MS__". char.IsDigit also
                // accepts non-ASCII decimal digits, which are kept.
                if ((char.IsDigit(sn[i])) || ((sn[i] >= 'A') && (sn[i] <= 'Z')))
                    result = result + sn[i];
                else
                    result = result + '_';
            }
            return result;
        }

        private System.Windows.Media.Color IntToColor(int v)
        {
            // Byte 0 is red, byte 1 green and byte 2 blue; byte 3 is ignored, and FromRgb gives
            // full alpha.
            byte b1 = (byte)(v & 0xFF);
            byte b2 = (byte)((v >> 8) & 0xFF);
            byte b3 = (byte)((v >> 16) & 0xFF);

            return System.Windows.Media.Color.FromRgb(b1, b2, b3);
        }

        private int ColorToInt(System.Windows.Media.Color c)
        {
            // The reverse of IntToColor: red in the low byte, then green, then blue. For example,
            // R 0, G 128, B 255 packs to 0xFF8000, which IntToColor unpacks back to the same
            // colour.
            return (c.B << 16) | (c.G << 8) | c.R;
        }

        private System.Windows.Media.Color GetColorOption(IaqProperties props, string optionName, System.Windows.Media.Color defColor)
        {
            // The default colour is packed first, so a missing option gives back exactly defColor.
            int value = props.GetInteger(optionName, this.ColorToInt(defColor));
            // A value with any bit set in its top byte, a negative number for example, falls back
            // to defColor instead of being unpacked.
            if ((value & 0xFF000000) == 0)
                return IntToColor(value);
            else
                return defColor;
        }


        private void OnMouseWheelPreview(object sender, MouseWheelEventArgs args)
        {
            // Marking the wheel event handled keeps the grid from scrolling on its own; its
            // vertical offset is set only by SynchronizeWithTextView to follow the editor.
            args.Handled = true;
        }

        /// <summary>
        /// Used by OnHintTimerElapsed, which builds a delegate of this type by method name.
        /// </summary>
        private delegate void SimpleDelegate();

        /// <summary>
        /// Column names left out of hint text, compared case-sensitively against column names or
        /// captions in GetHintText.
        /// </summary>
        private static readonly string[] cIgnoredColumns = { "Module Name", "Source File", "Class Name", "Routine Name", "Unit Name", "Namespace" };
        /// <summary>
        /// Used to queue SynchronizeWithTextView on the Dispatcher in the constructor.
        /// </summary>
        private delegate void Procedure();
    }
}
