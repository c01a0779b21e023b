namespace QuanoNia
{
    static class Mit
    {
        /// <summary>
        /// Count of mitigation sources; it must stay one more than the highest index below.
        /// </summary>
        public const int Sources = 5;
        public const int Block = 0, Resist = 1, Armor = 2, Effects = 3, Other = 4;
    }
}
