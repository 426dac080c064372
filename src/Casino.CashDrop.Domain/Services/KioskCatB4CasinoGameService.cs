/*
 * Runs a server-side ball-drop game: XML requests enter through ProcessRequest, are dispatched by
 * action to an initialisation step or a play step, and leave as XML responses. A play starts with
 * a staked ball drop on a ten-slot board, where the landing slot can pay a cash multiple of the
 * stake or give balls on one of four bonus boards. Each later request spends one bonus ball, until
 * no bonus board has balls left and the play completes. GetSlot2 steers where each ball lands,
 * using a CompState that DoPlay updates after every drop against the configured Rtp percentage.
 * The whole game state is serialized onto the Play record through the data-access layer between
 * requests. Clients may only rearrange the default slot awards, which ValidateLevelModel checks
 * before UpdateLevelModels adopts them.
 */
using System;
using System.Collections.Generic;
using Casino.Domain.Helpers;
using Casino.CashDrop.Domain.Objects;
using Casino.Domain.Entities;
using Casino.Game.Dal;
using Casino.Domain.Objects;

namespace Casino.CashDrop.Domain.Services
{
    /// <summary>
    /// Implements ICasinoGameService for one game. Per-request values are held in instance fields,
    /// so each call to ProcessRequest overwrites what the previous call left there.
    /// </summary>
    public class KioskCatB4CasinoGameService : ICasinoGameService
    {
        /// <summary>
        /// Data-access layer used to load customers, load and save plays, and post stake and win
        /// amounts to the balance.
        /// </summary>
        ICasinoGameDal _casinoGameDal;

        /// <summary>
        /// Supplies Rtp, the percentage that DoPlay splits into a base part and a fixed jackpot
        /// part of 20 when it updates CompState.
        /// </summary>
        ICasinoGameConfiguration _casinoGameConfiguration;

        /// <summary>
        /// Set by ProcessRequest on every call and used as the AppNo when plays are created or
        /// looked up. _gameRequest and _customer are likewise replaced on each request.
        /// </summary>
        string _appPid;
        GameRequest _gameRequest;
        Customer _customer;
        /// <summary>
        /// Flat jackpot amount. It is the jackpot slot's multiplier, paid without multiplying by
        /// the stake. DoPlay uses it as the threshold that sends an ultimate win to JackComp rather
        /// than BaseComp, and GetSlot2 uses it to recognise or avoid the jackpot slot.
        /// </summary>
        decimal _jackpotValue = 400m;
        /// <summary>
        /// Default layouts built once in the constructor. CloneGameLevel hands out their SlotAwards
        /// lists by reference, so these lists must not be edited in place.
        /// </summary>
        GameLevel DefaultBallDropLevelModel;
        GameLevel DefaultPrizeDropLevelModel;
        GameLevel DefaultSuperDropLevelModel;
        GameLevel DefaultMegaDropLevelModel;
        GameLevel DefaultUltimateDropLevelModel;

        /// <summary>
        /// One generator per service instance, used for every slot pick and for bonus ball counts.
        /// </summary>
        Random _rnd = new Random();

