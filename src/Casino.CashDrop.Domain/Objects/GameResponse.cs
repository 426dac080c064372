/*
 * Pairs an action name, serialized as an XML attribute, with a string payload element.
 */
namespace Casino.CashDrop.Domain.Objects
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class GameResponse
    {
        [XmlAttribute("action")]
        public string Action { get; set; }

        public string Payload { get; set; }
    }
}
