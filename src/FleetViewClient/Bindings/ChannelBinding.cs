/*
 * Base for bindings that read IOServer channels through a ChannelDataController. It keeps the
 * configured entry and takes Id from the settings map when constructed. Subclasses get helpers
 * that read a setting as text or as an integer, and one that fetches a channel's current value by
 * the channel number stored under a setting key. GetChannel is called on every read, so
 * ChannelBinding caches no value.
 */
using System.Globalization;
using FMSLib.Bindings;
using FMSLib.Models;
using IOServerConnection.Services;

namespace FleetViewClient.Bindings
{
    /// <summary>A binding of a configured tag (Settings["Id"]) to an IOServer channel (Settings["Channel"]).</summary>
    public abstract class ChannelBinding : IBinding
    {
        protected readonly ConfiguredBinding configured;
        protected readonly ChannelDataController channels;

        protected ChannelBinding(ConfiguredBinding configured, ChannelDataController channels)
        {
            this.configured = configured;
            this.channels = channels;
            // Parsed once; a missing or non-numeric Id becomes 0.
            Id = SettingInt("Id");
        }

        public int Id { get; }

        public abstract BindingType BindingType { get; }

        public abstract ValueType ValueType { get; }

        public abstract bool ShouldLog();

        protected string Setting(string name)
        {
            // A null settings map and a missing key both give null, so callers need no separate
            // check.
            return configured.Settings != null && configured.Settings.TryGetValue(name, out var value) ? value : null;
        }

        protected int SettingInt(string name)
        {
            // With no culture given, int.TryParse uses the current culture; null or unparsable
            // text gives 0.
            return int.TryParse(Setting(name), out var value) ? value : 0;
        }

        protected double ChannelValue(string setting = "Channel")
        {
            // A missing or invalid setting reads channel 0, and a negative number wraps when cast,
            // so -1 becomes 4294967295.
            return channels.GetChannel((uint)SettingInt(setting)).Value;
        }

        protected static string FormatNumber(double value)
        {
            // The invariant culture keeps '.' as the decimal separator, so 3.5 gives "3.5"
            // whatever the machine's locale.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
