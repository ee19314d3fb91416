using System.Runtime.InteropServices;

// The Office ribbon contract as Excel sees it.
//
// Excel calls a ribbon callback object through IDispatch, resolving each
// callback by member name. These interfaces declare the Office ribbon types
// the callbacks receive.

namespace Rensaren.Driver {
    // IRibbonControl: the argument of every control callback.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
     Guid("000C0395-0000-0000-C000-000000000046")]
    public interface IRibbonControl {
        /// <summary>
        /// The DispId values fix each member's dispatch slot; Office calls by these numbers, so
        /// they must stay as declared.
        /// </summary>
        [DispId(1)] string Id { get; }
        [DispId(2)] object Context { get; }
        [DispId(3)] string Tag { get; }
    }

    // IRibbonExtensibility: implemented by the add-in; Excel asks it for the ribbon XML.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
     Guid("000C0396-0000-0000-C000-000000000046")]
    public interface IRibbonExtensibility {
        /// <summary>
        /// The returned XML names the callbacks Excel then looks up by name on the callback object.
        /// </summary>
        [DispId(1)] string GetCustomUI(string ribbonId);
    }

    // IRibbonUI: the ribbon's own object, handed over in Ribbon_Load, used
    // to re-read the callbacks when ribbon state changes.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
     Guid("000C03A7-0000-0000-C000-000000000046")]
    public interface IRibbonUI {
        /// <summary>
        /// Invalidate re-reads every control's callbacks; InvalidateControl re-reads only the one
        /// whose id is given.
        /// </summary>
        [DispId(1)] void Invalidate();
        [DispId(2)] void InvalidateControl(string controlId);
    }
}
