/*
 * Manages the gutter margins for the primary and secondary views of one code window over a single
 * text buffer, with one GutterDataProvider shared by both views. The constructor attaches the
 * views that already exist. It then subscribes to text manager events, so views registered later
 * are attached and unregistered ones are detached. Buffer edits become line insertions and
 * removals on the data provider, keeping the gutter rows aligned with the text. Once both view
 * slots are empty, the controller disposes itself. Dispose notifies and releases the registered
 * listeners and releases the COM references the controller holds.
 */
namespace AQtimeGutter
{
  using Interop.AQtime;
  using Microsoft.VisualStudio.Text;
  using Microsoft.VisualStudio.TextManager.Interop;
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  using System.Windows;

  class EditorGutterController : IaqMEFGutter, IDisposable, IVsTextManagerEvents, IaqEditorGutterController
  {
    /// <summary>
    /// The views sit in a fixed two-slot array indexed by cPrimaryView and cSecondaryView; an empty
    /// slot is null.
    /// </summary>
    private const int cViewCount = 2;
    private const int cPrimaryView = 0;
    private const int cSecondaryView = 1;

    private ComPointer<IaqBaseManager> _baseManager;
    private IVsCodeWindow _codeWindow;
    private ITextBuffer _textBuffer;
    private AQtimeGutterPackage _package;
    private EditorGutterView[] _views;
    /// <summary>
    /// The cookie from RegisterEvent is an index into this list. Entries are set to null rather
    /// than removed, so earlier cookies keep pointing at their own slots.
    /// </summary>
    private List<IaqEditorGutterControllerEvents> _eventListeners = new List<IaqEditorGutterControllerEvents>();
    /// <summary>
    /// Zero means the controller is not advised; Dispose checks it before calling Unadvise.
    /// </summary>
    private int _textManagerEventsCookie;
    private bool _disposed;
    private GutterDataProvider _dataProvider;
    private Guid _viewsKey;
    private ComPointer<IaqOptionsNode> _viewOptions;

    public GutterDataProvider DataProvider => _dataProvider;

    public EditorGutterController(IVsCodeWindow codeWindow, ITextBuffer textBuffer, AQtimeGutterPackage package, ComPointer<IaqBaseManager> baseManager, Guid viewsKey)
    {
      _package = package;
      _codeWindow = codeWindow;
      _textBuffer = textBuffer;
      _baseManager = baseManager;
      // This reference is balanced by the Release call in Dispose.
      _baseManager.AddRef();
      _viewsKey = viewsKey;
      _dataProvider = new GutterDataProvider(baseManager);
      _views = new EditorGutterView[cViewCount];

      // primary view
      IVsTextView textView;
      codeWindow.GetPrimaryView(out textView);
      if (textView != null)
      {
        InitView(cPrimaryView, textView);
      }

      // secondary view
      codeWindow.GetSecondaryView(out textView);
      if (textView != null)
      {
        InitView(cSecondaryView, textView);
      }

      // Listen to Text Manager events (will be used to detect view creation)
      var textManager = _package.GetService(typeof(SVsTextManager)) as IVsTextManager;
      var textManagerConnectionPointContainer = textManager as IConnectionPointContainer;
      IConnectionPoint textManagerConnectionPoint;
      var IID_IVsTextManagerEvents = typeof(IVsTextManagerEvents).GUID;
      textManagerConnectionPointContainer.FindConnectionPoint(ref IID_IVsTextManagerEvents, out textManagerConnectionPoint);
      // The cookie is kept so Dispose can find the same connection point and call Unadvise on it.
      textManagerConnectionPoint.Advise(this, out _textManagerEventsCookie);

      // Unsubscribed in Dispose so the buffer no longer calls into a disposed controller.
      textBuffer.Changed += OnTextBufferChanged;
    }

