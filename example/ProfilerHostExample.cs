using System;
using Interop.AQtime;

namespace AQtimeGutter
{
    /// <summary>
    /// An example of the profiler's part: what it does with the extension, through the
    /// extension's public surface only.
    /// </summary>
    public static class ProfilerHostExample
    {
        /// <summary>
        /// Shows the line and routine results in the gutter of the code window, creating the
        /// gutter when the window has none, and returns the gutter.
        /// </summary>
        /// <param name="serviceProvider">Visual Studio's service provider.</param>
        /// <param name="vsCodeWindow">The editor's IVsCodeWindow.</param>
        /// <param name="baseManager">The profiler's manager of managers.</param>
        /// <param name="viewsKey">The key of the options node that keeps the gutter's layout.</param>
        public static IaqEditorGutterController ShowResults(IServiceProvider serviceProvider, object vsCodeWindow,
            IaqBaseManager baseManager, Guid viewsKey, IaqSourceFileProvider lineProvider, IaqSourceFileProvider routineProvider)
        {
            var service = (IAQtimeGutterService)serviceProvider.GetService(typeof(SAQtimeGutterService));
            IaqMEFGutter gutter = service.GetGutter(vsCodeWindow) ?? service.CreateGutter(vsCodeWindow, baseManager, viewsKey);
            var controller = (IaqEditorGutterController)gutter;
            controller.UpdateProviders(lineProvider, routineProvider, true);
            return controller;
        }

        /// <summary>
        /// Removes the gutter when the profiler is done with it.
        /// </summary>
        public static void Close(IaqEditorGutterController controller)
        {
            controller.Terminate();
        }
    }
}
