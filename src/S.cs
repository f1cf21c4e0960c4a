using TELTATRO.CoreKit;

namespace TELTATRO.SqlKit 
{
    /// <summary>
    /// Abstract with only static members, so it is never instantiated; it passes typeof(S) to the
    /// base lookups so strings resolve against this library's own table.
    /// </summary>
    internal abstract class S : StringManager
    {
        /// <summary>
        /// Gets the localized version of the specified string based
        /// on the current system culture.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="s">The s.</param>
        /// <returns></returns>
        public static new string Get(int id, string s) 
        {
            return StringManager.Get(typeof(S), id, s);
        }

        /// <summary>
        /// Gets the containing localized strings.
        /// </summary>
        /// <param name="langs">The langs.</param>
        /// <param name="id">The id.</param>
        /// <param name="s">The s.</param>
        /// <returns></returns>
        public static new string Get(StringList langs, int id, string s) 
        {
            return StringManager.Get(langs, typeof(S), id, s);
        }


        /// <summary>
        /// Gets the specified string without wrapping it in
        /// pound signs.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="s">The s.</param>
        /// <returns></returns>
        public static new string GetSL(int id, string s) 
        {
            return StringManager.GetSL(typeof(S), id, s);
        }
    }
}
