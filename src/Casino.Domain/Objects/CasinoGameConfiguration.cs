namespace Casino.Domain.Objects
{
    /// <summary>
    /// The configuration of a game service.
    /// </summary>
    public class CasinoGameConfiguration : ICasinoGameConfiguration
    {
        public decimal Rtp { get; set; }
    }
}
