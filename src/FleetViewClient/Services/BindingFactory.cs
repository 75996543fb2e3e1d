/*
 * Turns a ConfiguredBinding into the IBinding implementation for its BindingType, checking seven
 * types in turn. Every binding except StaticString also receives the ChannelDataController given
 * to the constructor, so all bindings made by one factory share it.
 */
using FleetViewClient.Bindings;
using FMSLib.Bindings;
using FMSLib.Models;
using IOServerConnection.Services;

namespace FleetViewClient.Services
{
    internal class BindingFactory
    {
        private readonly ChannelDataController channels;

        public BindingFactory(ChannelDataController channels)
        {
            this.channels = channels;
        }

        public IBinding MakeBinding(ConfiguredBinding binding)
        {
            if (binding.BindingType == BindingType.Control)
            {
                return new OnChangeValueBinding(binding, channels);
            }

            if (binding.BindingType == BindingType.Position)
            {
                return new GeoDataBinding(binding, channels);
            }

            if (binding.BindingType == BindingType.StaticString)
            {
                // A static string takes no channel data.
                return new StaticStringBinding(binding);
            }

            if (binding.BindingType == BindingType.RunningHour)
            {
                return new RunningHoursBinding(binding, channels);
            }

            if (binding.BindingType == BindingType.AnalogString)
            {
                return new AnalogStringBinding(binding, channels);
            }

            if (binding.BindingType == BindingType.AnalogTime)
            {
                return new AnalogToTimeBinding(binding, channels);
            }

            if (binding.BindingType == BindingType.AnalogDate)
            {
                return new AnalogToDateBinding(binding, channels);
            }

            // Any other BindingType value ends here, so a new type needs its own branch above.
            throw new System.ArgumentException("The given binding type does not exist!");
        }
    }
}
