/*
 * Show and acknowledge settings for an alarm group; each takes one of four states, numbered 0 to
 * 3, so integer codes convert directly.
 */
namespace FleetViewClient.Environment
{
    public enum GroupStatus
    {
        NotInUse = 0,
        Active1 = 1,
        Active2 = 2,
        BothActiveOR = 3
    }

    public class AlarmGroupConfig
    {
        public int GroupNumber { get; set; }
        public GroupStatus Show { get; set; }
        public GroupStatus Acknowledge { get; set; }
    }
}
