/*
 * Holds register details: restaurant and owner identifiers, an integer shift_id, a type and
 * number_teams.
 */
using System;

namespace Brarovo.Front.Api.MiriZo
{
    /// <summary>
    /// Register details.
    /// </summary>
    public class RegisterInfo
    {
        public string restaurant_uuid { get; set; }
        public int shift_id { get; set; }
        public string type { get; set; }
        /// <summary>
        /// A Guid, while restaurant_uuid is kept as a string.
        /// </summary>
        public Guid Guid_owner { get; set; }
        public int number_teams { get; set; }
    }
}
