/*
 * Reads the channel in Settings["Channel"] as a number. ShouldLog returns true on the first call,
 * and after that only when the reading differs exactly from the last logged value.
 */
using FMSLib.Bindings;
using FMSLib.Models;
using IOServerConnection.Services;

namespace FleetViewClient.Bindings
{
    /// <summary>A running-hours channel, logged when it changed.</summary>
    public class RunningHoursBinding : ChannelBinding, INumberBinding
    {
        /// <summary>
        /// Null before the first ShouldLog call, which is why that call returns true.
        /// </summary>
        private double? lastLogged;

        public RunningHoursBinding(ConfiguredBinding configured, ChannelDataController channels) : base(configured, channels)
        {
        }

        public override BindingType BindingType => BindingType.RunningHour;

        public override ValueType ValueType => ValueType.Number;

        public double GetValue()
        {
            return ChannelValue();
        }

        public override bool ShouldLog()
        {
            var value = GetValue();
            if (lastLogged == value) return false;
            lastLogged = value;
            return true;
        }
    }
}
