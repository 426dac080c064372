namespace Casino.Game.Dal
{
    using Casino.Domain.Entities;

    /// <summary>
    /// The casino's account system, as the kiosk game services use it.
    /// </summary>
    public interface ICasinoGameDal
    {
        Customer GetCustomer(int custNo);

        Play GetLastPlay(int custNo, string appPid);

        void NewPlay(Customer customer, Play play);

        void UpdatePlay(Play play);

        void UpdateBalance(Customer customer, Play play, decimal staked, decimal won);

        void EndPlay(Play play);
    }
}