        /// <summary>
        /// Builds the five default ten-slot layouts that clients may rearrange but not change. All
        /// slots not listed here carry no award.
        /// </summary>
        public KioskCatB4CasinoGameService(ICasinoGameDal casinoGameDal, ICasinoGameConfiguration casinoGameConfiguration)
        {
            _casinoGameDal = casinoGameDal;
            _casinoGameConfiguration = casinoGameConfiguration;

            // Logs the Rtp in use once, when the service is constructed.
            Console.WriteLine("KioskCatB4CasinoGameService: Rtp {0}", _casinoGameConfiguration.Rtp);

            // Default Ball Drop
            DefaultBallDropLevelModel = new GameLevel();
            // The ball-drop board has no cash slots: slot 0 gives prize-drop balls, slot 4 gives
            // mega-drop balls and slot 9 gives super-drop balls, and the other seven slots give
            // nothing.
            DefaultBallDropLevelModel.NumSlots = 10;
            DefaultBallDropLevelModel.SlotAwards = new List<SlotAward>();
            SlotAward ballDropSa = new SlotAward();
            ballDropSa.SlotId = 0;
            ballDropSa.Type = (int)eSlotType.PrizeDrop;
            DefaultBallDropLevelModel.SlotAwards.Add(ballDropSa);
            ballDropSa = new SlotAward();
            ballDropSa.SlotId = 4;
            ballDropSa.Type = (int)eSlotType.MegaDrop;
            DefaultBallDropLevelModel.SlotAwards.Add(ballDropSa);
            ballDropSa = new SlotAward();
            ballDropSa.SlotId = 9;
            ballDropSa.Type = (int)eSlotType.SuperDrop;
            DefaultBallDropLevelModel.SlotAwards.Add(ballDropSa);

            // Default Prize Drop
            DefaultPrizeDropLevelModel = new GameLevel();
            // Prize-drop board: slot 1 pays 5 times the stake and slot 8 pays 15 times, for
            // example 7.5 and 22.5 at a stake of 1.5.
            DefaultPrizeDropLevelModel.NumSlots = 10;
            DefaultPrizeDropLevelModel.SlotAwards = new List<SlotAward>();
            SlotAward prizeDropSa = new SlotAward();
            prizeDropSa.SlotId = 1;
            prizeDropSa.Type = (int)eSlotType.Prize;
            prizeDropSa.Multiplier = 5m;
            DefaultPrizeDropLevelModel.SlotAwards.Add(prizeDropSa);
            prizeDropSa = new SlotAward();
            prizeDropSa.SlotId = 8;
            prizeDropSa.Type = (int)eSlotType.Prize;
            prizeDropSa.Multiplier = 15m;
            DefaultPrizeDropLevelModel.SlotAwards.Add(prizeDropSa);

            // Default Super Drop
            DefaultSuperDropLevelModel = new GameLevel();
            // Super-drop board: the same two positions as the prize-drop board at 10 and 30 times
            // the stake.
            DefaultSuperDropLevelModel.NumSlots = 10;
            DefaultSuperDropLevelModel.SlotAwards = new List<SlotAward>();
            SlotAward superDropSa = new SlotAward();
            superDropSa.SlotId = 1;
            superDropSa.Type = (int)eSlotType.Prize;
            superDropSa.Multiplier = 10m;
            DefaultSuperDropLevelModel.SlotAwards.Add(superDropSa);
            superDropSa = new SlotAward();
            superDropSa.SlotId = 8;
            superDropSa.Type = (int)eSlotType.Prize;
            superDropSa.Multiplier = 30m;
            DefaultSuperDropLevelModel.SlotAwards.Add(superDropSa);

            // Default MegaDrop Drop
            DefaultMegaDropLevelModel = new GameLevel();
            // Mega-drop board: 20 times the stake at slots 1 and 8, 50 times at slot 4, and slot 6
            // gives ultimate-drop balls. With the default layouts this slot is the only way onto
            // the ultimate board.
            DefaultMegaDropLevelModel.NumSlots = 10;
            DefaultMegaDropLevelModel.SlotAwards = new List<SlotAward>();
            SlotAward megaDropSa = new SlotAward();
            megaDropSa.SlotId = 1;
            megaDropSa.Type = (int)eSlotType.Prize;
            megaDropSa.Multiplier = 20m;
            DefaultMegaDropLevelModel.SlotAwards.Add(megaDropSa);
            megaDropSa = new SlotAward();
            megaDropSa.SlotId = 8;
            megaDropSa.Type = (int)eSlotType.Prize;
            megaDropSa.Multiplier = 20m;
            DefaultMegaDropLevelModel.SlotAwards.Add(megaDropSa);
            megaDropSa = new SlotAward();
            megaDropSa.SlotId = 4;
            megaDropSa.Type = (int)eSlotType.Prize;
            megaDropSa.Multiplier = 50m;
            DefaultMegaDropLevelModel.SlotAwards.Add(megaDropSa);
            megaDropSa = new SlotAward();
            megaDropSa.SlotId = 6;
            megaDropSa.Type = (int)eSlotType.UltimateDrop;
            DefaultMegaDropLevelModel.SlotAwards.Add(megaDropSa);

            // Default UltimateDrop Drop
            DefaultUltimateDropLevelModel = new GameLevel();
            // Ultimate board: 20 times the stake at slots 1 and 8, and the jackpot at slot 4.
            DefaultUltimateDropLevelModel.NumSlots = 10;
            DefaultUltimateDropLevelModel.SlotAwards = new List<SlotAward>();
            SlotAward jackpotDropSa = new SlotAward();
            jackpotDropSa.SlotId = 1;
            jackpotDropSa.Type = (int)eSlotType.Prize;
            jackpotDropSa.Multiplier = 20m;
            DefaultUltimateDropLevelModel.SlotAwards.Add(jackpotDropSa);
            jackpotDropSa = new SlotAward();
            jackpotDropSa.SlotId = 8;
            jackpotDropSa.Type = (int)eSlotType.Prize;
            jackpotDropSa.Multiplier = 20m;
            DefaultUltimateDropLevelModel.SlotAwards.Add(jackpotDropSa);
            jackpotDropSa = new SlotAward();
            jackpotDropSa.SlotId = 4;
            jackpotDropSa.Type = (int)eSlotType.Jackpot;
            // The jackpot multiplier is the flat _jackpotValue. DoUltimateDrop pays it as is, so
            // 400 is won whatever the stake.
            jackpotDropSa.Multiplier = _jackpotValue;
            DefaultUltimateDropLevelModel.SlotAwards.Add(jackpotDropSa);
        }

        /// <summary>
        /// Convenience constructor with an Rtp of 80, which gives DoPlay a base contribution of 60
        /// and a jackpot contribution of 20 per staked unit.
        /// </summary>
        public KioskCatB4CasinoGameService(ICasinoGameDal casinoGameDal)
            : this(casinoGameDal, new CasinoGameConfiguration() { Rtp = 80m })
        {
        }

        #region ICasinoGameService Members

        /// <summary>
        /// Entry point: stores the app id for later DAL calls, deserializes the GameRequest, lets
        /// ProcessAction build a GameResponse and serializes it back to XML. Unknown actions and
        /// failed checks surface as exceptions to the caller.
        /// </summary>
        public string ProcessRequest(string appPid, string request)
        {
            _appPid = appPid;

            // The request's Payload is a second XML document that the ini and play steps
            // deserialize themselves.
            _gameRequest = XmlHelper.DeserializeObject<GameRequest>(request);
            GameResponse response = ProcessAction(_gameRequest.Action, _gameRequest.Payload);
            return XmlHelper.SerializeObject<GameResponse>(response);
        }

        #endregion

        /// <summary>
        /// Only "ini" and "play" are recognised. The comparison is case-sensitive, and anything
        /// else throws.
        /// </summary>
        GameResponse ProcessAction(string action, string payload)
        {
            switch(action)
            {
            case "ini":
                return ProcessIni(payload);
            case "play":
                return ProcessPlay(payload);
            }
            throw new Exception("Unknown action");
        }

        /// <summary>
        /// Answers the opening request with the customer record, the stake choices and a fresh set
        /// of board layouts. No play is created or changed here.
        /// </summary>
        GameResponse ProcessIni(string payload)
        {
            // Throws ApplicationException when the customer number is not known to the DAL.
            GameMessage requestMessage = XmlHelper.DeserializeObject<GameMessage>(payload);
            _customer = _casinoGameDal.GetCustomer(requestMessage.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            GameMessage responseMessage = new GameMessage();
            // These three stakes are sent to the client as options. DoBallDrop itself only
            // enforces a minimum of 0.01.
            responseMessage.GameConfig = new GameConfig() { StakeOptions = new decimal[] { 0.5m, 1m, 2m } };
            responseMessage.Customer = _customer;

            Play play = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);

            responseMessage.GameState = new GameState();

            responseMessage.GameState.PlayState = new PlayState();
            // Each board is a fresh GameLevel, but its SlotAwards list is the default's list
            // object.
            responseMessage.GameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
            responseMessage.GameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
            responseMessage.GameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
            responseMessage.GameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
            responseMessage.GameState.PlayState.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);

