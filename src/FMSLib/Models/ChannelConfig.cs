using System.Collections.Generic;

namespace FMSLib.Models
{
    /// <summary>A row of Config.mdb's Channels table; the properties stand in the table's column order.</summary>
    public class ChannelConfig
    {
        public int Number { get; set; }
        public string TagName { get; set; }
        public string Description { get; set; }
        public int? Group1 { get; set; }
        public int? Group2 { get; set; }
        public int? Group3 { get; set; }
        public int? Group4 { get; set; }

        public IEnumerable<int> GetConfiguredGroups()
        {
            foreach (var group in new[] { Group1, Group2, Group3, Group4 })
            {
                if (group.HasValue)
                    yield return group.Value;
            }
        }
    }

    /// <summary>A row of Config.mdb's GroupsGeneral table; the properties stand in the table's column order.</summary>
    public class AlarmGroupDBConfig
    {
        public int Number { get; set; }
        public string Name { get; set; }
    }

    public class ClientGroupConfig
    {
    }
}
