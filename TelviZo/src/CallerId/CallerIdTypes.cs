namespace TelviZo.CallerId
{
    /// <summary>What a caller-ID event reports; the stream names each event after its member.</summary>
    public enum CallerIdEventType
    {
        CallerIdReceived,
        Incoming,
        Ringing,
        Answering,
        HookOn,
        HookOff,
        Dialing,
        MissedCall,
        CallStart,
        CallEnd,
        CidEnd,
        LineConnect,
        LineDisconnect,
        LineConnected,
        LineDisconnected,
        DeviceConnect,
        DeviceDisconnect
    }

    /// <summary>How a call goes into the till's call log.</summary>
    public enum CallLogType
    {
        Incoming,
        Outgoing,
        NotAnswer
    }

    /// <summary>The device family an event came from; a device's type in /callerid/devices.</summary>
    public enum CallerIdSource
    {
        TechnoCaller,
        TechnoCaller35,
        PosDevice
    }

    /// <summary>Plays back a line's recording on the device.</summary>
    public interface IRecordingControl
    {
        bool Play(int line);
        void Stop();
    }
}
