/*
 * Holds a customer's id, name, surname and optional birthday.
 */
using System;

namespace Brarovo.Front.Api.MiriZo
{
    public class Customer
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string surname { get; set; }
        /// <summary>
        /// Null when no birthday is given.
        /// </summary>
        public DateTime? birthday { get; set; }
    }
}
