using System;
using System.ComponentModel.Design;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Editor;

using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Interop.AQtime;

namespace AQtimeGutter
{
    /// <summary>
    /// This is the class that registers the package with Visual Studio, and handles initialization.
    /// </summary>
    [PackageRegistrationAttribute(UseManagedResourcesOnly = true)]
    [DefaultRegistryRootAttribute("Software\\Microsoft\\VisualStudio\\10.0")]
    [Guid("E2DD9C7D-4B3F-4CC1-A577-EDB84515134E")]
    [ProvideServiceAttribute(typeof(SAQtimeGutterService))]
    public class AQtimeGutterPackage: Microsoft.VisualStudio.Shell.Package
    {
        // Context menu id 593 which is standard AQtime context menu of Delphi/C++ editor gutter
        internal const int menuAQtimeGutterContext = 593;

        // Context menu commands defined in the .vsct file.
        internal const uint cmdAQtimeGutter_ConfigureView = 0x1010;
        internal const uint cmdAQtimeGutter_RevertToDefaultView = 0x1011;
        internal const uint cmdAQtimeGutter_ChooseFields = 0x1012;
        internal const uint cmdAQtimeGutter_CloseView = 0x1013;
        internal const uint cmdAQtimeGutter_FormatColumns = 0x1014;

        // Tools.AQtime command group; defined in "AQtimeVSPackage.vsct"

        /// <summary>
        /// Command ID of "View Sync Report" command.
        /// </summary>
        internal const uint cmdAQtimeGutter_ChangeCurrentDataObject = 0x2002;

        /// <summary>
        /// Command ID of "View Routine Summary" command.
        /// </summary>
        internal const uint cmdAQtimeGutter_ShowRoutineSummary = 0x2003;

        /// <summary>
        /// GUID of the "Tools.AQtime" command group which is defined in the file "AQtimeVSPackage.vsct".
        /// </summary>
        public static readonly Guid guidAQtimeVSGrp = new Guid(0xD80E053F, 0x6A86, 0x4AC0, 0xAE, 0xEF, 0x10, 0x0A,
                                                                0x90, 0xD7, 0xB9, 0x36);
        public static readonly Guid guidAQtimeVSCmdSet = new Guid(0xB323C3F3, 0xB344, 0x4F59, 0xA9, 0x2C,
                                                                0x21, 0x0F, 0x77, 0xDB, 0x96, 0x9A);

        /// <summary>
        /// Initializes a new instance of the AQtimeGutterPackage class.
        /// </summary>
        public AQtimeGutterPackage()
        {
            // Add our service.
            ServiceCreatorCallback callback = new ServiceCreatorCallback(OnCreateService);
            // The service is registered through a callback with promotion set to true. It is
            // created on first request and offered beyond this package.
            IServiceContainer serviceContainer = GetService(typeof(IServiceContainer)) as IServiceContainer;
            serviceContainer.AddService(typeof(SAQtimeGutterService), callback, true);
        }

        private object OnCreateService(IServiceContainer container, Type serviceType)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }
            if (serviceType == typeof(SAQtimeGutterService))
            {
                // A new service object is created for each request that reaches this callback.
                return new AQtimeGutterService(this);
            }

