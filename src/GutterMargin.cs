using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System;
using System.Windows.Input;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;

using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.PlatformUI;

using Microsoft.VisualStudio.Text.Editor;

namespace AQtimeGutter
{
    /// <summary>
    /// A margin that contains profiling information.
    /// </summary>
    internal class GutterMargin: DockPanel, IWpfTextViewMargin
    {
        /// <summary>
        /// Editor hosts look the margin up by this name, as FindMargin does.
        /// </summary>
        public const string MarginName = "AQtimeGutter";
        
        private IWpfTextView _textView;
        private IWpfTextViewHost _textViewHost;
        
        private bool _isDisposed;

        private EditorGutterView _gutterView;

        public GutterMargin(IWpfTextViewHost textViewHost)
        {
            _textViewHost = textViewHost;
            _textView = textViewHost.TextView;

            // Starts 90 pixels wide; the splitter can change the width later.
            this.Width = 90;
            this.ClipToBounds = true;

            // The gutter child is created after this constructor returns,
            // so the splitter is added first and docked on the right edge
            // of this panel; the gutter will fill the remaining space.
            LastChildFill = false;
            // The Thumb is the splitter the user drags to resize the margin.
            var splitter = new Thumb();
            splitter.Width = 6;
            this.Children.Add(splitter);
            splitter.SetValue(DockPanel.DockProperty, Dock.Right);
            splitter.DragDelta += Splitter_DragDelta;
            splitter.Cursor = Cursors.SizeWE;

            // Stays hidden until Visible is set to true.
            this.Visibility = System.Windows.Visibility.Collapsed;
        }

        void Splitter_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The width never drops below 30. When the editor view would fall below 30 pixels, the
            // growth is cut back; for example, if the view is 40 wide and the drag adds 20, the
            // width grows by only 10.
            double newWidth = this.Width + e.HorizontalChange;
            if (newWidth < 30)
                newWidth = 30;
            else if (_textView.VisualElement.ActualWidth - e.HorizontalChange < 30)
            {
                newWidth -= 30 - (_textView.VisualElement.ActualWidth - e.HorizontalChange);
            }

            this.Width = newWidth;
        }

        private void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(MarginName);
            }
        }

        #region IWpfTextViewMargin Members

        public FrameworkElement VisualElement
        {
            // Since this margin is a DockPanel, it is the object which renders
            // the margin.
            get
            {
                ThrowIfDisposed();
                return this;
            }
        }
        #endregion

        #region ITextViewMargin Members

        public double MarginSize
        {
            get
            {
                ThrowIfDisposed();

                // Since this is a vertical margin, its size is its width.
                return this.ActualWidth;
            }
        }

        public bool Enabled
        {
            get
            {
                ThrowIfDisposed();

                // The margin should always be enabled
                return true;
            }
        }

        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            // This margin holds no child margins, so only its own name is answered.
            return marginName == GutterMargin.MarginName ? (ITextViewMargin)this : null;
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                GC.SuppressFinalize(this);
                _isDisposed = true;
            }
        }

        #endregion
        /// <summary>
        /// Reads IsVisible, which is also false when an ancestor is hidden; the setter changes only
        /// this element's Visibility.
        /// </summary>
        public bool Visible
        {
            get { return this.IsVisible; }
            set
            {
                if ((this.Visibility == System.Windows.Visibility.Visible) != value)
                {
                    if (value)
                        this.Visibility = System.Windows.Visibility.Visible;
                    else
                        this.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        public EditorGutterView GutterView
        {
            get { return _gutterView; }
            set
            {
                if (!Object.ReferenceEquals(_gutterView, value))
                {
                    if (value == null)
                    {
                        // Turn off 'last child fill' mode; otherwise the
                        // splitter will occupy the entire margin.
                        LastChildFill = false;

                        // Removing the old view detaches it from this panel; it is not disposed
                        // here.
                        this.Children.Remove(_gutterView);
                        _gutterView = null;
                    }
                    else
                    {
                        // When switching from one view to another, the old one is not removed
                        // here. Callers clear the property to null before setting a new view.
                        _gutterView = value;
                        this.Children.Add(_gutterView);

                        // The gutter is the last child, so it fills the space
                        // left of the splitter.
                        LastChildFill = true;
                    }
                }
            }
        }

        public EditorGutterController Gutter
        {
            // Null while no gutter view is attached.
            get { return _gutterView == null ? null : _gutterView.Gutter; }
        }

        public IWpfTextView TextView { get { return _textView; } }
    }
}