            GameResponse response = new GameResponse();
            response.Action = "ini";
            response.Payload = XmlHelper.SerializeObject<GameMessage>(responseMessage);

            return response;
        }

        /// <summary>
        /// Handles a single drop. A PlayId of 0 starts a new play with a staked ball drop. A
        /// nonzero PlayId spends a bonus ball on the customer's open last play. Afterwards the
        /// updated state is saved, the balance is posted and the play is ended once no bonus balls
        /// remain.
        /// </summary>
        GameResponse ProcessPlay(string payload)
        {
            GameMessage responseMessage = null;

            GameMessage requestMessage = XmlHelper.DeserializeObject<GameMessage>(payload);
            _customer = _casinoGameDal.GetCustomer(requestMessage.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            GameState serverGameState = null;
            // The client state supplies only the action, stake, start code and any rearranged
            // layouts. Everything else is taken from the stored server state.
            GameState clientGameState = requestMessage.GameState;

            Play play;
            Pact pact;
            // With no client game state nothing is played or saved, and the response carries a
            // null GameState.
            if (clientGameState != null)
            {
                if (clientGameState.PlayState == null)
                {
                    throw new Exception("PlayState Not Found");
                }

                // Only the customer's last play for this app can be continued. Its stored XML
                // state becomes the server state, so balls and wins come from the server, not the
                // client.
                play = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);
                if (play != null)
                {
                    serverGameState = XmlHelper.DeserializeObject<GameState>(play.GameState);
                }

                // A nonzero PlayId must match the stored last play exactly. It must belong to this
                // customer and still be open, otherwise an ApplicationException is thrown before
                // anything changes.
                if(clientGameState.PlayState.PlayId != 0)
                {
                    //Do Action
                    if (play == null)
                    {
                        throw new ApplicationException(string.Format("Play {0} not found", clientGameState.PlayState.PlayId));
                    }
                    if (play.PlayId != clientGameState.PlayState.PlayId)
                    {
                        throw new ApplicationException(string.Format("Play {0} is not the last play", clientGameState.PlayState.PlayId));
                    }
                    if (play.CustNo != _customer.CustNo)
                    {
                        throw new ApplicationException(string.Format("Mismatching CustNo"));
                    }
                    if (play.IsComplete)
                    {
                        throw new ApplicationException(string.Format("Play {0} is already over", clientGameState.PlayState.PlayId));
                    }

                    //Update Level Settings
                    UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
                    // The start code is copied into the stored state before the drop.
                    serverGameState.PlayState.StartCode = clientGameState.PlayState.StartCode;

                    // DoPlay may replace the state objects through its ref parameters. The checks
                    // and saves below read serverGameState after it returns.
                    DoPlay(ref serverGameState, ref clientGameState);
                }
                else
                {
                    // The new Play exists only in memory until NewPlay is called below, after the
                    // funds check.
                    play = new Play();
                    play.CustNo = _customer.CustNo;
                    play.AppNo = _appPid;
                    play.WhenStartedUtc = DateTime.UtcNow;
                    play.IsComplete = false;
                    play.State = "Start";

                    //DoAction
                    if (clientGameState.PlayState.Action == "BallDrop")
                    {
                        // Without a previous play, a new CompState starts the steering counters.
                        // Otherwise the last play's state is reused, and its CompState carries
                        // over into the new play while its PlayState is discarded.
                        if (serverGameState == null)
                        {
                            serverGameState = new GameState();
                            serverGameState.CompState = new CompState();
                        }

                        // A new PlayState starts with zero totals, so GetSlot2 sees no earlier win
                        // for the new play.
                        serverGameState.PlayState = new PlayState();
                        serverGameState.PlayState.StartCode = clientGameState.PlayState.StartCode;
                        DoPlay(ref serverGameState, ref clientGameState);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Invalid Action: {0}", clientGameState.PlayState.Action));
                    }
                }

                // The check comes after the drop has been computed but before anything is stored.
                // A shortfall throws, and no play, state or balance change is written. For bonus
                // drops, Staked is the board's Pop and is 0 with the default layouts.
                if (_customer.Balance < serverGameState.PlayState.Staked)
                {
                    throw new ApplicationException("Not enough funds");
                }

                if (clientGameState.PlayState.PlayId == 0)
                {
                    // The play is created only for a new ball drop. The PlayId is read back from
                    // the Play object after NewPlay and written into the stored state.
                    _casinoGameDal.NewPlay(_customer, play);
                    serverGameState.PlayState.PlayId = play.PlayId;
                }

                // Running totals for the play. GetSlot2 reads TotalWon on later drops of the same
                // play, so adding this drop's win here affects the next drop, not this one.
                serverGameState.PlayState.TotalStaked += serverGameState.PlayState.Staked;
                serverGameState.PlayState.TotalWon += serverGameState.PlayState.Won;

                //Check for offer
                if ((serverGameState.PlayState.PrizeDropGame.Balls <= 0) &&
                    (serverGameState.PlayState.SuperDropGame.Balls <= 0) &&
                    (serverGameState.PlayState.MegaDropGame.Balls <= 0) && 
                    (serverGameState.PlayState.UltimateDropGame.Balls <= 0))
                {
                    // The play is complete when the four bonus boards are all out of balls.
                    // BallDropGame.Balls is not part of this test, so a ball drop that lands on an
                    // empty slot completes the play at once.
                    play.State = "Complete";
                    play.IsComplete = true;
                }

                // One Pact records this step: the amount staked, the amount won and the full
                // serialized state after the drop.
                pact = new Pact();
                pact.PlayId = play.PlayId;
                pact.CustNo = play.CustNo;
                pact.AppNo = play.AppNo;
                pact.Vtp = serverGameState.PlayState.Staked;
                pact.Vtw = serverGameState.PlayState.Won;
                pact.Data = XmlHelper.SerializeObject<GameState>(serverGameState);

                // The Play keeps a copy of the serialized state. GetLastPlay reads it back on the
                // next play request, which makes this the only server-side memory between
                // requests.
                play.PactId = pact.PactId;
                play.GameState = pact.Data;
                _casinoGameDal.UpdatePlay(play);
                // The balance is posted with this step's stake and win only, not the running
                // totals.
                _casinoGameDal.UpdateBalance(_customer, play, serverGameState.PlayState.Staked, serverGameState.PlayState.Won);
                if (play.IsComplete)
                {
                    // Called only after the final state has been stored with IsComplete set.
                    _casinoGameDal.EndPlay(play);
                }
            }

            responseMessage = new GameMessage();
            responseMessage.Customer = _customer;
            responseMessage.GameState = serverGameState;

            GameResponse response = new GameResponse();
            response.Action = "play";
            response.Payload = XmlHelper.SerializeObject<GameMessage>(responseMessage);

            return response;
        }

