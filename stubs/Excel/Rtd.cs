// Stand-in for the Excel object model: the real-time data interfaces IRtdServer (served by an add-in) and IRTDUpdateEvent (Excel's callback).
using System;

namespace Microsoft.Office.Interop.Excel
{
    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent CallbackObject);
        object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues);
        Array RefreshData(ref int TopicCount);
        void DisconnectData(int TopicID);
        int Heartbeat();
        void ServerTerminate();
    }

    public interface IRTDUpdateEvent
    {
        void UpdateNotify();
        int HeartbeatInterval { get; set; }
        void Disconnect();
    }
}
