/*
 * Plain data holders for a download: each item carries its metadata and progress, plus a list of
 * byte ranges still to fetch, where each range tracks its own position.
 */
using System;
using System.Collections.Generic;

namespace ProIPTVPlayer
{
    public class DownloadRange
    {
        public long Start { get; set; }
        public long End { get; set; }
        public long Current { get; set; }

        public DownloadRange() { }

        /// <summary>
        /// A new range begins with Current at Start, so Completed is zero and Remaining equals
        /// Total.
        /// </summary>
        public DownloadRange(long start, long end)
        {
            Start = start;
            End = end;
            Current = start;
        }

        /// <summary>
        /// End is inclusive, hence the plus one: Start 0, End 99, Current 40 gives Remaining 60,
        /// Completed 40 and Total 100; Math.Max keeps each figure at zero rather than negative when
        /// Current runs past End or End falls before Start.
        /// </summary>
        public long Remaining { get { return Math.Max(0, End - Current + 1); } }
        public long Completed { get { return Math.Max(0, Current - Start); } }
        public long Total { get { return Math.Max(0, End - Start + 1); } }
    }

    public class DownloadItem
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
        public string Poster { get; set; }
        public string Group { get; set; }
        public string Kind { get; set; }
        public string SeriesTitle { get; set; }
        public int Season { get; set; }
        public int Episode { get; set; }
        public long FileSize { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public int Percent { get; set; }
        public bool IsCompleted { get; set; }
        public string FilePath { get; set; }
        public string UpdatedAt { get; set; }
        public int Conns { get; set; }
        public List<DownloadRange> RemainingRanges { get; set; }

        /// <summary>
        /// The range list starts empty rather than null.
        /// </summary>
        public DownloadItem()
        {
            RemainingRanges = new List<DownloadRange>();
        }
    }
}
