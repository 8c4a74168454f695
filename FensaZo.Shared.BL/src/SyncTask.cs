/*
 * Describes one sync task's row counts, columns, filter, weight and timing; SetServerCounts
 * records server totals on a named task in a list.
 */
using System;
using System.Collections.Generic;

namespace FensaZo.Shared.BL
{
    public class SyncTask
    {
        public string Name { get; set; }
        public int TotalRowsLocal { get; set; }
        public int TotalRowsServer { get; set; }
        public int UpdatedRowsServer { get; set; }
        public string Columns { get; set; }
        public string Filter { get; set; }
        public int Weightage { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime FinishTime { get; set; }

        public static void SetServerCounts(List<SyncTask> tasks, string taskName, int totalRows, int updatedRows)
        {
            // Find takes the first match, so with duplicate names only the first task is updated,
            // and an unknown name changes nothing.
            var task = tasks.Find(o => o.Name == taskName);
            if (task != null)
            {
                task.TotalRowsServer = totalRows;
                task.UpdatedRowsServer = updatedRows;
            }
        }
    }
}
