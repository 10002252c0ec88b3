namespace DNAParse
{
    public static class Util
    {
        /// <summary>
        /// "an" before a word that starts with a vowel, else "a".
        /// </summary>
        public static string ChooseIndefiniteArticle(string word)
        {
            if (!string.IsNullOrEmpty(word) && "aeiouAEIOU".IndexOf(word[0]) >= 0) return "an";
            return "a";
        }
    }
}
