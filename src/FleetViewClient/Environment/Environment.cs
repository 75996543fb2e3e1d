/*
 * Groups the top-level settings: server names, client entries, control areas and a trace level.
 * Each collection stays null until it is assigned.
 */
using System;
using System.Collections.Generic;

namespace FleetViewClient.Environment {
    public class Environment {
        public IEnumerable<string> Servers { get; set; }
        public IEnumerable<Client> Clients { get; set; }
        public IEnumerable<ControlArea> Areas { get; set; }
        public System.Diagnostics.TraceLevel LogLevel { get; set; }
    }
}
