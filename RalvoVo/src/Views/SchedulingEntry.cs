using DatabaseCore;

namespace RalvoVo.Views
{
    /// <summary>
    /// One row of the schedule list: the stored schedule and the texts the row shows.
    /// </summary>
    public partial class SchedulingEntry
    {
        public DNA_Schedule Schedule { get; set; }
        public string Id { get; set; }
        public string Company { get; set; }
        public string Kit { get; set; }
        public string Description { get; set; }
    }
}
