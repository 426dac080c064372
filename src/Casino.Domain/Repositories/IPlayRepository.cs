/*
 * Play storage contract: fetch a customer's last play for an appPid, insert or update plays, and
 * SaveChanges.
 */
namespace Casino.Domain.Repositories
{
    using Casino.Domain.Entities;

    public interface IPlayRepository
    {
        Play GetLastPlay(int custNo, string appPid);

        void InsertPlay(Play play);

        void UpdatePlay(Play play);

        void SaveChanges();
    }
}
