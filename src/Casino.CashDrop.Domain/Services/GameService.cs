/*
 * Runs a ball-drop game over XML messages. ProcessRequest deserializes a request and routes its
 * action to ProcessIni or ProcessPlay, then serializes the response. Ini returns either fresh
 * copies of the four default level layouts or the state stored with the customer's last play. Play
 * checks the play sequence and runs one drop through DoPlay, which picks slots with GetSlot2 and
 * updates the CompState balances. It then writes a Pact row, stores the serialized state on the
 * Play row and moves the stake and win through the customer's balance. The fields _appPid and
 * _customer are set early in each request and read by the later steps of the same request.
 */
using System;
using System.Collections.Generic;
using Casino.CashDrop.Domain.Objects;
using Casino.Domain.Entities;
using Casino.Domain.Helpers;
using Casino.Domain.Objects;
using Casino.Domain.Repositories;

namespace Casino.CashDrop.Domain.Services
{
    public class GameService : ICasinoGameService
    {
        private ICustomerRepository _customerRepository;
        private IPlayRepository _playRepository;
        private IPactRepository _pactRepository;

        /// <summary>
        /// One generator per instance supplies every random slot pick in GetSlot and GetSlot2 and
        /// the 1 to 3 extra balls in DoBallDrop.
        /// </summary>
        private Random _rnd = new Random();
        /// <summary>
        /// Set by ProcessRequest before dispatch. It selects the last play in GetLastPlay and is
        /// stamped as AppNo on new Play rows, so plays are kept per customer and app.
        /// </summary>
        private string _appPid;
        private GameRequest _gameRequest;
        /// <summary>
        /// Loaded from the repository by ProcessIni and ProcessPlay. ProcessPlay changes its
        /// balance and totals in place and then saves it, and the same object goes back in the
        /// response.
        /// </summary>
        private Customer _customer;

        /// <summary>
        /// Templates for the four levels, built once in the constructor. CloneGameLevel copies them
        /// shallowly, so a clone shares the template's SlotAwards list object. UpdateLevelModels
        /// replaces that reference on the clone rather than editing items in the list.
        /// </summary>
        private GameLevel DefaultBallDropLevelModel;
        private GameLevel DefaultPrizeDropLevelModel;
        private GameLevel DefaultSuperDropLevelModel;
        private GameLevel DefaultMegaDropLevelModel;

        /// <summary>
        /// Builds the templates. Each level has 10 slots, and slots without a SlotAward pay
        /// nothing. Ball drop slots 0, 4 and 9 add prize, mega and super balls. The multiplier
        /// totals are 5+15=20 for prize, 10+30=40 for super and 20+20+50=90 for mega, and
        /// ValidateLevelModel compares client layouts against these totals.
        /// </summary>
        public GameService(ICustomerRepository customerRepository, IPlayRepository playRepository, IPactRepository pactRepository)
        {
            _customerRepository = customerRepository;
            _playRepository = playRepository;
            _pactRepository = pactRepository;
            DefaultBallDropLevelModel = new GameLevel();
            // ValidateLevelModel rejects any level whose NumSlots is not exactly 10, so this value
            // and that check must change together.
            DefaultBallDropLevelModel.NumSlots = 10;
            DefaultBallDropLevelModel.SlotAwards = new List<SlotAward>();
            // A new SlotAward is created before each Add, so each list entry is a distinct object
            // even though the variable is reused.
            SlotAward sa;
            sa = new SlotAward();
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

            // Only slots 1 and 8 carry awards here. A ball landing on any of the other eight slots
            // wins nothing.
            DefaultPrizeDropLevelModel = new GameLevel();
            DefaultPrizeDropLevelModel.NumSlots = 10;
            DefaultPrizeDropLevelModel.SlotAwards = new List<SlotAward>();
            sa = new SlotAward();
            sa.SlotId = 1;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 5;
            DefaultPrizeDropLevelModel.SlotAwards.Add(sa);
            sa = new SlotAward();
            sa.SlotId = 8;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 15;
            DefaultPrizeDropLevelModel.SlotAwards.Add(sa);

            DefaultSuperDropLevelModel = new GameLevel();
            DefaultSuperDropLevelModel.NumSlots = 10;
            DefaultSuperDropLevelModel.SlotAwards = new List<SlotAward>();
            sa = new SlotAward();
            sa.SlotId = 1;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 10;
            DefaultSuperDropLevelModel.SlotAwards.Add(sa);
            sa = new SlotAward();
            sa.SlotId = 8;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 30;
            DefaultSuperDropLevelModel.SlotAwards.Add(sa);

            // Slot 4 holds the only 50x award. GetSlot2 finds it by its Multiplier == 50 check,
            // and DoPlay books any mega win of 5.00 or more to JackComp.
            DefaultMegaDropLevelModel = new GameLevel();
            DefaultMegaDropLevelModel.NumSlots = 10;
            DefaultMegaDropLevelModel.SlotAwards = new List<SlotAward>();
            sa = new SlotAward();
            sa.SlotId = 1;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 20;
            DefaultMegaDropLevelModel.SlotAwards.Add(sa);
            sa = new SlotAward();
            sa.SlotId = 8;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 20;
            DefaultMegaDropLevelModel.SlotAwards.Add(sa);
            sa = new SlotAward();
            sa.SlotId = 4;
            sa.Type = SlotAwardTypes.Multiplier;
            sa.Multiplier = 50;
            DefaultMegaDropLevelModel.SlotAwards.Add(sa);
        }

