/*
 * Runs a multi-level ball-drop casino game behind one XML request and response entry point:
 * ProcessRequest parses a GameRequest, ProcessAction sends "ini" to ProcessIni and "play" to
 * ProcessPlay, and the reply is serialized back to XML. A play opens with a staked BallDrop that
 * can award balls for four bonus levels, which are then dropped one at a time until none remain.
 * Each step is stored through ICasinoGameDal and charged or paid through UpdateBalance. GetSlot2
 * picks where each ball lands and steers outcomes with CompState balances, which DoPlay debits by
 * the configured Rtp share of each stake and credits back with each win. Clients may rearrange
 * award slots, but ValidateLevelModel accepts only layouts that hold the same awards as the
 * defaults.
 */
using Casino.CashDrop.Domain.Objects;
using Casino.Domain.Entities;
using Casino.Domain.Helpers;
using Casino.Domain.Objects;
using Casino.Game.Dal;
using System;
using System.Collections.Generic;

namespace Casino.CashDrop.Domain.Services
{
    /// <summary>
    /// Keeps per-request state in fields (_appPid, _gameRequest, _customer) that ProcessRequest and
    /// the play methods set and then read in turn, so a second request handled on the same instance
    /// overwrites what the first one stored.
    /// </summary>
    public class KioskCatB3CasinoGameService : ICasinoGameService
    {
        /// <summary>
        /// Data access for customers, plays and balances; ProcessIni and ProcessPlay make every
        /// call to it in this class.
        /// </summary>
        private ICasinoGameDal _casinoGameDal;
        /// <summary>
        /// Supplies Rtp, which DoPlay splits into the base and jackpot shares debited from
        /// CompState on each stake.
        /// </summary>
        private ICasinoGameConfiguration _casinoGameConfiguration;

        /// <summary>
        /// Application id set by ProcessRequest; used to look up the customer's last play and
        /// stamped on each new Play as AppNo.
        /// </summary>
        private string _appPid;
        /// <summary>
        /// Last deserialized request envelope; only its Action and Payload are read, right after it
        /// is set.
        /// </summary>
        private GameRequest _gameRequest;
        /// <summary>
        /// Customer loaded by ProcessIni or ProcessPlay for the current request; ProcessPlay checks
        /// its Balance against the step's stake and passes it to NewPlay and UpdateBalance.
        /// </summary>
        private Customer _customer;

        /// <summary>
        /// Default award layouts for the five levels, built once in the constructor. Every fresh
        /// level is a CloneGameLevel copy of one of these, and ValidateLevelModel measures client
        /// layouts against their SlotAwards.
        /// </summary>
        private GameLevel DefaultBallDropLevelModel;
        private GameLevel DefaultPrizeDropLevelModel;
        private GameLevel DefaultSuperDropLevelModel;
        private GameLevel DefaultMegaDropLevelModel;
        private GameLevel DefaultUltimateDropLevelModel;

        /// <summary>
        /// Fixed jackpot amount. A Jackpot award pays this sum as it stands, not times the stake,
        /// and DoPlay and GetSlot2 treat an Ultimate win or award multiplier at or above it as the
        /// jackpot.
        /// </summary>
        private decimal _jackpotValue = 500.0m;

        /// <summary>
        /// One shared source for every random draw; Next(min, max) excludes max, so Next(0,
        /// NumSlots) yields 0 to 9 for a ten-slot level.
        /// </summary>
        private Random _rnd = new Random();

        /// <summary>
        /// Builds the five default layouts, each with ten slots. A slot with no SlotAward is a
        /// landing that pays nothing and grants no balls.
        /// </summary>
        public KioskCatB3CasinoGameService(ICasinoGameDal casinoGameDal, ICasinoGameConfiguration casinoGameConfiguration)
        {
            _casinoGameDal = casinoGameDal;
            _casinoGameConfiguration = casinoGameConfiguration;

            Console.WriteLine("KioskCatB3CasinoGameService: Rtp {0}", _casinoGameConfiguration.Rtp);

            // Ball drop layout: slot 0 grants prize-drop balls, slot 4 mega-drop balls and slot 9
            // super-drop balls. It has no cash slots, so with this layout the staked ball drop
            // pays only through the balls it awards.
            DefaultBallDropLevelModel = new GameLevel();
            DefaultBallDropLevelModel.NumSlots = 10;
            DefaultBallDropLevelModel.SlotAwards = new List<SlotAward>();
            SlotAward slotAward;
            slotAward = new SlotAward();
            slotAward.SlotId = 0;
            slotAward.Type = SlotAwardTypes.Prizes;
            DefaultBallDropLevelModel.SlotAwards.Add(slotAward);
            slotAward = new SlotAward();
            slotAward.SlotId = 4;
            slotAward.Type = SlotAwardTypes.Megas;
            DefaultBallDropLevelModel.SlotAwards.Add(slotAward);
            slotAward = new SlotAward();
            slotAward.SlotId = 9;
            slotAward.Type = SlotAwardTypes.Supers;
            DefaultBallDropLevelModel.SlotAwards.Add(slotAward);

            // Prize drop layout: slot 1 pays 5 times the stake and slot 8 pays 15 times.
            DefaultPrizeDropLevelModel = new GameLevel();
            DefaultPrizeDropLevelModel.NumSlots = 10;
            DefaultPrizeDropLevelModel.SlotAwards = new List<SlotAward>();
            slotAward = new SlotAward();
            slotAward.SlotId = 1;
            slotAward.Type = SlotAwardTypes.Multiplier;
            slotAward.Multiplier = 5m;
            DefaultPrizeDropLevelModel.SlotAwards.Add(slotAward);
            slotAward = new SlotAward();
            slotAward.SlotId = 8;
            slotAward.Type = SlotAwardTypes.Multiplier;
            slotAward.Multiplier = 15m;
            DefaultPrizeDropLevelModel.SlotAwards.Add(slotAward);

            // Super drop layout: the same slots as the prize drop, paying 10 and 30 times the
            // stake.
            DefaultSuperDropLevelModel = new GameLevel();
            DefaultSuperDropLevelModel.NumSlots = 10;
            DefaultSuperDropLevelModel.SlotAwards = new List<SlotAward>();
            slotAward = new SlotAward();
            slotAward.SlotId = 1;
            slotAward.Type = SlotAwardTypes.Multiplier;
            slotAward.Multiplier = 10m;
            DefaultSuperDropLevelModel.SlotAwards.Add(slotAward);
            slotAward = new SlotAward();
            slotAward.SlotId = 8;
            slotAward.Type = SlotAwardTypes.Multiplier;
            slotAward.Multiplier = 30m;
            DefaultSuperDropLevelModel.SlotAwards.Add(slotAward);

            // Mega drop layout: 20 times on slots 1 and 8, 50 times on slot 4, and slot 6 grants
            // ultimate balls. It is the only default layout with an Ultimate award, so it is the
            // one way into the ultimate level.
            DefaultMegaDropLevelModel = new GameLevel();
            DefaultMegaDropLevelModel.NumSlots = 10;
            DefaultMegaDropLevelModel.SlotAwards = new List<SlotAward>();
            slotAward = new SlotAward();
            slotAward.SlotId = 1;
            slotAward.Type = SlotAwardTypes.Multiplier;
            slotAward.Multiplier = 20m;
            DefaultMegaDropLevelModel.SlotAwards.Add(slotAward);
            slotAward = new SlotAward();
            slotAward.SlotId = 8;
            slotAward.Type = SlotAwardTypes.Multiplier;
            slotAward.Multiplier = 20m;
            DefaultMegaDropLevelModel.SlotAwards.Add(slotAward);
            slotAward = new SlotAward();
            slotAward.SlotId = 4;
            slotAward.Type = SlotAwardTypes.Multiplier;
            slotAward.Multiplier = 50m;
            DefaultMegaDropLevelModel.SlotAwards.Add(slotAward);
            slotAward = new SlotAward();
            slotAward.SlotId = 6;
            slotAward.Type = SlotAwardTypes.Ultimate;
            DefaultMegaDropLevelModel.SlotAwards.Add(slotAward);

            // Ultimate drop layout: 20 times on slots 1 and 8, and the jackpot on slot 4.
            DefaultUltimateDropLevelModel = new GameLevel();
            DefaultUltimateDropLevelModel.NumSlots = 10;
            DefaultUltimateDropLevelModel.SlotAwards = new List<SlotAward>();
            slotAward = new SlotAward();
            slotAward.SlotId = 1;
            slotAward.Type = SlotAwardTypes.Multiplier;
            slotAward.Multiplier = 20m;
            DefaultUltimateDropLevelModel.SlotAwards.Add(slotAward);
            slotAward = new SlotAward();
            slotAward.SlotId = 8;
            slotAward.Type = SlotAwardTypes.Multiplier;
            slotAward.Multiplier = 20m;
            DefaultUltimateDropLevelModel.SlotAwards.Add(slotAward);
            slotAward = new SlotAward();
            slotAward.SlotId = 4;
            slotAward.Type = SlotAwardTypes.Jackpot;
            // The jackpot award stores the flat amount in Multiplier. DoUltimateDrop pays it
            // without multiplying by the stake, and GetSlot2 matches it exactly when it forces a
            // jackpot.
            slotAward.Multiplier = _jackpotValue;
            DefaultUltimateDropLevelModel.SlotAwards.Add(slotAward);
        }

