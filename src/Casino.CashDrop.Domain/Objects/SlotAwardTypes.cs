namespace Casino.CashDrop.Domain.Objects
{
    /// <summary>
    /// The types of award on a slot (SlotAward.Type).
    /// </summary>
    public enum eSlotType
    {
        Prize = 0,
        PrizeDrop = 1,
        SuperDrop = 2,
        MegaDrop = 3,
        UltimateDrop = 4,
        Jackpot = 5,
        PopDrop = 6
    }

    /// <summary>
    /// The types of award on a slot (SlotAward.Type), as int constants.
    /// </summary>
    public static class SlotAwardTypes
    {
        /// <summary>
        /// Kept equal to the eSlotType values. They are int constants so that SlotAward.Type can be
        /// switched on with these as case labels.
        /// </summary>
        public const int Multiplier = 0;
        public const int Prizes = 1;
        public const int Supers = 2;
        public const int Megas = 3;
        public const int Ultimate = 4;
        public const int Jackpot = 5;
        public const int Pops = 6;
    }
}
