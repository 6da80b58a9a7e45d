using System.Collections.Generic;

namespace BrasaTor.Reports
{
    // What was read from a log: its error blocks, the error text and the tail.
    internal sealed class LogExtract
    {
        /// <summary>
        /// Live reports pass these blocks to GuessMod; crash reports pass the whole extract to
        /// GuessCrashMod.
        /// </summary>
        public List<LogBlock> Blocks = new List<LogBlock>();
        public int TotalLines;
        public int ErrorBlocks;
        public bool Truncated;
        public string BepInExVersion;
        public string CrashBlock;
        public int CrashLine;

        public string Errors = "";

        public string Tail = "";
    }

    // One log entry with its level, source and text, how often it repeated and the lines it spans.
    internal sealed class LogBlock
    {
        public string Level;
        public string Source;
        public string Text;
        public int Repeats;
        /// <summary>
        /// Line and LastLine bound the entry's span in the log.
        /// </summary>
        public int Line;
        public int LastLine;
    }
}
