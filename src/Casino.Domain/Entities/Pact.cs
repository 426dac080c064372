namespace Casino.Domain.Entities
{
    using System;

    /// <summary>
    /// Represents one transaction of a play: what was staked and won.
    /// </summary>
    [Serializable]
    public class Pact
    {
        public long PactId { get; set; }

        public long PlayId { get; set; }

        public int CustNo { get; set; }

        public string AppNo { get; set; }

        public decimal Vtp { get; set; }

        public decimal Vtw { get; set; }

        /// <summary>
        /// Gets or sets the serialized game state after the transaction.
        /// </summary>
        public string Data { get; set; }
    }
}
