namespace Casino.CashDrop.Domain.Objects
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// Represents an award on a slot.
    /// </summary>
    [Serializable]
    public class SlotAward
    {
        /// <summary>
        /// Gets or sets the slot id.
        /// </summary>
        [XmlAttribute("slotId")]
        public int SlotId { get; set; }

        /// <summary>
        /// Gets or sets the award type.
        /// </summary>
        [XmlAttribute("type")]
        public int Type { get; set; }

        /// <summary>
        /// Gets or sets the award multiplier.
        /// </summary>
        [XmlAttribute("multiplier")]
        public decimal Multiplier { get; set; }
    }

    /// <summary>
    /// Represents state of game.
    /// </summary>
    [Serializable]
    public class GameState
    {
        /// <summary>
        /// Gets or sets the play state details.
        /// </summary>
        public PlayState PlayState { get; set; }

        /// <summary>
        /// Gets or sets the comp state details.
        /// </summary>
        public CompState CompState { get; set; }
    }

    /// <summary>
    /// Represents state of comp.
    /// </summary>
    [Serializable]
    public class CompState
    {
        /// <summary>
        /// Gets or sets the vtp value.
        /// </summary>
        [XmlAttribute("vtp")]
        public decimal Vtp { get; set; }

        /// <summary>
        /// Gets or sets the vtw value.
        /// </summary>
        [XmlAttribute("vtw")]
        public decimal Vtw { get; set; }

        /// <summary>
        /// Gets or sets the pslw value.
        /// </summary>
        [XmlAttribute("pslw")]
        public int Pslw { get; set; }

        /// <summary>
        /// Gets or sets the base comp amount.
        /// </summary>
        [XmlAttribute("baseComp")]
        public decimal BaseComp { get; set; }

        /// <summary>
        /// Gets or sets the jack comp amount.
        /// </summary>
        [XmlAttribute("jackComp")]
        public decimal JackComp { get; set; }
    }

    /// <summary>
    /// Represents a game request.
    /// </summary>
    [Serializable]
    public class GameRequest
    {
        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        [XmlAttribute("action")]
        public string Action { get; set; }

        /// <summary>
        /// Gets or sets the payload.
        /// </summary>
        public string Payload { get; set; }
    }

    /// <summary>
    /// Represents a game level.
    /// </summary>
    [Serializable]
    public class GameLevel
    {
        /// <summary>
        /// Gets or sets the number of slots.
        /// </summary>
        [XmlAttribute("numSlots")]
        public int NumSlots { get; set; }

        /// <summary>
        /// Gets or sets the number of balls.
        /// </summary>
        [XmlAttribute("balls")]
        public int Balls { get; set; }

        /// <summary>
        /// Gets or sets the pop.
        /// </summary>
        [XmlAttribute("pop")]
        public decimal Pop { get; set; }

        /// <summary>
        /// Gets or sets the win.
        /// </summary>
        [XmlAttribute("win")]
        public decimal Win { get; set; }

        /// <summary>
        /// Gets or sets the bonus.
        /// </summary>
        [XmlAttribute("bonus")]
        public int Bonus { get; set; }

        /// <summary>
        /// Gets or sets the slot id.
        /// </summary>
        [XmlAttribute("slotId")]
        public int SlotId { get; set; }

        /// <summary>
        /// Gets or sets the slot awards.
        /// </summary>
        public List<SlotAward> SlotAwards { get; set; }
    }

    /// <summary>
    /// Represents a play state.
    /// </summary>
    [Serializable]
    public class PlayState
    {
        /// <summary>
        /// Gets or sets the play id.
        /// </summary>
        [XmlAttribute("playId")]
        public long PlayId { get; set; }

        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        [XmlAttribute("action")]
        public string Action { get; set; }

        /// <summary>
        /// Gets or sets the start code.
        /// </summary>
        [XmlAttribute("startCode")]
        public int StartCode { get; set; }

        /// <summary>
        /// Gets or sets the stake.
        /// </summary>
        [XmlAttribute("stake")]
        public decimal Stake { get; set; }

        /// <summary>
        /// Gets or sets the total stake amount.
        /// </summary>
        [XmlAttribute("totalStaked")]
        public decimal TotalStaked { get; set; }

        /// <summary>
        /// Gets or sets the total win.
        /// </summary>
        [XmlAttribute("totalWon")]
        public decimal TotalWon { get; set; }

        /// <summary>
        /// Gets or sets the staked amount.
        /// </summary>
        [XmlAttribute("staked")]
        public decimal Staked { get; set; }

        /// <summary>
        /// Gets or sets the win amount.
        /// </summary>
        [XmlAttribute("won")]
        public decimal Won { get; set; }

        /// <summary>
        /// Gets or sets the ball drop game level.
        /// </summary>
        public GameLevel BallDropGame { get; set; }

        /// <summary>
        /// Gets or sets the prize drop game level.
        /// </summary>
        public GameLevel PrizeDropGame { get; set; }

        /// <summary>
        /// Gets or sets the super drop game level.
        /// </summary>
        public GameLevel SuperDropGame { get; set; }

        /// <summary>
        /// Gets or sets the mega drop game level.
        /// </summary>
        public GameLevel MegaDropGame { get; set; }

        /// <summary>
        /// Gets or sets the ultimate drop game level.
        /// </summary>
        public GameLevel UltimateDropGame { get; set; }
    }
}
