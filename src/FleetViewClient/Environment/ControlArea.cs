/*
 * Carries a single channel number for one control area.
 */
using System;

namespace FleetViewClient.Environment
{
    public class ControlArea
    {
        public int Channel { get; set; }
    }
}
