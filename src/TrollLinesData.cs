using System.Collections.Generic;
using Newtonsoft.Json;

namespace BlueCollarTrolls
{
    /// <summary>
    /// One troll line: the text and its voice clip.
    /// </summary>
    public class TrollLine
    {
        /// <summary>
        /// Initialized to empty, so a JSON entry without this field keeps "" instead of null.
        /// </summary>
        public string Text = "";

        public string AudioFile = "";
    }

    /// <summary>
    /// Every line the trolls say, one list per job.
    /// </summary>
    public class TrollLinesData
    {
        /// <summary>
        /// The field names are the JSON keys. Normalize replaces any list the file sets to null.
        /// </summary>
        public List<TrollLine> Shared = new List<TrollLine>();
        public List<TrollLine> Lumber = new List<TrollLine>();
        public List<TrollLine> Mining = new List<TrollLine>();
        public List<TrollLine> Farming = new List<TrollLine>();
        public List<TrollLine> Sorting = new List<TrollLine>();
        public List<TrollLine> Defense = new List<TrollLine>();
        public List<TrollLine> Gradener = new List<TrollLine>();
    }
}
