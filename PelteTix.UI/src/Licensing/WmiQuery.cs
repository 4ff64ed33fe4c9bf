/*
 * Runs a WQL query against the local root\cimv2 WMI namespace over COM and returns the non-empty
 * string values of one property from the result rows. Strings runs Query on a dedicated MTA
 * background thread, waits for it, and rethrows any exception caught there. Query initializes COM,
 * creates the WMI locator, connects, and sets a security blanket on the services and enumerator
 * proxies. It then pulls rows one at a time and reads the property through TryGet. Each wrapper
 * made by Wrap is recorded in ComInteropState, so the finally block can release the wrappers, then
 * the raw pointers, and then undo COM initialization.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;

namespace PelteTix.UI.Licensing;

/// <summary>
/// Minimal, self-contained query of the local WMI repository over COM
/// (<c>root\cimv2</c>, WQL), using source-generated P/Invoke and COM
/// interop instead of the <c>System.Management</c> assembly.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class WmiQuery
{
    /// <summary>
    /// Returns the non-empty string value of <paramref name="property"/> from
    /// every row of <paramref name="wql"/>.
    /// </summary>
    public static List<string> Strings(string wql, string property)
    {
        // Written by the worker thread and read only after Join, which makes those writes visible
        // here.
        List<string>? result = null;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { result = Query(wql, property); }
            catch (Exception e) { error = e; }
        })
        {
            // A background thread does not keep the process from exiting.
            IsBackground = true,
        };
        // The query thread gets its own multithreaded apartment whatever apartment the caller is
        // in.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        thread.Join();
        // A failure inside Query surfaces on the calling thread. When no exception was captured,
        // result was assigned.
        if (error is not null) throw error;
        return result!;
    }

    /// <summary>
    /// Passed by ref into Wrap, so every call adds to the same wrapper list.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    struct ComInteropState
    {
        /// <summary>
        /// One wrapper factory per query. With UniqueInstance, each pointer gets a fresh wrapper.
        /// </summary>
        public StrategyBasedComWrappers comWrappers;

        /// <summary>
        /// Strong references to every wrapper handed out, finally released
        /// when the query completes.
        /// </summary>
        public List<object> wrappers;
    }

    const int WBEM_FLAG_RETURN_IMMEDIATELY = 0x10;
    const int WBEM_FLAG_FORWARD_ONLY = 0x20;
    /// <summary>
    /// Makes Next wait with no timeout for each row.
    /// </summary>
    const int WBEM_INFINITE = -1;

    /// <summary>
    /// The IID matches the Guid attribute on IWbemLocator, so the pointer returned can be wrapped
    /// as that interface.
    /// </summary>
    static readonly Guid CLSID_WbemLocator = new("4590f811-1d3a-11d0-891f-00aa004b2e24");
    static readonly Guid IID_IWbemLocator = new("dc12a687-737f-11cf-884d-00aa004b2e24");

    [LibraryImport("ole32.dll")]
    private static partial int CoInitializeEx(nint reserved, uint coInit);

    [LibraryImport("ole32.dll")]
    private static partial void CoUninitialize();

    [LibraryImport("ole32.dll")]
    private static partial int CoSetProxyBlanket(nint proxy, uint authnSvc, uint authzSvc,
        nint serverPrincName, uint authnLevel, uint impLevel, nint authInfo, uint capabilities);

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid clsid, nint outer, uint clsContext,
        in Guid iid, out nint instance);

    static List<string> Query(string wql, string property)
    {
        // A COINIT value of 0 asks for the multithreaded model. S_FALSE, meaning already
        // initialized, is non-negative and still needs the matching CoUninitialize, while a
        // failure result is negative and needs none.
        bool comInited = CoInitializeEx(0, 0) >= 0;
        var cache = new ComInteropState
        {
            comWrappers = new StrategyBasedComWrappers(),
            wrappers = [],
        };
        nint locatorPtr = 0, servicesPtr = 0, enumPtr = 0;
        try
        {
            // Any failing HRESULT throws here, and the finally block still cleans up whatever was
            // acquired.
            Marshal.ThrowExceptionForHR(CoCreateInstance(in CLSID_WbemLocator, 0, /*CLSCTX_INPROC_SERVER*/ 1, in IID_IWbemLocator, out locatorPtr));
            var locator = Wrap<IWbemLocator>(locatorPtr, ref cache);
            Marshal.ThrowExceptionForHR(locator.ConnectServer(@"root\cimv2", null!, null!, null!, 0, null!, 0, out servicesPtr));
            // The blanket goes on the raw proxy before any call is made through the services
            // wrapper.
            SetProxyBlanket(servicesPtr);
            var services = Wrap<IWbemServices>(servicesPtr, ref cache);
            // RETURN_IMMEDIATELY | FORWARD_ONLY: semisynchronous,
            // forward-only enumeration of the result rows.
            Marshal.ThrowExceptionForHR(services.ExecQuery("WQL", wql,
                WBEM_FLAG_RETURN_IMMEDIATELY | WBEM_FLAG_FORWARD_ONLY, 0, out enumPtr));
            // The enumerator is a separate proxy, so it needs its own blanket.
            SetProxyBlanket(enumPtr);
            var enumerator = Wrap<IEnumWbemClassObject>(enumPtr, ref cache);
            var values = new List<string>();
            while (true)
            {
                // Asks for one object per call. A failure result, or a call that returned no
                // object, ends the loop.
                int hr = enumerator.Next(WBEM_INFINITE, 1, out nint objPtr, out uint returned);
                if (hr < 0 || returned != 1) break;
                try
                {
                    var obj = Wrap<IWbemClassObject>(objPtr, ref cache);
                    // A row lacking the property is skipped, and the finally block still releases
                    // objPtr.
                    if (!TryGet(obj, property, out var value)) continue;
                    // Disposing the variant frees its contents. Values that are not BSTR, such as
                    // VT_NULL, are ignored.
                    using (value)
                        if (value.VarType == VarEnum.VT_BSTR && value.As<string>() is { Length: > 0 } s)
                            values.Add(s);
                }
                finally
                {
                    // Drops the reference that Next handed out for this row.
                    Marshal.Release(objPtr);
                }
            }
            return values;
        }
        finally
        {
            // Cleanup runs in reverse of acquisition, and CoUninitialize comes last so the
            // releases run while COM is still initialized.
            foreach (object w in cache.wrappers)
                ((ComObject)w).FinalRelease();
            if (enumPtr != 0) Marshal.Release(enumPtr);
            if (servicesPtr != 0) Marshal.Release(servicesPtr);
            if (locatorPtr != 0) Marshal.Release(locatorPtr);
            if (comInited) CoUninitialize();
        }
    }

    /// <summary>
    /// Reads a property into a <c>VARIANT</c> owned by this side; the caller
    /// disposes the returned value.
    /// </summary>
    static unsafe bool TryGet(IWbemClassObject row, string name, out ComVariant value)
    {
        ComVariant v = default;
        // Get writes into the local variant through the pointer. The type and flavor outputs are
        // not requested.
        int hr = row.Get(name, 0, &v, 0, 0);
        value = v;
        return hr >= 0;
    }

    static void SetProxyBlanket(nint proxy)
    {
        // RPC_C_AUTHN_WINNT (10), RPC_C_AUTHZ_NONE (0), no server principal
        // name, RPC_C_AUTHN_LEVEL_CALL (3), RPC_C_IMP_LEVEL_IMPERSONATE (3),
        // no auth info, EOAC_NONE (0).
        Marshal.ThrowExceptionForHR(CoSetProxyBlanket(proxy, 10, 0, 0, 3, 3, 0, 0));
    }

    static T Wrap<T>(nint ptr, ref ComInteropState cache) where T : class
    {
        // The wrapper is recorded so Query's finally block can FinalRelease it.
        object wrapper = cache.comWrappers.GetOrCreateObjectForComInstance(ptr, CreateObjectFlags.UniqueInstance);
        cache.wrappers.Add(wrapper);
        return (T)wrapper;
    }

    [GeneratedComInterface]
    [Guid("dc12a687-737f-11cf-884d-00aa004b2e24")]
    internal partial interface IWbemLocator
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT, which callers check with ThrowExceptionForHR.
        /// </summary>
        [PreserveSig]
        int ConnectServer(
            [MarshalAs(UnmanagedType.BStr)] string networkResource,
            [MarshalAs(UnmanagedType.BStr)] string user,
            [MarshalAs(UnmanagedType.BStr)] string password,
            [MarshalAs(UnmanagedType.BStr)] string locale,
            int securityFlags,
            [MarshalAs(UnmanagedType.BStr)] string authority,
            nint context,
            out nint services);
    }

    [GeneratedComInterface]
    [Guid("9556dc99-828c-11cf-a37e-00aa003240c7")]
    internal partial interface IWbemServices
    {
        /// <summary>
        /// These stubs only fill vtable slots in declared order, so ExecQuery falls in its own
        /// slot. The code here never calls them.
        /// </summary>
        [PreserveSig] int OpenNamespace();
        [PreserveSig] int CancelAsyncCall();
        [PreserveSig] int QueryObjectSink();
        [PreserveSig] int GetObject();
        [PreserveSig] int GetObjectAsync();
        [PreserveSig] int PutClass();
        [PreserveSig] int PutClassAsync();
        [PreserveSig] int DeleteClass();
        [PreserveSig] int DeleteClassAsync();
        [PreserveSig] int CreateClassEnum();
        [PreserveSig] int CreateClassEnumAsync();
        [PreserveSig] int PutInstance();
        [PreserveSig] int PutInstanceAsync();
        [PreserveSig] int DeleteInstance();
        [PreserveSig] int DeleteInstanceAsync();
        [PreserveSig] int CreateInstanceEnum();
        [PreserveSig] int CreateInstanceEnumAsync();

        [PreserveSig]
        int ExecQuery(
            [MarshalAs(UnmanagedType.BStr)] string queryLanguage,
            [MarshalAs(UnmanagedType.BStr)] string query,
            int flags,
            nint context,
            out nint enumerator);
    }

    [GeneratedComInterface]
    [Guid("027947e1-d731-11ce-a357-000000000001")]
    internal partial interface IEnumWbemClassObject
    {
        /// <summary>
        /// Occupies the slot ahead of Next.
        /// </summary>
        [PreserveSig] int Reset();

        [PreserveSig]
        int Next(int timeout, uint count, out nint obj, out uint returned);
    }

    [GeneratedComInterface]
    [Guid("dc12a681-737f-11cf-884d-00aa004b2e24")]
    internal partial interface IWbemClassObject
    {
        /// <summary>
        /// Occupies the slot ahead of Get.
        /// </summary>
        [PreserveSig] int GetQualifierSet();

        /// <summary>
        /// The name goes as a wide C string rather than a BSTR.
        /// </summary>
        [PreserveSig]
        unsafe int Get(
            [MarshalAs(UnmanagedType.LPWStr)] string name,
            int flags,
            ComVariant* value,
            nint type,
            nint flavor);
    }
}
