/*
 * Holds a waiter's optional id, name and phone.
 */
using System;

namespace Brarovo.Front.Api.MiriZo
{
    public class Waiter
    {
        /// <summary>
        /// Nullable, so a waiter may come without an id.
        /// </summary>
        public Guid? id { get; set; }
        public string name { get; set; }
        public string phone { get; set; }
    }
}
