/*
 * Sets the contract for a data binding: an Id, a kind, the type of its value, and ShouldLog, which
 * says whether the current value is due to be recorded. Each sub-interface gives GetValue the
 * typed result for one ValueType, so a consumer checks ValueType and then casts. Because of
 * StringEnumConverter, BindingType serializes by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FMSLib.Bindings
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BindingType
    {
        Control,
        Position,
        StaticString,
        RunningHour,
        AnalogString,
        AnalogTime,
        AnalogDate,
        OnChange,
        Constant,
        Label,
        IOConstant,
        Analog
    }

    public enum ValueType
    {
        Number,
        String,
        GeoData
    }

    public interface IBinding
    {
        int Id { get; }
        BindingType BindingType { get; }
        ValueType ValueType { get; }
        /// <summary>
        /// In the FleetViewClient bindings this call also stores the value it compared, so calling
        /// it is not free of side effects.
        /// </summary>
        bool ShouldLog();
    }

    public interface INumberBinding : IBinding
    {
        double GetValue();
    }

    public interface IStringBinding : IBinding
    {
        string GetValue();
    }

    public interface IGeoBinding : IBinding
    {
        /// <summary>Item1 longitude, Item2 latitude.</summary>
        (double, double) GetValue();
    }
}
