/*
 * Immutable snapshot of sync progress, built either with row counts for the current task and the
 * whole run, or as a bare finished marker; the percent properties derive fractions from those
 * counts.
 */
using System;

namespace FensaZo.Shared.BL
{
    public class SyncProgress
    {
        public int OverallTotalRows { get; private set; }
        public int OverallRowsDone { get; private set; }
        public float OverallPercentComplete
        {
            get
            {
                // Max keeps a zero total from dividing by zero: 0 of 0 rows gives 0/1 = 0, and 30
                // of 120 rows gives 0.25, a fraction rather than a percent.
                return (float)OverallRowsDone / Math.Max(OverallTotalRows, 1);
            }
        }

        public string CurrentTask { get; private set; }
        public int CurrentTotalRows { get; private set; }
        public int CurrentRowsDone { get; private set; }
        public float CurrentPercentComplete
        {
            get
            {
                return (float)CurrentRowsDone / Math.Max(CurrentTotalRows, 1);
            }
        }

        public bool IsFinished { get; private set; }

        public SyncProgress(string currentTask, int currentRowsDone = 0, int currentTotalRows = 0,
            int overallRowsDone = 0, int overallTotalRows = 0)
        {
            CurrentTask = currentTask;
            CurrentRowsDone = currentRowsDone;
            CurrentTotalRows = currentTotalRows;
            OverallRowsDone = overallRowsDone;
            OverallTotalRows = overallTotalRows;
        }

        public SyncProgress(bool isFinished)
        {
            IsFinished = isFinished;
        }
    }
}
