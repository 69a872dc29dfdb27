/*
 * Two-level progress counters: a stage page out of stage pages, and a value within a
 * minimum–maximum range.
 */
namespace CALVATIA.DSP.Entities {
    public class Progress {
        public Progress() { }
        public int StagePages { get; set; }
        public int StagePage { get; set; }

        public int Maximum { get; set; }

        public int Minimum { get; set; }

        public int Value { get; set; }
    }
}
