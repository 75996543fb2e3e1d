// Stand-in for IOServerConnection (see IOServerDcomWrapper.cs).
using System;
using System.Collections.Generic;
using MegaGuardEs;

namespace IOServerConnection
{
    public interface IIOServerDcomWrapper
    {
        event EventHandler<ServerConnectionChangedEventArgs> ServerConnectionChanged;
        void Initialize();
        IEnumerable<_ALARMDATARECORD> GetAlarms(_CAMCLIENT_GROUPS_INUSE camGroups, _GROUPS_INUSE groups);
        IEnumerable<_CHANUPDATERECORD> GetChannelBlockUpdate(IEnumerable<uint> channels);
        IEnumerable<_CHANTEXTRECORD> GetChannelBlockInfo(IEnumerable<uint> channels);
        IEnumerable<_ALARMSUMMARYRECORD> GetAlarmHistory(DateTime from, DateTime to);
    }
}
