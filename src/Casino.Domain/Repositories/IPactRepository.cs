/*
 * Contract for inserting pacts, with SaveChanges as a separate call.
 */
namespace Casino.Domain.Repositories
{
    using Casino.Domain.Entities;

    public interface IPactRepository
    {
        void InsertPact(Pact pact);

        void SaveChanges();
    }
}
