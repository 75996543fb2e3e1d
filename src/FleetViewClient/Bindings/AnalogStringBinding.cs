/*
 * Turns an analog channel's number into text and reports when that text changes.
 * AnalogStringBinding reads the channel named in Settings["Channel"] and formats it through the
 * virtual Format. ShouldLog compares the formatted strings, so a change too small to alter the
 * text is not logged. The two subclasses override only Format and read the number's digits as a
 * packed time or date.
 */
using System;
using FMSLib.Bindings;
using FMSLib.Models;
using IOServerConnection.Services;
using ValueType = FMSLib.Bindings.ValueType;

namespace FleetViewClient.Bindings
{
    /// <summary>An analog channel's value as a string, logged with the time it changed.</summary>
    public class AnalogStringBinding : ChannelBinding, IStringBinding
    {
        /// <summary>
        /// Null until the first ShouldLog call; Format never returns null, so that first call
        /// returns true.
        /// </summary>
        private string lastLogged;
        /// <summary>
        /// Starts at construction, so until the first logged change it gives the time the binding
        /// was created.
        /// </summary>
        private DateTimeOffset lastLogTimeStamp = DateTimeOffset.Now;

        public AnalogStringBinding(ConfiguredBinding configured, ChannelDataController channels) : base(configured, channels)
        {
        }

        public override BindingType BindingType => BindingType.Analog;

        public override ValueType ValueType => ValueType.String;

        public string GetValue()
        {
            return Format(ChannelValue());
        }

        protected virtual string Format(double value)
        {
            return FormatNumber(value);
        }

        public DateTimeOffset GetLastLogTimeStamp()
        {
            return lastLogTimeStamp;
        }

        /// <summary>
        /// Reads the channel again on each call and stores the value it compared, so a second call
        /// with no change in between returns false.
        /// </summary>
        public override bool ShouldLog()
        {
            var value = GetValue();
            if (lastLogged == value) return false;
            lastLogged = value;
            lastLogTimeStamp = DateTimeOffset.Now;
            return true;
        }
    }

    /// <summary>An analog channel holding a time of day as hhmm, shown as "HH:mm".</summary>
    public class AnalogToTimeBinding : AnalogStringBinding
    {
        public AnalogToTimeBinding(ConfiguredBinding configured, ChannelDataController channels) : base(configured, channels)
        {
        }

        protected override string Format(double value)
        {
            // The cast drops any fraction, so 1430.7 becomes 14 hours 30 minutes, "14:30". Digits
            // out of range carry over instead of failing: 2460 gives 25 hours, shown as "01:00"
            // because hh shows only the hours within a day.
            var hhmm = (int)value;
            return new TimeSpan(hhmm / 100, hhmm % 100, 0).ToString(@"hh\:mm");
        }
    }

    /// <summary>An analog channel holding a date as yymmdd, shown as "yyyy-MM-dd".</summary>
    public class AnalogToDateBinding : AnalogStringBinding
    {
        public AnalogToDateBinding(ConfiguredBinding configured, ChannelDataController channels) : base(configured, channels)
        {
        }

        protected override string Format(double value)
        {
            var yymmdd = (int)value;
            try
            {
                // yymmdd / 10000 is the year after 2000, / 100 % 100 is the month and % 100 is the
                // day.
                return new DateTime(2000 + yymmdd / 10000, yymmdd / 100 % 100, yymmdd % 100).ToString("yyyy-MM-dd");
            }
            catch (ArgumentOutOfRangeException)
            {
                // A month or day that cannot exist makes DateTime throw, and the raw number is
                // shown instead. A reading of 0 is one such case, since it gives month 0 and day
                // 0.
                return FormatNumber(value);
            }
        }
    }
}
