/*
 * Drives each game service through the kiosk's jobs. Every test gets a fresh GameClient, so the
 * player starts at 100 and the poor player at 0.50. Draws are steered to chosen slots. The ini
 * test checks stake options and default layouts, the ball drop test checks a first play, and the
 * prize drop test plays a whole play ball by ball. The last test runs the kiosk host's Main over
 * redirected console streams, so it sees exactly the lines a client would read.
 */
using Xunit;

// The services and the kiosk host write to the console: one test at a time keeps the host's output its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Casino.CashDrop.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Casino.CashDrop.Domain.Objects;
    using Casino.CashDrop.Kiosk;
    using Casino.Domain.Entities;
    using Casino.Domain.Helpers;

    /// <summary>
    /// One test a job, for each of the five services, as the kiosk host joins them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Each row gives a service, the stake options its ini must offer and how many of the five
        /// levels it must fill; GameService alone offers a single stake and four levels.
        /// </summary>
        public static readonly TheoryData<string, decimal[], int> IniExpectations = new TheoryData<string, decimal[], int>
        {
            { "KioskCatB3CasinoGameService", new decimal[] { 0.5m, 1m, 2m }, 5 },
            { "KioskCatB4CasinoGameService", new decimal[] { 0.5m, 1m, 2m }, 5 },
            { "KioskCyriDorCasinoGameService", new decimal[] { 0.25m, 0.5m, 1m }, 5 },
            { "CyriDorCasinoGameService", new decimal[] { 0.25m, 0.5m, 1m }, 5 },
            { "GameService", new decimal[] { 0.10m }, 4 }
        };

        [Theory]
        [MemberData(nameof(IniExpectations))]
        public void IniGivesStakeOptionsBalanceAndDefaultLayouts(string serviceName, decimal[] stakeOptions, int levels)
        {
            GameMessage answer = new GameClient(serviceName).Ini();

            Assert.Equal(stakeOptions, answer.GameConfig.StakeOptions);
            Assert.Equal(GameClient.Player, answer.Customer.CustNo);
            Assert.Equal(100m, answer.Customer.Balance);
            PlayState playState = answer.GameState.PlayState;
            GameLevel[] all = { playState.BallDropGame, playState.PrizeDropGame, playState.SuperDropGame, playState.MegaDropGame, playState.UltimateDropGame };
            Assert.Equal(levels, all.Count(level => level != null));
            // Ball drop awards read as slot:type, so slot 0 holds a PrizeDrop (1), slot 4 a
            // MegaDrop (3) and slot 9 a SuperDrop (2), as eSlotType numbers them.
            Assert.Equal(new[] { "0:1", "4:3", "9:2" }, playState.BallDropGame.SlotAwards.Select(a => a.SlotId + ":" + a.Type));
            Assert.Equal(new[] { "1:5", "8:15" }, playState.PrizeDropGame.SlotAwards.Select(a => a.SlotId + ":" + a.Multiplier.ToString("0")));
        }

        [Theory]
        [MemberData(nameof(GameClient.AllServices), MemberType = typeof(GameClient))]
        public void BallDropStartsAPlayAndWinsBonusBalls(string serviceName)
        {
            GameClient client = new GameClient(serviceName);

            // the start code of the client (slot 9) does not pick the slot: the service's draw (slot 0) does
            GameMessage answer = client.BallDrop(1.00m, 0, startCode: 10);

            // With slot 0 drawn, the ball lands on the PrizeDrop award, worth one to three prize
            // balls. The 1.00 stake comes off 100 both in the answer and in the store, and the
            // play stays open.
            PlayState playState = answer.GameState.PlayState;
            Assert.Equal(1, playState.PlayId);
            Assert.Equal(99m, answer.Customer.Balance);
            Assert.Equal(99m, client.Store.GetCustomer(GameClient.Player).Balance);
            Assert.Equal(0, playState.BallDropGame.SlotId);
            Assert.InRange(playState.PrizeDropGame.Balls, 1, 3);
            Assert.False(client.Store.GetLastPlay(GameClient.Player, GameClient.AppPid).IsComplete);
        }

        [Theory]
        [MemberData(nameof(GameClient.AllServices), MemberType = typeof(GameClient))]
        public void PrizeDropsPayTheMultiplierOnceThenMissUntilThePlayIsOver(string serviceName)
        {
            GameClient client = new GameClient(serviceName);
            GameMessage answer = client.BallDrop(2.00m, 0);
            int balls = answer.GameState.PlayState.PrizeDropGame.Balls;

            // the client sends back its own multiplier: the service pays its own
            answer.GameState.PlayState.PrizeDropGame.SlotAwards[0].Multiplier = 50m;
            // Steered at slot 1, where the default multiplier is 5, the first prize ball wins 5 ×
            // 2.00 = 10, taking the balance from 98 to 108.
            answer = client.Drop(answer.GameState, "PrizeDrop", 1);
            Assert.Equal(1, answer.GameState.PlayState.PrizeDropGame.SlotId);
            Assert.Equal(10m, answer.GameState.PlayState.Won);
            Assert.Equal(108m, answer.Customer.Balance);
            Assert.Equal(10m, answer.Customer.TotalWon);

            // after a win, the draw steered at the award lands on the next slot without one
            for (int drop = 2; drop <= balls; drop++)
            {
                // Each later ball must land on slot 2 and win nothing, so the balance stays at 108
                // until the last ball is used.
                answer = client.Drop(answer.GameState, "PrizeDrop", 1);
                Assert.Equal(2, answer.GameState.PlayState.PrizeDropGame.SlotId);
                Assert.Equal(0m, answer.GameState.PlayState.Won);
                Assert.Equal(108m, answer.Customer.Balance);
            }

            // Only the one 2.00 stake is spent for the whole play; after the last ball the play is
            // complete and a further drop is refused.
            Assert.Equal(2m, answer.Customer.TotalSpent);
            Assert.Equal(108m, client.Store.GetCustomer(GameClient.Player).Balance);
            Assert.True(client.Store.GetLastPlay(GameClient.Player, GameClient.AppPid).IsComplete);
            Assert.Equal("Play 1 is already over", GameClient.Refusal(() => client.Drop(answer.GameState, "PrizeDrop", 1)));
        }

        [Theory]
        [MemberData(nameof(GameClient.AllServices), MemberType = typeof(GameClient))]
        public void KioskHostAnswersEachRequestLineOnOneLine(string serviceName)
        {
            // Main reads its customers from a file, so the two test customers are written there as
            // the XML list it deserializes.
            string customersFile = Path.GetTempFileName();
            File.WriteAllText(customersFile, XmlHelper.SerializeObject(GameClient.Customers().ToList()));
            // Each request is serialized without indentation, so it fits on the one line the
            // host's ReadLine loop takes; the third names an unknown customer.
            string[] requests =
            {
                GameClient.Request("ini", new GameMessage() { Customer = new Customer() { CustNo = GameClient.Player } }),
                GameClient.Request("play", new GameMessage()
                {
                    Customer = new Customer() { CustNo = GameClient.Player },
                    GameState = new GameState() { PlayState = new PlayState() { Action = "BallDrop", Stake = 1.00m } }
                }),
                GameClient.Request("ini", new GameMessage() { Customer = new Customer() { CustNo = 4242 } })
            };
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            int exitCode;
            try
            {
                // Main keeps whatever Console.Out is at its start as its answer writer and sends
                // the console to standard error, so output receives only the answers.
                Console.SetIn(new StringReader(string.Join("\n", requests) + "\n"));
                Console.SetOut(output);
                exitCode = Program.Main(new[] { serviceName, GameClient.AppPid, customersFile });
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
                File.Delete(customersFile);
            }

            Assert.Equal(0, exitCode);
            // Answers end with Environment.NewLine; dropping empty entries discards the split's
            // trailing empty string.
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            GameResponse ini = XmlHelper.DeserializeObject<GameResponse>(lines[0]);
            Assert.Equal(100m, XmlHelper.DeserializeObject<GameMessage>(ini.Payload).Customer.Balance);
            GameResponse play = XmlHelper.DeserializeObject<GameResponse>(lines[1]);
            Assert.Equal(99m, XmlHelper.DeserializeObject<GameMessage>(play.Payload).Customer.Balance);
            // The unknown customer doesn't end the loop: Main catches the exception and writes its
            // message after Error: on that request's line.
            Assert.Equal("Error: Unknown customer", lines[2]);
        }
    }
}
