/*
 * Runs a ball-drop casino game with five linked levels, exchanged as XML. ProcessRequest reads a
 * GameRequest and hands "ini" to ProcessIni and "play" to ProcessPlay. ProcessIni returns stake
 * options plus either fresh default level models or the state saved with the customer's last play.
 * ProcessPlay checks the play chain and runs one drop through DoPlay and its Do* helpers, which
 * pick a slot with GetSlot2 and pay by the SlotAward on that slot. It then writes a Pact, updates
 * the Play and changes the customer's balance. Client slot layouts are accepted only when
 * ValidateLevelModel finds them a rearrangement of the defaults.
 */
namespace Casino.CashDrop.Domain.Services
{
    using Casino.CashDrop.Domain.Objects;
    using Casino.Domain.Entities;
    using Casino.Domain.Helpers;
    using Casino.Domain.Objects;
    using Casino.Domain.Repositories;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The constructor builds the five default level templates. Every new play starts from these
    /// templates, and every layout sent by a client is checked against them.
    /// </summary>
    public class CyriDorCasinoGameService : ICasinoGameService
    {
        /// <summary>
        /// The customer repository looks up customers and saves their balances. The play repository
        /// holds one Play row per play chain. The pact repository records one Pact row for each
        /// drop.
        /// </summary>
        private ICustomerRepository _customerRepository;
        private IPlayRepository _playRepository;
        private IPactRepository _pactRepository;

        /// <summary>
        /// These fields hold per-call state. ProcessRequest sets _appPid and _gameRequest, and
        /// ProcessIni or ProcessPlay set _customer. Every request overwrites them, and the later
        /// steps of that same request read them.
        /// </summary>
        private string _appPid;
        private GameRequest _gameRequest;
        private Customer _customer;

        /// <summary>
        /// These are the default templates for the five levels, each with ten slots. CloneGameLevel
        /// copies them into new plays, and UpdateLevelModels and ValidateLevelModel use them as the
        /// reference layouts.
        /// </summary>
        GameLevel DefaultBallDropLevelModel;
        GameLevel DefaultPrizeDropLevelModel;
        GameLevel DefaultSuperDropLevelModel;
        GameLevel DefaultMegaDropLevelModel;
        GameLevel DefaultUltimateDropLevelModel;
        /// <summary>
        /// The jackpot amount is stored as the jackpot award's Multiplier. GetSlot2 and DoPlay also
        /// use it as a threshold. Jackpot awards pay this figure as a fixed sum, not times the
        /// stake, so a jackpot pays 100 whether the stake is 0.25 or 1.00.
        /// </summary>
        decimal _jackpotValue = 100.0m;

        /// <summary>
        /// One Random instance serves every draw. Next(a, b) never returns b, so Next(0, NumSlots)
        /// yields slot indexes 0 to 9.
        /// </summary>
        private Random _rnd = new Random();

        public CyriDorCasinoGameService(
            ICustomerRepository customerRepository,
            IPlayRepository playRepository,
            IPactRepository pactRepository)
        {
            _customerRepository = customerRepository;
            _playRepository = playRepository;
            _pactRepository = pactRepository;

            // Ball drop layout: slot 0 adds prize balls, slot 4 adds mega balls and slot 9 adds
            // super balls. The other seven slots are empty. This layout has no Multiplier award,
            // so a ball drop on the defaults wins nothing directly; it only feeds the bonus
            // levels.
            DefaultBallDropLevelModel = new GameLevel();
            DefaultBallDropLevelModel.NumSlots = 10;
            DefaultBallDropLevelModel.SlotAwards = new List<SlotAward>();

            SlotAward sa = new SlotAward();
            sa.SlotId = 0;
            sa.Type = SlotAwardTypes.Prizes;
            DefaultBallDropLevelModel.SlotAwards.Add(sa);

            sa = new SlotAward();
            sa.SlotId = 4;
            sa.Type = SlotAwardTypes.Megas;
            DefaultBallDropLevelModel.SlotAwards.Add(sa);

            sa = new SlotAward();
            sa.SlotId = 9;
            sa.Type = SlotAwardTypes.Supers;
            DefaultBallDropLevelModel.SlotAwards.Add(sa);


            // Prize drop layout: slot 1 pays 5 times the stake and slot 8 pays 15 times. With a
            // 0.50 stake, slot 8 pays 7.50.
            DefaultPrizeDropLevelModel = new GameLevel();
            DefaultPrizeDropLevelModel.NumSlots = 10;
            DefaultPrizeDropLevelModel.SlotAwards = new List<SlotAward>();
            sa = new SlotAward();
            sa.SlotId = 1;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 5.0m;
            DefaultPrizeDropLevelModel.SlotAwards.Add(sa);

            sa = new SlotAward();
            sa.SlotId = 8;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 15.0m;
            DefaultPrizeDropLevelModel.SlotAwards.Add(sa);


            // Super drop layout: the same two slots as the prize drop, but paying 10 and 30 times
            // the stake.
            DefaultSuperDropLevelModel = new GameLevel();
            DefaultSuperDropLevelModel.NumSlots = 10;
            DefaultSuperDropLevelModel.SlotAwards = new List<SlotAward>();
            sa = new SlotAward();
            sa.SlotId = 1;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 10.0m;
            DefaultSuperDropLevelModel.SlotAwards.Add(sa);

            sa = new SlotAward();
            sa.SlotId = 8;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 30.0m;
            DefaultSuperDropLevelModel.SlotAwards.Add(sa);


            // Mega drop layout: slots 1 and 8 pay 20 times, slot 4 pays 50 times and slot 6 adds
            // ultimate balls. No default ball drop slot awards ultimate balls, so with the
            // defaults ultimate balls come only from this level.
            DefaultMegaDropLevelModel = new GameLevel();
            DefaultMegaDropLevelModel.NumSlots = 10;
            DefaultMegaDropLevelModel.SlotAwards = new List<SlotAward>();
            sa = new SlotAward();
            sa.SlotId = 1;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 20.0m;
            DefaultMegaDropLevelModel.SlotAwards.Add(sa);

            sa = new SlotAward();
            sa.SlotId = 8;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 20.0m;
            DefaultMegaDropLevelModel.SlotAwards.Add(sa);

            sa = new SlotAward();
            sa.SlotId = 4;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 50.0m;
            DefaultMegaDropLevelModel.SlotAwards.Add(sa);

            sa = new SlotAward();
            sa.SlotId = 6;
            sa.Type = SlotAwardTypes.Ultimate;
            DefaultMegaDropLevelModel.SlotAwards.Add(sa);



            // Ultimate drop layout: slots 1 and 8 pay 20 times the stake, and slot 4 holds the
            // jackpot.
            DefaultUltimateDropLevelModel = new GameLevel();
            DefaultUltimateDropLevelModel.NumSlots = 10;
            DefaultUltimateDropLevelModel.SlotAwards = new List<SlotAward>();
            sa = new SlotAward();
            sa.SlotId = 1;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 20.0m;
            DefaultUltimateDropLevelModel.SlotAwards.Add(sa);

            sa = new SlotAward();
            sa.SlotId = 8;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 20.0m;
            DefaultUltimateDropLevelModel.SlotAwards.Add(sa);

            sa = new SlotAward();
            sa.SlotId = 4;
            sa.Type = SlotAwardTypes.Jackpot;
            // For a Jackpot award the Multiplier is the fixed amount paid. GetSlot2 looks for this
            // exact value when it forces a jackpot.
            sa.Multiplier = _jackpotValue;
            DefaultUltimateDropLevelModel.SlotAwards.Add(sa);
        }

