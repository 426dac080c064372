/*
 * Contract for loading a customer by number and updating it, with SaveChanges as a separate call.
 */
namespace Casino.Domain.Repositories
{
    using Casino.Domain.Entities;

    public interface ICustomerRepository
    {
        Customer GetCustomer(int custNo);

        void UpdateCustomer(Customer customer);

        void SaveChanges();
    }
}