        int GetSlot(GameLevel levelModel, int startCode)
        {
            if ((startCode > 0) && (startCode <= levelModel.NumSlots))
            {
                return startCode - 1;
            }

            return _rnd.Next(0, levelModel.NumSlots);
        }

        /// <summary>
        /// Picks the landing slot for a drop on gameLevel. It always returns an index from 0 to
        /// NumSlots − 1, and every branch either draws at random or redraws until a slot meets its
        /// condition. The redraw loops therefore need the layout to contain at least one slot of
        /// the wanted kind; ValidateLevelModel's ten-slot and award-count rules guarantee empty
        /// slots.
        /// </summary>
        int GetSlot2(GameState serverGameState, GameLevel gameLevel)
        {
            int slotId = -1;
            SlotAward slotAward;

            if(gameLevel == serverGameState.PlayState.MegaDropGame)
            {
                if(serverGameState.PlayState.UltimateDropGame.Balls > 0)
                {
                    Console.WriteLine("Hello");
                }
            }

            // Steering applies only while the play has won nothing so far. Once TotalWon is above
            // zero, the code at the end of this method always returns a slot with no award.
            if (serverGameState.PlayState.TotalWon <= 0m)
            {
                // Without a CompState, every slot is equally likely.
                if (serverGameState.CompState == null)
                {
                    //random
                    return _rnd.Next(0, gameLevel.NumSlots);
                }

                int subchance = 0;

                // On the ultimate board, a deficit in JackComp gives a chance of landing exactly
                // on the jackpot slot. The chance is 100 percent at −140 or below, 30 at −112, 10
                // at −91, 5 at −70 and 0 above that.
                if(serverGameState.PlayState.Action == "UltimateDrop")
                {
                    subchance = 0;
                    // Example: at Rtp 80 each staked unit lowers JackComp by 0.2, so 700 units
                    // staked at a stake of 1 bring it to −140. The next ultimate drop in a play
                    // with no win so far then lands on the jackpot.
                    if (serverGameState.CompState.JackComp <= -140m)
                    {
                        subchance = 100;
                    }
                    else if (serverGameState.CompState.JackComp <= -112m)
                    {
                        subchance = 30;
                    }
                    else if (serverGameState.CompState.JackComp <= -91m)
                    {
                        subchance = 10;
                    }
                    else if (serverGameState.CompState.JackComp <= -70m)
                    {
                        subchance = 5;
                    }
                    else
                    {
                        subchance = 0;
                    }
                    // Chance is subchance percent, because Next(0, 100) returns 0 to 99. The loop
                    // only ends on a Jackpot slot worth exactly _jackpotValue, so the ultimate
                    // layout must contain one.
                    if (_rnd.Next(0, 100) < subchance)
                    {
                        do
                        {
                            slotId = _rnd.Next(0, gameLevel.NumSlots);
                            slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                        } while ((slotAward == null) || (slotAward.Type != (int)eSlotType.Jackpot) || (slotAward.Multiplier != _jackpotValue));
                        return slotId;
                    }
                }

                // BaseComp measured in stakes. Stake is at least 0.01 from DoBallDrop, so the
                // division has a nonzero divisor. Example: BaseComp −1.5 at a stake of 1 gives
                // −1.5, which falls in the −1.25 band.
                decimal baseCompStakes = serverGameState.CompState.BaseComp / serverGameState.PlayState.Stake;

                subchance = 0;
                // The result is the chance of forcing a slot with no award: 20 percent at −2.5
                // stakes or below, 35 up to −1.25, 50 up to 1.25, 65 up to 2.5 and 80 above. A
                // lower BaseComp therefore makes an empty slot less likely.
                if(baseCompStakes <= -2.5m)
                {
                    subchance = 20;
                }
                else if (baseCompStakes <= -1.25m)
                {
                    subchance = 35;
                }
                else if (baseCompStakes <= 1.25m)
                {
                    subchance = 50;
                }
                else if (baseCompStakes <= 2.5m)
                {
                    subchance = 65;
                }
                else
                {
                    subchance = 80;
                }
                // This redraw ends on the first slot that FindSlotAward reports as having no
                // award.
                if (_rnd.Next(0, 100) < subchance)
                {
                    do
                    {
                        slotId = _rnd.Next(0, gameLevel.NumSlots);
                        slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                    } while (slotAward != null);
                    return slotId;
                }

                subchance = 0;
                if (_rnd.Next(0, 100) < subchance)
                {
                    do
                    {
                        slotId = _rnd.Next(0, gameLevel.NumSlots);
                        slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                    } while (slotAward == null);
                    return slotId;
                }

                //Not Jack
                do
                {
                    // Otherwise any slot may be returned except one whose award is worth
                    // _jackpotValue or more. Empty slots, cash prizes and bonus-ball slots all
                    // remain possible here.
                    slotId = _rnd.Next(0, gameLevel.NumSlots);
                    slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                } while ((slotAward != null) && (slotAward.Multiplier >= _jackpotValue));
                return slotId;
            }

            //Force Loss
            do
            {
                // This point is reached only when the play has already won something, and every
                // redraw continues until an empty slot is found.
                slotId = _rnd.Next(0, gameLevel.NumSlots);
                slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
            } while (slotAward != null);
            return slotId;
        }

