/*
 * Carries one ball game's outcome: Win and SlotId serialize as XML attributes, and SlotAwards as a
 * child element.
 */
namespace Casino.CashDrop.Domain.Objects
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class BallGame
    {
        [XmlAttribute("win")]
        public decimal Win { get; set; }

        [XmlAttribute("slotId")]
        public int SlotId { get; set; }

        public decimal[] SlotAwards { get; set; }
    }
}