            return null;
        }

        /// <summary>
        /// Makes the protected Package.GetService reachable for the service and controller that
        /// hold this package.
        /// </summary>
        public new object GetService(Type serviceType)
        {
            return base.GetService(serviceType);
        }
    }

    /// <summary>
    /// Implements the methods of the SAQtimeGutterService and IAQtimeGutterService interfaces.
    /// </summary>
    class AQtimeGutterService : IAQtimeGutterService, SAQtimeGutterService
    {
        AQtimeGutterPackage _package;

        public AQtimeGutterService(AQtimeGutterPackage package)
        {
            _package = package;
        }

        #region Local helpers

        /// <summary>
        /// Checks whether the specified object is an instance of the
        /// specified interface type, throws appropriate exceptions.
        /// </summary>
        /// <param name="textView">The object to check.</param>
        /// <param name="argumentName">The name of the argument as it appears in SAQtimeGutterService.SetEditorGutter.</param>
        private IVsTextView CheckTextView(Object textView, string argumentName)
        {
            // A null argument is reported under the caller's parameter name; an object of the
            // wrong type gets a plain ArgumentException.
            if (textView == null)
            {
                throw new ArgumentNullException(argumentName);
            }

            IVsTextView typedTextView = textView as IVsTextView;
            if (typedTextView == null)
            {
                throw new ArgumentException();
            }

            return typedTextView;
        }

        /// <summary>
        /// Checks whether the specified object is an instance of the
        /// specified interface type, throws appropriate exceptions.
        /// </summary>
        /// <param name="codeWindow">The object to check.</param>
        /// <param name="argumentName">The name of the argument as it appears in SAQtimeGutterService.SetEditorGutter.</param>
        private IVsCodeWindow CheckCodeWindow(Object codeWindow, string argumentName)
        {
            if (codeWindow == null)
            {
                throw new ArgumentNullException(argumentName);
            }

            var typedCodeWindow = codeWindow as IVsCodeWindow;
            if (typedCodeWindow == null)
            {
                throw new ArgumentException();
            }

            return typedCodeWindow;
        }

        /// <summary>
        /// Finds the GutterMargin object presented in the editor form with the margin host set to textView.
        /// </summary>
        internal static GutterMargin FindMargin(IVsTextView textView)
        {
            // The editor's WPF host is found through IVsUserData under guidIWpfTextViewHost; a
            // view without IVsUserData gives null.
            var vsUserData = textView as IVsUserData;
            if (vsUserData == null)
                return null;

            object objectHost;
            Guid hostGuid = Microsoft.VisualStudio.Editor.DefGuidList.guidIWpfTextViewHost;
            vsUserData.GetData(ref hostGuid, out objectHost);
            // A view with no WPF host attached has no margin either.
            var host = (IWpfTextViewHost)objectHost;
            if (host == null)
                return null;
            ITextViewMargin margin = host.GetTextViewMargin(GutterMargin.MarginName);
            return margin as GutterMargin;
        }

        #endregion

        #region IAQtimeGutterService Members

        public IaqMEFGutter GetGutter([MarshalAs(UnmanagedType.IUnknown)] Object vsCodeWindow)
        {
            IVsCodeWindow codeWindow = CheckCodeWindow(vsCodeWindow, "vsCodeWindow");
            return GetGutter(codeWindow);
        }

        protected IaqMEFGutter GetGutter(IVsCodeWindow codeWindow)
        {
            IVsTextView textView;
            codeWindow.GetPrimaryView(out textView);

            // A code window without a primary view has no gutter, so the result is null rather
            // than an exception.
            if (textView == null)
                return null;

            GutterMargin margin = FindMargin(textView);
            if (margin == null)
                return null;
            
            return margin.Gutter;
        }

        public IaqMEFGutter CreateGutter([MarshalAs(UnmanagedType.IUnknown)] Object vsCodeWindow,
                [MarshalAs(UnmanagedType.IUnknown)] Object baseManager, Guid viewsKey)
        {
            if (baseManager == null)
            {
                throw new ArgumentNullException("baseManager");
            }
            var aqBaseManager = baseManager as Interop.AQtime.IaqBaseManager;
            if (aqBaseManager == null)
            {
                throw new ArgumentException("baseManager");
            }

            // Wraps the caller's base manager for the length of this call and releases it in
            // finally, even when creation fails.
            var typedBaseManager = new ComPointer<IaqBaseManager>(aqBaseManager);
            try
            {
                IVsCodeWindow codeWindow = CheckCodeWindow(vsCodeWindow, "vsCodeWindow");

                IVsTextView textView;
                codeWindow.GetPrimaryView(out textView);

                // A code window without a primary view, or a view without this margin, has no
                // place for a gutter.
                GutterMargin margin = FindMargin(textView);
                if (margin == null)
                    throw new InvalidOperationException("The code window has no gutter margin.");
                // Only one gutter per margin is allowed.
                if (margin.GutterView != null)
                    throw new InvalidOperationException("Attempt to create a gutter when it already exists.");

                var controller = new EditorGutterController(codeWindow, margin.TextView.TextBuffer, _package,
                    typedBaseManager, viewsKey);
                return controller;
            }
            finally
            {
                typedBaseManager.Release();
            }
        }
        #endregion
    }

    /// <summary>
    /// Creates the profiler's margin on the left of each code document's editor; the service
    /// finds it there by GutterMargin.MarginName.
    /// </summary>
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name(GutterMargin.MarginName)]
    [MarginContainer(PredefinedMarginNames.Left)]
    [ContentType("code")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class GutterMarginProvider : IWpfTextViewMarginProvider
    {
        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost textViewHost, IWpfTextViewMargin containerMargin)
        {
            return new GutterMargin(textViewHost);
        }
    }
}
