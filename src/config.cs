/*
 * Holds the settings that Main reads from config.json through Json.NET; each calendars and
 * contacts entry is fetched once and saved into destinationfolder.
 */
using System.Collections.Generic;

namespace BackupBaikal
{ 
    class config
    {
        public string destinationfolder;
        /// <summary>
        /// A list absent from the JSON stays null, which Main treats as empty.
        /// </summary>
        public IList<config_entry> calendars { get; set; }
        public IList<config_entry> contacts { get; set; }
    }
    class config_entry
    {
        public string url { get; set; }
        public string user { get; set; }
        public string pass { get; set; }
        /// <summary>
        /// Becomes part of the saved file name, after the yyyyMMddHHmm timestamp and an underscore.
        /// </summary>
        public string name { get; set; }
    }
}
