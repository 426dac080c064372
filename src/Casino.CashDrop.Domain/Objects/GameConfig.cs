/*
 * Holds the stake amounts for a game as a serializable decimal array.
 */
namespace Casino.CashDrop.Domain.Objects
{
    using System;

    [Serializable]
    public class GameConfig
    {
        public decimal[] StakeOptions { get; set; }
    }
}
