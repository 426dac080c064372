namespace Casino.Domain.Objects
{
    /// <summary>
    /// The configuration of a game service.
    /// </summary>
    public interface ICasinoGameConfiguration
    {
        /// <summary>
        /// Gets the return to player, in percent.
        /// </summary>
        decimal Rtp { get; }
    }
}
