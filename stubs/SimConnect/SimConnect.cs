// Stand-in for the simulator's managed SimConnect assembly, not the SDK itself: it connects to no
// simulator. The constructor succeeds, every call is kept in Chiamate where a test can read it, and
// nothing is ever received unless a test raises it. Only the members Quasavia calls are here.
namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE
{
    INT32 = 0,
    FLOAT32 = 1,
    FLOAT64 = 2,
    STRING256 = 3
}

public enum SIMCONNECT_PERIOD
{
    ONCE = 0,
    SIM_FRAME = 1
}

public enum SIMCONNECT_DATA_REQUEST_FLAG
{
    DEFAULT = 0,
    CHANGED = 1
}

public enum SIMCONNECT_CLIENT_DATA_PERIOD
{
    NEVER = 0,
    ONCE = 1,
    VISUAL_FRAME = 2,
    ON_SET = 3
}

public enum SIMCONNECT_CLIENT_DATA_REQUEST_FLAG
{
    DEFAULT = 0,
    CHANGED = 1
}

public enum SIMCONNECT_CLIENT_DATA_SET_FLAG
{
    DEFAULT = 0
}

public enum SIMCONNECT_EXCEPTION
{
    NONE = 0
}

public class SIMCONNECT_RECV
{
}

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public string szApplicationName = string.Empty;
}

public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
{
    public uint dwException;
    public uint dwSendID;
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public uint dwDefineCount;
    public object[] dwData = [];
}

public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV_SIMOBJECT_DATA
{
}

public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
{
    public uint uEventID;
    public uint dwData;
}

/// <summary>One call made on the stand-in, with its arguments in order.</summary>
public sealed record ChiamataSimConnect(string Metodo, object?[] Argomenti);

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_UNUSED = 4294967295;

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
    public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
    public delegate void RecvClientDataEventHandler(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data);

    private uint _ultimoIdInvio;

    public SimConnect(string szName, nint hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
    {
        Registra(nameof(SimConnect), szName);
    }

    // Nothing is ever received without a simulator, so these are subscribed to but never raised.
#pragma warning disable CS0067
    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvExceptionEventHandler? OnRecvException;
    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;
    public event RecvEventEventHandler? OnRecvEvent;
    public event RecvClientDataEventHandler? OnRecvClientData;
#pragma warning restore CS0067

    /// <summary>Every call made so far, oldest first.</summary>
    public List<ChiamataSimConnect> Chiamate { get; } = [];

    /// <summary>Nothing is queued without a simulator, so there is nothing to dispatch.</summary>
    public void ReceiveMessage() => Registra(nameof(ReceiveMessage));

    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        => Registra(nameof(AddToDataDefinition), DefineID, DatumName, UnitsName, DatumType, fEpsilon, DatumID);

    public void RegisterDataDefineStruct<T>(Enum dwID) => Registra(nameof(RegisterDataDefineStruct), dwID, typeof(T));

    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
        SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        => Registra(nameof(RequestDataOnSimObject), RequestID, DefineID, ObjectID, Period, Flags, origin, interval, limit);

    /// <summary>Each call is a packet, numbered from 1 like the simulator numbers them.</summary>
    public uint GetLastSentPacketID() => _ultimoIdInvio;

    public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
        => Registra(nameof(SubscribeToSystemEvent), EventID, SystemEventName);

    public void MapClientDataNameToID(string szClientDataName, Enum ClientDataID)
        => Registra(nameof(MapClientDataNameToID), szClientDataName, ClientDataID);

    public void AddToClientDataDefinition(Enum DefineID, uint dwOffset, uint dwSizeOrType, float fEpsilon, uint DatumID)
        => Registra(nameof(AddToClientDataDefinition), DefineID, dwOffset, dwSizeOrType, fEpsilon, DatumID);

    public void RegisterStruct<RECV, T>(Enum dwID) where RECV : SIMCONNECT_RECV
        => Registra(nameof(RegisterStruct), dwID, typeof(RECV), typeof(T));

    public void RequestClientData(Enum ClientDataID, Enum RequestID, Enum DefineID, SIMCONNECT_CLIENT_DATA_PERIOD Period,
        SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        => Registra(nameof(RequestClientData), ClientDataID, RequestID, DefineID, Period, Flags, origin, interval, limit);

    /// <summary>The data set (a struct) is kept as passed, so a test reads what would reach the simulator.</summary>
    public void SetClientData(Enum ClientDataID, Enum DefineID, SIMCONNECT_CLIENT_DATA_SET_FLAG Flags, uint dwReserved, object pDataSet)
        => Registra(nameof(SetClientData), ClientDataID, DefineID, Flags, dwReserved, pDataSet);

    public void Dispose() => Registra(nameof(Dispose));

    private void Registra(string metodo, params object?[] argomenti)
    {
        _ultimoIdInvio++;
        Chiamate.Add(new ChiamataSimConnect(metodo, argomenti));
    }
}