        /// <summary>
        /// Stores the app id first, because both handlers use it to find the customer's last play.
        /// Exceptions from deserializing or handling are not caught here and reach the caller.
        /// </summary>
        public string ProcessRequest(string appPid, string request)
        {
            this._appPid = appPid;
            _gameRequest = XmlHelper.DeserializeObject<GameRequest>(request);

            GameResponse response = this.ProcessAction(this._gameRequest.Action, this._gameRequest.Payload);

            return XmlHelper.SerializeObject<GameResponse>(response);
        }

        private GameResponse ProcessAction(string action, string payload)
        {
            // Matching is exact and case-sensitive. A null action, or one like "Play", falls to
            // the default branch and throws.
            switch (action)
            {
                case "ini": return this.ProcessIni(payload);
                case "play": return this.ProcessPlay(payload);

                default: throw new Exception("Unknown action");
            }
        }

        /// <summary>
        /// Answers the client's start-up call. It checks the customer, offers stake options and
        /// sends back either a fresh board or the board of the customer's last play for this app.
        /// </summary>
        private GameResponse ProcessIni(string payload)
        {
            GameMessage request = XmlHelper.DeserializeObject<GameMessage>(payload);
            _customer = _customerRepository.GetCustomer(request.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            GameMessage response = new GameMessage();

            // These options are only sent to the client. The play path checks the stake only
            // against a 0.01 minimum in DoBallDrop.
            response.GameConfig = new GameConfig() { StakeOptions = new decimal[] { 0.25m, 0.50m, 1.00m } };
            response.Customer = _customer;


            // Finds the customer's most recent play for this app. If there is none, the client
            // gets default clones of all five levels, with zero balls and no wins.
            Play lastPlay = _playRepository.GetLastPlay(_customer.CustNo, _appPid);
            if (lastPlay == null)
            {
                response.GameState = new GameState();
                response.GameState.PlayState = new PlayState();

                // CloneGameLevel copies the scalar fields but gives the clone the same SlotAwards
                // list as the template.
                response.GameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
                response.GameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
                response.GameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
                response.GameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
                response.GameState.PlayState.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);
            }
            else
            {
                // A play row must carry its serialized state; a row without it is treated as an
                // error rather than reset.
                if (lastPlay.GameState == null)
                {
                    throw new Exception("GameState Not Found");
                }

                // clone data from database so state in database is not changed when the backend game service handles the incoming call
                var serverGameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                // A second, independent copy, so that changes made to the client copy do not touch
                // the server copy.
                var clientGameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);

                // Both copies come from the same XML. This step keeps stored layouts that pass
                // validation and replaces any level missing from the stored state with a default
                // clone.
                UpdateLevelModels(serverGameState.PlayState, clientGameState.PlayState);

                response.GameState = clientGameState;
            }

            GameResponse gameResponse = new GameResponse();
            gameResponse.Action = "ini";
            gameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(response);

            return gameResponse;
        }

