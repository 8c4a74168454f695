/*
 * Base for SQLite entities: an auto-incremented key hidden from XML and JSON, plus change
 * notification.
 */
using MvvmHelpers;
using Newtonsoft.Json;
using SQLite;

using System.Xml.Serialization;

namespace FensaZo.Shared.BL
{
    public abstract class BusinessEntityBase : ObservableObject, IBusinessEntity
    {
        public BusinessEntityBase()
        {
        }

        [PrimaryKey]
        [AutoIncrement]
        [XmlIgnore]
        [JsonIgnore]
        public int ID { get; set; }
    }
}