    public void Dispose()
    {
      // Dispose can be reached more than once, for example from CloseView on the last view and
      // again through Terminate. The flag makes every call after the first a no-op.
      if (_disposed)
      {
        return;
      }

      _disposed = true;

      // OnFinalize runs on a copy because a handler may call UnregisterEvent, which writes into
      // _eventListeners; changing the list while enumerating it would throw.
      var listeners = new IaqEditorGutterControllerEvents[_eventListeners.Count];
      _eventListeners.CopyTo(listeners);
      foreach (var eventHandler in listeners)
      {
        if (eventHandler != null)
        {
          eventHandler.OnFinalize();
        }
      }

      // Clear all event listeners (this impacts COM ref-counting)
      for (int i = 0; i < _eventListeners.Count; i++)
      {
        var listener = _eventListeners[i];
        if (listener != null)
        {
          Marshal.ReleaseComObject(listener);
          _eventListeners[i] = null;
        }
      }

      // DoneView nulls the array slot during the loop. This is allowed for arrays, unlike lists.
      foreach (var view in _views)
      {
        if (view != null)
        {
          DoneView(view);
        }
      }

      if (_textManagerEventsCookie != 0)
      {
        var textManager = _package.GetService(typeof(SVsTextManager)) as IVsTextManager;
        var textManagerConnectionPointContainer = textManager as IConnectionPointContainer;
        IConnectionPoint textManagerConnectionPoint;
        var IID_IVsTextManagerEvents = typeof(IVsTextManagerEvents).GUID;
        textManagerConnectionPointContainer.FindConnectionPoint(ref IID_IVsTextManagerEvents, out textManagerConnectionPoint);
        textManagerConnectionPoint.Unadvise(_textManagerEventsCookie);
        _textManagerEventsCookie = 0;
      }

      if (_textBuffer != null)
      {
        _textBuffer.Changed -= OnTextBufferChanged;
        _textBuffer = null;
      }

      if (_dataProvider != null)
      {
        _dataProvider.Dispose();
        _dataProvider = null;
      }

      if (_viewOptions != null)
      {
        _viewOptions.Release();
        _viewOptions = null;
      }

      if (_baseManager != null)
      {
        _baseManager.Release();
        _baseManager = null;
      }
    }

    private void InitView(int index, IVsTextView textView)
    {
      // The margin and the view are linked both ways: the margin gets GutterView and the view
      // keeps GutterMargin. DoneView undoes both links.
      var gutterMargin = AQtimeGutterService.FindMargin(textView);
      var view = new EditorGutterView(gutterMargin, textView, this, _package, _baseManager);
      gutterMargin.GutterView = view;
      _views[index] = view;

      // The margin stays hidden while the provider has no data to show.
      gutterMargin.Visible = !_dataProvider.IsEmpty;
    }

    /// <summary>
    /// The margin is hidden and unlinked before the view is disposed, so it never keeps a reference
    /// to a disposed view.
    /// </summary>
    private void DoneView(int index)
    {
      var view = _views[index];
      var gutterMargin = view.GutterMargin;
      gutterMargin.Visible = false;
      gutterMargin.GutterView = null;
      _views[index] = null;
      view.Dispose();
    }

    /// <summary>
    /// The view is matched by reference. A view not found in either slot is ignored.
    /// </summary>
    private void DoneView(EditorGutterView view)
    {
      for (int i = 0; i < _views.Length; i++)
      {
        if (object.ReferenceEquals(view, _views[i]))
        {
          DoneView(i);
          break;
        }
      }
    }

    public void SetProviders(IaqSourceFileProvider gutterProvider, IaqSourceFileProvider commentsProvider, bool updateSchema)
    {
      // The current line count lets the provider size its per-line data to the buffer as it is
      // now.
      var lineCount = _textBuffer.CurrentSnapshot.LineCount;
      _dataProvider.SetDataProviders(gutterProvider, commentsProvider, lineCount);
      foreach (var v in _views)
      {
        if (v != null)
        {
          v.OnDataProviderChanged(updateSchema);
          v.GutterMargin.Visible = !_dataProvider.IsEmpty;
        }
      }
    }

    public void CloseView(EditorGutterView view)
    {
      DoneView(view);

      // Only after this view is removed are the slots checked; the controller disposes itself only
      // if both are empty.
      bool noViewsRemaining = true;
      foreach (var v in _views)
      {
        if (v != null)
        {
          noViewsRemaining = false;
        }
      }

      if (noViewsRemaining)
      {
        Dispose();
      }
    }

