/*
 * Bridges a native client library through P/Invoke and starts the desktop client or one of its
 * machine-readable check modes. Native declares fixed-layout structs that mirror the library's
 * buffers. Its wrappers pin managed arrays and out parameters, call the exports, and turn the
 * fixed byte fields into strings or anonymous objects ready for JSON. Main picks a mode from
 * exactly two arguments: release info, update smoke or native smoke write one JSON file to args[1]
 * and return. Any other input starts a single windowed instance that shares one Gateway.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;

namespace NextGen.Windows;

internal static class Native
{
    const string Library = "sdwan-client-bridge";

    /// <summary>
    /// The four size exports report the native sizes of the shared structs, which CheckAbi compares
    /// with the managed layouts below.
    /// </summary>
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl)] unsafe static extern nuint sdwan_desktop_status_size();
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl)] unsafe static extern nuint sdwan_desktop_catalog_size();
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl)] unsafe static extern nuint sdwan_desktop_profile_size();
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl)] unsafe static extern nuint sdwan_desktop_update_size();
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl)] unsafe static extern uint sdwan_desktop_release_build();
    [DllImport(Library,CallingConvention=CallingConvention.Cdecl)] unsafe static extern byte* sdwan_desktop_release_version();
    [DllImport(Library,EntryPoint="sdwan_desktop_get_status",CallingConvention=CallingConvention.Cdecl)] unsafe static extern int GetStatus(Status*view,uint*error);
    [DllImport(Library,EntryPoint="sdwan_desktop_disconnect",CallingConvention=CallingConvention.Cdecl)] unsafe static extern int Disconnect(Status*view,uint*error);
    [DllImport(Library,EntryPoint="sdwan_desktop_login_profile",CallingConvention=CallingConvention.Cdecl)] unsafe static extern int LoginProfile([MarshalAs(UnmanagedType.LPUTF8Str)]string host,ushort port,[MarshalAs(UnmanagedType.LPUTF8Str)]string caPath,[MarshalAs(UnmanagedType.LPUTF8Str)]string username,byte*password,uint passwordSize,Catalog*catalog,Profile*profile,uint*httpStatus);
    [DllImport(Library,EntryPoint="sdwan_desktop_connect",CallingConvention=CallingConvention.Cdecl)] unsafe static extern int Connect([MarshalAs(UnmanagedType.LPUTF8Str)]string host,ushort port,byte*platform,[MarshalAs(UnmanagedType.LPUTF8Str)]string tenant,[MarshalAs(UnmanagedType.LPUTF8Str)]string network,[MarshalAs(UnmanagedType.LPUTF8Str)]string pop,[MarshalAs(UnmanagedType.LPUTF8Str)]string username,byte*password,uint passwordSize,[MarshalAs(UnmanagedType.LPUTF8Str)]string deviceName,uint mode,uint killSwitch,Status*view,uint*error);
    [DllImport(Library,EntryPoint="sdwan_desktop_diagnostics",CallingConvention=CallingConvention.Cdecl)] unsafe static extern int Diagnostics(int clear,byte*json,uint capacity,uint*error);
    [DllImport(Library,EntryPoint="sdwan_desktop_check_update",CallingConvention=CallingConvention.Cdecl)] unsafe static extern int CheckUpdate(Update*update);
    [DllImport(Library,EntryPoint="sdwan_desktop_launch_update",CallingConvention=CallingConvention.Cdecl)] unsafe static extern int LaunchUpdate(Update*update);
    [DllImport("kernel32.dll")] internal static extern ulong GetTickCount64();
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] internal static extern bool SetDllDirectory(string path);
    internal static uint ReleaseBuild => sdwan_desktop_release_build();
    /// <summary>
    /// Reads a NUL-terminated UTF-8 string of at most 31 bytes from the library; an empty string or
    /// no terminator within 32 bytes is rejected.
    /// </summary>
    internal static unsafe string ReleaseVersion
    {
        get
        {
            var value=sdwan_desktop_release_version();
            if(value==null) throw new InvalidOperationException("客户端版本信息无效，请重新安装。");
            int length=0;
            while(length<32 && value[length]!=0) length++;
            if(length==0 || length==32) throw new InvalidOperationException("客户端版本信息无效，请重新安装。");
            return Encoding.UTF8.GetString(new ReadOnlySpan<byte>(value,length));
        }
    }

    /// <summary>
    /// Guards every call that hands a managed array plus a count to native code: a null array
    /// throws, and a count larger than the array throws, so the library is never told to use more
    /// bytes than are pinned.
    /// </summary>
    static void CheckBuffer(byte[] buffer,uint count,string name)
    {
        ArgumentNullException.ThrowIfNull(buffer,name);
        if(count>(uint)buffer.Length) throw new ArgumentOutOfRangeException(name,"Buffer length exceeds its capacity.");
    }

    /// <summary>
    /// Out values are set to default before pinning because C# requires out parameters to be
    /// assigned; the pinned addresses then let the library fill them in place.
    /// </summary>
    internal static unsafe int sdwan_desktop_get_status(out Status view,out uint error){view=default;error=0;fixed(Status*pv=&view)fixed(uint*pe=&error)return GetStatus(pv,pe);}
    internal static unsafe int sdwan_desktop_disconnect(out Status view,out uint error){view=default;error=0;fixed(Status*pv=&view)fixed(uint*pe=&error)return Disconnect(pv,pe);}
    internal static unsafe int sdwan_desktop_login_profile(string host,ushort port,string caPath,string username,byte[] password,uint passwordSize,out Catalog catalog,out Profile profile,out uint httpStatus)
    {
        catalog=default;profile=default;httpStatus=0;CheckBuffer(password,passwordSize,nameof(password));
        fixed(byte*pw=password)fixed(Catalog*pc=&catalog)fixed(Profile*pp=&profile)fixed(uint*ph=&httpStatus)
            return LoginProfile(host,port,caPath,username,pw,passwordSize,pc,pp,ph);
    }
    /// <summary>
    /// The platform identity must be exactly 16 bytes, matching Catalog.PlatformId, before the
    /// array is pinned and passed as a raw pointer.
    /// </summary>
    internal static unsafe int sdwan_desktop_connect(string host,ushort port,byte[] platform,string tenant,string network,string pop,string username,byte[] password,uint passwordSize,string deviceName,uint mode,uint killSwitch,out Status view,out uint error)
    {
        view=default;error=0;ArgumentNullException.ThrowIfNull(platform,nameof(platform));
        if(platform.Length!=16) throw new ArgumentException("Platform identity must contain 16 bytes.",nameof(platform));
        CheckBuffer(password,passwordSize,nameof(password));
        fixed(byte*pp=platform,pw=password)fixed(Status*pv=&view)fixed(uint*pe=&error)
            return Connect(host,port,pp,tenant,network,pop,username,pw,passwordSize,deviceName,mode,killSwitch,pv,pe);
    }
    internal static unsafe int sdwan_desktop_diagnostics(int clear,byte[] json,uint capacity,out uint error)
    {
        error=0;CheckBuffer(json,capacity,nameof(json));
        fixed(byte*pj=json)fixed(uint*pe=&error)return Diagnostics(clear,pj,capacity,pe);
    }
    internal static unsafe int sdwan_desktop_check_update(out Update update)
    {
        update=default;fixed(Update*pu=&update)return CheckUpdate(pu);
    }
    /// <summary>
    /// An in parameter cannot have its address taken without pinning, so the struct is copied to a
    /// stack local and that local's address is passed.
    /// </summary>
    internal static unsafe int sdwan_desktop_launch_update(in Update update)
    {
        var copy=update;return LaunchUpdate(&copy);
    }

    /// <summary>
    /// Entry has no size export, so its expected size is fixed here: fields of 16+37+37+513+16 =
    /// 619 bytes plus four ints make 635, padded to 636 for int alignment. This should run before
    /// any struct is exchanged.
    /// </summary>
    internal static unsafe void CheckAbi()
    {
        if((nint)sdwan_desktop_status_size()!=sizeof(Status) || (nint)sdwan_desktop_catalog_size()!=sizeof(Catalog) ||
            (nint)sdwan_desktop_profile_size()!=sizeof(Profile) ||
            (nint)sdwan_desktop_update_size()!=sizeof(Update) ||
            sizeof(Entry)!=636) throw new InvalidOperationException("客户端组件版本不一致，请重新安装。");
    }

    /// <summary>
    /// Decodes bytes up to the first NUL or up to capacity, whichever comes first, so a field that
    /// fills its whole buffer with no terminator is still read safely. Callers pass each field's
    /// declared length.
    /// </summary>
    internal static unsafe string Text(byte*value,int capacity)
    {
        int n=0; while(n<capacity&&value[n]!=0)n++; return Encoding.UTF8.GetString(new ReadOnlySpan<byte>(value,n));
    }

    /// <summary>
    /// Projects the status into camelCase JSON-ready fields. The capacities passed to Text match
    /// the PopId, RemoteError and NetworkSummary buffer sizes. currentTick is milliseconds since
    /// system start, read when the projection is built.
    /// </summary>
    internal static unsafe object StatusJson(Status view)=>new{
        state=view.State,connectivityState=view.ConnectivityState,
        failoverCount=view.FailoverCount,endpointIndex=view.EndpointIndex,
        dnsProbeFailures=view.DnsProbeFailures,
        internetProbeFailures=view.InternetProbeFailures,
        connectivityError=view.ConnectivityError,
        lastStateChangeMs=view.LastStateChangeMs,
        connectivityChecks=view.ConnectivityChecks,
        outboundBytes=view.OutboundBytes,inboundBytes=view.InboundBytes,
        startupStatus=view.StartupStatus,activationStatus=view.ActivationStatus,
        runtimeStatus=view.RuntimeStatus,platformError=view.PlatformError,popId=Text(view.PopId,37),
        remoteError=Text(view.RemoteError,64),networkSummary=Text(view.NetworkSummary,8192),
        currentTick=GetTickCount64()};
    /// <summary>
    /// The catalog's entries area holds 81408 bytes, exactly 128 entries of 636 bytes, so a Count
    /// above 128 is refused before the area is read as an Entry array.
    /// </summary>
    internal static unsafe (byte[] platform,object[] entries,ConnectionProfile profile)Parse(Catalog*catalog,Profile profile)
    {
        if(catalog->Count>128)throw new InvalidOperationException("平台配置超出客户端容量。");
        var platform=new ReadOnlySpan<byte>(catalog->PlatformId,16).ToArray();
        var entries=new object[(int)catalog->Count];
        var sequence=(Entry*)catalog->Entries;
        for(int i=0;i<entries.Length;i++){
            var raw=sequence[i];
            // The native int flags map to booleans by testing for non-zero.
            entries[i]=new{kind=Text(raw.Kind,16),id=Text(raw.Id,37),
                parentId=Text(raw.ParentId,37),name=Text(raw.Name,513),
                purpose=Text(raw.Purpose,16),smart=raw.Smart!=0,global=raw.Global!=0,networkOnly=raw.NetworkOnly!=0,
                online=raw.Online!=0};
        }
        var selectedProfile=new ConnectionProfile(Text(profile.ControllerHost,254),profile.ControllerPort,
            Text(profile.ProjectId,37),Text(profile.TenantId,37),Text(profile.VirtualNetworkId,37));
        return(platform,entries,selectedProfile);
    }
    internal static unsafe string Version(Update update)=>Text(update.Version,32);
    /// <summary>
    /// Formats the 16 bytes as 32 lowercase hex digits grouped 8-4-4-4-12 in plain byte order, so
    /// it differs from Guid's byte-array constructor, which reorders the first three groups. Fewer
    /// than 16 bytes makes the range slices throw.
    /// </summary>
    internal static string PlatformId(byte[] bytes)
    {
        var hex=Convert.ToHexString(bytes).ToLowerInvariant();
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>
    /// The field order and sizes of these structs must match the native layout exactly; CheckAbi
    /// detects a size mismatch but not reordered fields.
    /// </summary>
    internal unsafe struct Catalog
    {
        public fixed byte PlatformId[16];
        public nuint Count;
        public fixed byte Entries[81408];
    }
    internal unsafe struct Entry
    {
        public fixed byte Kind[16],Id[37],ParentId[37],Name[513],Purpose[16];
        public int Smart,Global,NetworkOnly,Online;
    }
    internal unsafe struct Profile
    {
        public fixed byte ControllerHost[254];
        public ushort ControllerPort;
        public fixed byte ProjectId[37],TenantId[37],VirtualNetworkId[37];
    }
    internal unsafe struct Status
    {
        public int OperationStatus;public uint State,ConnectivityState,FailoverCount,EndpointIndex,DnsProbeFailures,InternetProbeFailures,ConnectivityError;
        public ulong LastStateChangeMs,ConnectivityChecks,OutboundBytes,InboundBytes;public int StartupStatus,ActivationStatus,RuntimeStatus;
        public uint PlatformError;public fixed byte PopId[37],RemoteError[64],NetworkSummary[8192];
    }
    internal unsafe struct Update
    {
        public uint Build;public fixed byte Version[32],Url[1024];public ulong Size;public fixed byte Sha256[32];
    }
}
/// <summary>
/// Holds the connection details decoded from a native Profile by Parse.
/// </summary>
record ConnectionProfile(string ControllerHost,ushort ControllerPort,string ProjectId,string TenantId,string VirtualNetworkId);


static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Adds the application folder to the DLL search path before the first call into the native
        // library, so the library is resolved next to the executable.
        Native.SetDllDirectory(AppContext.BaseDirectory);
        // Computed outside the try so the catch knows whether to report a failure as a JSON file
        // or a message box.
        bool machineSmoke=args.Length==2 && (args[0]=="--native-smoke" || args[0]=="--update-smoke" || args[0]=="--release-info");
        try
        {
            if(args.Length==2 && args[0]=="--release-info")
            {
                // Fails fast with an install error if the managed struct sizes disagree with the
                // native library.
                Native.CheckAbi();
                var assembly=Assembly.GetExecutingAssembly();
                var processVersion=Environment.ProcessPath is string processPath?
                    FileVersionInfo.GetVersionInfo(processPath).ProductVersion:null;
                File.WriteAllText(args[1],JsonSerializer.Serialize(new{
                    state="ok",build=Native.ReleaseBuild,version=Native.ReleaseVersion,
                    assemblyVersion=assembly.GetName().Version?.ToString(),productVersion=processVersion},Gateway.JsonOptions));
                return;
            }
            if(args.Length==2 && args[0]=="--update-smoke")
            {
                using var smokeGateway=new Gateway();
                var smokeEmpty=JsonSerializer.SerializeToElement(new{});
                // The asynchronous gateway calls are blocked on synchronously because this mode
                // only writes one result file and exits.
                var environment=smokeGateway.Invoke("getEnvironment",smokeEmpty).GetAwaiter().GetResult();
                object updateStatus=smokeGateway.Invoke("update",smokeEmpty).GetAwaiter().GetResult();
                File.WriteAllText(args[1],JsonSerializer.Serialize(new{state="ok",environment,build=Native.ReleaseBuild,
                    version=Native.ReleaseVersion,update=updateStatus},Gateway.JsonOptions));
                return;
            }
            if(args.Length==2 && args[0]=="--native-smoke")
            {
                using var nativeGateway=new Gateway();
                var empty=JsonSerializer.SerializeToElement(new{});
                var environment=nativeGateway.Invoke("getEnvironment",empty).GetAwaiter().GetResult();
                var status=nativeGateway.Invoke("status",empty).GetAwaiter().GetResult();
                File.WriteAllText(args[1],JsonSerializer.Serialize(new{state="ok",environment,currentStatus=status,
                    build=Native.ReleaseBuild,version=Native.ReleaseVersion,
                    resources=Assembly.GetExecutingAssembly().GetManifestResourceNames()},Gateway.JsonOptions));
                return;
            }
            // The mutex is requested with initial ownership; when it already exists another
            // instance holds it, and this one returns without showing anything.
            using var instance=new Mutex(true,"Local\\ZaldaraNextGen.WebClient",out bool created);
            if(!created)return;
            using var gateway=new Gateway();
            // A --capture-login argument passes its value to the form; in every other case the
            // form gets null.
            Application.Run(new ClientForm(gateway,args.Length==2 && args[0]=="--capture-login"?args[1]:null));
        }
        catch(Exception exception)
        {
            if(machineSmoke)
            {
                // In the machine modes a failure writes an error object to the requested path and
                // sets exit code 1, so a calling script can detect it without a dialog.
                File.WriteAllText(args[1],JsonSerializer.Serialize(new{error=exception.Message}));
                Environment.ExitCode=1;
                return;
            }
            // Interactive starts show the exception message in an error dialog instead.
            MessageBox.Show("客户端无法启动："+exception.Message,"天域NextGen",MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
    }
}
