// A stand-in for the casino's account system (customers, balances, plays and pacts), a server that can't be had
// here. It keeps its records in memory, for the kiosk host and the tests; it is not the casino's own code.
namespace Casino.Stubs
{
    using System.Collections.Generic;
    using System.Linq;
    using Casino.Domain.Entities;
    using Casino.Domain.Helpers;
    using Casino.Domain.Repositories;
    using Casino.Game.Dal;

    /// <summary>
    /// Customers, plays and pacts in memory. Like a database, it keeps its own copies of the records.
    /// </summary>
    public class CasinoAccountStore : ICasinoGameDal, ICustomerRepository, IPlayRepository, IPactRepository
    {
        private Dictionary<int, Customer> _customers = new Dictionary<int, Customer>();
        private List<Play> _plays = new List<Play>();
        private List<Pact> _pacts = new List<Pact>();

        public CasinoAccountStore(IEnumerable<Customer> customers)
        {
            foreach (Customer customer in customers)
            {
                _customers[customer.CustNo] = Copy(customer);
            }
        }

        public Customer GetCustomer(int custNo)
        {
            Customer customer;
            return _customers.TryGetValue(custNo, out customer) ? Copy(customer) : null;
        }

        public void UpdateCustomer(Customer customer)
        {
            _customers[customer.CustNo] = Copy(customer);
        }

        public void UpdateBalance(Customer customer, Play play, decimal staked, decimal won)
        {
            foreach (Customer record in new Customer[] { customer, _customers[customer.CustNo] })
            {
                record.Balance += won - staked;
                record.TotalSpent += staked;
                record.TotalWon += won;
            }
        }

        /// <summary>
        /// Gives the newest play of the customer on the application, complete or not.
        /// </summary>
        public Play GetLastPlay(int custNo, string appPid)
        {
            Play play = _plays.LastOrDefault(p => p.CustNo == custNo && p.AppNo == appPid);
            return play == null ? null : Copy(play);
        }

        public void NewPlay(Customer customer, Play play)
        {
            InsertPlay(play);
        }

        public void InsertPlay(Play play)
        {
            play.PlayId = _plays.Count + 1;
            _plays.Add(Copy(play));
        }

        public void UpdatePlay(Play play)
        {
            _plays[(int)play.PlayId - 1] = Copy(play);
        }

        public void EndPlay(Play play)
        {
            _plays[(int)play.PlayId - 1].IsComplete = true;
        }

        public void InsertPact(Pact pact)
        {
            pact.PactId = _pacts.Count + 1;
            _pacts.Add(Copy(pact));
        }

        /// <summary>
        /// Nothing is pending: every call above is stored at once.
        /// </summary>
        public void SaveChanges()
        {
        }

        private static T Copy<T>(T record)
        {
            return XmlHelper.DeserializeObject<T>(XmlHelper.SerializeObject<T>(record));
        }
    }
}
