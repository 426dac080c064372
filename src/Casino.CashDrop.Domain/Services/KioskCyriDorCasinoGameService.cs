/*
 * Runs a multi-level ball-drop game for kiosk customers, turning each XML request into an XML
 * response. ProcessRequest dispatches "ini" (stake options and default board layouts) or "play"
 * (one drop); ProcessPlay checks the customer's last saved play, runs DoPlay, then persists the
 * play, the balance change and the completion. DoPlay sends the drop to one of five level
 * handlers, which pick a slot through GetSlot2 and apply that slot's award. The slot choice is
 * steered by running BaseComp and JackComp totals in CompState, which DoPlay lowers by a share of
 * each stake and raises by each win. The per-request fields and the five default level templates
 * are shared by all of these methods.
 */
using System;
using System.Collections.Generic;
using Casino.CashDrop.Domain.Objects;
using Casino.Domain.Entities;
using Casino.Domain.Helpers;
using Casino.Domain.Objects;
using Casino.Game.Dal;

namespace Casino.CashDrop.Domain.Services
{
	/// <summary>
	/// Holds per-request state in fields: _appPid, _gameRequest and _customer are overwritten by
	/// each request and read by later steps of that same request.
	/// </summary>
	public class KioskCyriDorCasinoGameService : ICasinoGameService
	{
		private ICasinoGameDal _casinoGameDal;
		private ICasinoGameConfiguration _casinoGameConfiguration;
		
		#region Private Members
		/// <summary>
		/// Set by ProcessRequest before dispatch; used as the play's AppNo and as the key for
		/// GetLastPlay, so every action depends on it being assigned first.
		/// </summary>
		private string _appPid;
		private GameRequest _gameRequest;
		/// <summary>
		/// Loaded from the DAL by ProcessIni and ProcessPlay; later steps of the same request read
		/// CustNo and Balance from it, not from the client message.
		/// </summary>
		private Customer _customer;
		/// <summary>
		/// Templates built once in the constructor; each play gets clones of them, and
		/// ValidateLevelModel compares client layouts against their SlotAwards.
		/// </summary>
		private GameLevel DefaultBallDropLevelModel;
		private GameLevel DefaultPrizeDropLevelModel;
		private GameLevel DefaultSuperDropLevelModel;
		private GameLevel DefaultMegaDropLevelModel;
		private GameLevel DefaultUltimateDropLevelModel;
		/// <summary>
		/// Flat jackpot payout, not scaled by stake; GetSlot2 uses it to recognise the jackpot
		/// slot, and DoPlay uses it to route Ultimate wins to JackComp.
		/// </summary>
		private decimal _jackpotValue = 100m;
		/// <summary>
		/// One generator per instance, used for slot draws, risk rolls and bonus ball counts.
		/// </summary>
		private Random _rnd = new Random();
		#endregion

		#region Constructor

		/// <summary>
		/// Stores the DAL and configuration, logs the configured Rtp, and builds the five ten-slot
		/// default levels; any slot not listed in a level's SlotAwards carries no award.
		/// </summary>
		public KioskCyriDorCasinoGameService(ICasinoGameDal casinoGameDal, ICasinoGameConfiguration casinoGameConfiguration)
		{
			// So you can neatly test Rtp ratios
			_casinoGameDal = casinoGameDal;
			_casinoGameConfiguration = casinoGameConfiguration;

			Console.WriteLine("KioskCyriDorCasinoGameService: Rtp {0}", _casinoGameConfiguration.Rtp);

			#region Create Game Levels

			// BallDrop slots pay no cash; they only feed balls into the bonus levels.
			DefaultBallDropLevelModel = new GameLevel();
			DefaultBallDropLevelModel.NumSlots = 10;
			DefaultBallDropLevelModel.SlotAwards = new List<SlotAward>();
			SlotAward slotAward = null;
			// 0: Prize  - Same as BallDrop.Out
			slotAward = new SlotAward();
			slotAward.SlotId = 0;
			slotAward.Type = SlotAwardTypes.Prizes;
			DefaultBallDropLevelModel.SlotAwards.Add(slotAward);
			// 4: Mega - Same as BallDrop.Out
			slotAward = new SlotAward();
			slotAward.SlotId = 4;
			slotAward.Type = SlotAwardTypes.Megas;
			DefaultBallDropLevelModel.SlotAwards.Add(slotAward);
			// 9: Super - Same as BallDrop.Out
			slotAward = new SlotAward();
			slotAward.SlotId = 9;
			slotAward.Type = SlotAwardTypes.Supers;
			DefaultBallDropLevelModel.SlotAwards.Add(slotAward);

			// Bonus-level multipliers are paid as multiplier times the play's stake, for example
			// slot 8 here at stake 0.5 pays 7.5.
			DefaultPrizeDropLevelModel = new GameLevel();
			DefaultPrizeDropLevelModel.NumSlots = 10;
			DefaultPrizeDropLevelModel.SlotAwards = new List<SlotAward>();
			// 1: 5x
			slotAward = new SlotAward();
			slotAward.SlotId = 1;
			slotAward.Type = SlotAwardTypes.Multiplier;
			slotAward.Multiplier = 5m;
			DefaultPrizeDropLevelModel.SlotAwards.Add(slotAward);
			// 8: 15x
			slotAward = new SlotAward();
			slotAward.SlotId = 8;
			slotAward.Type = SlotAwardTypes.Multiplier;
			slotAward.Multiplier = 15m;
			DefaultPrizeDropLevelModel.SlotAwards.Add(slotAward);

			DefaultSuperDropLevelModel = new GameLevel();
			DefaultSuperDropLevelModel.NumSlots = 10;
			DefaultSuperDropLevelModel.SlotAwards = new List<SlotAward>();
			// 1: 10x
			slotAward = new SlotAward();
			slotAward.SlotId = 1;
			slotAward.Type = SlotAwardTypes.Multiplier;
			slotAward.Multiplier = 10m;
			DefaultSuperDropLevelModel.SlotAwards.Add(slotAward);
			// 8: 30x
			slotAward = new SlotAward();
			slotAward.SlotId = 8;
			slotAward.Type = SlotAwardTypes.Multiplier;
			slotAward.Multiplier = 30m;
			DefaultSuperDropLevelModel.SlotAwards.Add(slotAward);

			// Mega is the only level besides BallDrop that carries an award leading to another
			// level, the Ultimate slot.
			DefaultMegaDropLevelModel = new GameLevel();
			DefaultMegaDropLevelModel.NumSlots = 10;
			DefaultMegaDropLevelModel.SlotAwards = new List<SlotAward>();
			// 1: 20x
			slotAward = new SlotAward();
			slotAward.SlotId = 1;
			slotAward.Type = SlotAwardTypes.Multiplier;
			slotAward.Multiplier = 20m;
			DefaultMegaDropLevelModel.SlotAwards.Add(slotAward);
			// 8: 20x
			slotAward = new SlotAward();
			slotAward.SlotId = 8;
			slotAward.Type = SlotAwardTypes.Multiplier;
			slotAward.Multiplier = 20m;
			DefaultMegaDropLevelModel.SlotAwards.Add(slotAward);
			// 4: 50x
			slotAward = new SlotAward();
			slotAward.SlotId = 4;
			slotAward.Type = SlotAwardTypes.Multiplier;
			slotAward.Multiplier = 50m;
			DefaultMegaDropLevelModel.SlotAwards.Add(slotAward);
			// 6: Ultimate
			slotAward = new SlotAward();
			slotAward.SlotId = 6;
			slotAward.Type = SlotAwardTypes.Ultimate;
			DefaultMegaDropLevelModel.SlotAwards.Add(slotAward);

			DefaultUltimateDropLevelModel = new GameLevel();
			DefaultUltimateDropLevelModel.NumSlots = 10;
			DefaultUltimateDropLevelModel.SlotAwards = new List<SlotAward>();
			// 1: 20x
			slotAward = new SlotAward();
			slotAward.SlotId = 1;
			slotAward.Type = SlotAwardTypes.Multiplier;
			slotAward.Multiplier = 20m;
			DefaultUltimateDropLevelModel.SlotAwards.Add(slotAward);
			// 8: 20x
			slotAward = new SlotAward();
			slotAward.SlotId = 8;
			slotAward.Type = SlotAwardTypes.Multiplier;
			slotAward.Multiplier = 20m;
			DefaultUltimateDropLevelModel.SlotAwards.Add(slotAward);
			// 4: Jackpot
			slotAward = new SlotAward();
			slotAward.SlotId = 4;
			slotAward.Type = SlotAwardTypes.Jackpot;
			// The jackpot's Multiplier is the flat _jackpotValue (100), which DoUltimateDrop and
			// the other handlers pay as is, with no stake factor.
			slotAward.Multiplier = _jackpotValue;
			DefaultUltimateDropLevelModel.SlotAwards.Add(slotAward);

			#endregion
		}

