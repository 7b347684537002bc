using System.Runtime.InteropServices;

namespace NorroTia.App.Tray;

/// <summary>
/// IAccessible bound late through IDispatch, so only the members read here need declaring.
/// </summary>
[ComImport]
[Guid("618736E0-3C3D-11CF-810C-00AA00389B71")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface IAccessibleDispatch
{
    /// <summary>accChildCount (DISPID_ACC_CHILDCOUNT).</summary>
    [DispId(-5001)]
    int ChildCount { get; }
}
