// Stand-in for the maker's core library (namespace DradaVel): only the members this library calls.
namespace DradaVel
{
    public static class StringHelper
    {
        /// <summary>
        /// The first length characters of the text, or the whole text when it is shorter.
        /// </summary>
        public static string Left(string text, int length)
        {
            if (text == null || text.Length <= length) return text;
            return text.Substring(0, length);
        }
    }
}