        /// <summary>
        /// Runs one drop. It loads the customer and the last play, checks the chain, runs DoPlay
        /// and checks funds. Then it saves the new play if any, writes the pact, updates the play
        /// and adjusts the balance, in that order.
        /// </summary>
        private GameResponse ProcessPlay(string payload)
        {
            GameMessage request = XmlHelper.DeserializeObject<GameMessage>(payload);


            _customer = _customerRepository.GetCustomer(request.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            // client-proxy is responsible for sending correct stakes

            GameMessage response = new GameMessage();
            GameState serverGameState = null;
            // If the request has no GameState, nothing is played or saved, and the response holds
            // the customer with a null GameState.
            GameState client = request.GameState;

            if (client != null)
            {
                if (client.PlayState == null)
                {
                    throw new Exception("PlayState Not Found");
                }

                // The last play is fetched even when a new play starts, so its CompState carries
                // the compensation totals into the next play.
                Play lastPlay = _playRepository.GetLastPlay( _customer.CustNo, _appPid);
                if (lastPlay != null)
                {
                    serverGameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                }

                // A non-zero PlayId continues an open play with a bonus drop. It must name the
                // latest play, belong to this customer and not be complete.
                if (client.PlayState.PlayId != 0)
                {
                    if (lastPlay == null)
                    {
                        throw new ApplicationException(string.Format("Play {0} not found", client.PlayState.PlayId));
                    }
                    if (lastPlay.PlayId != client.PlayState.PlayId)
                    {
                        throw new ApplicationException(string.Format("Play {0} is not the last play", client.PlayState.PlayId));
                    }
                    if (lastPlay.CustNo != _customer.CustNo)
                    {
                        throw new ApplicationException(string.Format("Mismatching CustNo"));
                    }
                    if (lastPlay.IsComplete == true)
                    {
                        throw new ApplicationException(string.Format("Play {0} is already over", client.PlayState.PlayId));
                    }

                    // Takes the client's slot layouts into the stored state, but only for levels
                    // that pass validation. Ball counts and other level fields stay as stored.
                    UpdateLevelModels(client.PlayState, serverGameState.PlayState);
                    serverGameState.PlayState.StartCode = client.PlayState.StartCode;
                    this.DoPlay(ref serverGameState, ref client);
                }
                else
                {
                    // A new Play row is only built here. It is saved only after DoPlay and the
                    // funds check succeed, so a rejected play leaves no row.
                    lastPlay = new Play();
                    lastPlay.CustNo = _customer.CustNo;
                    lastPlay.AppNo = _appPid;
                    lastPlay.WhenStartedUtc = DateTime.UtcNow;
                    lastPlay.IsComplete = false;
                    lastPlay.State = "Start";

                    // A new play can only start with a ball drop; any other action without a
                    // PlayId is rejected.
                    if (client.PlayState.Action == "BallDrop")
                    {
                        // This is the customer's first play for this app, so a fresh CompState
                        // starts all compensation figures at zero. Otherwise the previous
                        // CompState is kept.
                        if (serverGameState == null)
                        {
                            serverGameState = new GameState();
                            serverGameState.CompState = new CompState();
                        }

                        // A fresh PlayState resets PlayId, the totals and the levels for the new
                        // play, while CompState survives.
                        serverGameState.PlayState = new PlayState();

                        serverGameState.PlayState.StartCode = client.PlayState.StartCode;
                        DoPlay(ref serverGameState, ref client);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Invalid Action: {0}", client.PlayState.Action));
                    }

                 
                }

                // Staked comes from the drop just run: the stake for a ball drop, and the level's
                // Pop for a bonus drop. For example, a balance of 0.30 against a 0.50 stake throws
                // here, before anything is saved.
                if (_customer.Balance < serverGameState.PlayState.Staked)
                {
                    throw new ApplicationException("Not enough funds");
                }

                // A new play is saved first so its PlayId can be put into the state. The client
                // must send that PlayId back to play the bonus drops.
                if (client.PlayState.PlayId == 0)
                {
                    _playRepository.InsertPlay(lastPlay);
                    _playRepository.SaveChanges();
                    serverGameState.PlayState.PlayId = lastPlay.PlayId;
                }

                // These totals add up across the drops of one play. For example, a 0.50 ball drop
                // followed by a prize drop hitting 5 times gives TotalStaked 0.50 and TotalWon
                // 2.50.
                serverGameState.PlayState.TotalStaked += serverGameState.PlayState.Staked;
                serverGameState.PlayState.TotalWon += serverGameState.PlayState.Won;

                // The play ends once no prize, super, mega or ultimate balls are left. The ball
                // drop level's Balls are not checked, so a ball drop that lands on an empty slot
                // ends the play at once. Any later call with that PlayId is rejected as already
                // over.
                if (serverGameState.PlayState.PrizeDropGame.Balls <= 0 &&
                    serverGameState.PlayState.SuperDropGame.Balls <= 0 &&
                    serverGameState.PlayState.MegaDropGame.Balls <= 0 &&
                    serverGameState.PlayState.UltimateDropGame.Balls <= 0)
                {
                    lastPlay.State = "Complete";
                    lastPlay.IsComplete = true;
                }

                // Each drop gets its own Pact row holding the amount staked, the amount won and
                // the full serialized state after the drop.
                Pact pact = new Pact();
                pact.PlayId = lastPlay.PlayId;
                pact.CustNo = lastPlay.CustNo;
                pact.AppNo = lastPlay.AppNo;
                pact.Vtp = serverGameState.PlayState.Staked;
                pact.Vtw = serverGameState.PlayState.Won;
                pact.Data = XmlHelper.SerializeObject<GameState>(serverGameState);
                _pactRepository.InsertPact(pact);
                _pactRepository.SaveChanges();

                // The play row now points to the latest pact and holds the latest state.
                // GetLastPlay returns this state on the next ini or play call.
                lastPlay.PactId = pact.PactId;
                lastPlay.GameState = pact.Data;
                _playRepository.UpdatePlay(lastPlay);
                _playRepository.SaveChanges();

                // The stake is debited and any win is credited. For example, a balance of 10.00
                // with a 0.50 stake and a 7.50 win becomes 17.00.
                _customer.Balance -= serverGameState.PlayState.Staked;
                _customer.TotalSpent += serverGameState.PlayState.Staked;
                if (serverGameState.PlayState.Won > 0)
                {
                    _customer.Balance += serverGameState.PlayState.Won;
                    _customer.TotalWon += serverGameState.PlayState.Won;
                }

                _customerRepository.UpdateCustomer(_customer);
                _customerRepository.SaveChanges();
            }

            response = new GameMessage();
            response.Customer = _customer;
            response.GameState = serverGameState;
            GameResponse gameResponse = new GameResponse();
            gameResponse.Action = "play";
            gameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(response);

            return gameResponse;
        }


        /// <summary>
        /// Turns a start code from 1 to NumSlots into a zero-based slot index; for example, 3 gives
        /// slot 2. A code of 0, a negative code or one above NumSlots gives a random slot.
        /// </summary>
        private int GetSlot(GameLevel levelModel, int startCode)
        {
            if (startCode > 0 && startCode <= levelModel.NumSlots)
                return startCode - 1;
            else
                return _rnd.Next(0, levelModel.NumSlots);
        }

        /// <summary>
        /// Picks the slot for a drop in priority order. First, after any win in the play, it
        /// returns an empty slot. With no CompState the pick is uniform. Ultimate drops may then be
        /// forced onto the jackpot, based on JackComp. Next, a BaseComp-based chance forces an
        /// empty slot. Failing that, it draws any slot whose award is below the jackpot value.
        /// </summary>
        private int GetSlot2(GameState serverGameState, GameLevel gameLevel)
        {
            int slotId = -1;

            if(gameLevel == serverGameState.PlayState.MegaDropGame && serverGameState.PlayState.UltimateDropGame.Balls > 0)
            {
                Console.WriteLine("Hello");
            }

            // Once the play has won anything, each later drop in that play lands on a slot with no
            // award, so it neither pays nor adds balls. The loop ends when an empty slot is drawn.
            // Each accepted layout has at most four awards on ten slots, so an empty slot exists.
            if (serverGameState.PlayState.TotalWon > 0)
            {
                do {
                    slotId = _rnd.Next(0, gameLevel.NumSlots);
                    SlotAward slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                    if (slotAward != null)
                        continue;
                    else
                        return slotId;
                } while (true);
            }
            
            // A state without CompState gets a uniform draw, with no biasing at all.
            if (serverGameState.CompState == null)
                return _rnd.Next(0, gameLevel.NumSlots);

            int percent = 0;

            // JackComp drops by 0.20 of every stake and rises by jackpot wins. The more negative
            // it is, the higher the chance of forcing the jackpot. For example, -170 gives a 30
            // percent chance and -100 gives none.
            if(serverGameState.PlayState.Action=="UltimateDrop")
            {
                percent = 0;
                if (serverGameState.CompState.JackComp <= -180.00m)
                {
                    percent = 100;
                }
                else if (serverGameState.CompState.JackComp <= -160.00m)
                {
                    percent = 30;
                }
                else if (serverGameState.CompState.JackComp <= -140.00m)
                {
                    percent = 10;
                }
                else if (serverGameState.CompState.JackComp <= -120.00m)
                {
                    percent = 5;
                }
                else
                {
                    percent = 0;
                }

                // When the forced jackpot is chosen, the loop redraws until it hits a Jackpot
                // award worth exactly _jackpotValue. In the default ultimate layout that is slot
                // 4.
                if (_rnd.Next(0, 100) < percent)
                {
                    do
                    {
                        slotId = _rnd.Next(0, gameLevel.NumSlots);
                        var slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                        if (slotAward != null && slotAward.Type == SlotAwardTypes.Jackpot && slotAward.Multiplier == _jackpotValue)
                        {
                            return slotId;
                        }
                    } while (true);
                }
            }

            // BaseComp is measured in units of the current stake. Stake is at least 0.01, since
            // DoBallDrop rejects anything smaller, and bonus drops keep the ball drop's stake. For
            // example, BaseComp -6 with stake 0.50 gives -12.
            decimal baseSpeed = serverGameState.CompState.BaseComp / serverGameState.PlayState.Stake;

            // The higher BaseComp per stake, the more likely an empty slot is forced. A value of
            // -12 is above -12.5, so it falls in the 12.5 band: a 50 percent chance. A value of
            // -30 gives 20 percent, and +30 gives 80 percent.
            percent = 0;
            if (baseSpeed <= -25.0m)
            {
                percent = 20;
            }
            else if (baseSpeed <= -12.5m)
            {
                percent = 35;
            }
            else if (baseSpeed <= 12.5m)
            {
                percent = 50;
            }
            else if (baseSpeed <= 25.0m)
            {
                percent = 65;
            }
            else
            {
                percent = 80;
            }

            // Forces a slot with no award, redrawing until one is found.
            if (_rnd.Next(0, 100) < percent)
            {
                do
                {
                    slotId = _rnd.Next(0, gameLevel.NumSlots);
                    SlotAward slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                    if (slotAward != null)
                        continue;
                    else
                        return slotId;
                } while (true);
            }


            percent = 0;
            if (baseSpeed <= -25.0m)
            {
                percent = 25;
            }
            else if (baseSpeed <= -12.5m)
            {
                percent = 10;
            }
            else if (baseSpeed <= 0)
            {
                percent = 0;
            }
            else if (baseSpeed <= 12.5m)
            {
                percent = 0;
            }
            else
            {
                percent = 0;
            }

            percent = 0;

            if (_rnd.Next(0, 100) < percent)
            {
                do
                {
                    slotId = _rnd.Next(0, gameLevel.NumSlots);
                    SlotAward slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                    if (slotAward != null)
                        continue;
                    else
                        return slotId;
                } while (true);
            }
            else
            {
                // Draws any slot that is empty or whose award Multiplier is below the jackpot
                // value. The jackpot slot can therefore only be hit through the forced jackpot
                // branch above.
                do
                {
                    slotId = _rnd.Next(0, gameLevel.NumSlots);
                    SlotAward slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                    if (slotAward == null || slotAward.Multiplier < _jackpotValue)
                        return slotId;
                } while (true);
            }
        }

        /// <summary>
        /// Makes a shallow copy. The SlotAwards list object is shared with the source, so code that
        /// changes a level's awards must assign a new list, as UpdateLevelModels does, and not edit
        /// the shared one in place.
        /// </summary>
        GameLevel CloneGameLevel(GameLevel source)
        {
            GameLevel target = new GameLevel();
            target.Balls = source.Balls;
            target.NumSlots = source.NumSlots;
            target.Pop = source.Pop;
            target.SlotAwards = source.SlotAwards;
            target.SlotId = source.SlotId;
            target.Win = source.Win;
            target.Bonus = source.Bonus;

            return target;
        }

        /// <summary>
        /// Returns true only if a client layout is the default layout with its awards moved to
        /// other slots. It checks for ten slots, the same tallies per award type, the same
        /// multiplier sums and the same number of awards. Each award must sit on its own slot in
        /// range, and each type and multiplier pair must occur as often as in the defaults. For
        /// example, the prize level with 5x on slot 3 and 15x on slot 6 passes, but changing 5x to
        /// 6x fails.
        /// </summary>
        bool ValidateLevelModel(GameLevel levelModel, List<SlotAward> defaultAwards)
        {
            if (levelModel == null)
                return false;

            if (levelModel.NumSlots != 10)
                return false;

            if (levelModel.SlotAwards == null || defaultAwards == null)
                return false;

            decimal multiplierTotal = 0.0m;
            decimal defaultMultiplierTotal = 0.0m;
            int prizeCount = 0;
            int defaultPrizeCount = 0;
            int superCount = 0;
            int defaultSuperCount = 0;
            int megaCount = 0;
            int defaultMegaCount = 0;
            int ultimateCount = 0;
            int defaultUltimateCount = 0;

            decimal jackpotTotal = 0.0m;
            decimal defaultJackpotTotal = 0.0m;

            int popCount = 0;
            int defaultPopCount = 0;
            decimal popTotal = 0.0m;
            decimal defaultPopTotal = 0.0m;


            // Any award type not listed here makes the layout invalid, through the default branch.
            foreach (SlotAward slotAward in levelModel.SlotAwards)
            {
                switch (slotAward.Type)
                {
                    case SlotAwardTypes.Multiplier: // Normal
                        multiplierTotal += slotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Prizes: // Prize
                        prizeCount++;
                        break;
                    case SlotAwardTypes.Supers: // Super
                        superCount++;
                        break;
                    case SlotAwardTypes.Megas: // Mega
                        megaCount++;
                        break;
                    case SlotAwardTypes.Ultimate: // Ultimate
                        ultimateCount++;
                        break;
                    case SlotAwardTypes.Jackpot: // Jackpot
                        jackpotTotal += slotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Pops:
                        popCount++;
                        popTotal += slotAward.Multiplier;
                        break;

                    default:
                        return false;
                }
            }

            // The defaults are tallied in the same way, so both layouts are compared with the same
            // measures.
            foreach (SlotAward slotAward in defaultAwards)
            {
                switch (slotAward.Type)
                {
                    case SlotAwardTypes.Multiplier: // Normal
                        defaultMultiplierTotal += slotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Prizes: // Prize
                        defaultPrizeCount++;
                        break;
                    case SlotAwardTypes.Supers: // Super
                        defaultSuperCount++;
                        break;
                    case SlotAwardTypes.Megas: // Mega
                        defaultMegaCount++;
                        break;
                    case SlotAwardTypes.Ultimate: // Ultimate
                        defaultUltimateCount++;
                        break;
                    case SlotAwardTypes.Jackpot: // Jackpot
                        defaultJackpotTotal += slotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Pops:
                        defaultPopCount++;
                        defaultPopTotal += slotAward.Multiplier;
                        break;

                    default:
                        return false;
                }
            }

            if (multiplierTotal != defaultMultiplierTotal)
                return false;
            if (prizeCount != defaultPrizeCount)
                return false;
            if (superCount != defaultSuperCount)
                return false;
            if (megaCount != defaultMegaCount)
                return false;
            if (ultimateCount != defaultUltimateCount)
                return false;
            if (jackpotTotal != defaultJackpotTotal)
                return false;
            if (popCount != defaultPopCount)
                return false;
            if (popTotal != defaultPopTotal)
                return false;

            // the default awards, each on a slot of its own: moved, but not changed
            if (levelModel.SlotAwards.Count != defaultAwards.Count)
                return false;
            foreach (SlotAward slotAward in levelModel.SlotAwards)
            {
                // FindSlotAward returns the first award on a slot. If two awards share slot 4, the
                // second finds the first instead of itself and the layout fails. Slot ids below 0
                // or at 10 and above also fail.
                if (slotAward.SlotId < 0 || slotAward.SlotId >= levelModel.NumSlots || FindSlotAward(levelModel.SlotAwards, slotAward.SlotId) != slotAward)
                    return false;
                // This compares the count of each type and multiplier pair, so swapping a 5x and a
                // 15x between slots passes, while two 5x awards in place of a 5x and a 15x fail.
                if (levelModel.SlotAwards.FindAll(a => a.Type == slotAward.Type && a.Multiplier == slotAward.Multiplier).Count !=
                    defaultAwards.FindAll(a => a.Type == slotAward.Type && a.Multiplier == slotAward.Multiplier).Count)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Searches the list in order and returns the first award on the given slot, or null when
        /// the slot is empty. The Do* methods treat null as a drop that wins nothing and adds no
        /// balls.
        /// </summary>
        SlotAward FindSlotAward(List<SlotAward> slotAwards, int slotId)
        {
            foreach (SlotAward slotAward in slotAwards)
            {
                if (slotId == slotAward.SlotId)
                {
                    return slotAward;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies validated layouts from inModel to outModel level by level. Only the SlotAwards
        /// list is taken, so balls, pop and wins stay those of outModel. Any level still missing
        /// from outModel is then filled with a default clone.
        /// </summary>
        void UpdateLevelModels(PlayState inModel, PlayState outModel)
        {
            if (inModel.BallDropGame != null && ValidateLevelModel(inModel.BallDropGame, DefaultBallDropLevelModel.SlotAwards))
            {
                outModel.BallDropGame.SlotAwards = inModel.BallDropGame.SlotAwards;
            }

            if(outModel.BallDropGame == null)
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
        /// Runs one drop. It clears each level's Win and Bonus from the previous drop, dispatches
        /// on the client's action, and then updates the compensation figures. GetSlot2 reads those
        /// figures on later drops, including drops of later plays.
        /// </summary>
        public void DoPlay(ref GameState serverGameState, ref GameState clientGameState)
        {
            serverGameState.PlayState.Won = 0.0m;
            if (serverGameState.PlayState.BallDropGame != null)
            {
                serverGameState.PlayState.BallDropGame.Win = 0.0m;
                serverGameState.PlayState.BallDropGame.Bonus = 0;
            }
            if (serverGameState.PlayState.PrizeDropGame != null)
            {
                serverGameState.PlayState.PrizeDropGame.Win = 0.0m;
                serverGameState.PlayState.PrizeDropGame.Bonus = 0;
            }
            if (serverGameState.PlayState.SuperDropGame != null)
            {
                serverGameState.PlayState.SuperDropGame.Win = 0.0m;
                serverGameState.PlayState.SuperDropGame.Bonus = 0;
            }
            if (serverGameState.PlayState.MegaDropGame != null)
            {
                serverGameState.PlayState.MegaDropGame.Win = 0.0m;
                serverGameState.PlayState.MegaDropGame.Bonus = 0;
            }
            if (serverGameState.PlayState.UltimateDropGame != null)
            {
                serverGameState.PlayState.UltimateDropGame.Win = 0.0m;
                serverGameState.PlayState.UltimateDropGame.Bonus = 0;
            }

            if (clientGameState.PlayState.Action == "BallDrop")
            {
                DoBallDrop(ref serverGameState, ref clientGameState);
            }
            else if (clientGameState.PlayState.Action == "PrizeDrop")
            {
                //when prize is played, stake becomes pop so no more charges are made
                DoPrizeDrop(ref serverGameState, ref clientGameState);
            }
            else if (clientGameState.PlayState.Action == "SuperDrop")
            {
                //when prize is played, stake becomes pop so no more charges are made
                DoSuperDrop(ref serverGameState, ref clientGameState);
            }
            else if (clientGameState.PlayState.Action == "MegaDrop")
            {
                //when prize is played, stake becomes pop so no more charges are made
                DoMegaDrop(ref serverGameState, ref clientGameState);
            }
            else if (clientGameState.PlayState.Action == "UltimateDrop")
            {
                //when prize is played, stake becomes pop so no more charges are made
                DoUltimateDrop(ref serverGameState, ref clientGameState);
            }
            else
            {
                throw new ApplicationException(string.Format("Invalid Action {0}", clientGameState.PlayState.Action));
            }

            // Vtp and Vtw add up stakes and wins. BaseComp loses 0.58 of each stake and JackComp
            // loses 0.20. For example, a 0.50 ball drop with no win lowers BaseComp by 0.29 and
            // JackComp by 0.10.
            if (serverGameState.CompState != null)
            {

                serverGameState.CompState.Vtp += serverGameState.PlayState.Staked;
                serverGameState.CompState.Vtw += serverGameState.PlayState.Won;

                serverGameState.CompState.BaseComp -= 0.58m * serverGameState.PlayState.Staked;
                serverGameState.CompState.JackComp -= 0.20m * serverGameState.PlayState.Staked;
                // Pslw counts drops with a stake since the last win; any win resets it to zero.
                if (serverGameState.PlayState.Staked > 0)
                {
                    serverGameState.CompState.Pslw += 1;
                }
                if (serverGameState.PlayState.Won > 0)
                {
                    serverGameState.CompState.Pslw = 0;
                }
                // Each level's win is added back to BaseComp. By this point every level exists,
                // because each Do* method calls UpdateLevelModels, which fills in missing levels.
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
                // An ultimate win below the jackpot value goes to BaseComp, like other wins. A win
                // at or above it, which with the defaults is only the 100 jackpot, goes to
                // JackComp, which lowers later forced-jackpot chances.
                if (serverGameState.PlayState.UltimateDropGame.Win > 0)
                {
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
        /// Starts a play. It checks the stake, records it as both Stake and Staked, and replaces
        /// all five levels with default clones, so no balls carry over from an earlier play. It
        /// then applies the client's valid layouts and draws a slot. Bonus awards add 1 to 3 balls
        /// to the matching level, since Next(1, 4) yields 1, 2 or 3.
        /// </summary>
        private void DoBallDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            if(clientGameState.PlayState.Stake < 0.01m)
            {
                throw new ApplicationException("Illegal stake value");
            }

            serverGameState.PlayState.Action = "BallDrop";
            serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Won = 0.00m; //Any wins are reported by other drops in gameState.PlayState via gameState.PlayState.BallDropGame.Win           
            // create the new level models
            serverGameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
            serverGameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
            serverGameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
            serverGameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
            serverGameState.PlayState.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);


            serverGameState.PlayState.BallDropGame.Win = 0.0m;
            serverGameState.PlayState.BallDropGame.Bonus = 0;
            decimal sumWin = 0.0m;

            // update the new level models  with the level models sent from the client  if valid
            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);


            // Layouts must be final before the draw, because GetSlot2 and FindSlotAward read the
            // level's SlotAwards list.
            int slotId = GetSlot2(serverGameState ,serverGameState.PlayState.BallDropGame);
            serverGameState.PlayState.BallDropGame.SlotId = slotId;

            //slot awards are defined in the constructor of this class
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.BallDropGame.SlotAwards, slotId);
            if (slotAward != null)
            {
                if (slotAward.Type == SlotAwardTypes.Multiplier) //normal pay 
                {
                    // A normal award pays its multiplier times the stake; for example, 5 times a
                    // 0.25 stake pays 1.25.
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == SlotAwardTypes.Prizes) //prize add 1-3 balls to prize drop
                {
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += _rnd.Next(1, 4);
                }
                else if (slotAward.Type == SlotAwardTypes.Supers) //super drop 1-3 balls to super drop
                {
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += _rnd.Next(1, 4);
                }
                else if (slotAward.Type == SlotAwardTypes.Megas) //mega add 1-3 balls to mega drop
                {
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += _rnd.Next(1, 4);
                }
                else if (slotAward.Type == SlotAwardTypes.Ultimate) //ultimate add 1-3 balls to ultimate drop
                {
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += _rnd.Next(1, 4);
                }
                else if (slotAward.Type == SlotAwardTypes.Jackpot) //jackpot fixed prize 
                {
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == SlotAwardTypes.Pops) //normal pay  and repeat
                {
                    // A Pops award pays like a normal award, adds a ball to this level and sets
                    // Pop to the stake. Pop becomes this level's Staked when one of its drops is
                    // played.
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.BallDropGame.Balls += 1;
                    serverGameState.PlayState.BallDropGame.Pop = serverGameState.PlayState.Stake;
                }
                else
                {
                    //do nothing
                }
            }
            sumWin += serverGameState.PlayState.BallDropGame.Win;
            serverGameState.PlayState.Won = sumWin;
        }

        /// <summary>
        /// Plays one prize ball. The level must exist and hold at least one ball. Staked is the
        /// level's Pop, which stays zero unless a Pops award set it, so a prize drop usually costs
        /// nothing. Bonus awards here add exactly one ball each.
        /// </summary>
        private void DoPrizeDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            if (serverGameState.PlayState.PrizeDropGame == null)
            {
                throw new ApplicationException("No prize drop game found");
            }
            else if (serverGameState.PlayState.PrizeDropGame.Balls < 1)
            {
                throw new ApplicationException("No prize balls remaining");
            }

            serverGameState.PlayState.Action = "PrizeDrop";
            serverGameState.PlayState.Staked = serverGameState.PlayState.PrizeDropGame.Pop;
            serverGameState.PlayState.Won = 0.00m; //Any wins are reported by other drops in gameState.PlayState via gameState.PlayState.pr.Win
            serverGameState.PlayState.PrizeDropGame.Win = 0.0m;
            serverGameState.PlayState.PrizeDropGame.Bonus = 0;
            decimal sumWin = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            // The ball is taken after UpdateLevelModels, which replaces only the award list and
            // keeps the ball count just checked.
            serverGameState.PlayState.PrizeDropGame.Balls -= 1;
            int slotId = GetSlot2(serverGameState, serverGameState.PlayState.PrizeDropGame);
            serverGameState.PlayState.PrizeDropGame.SlotId = slotId;

            //slot awards are defined in the constructor of this class
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.PrizeDropGame.SlotAwards, slotId);
            if (slotAward != null)
            {
                if (slotAward.Type == SlotAwardTypes.Multiplier) //normal pay 
                {
                    // Prize drops pay against the stake of the play's ball drop; for example, slot
                    // 8 at 15 times a 0.50 stake pays 7.50.
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == SlotAwardTypes.Prizes) //game play with prize drop add a ball
                {
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Supers) //game play transfer to super drop - adds a ball
                {
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Megas) //add 1 ball to mega drop
                {
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Ultimate) //add 1 ball ultimate drop
                {
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Jackpot) //jackpot fixed prize 
                {
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == SlotAwardTypes.Pops) //repeat 
                {
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                    serverGameState.PlayState.PrizeDropGame.Pop = serverGameState.PlayState.Stake;
                }
                else
                {
                    //do nothing
                }

            }
            sumWin += serverGameState.PlayState.PrizeDropGame.Win;
            serverGameState.PlayState.Won = sumWin;
        }

        /// <summary>
        /// Plays one super ball with the same checks and order as the prize drop. It pays 10 or 30
        /// times the stake with the defaults, and bonus awards add one ball.
        /// </summary>
        private void DoSuperDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            if (serverGameState.PlayState.SuperDropGame == null)
            {
                throw new ApplicationException("No super drop game found");
            }
            else if (serverGameState.PlayState.SuperDropGame.Balls < 1)
            {
                throw new ApplicationException("No super balls remaining");
            }

            serverGameState.PlayState.Action = "SuperDrop";
            serverGameState.PlayState.Staked = serverGameState.PlayState.SuperDropGame.Pop;
            serverGameState.PlayState.Won = 0.00m; //Any wins are reported by other drops in gameState.PlayState via gameState.PlayState.pr.Win
            serverGameState.PlayState.SuperDropGame.Win = 0.0m;
            serverGameState.PlayState.SuperDropGame.Bonus = 0;
            decimal sumWin = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            serverGameState.PlayState.SuperDropGame.Balls -= 1;
            int slotId = GetSlot2(serverGameState, serverGameState.PlayState.SuperDropGame);
            serverGameState.PlayState.SuperDropGame.SlotId = slotId;

            //slot awards are defined in the constructor of this class
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.SuperDropGame.SlotAwards, slotId);
            if (slotAward != null)
            {
                if (slotAward.Type == SlotAwardTypes.Multiplier) //normal pay 
                {
                    // For example, the default slot 8 at 30 times a 0.25 stake pays 7.50.
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == SlotAwardTypes.Prizes) //prize - add1 balls to prize drop
                {
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Supers) //super - add 1 ball to super drop
                {
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Megas) //mega - add 1 ball to mega drop
                {
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Ultimate) //ultimate  - add 1 ball ultimate  drop
                {
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Jackpot) //jackpot fixed prize 
                {
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == SlotAwardTypes.Pops) //normal pay and repeat
                {
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                    serverGameState.PlayState.SuperDropGame.Pop = serverGameState.PlayState.Stake;
                }
                else
                {
                    //do nothing
                }

            }
            sumWin += serverGameState.PlayState.SuperDropGame.Win;
            serverGameState.PlayState.Won = sumWin;
        }

        /// <summary>
        /// Plays one mega ball with the same checks and order as the prize drop. The default layout
        /// pays 20, 20 or 50 times the stake, and its slot 6 gives one ultimate ball.
        /// </summary>
        private void DoMegaDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            if (serverGameState.PlayState.MegaDropGame == null)
            {
                throw new ApplicationException("No mega drop game found");
            }
            else if (serverGameState.PlayState.MegaDropGame.Balls < 1)
            {
                throw new ApplicationException("No mega balls remaining");
            }

            serverGameState.PlayState.Action = "MegaDrop";
            serverGameState.PlayState.Staked = serverGameState.PlayState.MegaDropGame.Pop;
            serverGameState.PlayState.Won = 0.00m; //Any wins are reported by other drops in gameState.PlayState via gameState.PlayState.pr.Win
            serverGameState.PlayState.MegaDropGame.Win = 0.0m;
            serverGameState.PlayState.MegaDropGame.Bonus = 0;
            decimal sumWin = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            serverGameState.PlayState.MegaDropGame.Balls -= 1;
            int slotId = GetSlot2(serverGameState, serverGameState.PlayState.MegaDropGame);
            serverGameState.PlayState.MegaDropGame.SlotId = slotId;

            //slot awards are defined in the constructor of this class
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.MegaDropGame.SlotAwards, slotId);
            if (slotAward != null)
            {
                if (slotAward.Type == SlotAwardTypes.Multiplier) //normal pay 
                {
                    // For example, the default slot 4 at 50 times a 0.50 stake pays 25.00.
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == SlotAwardTypes.Prizes) //prize - add one ball to prize drop
                {
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Supers) //super - add one ball to super drop
                {
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Megas) //mega  -  add one ball to mega drop
                {
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Ultimate) //ultimate - add one ball ultimate drop
                {
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    // With the defaults, this is the only award that adds an ultimate ball.
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Jackpot) //jackpot fixed prize 
                {
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == SlotAwardTypes.Pops) //normal pay and repeat
                {
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                    serverGameState.PlayState.MegaDropGame.Pop = serverGameState.PlayState.Stake;
                }
                else
                {
                    //do nothing
                }

            }
            sumWin += serverGameState.PlayState.MegaDropGame.Win;
            serverGameState.PlayState.Won = sumWin;
        }