        /// <summary>
        /// Uses an Rtp of 80, which DoPlay splits into 60 for BaseComp and 20 for JackComp.
        /// </summary>
        public KioskCyriDorCasinoGameService(ICasinoGameDal casinoGameDal)
            : this(casinoGameDal, new CasinoGameConfiguration
            {
                Rtp = 80m // 80% is the default
            })
        {
        }

		#endregion

		#region Public Methods

		/// <summary>
		///   Process request and return response
		/// </summary>
		/// <param name="appPid"></param>
		/// <param name="request"></param>
		/// <returns></returns>
		public string ProcessRequest(string appPid, string request)
		{
			// _appPid must be set before ProcessAction, because both handlers look up and create
			// plays with it.
			_appPid = appPid;
			_gameRequest = XmlHelper.DeserializeObject<GameRequest>(request);

			// Any exception from deserialising or processing propagates to the caller; no error
			// response is built here.
			GameResponse gameResponse = ProcessAction(_gameRequest.Action, _gameRequest.Payload);
			return XmlHelper.SerializeObject<GameResponse>(gameResponse);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Accepts only "ini" and "play"; any other action, including null, throws.
		/// </summary>
		private GameResponse ProcessAction(string action, string payload)
		{
			switch (action)
			{
				case "ini": return ProcessIni(payload);
				case "play": return ProcessPlay(payload);
				default: throw new Exception("Unknown action");
			}
		}

		/// <summary>
		///  Get Game Config. Is Called when games is loaded.
		/// </summary>
		/// <param name="payload"></param>
		/// <returns></returns>
		private GameResponse ProcessIni(string payload)
		{
			// Replies with stake options, the customer record and fresh clones of the five default
			// levels; the customer number in the message must exist in the DAL or the call throws.
			GameMessage inGameMessage = XmlHelper.DeserializeObject<GameMessage>(payload);
			_customer = _casinoGameDal.GetCustomer(inGameMessage.Customer.CustNo);
			if (_customer == null)
			{
				throw new ApplicationException("Unknown customer");
			}

			GameMessage outGameMessage = new GameMessage();
			// These are the offered stakes; DoBallDrop itself only rejects stakes below 0.01.
			outGameMessage.GameConfig = new GameConfig()
			{
				StakeOptions = new decimal[]{
                    0.25m,
                    0.5m,
                    1m
                }
			};
			outGameMessage.Customer = _customer;

			// Don't worry about waking up open plays. AMS will take care of it.
			Play openPlay = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);

			outGameMessage.GameState = new GameState();
			outGameMessage.GameState.PlayState = new PlayState();
			// CloneGameLevel shares the SlotAwards list, so these levels hold the very lists of
			// the defaults until they are serialised.
			outGameMessage.GameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
			outGameMessage.GameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
			outGameMessage.GameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
			outGameMessage.GameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
			outGameMessage.GameState.PlayState.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);

			GameResponse outGameResponse = new GameResponse();
			outGameResponse.Action = "ini";
			outGameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(outGameMessage);

			return outGameResponse;
		}

