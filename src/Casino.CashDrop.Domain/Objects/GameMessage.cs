/*
 * Groups customer, game configuration, CompState and GameState into one serializable message; with
 * no attribute mappings, each serializes as an XML element.
 */
namespace Casino.CashDrop.Domain.Objects
{
    using System.Xml.Serialization;

    using Casino.Domain.Entities;
    using System;

    [Serializable]
    public class GameMessage
    {
        public Customer Customer { get; set; }

        public GameConfig GameConfig { get; set; }

        public CompState CompState { get; set; }

        public GameState GameState { get; set; }
    }
}
