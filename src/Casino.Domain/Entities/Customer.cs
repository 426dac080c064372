namespace Casino.Domain.Entities
{
    using System;

    /// <summary>
    /// Represents a customer of the casino.
    /// </summary>
    [Serializable]
    public class Customer
    {
        public int CustNo { get; set; }

        public decimal Balance { get; set; }

        public decimal TotalSpent { get; set; }

        public decimal TotalWon { get; set; }
    }
}
