/*
 * Keeps an observable list of the data provider's LineInfo entries for the text lines visible in
 * the editor view, followed by one placeholder entry. The list is rebuilt when the provider raises
 * CollectionChanged and when OnLayoutChanged finds that the visible entries differ. Rebuilding
 * reuses slots in place, so a bound items control sees replace, add and remove notifications
 * rather than a reset.
 */
using Microsoft.VisualStudio.Text.Editor;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace AQtimeGutter
{
    // Gathers all the lines of the data provider that lie within the viewport
    internal class GutterDataProviderAdapter : ObservableCollection<GutterDataProvider.LineInfo>
    {
        private IWpfTextView _wpfTextView;
        private GutterDataProvider _dataProvider;
        private object _formatter;

        public GutterDataProviderAdapter(GutterDataProvider dataProvider,
            IWpfTextView wpfTextView, object formatter)
        {
            _dataProvider = dataProvider;
            _wpfTextView = wpfTextView;
            _formatter = formatter;

            Fill(GetCurrentVisibleLines());

            _dataProvider.CollectionChanged += OnUnderlyingCollectionChanged;
        }

        private GutterDataProvider.LineInfo[] GetCurrentVisibleLines()
        {
            if (_dataProvider.IsEmpty)
            {
                return new GutterDataProvider.LineInfo[0];
            }

            // Indices of the first and last visible lines within TextViewLines.
            int firstVisibleLine = _wpfTextView.TextViewLines.GetIndexOfTextLine(_wpfTextView.TextViewLines.FirstVisibleLine);
            int lastVisibleLine = _wpfTextView.TextViewLines.GetIndexOfTextLine(_wpfTextView.TextViewLines.LastVisibleLine);

            // For example, indices 3 to 7 give 5 entries, and entry i comes from view line i + 3.
            GutterDataProvider.LineInfo[] result = new GutterDataProvider.LineInfo[lastVisibleLine - firstVisibleLine + 1];

            for (int i = 0; i < result.Length; ++i)
            {
                var viewLine = _wpfTextView.TextViewLines[i + firstVisibleLine];
                // Maps the view line to its snapshot line number, which is the key into the data
                // provider.
                var snapshotLine = viewLine.Start.GetContainingLine();
                int lineNo = snapshotLine.LineNumber;
                result[i] = _dataProvider[lineNo];
            }

            return result;
        }

        private void Fill(GutterDataProvider.LineInfo[] value)
        {
            // Overwrites the shared prefix in place. The old last slot held the placeholder, so it
            // is either overwritten or removed. For example, 5 lines plus the placeholder (6
            // items) refilled with 4 lines: slots 0 to 3 are replaced, 5 and 4 removed, then a new
            // placeholder makes 5.
            for (int i = System.Math.Min(value.Length, Count) - 1; i >= 0; --i)
            {
                this[i] = value[i];
            }

            if (value.Length > Count)
            {
                for (int i = Count; i < value.Length; ++i)
                {
                    Add(value[i]);
                }
            }

            if (Count > value.Length)
            {
                // Removes from the end so the indices below i stay valid.
                for (int i = Count - 1; i >= value.Length; --i)
                {
                    RemoveAt(i);
                }
            }

            Add(new GutterDataProvider.LineInfo(null, -1)); // add invalid value to enforce autofit to reassign positions based on ActualHeight which is empty by default
        }

        public void OnLayoutChanged()
        {
            var currentVisibleLines = GetCurrentVisibleLines();
            // Count - 1 leaves out the trailing placeholder added by Fill.
            bool equal = currentVisibleLines.Length == Count - 1;
            if (equal)
            {
                for (int i = 0; i < currentVisibleLines.Length; ++i)
                {
                    // Compares by reference, so new LineInfo objects for the same lines still
                    // trigger a refill.
                    if (!ReferenceEquals(currentVisibleLines[i], this[i]))
                    {
                        equal = false;
                        break;
                    }
                }
            }
            if (!equal)
            {
                Fill(currentVisibleLines);
            }
        }

        private void OnUnderlyingCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Any change in the provider refills the whole visible range.
            Fill(GetCurrentVisibleLines());
        }
    }
}
