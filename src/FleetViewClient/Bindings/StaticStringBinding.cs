/*
 * Answers a configured text value without reading any channel; it passes no controller to the base
 * and never calls ChannelValue.
 */
using FMSLib.Bindings;
using FMSLib.Models;

namespace FleetViewClient.Bindings
{
    /// <summary>A fixed string (Settings["Value"]), sent once at start.</summary>
    public class StaticStringBinding : ChannelBinding, IStringBinding
    {
        public StaticStringBinding(ConfiguredBinding configured) : base(configured, null)
        {
        }

        public override BindingType BindingType => BindingType.Constant;

        public override ValueType ValueType => ValueType.String;

        public string GetValue()
        {
            // Null when the Value setting is missing.
            return Setting("Value");
        }

        public override bool ShouldLog()
        {
            // A constant never changes, so it never asks to be logged.
            return false;
        }
    }
}