        /// <summary>
        /// The app id is stored before dispatch because both handlers read it. Exceptions thrown
        /// for an unknown action, customer or play propagate to the caller, and no response text is
        /// built for them.
        /// </summary>
        public string ProcessRequest(string appPid, string request)
        {
            _appPid = appPid;
            _gameRequest = XmlHelper.DeserializeObject<GameRequest>(request);
            GameResponse gameResponse = ProcessAction(_gameRequest.Action, _gameRequest.Payload);
            return XmlHelper.SerializeObject<GameResponse>(gameResponse);
        }

        /// <summary>
        /// The match is exact and case-sensitive. Only "ini" and "play" are accepted.
        /// </summary>
        private GameResponse ProcessAction(string action, string payload)
        {
            switch (action)
            {
                case "ini":
                    return ProcessIni(payload);
                case "play":
                    return ProcessPlay(payload);
                default:
                    throw new Exception("Unknown action");
            }
        }

        /// <summary>
        /// Only Customer.CustNo is read from the inbound message. The stake options offered are
        /// fixed at a single 0.10 value.
        /// </summary>
        private GameResponse ProcessIni(string payload)
        {
            var inGameMessage = XmlHelper.DeserializeObject<GameMessage>(payload);
            _customer = _customerRepository.GetCustomer(inGameMessage.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            var outGameMessage = new GameMessage();
            outGameMessage.GameConfig = new GameConfig
            {
                StakeOptions = new decimal[] { 0.10m }
            };
            outGameMessage.Customer = _customer;
            // With no earlier play, the client gets clones of the templates. Otherwise the stored
            // XML is deserialized twice into two independent graphs. UpdateLevelModels copies each
            // valid stored layout onto the client copy and fills any missing level from its
            // template. The client copy is what gets returned.
            var lastPlay = _playRepository.GetLastPlay(_customer.CustNo, _appPid);
            if (lastPlay == null)
            {
                outGameMessage.GameState = new GameState();
                outGameMessage.GameState.PlayState = new PlayState();
                outGameMessage.GameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
                outGameMessage.GameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
                outGameMessage.GameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
                outGameMessage.GameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
            }
            else
            {
                // A stored play with no GameState is treated as an error rather than falling back
                // to the defaults.
                if (lastPlay.GameState == null)
                {
                    throw new Exception("GameState Not Found");
                }
                var serverGameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                var clientGameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                UpdateLevelModels(serverGameState.PlayState, clientGameState.PlayState);
                outGameMessage.GameState = clientGameState;
            }

            var gameResponse = new GameResponse();
            gameResponse.Action = "ini";
            gameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(outGameMessage);
            return gameResponse;
        }

        /// <summary>
        /// A message without a GameState skips all play logic and persistence. The response then
        /// carries the customer and a null GameState.
        /// </summary>
        private GameResponse ProcessPlay(string payload)
        {
            GameMessage outGameMessage = null;
            var inGameMessage = XmlHelper.DeserializeObject<GameMessage>(payload);

            _customer = _customerRepository.GetCustomer(inGameMessage.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            GameState serverGameState = null;
            GameState clientGameState = inGameMessage.GameState;
            if (clientGameState != null)
            {
                if (clientGameState.PlayState == null)
                {
                    throw new Exception("PlayState Not Found");
                }

                // The last play is looked up for both branches. Its stored state becomes the
                // server state, so CompState balances carry over from earlier plays.
                var lastPlay = _playRepository.GetLastPlay(_customer.CustNo, _appPid);
                if (lastPlay != null)
                {
                    serverGameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                }

                // A nonzero PlayId continues an existing play. It must be the customer's latest
                // play, belong to the same customer and not be complete. The client's level
                // layouts are validated into the server state, and the StartCode is copied, before
                // the drop runs.
                if (clientGameState.PlayState.PlayId != 0)
                {
                    if (lastPlay == null)
                    {
                        throw new ApplicationException(string.Format("Play {0} not found", clientGameState.PlayState.PlayId));
                    }
                    if (lastPlay.PlayId != clientGameState.PlayState.PlayId)
                    {
                        throw new ApplicationException(string.Format("Play {0} is not the last play", clientGameState.PlayState.PlayId));
                    }
                    if (lastPlay.CustNo != _customer.CustNo)
                    {
                        throw new ApplicationException(string.Format("Mismatching CustNo"));
                    }
                    if (lastPlay.IsComplete)
                    {
                        throw new ApplicationException(string.Format("Play {0} is already over", clientGameState.PlayState.PlayId));
                    }
                    UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
                    serverGameState.PlayState.StartCode = clientGameState.PlayState.StartCode;

                    DoPlay(ref serverGameState, ref clientGameState);
                }
                else
                {
                    // A PlayId of 0 starts a new play. The Play object is only built here. It is
                    // inserted after the funds check, so a rejected stake leaves no Play row.
                    lastPlay = new Play();
                    lastPlay.CustNo = _customer.CustNo;
                    lastPlay.AppNo = _appPid;
                    lastPlay.WhenStartedUtc = DateTime.UtcNow;
                    lastPlay.IsComplete = false;
                    lastPlay.State = "Start";

                    if (clientGameState.PlayState.Action == "BallDrop")
                    {
                        // With no earlier play, a new CompState is created. Otherwise the previous
                        // state keeps its CompState, and only PlayState is replaced on the next
                        // line, which resets the ball counts and totals.
                        if (serverGameState == null)
                        {
                            serverGameState = new GameState();
                            serverGameState.CompState = new CompState();
                        }
                        serverGameState.PlayState = new PlayState();
                        serverGameState.PlayState.StartCode = clientGameState.PlayState.StartCode;
                        DoPlay(ref serverGameState, ref clientGameState);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Invalid Action: {0}", clientGameState.PlayState.Action));
                    }

                }
                // The funds check runs after the drop has been computed in memory but before
                // anything is saved. Staked is the client's stake for BallDrop and the level's Pop
                // for the other drops. For example, a balance of 0.05 against a stake of 0.10
                // throws, and no row is written.
                if (_customer.Balance < serverGameState.PlayState.Staked)
                {
                    throw new ApplicationException("Not enough funds");
                }

                // The new Play is saved first. Its PlayId is then read back into the state, so the
                // XML serialized below carries the id the client must send on the next drop.
                if (clientGameState.PlayState.PlayId == 0)
                {
                    _playRepository.InsertPlay(lastPlay);
                    _playRepository.SaveChanges();
                    serverGameState.PlayState.PlayId = lastPlay.PlayId;
                }

                // Running totals across all drops of this play. TotalWon feeds GetSlot2 on the
                // next drop.
                serverGameState.PlayState.TotalStaked += serverGameState.PlayState.Staked;
                serverGameState.PlayState.TotalWon += serverGameState.PlayState.Won;

                // The play is marked complete once the prize, super and mega levels all have no
                // balls left. Any later request with this PlayId is then rejected.
                if (serverGameState.PlayState.PrizeDropGame.Balls <= 0 && serverGameState.PlayState.SuperDropGame.Balls <= 0 && serverGameState.PlayState.MegaDropGame.Balls <= 0)
                {
                    lastPlay.State = "Complete";
                    lastPlay.IsComplete = true;
                }

                // One Pact row per drop records the staked and won amounts and the full serialized
                // state. It is saved before the Play update so that Play.PactId can take its id.
                var pact = new Pact();
                pact.PlayId = lastPlay.PlayId;
                pact.CustNo = lastPlay.CustNo;
                pact.AppNo = lastPlay.AppNo;
                pact.Vtp = serverGameState.PlayState.Staked;
                pact.Vtw = serverGameState.PlayState.Won;
                pact.Data = XmlHelper.SerializeObject<GameState>(serverGameState);
                _pactRepository.InsertPact(pact);
                _pactRepository.SaveChanges();

                lastPlay.PactId = pact.PactId;
                // Play.GameState holds the same XML as the pact. This is what the next ini or play
                // request deserializes.
                lastPlay.GameState = pact.Data;
                _playRepository.UpdatePlay(lastPlay);
                _playRepository.SaveChanges();

                // The stake is debited and any win credited. For example, a balance of 10.00 with
                // a stake of 0.10 and a win of 1.50 becomes 11.40, with TotalSpent up 0.10 and
                // TotalWon up 1.50. The customer is saved last.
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

            // The response carries the server's state, not the state the client sent.
            outGameMessage = new GameMessage();
            outGameMessage.Customer = _customer;
            outGameMessage.GameState = serverGameState;
            var gameResponse = new GameResponse();
            gameResponse.Action = "play";
            gameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(outGameMessage);
            return gameResponse;
        }

        /// <summary>
        /// A startCode from 1 to NumSlots selects slot startCode-1; anything else gives a uniform
        /// random slot. For example, 3 gives slot 2, while 0 or 11 give a random slot from 0 to 9.
        /// </summary>
        private int GetSlot(GameLevel levelModel, int startCode)
        {
            if (startCode > 0 && startCode <= levelModel.NumSlots)
            {
                return startCode - 1;
            }
            return _rnd.Next(0, levelModel.NumSlots);
        }

        /// <summary>
        /// Chooses the landing slot from the comp balances, checking cases in order. If an earlier
        /// drop of this play has won, an empty slot is chosen. Without a CompState, the pick is
        /// uniform. On a mega drop, the JackComp branch may force the 50x slot. Otherwise the
        /// BaseComp branch may force an empty slot, and the final loop covers the rest.
        /// </summary>
        private int GetSlot2(GameState serverGameState, GameLevel gameLevel)
        {
            int slotId = -1;

            if (serverGameState.PlayState.TotalWon > 0)
            {
                // The loop ends only when a slot with no award is drawn. The templates have at
                // most 3 awards in 10 slots, so each draw has at least a 70% chance of ending it.
                do
                {
                    slotId = _rnd.Next(0, gameLevel.NumSlots);
                    var sa = FindSlotAward(gameLevel.SlotAwards, slotId);
                    if (sa == null)
                    {
                        break;
                    }
                } while (true);

                return slotId;
            }

            // Without a CompState, any slot can be drawn, including the 50x slot.
            if (serverGameState.CompState == null)
            {
                return _rnd.Next(0, gameLevel.NumSlots);
            }

            int prob = 0;

            // Action is set by DoMegaDrop before this call. The more negative JackComp is, the
            // more likely the 50x slot is forced. For example, JackComp = -7.00 gives a 10%
            // chance, and -10.00 or below makes it certain.
            if (serverGameState.PlayState.Action == "MegaDrop")
            {
                prob = 0;
                if (serverGameState.CompState.JackComp <= -10.00m)
                {
                    prob = 100;
                }
                else if (serverGameState.CompState.JackComp <= -8.00m)
                {
                    prob = 30;
                }
                else if (serverGameState.CompState.JackComp <= -6.50m)
                {
                    prob = 10;
                }
                else if (serverGameState.CompState.JackComp <= -5.00m)
                {
                    prob = 5;
                }
                else
                {
                    prob = 0;
                }

                if (_rnd.Next(0, 100) < prob)
                {
                    // The loop ends only on a slot whose award multiplier is exactly 50, so the
                    // mega level must keep such an award.
                    do
                    {
                        slotId = _rnd.Next(0, gameLevel.NumSlots);
                        var sa = FindSlotAward(gameLevel.SlotAwards, slotId);
                        if (sa == null)
                        {
                            continue;
                        }
                        if (sa.Multiplier == 50)
                        {
                            break;
                        }
                    } while (true);

                    return slotId;
                }
            }

            prob = 0;

            // A higher BaseComp makes an empty slot more likely. For example, BaseComp = 2.00
            // falls in the 1.25 to 2.50 band and gives a 65% chance of a forced empty slot; -3.00
            // gives 20%.
            if (serverGameState.CompState.BaseComp <= -2.50m)
            {
                prob = 20;
            }
            else if (serverGameState.CompState.BaseComp <= -1.25m)
            {
                prob = 35;
            }
            else if (serverGameState.CompState.BaseComp <= 1.25m)
            {
                prob = 50;
            }
            else if (serverGameState.CompState.BaseComp <= 2.50m)
            {
                prob = 65;
            }
            else
            {
                prob = 80;
            }

            if (_rnd.Next(0, 100) < prob)
            {
                do
                {
                    slotId = _rnd.Next(0, gameLevel.NumSlots);
                    var sa = FindSlotAward(gameLevel.SlotAwards, slotId);
                    if (sa == null)
                    {
                        break;
                    }
                } while (true);

                return slotId;
            }

            prob = 0;

            if (serverGameState.CompState.BaseComp <= -2.50m)
            {
                prob = 25;
            }
            else if (serverGameState.CompState.BaseComp <= -1.25m)
            {
                prob = 10;
            }
            else if (serverGameState.CompState.BaseComp <= 1.25m)
            {
                prob = 0;
            }
            else if (serverGameState.CompState.BaseComp <= 1.25m)
            {
                prob = 0;
            }
            else
            {
                prob = 0;
            }
            prob = 0;
            if (_rnd.Next(0, 100) < prob)
            {
                do
                {
                    slotId = _rnd.Next(0, gameLevel.NumSlots);
                    var sa = FindSlotAward(gameLevel.SlotAwards, slotId);
                    if (sa != null)
                    {
                        break;
                    }
                } while (true);

                return slotId;
            }

            // Any slot is accepted except one whose multiplier is 50 or more, and empty slots are
            // included. So when a CompState exists, the 50x slot is reached only through the
            // MegaDrop branch above.
            do
            {
                slotId = _rnd.Next(0, gameLevel.NumSlots);
                var sa = FindSlotAward(gameLevel.SlotAwards, slotId);
                if (sa == null)
                {
                    break;
                }
                if (sa.Multiplier < 50)
                {
                    break;
                }
            } while (true);

            return slotId;
        }

        /// <summary>
        /// Copies the scalar fields, while SlotAwards stays the same list object as the source.
        /// Balls, Pop and Win therefore start at the template's values.
        /// </summary>
        private GameLevel CloneGameLevel(GameLevel source)
        {
            var dest = new GameLevel();
            dest.Balls = source.Balls;
            dest.NumSlots = source.NumSlots;
            dest.Pop = source.Pop;
            dest.SlotAwards = source.SlotAwards;
            dest.SlotId = source.SlotId;
            dest.Win = source.Win;
            return dest;
        }

        /// <summary>
        /// Accepts a client layout only if it holds the same awards as the defaults, possibly on
        /// other slots. The checks cover the multiplier sum, the count of each award type, the pop
        /// multiplier sum, the list size, in-range and distinct SlotIds, and the count per type and
        /// multiplier. For example, moving the prize level's 5x from slot 1 to slot 3 passes, but
        /// changing 5x and 15x to 10x and 10x keeps the sum of 20 and fails at the per-multiplier
        /// count.
        /// </summary>
        private bool ValidateLevelModel(GameLevel levelModel, List<SlotAward> defaultAwards)
        {
            if (levelModel == null)
            {
                return false;
            }

            if (levelModel.NumSlots != 10)
            {
                return false;
            }

            if (levelModel.SlotAwards == null || defaultAwards == null)
            {
                return false;
            }

            decimal mult = 0.0m;
            decimal otherMult = 0.0m;

            int numPrizeBalls = 0;
            int otherPrizeBalls = 0;
            int numSuperBalls = 0;
            int otherSuperBalls = 0;
            int numMegaBalls = 0;
            int otherMegaBalls = 0;
            int numPops = 0;
            int otherPops = 0;

            decimal popMult = 0.0m;
            decimal otherPopMult = 0.0m;

            // A Type outside the five handled values rejects the layout at once.
            foreach (var slotAward in levelModel.SlotAwards)
            {
                switch (slotAward.Type)
                {
                    case SlotAwardTypes.Multiplier:
                        mult += slotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Prizes:
                        numPrizeBalls++;
                        break;
                    case SlotAwardTypes.Supers:
                        numSuperBalls++;
                        break;
                    case SlotAwardTypes.Megas:
                        numMegaBalls++;
                        break;
                    case 4:
                        numPops++;
                        popMult += slotAward.Multiplier;
                        break;
                    default:
                        return false;
                }
            }

            // The defaults are tallied with the same rules. An unknown Type there also rejects the
            // client layout.
            foreach (var slotAward in defaultAwards)
            {
                switch (slotAward.Type)
                {
                    case SlotAwardTypes.Multiplier:
                        otherMult += slotAward.Multiplier;
                        break;
                    case SlotAwardTypes.Prizes:
                        otherPrizeBalls++;
                        break;
                    case SlotAwardTypes.Supers:
                        otherSuperBalls++;
                        break;
                    case SlotAwardTypes.Megas:
                        otherMegaBalls++;
                        break;
                    case 4:
                        otherPops++;
                        otherPopMult += slotAward.Multiplier;
                        break;
                    default:
                        return false;
                }
            }

            if (mult != otherMult)
            {
                return false;
            }

            if (numPrizeBalls != otherPrizeBalls)
            {
                return false;
            }

            if (numSuperBalls != otherSuperBalls)
            {
                return false;
            }

            if (numMegaBalls != otherMegaBalls)
            {
                return false;
            }

            if (numPops != otherPops)
            {
                return false;
            }
            if (popMult != otherPopMult)
            {
                return false;
            }

            // the default awards, each on a slot of its own: moved, but not changed
            if (levelModel.SlotAwards.Count != defaultAwards.Count)
            {
                return false;
            }
            foreach (var slotAward in levelModel.SlotAwards)
            {
                // FindSlotAward returns the first award on a slot. If that is not this award, two
                // awards share the slot and the layout is rejected.
                if (slotAward.SlotId < 0 || slotAward.SlotId >= levelModel.NumSlots || FindSlotAward(levelModel.SlotAwards, slotAward.SlotId) != slotAward)
                {
                    return false;
                }
                // Each award type and multiplier pair must occur as often as in the defaults. This
                // catches a changed multiplier that the sums alone would miss.
                if (levelModel.SlotAwards.FindAll(a => a.Type == slotAward.Type && a.Multiplier == slotAward.Multiplier).Count !=
                    defaultAwards.FindAll(a => a.Type == slotAward.Type && a.Multiplier == slotAward.Multiplier).Count)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A linear scan that returns the first award with the given SlotId, or null for an empty
        /// slot. A null list throws when the foreach starts.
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
        /// For each of the four levels, the inModel's SlotAwards reference is moved onto outModel
        /// when ValidateLevelModel accepts it. A missing or invalid layout leaves outModel's layout
        /// as it was. A level missing from outModel is then filled from a template clone, so all
        /// four levels are non-null afterwards.
        /// </summary>
        private void UpdateLevelModels(PlayState inModel, PlayState outModel)
        {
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
        }

        /// <summary>
        /// Clears this drop's win and every level's Win, runs the drop named by the client's
        /// Action, then updates CompState. BaseComp drops by 0.58 × Staked and JackComp by 0.20 ×
        /// Staked, and level wins are added back. For example, a 0.10 stake lowers BaseComp by
        /// 0.058 and JackComp by 0.020.
        /// </summary>
        public void DoPlay(ref GameState serverGameState, ref GameState clientGameState)
        {
            serverGameState.PlayState.Won = 0m;

            if (serverGameState.PlayState.BallDropGame != null)
            {
                serverGameState.PlayState.BallDropGame.Win = 0m;
            }
            if (serverGameState.PlayState.PrizeDropGame != null)
            {
                serverGameState.PlayState.PrizeDropGame.Win = 0m;
            }
            if (serverGameState.PlayState.SuperDropGame != null)
            {
                serverGameState.PlayState.SuperDropGame.Win = 0m;
            }
            if (serverGameState.PlayState.MegaDropGame != null)
            {
                serverGameState.PlayState.MegaDropGame.Win = 0m;
            }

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
            else
            {
                throw new ApplicationException(string.Format("Invalid Action {0}", clientGameState.PlayState.Action));
            }

            if (serverGameState.CompState != null)
            {
                serverGameState.CompState.Vtp += serverGameState.PlayState.Staked;
                serverGameState.CompState.Vtw += serverGameState.PlayState.Won;
                serverGameState.CompState.BaseComp -= 0.58m * serverGameState.PlayState.Staked;
                serverGameState.CompState.JackComp -= 0.20m * serverGameState.PlayState.Staked;
                // Pslw counts drops that staked money since the last win. It rises by 1 per
                // staking drop and resets to 0 on any win.
                if (serverGameState.PlayState.Staked > 0)
                {
                    serverGameState.CompState.Pslw += 1;
                }
                if (serverGameState.PlayState.Won > 0)
                {
                    serverGameState.CompState.Pslw = 0;
                }


                // The four levels can be read without null checks because every drop method calls
                // UpdateLevelModels, which fills missing levels.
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
                    // Mega wins below 5.00 go to BaseComp and larger ones to JackComp. For
                    // example, the 50x slot at a 0.10 stake pays 5.00, which is credited to
                    // JackComp.
                    if (serverGameState.PlayState.MegaDropGame.Win < 5.0m)
                    {
                        serverGameState.CompState.BaseComp += serverGameState.PlayState.MegaDropGame.Win;
                    }
                    else
                    {
                        serverGameState.CompState.JackComp += serverGameState.PlayState.MegaDropGame.Win;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a play. All four levels are replaced with fresh template clones, so the ball
        /// counts start at the template's values. Valid client layouts are then applied before the
        /// slot is picked.
        /// </summary>
        private void DoBallDrop(ref GameState serverGameState, ref GameState clientGameState)
        {
            // Only stakes below 0.01 are rejected here. The balance check happens later, in
            // ProcessPlay.
            if (clientGameState.PlayState.Stake < 0.01m)
            {
                throw new ApplicationException("Illegal stake value");
            }

            serverGameState.PlayState.Action = "BallDrop";
            // Stake is kept on the state because each later drop of this play multiplies its award
            // by it.
            serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Won = 0m;
            serverGameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
            serverGameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
            serverGameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
            serverGameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);

            serverGameState.PlayState.BallDropGame.Win = 0m;

            decimal accuWin = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
            int slotId = GetSlot2(serverGameState, serverGameState.PlayState.BallDropGame);
            serverGameState.PlayState.BallDropGame.SlotId = slotId;
            var slotAward = FindSlotAward(serverGameState.PlayState.BallDropGame.SlotAwards, slotId);
            if (slotAward != null)
            {
                if (slotAward.Type == SlotAwardTypes.Multiplier)
                {
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == SlotAwardTypes.Prizes)
                {
                    serverGameState.PlayState.PrizeDropGame.Balls += _rnd.Next(1, 4); // 1-3 prize balls
                }
                else if (slotAward.Type == SlotAwardTypes.Supers)
                {
                    serverGameState.PlayState.SuperDropGame.Balls += _rnd.Next(1, 4); // 1-3 super balls
                }
                else if (slotAward.Type == SlotAwardTypes.Megas)
                {
                    serverGameState.PlayState.MegaDropGame.Balls += _rnd.Next(1, 4); // 1-3 mega balls
                }
                else if (slotAward.Type == 4)
                {
                    serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.BallDropGame.Balls += 1;
                    serverGameState.PlayState.BallDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            accuWin += serverGameState.PlayState.BallDropGame.Win;
            serverGameState.PlayState.Won = accuWin;
        }

        /// <summary>
        /// Spends one prize ball and charges the level's Pop as this drop's stake. A multiplier
        /// slot pays multiplier × the play's original Stake; for example, the 15x slot at 0.10 pays
        /// 1.50. Ball awards go to the level their type names, so a Prizes slot refunds a ball to
        /// this level.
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

            // Action is recorded before GetSlot2 runs, and GetSlot2 reads it to choose its branch.
            serverGameState.PlayState.Action = "PrizeDrop";
            serverGameState.PlayState.Staked = serverGameState.PlayState.PrizeDropGame.Pop;
            serverGameState.PlayState.Won = 0m;
            serverGameState.PlayState.PrizeDropGame.Win = 0m;

            decimal accuWin = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);

            // The ball is consumed before the slot is drawn, so a drop that throws later does not
            // leave a stored state with the ball already used.
            serverGameState.PlayState.PrizeDropGame.Balls -= 1;

            int slotId = GetSlot2(serverGameState, serverGameState.PlayState.PrizeDropGame);

            serverGameState.PlayState.PrizeDropGame.SlotId = slotId;
            var slotAward = FindSlotAward(serverGameState.PlayState.PrizeDropGame.SlotAwards, slotId);
            if (slotAward != null)
            {
                if (slotAward.Type == SlotAwardTypes.Multiplier)
                {
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == SlotAwardTypes.Prizes)
                {
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Supers)
                {
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Megas)
                {
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == 4)
                {
                    serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                    serverGameState.PlayState.PrizeDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            accuWin += serverGameState.PlayState.PrizeDropGame.Win;
            serverGameState.PlayState.Won = accuWin;
        }

        /// <summary>
        /// Works like DoPrizeDrop on the super level. With the defaults, slot 1 pays 10x and slot 8
        /// pays 30x the play's Stake; for example, 30x at 0.10 pays 3.00.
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

            decimal accuWin = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
            serverGameState.PlayState.SuperDropGame.Balls -= 1;
            int slotId = GetSlot2(serverGameState, serverGameState.PlayState.SuperDropGame);
            serverGameState.PlayState.SuperDropGame.SlotId = slotId;
            var slotAward = FindSlotAward(serverGameState.PlayState.SuperDropGame.SlotAwards, slotId);
            if (slotAward != null)
            {
                if (slotAward.Type == SlotAwardTypes.Multiplier)
                {
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == SlotAwardTypes.Prizes)
                {
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Supers)
                {
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Megas)
                {
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == 4)
                {
                    serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                    serverGameState.PlayState.SuperDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            accuWin += serverGameState.PlayState.SuperDropGame.Win;
            serverGameState.PlayState.Won = accuWin;
        }

        /// <summary>
        /// Works like DoPrizeDrop on the mega level. Setting Action to "MegaDrop" before GetSlot2
        /// is what enables the JackComp branch that can force the 50x slot.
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

            decimal accuWin = 0.0m;

            UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
            serverGameState.PlayState.MegaDropGame.Balls -= 1;
            int slotId = GetSlot2(serverGameState, serverGameState.PlayState.MegaDropGame);
            serverGameState.PlayState.MegaDropGame.SlotId = slotId;
            var slotAward = FindSlotAward(serverGameState.PlayState.MegaDropGame.SlotAwards, slotId);
            if (slotAward != null)
            {
                if (slotAward.Type == SlotAwardTypes.Multiplier)
                {
                    // With the defaults, this pays 20x on slots 1 and 8 or 50x on slot 4. For
                    // example, 20x at 0.10 pays 2.00, which DoPlay books to BaseComp because it is
                    // under 5.00.
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                }
                else if (slotAward.Type == SlotAwardTypes.Prizes)
                {
                    serverGameState.PlayState.PrizeDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Supers)
                {
                    serverGameState.PlayState.SuperDropGame.Balls += 1;
                }
                else if (slotAward.Type == SlotAwardTypes.Megas)
                {
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                }
                else if (slotAward.Type == 4)
                {
                    serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
                    serverGameState.PlayState.MegaDropGame.Balls += 1;
                    serverGameState.PlayState.MegaDropGame.Pop = serverGameState.PlayState.Stake;
                }
            }

            accuWin += serverGameState.PlayState.MegaDropGame.Win;
            serverGameState.PlayState.Won = accuWin;
        }
    }
}
