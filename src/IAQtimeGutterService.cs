using System;
using System.Runtime.InteropServices;
using Interop.AQtime;

namespace AQtimeGutter
{
    /// <summary>
    /// The service through which the profiler gets the gutter of a code window.
    /// </summary>
    [ComVisible(true)]
    [Guid("4719BB7D-B117-4DBD-B20D-CA22DC7D9012")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAQtimeGutterService
    {
        /// <summary>
        /// Returns the gutter of the code window, or null when it has none.
        /// </summary>
        IaqMEFGutter GetGutter([MarshalAs(UnmanagedType.IUnknown)] Object vsCodeWindow);

        /// <summary>
        /// Creates the gutter of the code window for the profiler's base manager; the views key
        /// names the options node that keeps the gutter's layout.
        /// </summary>
        IaqMEFGutter CreateGutter([MarshalAs(UnmanagedType.IUnknown)] Object vsCodeWindow,
                [MarshalAs(UnmanagedType.IUnknown)] Object baseManager, Guid viewsKey);
    }

    /// <summary>
    /// The type under which the package offers IAQtimeGutterService.
    /// </summary>
    [ComVisible(true)]
    [Guid("51527B26-D490-45FB-957D-175D038D0EF1")]
    public interface SAQtimeGutterService
    {
    }
}