    void OnTextBufferChanged(object sender, TextContentChangedEventArgs e)
    {
      foreach (var c in e.Changes)
      {
        int start = e.Before.GetLineNumberFromPosition(c.OldPosition);
        // These are counts of line breaks spanned by the old and new ranges, not character counts.
        int removed = e.Before.GetLineNumberFromPosition(c.OldEnd) - start;
        int added = e.After.GetLineNumberFromPosition(c.NewEnd) - e.After.GetLineNumberFromPosition(c.NewPosition);
        int oldLineStart = e.Before.GetLineFromLineNumber(start).Start.Position;
        // This is the text from the start of the changed line up to the change point; blank or
        // whitespace-only text counts as a change at the line start.
        var beforeStr = e.Before.GetText(oldLineStart, c.OldPosition - oldLineStart);
        bool lineWasBlank = string.IsNullOrEmpty(beforeStr) || string.IsNullOrEmpty(beforeStr.Trim());
        if (lineWasBlank)
        {
          if (removed > 0)
          {
            _dataProvider.RemoveLines(start, removed);
          }
          if (added > 0)
          {
            _dataProvider.InsertLines(start, added);
          }
        }
        else
        {
          if (removed > 0)
          {
            _dataProvider.RemoveLines(start + 1, removed);
          }
          if (added > 0)
          {
            _dataProvider.InsertLines(start + 1, added);
          }
        }
      }
    }

    public ComPointer<IaqOptionsNode> ViewOptions
    {
      get
      {
        if (_viewOptions == null)
        {
          // The views manager is wrapped only long enough to look up the options by _viewsKey and
          // is released right after.
          var viewMgr = new ComPointer<IaqViews>(_baseManager.Intf.get_Managers(typeof(IaqViews).GUID) as IaqViews);
          IaqOptionsNode viewOptions = viewMgr.Intf.GetOptionsByKey(_viewsKey);
          _viewOptions = new ComPointer<IaqOptionsNode>(viewOptions);
          viewMgr.Release();
        }
        // Each get adds a reference, so the caller owns one and must release it. The cached
        // reference itself is released in Dispose.
        _viewOptions.AddRef();
        return _viewOptions;
      }
    }

    void IVsTextManagerEvents.OnRegisterMarkerType(int iMarkerType)
    {
      // nothing to do
    }

    /// <summary>
    /// This fires for every view the text manager registers. A view is attached only if it is this
    /// code window's primary or secondary view.
    /// </summary>
    void IVsTextManagerEvents.OnRegisterView(IVsTextView pView)
    {
      IVsTextView pv;
      _codeWindow.GetPrimaryView(out pv);
      IVsTextView sv;
      _codeWindow.GetSecondaryView(out sv);
      if (pView == pv)
      {
        InitView(cPrimaryView, pView);
      }
      if (pView == sv)
      {
        InitView(cSecondaryView, pView);
      }
    }

    /// <summary>
    /// Views that belong to other windows match no slot and are ignored.
    /// </summary>
    void IVsTextManagerEvents.OnUnregisterView(IVsTextView pView)
    {
      EditorGutterView foundView = null;
      foreach (var view in _views)
      {
        if ((view != null) && (view.VsTextView == pView))
        {
          foundView = view;
          break;
        }
      }
      if (foundView != null)
      {
        CloseView(foundView);
      }
    }

    void IVsTextManagerEvents.OnUserPreferencesChanged(VIEWPREFERENCES[] pViewPrefs, FRAMEPREFERENCES[] pFramePrefs, LANGPREFERENCES[] pLangPrefs, FONTCOLORPREFERENCES[] pColorPrefs)
    {
    }

    void IaqEditorGutterController.LoadView()
    {
      foreach (var view in _views)
      {
        if (view != null)
        {
          // Passing true makes each view refresh its schema as well as its data.
          view.OnDataProviderChanged(true);
        }
      }
    }

    void IaqEditorGutterController.RegisterEvent(IaqEditorGutterControllerEvents pHandler, out uint dwCookie)
    {
      // The cookie is the index the handler takes once appended.
      dwCookie = (uint)_eventListeners.Count;
      _eventListeners.Add(pHandler);
    }

    bool IaqEditorGutterController.SaveView()
    {
      // No view state is saved; the call always reports success.
      return true;
    }

    void IaqEditorGutterController.Terminate()
    {
      Dispose();
    }

    void IaqEditorGutterController.UnregisterEvent(uint dwCookie)
    {
      // The cookie is used directly as a list index; the slot is released and nulled, so Dispose
      // skips it later.
      int cookieAsInt = (int)dwCookie;
      Marshal.ReleaseComObject(_eventListeners[cookieAsInt]);
      _eventListeners[cookieAsInt] = null;
    }

    void IaqEditorGutterController.UpdateProviders(IaqSourceFileProvider GutterProvider, IaqSourceFileProvider CommentsProvider, bool fUpdateSchema)
    {
      SetProviders(GutterProvider, CommentsProvider, fUpdateSchema);
    }
  }
}