        /// <summary>
        /// Plays one ultimate ball with the same checks and order as the prize drop. This is the
        /// only action for which GetSlot2 may force the jackpot, depending on JackComp.
        /// </summary>
        private void DoUltimateDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            if (serverGameState.PlayState.UltimateDropGame == null)
            {
                throw new ApplicationException("No Ultimate drop game found");
            }
            else if (serverGameState.PlayState.UltimateDropGame.Balls < 1)
            {
                throw new ApplicationException("No Ultimate balls remaining");
            }

            serverGameState.PlayState.Action = "UltimateDrop";
            serverGameState.PlayState.Staked = serverGameState.PlayState.UltimateDropGame.Pop;
            serverGameState.PlayState.Won = 0.00m; //Any wins are reported by other drops in gameState.PlayState via gameState.PlayState.pr.Win
            serverGameState.PlayState.UltimateDropGame.Win = 0.0m;
            serverGameState.PlayState.UltimateDropGame.Bonus = 0;
            decimal sumWin = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            serverGameState.PlayState.UltimateDropGame.Balls -= 1;
            int slotId = GetSlot2(serverGameState, serverGameState.PlayState.UltimateDropGame);
            serverGameState.PlayState.UltimateDropGame.SlotId = slotId;

            //slot awards are defined in the constructor of this class
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.UltimateDropGame.SlotAwards, slotId);
            if (slotAward != null)
            {
                if (slotAward.Type == SlotAwardTypes.Multiplier) //normal pay 
                {
                    // For example, 20 times a 1.00 stake pays 20.00. That is below the jackpot
                    // value, so DoPlay adds it to BaseComp.
                    serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == SlotAwardTypes.Prizes) //prize - add one ball to prize drop
                {
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Supers) //super - add one ball to super drop
                {
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Megas) //mega  -  add one ball to mega drop
                {
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Ultimate) //ultimate - add one ball ultimate drop
                {
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Jackpot) //jackpot fixed prize 
                {
                    // The jackpot pays the fixed 100, whatever the stake. DoPlay adds it to
                    // JackComp rather than BaseComp.
                    serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == SlotAwardTypes.Pops) //normal pay and repeat
                {
                    serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                    serverGameState.PlayState.UltimateDropGame.Pop = serverGameState.PlayState.Stake;
                }
                else
                {
                    //do nothing
                }

            }
            sumWin += serverGameState.PlayState.UltimateDropGame.Win;
            serverGameState.PlayState.Won = sumWin;
        }


    }
}