        /// <summary>
        /// Uses an Rtp of 80, which DoPlay splits into 60 for the base comp and 20 for the jackpot
        /// comp.
        /// </summary>
        public KioskCatB3CasinoGameService(ICasinoGameDal casinoGameDal) 
            : this(casinoGameDal, new CasinoGameConfiguration { Rtp = 80.0m })
        {
        }

        /// <summary>
        /// Entry point. It stores appPid for the later DAL calls, then deserializes the request,
        /// dispatches it and serializes the GameResponse back to XML; exceptions thrown further
        /// down reach the caller unchanged.
        /// </summary>
        public string ProcessRequest(string appPid, string request)
        {
            _appPid = appPid;
            _gameRequest = XmlHelper.DeserializeObject<GameRequest>(request);
            var response = ProcessAction(_gameRequest.Action, _gameRequest.Payload);
            return XmlHelper.SerializeObject(response);
        }

        /// <summary>
        /// Routes the two known actions; any other value ends in the exception below.
        /// </summary>
        private GameResponse ProcessAction(string action, string payload)
        {
            switch (action)
            {
                case "ini": return ProcessIni(payload);
                case "play": return ProcessPlay(payload);
            }
            throw new Exception("Unknown action");
        }

        /// <summary>
        /// Starts a session. It loads the customer, offers stakes of 0.50, 1.00 and 2.00, and
        /// returns fresh copies of all five default layouts so the client can draw the board.
        /// Nothing is written through the DAL here.
        /// </summary>
        private GameResponse ProcessIni(string payload)
        {
            GameMessage request;

            request = XmlHelper.DeserializeObject<GameMessage>(payload);
            // request.Customer must be present in the payload; an unknown CustNo stops the request
            // before any state is built.
            _customer = _casinoGameDal.GetCustomer( request.Customer.CustNo );
            if (_customer == null) {
                throw new ApplicationException("Unknown customer");
            }

            GameMessage response = new GameMessage();

            response.GameConfig = new GameConfig();
            response.GameConfig.StakeOptions = new decimal[] { 0.50m, 1.00m, 2.00m };

            response.Customer = _customer;

            Play p = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);

            response.GameState = new GameState();
            response.GameState.PlayState = new PlayState();
            // The clones share the defaults' SlotAwards lists (see CloneGameLevel), so the layouts
            // returned are exactly the default ones.
            response.GameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
            response.GameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
            response.GameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
            response.GameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
            response.GameState.PlayState.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);

