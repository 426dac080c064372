namespace Casino.CashDrop.Tests
{
    using System;
    using System.Reflection;
    using Casino.CashDrop.Domain.Objects;
    using Casino.CashDrop.Kiosk;
    using Casino.Domain.Entities;
    using Casino.Domain.Helpers;
    using Casino.Domain.Objects;
    using Casino.Stubs;
    using Xunit;

    /// <summary>
    /// Talks to a game service as the kiosk's client does: GameRequests in, GameMessages out.
    /// </summary>
    public class GameClient
    {
        /// <summary>
        /// Every request is sent under this app id, and the tests look plays up in the store by it.
        /// </summary>
        public const string AppPid = "kiosk-1";
        /// <summary>
        /// Player starts with 100.00 and PoorPlayer with 0.50, which is less than a 1.00 stake.
        /// </summary>
        public const int Player = 1001;
        public const int PoorPlayer = 1002;

        public static readonly TheoryData<string> AllServices = new TheoryData<string>
        {
            "KioskCatB3CasinoGameService", "KioskCatB4CasinoGameService", "KioskCyriDorCasinoGameService",
            "CyriDorCasinoGameService", "GameService"
        };

        public GameClient(string serviceName, CasinoAccountStore store = null)
        {
            // Each client gets a fresh store unless one is given, so tests never share balances or
            // plays.
            Store = store ?? NewStore();
            Service = Program.CreateService(serviceName, Store);
        }

        /// <summary>
        /// This is for services built outside the host's list, such as ones given their own
        /// configuration.
        /// </summary>
        public GameClient(ICasinoGameService service, CasinoAccountStore store)
        {
            Store = store;
            Service = service;
        }

        public CasinoAccountStore Store { get; private set; }

        public ICasinoGameService Service { get; private set; }

        public static Customer[] Customers()
        {
            return new Customer[]
            {
                new Customer() { CustNo = Player, Balance = 100m },
                new Customer() { CustNo = PoorPlayer, Balance = 0.50m }
            };
        }

        public static CasinoAccountStore NewStore()
        {
            return new CasinoAccountStore(Customers());
        }

        public static string Request(string action, GameMessage message)
        {
            GameRequest request = new GameRequest() { Action = action, Payload = XmlHelper.SerializeObject(message) };
            return XmlHelper.SerializeObject(request);
        }

        public GameMessage Send(string action, GameMessage message)
        {
            // Every answer must echo the action of its request.
            GameResponse response = XmlHelper.DeserializeObject<GameResponse>(Service.ProcessRequest(AppPid, Request(action, message)));
            Assert.Equal(action, response.Action);
            return XmlHelper.DeserializeObject<GameMessage>(response.Payload);
        }

        public GameMessage Ini(int custNo = Player)
        {
            // Only the customer number is sent. The balance in the answer comes from the service.
            return Send("ini", new GameMessage() { Customer = new Customer() { CustNo = custNo } });
        }

        /// <summary>
        /// Starts a play, the service's draw steered at the slot.
        /// </summary>
        public GameMessage BallDrop(decimal stake, int slot, int custNo = Player, GameLevel ballDropGame = null, GameLevel prizeDropGame = null, int startCode = 0)
        {
            PlayState playState = new PlayState() { Action = "BallDrop", Stake = stake, StartCode = startCode, BallDropGame = ballDropGame, PrizeDropGame = prizeDropGame };
            Steer(slot);
            return Play(new GameState() { PlayState = playState }, custNo);
        }

        /// <summary>
        /// Sends back the game state of the last answer with a bonus drop, the service's draw steered at the slot.
        /// </summary>
        public GameMessage Drop(GameState state, string action, int slot)
        {
            state.PlayState.Action = action;
            Steer(slot);
            return Play(state, Player);
        }

        public GameMessage Play(GameState state, int custNo)
        {
            return Send("play", new GameMessage() { Customer = new Customer() { CustNo = custNo }, GameState = state });
        }

        public static string Refusal(Action request)
        {
            // Any exception type is accepted; only its message is compared.
            return Assert.ThrowsAny<Exception>(request).Message;
        }

        /// <summary>
        /// Gives the service a random source that draws the slot first, then the slots after it in turn.
        /// </summary>
        private void Steer(int slot)
        {
            // This sets the service's private _rnd field by name. A service without that field
            // throws here, which fails every play test.
            Service.GetType().GetField("_rnd", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Service, new SteeredRandom(slot));
        }

        /// <summary>
        /// Draws the slots in turn from a given one, and a roll of 99 out of 100: no forced loss or win unless the rules force it.
        /// </summary>
        private class SteeredRandom : Random
        {
            private int _next;

            public SteeredRandom(int slot)
            {
                _next = slot;
            }

            public override int Next(int minValue, int maxValue)
            {
                // Rolls out of 100 always give 99. Any other range counts on from the slot:
                // Next(0, 10) after slot 1 gives 1, 2, 3. Slot 12 gives 2.
                return maxValue == 100 ? 99 : minValue + (_next++ % (maxValue - minValue));
            }
        }
    }
}
