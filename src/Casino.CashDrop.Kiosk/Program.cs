namespace Casino.CashDrop.Kiosk
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Casino.CashDrop.Domain.Services;
    using Casino.Domain.Entities;
    using Casino.Domain.Helpers;
    using Casino.Domain.Objects;
    using Casino.Stubs;

    /// <summary>
    /// The kiosk host: serves one game's requests, one GameRequest a line from standard input, one answer a line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The host needs exactly three arguments: the service name, the app id passed with
            // every request, and the customers file.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: <service class name> <app id> <customers file>");
                return 1;
            }

            // The customers file is read before standard output is redirected. A missing or
            // unreadable file throws out of Main, with no exit code of 1.
            CasinoAccountStore store = new CasinoAccountStore(XmlHelper.DeserializeObject<List<Customer>>(File.ReadAllText(args[2])));

            // The services write their diagnostics to the console: standard output keeps to the answers.
            TextWriter answers = Console.Out;
            // From here on, any Console.Out write by a service goes to standard error. Only the
            // saved writer reaches standard output.
            Console.SetOut(Console.Error);
            try
            {
                ICasinoGameService service = CreateService(args[0], store);
                if (service == null)
                {
                    Console.Error.WriteLine("Unknown service: {0}", args[0]);
                    return 1;
                }

                string line;
                // One request is read per line until the input ends, where ReadLine gives null.
                while ((line = Console.In.ReadLine()) != null)
                {
                    try
                    {
                        answers.WriteLine(service.ProcessRequest(args[1], line));
                    }
                    catch (Exception ex)
                    {
                        // A failing request is answered with an error line in its place, and later
                        // lines are still served.
                        answers.WriteLine("Error: {0}", ex.Message);
                    }
                }
            }
            finally
            {
                // Standard output is restored even when the service cannot be built, so an
                // in-process caller gets its writer back.
                Console.SetOut(answers);
            }
            return 0;
        }

        /// <summary>
        /// Creates the named game service over the store; null for a name it doesn't know.
        /// </summary>
        public static ICasinoGameService CreateService(string name, CasinoAccountStore store)
        {
            switch (name)
            {
                case "KioskCatB3CasinoGameService": return new KioskCatB3CasinoGameService(store);
                case "KioskCatB4CasinoGameService": return new KioskCatB4CasinoGameService(store);
                case "KioskCyriDorCasinoGameService": return new KioskCyriDorCasinoGameService(store);
                // The one store is passed for each of the three constructor arguments.
                case "CyriDorCasinoGameService": return new CyriDorCasinoGameService(store, store, store);
                case "GameService": return new GameService(store, store, store);
                default: return null;
            }
        }
    }
}