		/// <summary>
		/// Runs one drop: loads the saved state of the customer's last play as server state, runs
		/// DoPlay against it, checks funds, then saves the play, books stake and win, and ends the
		/// play once no bonus balls remain.
		/// </summary>
		private GameResponse ProcessPlay(string payload)
		{
			GameMessage outGameMessage = null;

			GameMessage inGameMessage = XmlHelper.DeserializeObject<GameMessage>(payload);
			_customer = _casinoGameDal.GetCustomer(inGameMessage.Customer.CustNo);
			if (_customer == null)
			{
				throw new ApplicationException("Unknown customer");
			}

			GameState outGameState = null;
			GameState inGameState = inGameMessage.GameState;
			// With no GameState in the message nothing is played or saved, and the response
			// carries a null GameState.
			if (inGameState != null)
			{
                if (inGameState.PlayState == null)
                {
                    throw new Exception("PlayState Not Found");
                }

				// The stored GameState is the server's view of the play; from the client state
				// only the action, stake, start code and slot layouts are read.
				Play play = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);
				if (play != null)
				{
					outGameState = XmlHelper.DeserializeObject<GameState>(play.GameState);
				}

				// A non-zero PlayId continues a play: it must be the customer's last play, belong
				// to this customer and not be complete, otherwise the request throws before any
				// state changes.
				if (inGameState.PlayState.PlayId != 0)
				{
					// Load saved play
					if (play == null)
					{
						throw new ApplicationException(string.Format("Play {0} not found", inGameState.PlayState.PlayId));
					}
					if (play.PlayId != inGameState.PlayState.PlayId)
					{
						throw new ApplicationException(string.Format("Play {0} is not the last play", inGameState.PlayState.PlayId));
					}
					if (play.CustNo != _customer.CustNo)
					{
						throw new ApplicationException(string.Format("Mismatching CustNo"));
					}
					if (play.IsComplete == true)
					{
						throw new ApplicationException(string.Format("Play {0} is already over", inGameState.PlayState.PlayId));
					}

					// Save custom level configuration for duration of play
					UpdateLevelModels(inGameState.PlayState, outGameState.PlayState);

                    outGameState.PlayState.StartCode = inGameState.PlayState.StartCode;

					// Continuing plays use the saved state as loaded, so balls, Pop values and
					// totals carry over from the previous round.
					DoPlay(ref outGameState, ref inGameState);
				}
				else
				{
					// New play
					play = new Play();
					// The Play record is only built here; it gets its PlayId from NewPlay further
					// down.
					play.CustNo = _customer.CustNo;
					play.AppNo = _appPid;
					play.WhenStartedUtc = DateTime.UtcNow;
					play.IsComplete = false;
					play.State = "Start";

					// A new play can only begin with BallDrop; any other opening action throws.
					if (inGameState.PlayState.Action == "BallDrop")
					{
						// When a previous play exists its GameState is reused, so CompState and
						// its BaseComp and JackComp totals carry over from play to play for the
						// same customer and app.
						if (outGameState == null)
						{
							outGameState = new GameState();
							outGameState.CompState = new CompState();
						}
						outGameState.PlayState = new PlayState();
						outGameState.PlayState.StartCode = inGameState.PlayState.StartCode;

						DoPlay(ref outGameState, ref inGameState);
					}
					else
					{
						throw new ApplicationException(string.Format("Invalid Action: {0}", inGameState.PlayState.Action));
					}
				}

				// Checked after DoPlay but before any NewPlay, UpdatePlay or UpdateBalance call,
				// so a refusal records no play or balance change in this request.
				if (_customer.Balance < outGameState.PlayState.Staked)
				{
					throw new ApplicationException("Not enough funds");
				}

				// A new play is stored first so that its PlayId can be written into the state that
				// is serialised next.
				if (inGameState.PlayState.PlayId == 0)
				{
					_casinoGameDal.NewPlay(_customer, play);
					outGameState.PlayState.PlayId = play.PlayId;
				}

				// Staked and Won hold only this round, while the totals add up every round of the
				// play; GetSlot2 reads TotalWon before this line runs, so it sees earlier rounds
				// only.
				outGameState.PlayState.TotalStaked += outGameState.PlayState.Staked;
				outGameState.PlayState.TotalWon += outGameState.PlayState.Won;

				// The play ends when all four bonus levels are out of balls; the BallDrop level's
				// balls are not part of this test.
				if (outGameState.PlayState.PrizeDropGame.Balls <= 0 && 
						outGameState.PlayState.SuperDropGame.Balls <= 0 && 
						outGameState.PlayState.MegaDropGame.Balls <= 0 && 
						outGameState.PlayState.UltimateDropGame.Balls <= 0)
				{
					play.State = "Complete";
					play.IsComplete = true;
				}

				// End of play
				Pact pact = new Pact();
				// The round's stake and win become the record's Vtp and Vtw, and the whole server
				// state is serialised into its Data.
				pact.PlayId = play.PlayId;
				pact.CustNo = play.CustNo;
				pact.AppNo = play.AppNo;
				pact.Vtp = outGameState.PlayState.Staked;
				pact.Vtw = outGameState.PlayState.Won;
				pact.Data = XmlHelper.SerializeObject<GameState>(outGameState);
	
				play.PactId = pact.PactId;
				play.GameState = pact.Data;
				// The serialised state saved here is what GetLastPlay returns as server state on
				// the next request.
				_casinoGameDal.UpdatePlay(play);

                // Books this round's Staked and Won against the customer, after the play record
                // has been updated.
                _casinoGameDal.UpdateBalance(_customer, play, outGameState.PlayState.Staked, outGameState.PlayState.Won);
				if (play.IsComplete == true)
				{
					_casinoGameDal.EndPlay(play);
				}
			}

			outGameMessage = new GameMessage();
			outGameMessage.Customer = _customer;
			outGameMessage.GameState = outGameState;

			GameResponse outGameResponse = new GameResponse();
			outGameResponse.Action = "play";
			outGameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(outGameMessage);