            GameResponse gameResponse = new GameResponse();
            gameResponse.Action = "ini";
            gameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(response);
            return gameResponse;
        }

        /// <summary>
        /// Handles one step of a play. With PlayId 0 it opens a new play, which must begin with
        /// BallDrop; otherwise it resumes the customer's last play, which must match the id, belong
        /// to the customer and be unfinished. After DoPlay it checks funds, creates the Play row if
        /// the play is new, adds the step to the running totals and marks the play complete when no
        /// bonus balls remain. It then saves state, balance and completion in that order. A payload
        /// without GameState skips all of this and returns a null GameState.
        /// </summary>
        private GameResponse ProcessPlay(string payload)
        {
            GameMessage response = null;

            GameMessage request = XmlHelper.DeserializeObject<GameMessage>(payload);
            _customer = _casinoGameDal.GetCustomer(request.Customer.CustNo);
            if (_customer == null) {
                throw new ApplicationException("Unknown customer");
            }

            // Starts null and stays null when the request has no GameState. Otherwise it becomes
            // the stored state of the last play, or a new one, and it is what gets saved and
            // returned.
            GameState serverGameState = null;
            // The client's state supplies only the action, the stake and any rearranged layouts;
            // balls, Pop and wins are always taken from the server state.
            GameState clientGameState = request.GameState;

            if (request.GameState != null)
            {
                if (request.GameState.PlayState == null)
                {
                    throw new Exception("PlayState Not Found");
                }

                // The last play is read even for a new play, because its stored GameState carries
                // the CompState balances that GetSlot2 relies on from one play to the next.
                Play p = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);
                if (p != null)
                {
                    serverGameState = XmlHelper.DeserializeObject<GameState>(p.GameState);
                }

                // A non-zero PlayId must name the customer's last play; the checks below reject a
                // stale id, a play of another customer, or one that has already ended.
                if (request.GameState.PlayState.PlayId != 0)
                {
                    // Is a ongoing play
                    if (p == null)
                    {
                        throw new ApplicationException(string.Format("Play {0} not found", request.GameState.PlayState.PlayId));
                    }

                    if (p.PlayId != request.GameState.PlayState.PlayId)
                    {
                        throw new ApplicationException(string.Format("Play {0} is not the last play", request.GameState.PlayState.PlayId));
                    }

                    if (p.CustNo != _customer.CustNo)
                    {
                        throw new ApplicationException(string.Format("Mismatching CustNo"));
                    }

                    // A completed play refuses further drops; the client has to open a new one
                    // with PlayId 0.
                    if (p.IsComplete)
                    {
                        throw new ApplicationException(string.Format("Play {0} is already over", request.GameState.PlayState.PlayId));
                    }

                    // Adopts any valid rearranged layouts from the client into the state
                    // deserialized from the last play before the drop runs.
                    UpdateLevelModels(request.GameState.PlayState, serverGameState.PlayState);
                    serverGameState.PlayState.StartCode = request.GameState.PlayState.StartCode;

                    DoPlay(ref serverGameState, ref clientGameState);
                } else {

                    // Is a new play
                    p = new Play();
                    p.CustNo = _customer.CustNo;
                    // The Play fields are filled now, but the row is created only after DoPlay and
                    // the funds check succeed, so a refused stake leaves no Play behind.
                    p.AppNo = _appPid;
                    p.WhenStartedUtc = DateTime.UtcNow;
                    p.IsComplete = false;
                    p.State = "Start";
                    // Only a BallDrop can open a play; the bonus drops need balls that only an
                    // existing play holds.
                    if (request.GameState.PlayState.Action == "BallDrop")
                    {
                        // First play for this customer and app: the comp balances begin from a new
                        // CompState.
                        if (serverGameState == null)
                        {
                            serverGameState = new GameState();
                            serverGameState.CompState = new CompState();
                        }
                        // A fresh PlayState drops the previous play's levels and totals, while the
                        // CompState from that play is kept.
                        serverGameState.PlayState = new PlayState();
                        serverGameState.PlayState.StartCode = request.GameState.PlayState.StartCode;
                        DoPlay(ref serverGameState, ref clientGameState);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Invalid Action: {0}", request.GameState.PlayState.Action));
                    }


                }

                // Checked after DoPlay because Staked is known only once the action has run: the
                // client stake for BallDrop, the level's Pop for bonus drops. A throw here comes
                // before any DAL write, so nothing of this step is stored.
                if (_customer.Balance < serverGameState.PlayState.Staked)
                {
                    throw new ApplicationException("Not enough funds");
                }

                // A new play gets its row only now. Copying p.PlayId into the state before it is
                // serialized lets the next request's PlayId check match it.
                if (request.GameState.PlayState.PlayId == 0)
                {
                    _casinoGameDal.NewPlay(_customer, p);
                    serverGameState.PlayState.PlayId = p.PlayId;
                }

                serverGameState.PlayState.TotalStaked += serverGameState.PlayState.Staked;
                // GetSlot2 reads TotalWon on later steps: once it is above zero, every further
                // drop in this play lands on a slot with no award.
                serverGameState.PlayState.TotalWon += serverGameState.PlayState.Won;

                // The play ends when all four bonus levels are out of balls; the ball drop level's
                // own count is not part of this test.
                if (serverGameState.PlayState.PrizeDropGame.Balls <= 0
                    && serverGameState.PlayState.SuperDropGame.Balls <= 0
                    && serverGameState.PlayState.MegaDropGame.Balls <= 0
                    && serverGameState.PlayState.UltimateDropGame.Balls <= 0)
                {
                    p.State = "Complete";
                    p.IsComplete = true;
                }

                // The pact records this step's stake (Vtp) and win (Vtw) with the full serialized
                // state, which also becomes p.GameState so that the next request resumes from it.
                Pact pact = new Pact();
                pact.PlayId = p.PlayId;
                pact.CustNo = p.CustNo;
                pact.AppNo = p.AppNo;
                pact.Vtp = serverGameState.PlayState.Staked;
                pact.Vtw = serverGameState.PlayState.Won;
                pact.Data = XmlHelper.SerializeObject<GameState>(serverGameState);

                p.PactId = pact.PactId;

                // Save changes to pact
                p.GameState = pact.Data;
                // State is saved before the balance moves, and the play is ended last.
                _casinoGameDal.UpdatePlay(p);
                // Both this step's stake and win are passed; for a bonus drop the stake is the
                // level's Pop.
                _casinoGameDal.UpdateBalance(_customer, p, serverGameState.PlayState.Staked, serverGameState.PlayState.Won);
                if (p.IsComplete)
                {
                    _casinoGameDal.EndPlay(p);
                }
            }

            // The reply carries the server state, so the client sees the layouts, balls and wins
            // that were saved.
            response = new GameMessage();
            response.Customer = _customer;
            response.GameState = serverGameState;

            GameResponse gameResponse = new GameResponse();
            gameResponse.Action = "play";
            gameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(response);

            return gameResponse;
        }

        private int GetSlot(GameLevel levelModel, int startCode)
        {

            if (startCode > 0 && startCode <= levelModel.NumSlots)
            {
                return startCode - 1;
            }

            return _rnd.Next(0, levelModel.NumSlots);
        }

        /// <summary>
        /// Picks where a ball lands on gameLevel, steering the result with CompState. Once the play
        /// has any win, the ball goes to a slot with no award. Otherwise, without CompState the
        /// slot is uniform. With CompState, an ultimate drop may first be forced onto the jackpot,
        /// then a loss chance set by BaseComp in stakes may force an empty slot, and failing that
        /// any slot except the jackpot one is drawn. Each forced pick redraws until it finds a
        /// matching slot, so the layout must hold one.
        /// </summary>
        private int GetSlot2(GameState serverGameState, GameLevel gameLevel)
        {
            int slot = -1;

            // A mega drop made while ultimate balls are still pending only logs here, then reaches
            // the block at the end of the method, which lands it on a slot with no award.
            if (gameLevel == serverGameState.PlayState.MegaDropGame
                && serverGameState.PlayState.UltimateDropGame.Balls > 0)
            {
                Console.WriteLine("Hello");
            }
            else if (serverGameState.PlayState.TotalWon <= 0.00M)
            {

                // With no CompState there is nothing to steer by, so every slot, award or not, is
                // equally likely.
                if (serverGameState.CompState == null)
                {
                    return _rnd.Next(0, gameLevel.NumSlots);
                }

                int percent = 0;

                // DoUltimateDrop sets Action just before this call, so this path runs only for
                // ultimate drops.
                if (serverGameState.PlayState.Action == "UltimateDrop")
                {
                    // Jackpots

                    percent = 0;
                    // The jackpot chance grows as JackComp falls. With Rtp 80 each unit staked
                    // takes 0.20 from JackComp, so starting from zero, 350 units staked bring it
                    // to -70 and a 5 in 100 chance; at -140 (700 units) the jackpot is certain.
                    if (serverGameState.CompState.JackComp <= -140.00m)
                    {
                        percent = 100;
                    }
                    else if (serverGameState.CompState.JackComp <= -112.00m)
                    {
                        percent = 30;
                    }
                    else if (serverGameState.CompState.JackComp <= -91.00m)
                    {
                        percent = 10;
                    }
                    else if (serverGameState.CompState.JackComp <= -70.00m)
                    {
                        percent = 5;
                    }
                    else
                    {
                        percent = 0;
                    }

                    // Next(0, 100) gives 0 to 99, so percent is a chance out of 100.
                    if (_rnd.Next(0, 100) < percent)
                    {
                        // Jackpot
                        SlotAward slotAward;
                        // Redraws until it reaches the Jackpot award worth exactly _jackpotValue.
                        // ValidateLevelModel keeps that award in any ultimate layout it accepts,
                        // so the loop can find it.
                        do
                        {
                            slot = _rnd.Next(0, gameLevel.NumSlots);
                            slotAward = FindSlotAward(gameLevel.SlotAwards, slot);
                        }
                        while (slotAward == null || (slotAward.Type != SlotAwardTypes.Jackpot || slotAward.Multiplier != _jackpotValue));
                        return slot;
                    }
                }

                // BaseComp measured in stakes. With a 1.00 stake, a BaseComp of -15.00 gives -15,
                // which falls in the -25 to -12.5 band and sets a 35 in 100 loss chance. Stake
                // comes from the play's BallDrop, which refuses anything under 0.01.
                decimal baseCompStakes = serverGameState.CompState.BaseComp / serverGameState.PlayState.Stake;

                percent = 0;

                // The further BaseComp is below zero, meaning less has been paid back than the
                // base share of the stakes, the less often the ball is forced onto an empty slot;
                // the further above zero, the more often.
                if (baseCompStakes <= -25.0m)
                {
                    percent = 20;
                }
                else if (baseCompStakes <= -12.5m)
                {
                    percent = 35;
                }
                else if (baseCompStakes <= 12.5m)
                {
                    percent = 50;
                }
                else if (baseCompStakes <= 25.0m)
                {
                    percent = 65;
                }
                else
                {
                    percent = 80;
                }

                if (_rnd.Next(0, 100) < percent)
                {
                    // Loss
                    SlotAward slotAward;
                    // Redraws until the slot has no award; every default layout leaves at least
                    // six of its ten slots empty, and validation keeps the award count fixed.
                    do
                    {
                        slot = _rnd.Next(0, gameLevel.NumSlots);
                        slotAward = FindSlotAward(gameLevel.SlotAwards, slot);
                    }
                    while (slotAward != null);
                    return slot;
                }

                

                percent = 0;

                if (baseCompStakes <= -25.0m)
                {
                    percent = 25;
                }
                else if (baseCompStakes <= -12.5m)
                {
                    percent = 10;
                }
                else if (baseCompStakes <= 12.5m)
                {
                    percent = 0;
                }
                else if (baseCompStakes <= 12.5m)
                {
                    percent = 0;
                }
                else
                {
                    percent = 0;
                }

                percent = 0; // hack

                if (_rnd.Next(0, 100) < percent)
                {
                    // Small Prize
                    SlotAward slotAward;
                    do
                    {
                        slot = _rnd.Next(0, gameLevel.NumSlots);
                        slotAward = FindSlotAward(gameLevel.SlotAwards, slot);
                    }
                    while (slotAward == null);
                    return slot;
                }


                // No forced outcome: any slot is drawn except one whose award multiplier is
                // _jackpotValue or more, so on this path the jackpot slot is never hit.
                SlotAward slotAward2;
                do
                {
                    slot = _rnd.Next(0, gameLevel.NumSlots);
                    slotAward2 = FindSlotAward(gameLevel.SlotAwards, slot);
                }
                while (slotAward2 != null && slotAward2.Multiplier >= _jackpotValue);
                return slot;
            }
            else
            {
                // TotalWon holds only wins from earlier steps of this play, since ProcessPlay adds
                // Won after DoPlay returns; the current step's win is not yet in it.
                SlotAward slotAward;
                do
                {
                    slot = _rnd.Next(0, gameLevel.NumSlots);
                    slotAward = FindSlotAward(gameLevel.SlotAwards, slot);
                }
                while (slotAward != null);
                return slot;
            }

            {
                SlotAward slotAward;
                do
                {
                    slot = _rnd.Next(0, gameLevel.NumSlots);
                    slotAward = FindSlotAward(gameLevel.SlotAwards, slot);
                }
                while (slotAward != null);
                return slot;
            }
        }


        /// <summary>
        /// Copies a level's fields one by one. SlotAwards is a List, so the clone and its source
        /// share one award list. No code here adds to or edits a clone's list; UpdateLevelModels
        /// swaps in a different list, so the defaults stay as built.
        /// </summary>
        private GameLevel CloneGameLevel(GameLevel source)
        {
            GameLevel clone = new GameLevel();
            clone.Balls = source.Balls;
            clone.NumSlots = source.NumSlots;
            clone.Pop = source.Pop;
            clone.SlotAwards = source.SlotAwards;
            clone.SlotId = source.SlotId;
            clone.Win = source.Win;
            clone.Bonus = source.Bonus;
            return clone;
        }

        /// <summary>
        /// Accepts a client layout only if it has ten slots and holds exactly the awards in
        /// defaultAwards, each on its own slot within range. It compares per-type counts and
        /// multiplier totals, then the award count, then, for every award, how many awards share
        /// its type and multiplier. An unknown award type fails either tally. For example, moving
        /// the prize drop's 15x from slot 8 to slot 3 passes; turning it into 16x, or stacking both
        /// awards on slot 3, fails.
        /// </summary>
        private bool ValidateLevelModel(GameLevel levelModel, List<SlotAward> defaultAwards)
        {

            if (levelModel == null)
            {
                return false;
            }

            // Ten is the size of every default layout; the slot-range check below relies on
            // NumSlots.
            if (levelModel.NumSlots != 10)
            {
                return false;
            }

            if (levelModel.SlotAwards == null || defaultAwards == null)
            {
                return false;
            }

            decimal multiplierTotal = 0.0m;
            decimal defaultMultiplierTotal = 0.0m;

            int ballDropCount = 0;
            int defaultBallDropCount = 0;

            int superBallDropCount = 0;
            int defaultSuperBallDropCount = 0;

            int megaBallDropCount = 0;
            int defaultMegaBallDropCount = 0;

            int ultimateBallDropCount = 0;
            int defaultUltimateBallDropCount = 0;

            decimal jackpotTotal = 0;
            decimal defaultJackpotTotal = 0;

            int lastChanceCount = 0;
            int defaultLastChanceCount = 0;

            decimal lastChanceTotal = 0.0m;
            decimal defaultLastChanceTotal = 0.0m;


            // Tally of the client layout: Multiplier, Jackpot and Pops awards add up their
            // multiplier values, and the ball-granting types are only counted.
            foreach (SlotAward slotAward in levelModel.SlotAwards)
            {
                switch (slotAward.Type)
                {
                    case SlotAwardTypes.Multiplier:
                        multiplierTotal += slotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Prizes:
                        ballDropCount++;
                        break;
                    case SlotAwardTypes.Supers:
                        superBallDropCount++;
                        break;
                    case SlotAwardTypes.Megas:
                        megaBallDropCount++;
                        break;
                    case SlotAwardTypes.Ultimate:
                        ultimateBallDropCount++;
                        break;
                    case SlotAwardTypes.Jackpot:
                        jackpotTotal += slotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Pops:
                        lastChanceCount++;
                        lastChanceTotal += slotAward.Multiplier;
                        break;
                    default:
                        return false;
                }
            }

            // The same tally for the default layout, so the comparisons below are like for like.
            foreach (SlotAward defaultSlotAward in defaultAwards)
            {
                switch (defaultSlotAward.Type)
                {
                    case SlotAwardTypes.Multiplier:
                        defaultMultiplierTotal += defaultSlotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Prizes:
                        defaultBallDropCount++;
                        break;
                    case SlotAwardTypes.Supers:
                        defaultSuperBallDropCount++;
                        break;
                    case SlotAwardTypes.Megas:
                        defaultMegaBallDropCount++;
                        break;
                    case SlotAwardTypes.Ultimate:
                        defaultUltimateBallDropCount++;
                        break;
                    case SlotAwardTypes.Jackpot:
                        defaultJackpotTotal += defaultSlotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Pops:
                        defaultLastChanceCount++;
                        defaultLastChanceTotal += defaultSlotAward.Multiplier;
                        break;
                    default:
                        return false;
                }
            }

            // Totals can match while the awards differ, for example 5x and 15x against 10x and
            // 10x; the per-award count check further down catches that.
            if (multiplierTotal != defaultMultiplierTotal)
            {
                return false;
            }

            if (ballDropCount != defaultBallDropCount)
            {
                return false;
            }
            if (superBallDropCount != defaultSuperBallDropCount)
            {
                return false;
            }
            if (megaBallDropCount != defaultMegaBallDropCount)
            {
                return false;
            }
            if (ultimateBallDropCount != defaultUltimateBallDropCount)
            {
                return false;
            }
            if (jackpotTotal != defaultJackpotTotal)
            {
                return false;
            }
            if (lastChanceCount != defaultLastChanceCount)
            {
                return false;
            }
            if (lastChanceTotal != defaultLastChanceTotal)
            {
                return false;
            }

            // The default awards, each on a slot of its own: moved, but not changed
            if (levelModel.SlotAwards.Count != defaultAwards.Count)
            {
                return false;
            }
            foreach (SlotAward slotAward in levelModel.SlotAwards)
            {
                // A slot id outside 0 to 9, or a second award on a slot already taken, fails:
                // FindSlotAward returns the first award with that id, which is not this one when
                // two awards share it.
                if (slotAward.SlotId < 0 || slotAward.SlotId >= levelModel.NumSlots || FindSlotAward(levelModel.SlotAwards, slotAward.SlotId) != slotAward)
                {
                    return false;
                }
                // Counts the awards equal in type and multiplier on both sides; with the overall
                // counts already equal, matching every group means both lists hold the same
                // awards.
                if (levelModel.SlotAwards.FindAll(a => a.Type == slotAward.Type && a.Multiplier == slotAward.Multiplier).Count !=
                    defaultAwards.FindAll(a => a.Type == slotAward.Type && a.Multiplier == slotAward.Multiplier).Count)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Linear search that returns the first award on slotId, or null for an empty slot; the
        /// drop methods treat null as a landing that pays nothing.
        /// </summary>
        private SlotAward FindSlotAward(List<SlotAward> slotAwards, int slotId)
        {
            foreach (var slotAward in slotAwards)
            {
                if (slotId == slotAward.SlotId)
                {
                    return slotAward;
                }
            }
            return null;
        }

        /// <summary>
        /// For each of the five levels, takes the client's award layout when it validates against
        /// that level's default, and fills a level still missing on the server with a default
        /// clone. Only SlotAwards comes from the client; balls, Pop, wins and bonuses stay the
        /// server's.
        /// </summary>
        private void UpdateLevelModels(PlayState inModel, PlayState outModel)
        {

            // A missing or rejected client layout is ignored, and the server keeps its current
            // one.
            if (inModel.BallDropGame != null && ValidateLevelModel(inModel.BallDropGame, DefaultBallDropLevelModel.SlotAwards))
            {
                outModel.BallDropGame.SlotAwards = inModel.BallDropGame.SlotAwards;
            }
            if (outModel.BallDropGame == null)
            {
                outModel.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
            }

            if (inModel.PrizeDropGame != null && ValidateLevelModel(inModel.PrizeDropGame, DefaultPrizeDropLevelModel.SlotAwards))
            {
                outModel.PrizeDropGame.SlotAwards = inModel.PrizeDropGame.SlotAwards;
            }
            if (outModel.PrizeDropGame == null)
            {
                outModel.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
            }

            if (inModel.SuperDropGame != null && ValidateLevelModel(inModel.SuperDropGame, DefaultSuperDropLevelModel.SlotAwards))
            {
                outModel.SuperDropGame.SlotAwards = inModel.SuperDropGame.SlotAwards;
            }
            if (outModel.SuperDropGame == null)
            {
                outModel.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
            }

            if (inModel.MegaDropGame != null && ValidateLevelModel(inModel.MegaDropGame, DefaultMegaDropLevelModel.SlotAwards))
            {
                outModel.MegaDropGame.SlotAwards = inModel.MegaDropGame.SlotAwards;
            }
            if (outModel.MegaDropGame == null)
            {
                outModel.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
            }

            if (inModel.UltimateDropGame != null && ValidateLevelModel(inModel.UltimateDropGame, DefaultUltimateDropLevelModel.SlotAwards))
            {
                outModel.UltimateDropGame.SlotAwards = inModel.UltimateDropGame.SlotAwards;
            }
            if (outModel.UltimateDropGame == null)
            {
                outModel.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);
            }

        }

        /// <summary>
        /// Runs one drop on the server state. It clears the step's Won and every level's Win and
        /// Bonus, dispatches on the client's Action, then updates CompState. Vtp and Vtw collect
        /// the totals staked and won. BaseComp and JackComp are each debited their share of the
        /// stake and credited with the wins that belong to them, so a negative value means less has
        /// been paid out than that share.
        /// </summary>
        public void DoPlay(ref GameState serverGameState, ref GameState clientGameState)
        {

            // Clearing every level first means the comp credits at the end see only the win of the
            // level this step played.
            serverGameState.PlayState.Won = 0m;

            if (serverGameState.PlayState.BallDropGame != null)
            {
                serverGameState.PlayState.BallDropGame.Win = 0m;
                serverGameState.PlayState.BallDropGame.Bonus = 0;
            }

            if (serverGameState.PlayState.PrizeDropGame != null)
            {
                serverGameState.PlayState.PrizeDropGame.Win = 0m;
                serverGameState.PlayState.PrizeDropGame.Bonus = 0;
            }

            if (serverGameState.PlayState.SuperDropGame != null)
            {
                serverGameState.PlayState.SuperDropGame.Win = 0m;
                serverGameState.PlayState.SuperDropGame.Bonus = 0;
            }

            if (serverGameState.PlayState.MegaDropGame != null)
            {
                serverGameState.PlayState.MegaDropGame.Win = 0m;
                serverGameState.PlayState.MegaDropGame.Bonus = 0;
            }

            if (serverGameState.PlayState.UltimateDropGame != null)
            {
                serverGameState.PlayState.UltimateDropGame.Win = 0m;
                serverGameState.PlayState.UltimateDropGame.Bonus = 0;
            }

            // The action comes from the client state; each bonus drop method rechecks the server's
            // ball count before it spends a ball.
            if (clientGameState.PlayState.Action == "BallDrop")
            {
                DoBallDrop(ref serverGameState, ref clientGameState);
            }
            else if (clientGameState.PlayState.Action == "PrizeDrop")
            {
                DoPrizeDrop(ref serverGameState, ref clientGameState);
            }
            else if (clientGameState.PlayState.Action == "SuperDrop")
            {
                DoSuperDrop(ref serverGameState, ref clientGameState);
            }
            else if (clientGameState.PlayState.Action == "MegaDrop")
            {
                DoMegaDrop(ref serverGameState, ref clientGameState);
            }
            else if (clientGameState.PlayState.Action == "UltimateDrop")
            {
                DoUltimateDrop(ref serverGameState, ref clientGameState);
            }
            else
            {
                throw new ApplicationException(string.Format("Invalid Action {0}", clientGameState.PlayState.Action));
            }

            if (serverGameState.CompState != null)
            {
                serverGameState.CompState.Vtp += serverGameState.PlayState.Staked;
                serverGameState.CompState.Vtw += serverGameState.PlayState.Won;

                // Of the configured Rtp, 20 points go to the jackpot comp and the rest to the base
                // comp. With Rtp 80 and 2.00 staked, BaseComp drops by 1.20 and JackComp by 0.40.
                decimal jackpotMult = 20.0m;
                decimal baseMult = _casinoGameConfiguration.Rtp - jackpotMult;
                serverGameState.CompState.BaseComp -= (baseMult / 100.0m) * serverGameState.PlayState.Staked;
                serverGameState.CompState.JackComp -= (jackpotMult / 100.0m) * serverGameState.PlayState.Staked;

                Console.WriteLine("Rtp: {0}", _casinoGameConfiguration.Rtp);
                Console.WriteLine("BaseComp: {0}", serverGameState.CompState.BaseComp);
                Console.WriteLine("JackComp: {0}", serverGameState.CompState.JackComp);

                // Pslw counts staked steps since the last win: a staked step adds one, a winning
                // step resets it to zero, and a step that neither stakes nor wins leaves it as it
                // is.
                if (serverGameState.PlayState.Staked > 0.0m)
                {
                    serverGameState.CompState.Pslw += 1;
                }
                if (serverGameState.PlayState.Won > 0.0m)
                {
                    serverGameState.CompState.Pslw = 0;
                }

                // Each level's win is credited back to BaseComp in full, offsetting the stake
                // share it was debited.
                if (serverGameState.PlayState.BallDropGame.Win > 0)
                {
                    serverGameState.CompState.BaseComp += serverGameState.PlayState.BallDropGame.Win;
                }
                if (serverGameState.PlayState.PrizeDropGame.Win > 0)
                {
                    serverGameState.CompState.BaseComp += serverGameState.PlayState.PrizeDropGame.Win;
                }
                if (serverGameState.PlayState.SuperDropGame.Win > 0)
                {
                    serverGameState.CompState.BaseComp += serverGameState.PlayState.SuperDropGame.Win;
                }
                if (serverGameState.PlayState.MegaDropGame.Win > 0)
                {
                    serverGameState.CompState.BaseComp += serverGameState.PlayState.MegaDropGame.Win;
                }
                if (serverGameState.PlayState.UltimateDropGame.Win > 0)
                {
                    // An ultimate win below _jackpotValue counts as base play, while 500 or more
                    // goes to JackComp. Paying the jackpot therefore lifts JackComp by 500; from
                    // -140 it rises to 360, and the forced jackpot chance drops to zero.
                    if (serverGameState.PlayState.UltimateDropGame.Win < _jackpotValue)
                    {
                        serverGameState.CompState.BaseComp += serverGameState.PlayState.UltimateDropGame.Win;
                    }
                    else
                    {
                        serverGameState.CompState.JackComp += serverGameState.PlayState.UltimateDropGame.Win;
                    }
                }
            }
        }

        /// <summary>
        /// The staked opening drop. It takes the client's stake as both Stake and Staked, rebuilds
        /// all five levels from the defaults, applies any valid client layouts, lands one ball and
        /// turns the award into a win or bonus balls. Stake stays in the state and prices every
        /// later multiplier win of the play.
        /// </summary>
        private void DoBallDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            // Stakes under 0.01, zero and negatives included, are refused; this also keeps
            // GetSlot2 from dividing BaseComp by a zero stake later in the play.
            if (clientGameState.PlayState.Stake < 0.01m)
            {
                throw new ApplicationException("Illegal stake value");
            }

            serverGameState.PlayState.Action = "BallDrop";
            serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Won = 0m;

            // Every level starts again from its default here, so levels from any earlier state are
            // not carried over.
            serverGameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
            serverGameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
            serverGameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
            serverGameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
            serverGameState.PlayState.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);

            serverGameState.PlayState.BallDropGame.Win = 0m;
            serverGameState.PlayState.BallDropGame.Bonus = 0;

            decimal totalWon = 0.0m;

            // Client layouts are applied after the reset, so a valid rearrangement survives it.
            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            // The slot is drawn after UpdateLevelModels, so it is drawn against the layout that
            // will be paid.
            int slot = GetSlot2(serverGameState, serverGameState.PlayState.BallDropGame);
            serverGameState.PlayState.BallDropGame.SlotId = slot;

            var slotAward = FindSlotAward(serverGameState.PlayState.BallDropGame.SlotAwards, slot);
            if (slotAward != null)
            {

                if (slotAward.Type == SlotAwardTypes.Multiplier)
                {
                    // Multiplier
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                if (slotAward.Type == SlotAwardTypes.Prizes)
                {
                    // Ball Drop
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    // Bonus awards on the ball drop grant 1 to 3 balls through Next(1, 4); the
                    // same awards inside bonus levels grant exactly one.
                    serverGameState.PlayState.PrizeDropGame.Balls += _rnd.Next(1, 4);
                }
                if (slotAward.Type == SlotAwardTypes.Supers)
                {
                    // Super Ball Drop
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += _rnd.Next(1, 4);
                }
                if (slotAward.Type == SlotAwardTypes.Megas)
                {
                    // Mega Ball Drop
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += _rnd.Next(1, 4);
                }
                if (slotAward.Type == SlotAwardTypes.Ultimate)
                {
                    // Ultimate Ball Drop
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += _rnd.Next(1, 4);
                }
                if (slotAward.Type == SlotAwardTypes.Jackpot)
                {
                    // Jackpot
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier;
                }
                // Last Chance pays multiplier times stake, gives this level one more ball and sets
                // Pop to the stake; in the bonus levels, Pop is what the next drop on that level
                // charges.
                if (slotAward.Type == SlotAwardTypes.Pops)
                {
                    // Last Chance
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.BallDropGame.Balls += 1;
                    serverGameState.PlayState.BallDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            totalWon += serverGameState.PlayState.BallDropGame.Win;

            // Won holds this step's win only; ProcessPlay adds it to TotalWon and pays it through
            // UpdateBalance.
            serverGameState.PlayState.Won = totalWon;
        }

        /// <summary>
        /// Spends one prize ball. The level must exist and hold a ball, the step is charged the
        /// level's Pop, and the landing either pays multiplier times the play's Stake or adds balls
        /// to a level. The super, mega and ultimate drops below follow the same steps on their own
        /// level.
        /// </summary>
        private void DoPrizeDrop(ref GameState serverGameState, ref GameState clientGameState)
        {

            if (serverGameState.PlayState.PrizeDropGame == null)
            {
                throw new ApplicationException("No prize drop game found");
            }

            if (serverGameState.PlayState.PrizeDropGame.Balls < 1)
            {
                throw new ApplicationException("No prize balls remaining");
            }

            serverGameState.PlayState.Action = "PrizeDrop";
            // Bonus drops are charged Pop rather than the stake; Pop is set by a Last Chance
            // landing or copied from the level it was cloned from.
            serverGameState.PlayState.Staked = serverGameState.PlayState.PrizeDropGame.Pop;
            serverGameState.PlayState.Won = 0m;

            serverGameState.PlayState.PrizeDropGame.Win = 0m;
            serverGameState.PlayState.PrizeDropGame.Bonus = 0;

            decimal totalWon = 0.0m;

            // UpdateLevelModels replaces only SlotAwards, so the ball count checked above is still
            // the server's.
            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            // The ball is spent before the draw, so a landing that grants another ball on this
            // same level, as Prizes does here, leaves the count where it was.
            serverGameState.PlayState.PrizeDropGame.Balls -= 1;

            int slot = GetSlot2(serverGameState, serverGameState.PlayState.PrizeDropGame);
            serverGameState.PlayState.PrizeDropGame.SlotId = slot;

            var slotAward = FindSlotAward(serverGameState.PlayState.PrizeDropGame.SlotAwards, slot);
            if (slotAward != null)
            {
                // With a 2.00 stake, slot 8's 15x pays 30.00.
                if (slotAward.Type == SlotAwardTypes.Multiplier)
                {
                    // Multiplier
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                if (slotAward.Type == SlotAwardTypes.Prizes)
                {
                    // Ball Drop
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Supers)
                {
                    // Super Ball Drop
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Megas)
                {
                    // Mega Ball Drop
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Ultimate)
                {
                    // Ultimate Ball Drop
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Jackpot)
                {
                    // Jackpots

                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier;
                }
                if (slotAward.Type == SlotAwardTypes.Pops)
                {
                    // Last Chance
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                    serverGameState.PlayState.PrizeDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            totalWon += serverGameState.PlayState.PrizeDropGame.Win;

            serverGameState.PlayState.Won = totalWon;
        }

        /// <summary>
        /// The same flow on the super level. A Supers landing returns the spent ball, while Prizes,
        /// Megas and Ultimate landings add one ball to those levels.
        /// </summary>
        private void DoSuperDrop(ref GameState serverGameState, ref GameState clientGameState)
        {

            if (serverGameState.PlayState.SuperDropGame == null)
            {
                throw new ApplicationException("No super drop game found");
            }

            if (serverGameState.PlayState.SuperDropGame.Balls < 1)
            {
                throw new ApplicationException("No super balls remaining");
            }

            serverGameState.PlayState.Action = "SuperDrop";
            serverGameState.PlayState.Staked = serverGameState.PlayState.SuperDropGame.Pop;
            serverGameState.PlayState.Won = 0m;

            serverGameState.PlayState.SuperDropGame.Win = 0m;
            serverGameState.PlayState.SuperDropGame.Bonus = 0;

            decimal totalWon = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            serverGameState.PlayState.SuperDropGame.Balls -= 1;

            int slot = GetSlot2(serverGameState, serverGameState.PlayState.SuperDropGame);
            serverGameState.PlayState.SuperDropGame.SlotId = slot;

            var slotAward = FindSlotAward(serverGameState.PlayState.SuperDropGame.SlotAwards, slot);
            if (slotAward != null)
            {
                // With the default layout, a 1.00 stake landing on slot 8 pays 30.00.
                if (slotAward.Type == SlotAwardTypes.Multiplier)
                {
                    // Multiplier
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                if (slotAward.Type == SlotAwardTypes.Prizes)
                {
                    // Ball Drop
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Supers)
                {
                    // Super Ball Drop
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    // Returning the spent ball lets the super level continue for as long as it
                    // keeps landing here.
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Megas)
                {
                    // Mega Ball Drop
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Ultimate)
                {
                    // Ultimate Ball Drop
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Jackpot)
                {
                    // Jackpots

                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier;
                }
                if (slotAward.Type == SlotAwardTypes.Pops)
                {
                    // Last Chance
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                    serverGameState.PlayState.SuperDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            totalWon += serverGameState.PlayState.SuperDropGame.Win;

            serverGameState.PlayState.Won = totalWon;
        }

        /// <summary>
        /// The same flow on the mega level, which in the defaults holds the only Ultimate award, on
        /// slot 6.
        /// </summary>
        private void DoMegaDrop(ref GameState serverGameState, ref GameState clientGameState)
        {

            if (serverGameState.PlayState.MegaDropGame == null)
            {
                throw new ApplicationException("No mega drop game found");
            }

            if (serverGameState.PlayState.MegaDropGame.Balls < 1)
            {
                throw new ApplicationException("No mega balls remaining");
            }

            serverGameState.PlayState.Action = "MegaDrop";
            serverGameState.PlayState.Staked = serverGameState.PlayState.MegaDropGame.Pop;
            serverGameState.PlayState.Won = 0m;

            serverGameState.PlayState.MegaDropGame.Win = 0m;
            serverGameState.PlayState.MegaDropGame.Bonus = 0;

            decimal totalWon = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            serverGameState.PlayState.MegaDropGame.Balls -= 1;

            int slot = GetSlot2(serverGameState, serverGameState.PlayState.MegaDropGame);
            serverGameState.PlayState.MegaDropGame.SlotId = slot;

            var slotAward = FindSlotAward(serverGameState.PlayState.MegaDropGame.SlotAwards, slot);
            if (slotAward != null)
            {

                // Slot 4's 50x on a 0.50 stake pays 25.00.
                if (slotAward.Type == SlotAwardTypes.Multiplier)
                {
                    // Multiplier
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                if (slotAward.Type == SlotAwardTypes.Prizes)
                {
                    // Ball Drop
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Supers)
                {
                    // Super Ball Drop
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Megas)
                {
                    // Mega Ball Drop
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Ultimate)
                {
                    // Ultimate Ball Drop
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    // This is the route into the ultimate level from bonus play; while those
                    // ultimate balls wait, GetSlot2 keeps later mega drops off every award.
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Jackpot)
                {
                    // Jackpots

                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier;
                }
                if (slotAward.Type == SlotAwardTypes.Pops)
                {
                    // Last Chance
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                    serverGameState.PlayState.MegaDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            totalWon += serverGameState.PlayState.MegaDropGame.Win;

            serverGameState.PlayState.Won = totalWon;
        }

        /// <summary>
        /// The same flow on the ultimate level, which in the defaults holds the jackpot; GetSlot2
        /// may force this drop onto the jackpot slot, depending on JackComp.
        /// </summary>
        private void DoUltimateDrop(ref GameState serverGameState, ref GameState clientGameState)
        {

            if (serverGameState.PlayState.UltimateDropGame == null)
            {
                throw new ApplicationException("No Ultimate drop game found");
            }

            if (serverGameState.PlayState.UltimateDropGame.Balls < 1)
            {
                throw new ApplicationException("No Ultimate balls remaining");
            }

            serverGameState.PlayState.Action = "UltimateDrop";
            serverGameState.PlayState.Staked = serverGameState.PlayState.UltimateDropGame.Pop;
            serverGameState.PlayState.Won = 0m;

            serverGameState.PlayState.UltimateDropGame.Win = 0m;
            serverGameState.PlayState.UltimateDropGame.Bonus = 0;

            decimal totalWon = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            serverGameState.PlayState.UltimateDropGame.Balls -= 1;

            int slot = GetSlot2(serverGameState, serverGameState.PlayState.UltimateDropGame);
            serverGameState.PlayState.UltimateDropGame.SlotId = slot;

            var slotAward = FindSlotAward(serverGameState.PlayState.UltimateDropGame.SlotAwards, slot);
            if (slotAward != null)
            {

                if (slotAward.Type == SlotAwardTypes.Multiplier)
                {
                    // Multiplier
                    serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                if (slotAward.Type == SlotAwardTypes.Prizes)
                {
                    // Ball Drop
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Supers)
                {
                    // Super Ball Drop
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Megas)
                {
                    // Mega Ball Drop
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                if (slotAward.Type == SlotAwardTypes.Ultimate)
                {
                    // Ultimate Ball Drop
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                // The jackpot pays _jackpotValue flat, 500 whether the stake was 0.50 or 2.00;
                // DoPlay then credits it to JackComp rather than BaseComp.
                if (slotAward.Type == SlotAwardTypes.Jackpot)
                {
                    // Jackpots

                    serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier;
                }
                if (slotAward.Type == SlotAwardTypes.Pops)
                {
                    // Last Chance
                    serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    // Last Chance here sets the ultimate level's Pop, which its next drop then
                    // charges.
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                    serverGameState.PlayState.UltimateDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            totalWon += serverGameState.PlayState.UltimateDropGame.Win;


            // As in the other drops, Won is this level's win alone, because each step drops a
            // single ball.
            serverGameState.PlayState.Won = totalWon;
        }

    }
}
