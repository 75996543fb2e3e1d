/*
 * Holds one client's settings as plain settable properties: its alarm groups, cluster, horn and
 * reset permission flags, and the matching lock channel numbers.
 */
using System;
using System.Collections.Generic;

namespace FleetViewClient.Environment {
    public class Client {
        public int CAMClientId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Stays null until assigned, because nothing here defaults it to an empty sequence.
        /// </summary>
        public IEnumerable<AlarmGroupConfig> Groups { get; set; }
        public string Cluster { get; set; }
        public bool StopHorn1 { get; set; }
        public bool StopHorn2 { get; set; }
        public bool StopHorn1SwitchAttended { get; set; }
        public int EasCabinCallerId { get; set; }
        public bool CanResetGea { get; set; }
        public bool CanResetPatrolTimer { get; set; }
        public int StopHorn1LockChannel { get; set; }
        public int StopHorn2LockChannel { get; set; }
        public int ResetGeaLockChannel { get; set; }
    }
}