			return outGameResponse;
		}

        /// <summary>
        /// Maps a start code from 1 to NumSlots onto a slot index, for example 3 gives slot 2;
        /// zero, negative or larger codes fall back to a uniform random slot in 0 to NumSlots minus
        /// 1.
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
		/// Picks the landing slot for a drop from the server state, steering the result by
		/// CompState; the callers apply the award of the returned slot.
		/// </summary>
		private int GetSlot2(GameState serverGameState, GameLevel gameLevel)
		{
			// The paytable is done in one place, while the comp is done here.

			int slotId = -1;

			// When the level is the play's MegaDropGame and Ultimate balls are still pending, only
			// the console write runs and control drops to the final loop, so the slot returned has
			// no award.
			if (gameLevel == serverGameState.PlayState.MegaDropGame && serverGameState.PlayState.UltimateDropGame.Balls > 0)
			{
				Console.WriteLine("Hello");
			}
			// If no wins so far this play, use completion window
			else if (serverGameState.PlayState.TotalWon <= 0m)
			{

				#region Completion Window algorithm:

				// Without a CompState the draw is uniform over all slots.
				if (serverGameState.CompState == null)
				{
					return _rnd.Next(0, gameLevel.NumSlots);
				}

				#region Comp Spin Algorithm
				int risk = 0;

				// Do* handlers set PlayState.Action before calling here, so this branch runs only
				// during an UltimateDrop.
				if (serverGameState.PlayState.Action == "UltimateDrop")
				{
					// Ult Jack prize
					// Only consider jackpot if we're over the basecomp
					risk = 0;
					// JackComp falls by 20% of each stake and rises by jackpot wins; for example,
					// JackComp of -100 is at or below -91 but above -112, giving a 10% chance to
					// force the jackpot.
					if (serverGameState.CompState.JackComp <= -140m)
					{
						risk = 100;
					}
					else if (serverGameState.CompState.JackComp <= -112m)
					{
						risk = 30;
					}
					else if (serverGameState.CompState.JackComp <= -91m)
					{
						risk = 10;
					}
					else if (serverGameState.CompState.JackComp <= -70m)
					{
						risk = 5;
					}
					else
					{
						risk = 0;
					}
					if (_rnd.Next(0, 100) < risk)
					{
						// Redraws until the slot holds a Jackpot award worth exactly
						// _jackpotValue, so the level must contain one for this loop to finish.
						do
						{
							slotId = _rnd.Next(0, gameLevel.NumSlots);
							SlotAward slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
							if (slotAward != null && slotAward.Type == SlotAwardTypes.Jackpot && slotAward.Multiplier == _jackpotValue)
							{
								break;
							}
						} while (true);
						return slotId;
					}
				}

				decimal riskNow = 0;

				// Measures BaseComp in stakes: BaseComp of -10 at stake 0.5 gives -20, which falls
				// in the -12.5 to -25 band and sets risk to 35. Stake must be non-zero; DoBallDrop
				// requires at least 0.01.
				riskNow = serverGameState.CompState.BaseComp / serverGameState.PlayState.Stake;

				// Currently, banker comp window is completion value. We allow for
				// some risk by providing a little heads room.

				risk = 0;
				// Extreme forces
				if (riskNow <= -25m)
				{
					// Force  20 %
					risk = 20;
				}
                else if (riskNow <= -12.5m)
                {
                    // Force 35%
                    risk = 35;
                }
				else if (riskNow <= 12.5m)
				{
					risk = 50;
				}
				else if (riskNow <= 25m)
				{
					risk = 65;
				}
				else
				{
					// Force  80%
					risk = 80;
				}
				// Next(0, 100) yields 0 to 99, so risk is the percentage chance of forcing a slot
				// with no award; the more BaseComp has fallen below zero, the lower that chance.
				if (_rnd.Next(0, 100) < risk)
				{
					// Return a loser
					do
					{
						slotId = _rnd.Next(0, gameLevel.NumSlots);
						SlotAward slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
						if (slotAward == null)
						{
							break;
						}
					} while (true);
					return slotId;
				}

				// Back to regular spins
				// And do check against base comp
				risk = 0;
				if (_rnd.Next(0, 100) < risk)
				{
					do
					{
						slotId = _rnd.Next(0, gameLevel.NumSlots);
						SlotAward slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
						if (slotAward != null)
						{
							break;
						}
					} while (true);
					return slotId;
				}

				// No. Perform check against winning slots
				// 1. Get random slot
				do
				{
					// Redraws only while the slot holds an award whose Multiplier is at or above
					// _jackpotValue, so empty slots and lower awards such as 5x or 50x are
					// accepted and the jackpot slot is avoided here.
					slotId = _rnd.Next(0, gameLevel.NumSlots);
					SlotAward slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
                    if (slotAward != null)
                    {
                        if (slotAward.Multiplier.CompareTo(_jackpotValue) < 0)
                            break;
                        else
                            continue;
                    }
                    break;

				} while (true);
				#endregion

				// Made it here. Return the slot id
				return slotId;

				#endregion

			}

			// Return a loser
			do
			{
				// Reached once the play already has a win, or from the Mega case above; redraws
				// until a slot with no award comes up, so the level needs at least one empty slot.
				slotId = _rnd.Next(0, gameLevel.NumSlots);
				SlotAward slotAward = FindSlotAward(gameLevel.SlotAwards, slotId);
				if (slotAward == null)
				{
					break;
				}
			} while (true);

			return slotId;
		}

		/// <summary>
		/// Copies the level's fields one by one; SlotAwards is a list assigned by reference, so
		/// source and copy share one list until a caller assigns a new list.
		/// </summary>
		private GameLevel CloneGameLevel(GameLevel source)
		{
			GameLevel destination = new GameLevel();
			destination.Balls = source.Balls;
			destination.NumSlots = source.NumSlots;
			destination.Pop = source.Pop;
			destination.SlotAwards = source.SlotAwards;
			destination.SlotId = source.SlotId;
			destination.Win = source.Win;
			destination.Bonus = source.Bonus;

			return destination;
		}

		/// <summary>
		/// Accepts a client layout only if it has ten slots and the same awards as the defaults,
		/// each on a slot of its own within range, so awards can be moved between slots but not
		/// added, removed or changed.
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

			decimal prizeMultipliers = 0m;
			decimal prizeMultipliers2 = 0m;
			int prizes = 0;
			int prizes2 = 0;
			int supers = 0;
			int supers2 = 0;
			int megas = 0;
			int megas2 = 0;
			int ultimates = 0;
			int ultimates2 = 0;

			decimal jackpotMultipliers = 0m;
			decimal jackpotMultipliers2 = 0m;

			decimal multiplierSpecialHit = 0m;
			decimal multiplierSpecialHit2 = 0m;
			int numSpecialHit = 0;
			int numSpecialHit2 = 0;

			// Tallies the client awards by type: multiplier and jackpot values are summed, bonus
			// types counted, and any type outside these seven rejects the layout.
			foreach (SlotAward slotAward in levelModel.SlotAwards)
			{
				switch (slotAward.Type)
				{
					case SlotAwardTypes.Multiplier:
						prizeMultipliers += slotAward.Multiplier;
						break;
					case SlotAwardTypes.Prizes:
						prizes++;
						break;
					case SlotAwardTypes.Supers:
						supers++;
						break;
					case SlotAwardTypes.Megas:
						megas++;
						break;
					case SlotAwardTypes.Ultimate:
						ultimates++;
						break;
					case SlotAwardTypes.Jackpot:
						jackpotMultipliers += slotAward.Multiplier;
						break;
					case SlotAwardTypes.Pops:
						numSpecialHit++;
						multiplierSpecialHit += slotAward.Multiplier;
						break;
					default:
						return false;
				}
			}

			foreach (SlotAward slotAward in defaultAwards)
			{
				switch (slotAward.Type)
				{
					case SlotAwardTypes.Multiplier:
						prizeMultipliers2 += slotAward.Multiplier;
						break;
					case SlotAwardTypes.Prizes:
						prizes2++;
						break;
					case SlotAwardTypes.Supers:
						supers2++;
						break;
					case SlotAwardTypes.Megas:
						megas2++;
						break;
					case SlotAwardTypes.Ultimate:
						ultimates2++;
						break;
					case SlotAwardTypes.Jackpot:
						jackpotMultipliers2 += slotAward.Multiplier;
						break;
					case SlotAwardTypes.Pops:
						numSpecialHit2++;
						multiplierSpecialHit2 += slotAward.Multiplier;
						break;
					default:
						return false;
				}
			}

			// Sums and counts alone would let 5x plus 15x pass as 10x plus 10x; the per-award
			// check further down closes that gap.
			if (prizeMultipliers != prizeMultipliers2)
			{
				return false;
			}
			if (prizes != prizes2)
			{
				return false;
			}
			if (supers != supers2)
			{
				return false;
			}
			if (megas != megas2)
			{
				return false;
			}
			if (ultimates != ultimates2)
			{
				return false;
			}
			if (jackpotMultipliers != jackpotMultipliers2)
			{
				return false;
			}
			if (numSpecialHit != numSpecialHit2)
			{
				return false;
			}
			if (multiplierSpecialHit != multiplierSpecialHit2)
			{
				return false;
			}

			// The default awards, each on a slot of its own: moved, but not changed
			if (levelModel.SlotAwards.Count != defaultAwards.Count)
			{
				return false;
			}
			// FindSlotAward returns the first award on a slot, so an award that is not that first
			// one shares its slot with another and is rejected.
			foreach (SlotAward slotAward in levelModel.SlotAwards)
			{
				if (slotAward.SlotId < 0 || slotAward.SlotId >= levelModel.NumSlots || FindSlotAward(levelModel.SlotAwards, slotAward.SlotId) != slotAward)
				{
					return false;
				}
				// Each type and multiplier pair must occur as often as in the defaults; for
				// example, moving PrizeDrop's 5x from slot 1 to slot 3 passes, while turning it
				// into 6x fails.
				if (levelModel.SlotAwards.FindAll(a => a.Type == slotAward.Type && a.Multiplier == slotAward.Multiplier).Count !=
					defaultAwards.FindAll(a => a.Type == slotAward.Type && a.Multiplier == slotAward.Multiplier).Count)
				{
					return false;
				}
			}

			// Yes
			return true;
		}

		/// <summary>
		/// Linear search returning the first award on the slot, or null for a slot with no award.
		/// </summary>
		private SlotAward FindSlotAward(List<SlotAward> slotAwards, int slotId)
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
		/// For each of the five levels, adopts the client's slot layout when ValidateLevelModel
		/// accepts it, and fills any level missing from the server state with a clone of the
		/// default.
		/// </summary>
		private void UpdateLevelModels(PlayState inModel, PlayState outModel)
		{
			if (inModel.BallDropGame != null)
			{
				if (this.ValidateLevelModel(inModel.BallDropGame, DefaultBallDropLevelModel.SlotAwards))
				{
					outModel.BallDropGame.SlotAwards = inModel.BallDropGame.SlotAwards;
				}
			}
			// After this method every level in outModel is non-null, which DoPlay relies on when
			// it reads each level's Win.
			if (outModel.BallDropGame == null)
			{
				outModel.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
			}

			if (inModel.PrizeDropGame != null)
			{
				if (this.ValidateLevelModel(inModel.PrizeDropGame, DefaultPrizeDropLevelModel.SlotAwards))
				{
					outModel.PrizeDropGame.SlotAwards = inModel.PrizeDropGame.SlotAwards;
				}
			}

			if (outModel.PrizeDropGame == null)
			{
				outModel.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
			}

			if (inModel.SuperDropGame != null)
			{
				if (this.ValidateLevelModel(inModel.SuperDropGame, DefaultSuperDropLevelModel.SlotAwards))
				{
					outModel.SuperDropGame.SlotAwards = inModel.SuperDropGame.SlotAwards;
				}
			}

			if (outModel.SuperDropGame == null)
			{
				outModel.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
			}

			if (inModel.MegaDropGame != null)
			{
				if (this.ValidateLevelModel(inModel.MegaDropGame, DefaultMegaDropLevelModel.SlotAwards))
				{
					outModel.MegaDropGame.SlotAwards = inModel.MegaDropGame.SlotAwards;
				}
			}

			if (outModel.MegaDropGame == null)
			{
				outModel.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
			}

			if (inModel.UltimateDropGame != null)
			{
				if (this.ValidateLevelModel(inModel.UltimateDropGame, DefaultUltimateDropLevelModel.SlotAwards))
				{
					outModel.UltimateDropGame.SlotAwards = inModel.UltimateDropGame.SlotAwards;
				}
			}

			if (outModel.UltimateDropGame == null)
			{
				outModel.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);
			}
		}

		/// <summary>
		/// Clears the round's wins and bonus counts, runs the handler named by the client's action,
		/// then updates CompState: Vtp and Vtw add the round, BaseComp and JackComp fall by their
		/// share of the stake and rise by the round's wins.
		/// </summary>
		public void DoPlay(ref GameState serverGameState, ref GameState clientGameState)
		{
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
			// The action string must match exactly; any other value throws before CompState is
			// touched.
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

				decimal jpPortion = 20m;
				// With Rtp 80, adjustedRtp is 60, so a stake of 1 lowers BaseComp by 0.6 and
				// JackComp by 0.2.
				decimal adjustedRtp = _casinoGameConfiguration.Rtp - jpPortion;

                serverGameState.CompState.BaseComp -= (adjustedRtp / 100m) * serverGameState.PlayState.Staked;
                serverGameState.CompState.JackComp -= (jpPortion / 100m) * serverGameState.PlayState.Staked;

				Console.WriteLine("Rtp: {0}", _casinoGameConfiguration.Rtp);
				Console.WriteLine("BaseComp: {0}", serverGameState.CompState.BaseComp);
				Console.WriteLine("JackComp: {0}", serverGameState.CompState.JackComp);
				

				// Pslw counts staked rounds since the last win; a staked round that also wins ends
				// at 0, because the reset runs after the increment.
				if (serverGameState.PlayState.Staked > 0m)
				{
					serverGameState.CompState.Pslw += 1;
				}
				if (serverGameState.PlayState.Won > 0m)
				{
					serverGameState.CompState.Pslw = 0;
				}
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
				// An Ultimate win below _jackpotValue goes to BaseComp and one at or above it goes
				// to JackComp, so a 20x win at a stake of 5 (100) also lands in JackComp.
				if (serverGameState.PlayState.UltimateDropGame.Win > 0m)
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
		/// Starts a round at the client's stake: every level is reset to fresh default clones, so
		/// earlier balls, Pop values and level state are cleared, while totals and CompState are
		/// kept.
		/// </summary>
		private void DoBallDrop(ref GameState serverGameState, ref GameState clientGameState)
		{
			// The only stake check; any value of 0.01 or more is accepted.
			if (clientGameState.PlayState.Stake < 0.01m)
			{
				throw new ApplicationException(string.Format("Illegal stake value"));
			}

			// Reset play in case we're called multiple times
			serverGameState.PlayState.Action = "BallDrop";
			serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
			serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
			serverGameState.PlayState.Won = 0m;
			// Defaults are cloned before UpdateLevelModels so that client layouts replace the
			// SlotAwards of the clones, not of the templates.
			serverGameState.PlayState.BallDropGame = CloneGameLevel(DefaultBallDropLevelModel);
			serverGameState.PlayState.PrizeDropGame = CloneGameLevel(DefaultPrizeDropLevelModel);
			serverGameState.PlayState.SuperDropGame = CloneGameLevel(DefaultSuperDropLevelModel);
			serverGameState.PlayState.MegaDropGame = CloneGameLevel(DefaultMegaDropLevelModel);
			serverGameState.PlayState.UltimateDropGame = CloneGameLevel(DefaultUltimateDropLevelModel);
			serverGameState.PlayState.BallDropGame.Win = 0m;
			serverGameState.PlayState.BallDropGame.Bonus = 0;

			// Store win for this round
			decimal roundWon = 0m;

			// Applied after the reset so the client's validated layout decides which slot index
			// holds which award for this round.
			UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
			// Get random starting point
			int slotId = this.GetSlot2(serverGameState, serverGameState.PlayState.BallDropGame);
			
			// The chosen slot index is stored in the level so the client can show where the ball
			// landed.
			serverGameState.PlayState.BallDropGame.SlotId = slotId;

			SlotAward slotAward = this.FindSlotAward(serverGameState.PlayState.BallDropGame.SlotAwards, slotId);
			if (slotAward != null)
			{
				if (slotAward.Type == SlotAwardTypes.Multiplier)
				{
					serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
				}
				else if (slotAward.Type == SlotAwardTypes.Prizes)
				{
					serverGameState.PlayState.BallDropGame.Bonus += 1;
					// Next(1, 4) gives 1, 2 or 3 balls.
					serverGameState.PlayState.PrizeDropGame.Balls += _rnd.Next(1, 4);
				}
				else if (slotAward.Type == SlotAwardTypes.Supers)
				{
					serverGameState.PlayState.BallDropGame.Bonus += 1;
					serverGameState.PlayState.SuperDropGame.Balls += _rnd.Next(1, 4);
				}
				else if (slotAward.Type == SlotAwardTypes.Megas)
				{
					serverGameState.PlayState.BallDropGame.Bonus += 1;
					serverGameState.PlayState.MegaDropGame.Balls += _rnd.Next(1, 4);
				}
				else if (slotAward.Type == SlotAwardTypes.Ultimate)
				{
					serverGameState.PlayState.BallDropGame.Bonus += 1;
					serverGameState.PlayState.UltimateDropGame.Balls += _rnd.Next(1, 4);
				}
				else if (slotAward.Type == SlotAwardTypes.Jackpot)
				{
					// Jackpot pays the flat multiplier, not multiplier times stake.
					serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier;
				}
				else if (slotAward.Type == SlotAwardTypes.Pops)
				{
					// A Pops award pays multiplier times stake, adds a ball to this level and sets
					// its Pop to the stake, which later drops on this level charge as Staked.
					serverGameState.PlayState.BallDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
					serverGameState.PlayState.BallDropGame.Balls += 1;
					serverGameState.PlayState.BallDropGame.Pop = serverGameState.PlayState.Stake;
				}
			}

			// Aggregate winnings
			roundWon += serverGameState.PlayState.BallDropGame.Win;

			// Done
			serverGameState.PlayState.Won = roundWon;
		}

		/// <summary>
		/// Plays one ball of the PrizeDrop level; it needs at least one ball, and the ball is
		/// removed before the draw.
		/// </summary>
		private void DoPrizeDrop(ref GameState serverGameState, ref GameState clientGameState)
		{
			if (serverGameState.PlayState.PrizeDropGame == null)
			{
				throw new ApplicationException(string.Format("No prize drop game found"));
			}
			if (serverGameState.PlayState.PrizeDropGame.Balls < 1)
			{
				throw new ApplicationException(string.Format("No prize balls remaining"));
			}

			// Reset play in case we're called multiple times
			serverGameState.PlayState.Action = "PrizeDrop";
			// A bonus drop charges the level's Pop as its Staked; none of the constructor's
			// default levels sets Pop, only a Pops award does.
			serverGameState.PlayState.Staked = serverGameState.PlayState.PrizeDropGame.Pop;
			serverGameState.PlayState.Won = 0m;
			serverGameState.PlayState.PrizeDropGame.Win = 0m;
			serverGameState.PlayState.PrizeDropGame.Bonus = 0;

			// Store win for this round
			decimal roundWon = 0m;

			UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
			// Update balls
			serverGameState.PlayState.PrizeDropGame.Balls -= 1;
			// Get random slot id
			int slotId = this.GetSlot2(serverGameState, serverGameState.PlayState.PrizeDropGame);
			// The Balls decrement comes before the draw, so a Prizes award on this level replaces
			// the spent ball.
			serverGameState.PlayState.PrizeDropGame.SlotId = slotId;

			SlotAward slotAward = this.FindSlotAward(serverGameState.PlayState.PrizeDropGame.SlotAwards, slotId);
			if (slotAward != null)
			{
				if (slotAward.Type == SlotAwardTypes.Multiplier)
				{
					serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
				}
				else if (slotAward.Type == SlotAwardTypes.Prizes)
				{
					serverGameState.PlayState.PrizeDropGame.Bonus += 1;
					// In bonus levels each bonus award adds exactly one ball to its target level,
					// unlike BallDrop's 1 to 3.
					serverGameState.PlayState.PrizeDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Supers)
				{
					serverGameState.PlayState.PrizeDropGame.Bonus += 1;
					serverGameState.PlayState.SuperDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Megas)
				{
					serverGameState.PlayState.PrizeDropGame.Bonus += 1;
					serverGameState.PlayState.MegaDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Ultimate)
				{
					serverGameState.PlayState.PrizeDropGame.Bonus += 1;
					serverGameState.PlayState.UltimateDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Jackpot)
				{
					serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier;
				}
				else if (slotAward.Type == SlotAwardTypes.Pops)
				{
					serverGameState.PlayState.PrizeDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
					serverGameState.PlayState.PrizeDropGame.Balls += 1;
					serverGameState.PlayState.PrizeDropGame.Pop = serverGameState.PlayState.Stake;
				}
			}

			// Aggregate winnings
			roundWon += serverGameState.PlayState.PrizeDropGame.Win;

			// Done
			serverGameState.PlayState.Won = roundWon;
		}

		/// <summary>
		/// Plays one ball of the SuperDrop level with the same steps as DoPrizeDrop: check balls,
		/// reset the round, apply layouts, spend a ball, draw, apply the award.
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

			// Reset play in case we're called multiple times
			serverGameState.PlayState.Action = "SuperDrop";
			// Charged at the level's Pop, like the other bonus drops.
			serverGameState.PlayState.Staked = serverGameState.PlayState.SuperDropGame.Pop;
			serverGameState.PlayState.Won = 0m;
			serverGameState.PlayState.SuperDropGame.Win = 0m;
			serverGameState.PlayState.SuperDropGame.Bonus = 0;

			// Store win for this round
			decimal roundWon = 0m;

			UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
			// Update balls
			serverGameState.PlayState.SuperDropGame.Balls -= 1;
			// Get random slot id
			int slotId = this.GetSlot2(serverGameState, serverGameState.PlayState.SuperDropGame);
			serverGameState.PlayState.SuperDropGame.SlotId = slotId;

			SlotAward slotAward = this.FindSlotAward(serverGameState.PlayState.SuperDropGame.SlotAwards, slotId);
			if (slotAward != null)
			{
				if (slotAward.Type == SlotAwardTypes.Multiplier)
				{
					// Multipliers use the stake stored at BallDrop, so SuperDrop's 30x at stake
					// 0.25 pays 7.5.
					serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
				}
				else if (slotAward.Type == SlotAwardTypes.Prizes)
				{
					serverGameState.PlayState.SuperDropGame.Bonus += 1;
					serverGameState.PlayState.PrizeDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Supers)
				{
					serverGameState.PlayState.SuperDropGame.Bonus += 1;
					serverGameState.PlayState.SuperDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Megas)
				{
					serverGameState.PlayState.SuperDropGame.Bonus += 1;
					serverGameState.PlayState.MegaDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Ultimate)
				{
					serverGameState.PlayState.SuperDropGame.Bonus += 1;
					serverGameState.PlayState.UltimateDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Jackpot)
				{
					serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier;
				}
				else if (slotAward.Type == SlotAwardTypes.Pops)
				{
					serverGameState.PlayState.SuperDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
					serverGameState.PlayState.SuperDropGame.Balls += 1;
					serverGameState.PlayState.SuperDropGame.Pop = serverGameState.PlayState.Stake;
				}
			}

			// Aggregate winnings
			roundWon += serverGameState.PlayState.SuperDropGame.Win;

			// Done
			serverGameState.PlayState.Won = roundWon;
		}

		/// <summary>
		/// Plays one ball of the MegaDrop level; while Ultimate balls are pending, GetSlot2 returns
		/// a slot with no award for this level.
		/// </summary>
		private void DoMegaDrop(ref GameState serverGameState, ref GameState clientGameState)
		{
			if (serverGameState.PlayState.MegaDropGame == null)
			{
				throw new ApplicationException(string.Format("No mega drop game found"));
			}
			if (serverGameState.PlayState.MegaDropGame.Balls < 1)
			{
				throw new ApplicationException(string.Format("No mega balls remaining"));
			}

			// Reset play in case we're called multiple times
			serverGameState.PlayState.Action = "MegaDrop";
			serverGameState.PlayState.Staked = serverGameState.PlayState.MegaDropGame.Pop;
			serverGameState.PlayState.Won = 0m;
			serverGameState.PlayState.MegaDropGame.Win = 0m;
			serverGameState.PlayState.MegaDropGame.Bonus = 0;

			// Store win for this round
			decimal roundWon = 0m;

			this.UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
			// Update balls
			serverGameState.PlayState.MegaDropGame.Balls -= 1;
			// Get random slot id
			int slotId = this.GetSlot2(serverGameState, serverGameState.PlayState.MegaDropGame);
			serverGameState.PlayState.MegaDropGame.SlotId = slotId;

			SlotAward slotAward = this.FindSlotAward(serverGameState.PlayState.MegaDropGame.SlotAwards, slotId);
			if (slotAward != null)
			{
				if (slotAward.Type == SlotAwardTypes.Multiplier)
				{
					// With the default layout slot 4 pays 50x stake and slot 6 adds an Ultimate
					// ball.
					serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
				}
				else if (slotAward.Type == SlotAwardTypes.Prizes)
				{
					serverGameState.PlayState.MegaDropGame.Bonus += 1;
					serverGameState.PlayState.PrizeDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Supers)
				{
					serverGameState.PlayState.MegaDropGame.Bonus += 1;
					serverGameState.PlayState.SuperDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Megas)
				{
					serverGameState.PlayState.MegaDropGame.Bonus += 1;
					serverGameState.PlayState.MegaDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Ultimate)
				{
					serverGameState.PlayState.MegaDropGame.Bonus += 1;
					serverGameState.PlayState.UltimateDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Jackpot)
				{
					serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier;
				}
				else if (slotAward.Type == SlotAwardTypes.Pops)
				{
					serverGameState.PlayState.MegaDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
					serverGameState.PlayState.MegaDropGame.Balls += 1;
					serverGameState.PlayState.MegaDropGame.Pop = serverGameState.PlayState.Stake;
				}
			}

			// Aggregate winnings
			roundWon += serverGameState.PlayState.MegaDropGame.Win;

			// Done
			serverGameState.PlayState.Won = roundWon;
		}

		/// <summary>
		/// Plays one ball of the UltimateDrop level; Action is set before GetSlot2 runs, which
		/// switches on the JackComp-based jackpot chance.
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

			// Reset play in case we're called multiple times
			serverGameState.PlayState.Action = "UltimateDrop";
			// Charged at the level's Pop, like the other bonus drops.
			serverGameState.PlayState.Staked = serverGameState.PlayState.UltimateDropGame.Pop;
			serverGameState.PlayState.Won = 0m;
			serverGameState.PlayState.UltimateDropGame.Win = 0m;
			serverGameState.PlayState.UltimateDropGame.Bonus = 0;

			// Store win for this round
			decimal roundWon = 0m;

			this.UpdateLevelModels(clientGameState.PlayState, serverGameState.PlayState);
			// Update balls
			serverGameState.PlayState.UltimateDropGame.Balls -= 1;
			// Get random slot id
			int slotId = this.GetSlot2(serverGameState, serverGameState.PlayState.UltimateDropGame);
			serverGameState.PlayState.UltimateDropGame.SlotId = slotId;

			SlotAward slotAward = this.FindSlotAward(serverGameState.PlayState.UltimateDropGame.SlotAwards, slotId);
			if (slotAward != null)
			{
				if (slotAward.Type == SlotAwardTypes.Multiplier)
				{
					serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
				}
				else if (slotAward.Type == SlotAwardTypes.Prizes)
				{
					serverGameState.PlayState.UltimateDropGame.Bonus += 1;
					serverGameState.PlayState.PrizeDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Supers)
				{
					serverGameState.PlayState.UltimateDropGame.Bonus += 1;
					serverGameState.PlayState.SuperDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Megas)
				{
					serverGameState.PlayState.UltimateDropGame.Bonus += 1;
					serverGameState.PlayState.MegaDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Ultimate)
				{
					serverGameState.PlayState.UltimateDropGame.Bonus += 1;
					serverGameState.PlayState.UltimateDropGame.Balls += 1;
				}
				else if (slotAward.Type == SlotAwardTypes.Jackpot)
				{
					// The jackpot pays the flat _jackpotValue whatever the stake, and DoPlay books
					// a win of that size to JackComp.
					serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier;
				}
				else if (slotAward.Type == SlotAwardTypes.Pops)
				{
					serverGameState.PlayState.UltimateDropGame.Win = slotAward.Multiplier * serverGameState.PlayState.Stake;
					serverGameState.PlayState.UltimateDropGame.Balls += 1;
					serverGameState.PlayState.UltimateDropGame.Pop = serverGameState.PlayState.Stake;
				}
			}

			// Aggregate winnings
			roundWon += serverGameState.PlayState.UltimateDropGame.Win;

			// Done
			serverGameState.PlayState.Won = roundWon;
		}

		#endregion
	}
}
