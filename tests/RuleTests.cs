/*
 * Checks the rules the jobs rely on: which requests are refused and with what message, when a
 * client's own layout replaces the default, how the comp state follows a configured return to
 * player, and how repository services resume plays and store pacts. Each test builds its own
 * store, so plays and balances start fresh.
 */
namespace Casino.CashDrop.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Casino.CashDrop.Domain.Objects;
    using Casino.CashDrop.Domain.Services;
    using Casino.Domain.Entities;
    using Casino.Domain.Objects;
    using Casino.Domain.Repositories;
    using Casino.Stubs;
    using Xunit;

    /// <summary>
    /// The rules and the error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The two services built on the store's repositories; the resume and pact tests run on
        /// these alone.
        /// </summary>
        public static readonly TheoryData<string> RepositoryServices = new TheoryData<string> { "CyriDorCasinoGameService", "GameService" };

        public static readonly TheoryData<string> KioskServices = new TheoryData<string>
        {
            "KioskCatB3CasinoGameService", "KioskCatB4CasinoGameService", "KioskCyriDorCasinoGameService"
        };

        [Theory]
        [MemberData(nameof(GameClient.AllServices), MemberType = typeof(GameClient))]
        public void RefusedRequests(string serviceName)
        {
            GameClient client = new GameClient(serviceName);

            Assert.Equal("Unknown customer", GameClient.Refusal(() => client.Ini(4242)));
            Assert.Equal("Unknown action", GameClient.Refusal(() => client.Send("spin", new GameMessage() { Customer = new Customer() { CustNo = GameClient.Player } })));
            // These refusals come before any play is stored: a zero stake, and a poor player whose
            // 0.50 can't cover 1.00 and who keeps it.
            Assert.Equal("Illegal stake value", GameClient.Refusal(() => client.BallDrop(0m, 0)));
            Assert.Equal("Not enough funds", GameClient.Refusal(() => client.BallDrop(1.00m, 0, GameClient.PoorPlayer)));
            Assert.Equal(0.50m, client.Store.GetCustomer(GameClient.PoorPlayer).Balance);
            GameState newPrizeDrop = new GameState() { PlayState = new PlayState() { Action = "PrizeDrop", Stake = 1.00m } };
            // A PrizeDrop with no ball drop before it has no play to belong to, so it is refused
            // and neither customer has any play afterwards.
            Assert.Equal("Invalid Action: PrizeDrop", GameClient.Refusal(() => client.Play(newPrizeDrop, GameClient.Player)));
            Assert.Null(client.Store.GetLastPlay(GameClient.PoorPlayer, GameClient.AppPid));
            Assert.Null(client.Store.GetLastPlay(GameClient.Player, GameClient.AppPid));

            GameState state = client.BallDrop(1.00m, 0).GameState;
            // Slot 0 gives only prize balls, so a super drop has none to use; with play id 99 the
            // drop names a play other than play 1, the last one stored.
            Assert.Equal("No super balls remaining", GameClient.Refusal(() => client.Drop(state, "SuperDrop", 1)));
            state.PlayState.PlayId = 99;
            Assert.Equal("Play 99 is not the last play", GameClient.Refusal(() => client.Drop(state, "PrizeDrop", 1)));
            // Both refused drops leave the balance at 99, after the one 1.00 stake.
            Assert.Equal(99m, client.Store.GetCustomer(GameClient.Player).Balance);
        }

        [Theory]
        [MemberData(nameof(GameClient.AllServices), MemberType = typeof(GameClient))]
        public void ClientLayoutIsUsedOnlyWhenItHoldsTheDefaultAwards(string serviceName)
        {
            GameClient client = new GameClient(serviceName);

            // Layout(2, 1, 0) moves the PrizeDrop award to slot 2 but keeps the default awards, so
            // it is used and the draw at slot 2 wins prize balls.
            GameMessage moved = client.BallDrop(1.00m, 2, GameClient.Player, Layout(2, 1, 0m));
            Assert.Equal(2, moved.GameState.PlayState.BallDropGame.SlotId);
            Assert.InRange(moved.GameState.PlayState.PrizeDropGame.Balls, 1, 3);

            // A multiplier of 50 on slot 2 changes the awards, so the default layout at 0, 4 and 9
            // is kept and the draw at slot 2 finds an empty slot.
            GameMessage other = client.BallDrop(1.00m, 2, GameClient.Player, Layout(2, 0, 50m));
            Assert.Equal(0m, other.GameState.PlayState.Won);
            Assert.Equal(0, other.GameState.PlayState.PrizeDropGame.Balls);
            Assert.Equal(new[] { 0, 4, 9 }, other.GameState.PlayState.BallDropGame.SlotAwards.Select(a => a.SlotId));

            // Swapping the multipliers between slots 3 and 6 keeps the awards 5 and 15, so the
            // moved layout stands.
            GameMessage movedPrizes = client.BallDrop(1.00m, 0, GameClient.Player, null, PrizeLayout(3, 15m, 6, 5m));
            Assert.Equal(new[] { "3:15", "6:5" }, movedPrizes.GameState.PlayState.PrizeDropGame.SlotAwards.Select(a => a.SlotId + ":" + a.Multiplier.ToString("0")));

            // the same sum of multipliers, or the default awards off the level or on one slot
            foreach (GameLevel changed in new[] { PrizeLayout(1, 19m, 8, 1m), PrizeLayout(1, 5m, 10, 15m), PrizeLayout(8, 5m, 8, 15m) })
            {
                // 19 + 1 matches 5 + 15 but not the multipliers; slot 10 lies past slots 0 to 9;
                // both awards sit on slot 8: each gets the default layout.
                GameMessage answer = client.BallDrop(1.00m, 0, GameClient.Player, null, changed);
                Assert.Equal(new[] { "1:5", "8:15" }, answer.GameState.PlayState.PrizeDropGame.SlotAwards.Select(a => a.SlotId + ":" + a.Multiplier.ToString("0")));
            }
        }

        [Theory]
        [MemberData(nameof(KioskServices))]
        public void CompStateFollowsTheConfiguredRtp(string serviceName)
        {
            CasinoAccountStore store = GameClient.NewStore();
            CasinoGameConfiguration configuration = new CasinoGameConfiguration() { Rtp = 90m };
            // Only the kiosk services take a configuration here, so each is built by hand with a
            // return to player of 90 percent.
            ICasinoGameService service = serviceName == "KioskCatB3CasinoGameService" ? new KioskCatB3CasinoGameService(store, configuration)
                : serviceName == "KioskCatB4CasinoGameService" ? new KioskCatB4CasinoGameService(store, configuration)
                : (ICasinoGameService)new KioskCyriDorCasinoGameService(store, configuration);

            CompState compState = new GameClient(service, store).BallDrop(1.00m, 1).GameState.CompState;

            Assert.Equal(1.00m, compState.Vtp);
            // The two comps together come to -0.90, the configured 90 percent of the 1.00 stake.
            Assert.Equal(-0.70m, compState.BaseComp);
            Assert.Equal(-0.20m, compState.JackComp);
        }

        [Theory]
        [MemberData(nameof(RepositoryServices))]
        public void IniResumesTheLastPlay(string serviceName)
        {
            GameClient client = new GameClient(serviceName);
            PlayState played = client.BallDrop(1.00m, 0).GameState.PlayState;

            // A second ini while play 1 is open must give back that play, its prize balls and the
            // 1.00 staked, not a fresh start.
            GameMessage answer = client.Ini();

            Assert.Equal(played.PlayId, answer.GameState.PlayState.PlayId);
            Assert.Equal(played.PrizeDropGame.Balls, answer.GameState.PlayState.PrizeDropGame.Balls);
            Assert.Equal(1.00m, answer.GameState.CompState.Vtp);
        }

        [Theory]
        [MemberData(nameof(RepositoryServices))]
        public void EachDropStoresAPactWithItsStakeAndWin(string serviceName)
        {
            PactRecorder store = new PactRecorder();
            GameClient client = new GameClient(serviceName, store);

            // The ball drop stakes 1.00 and wins nothing; the prize drop at slot 1 stakes nothing
            // and wins multiplier 5 on the 1.00 stake; the play then points at pact 2.
            client.Drop(client.BallDrop(1.00m, 0).GameState, "PrizeDrop", 1);

            Assert.Equal(new[] { 1.00m, 0m }, store.Pacts.Select(p => p.Vtp));
            Assert.Equal(new[] { 0m, 5.00m }, store.Pacts.Select(p => p.Vtw));
            Assert.All(store.Pacts, p => Assert.Equal(1, p.PlayId));
            Assert.Equal(2, client.Store.GetLastPlay(GameClient.Player, GameClient.AppPid).PactId);
        }

        private static GameLevel Layout(int prizeDropSlot, int prizeDropType, decimal multiplier)
        {
            List<SlotAward> awards = new List<SlotAward>()
            {
                new SlotAward() { SlotId = prizeDropSlot, Type = prizeDropType, Multiplier = multiplier },
                new SlotAward() { SlotId = 4, Type = 3 },
                new SlotAward() { SlotId = 9, Type = 2 }
            };
            return new GameLevel() { NumSlots = 10, SlotAwards = awards };
        }

        private static GameLevel PrizeLayout(int slot, decimal multiplier, int otherSlot, decimal otherMultiplier)
        {
            List<SlotAward> awards = new List<SlotAward>()
            {
                new SlotAward() { SlotId = slot, Type = 0, Multiplier = multiplier },
                new SlotAward() { SlotId = otherSlot, Type = 0, Multiplier = otherMultiplier }
            };
            return new GameLevel() { NumSlots = 10, SlotAwards = awards };
        }

        /// <summary>
        /// The stand-in store, keeping a copy of each pact that the service inserts.
        /// </summary>
        private class PactRecorder : CasinoAccountStore, IPactRepository
        {
            public PactRecorder()
                : base(GameClient.Customers())
            {
            }

            public List<Pact> Pacts { get; } = new List<Pact>();

            /// <summary>
            /// Declaring IPactRepository again lets this explicit method take over calls through
            /// that interface, while the store's own InsertPact still numbers and keeps the pact.
            /// </summary>
            void IPactRepository.InsertPact(Pact pact)
            {
                InsertPact(pact);
                // Copied after InsertPact sets PactId on the object passed in, so the kept copy
                // has its number and later changes to the service's object don't reach it.
                Pacts.Add(new Pact() { PactId = pact.PactId, PlayId = pact.PlayId, Vtp = pact.Vtp, Vtw = pact.Vtw });
            }
        }
    }
}
