// Stand-in for IOServerConnection (see IOServerDcomWrapper.cs): keeps the values of the channels in use up to date.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace IOServerConnection.Services
{
    public class ChannelData
    {
        public uint Number { get; set; }
        public double Value { get; set; }
        public string Tag { get; set; }
        public string Description { get; set; }
        public string Unit { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double LimitLow { get; set; }
        public double LimitHigh { get; set; }
    }

    public class ChannelDataController
    {
        private const int UPDATE_INTERVAL = 1000;
        private readonly IIOServerDcomWrapper wrapper;
        private readonly ConcurrentDictionary<uint, ChannelData> channels = new ConcurrentDictionary<uint, ChannelData>();
        private Timer timer;

        public ChannelDataController(IIOServerDcomWrapper wrapper)
        {
            this.wrapper = wrapper;
        }

        public void Start()
        {
            timer = new Timer(_ => Update(channels.Keys.ToArray()), null, 0, UPDATE_INTERVAL);
        }

        /// <summary>The channel's last known data; a channel asked for the first time is read at once and kept up to date from then on.</summary>
        public ChannelData GetChannel(uint channel)
        {
            if (channels.TryGetValue(channel, out var data))
            {
                return data;
            }
            data = channels.GetOrAdd(channel, new ChannelData { Number = channel });
            Update(channel);
            return data;
        }

        private void Update(params uint[] numbers)
        {
            if (numbers.Length == 0) return;
            try
            {
                var updates = wrapper.GetChannelBlockUpdate(numbers).ToArray();
                var infos = wrapper.GetChannelBlockInfo(numbers).ToArray();
                for (int i = 0; i < numbers.Length; i++)
                {
                    var data = channels[numbers[i]];
                    data.Value = updates[i].cvrChannelValue.dblValue;
                    data.LimitLow = updates[i].dblLimitLow;
                    data.LimitHigh = updates[i].dblLimitHigh;
                    data.Tag = ToText(infos[i].szTag);
                    data.Description = ToText(infos[i].szDesc);
                    data.Unit = ToText(infos[i].szUnits);
                    data.Min = infos[i].dblEnginLow;
                    data.Max = infos[i].dblEnginHigh;
                }
            }
            catch (Exception)
            {
                // No connection to the IOServer: the last known values stay.
            }
        }

        private static string ToText(ushort[] text)
        {
            return new string(text.TakeWhile(c => c != 0).Select(c => (char)c).ToArray());
        }
    }
}
