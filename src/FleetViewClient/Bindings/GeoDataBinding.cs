/*
 * Reads a position from the two channels named in the Longitude and Latitude settings. It reports
 * the position as due for logging on the first check, and after that whenever either coordinate
 * differs from the last logged pair.
 */
using FMSLib.Bindings;
using FMSLib.Models;
using IOServerConnection.Services;

namespace FleetViewClient.Bindings
{
    /// <summary>The position from a longitude (Settings["Longitude"]) and a latitude (Settings["Latitude"]) channel, logged when it moved.</summary>
    public class GeoDataBinding : ChannelBinding, IGeoBinding
    {
        /// <summary>
        /// Null at first, so the first ShouldLog call returns true.
        /// </summary>
        private (double, double)? lastLogged;

        public GeoDataBinding(ConfiguredBinding configured, ChannelDataController channels) : base(configured, channels)
        {
        }

        public override BindingType BindingType => BindingType.Position;

        public override ValueType ValueType => ValueType.GeoData;

        public (double, double) GetValue()
        {
            return (ChannelValue("Longitude"), ChannelValue("Latitude"));
        }

        public override bool ShouldLog()
        {
            var value = GetValue();
            // A nullable tuple is compared item by item with exact double equality. Any change,
            // however small, is logged, and a NaN reading never equals the stored NaN, so it is
            // logged on every call.
            if (lastLogged == value) return false;
            lastLogged = value;
            return true;
        }
    }
}
