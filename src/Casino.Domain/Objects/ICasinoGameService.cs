namespace Casino.Domain.Objects
{
    /// <summary>
    /// A game service: answers a game request of an application.
    /// </summary>
    public interface ICasinoGameService
    {
        string ProcessRequest(string appPid, string request);
    }
}
