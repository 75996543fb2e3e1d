/*
 * Exposes one channel's number for change-based logging, together with the channel's unit,
 * description, tag, range and limits, all read live from the controller. The channel number is
 * parsed once at construction. The metadata and the ...Id settings are read again on every
 * property access, so changes in the controller's channel data show up at once.
 */
using FMSLib.Bindings;
using FMSLib.Models;
using IOServerConnection.Services;

namespace FleetViewClient.Bindings
{
    /// <summary>A channel's number value, logged when it changed; carries the channel's metadata, each with its own tag Id (0: not sent).</summary>
    public class OnChangeValueBinding : ChannelBinding, INumberBinding
    {
        private double? lastLogged;

        public OnChangeValueBinding(ConfiguredBinding configured, ChannelDataController channels) : base(configured, channels)
        {
            // Data uses this stored number instead of reading the Channel setting again, as
            // ChannelValue would.
            channel = SettingInt("Channel");
        }

        public override BindingType BindingType => BindingType.OnChange;

        public override ValueType ValueType => ValueType.Number;

        public int channel { get; }

        /// <summary>
        /// Fetched on every access, so each property below makes its own GetChannel call.
        /// </summary>
        private ChannelData Data => channels.GetChannel((uint)channel);

        public string Unit => Data.Unit;
        public string Description => Data.Description;
        public string TagName => Data.Tag;
        /// <summary>
        /// Comes from the settings, not from the channel, and is null when unset.
        /// </summary>
        public string CustomColor => Setting("CustomColor");
        public double Min => Data.Min;
        public double Max => Data.Max;
        public double AlarmLimit => Data.LimitHigh;
        public double AlarmLow => Data.LimitLow;

        public int UnitId => SettingInt("UnitId");
        public int DescriptionId => SettingInt("DescriptionId");
        public int TagNameId => SettingInt("TagNameId");
        public int CustomColorId => SettingInt("CustomColorId");
        public int MinId => SettingInt("MinId");
        public int MaxId => SettingInt("MaxId");
        public int AlarmLimitId => SettingInt("AlarmLimitId");
        public int AlarmLowId => SettingInt("AlarmLowId");
        public int ChannelId => SettingInt("ChannelId");

        public double GetValue()
        {
            return Data.Value;
        }

        public override bool ShouldLog()
        {
            var value = GetValue();
            // Lifted equality on double? treats a NaN reading as a change on every call, because
            // NaN never equals itself.
            if (lastLogged == value) return false;
            lastLogged = value;
            return true;
        }
    }
}
