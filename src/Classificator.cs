/*
 * Plain data holder with a name and two untyped values.
 */
namespace Brarovo.Front.Api.MiriZo
{
    public class Classificator
    {
        /// <summary>
        /// Typed as object, so any value shape can be held here.
        /// </summary>
        public object inn { get; set; }
        public string name { get; set; }
        public object result_sum { get; set; }
    }
}
