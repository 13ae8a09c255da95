/*
 * Maps each line of an editor's source file to rows of two table providers: a gutter provider with
 * per-line values and a comments provider whose rows are routines. SetDataProviders rebuilds a
 * list of LineInfo entries, one per original line, links each to its gutter row and to the
 * RoutineInfo covering it, then raises a Reset notification. LineInfo's indexer loads a row's
 * values on first read, turns bitmap handles into cached WPF bitmaps, and can give a value as a
 * percentage of its routine's total, which RoutineInfo sums lazily. RemoveLines and InsertLines
 * keep the list aligned with edits, and removed lines stay reachable so totals can still find
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using Interop.AQtime;
using System.Runtime.InteropServices.ComTypes;


using System.Windows.Media.Imaging;
using System.Windows.Interop;

using System.Windows;

namespace AQtimeGutter
{
	class GutterDataProvider: IEnumerable, INotifyCollectionChanged, IDisposable
	{
		/// <summary>
		/// Key reported by GetColumnKey for the extra boolean column placed after the provider's
		/// data columns.
		/// </summary>
		public static readonly Guid cRoutineInfoColumnKey = new Guid("{9DE81C3D-689F-45F5-9CE9-AC7831A5B94F}");
		private const string SRoutineInfoColumnName = "*";

		private ComPointer<IaqBaseManager> _baseManager;
		private IaqSourceFileProvider _gutterProvider;
		private IaqSourceFileProvider _commentsProvider;
		private IaqTableDataSchema_Fix _gutterSchema;
		private int _dataColumnCount;
		/// <summary>
		/// Set to _dataColumnCount at the end of SetDataProviders, so the extra column sits just
		/// past the data columns.
		/// </summary>
		private int _routineInfoColumnIndex;

		public class LineInfo
		{
			GutterDataProvider _owner;
			object[] _data;

			/// <summary>
			/// Zero-based line in the file as loaded; -1 for lines added later by InsertLines.
			/// </summary>
			public int OriginalSourceLine;
			/// <summary>
			/// Row in the gutter provider for this line, or -1 when the provider has no row for it.
			/// </summary>
			public int GutterProviderRowIndex;
			public RoutineInfo Routine;

			public LineInfo(GutterDataProvider owner, int originalSourceLine = -1)
			{
				_owner = owner;
				GutterProviderRowIndex = -1;
				OriginalSourceLine = originalSourceLine;
				Routine = null;
			}

			/// <summary>
			/// Bound through the paths from GetBindingPath and GetPercentBindingPath; percent
			/// selects the share of the routine total instead of the raw value.
			/// </summary>
			public object this[int colIndex, bool percent]
			{
				get
				{
					if (_owner == null)
						return null;

					// The routine column is answered from Routine alone, so it works even without
					// gutter data.
					if (colIndex == _owner._routineInfoColumnIndex)
					{
						return Routine != null;
					}
					else if (_data == null)
					{
						if (_owner._gutterProvider == null)
							return null;

						if (GutterProviderRowIndex == -1)
						{
							return null;
						}
						else
						{
							int columnCount = _owner.DataColumnCount;
							// All columns of the row are read once and kept, so later reads of any
							// column use _data.
							_data = new object[columnCount];
							for (int i = 0; i < columnCount; i++)
							{
								var provider = _owner._gutterProvider as IaqTableDataProvider_Fix;
								_data[i] = provider.GetValue(GutterProviderRowIndex, i);

								// Bitmap columns hold a bitmap handle as a number; it is converted
								// into a WPF bitmap here.
								if (_owner.GetColumnType(i) == AQ_TABLE_COLUMN_TYPE.AQ_TABLE_COLUMN_TYPE_BITMAP)
								{
									IntPtr pnt = (IntPtr)Convert.ToInt32(_data[i]);
									BitmapSource resBitmap = null;
									// The cache is keyed by handle, so rows sharing a handle share
									// one BitmapSource.
									if (_owner._bitmapsCache.TryGetValue(pnt, out resBitmap) == false)
									{
										var dr = System.Drawing.Image.FromHbitmap(pnt);
										dr.MakeTransparent();
										var dr2 = dr.Clone(new System.Drawing.Rectangle(0, 0, dr.Width, dr.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
										// The WPF bitmap holds a copy, so the GDI bitmap and both
										// drawing bitmaps are released at once.
										IntPtr hBitmap = dr2.GetHbitmap();
										resBitmap = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
										DeleteObject(hBitmap);
										dr2.Dispose();
										dr.Dispose();

										_owner._bitmapsCache[pnt] = resBitmap;
									}
									_data[i] = resBitmap;
								}
							}
						}
					}

					if (percent)
					{
						// No routine or no total means no percentage.
						if (Routine == null || Routine[colIndex] == null)
							return null;

						// Example: a value of 5 in a routine whose lines total 20 gives 25.
						return ((double)_data[colIndex]) / Routine[colIndex].Value * 100;
					}
					else
						return _data[colIndex];
				}
			} // this[columnIndex, percent]

			public GutterDataProvider Owner { get { return _owner; } }

		} // class LineInfo

		/// <summary>
		/// Holds one routine's per-column totals, summed over the values of its lines.
		/// </summary>
		public class RoutineInfo
		{
			public int CommentsProviderRowIndex;

			GutterDataProvider _owner;
			/// <summary>
			/// One slot per data column, null until that column is first asked for.
			/// </summary>
			double? [] _totals;
			
			public RoutineInfo(GutterDataProvider owner)
			{
				_owner = owner;
				_totals = null;
				CommentsProviderRowIndex = -1;
			}

			public double? this[int columnIndex]
			{
				get
				{
					if (_totals == null)
					{
						_totals = new double?[_owner.DataColumnCount];
						for (int i = 0; i < _owner.DataColumnCount; i++)
							_totals[i] = null;
					}

					// Each column is computed on first request and then kept.
					if (_totals[columnIndex] == null)
					{
						var routine = _owner.GetRoutineByCommentsRowIndex(CommentsProviderRowIndex);
						// Without a routine symbol there is no total.
						if (routine == null)
							return null;
						int retCount;
						// First call with an empty buffer only learns the line count; the second
						// fills 4 bytes per line.
						routine.GetLines(0, out retCount, 0);
						IntPtr intPtr = Marshal.AllocHGlobal(4 * retCount);
						try
						{
							routine.GetLines(retCount, out retCount, (uint)intPtr.ToInt32());

							// Starting from 0 makes a routine whose lines carry no values total 0
							// rather than null.
							_totals[columnIndex] = 0;
							IntPtr pos = intPtr;
							for (int i = 0; i < retCount; i++)
							{
								int srcFileLine = Marshal.ReadInt32(pos);

								var li = _owner.GetLineInfoByOriginalSourceLine(srcFileLine - 1);
								// A line with no provider row, or not found at all, adds nothing.
								var v = li == null ? null : li[columnIndex, false];
								if (v != null)
									_totals[columnIndex] += (double)v;
								pos = pos + 4;
							}
						} 
						finally
						{
							Marshal.FreeHGlobal(intPtr);
						}
					}

					return _totals[columnIndex];
				}
			}
		} // class RoutineInfo

		/// <summary>
		/// Current editor order; the index is the current line.
		/// </summary>
		private List<LineInfo> _linesMap = new List<LineInfo>();
		/// <summary>
		/// Original lines removed by edits, kept so GetLineInfoByOriginalSourceLine can still find
		/// them.
		/// </summary>
		private List<LineInfo> _removedLines = new List<LineInfo>();
		/// <summary>
		/// Sorted by each routine's start line in SetDataProviders.
		/// </summary>
		private RoutineInfo[] _routines;
		Dictionary<IntPtr, BitmapSource> _bitmapsCache = new Dictionary<IntPtr, BitmapSource>();

		[DllImport("gdi32")]
		static extern bool DeleteObject(IntPtr hObject);

		public GutterDataProvider(ComPointer<IaqBaseManager> baseManager)
		{
			_baseManager = baseManager;
			// Matched by the Release in Dispose.
			_baseManager.AddRef();
		}

		/// <summary>
		/// Resolves a comments row to its routine symbol through the browse object's moniker; null
		/// when any step yields nothing or the symbol is not a routine.
		/// </summary>
		IaqDbgRoutine GetRoutineByCommentsRowIndex(int commentsRowIndex)
		{
			var bo = _commentsProvider.GetBrowseObject(commentsRowIndex);
			if (bo == null)
				return null;

			var moniker = bo.GetMoniker();
			Marshal.ReleaseComObject(bo);

			if (String.IsNullOrEmpty(moniker))
				return null;

			var symbolManager = (_baseManager.Intf.get_Managers(typeof(IaqDbgSymbolManager).GUID) as IaqDbgSymbolManager);
			var symbol = symbolManager.GetSymbolByMoniker(moniker);
			return symbol as IaqDbgRoutine;
		}

		private int GetCommentsRowIndexBySourceLine(int sourceLine)
		{
			if (_commentsProvider == null)
				return -1;

			for (int i = 0; i < _routines.Length; i++)
			{
				int line = _commentsProvider.GetSourceLine(_routines[i].CommentsProviderRowIndex);
				if (line == sourceLine)
					return _routines[i].CommentsProviderRowIndex;

				if (line > sourceLine)
				{
					if (i > 0)
						return _routines[i-1].CommentsProviderRowIndex;

					return -1;
				}
			}

			// Reached only when every routine starts before sourceLine.
			if (_routines.Length > 0)
			{
				int line = _commentsProvider.GetSourceLine(_routines[_routines.Length - 1].CommentsProviderRowIndex);
				if (line < sourceLine)
					return _routines[_routines.Length - 1].CommentsProviderRowIndex;
			}

			return -1;
		}

		private int CompareRoutineInfo(RoutineInfo ri1, RoutineInfo ri2)
		{
			int line1 = _commentsProvider.GetSourceLine(ri1.CommentsProviderRowIndex);
			int line2 = _commentsProvider.GetSourceLine(ri2.CommentsProviderRowIndex);
			return line1 - line2;
		}

		/// <summary>
		/// Takes over the given provider references and releases the previous ones, so each call
		/// replaces all state.
		/// </summary>
		public void SetDataProviders(IaqSourceFileProvider gutterProvider, IaqSourceFileProvider commentsProvider, int totalLineCount)
		{
			if (_gutterProvider != null)
				Marshal.ReleaseComObject(_gutterProvider);
			if (_commentsProvider != null)
				Marshal.ReleaseComObject(_commentsProvider);

			if (_gutterSchema != null)
				Marshal.ReleaseComObject(_gutterSchema);

			_gutterProvider = gutterProvider;
			_commentsProvider = commentsProvider;
			_gutterSchema = null;
			_dataColumnCount = 0;

			// sortedRoutines keeps row order so a comments row index selects its RoutineInfo
			// directly, while _routines is sorted by line; both hold the same objects.
			RoutineInfo[] sortedRoutines = null;
			if (_commentsProvider == null)
			{
				_routines = null;
			}
			else
			{
				int routineCount = commentsProvider.GetRowCount();
				_routines = new RoutineInfo[routineCount];
				sortedRoutines = new RoutineInfo[routineCount];
				for (int i = 0; i < routineCount; i++)
				{
					_routines[i] = new RoutineInfo(this);
					_routines[i].CommentsProviderRowIndex = i;
				}

				_routines.CopyTo(sortedRoutines, 0);
				Array.Sort(_routines, CompareRoutineInfo);
			}

			_removedLines.Clear();

			_linesMap.Clear();

			// Capacity headroom for lines inserted after loading.
			int totalLines = totalLineCount + 25; // 25 lines reserve
			if (_linesMap.Capacity < totalLines)
				_linesMap.Capacity = totalLines;

			// Each entry's original line equals its index until edits happen.
			for (int i = 0; i < totalLineCount; i++)
			{
				_linesMap.Add(new LineInfo(this, i));
			}

			if (_gutterProvider != null)
			{
				_gutterSchema = _gutterProvider.GetSchema() as IaqTableDataSchema_Fix;
				_dataColumnCount = _gutterSchema.GetColumnCount();

				int count = _gutterProvider.GetRowCount();
				for (int row = 0; row < count; row++)
				{
					int srcLine = _gutterProvider.GetSourceLine(row);
					// Source lines are one-based; rows past the file's end are skipped.
					if (srcLine <= totalLineCount)
					{
						_linesMap[srcLine - 1].GutterProviderRowIndex = row;

						int commRowInd = GetCommentsRowIndexBySourceLine(srcLine);
						if (commRowInd >= 0)
						{
							_linesMap[srcLine - 1].Routine = sortedRoutines[commRowInd];
						}
					}
				}
			}

			if (_commentsProvider != null)
			{
				// Without per-line gutter rows, routines are tied to lines from each symbol's own
				// line list instead of by start line.
				if (_gutterProvider == null || _gutterProvider.GetRowCount() == 0)
				{
					// fill _linesMap's Routine fiels

					int rowCount = _commentsProvider.GetRowCount();
					for (int row = 0; row < rowCount; row++)
					{
						var routine = GetRoutineByCommentsRowIndex(row);
						if (routine != null)
						{
							int retLinesCount = 0;
							routine.GetLines(0, out retLinesCount, 0);
							if (retLinesCount > 0)
							{
								IntPtr intPtr = Marshal.AllocHGlobal(retLinesCount * 4);
								routine.GetLines(retLinesCount, out retLinesCount, (uint)intPtr.ToInt32());

								IntPtr pos = intPtr;
								for (int i = 0; i < retLinesCount; i++)
								{
									int srcFileLine = Marshal.ReadInt32(pos);
									if (srcFileLine <= _linesMap.Count)
									{
										// The symbol's lines are one-based, hence the index minus
										// 1.
										_linesMap[srcFileLine - 1].Routine = sortedRoutines[row];
									}

									pos = pos + 4;
								}

								Marshal.FreeHGlobal(intPtr);
							}

							Marshal.ReleaseComObject(routine);
						}
					}
				}
			}

			// 0 when there is no gutter provider, making the routine column the only column.
			_routineInfoColumnIndex = _dataColumnCount;

			// Reset tells bound views to re-read the whole collection.
			if (CollectionChanged != null)
				CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

		}

		public IaqSourceFileProvider CommentsProvider { get { return _commentsProvider; } }

		public IaqMetaProvider MetaProvider
		{
			get
			{
				if (_gutterProvider == null)
				{
					if (_commentsProvider == null)
						return null;

					return _commentsProvider.GetMetaProvider();
				}

				return _gutterProvider.GetMetaProvider();
			}
		}

		public bool IsEmpty { get { return _gutterProvider == null && _commentsProvider == null; } }

		public bool DataByLines
		{
			get
			{
				// True only when the gutter provider exists and has at least one row.
				return _gutterProvider != null && _gutterProvider.GetRowCount() > 0;
			}
		}

		public LineInfo this[int index]
		{
			get
			{
				return _linesMap[index];
			}
		}

		public int LineCount { get { return _linesMap.Count; } }

		/// <summary>
		/// Removes count entries at the same index; lines from the file go to _removedLines,
		/// inserted ones are dropped. No change event is raised.
		/// </summary>
		public void RemoveLines(int at, int count)
		{
			for (int i = 0; i < count; i++)
			{
				var li = _linesMap[at];
				_linesMap.RemoveAt(at);
				if (li.OriginalSourceLine >= 0)
					_removedLines.Add(li);
			}
		}

		/// <summary>
		/// New lines have OriginalSourceLine -1, no gutter row and no routine.
		/// </summary>
		public void InsertLines(int at, int count)
		{
			for (int i = 0; i < count; i++)
				_linesMap.Insert(at, new LineInfo(this));
		}

		/// <summary>
		/// Fast path: with no net shift before the line, its index equals its original line.
		/// Otherwise a scan stops once original lines pass the target, then removed lines are
		/// searched.
		/// </summary>
		LineInfo GetLineInfoByOriginalSourceLine(int origSrcLine)
		{
			if (origSrcLine < _linesMap.Count && _linesMap[origSrcLine].OriginalSourceLine == origSrcLine)
			{
				return _linesMap[origSrcLine];
			}

			for (int i = 0; i < _linesMap.Count; i++)
			{
				if (_linesMap[i].OriginalSourceLine == origSrcLine)
				{
					return _linesMap[i];
				}
				if (_linesMap[i].OriginalSourceLine > origSrcLine)
					break;
			}

			for (int i = 0; i < _removedLines.Count; i++)
			{
				if (_removedLines[i].OriginalSourceLine == origSrcLine)
				{
					return _removedLines[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Like GetRoutineByCommentsRowIndex, but returns the browse object itself, kept only when
		/// its moniker resolves to a routine.
		/// </summary>
		public IaqBrowseObject FindBrowseObjectByCommentsRowIndex(int commentsRowIndex)
		{
			var bo = _commentsProvider.GetBrowseObject(commentsRowIndex);
			if (bo == null)
				return null;

			var moniker = bo.GetMoniker();
			if (String.IsNullOrEmpty(moniker))
			{
				Marshal.ReleaseComObject(bo);
				return null;
			}

			var symbolManager = (_baseManager.Intf.get_Managers(typeof(IaqDbgSymbolManager).GUID) as IaqDbgSymbolManager);
			var symbol = symbolManager.GetSymbolByMoniker(moniker);
			var routine = symbol as IaqDbgRoutine;
			if (routine == null)
			{
				Marshal.ReleaseComObject(bo);
				bo = null;
			}
			
			Marshal.ReleaseComObject(symbol);
			Marshal.ReleaseComObject(symbolManager);

			return bo;
		}

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new GutterDataEnumerator(this);
		}

		#endregion
		/// <summary>
		/// Walks _linesMap live rather than a copy.
		/// </summary>
		class GutterDataEnumerator : IEnumerator
		{
			GutterDataProvider _dataProvider;
			int _curIndex;

			public GutterDataEnumerator(GutterDataProvider dataProvider)
			{
				_dataProvider = dataProvider;
				_curIndex = -1;
			}
			#region IEnumerator Members

			public object Current
			{
				get { return _dataProvider._linesMap[_curIndex]; }
			}

			public bool MoveNext()
			{
				// Once past the end it stays there, so repeated calls keep returning false.
				if (_curIndex >= _dataProvider._linesMap.Count)
					return false;

				++_curIndex;

				return _curIndex < _dataProvider._linesMap.Count;
			}

			public void Reset()
			{
				_curIndex = -1;
			}

			#endregion
		}

		#region INotifyCollectionChanged Members

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		#endregion

		//
		// provider operations
		//

		public int DataColumnCount { get { return _dataColumnCount; } }
		/// <summary>
		/// Includes the extra routine column.
		/// </summary>
		public int ColumnCount { get { return DataColumnCount + 1; } }

		public string GetColumnName(int index)
		{
			if (index == _routineInfoColumnIndex)
				return SRoutineInfoColumnName;

			// The schema hands back a pointer to the column info, copied into a managed struct.
			IntPtr pInfo = _gutterSchema.GetColumns(index);
			return ((AQ_TABLE_COLUMN_INFO) Marshal.PtrToStructure(pInfo, typeof(AQ_TABLE_COLUMN_INFO))).Caption;			
		}

		public AQ_TABLE_COLUMN_TYPE GetColumnType(int index)
		{
			if (index == _routineInfoColumnIndex)
				return AQ_TABLE_COLUMN_TYPE.AQ_TABLE_COLUMN_TYPE_BOOLEAN;

			IntPtr pInfo = _gutterSchema.GetColumns(index);
			return ((AQ_TABLE_COLUMN_INFO) Marshal.PtrToStructure(pInfo, typeof(AQ_TABLE_COLUMN_INFO))).ColumnType;
		}

		/// <summary>
		/// Addresses LineInfo's two-argument indexer for the raw value; the percent form passes
		/// True.
		/// </summary>
		public string GetBindingPath(int index)
		{
			return string.Format("[{0}, False]", index);
		}

		public string GetPercentBindingPath(int index)
		{
			return string.Format("[{0}, True]", index);
		}

		public string SchemaName { get { return _gutterSchema == null ? "" : _gutterSchema.GetCaption(); } }

		public Guid GetColumnKey(int index)
		{
			if (index == _routineInfoColumnIndex)
				return cRoutineInfoColumnKey;

			IntPtr pInfo = _gutterSchema.GetColumns(index);
			return ((AQ_TABLE_COLUMN_INFO)Marshal.PtrToStructure(pInfo, typeof(AQ_TABLE_COLUMN_INFO))).Key;
		}
		#region IDisposable Members

		/// <summary>
		/// Fields are nulled after release so a second call skips what was already released.
		/// </summary>
		public void Dispose()
		{
			if (_gutterProvider != null)
				Marshal.ReleaseComObject(_gutterProvider);
			_gutterProvider = null;

			if (_commentsProvider != null)
				Marshal.ReleaseComObject(_commentsProvider);
			_commentsProvider = null;

			if (_gutterSchema != null)
				Marshal.ReleaseComObject(_gutterSchema);
			_gutterSchema = null;

			if (_baseManager != null)
				_baseManager.Release();
			_baseManager = null;
		}

		#endregion
	}
}
