using System;
using System.Runtime.InteropServices;

namespace AQtimeGutter
{
    /// <remarks>
    /// This class is needed because we work with Delphi objects through marshaling
    /// interfaces. Each interface received from the Delphi side has an initial reference
    /// count of 1. To maintain the Delphi objects from being freed earlier than expected
    /// (because no refences exist while they still needed) we are to maintain the
    /// reference ourselves. And this class does that by maintaining the reference
    /// to the interface from the call to interface's constructor up to the call to
    /// interface's destructor.
    /// </remarks>
    internal class ComPointer<T> where T: class
    {
        /// <summary>
        /// This reference count belongs to the wrapper; it is separate from the COM object's own
        /// count.
        /// </summary>
        private T _ptr;
        private int _refCount;

        /// <summary>
        /// Initializes a new instance of the ComPointer with the specified
        /// interface pointer.
        /// </summary>
        /// <remarks>
        /// Typically, received interfaces have the reference count of at least 1,
        /// and if so, no extra call to Intf.AddRef() shall be performed.
        /// </remarks>
        public ComPointer(T ptr)
        {
            _ptr = ptr;
            // The wrapper starts owning one reference, so a single Release balances the
            // constructor.
            _refCount = 1;
        }

        /// <summary>
        /// Calls IUnknown.AddRef for the underlying COM interface, and return the updated
        /// reference count.
        /// </summary>
        /// <returns>The updated reference count.</returns>
        public int AddRef()
        {
            if (_refCount == 0)
            {
                // This shouldn't happen normally due to the allocation discipline of the ComPointer.
                throw new InvalidOperationException(GutterMessages.InterfaceReleasedException);
            }
            // Counts the reference here only; the COM object itself is not AddRef'd by this call.
            ++_refCount;
            return _refCount;
        }

        /// <summary>
        /// Calls IUnknown.Release for the underlying COM interface, and return the updated
        /// reference count.
        /// </summary>
        /// <returns>The updated reference count.</returns>
        public int Release()
        {
            if (_refCount == 0)
            {
                // This shouldn't happen normally due to the allocation discipline of the ComPointer.
                throw new InvalidOperationException(GutterMessages.InterfaceReleasedException);
            }

            // Reaching zero releases the runtime wrapper once and clears the pointer, so Intf
            // returns null afterwards.
            --_refCount;
            if (_refCount == 0)
            {
                Marshal.ReleaseComObject(_ptr);
                _ptr = null;
            }
            return _refCount;
        }

        /// <summary>
        /// Returns an interface maintained by this smart pointer.
        /// </summary>
        /// <remarks>
        /// Intf is defined as read-only because the executable code shall
        /// not replace it with another interface. But the called methods may
        /// change the interface.
        /// </remarks>
        public T Intf { get { return _ptr; } }
    }
}
