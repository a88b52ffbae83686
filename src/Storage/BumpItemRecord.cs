/*
 * Dapper.Contrib row for the PI_BUMPED_ITEMS table, holding an item key and a bump type.
 */
using Dapper.Contrib.Extensions;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    [Table("PI_BUMPED_ITEMS")]
    public class BumpItemRecord
    {
        public string ITEM_KEY { get; set; }
        public int BUMP_TYPE { get; set; }

        /// <summary>
        /// RN is the table key and is left out of inserts, so the database assigns it.
        /// </summary>
        [Write(false)] // Игнор при INSERT
        [Key]
        public int RN { get; set; } = 0;
    }
}
