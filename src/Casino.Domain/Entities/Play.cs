namespace Casino.Domain.Entities
{
    using System;

    /// <summary>
    /// Represents a play of a customer on a game application.
    /// </summary>
    [Serializable]
    public class Play
    {
        public long PlayId { get; set; }

        public int CustNo { get; set; }

        public string AppNo { get; set; }

        public DateTime WhenStartedUtc { get; set; }

        public bool IsComplete { get; set; }

        public string State { get; set; }

        /// <summary>
        /// Gets or sets the serialized game state of the play.
        /// </summary>
        public string GameState { get; set; }

        public long PactId { get; set; }
    }
}
