/*
 * Registers a COM class object under a fixed class id so another process can create a drop target
 * inside this one and hand it a file list in CF_HDROP form. The constructor wraps one DropTarget
 * in a Factory, initializes OLE and registers the factory. Dispose revokes the registration and
 * then uninitializes OLE, in that order. Dropped paths reach the callback passed to the
 * constructor.
 */
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace PdfStudioPro;

/// <summary>Ricezione nativa dei file selezionati in Esplora risorse tramite un drop target COM registrato.</summary>
public sealed class ExplorerSelection : IDisposable
{
    /// <summary>
    /// HRESULTs returned unchanged by the PreserveSig methods below: no such interface, and
    /// aggregation not supported.
    /// </summary>
    private const int NoInterface = unchecked((int)0x80004002);
    private const int NoAggregation = unchecked((int)0x80040110);
    private const int CF_HDROP = 15;
    private const uint DROPEFFECT_COPY = 1;
    private static readonly Guid ClassId = new Guid("04EABAFE-1308-4E9A-AF16-6A70F89A3054");
    /// <summary>
    /// Cookie from CoRegisterClassObject; Dispose needs it to revoke the registration.
    /// </summary>
    private readonly uint registration;
    /// <summary>
    /// Kept in a field so the managed factory stays reachable for as long as COM holds the
    /// registration.
    /// </summary>
    private readonly Factory factory;

    internal ExplorerSelection(Action<string[]> selected)
    {
        factory = new Factory(new DropTarget(selected));
        // OLE must be initialized before registration; a failing HRESULT throws here, before there
        // is anything to undo.
        Marshal.ThrowExceptionForHR(OleInitialize(0));
        try
        {
            // GetIUnknownForObject adds a reference. The finally releases it because registration
            // keeps its own reference.
            var instance = Marshal.GetIUnknownForObject(factory);
            try
            {
                Guid classId = ClassId;
                // Context 4 is local server and flag 1 is multiple use, so this single factory
                // serves every activation until it is revoked.
                Marshal.ThrowExceptionForHR(CoRegisterClassObject(ref classId, instance, 4, 1, out registration));
            }
            finally { Marshal.Release(instance); }
        }
        catch
        {
            // Balances the successful OleInitialize when registration fails, then rethrows.
            OleUninitialize();
            throw;
        }
    }

    public void Dispose()
    {
        CoRevokeClassObject(registration);
        OleUninitialize();
        // Keeps the factory reachable until revocation has finished.
        GC.KeepAlive(factory);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class Factory : IFactory
    {
        private DropTarget target;

        public Factory(DropTarget target) { this.target = target; }

        /// <summary>
        /// Rejects aggregation, then queries the shared DropTarget for the requested interface and
        /// returns that query's HRESULT; every activation gets the same target.
        /// </summary>
        public int CreateInstance(IntPtr outer, ref Guid interfaceId, out IntPtr instance)
        {
            instance = IntPtr.Zero;
            if (outer != IntPtr.Zero) return NoAggregation;
            var unknown = Marshal.GetIUnknownForObject(target);
            try { return Marshal.QueryInterface(unknown, in interfaceId, out instance); }
            finally { Marshal.Release(unknown); }
        }

        /// <summary>
        /// Accepts lock requests and ignores them, returning S_OK.
        /// </summary>
        public int LockServer(int locked) => 0;
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class DropTarget : IDropTarget
    {
        private Action<string[]> selected;

        public DropTarget(Action<string[]> selected) { this.selected = selected; }
        
        /// <summary>
        /// Builds a fresh FORMATETC on each access because QueryGetData and GetData take it by ref:
        /// HDROP content, all indexes (-1), in global memory.
        /// </summary>
        private static FORMATETC DropFormat => new() { cfFormat = (short)CF_HDROP, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL };

        public int DragEnter(IDataObject data, uint keys, DropPoint point, ref uint effect)
        { var probe = DropFormat; effect = data.QueryGetData(ref probe) == 0 ? DROPEFFECT_COPY : 0; return 0; }

        /// <summary>
        /// Sets copy on every move without checking the data again.
        /// </summary>
        public int DragOver(uint keys, DropPoint point, ref uint effect) { effect = DROPEFFECT_COPY; return 0; }

        public int DragLeave() => 0;

        public int Drop(IDataObject data, uint keys, DropPoint point, ref uint effect)
        {
            effect = 0;
            var format = DropFormat;
            try
            {
                // GetData throws a COMException when the format is unavailable; the outer catch
                // turns that into an HRESULT.
                data.GetData(ref format, out STGMEDIUM medium);
                try
                {
                    // Index uint.MaxValue asks DragQueryFile for the number of files rather than a
                    // name.
                    uint count = DragQueryFile(medium.unionmember, uint.MaxValue, null, 0);
                    // An empty list or one above 10,000 is refused as a whole: 10,001 files
                    // returns with no callback and effect none.
                    if (count == 0 || count > 10_000) return 0;
                    var paths = new List<string>();
                    for (uint i = 0; i < count; i++)
                    {
                        // With a null buffer the result is the name length in characters, not
                        // counting the terminator, hence the +1 below.
                        uint length = DragQueryFile(medium.unionmember, i, null, 0);
                        if (length == 0) continue;
                        var buffer = new StringBuilder((int)length + 1);
                        // The capacity includes room for the terminator; a zero result skips that
                        // entry.
                        if (DragQueryFile(medium.unionmember, i, buffer, (uint)buffer.Capacity) > 0)
                            paths.Add(buffer.ToString());
                    }
                    if (paths.Count == 0) return 0;
                    // Runs synchronously inside Drop while the medium is still held; effect
                    // becomes copy only if the callback returns normally.
                    selected(paths.ToArray());
                    effect = DROPEFFECT_COPY;
                    return 0;
                }
                finally { ReleaseStgMedium(ref medium); }
            }
            catch (COMException) { return NoInterface; }
        }
    }

    /// <summary>
    /// OLE and shell entry points; HRESULTs come back as ints for the caller to check.
    /// </summary>
    [DllImport("ole32.dll")] private static extern int OleInitialize(IntPtr reserved);
    [DllImport("ole32.dll")] private static extern void OleUninitialize();
    [DllImport("ole32.dll")] private static extern int CoRegisterClassObject(ref Guid clsid, IntPtr factory, uint context, uint flags, out uint registration);
    [DllImport("ole32.dll")] private static extern int CoRevokeClassObject(uint registration);
    [DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    /// <summary>
    /// Binds the wide-character export so paths arrive as UTF-16.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "DragQueryFileW", CharSet = CharSet.Unicode)] private static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder? path, uint capacity);

    /// <summary>
    /// Screen point passed by value as two 32-bit ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct DropPoint { public int X; public int Y; }
    /// <summary>
    /// Standard IDropTarget IID; PreserveSig keeps the int returns as raw HRESULTs.
    /// </summary>
    [ComVisible(true), Guid("00000122-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDropTarget
    {
        [PreserveSig] int DragEnter(IDataObject data, uint keys, DropPoint point, ref uint effect);
        [PreserveSig] int DragOver(uint keys, DropPoint point, ref uint effect);
        [PreserveSig] int DragLeave();
        [PreserveSig] int Drop(IDataObject data, uint keys, DropPoint point, ref uint effect);
    }

    /// <summary>
    /// Standard IClassFactory IID, with PreserveSig returns like the drop target.
    /// </summary>
    [ComVisible(true), Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFactory
    {
        [PreserveSig] int CreateInstance(IntPtr outer, ref Guid interfaceId, out IntPtr instance);
        [PreserveSig] int LockServer(int locked);
    }
}