        /// <summary>
        /// Copies a level's scalar fields into a new GameLevel. SlotAwards is the same list object
        /// as the source's, not a copy, so callers replace the list rather than editing it.
        /// </summary>
        GameLevel CloneGameLevel(GameLevel source)
        {
            GameLevel levelModel = new GameLevel();
            levelModel.Balls = source.Balls;
            levelModel.NumSlots = source.NumSlots;
            levelModel.Pop = source.Pop;
            levelModel.SlotAwards = source.SlotAwards;
            levelModel.SlotId = source.SlotId;
            levelModel.Win = source.Win;
            levelModel.Bonus = source.Bonus;
            return levelModel;
        }

        /// <summary>
        /// Returns true only if the client layout holds exactly the default awards, moved between
        /// slots if need be: ten slots, the same count and sum per award type, and the same number
        /// of each type and multiplier pair. Each award must also sit on a slot of its own within
        /// range.
        /// </summary>
        bool ValidateLevelModel(GameLevel levelModel, List<SlotAward> defaultAwards)
        {
            if(levelModel == null)
            {
                return false;
            }

            // The slot count is fixed at 10, matching every default layout.
            if(levelModel.NumSlots != 10)
            {
                return false;
            }

            // A missing list on either side fails validation rather than throwing.
            if ((levelModel.SlotAwards == null) || (defaultAwards == null))
            {
                return false;
            }

            decimal inPrizeSum = 0m;
            decimal outPrizeSum = 0m;
            int inPrizeDropCount = 0;
            int outPrizeDropCount = 0;
            int inSuperDropCount = 0;
            int outSuperDropCount = 0;
            int inMegaDropCount = 0;
            int outMegaDropCount = 0;
            int inUltimateDropCount = 0;
            int outUltimateDropCount = 0;
            decimal inJacks = 0m;
            decimal outJacks = 0m;
            int inPopDropCount = 0;
            int outPopDropCount = 0;
            decimal inPopDropSum = 0m;
            decimal outPopDropSum = 0m;

            // First tally of the client awards by type. Prize, Jackpot and PopDrop are compared by
            // the sum of their multipliers, and the drop types by count.
            foreach (SlotAward slotAward in levelModel.SlotAwards)
            {
                switch ((eSlotType)slotAward.Type)
                {
                    case eSlotType.Prize:
                        inPrizeSum += slotAward.Multiplier;
                        break;
                    case eSlotType.PrizeDrop:
                        inPrizeDropCount++;
                        break;
                    case eSlotType.SuperDrop:
                        inSuperDropCount++;
                        break;
                    case eSlotType.MegaDrop:
                        inMegaDropCount++;
                        break;
                    case eSlotType.UltimateDrop:
                        inUltimateDropCount++;
                        break;
                    case eSlotType.Jackpot:
                        inJacks += slotAward.Multiplier;
                        break;
                    case eSlotType.PopDrop:
                        inPopDropCount++;
                        inPopDropSum += slotAward.Multiplier;
                        break;
                    default:
                        // A type value outside the known enum members fails the whole layout.
                        return false;
                }
            }

            foreach (SlotAward slotAward in defaultAwards)
            {
                switch ((eSlotType)slotAward.Type)
                {
                    case eSlotType.Prize:
                        outPrizeSum += slotAward.Multiplier;
                        break;
                    case eSlotType.PrizeDrop:
                        outPrizeDropCount++;
                        break;
                    case eSlotType.SuperDrop:
                        outSuperDropCount++;
                        break;
                    case eSlotType.MegaDrop:
                        outMegaDropCount++;
                        break;
                    case eSlotType.UltimateDrop:
                        outUltimateDropCount++;
                        break;
                    case eSlotType.Jackpot:
                        outJacks += slotAward.Multiplier;
                        break;
                    case eSlotType.PopDrop:
                        outPopDropCount++;
                        outPopDropSum += slotAward.Multiplier;
                        break;
                    default:
                        return false;
                }
            }

            // Sum checks alone would accept, for example, a single Prize of 20 in place of 5 and
            // 15. The per-pair counts further down reject that.
            if (inPrizeSum != outPrizeSum)
            {
                return false;
            }

            if (inPrizeDropCount != outPrizeDropCount)
            {
                return false;
            }

            if (inSuperDropCount != outSuperDropCount)
            {
                return false;
            }

            if (inMegaDropCount != outMegaDropCount)
            {
                return false;
            }

            if (inUltimateDropCount != outUltimateDropCount)
            {
                return false;
            }

            if (inJacks != outJacks)
            {
                return false;
            }

            if (inPopDropCount != outPopDropCount)
            {
                return false;
            }

            if (inPopDropSum != outPopDropSum)
            {
                return false;
            }

            //The default awards, each on a slot of its own: moved, but not changed
            if (levelModel.SlotAwards.Count != defaultAwards.Count)
            {
                return false;
            }
            // Each award's SlotId must be in 0–9. FindSlotAward returns the first award on that
            // slot, so a second award on the same slot is not that first one and fails the check.
            foreach (SlotAward slotAward in levelModel.SlotAwards)
            {
                if ((slotAward.SlotId < 0) || (slotAward.SlotId >= levelModel.NumSlots) || (FindSlotAward(levelModel.SlotAwards, slotAward.SlotId) != slotAward))
                {
                    return false;
                }
                // For each client award, the number of awards with the same type and multiplier
                // must match the default layout. Example: two Prize 20 awards on the mega board
                // must stay two.
                if (levelModel.SlotAwards.FindAll(a => (a.Type == slotAward.Type) && (a.Multiplier == slotAward.Multiplier)).Count !=
                    defaultAwards.FindAll(a => (a.Type == slotAward.Type) && (a.Multiplier == slotAward.Multiplier)).Count)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Linear search that returns the first award with the given SlotId, or null when the slot
        /// is empty. The drop methods and GetSlot2 treat null as an empty slot.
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
        /// For each of the five boards, adopts the client's slot-award list only when
        /// ValidateLevelModel accepts it against that board's defaults. Balls, Pop, Win and the
        /// other fields stay as the server has them. A server board that is still null afterwards
        /// is filled from the defaults, so every board is present when the drop runs.
        /// </summary>
        void UpdateLevelModels(PlayState inModel, PlayState outModel)
        {
            if ((inModel.BallDropGame != null) && (ValidateLevelModel(inModel.BallDropGame, DefaultBallDropLevelModel.SlotAwards)))
            {
                // The client's list object itself becomes the server board's list, and it is then
                // saved with the state.
                outModel.BallDropGame.SlotAwards = inModel.BallDropGame.SlotAwards;
            }
            if (outModel.BallDropGame == null)
            {
                outModel.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
            }

            if ((inModel.PrizeDropGame != null) && (ValidateLevelModel(inModel.PrizeDropGame, DefaultPrizeDropLevelModel.SlotAwards)))
            {
                outModel.PrizeDropGame.SlotAwards = inModel.PrizeDropGame.SlotAwards;
            }
            if (outModel.PrizeDropGame == null)
            {
                outModel.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
            }

            if ((inModel.SuperDropGame != null) && (ValidateLevelModel(inModel.SuperDropGame, DefaultSuperDropLevelModel.SlotAwards)))
            {
                outModel.SuperDropGame.SlotAwards = inModel.SuperDropGame.SlotAwards;
            }
            if (outModel.SuperDropGame == null)
            {
                outModel.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
            }

            if ((inModel.MegaDropGame != null) && (ValidateLevelModel(inModel.MegaDropGame, DefaultMegaDropLevelModel.SlotAwards)))
            {
                outModel.MegaDropGame.SlotAwards = inModel.MegaDropGame.SlotAwards;
            }
            if (outModel.MegaDropGame == null)
            {
                outModel.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
            }

            if ((inModel.UltimateDropGame != null) && (ValidateLevelModel(inModel.UltimateDropGame, DefaultUltimateDropLevelModel.SlotAwards)))
            {
                outModel.UltimateDropGame.SlotAwards = inModel.UltimateDropGame.SlotAwards;
            }
            if (outModel.UltimateDropGame == null)
            {
                outModel.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);
            }
        }

        /// <summary>
        /// Runs one drop: clears every board's Win and Bonus, dispatches on the client's action to
        /// the matching Do method and then updates CompState. After the reset only the board just
        /// played can have a nonzero Win, which the CompState updates below rely on.
        /// </summary>
        public void DoPlay(ref GameState serverGameState, ref GameState clientGameState)
        {
            // Won is reset first, so a drop that throws leaves no win from an earlier step on the
            // state.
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

            // The action comes from the client, and the Do method checks that the board has balls
            // before playing it.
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

            //Update Community
            if (serverGameState.CompState != null)
            {
                // Vtp and Vtw accumulate staked and won amounts across plays, because the
                // CompState carries over from play to play.
                serverGameState.CompState.Vtp += serverGameState.PlayState.Staked;
                serverGameState.CompState.Vtw += serverGameState.PlayState.Won;

                // The jackpot share is fixed at 20 and the base share is Rtp − 20. Example: at Rtp
                // 80 and a stake of 2, BaseComp falls by 1.2 and JackComp by 0.4.
                decimal jackContrib = 20m;
                decimal baseContrib = _casinoGameConfiguration.Rtp - jackContrib;
                // Stakes lower the counters and wins raise them. A negative BaseComp therefore
                // means less has been paid than the base share of stakes, and GetSlot2 then forces
                // empty slots less often.
                serverGameState.CompState.BaseComp -= (baseContrib / 100m) * serverGameState.PlayState.Staked;
                serverGameState.CompState.JackComp -= (jackContrib / 100m) * serverGameState.PlayState.Staked;

                Console.WriteLine("Rtp: {0}", _casinoGameConfiguration.Rtp);
                Console.WriteLine("BaseComp: {0}", serverGameState.CompState.BaseComp);
                Console.WriteLine("JackComp: {0}", serverGameState.CompState.JackComp);

                // Pslw counts staked drops since the last win. A win resets it to 0 after the
                // increment, so a winning staked drop leaves it at 0.
                if (serverGameState.PlayState.Staked > 0m)
                {
                    serverGameState.CompState.Pslw += 1;
                }
                if (serverGameState.PlayState.Won > 0m)
                {
                    serverGameState.CompState.Pslw = 0;
                }

                // Each board's win is added back to BaseComp. The ultimate board is handled
                // separately below so that the jackpot can be told apart.
                if (serverGameState.PlayState.BallDropGame.Win > 0m)
                {
                    serverGameState.CompState.BaseComp += serverGameState.PlayState.BallDropGame.Win;
                }
                if (serverGameState.PlayState.PrizeDropGame.Win > 0m)
                {
                    serverGameState.CompState.BaseComp += serverGameState.PlayState.PrizeDropGame.Win;
                }
                if (serverGameState.PlayState.SuperDropGame.Win > 0m)
                {
                    serverGameState.CompState.BaseComp += serverGameState.PlayState.SuperDropGame.Win;
                }
                if (serverGameState.PlayState.MegaDropGame.Win > 0m)
                {
                    serverGameState.CompState.BaseComp += serverGameState.PlayState.MegaDropGame.Win;
                }
                if (serverGameState.PlayState.UltimateDropGame.Win > 0m)
                {
                    // Ultimate wins below _jackpotValue, such as 20 times the stake, go to
                    // BaseComp. A win of _jackpotValue or more goes to JackComp and offsets the
                    // jackpot share taken from stakes.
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
        /// Starts a play: takes the client's stake, resets all five boards to fresh default copies,
        /// applies any valid client layouts, drops one ball and records the win or the bonus balls
        /// gained. The full stake is charged as Staked for this step.
        /// </summary>
        void DoBallDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            // The stake must be at least 0.01. This also keeps GetSlot2's division by Stake away
            // from zero.
            if (clientGameState.PlayState.Stake < 0.01m)
            {
                throw new ApplicationException("Illegal stake value");
            }

            //Initialise
            serverGameState.PlayState.Action = "BallDrop";
            // Stake is kept for the whole play. The cash prizes on the bonus boards multiply this
            // value.
            serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Won = 0m;

            // Fresh copies mean that balls or pops left from an earlier play never carry into a
            // new one.
            serverGameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
            serverGameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
            serverGameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
            serverGameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
            serverGameState.PlayState.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);

            serverGameState.PlayState.BallDropGame.Win = 0m;
            serverGameState.PlayState.BallDropGame.Bonus = 0;

            decimal totalAward = 0m;

            //Override Level Designs
            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            //Drop
            int slot = GetSlot2(serverGameState, serverGameState.PlayState.BallDropGame);
            // The chosen slot is stored so the client can show where the ball landed.
            serverGameState.PlayState.BallDropGame.SlotId = slot;
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.BallDropGame.SlotAwards, slot);
            // A null award means an empty slot: no win and no balls.
            if (slotAward != null)
            {
                if (slotAward.Type == (int)eSlotType.Prize)
                {
                    // A Prize pays its multiplier times the stake. For example, Prize 15 at a
                    // stake of 2 pays 30.
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == (int)eSlotType.PrizeDrop)
                {
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    // Next(1, 4) gives 1, 2 or 3 balls on the named bonus board, and Bonus counts
                    // that a bonus slot was hit.
                    serverGameState.PlayState.PrizeDropGame.Balls += _rnd.Next(1,4);
                }
                else if (slotAward.Type == (int)eSlotType.SuperDrop)
                {
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += _rnd.Next(1,4);
                }
                else if (slotAward.Type == (int)eSlotType.MegaDrop)
                {
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += _rnd.Next(1,4);
                }
                else if (slotAward.Type == (int)eSlotType.UltimateDrop)
                {
                    serverGameState.PlayState.BallDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += _rnd.Next(1,4);
                }
                else if (slotAward.Type == (int)eSlotType.Jackpot)
                {
                    // A Jackpot pays its multiplier as a flat amount, not multiplied by the stake.
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == (int)eSlotType.PopDrop)
                {
                    // A PopDrop pays its multiple of the stake, adds a ball to this board and sets
                    // Pop to the stake. Later drops on this board then charge Pop as their Staked
                    // amount.
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.BallDropGame.Balls += 1;
                    serverGameState.PlayState.BallDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            //Calculate Award
            totalAward += serverGameState.PlayState.BallDropGame.Win;

            // Won holds only this drop's win. ProcessPlay adds it to TotalWon.
            serverGameState.PlayState.Won = totalAward;
        }

        /// <summary>
        /// Spends one prize-drop ball. It follows the same steps as DoBallDrop, except that it
        /// charges the board's Pop instead of a fresh stake, keeps the boards and balls from the
        /// stored state, and gives exactly one ball per bonus slot.
        /// </summary>
        void DoPrizeDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            if (serverGameState.PlayState.PrizeDropGame == null)
            {
                throw new ApplicationException("No prize drop game found");
            }
            // Throws when no balls are left on this board, before anything in the state is
            // changed.
            if(serverGameState.PlayState.PrizeDropGame.Balls < 1)
            {
                throw new ApplicationException("No prize balls remaining");
            }

            //Initialise
            serverGameState.PlayState.Action = "PrizeDrop";
            // Pop stays 0 unless a PopDrop slot on this board has been hit, so with the default
            // layouts a bonus drop stakes nothing.
            serverGameState.PlayState.Staked = serverGameState.PlayState.PrizeDropGame.Pop;
            serverGameState.PlayState.Won = 0m;

            serverGameState.PlayState.PrizeDropGame.Win = 0m;
            serverGameState.PlayState.PrizeDropGame.Bonus = 0;

            decimal totalAward = 0m;

            //Override Level Designs
            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            // The ball is removed before the drop. Landing on a PrizeDrop slot here gives it back,
            // so the board keeps its count.
            serverGameState.PlayState.PrizeDropGame.Balls -= 1;

            //Drop
            int slot = GetSlot2(serverGameState, serverGameState.PlayState.PrizeDropGame);
            serverGameState.PlayState.PrizeDropGame.SlotId = slot;
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.PrizeDropGame.SlotAwards, slot);
            if (slotAward != null)
            {
                if (slotAward.Type == (int)eSlotType.Prize)
                {
                    // The prize multiplies the play's original ball-drop stake. For example, Prize
                    // 5 at a stake of 0.5 pays 2.5.
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == (int)eSlotType.PrizeDrop)
                {
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    // One ball per bonus slot on this board. DoBallDrop, by contrast, gives 1 to 3
                    // balls.
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.SuperDrop)
                {
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.MegaDrop)
                {
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.UltimateDrop)
                {
                    serverGameState.PlayState.PrizeDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.Jackpot)
                {
                    // Same flat jackpot rule as in DoBallDrop.
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == (int)eSlotType.PopDrop)
                {
                    // The PopDrop rule is the same as in DoBallDrop, applied to this board.
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                    serverGameState.PlayState.PrizeDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            //Calculate Award
            totalAward += serverGameState.PlayState.PrizeDropGame.Win;

            serverGameState.PlayState.Won = totalAward;
        }

        /// <summary>
        /// Spends one super-drop ball. The steps match DoPrizeDrop, with a SuperDrop slot returning
        /// the ball to this board.
        /// </summary>
        void DoSuperDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            if (serverGameState.PlayState.SuperDropGame == null)
            {
                throw new ApplicationException("No super drop game found");
            }
            // No balls left on the super board means the request throws with no state change.
            if (serverGameState.PlayState.SuperDropGame.Balls < 1)
            {
                throw new ApplicationException("No super balls remaining");
            }

            //Initialise
            serverGameState.PlayState.Action = "SuperDrop";
            // Staked is this board's Pop, which is 0 unless a PopDrop on this board set it.
            serverGameState.PlayState.Staked = serverGameState.PlayState.SuperDropGame.Pop;
            serverGameState.PlayState.Won = 0m;

            serverGameState.PlayState.SuperDropGame.Win = 0m;
            serverGameState.PlayState.SuperDropGame.Bonus = 0;

            decimal totalAward = 0m;

            //Override Level Designs
            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            // Decremented before the drop, so a SuperDrop slot here restores the count.
            serverGameState.PlayState.SuperDropGame.Balls -= 1;

            //Drop
            int slot = GetSlot2(serverGameState, serverGameState.PlayState.SuperDropGame);
            serverGameState.PlayState.SuperDropGame.SlotId = slot;
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.SuperDropGame.SlotAwards, slot);
            if (slotAward != null)
            {
                if (slotAward.Type == (int)eSlotType.Prize)
                {
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == (int)eSlotType.PrizeDrop)
                {
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.SuperDrop)
                {
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.MegaDrop)
                {
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.UltimateDrop)
                {
                    serverGameState.PlayState.SuperDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.Jackpot)
                {
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == (int)eSlotType.PopDrop)
                {
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                    serverGameState.PlayState.SuperDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            //Calculate Award
            totalAward += serverGameState.PlayState.SuperDropGame.Win;

            serverGameState.PlayState.Won = totalAward;
        }

        /// <summary>
        /// Spends one mega-drop ball. The steps match DoPrizeDrop, and with the default layout this
        /// board also holds the UltimateDrop slot that gives ultimate balls.
        /// </summary>
        void DoMegaDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            if (serverGameState.PlayState.MegaDropGame == null)
            {
                throw new ApplicationException("No mega drop game found");
            }
            // No mega balls left means the request throws with no state change.
            if (serverGameState.PlayState.MegaDropGame.Balls < 1)
            {
                throw new ApplicationException("No mega balls remaining");
            }

            //Initialise
            serverGameState.PlayState.Action = "MegaDrop";
            // Staked is this board's Pop, normally 0.
            serverGameState.PlayState.Staked = serverGameState.PlayState.MegaDropGame.Pop;
            serverGameState.PlayState.Won = 0m;

            serverGameState.PlayState.MegaDropGame.Win = 0m;
            serverGameState.PlayState.MegaDropGame.Bonus = 0;

            decimal totalAward = 0m;

            //Override Level Designs
            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            // Decremented before the drop, so a MegaDrop slot here restores the count.
            serverGameState.PlayState.MegaDropGame.Balls -= 1;

            //Drop
            int slot = GetSlot2(serverGameState, serverGameState.PlayState.MegaDropGame);
            serverGameState.PlayState.MegaDropGame.SlotId = slot;
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.MegaDropGame.SlotAwards, slot);
            if (slotAward != null)
            {
                if (slotAward.Type == (int)eSlotType.Prize)
                {
                    // With the default layout, slot 4 pays 50 times the stake here, for example 50
                    // at a stake of 1.
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == (int)eSlotType.PrizeDrop)
                {
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.SuperDrop)
                {
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.MegaDrop)
                {
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.UltimateDrop)
                {
                    serverGameState.PlayState.MegaDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.Jackpot)
                {
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == (int)eSlotType.PopDrop)
                {
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                    serverGameState.PlayState.MegaDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            //Calculate Award
            totalAward += serverGameState.PlayState.MegaDropGame.Win;

            serverGameState.PlayState.Won = totalAward;
        }

        /// <summary>
        /// Spends one ultimate-drop ball. The steps match DoPrizeDrop, and only here can GetSlot2's
        /// JackComp rule force the jackpot slot.
        /// </summary>
        void DoUltimateDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            if (serverGameState.PlayState.UltimateDropGame == null)
            {
                throw new ApplicationException("No Ultimate drop game found");
            }
            // No ultimate balls left means the request throws with no state change.
            if (serverGameState.PlayState.UltimateDropGame.Balls < 1)
            {
                throw new ApplicationException("No Ultimate balls remaining");
            }

            //Initialise
            serverGameState.PlayState.Action = "UltimateDrop";
            // Staked is this board's Pop, normally 0.
            serverGameState.PlayState.Staked = serverGameState.PlayState.UltimateDropGame.Pop;
            serverGameState.PlayState.Won = 0m;

            serverGameState.PlayState.UltimateDropGame.Win = 0m;
            serverGameState.PlayState.UltimateDropGame.Bonus = 0;

            decimal totalAward = 0m;

            //Override Level Designs
            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            // Decremented before the drop, so an UltimateDrop slot here restores the count.
            serverGameState.PlayState.UltimateDropGame.Balls -= 1;

            //Drop
            int slot = GetSlot2(serverGameState, serverGameState.PlayState.UltimateDropGame);
            serverGameState.PlayState.UltimateDropGame.SlotId = slot;
            SlotAward slotAward = FindSlotAward(serverGameState.PlayState.UltimateDropGame.SlotAwards, slot);
            if (slotAward != null)
            {
                if (slotAward.Type == (int)eSlotType.Prize)
                {
                    serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == (int)eSlotType.PrizeDrop)
                {
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.SuperDrop)
                {
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.MegaDrop)
                {
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.UltimateDrop)
                {
                    serverGameState.PlayState.UltimateDropGame.Bonus += 1;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                }
                else if (slotAward.Type == (int)eSlotType.Jackpot)
                {
                    // The flat jackpot amount becomes this board's Win. DoPlay then adds it to
                    // JackComp when it is at least _jackpotValue.
                    serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier;
                }
                else if (slotAward.Type == (int)eSlotType.PopDrop)
                {
                    serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.UltimateDropGame.Balls += 1;
                    serverGameState.PlayState.UltimateDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            //Calculate Award
            totalAward += serverGameState.PlayState.UltimateDropGame.Win;

            // Only this drop's amount is stored. ProcessPlay adds it to TotalWon and posts it to
            // the balance.
            serverGameState.PlayState.Won = totalAward;
        }
    }
}
