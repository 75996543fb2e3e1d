/*
 * Declares four reads of channel and alarm-group configuration. Two return int-keyed dictionaries,
 * one of channel settings and one of int lists.
 */
using System.Collections.Generic;
using FleetViewClient.Environment;
using FMSLib.Models;

namespace FleetViewClient.Services
{
    public interface IDBService
    {
        Dictionary<int, ChannelConfig> GetChannelConfig();
        List<AlarmGroupDBConfig> GetAlarmGroups();
        List<ClientGroupConfig> GetClientGroups();
        Dictionary<int, List<int>> GetChannelsInGroups();
    }
}
