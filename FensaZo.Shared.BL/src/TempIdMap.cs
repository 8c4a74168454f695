/*
 * Entity pairing a temporary ID with its newly assigned ID; either may be null.
 */
namespace FensaZo.Shared.BL
{
    public class TempIdMap : BusinessEntityBase
    {
        public int? TempID { get; set; }
        public int? NewID { get; set; }
    }
}
